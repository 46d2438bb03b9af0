// A plain stand-in for the few parts of Unity's engine that MiniServer, its example and its tests call.
// It is not Unity: it only lets Server.cs build and run outside Unity, which is its host.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {

    public class MonoBehaviour {
        public GameObject gameObject { get; internal set; }
    }

    public class GameObject {

        private List<MonoBehaviour> m_Components = new List<MonoBehaviour> ();
        private HashSet<MonoBehaviour> m_Awoken = new HashSet<MonoBehaviour> ();
        private bool m_Active = true;

        /// <summary>
        /// The name is ignored in this stub, while Unity stores it as the object's name.
        /// </summary>
        public GameObject (string name) {
        }

        public T AddComponent<T> () where T : MonoBehaviour, new() {
            T component = new T ();
            component.gameObject = this;
            m_Components.Add (component);
            if (m_Active)
                Wake (component);
            return component;
        }

        public void SetActive (bool value) {
            if (value == m_Active)
                return;

            m_Active = value;
            foreach (MonoBehaviour component in m_Components.ToArray ()) {
                if (value)
                    Wake (component);
                else
                    Call (component, "OnDisable", null);
            }
        }

        public void SendMessage (string methodName) {
            SendMessage (methodName, null);
        }

        public void SendMessage (string methodName, object value) {
            bool received = false;
            foreach (MonoBehaviour component in m_Components.ToArray ())
                received |= Call (component, methodName, value);

            if (!received)
                Debug.Log ("SendMessage " + methodName + " has no receiver!");
        }

        /// <summary>
        /// Only Awake and OnEnable are called here; this stub never calls Start, which Unity calls
        /// before a component's first frame.
        /// </summary>
        void Wake (MonoBehaviour component) {
            if (m_Awoken.Add (component))
                Call (component, "Awake", null);
            Call (component, "OnEnable", null);
        }

        static bool Call (MonoBehaviour component, string methodName, object value) {
            MethodInfo method = component.GetType ().GetMethod (methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
                return false;

            object[] args = method.GetParameters ().Length == 0 ? null : new object[] { value };
            method.Invoke (component, BindingFlags.DoNotWrapExceptions, null, args, null);
            return true;
        }
    }

    public static class Debug {
        public static void Log (object message) {
            Console.WriteLine (message);
        }
    }
}
