// Plays Unity's part for MiniServer: a GameObject holding Server and an echo component,
// sent LateUpdate about every 20 ms as frames would be, until Ctrl+C.
using System;
using System.Threading;
using UnityEngine;

class Echo : MonoBehaviour {
    void TcpData (string data) {
        Console.WriteLine ("TcpData: " + data);
        Server.PutMessage (data);
    }
}

static class Program {

    static volatile bool quit;

    static void Main (string[] args) {
        GameObject host = new GameObject ("MiniServer");
        // Kept inactive so the port from args is set before Server's Awake and OnEnable run.
        host.SetActive (false);
        Server server = host.AddComponent<Server> ();
        if (args.Length > 0)
            server.port = int.Parse (args [0]);
        host.AddComponent<Echo> ();
        host.SetActive (true);
        Console.WriteLine ("MiniServer listening on port " + server.port + "; Ctrl+C ends it.");

        Console.CancelKeyPress += (sender, e) => {
            // Stops Ctrl+C from ending the process at once, so the loop exits and
            // OnApplicationQuit is still sent.
            e.Cancel = true;
            quit = true;
        };
        while (!quit) {
            host.SendMessage ("LateUpdate");
            Thread.Sleep (20);
        }
        host.SendMessage ("OnApplicationQuit");
    }
}
