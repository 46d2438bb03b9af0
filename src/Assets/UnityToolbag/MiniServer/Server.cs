/*
 * Runs a small TCP server as a Unity component: it listens on a port, accepts clients, sends
 * queued outgoing strings to every client and turns incoming bytes back into strings. The static
 * methods work on the single instance stored in a static field, so game code queues text with
 * PutMessage and polls GetMessage, while LateUpdate does the socket work each frame. Each
 * LateUpdate accepts pending clients, drops dead ones, sends the whole outgoing queue, then reads
 * from clients that have data. m_Connections and m_ByteBuffer are parallel lists, so every removal
 * drops the byte list at the connection's index before removing the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Server : MonoBehaviour {

    /// <summary>
    /// Set by Init; until then the static methods return null, -1 or false.
    /// </summary>
    private static Server theServer;

    private Socket m_Socket;
    /// <summary>
    /// Accepted client sockets; m_ByteBuffer holds one byte ArrayList per entry, at the same index.
    /// </summary>
    private ArrayList m_Connections = new ArrayList ();
    /// <summary>
    /// Received strings, oldest first; m_sBuffer holds outgoing strings in the same order.
    /// </summary>
    private ArrayList m_rBuffer = new ArrayList ();
    private ArrayList m_sBuffer = new ArrayList ();
    private ArrayList m_ByteBuffer = new ArrayList ();
    private string readString;
    private bool debug;
    public int port = 9349;

    public Server() {
    }

    void Awake() {
        Init ();
    }

    /// <summary>
    /// Binds only while no listening socket exists, so Awake followed by OnEnable binds once, and
    /// OnEnable after OnDisable binds again.
    /// </summary>
    void Init() {
        if (m_Socket == null) {
            m_Socket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint localEndPoint = new IPEndPoint (IPAddress.Any, port);
            m_Socket.Bind (localEndPoint);
            m_Socket.Listen (100);
            theServer = this;

            if (debug)
                Debug.Log ("Listening on: " + ((IPEndPoint)m_Socket.LocalEndPoint).Address +
                    ":" + ((IPEndPoint)m_Socket.LocalEndPoint).Port);
        }
    }

    void OnApplicationQuit () {
        Cleanup();
    }

    void OnEnable() {
        Init ();
    }

    /// <summary>
    /// Closes only the listening socket; client connections stay open until Cleanup runs.
    /// </summary>
    void OnDisable() {
        if (m_Socket != null) {
            if (m_Socket.Connected)
                m_Socket.Shutdown (SocketShutdown.Both);
            m_Socket.Close ();
            m_Socket = null;
        }
    }

    void Cleanup() {
        if (m_Socket != null) {
            if (m_Socket.Connected)
                m_Socket.Shutdown (SocketShutdown.Both);
            m_Socket.Close ();
            m_Socket = null;
        }

        foreach (Socket o in m_Connections)
            o.Close ();

        m_Connections.Clear ();
    }

    ~Server() {
        Cleanup();
    }

    public static string GetMessage () {
        if (theServer != null) {
            if (theServer.m_rBuffer.Count == 0)
                return null;

            string retString = (string)theServer.m_rBuffer [0];
            theServer.m_rBuffer.RemoveAt (0);
            return retString;
        }

        return null;
    }

    public static int PutMessage (string sendMsg) {
        if (theServer != null) {
            // Once more than 100 strings are waiting, the whole backlog is discarded; with 101
            // queued, the list is emptied and the new string's index 0 is returned.
            if (theServer.m_sBuffer.Count > 100)
                theServer.m_sBuffer.Clear ();

            return theServer.m_sBuffer.Add (sendMsg);
        }

        return -1;
    }

    static ArrayList StringToBytes (string theString) {
        ArrayList retBuf = new ArrayList ();

        // Each char is cut to its low 8 bits, so 'é' (U+00E9) becomes 0xE9 and characters above
        // U+00FF lose data; LateUpdate converts the same way.
        foreach (char c in theString.ToCharArray())
            retBuf.Add ((byte)c);

        return retBuf;
    }

    public static int MessageAvailable () {
        // -1 means no server exists, which is different from 0 for an empty queue.
        if (theServer != null)
            return theServer.m_rBuffer.Count;

        return -1;
    }

    public static bool Connected () {
        if (theServer != null && theServer.m_Connections.Count > 0)
            return true;

        return false;
    }

    public static int SendBufferBackLog () {
        if (theServer !=null)
            return theServer.m_sBuffer.Count;

        return -1;
    }

    public static void ClearSendBuffer () {
        if (theServer != null)
            theServer.m_sBuffer.Clear ();
    }

    /// <summary>
    /// Probes with a zero-byte non-blocking send: success or an IsConnected error counts as
    /// connected, and any other SocketException as not connected; finally restores the caller's
    /// blocking mode.
    /// </summary>
    static bool isConnected(Socket socket)
    {
        bool blockingState = socket.Blocking;
        bool retVal = false;
        try
        {
            byte [] tmp = new byte[1];
                
            socket.Blocking = false;
            socket.Send(tmp, 0, SocketFlags.None);
            retVal = true;
        }
        catch (SocketException e)
        {
            if (e.SocketErrorCode==SocketError.IsConnected)
            {
                Debug.Log("e.SocketError=IsConnected");
                retVal = true;
            }
            else
            {
                Debug.Log("e.SocketError=NotConnected");
                retVal = false;                        
            }            
        }
        finally
        {
            socket.Blocking = blockingState;
        }
        return retVal;
    }

    //since this a server binding to listening port accepting connections may need to be dealt with first
    //Last socket may be closed before updating all the sockets
    void LateUpdate () {
        ArrayList listRead = new ArrayList ();
        ArrayList listWrite;
        byte[] buffer;
        byte [] SendBuffer;
        string sBuffer;

        listRead.Add (m_Socket);
        // The timeout is in microseconds (1 ms); Select leaves the listening socket in the list
        // only if a connection is pending.
        Socket.Select ( listRead, null, null, 1000 * 1);

        for (int i=0; i < listRead.Count; i++) {
            Socket newConnection = ((Socket)listRead[i]).Accept();
            newConnection.Blocking = false;
            // The new socket and its empty byte list are added together so their indexes stay
            // aligned.
            m_Connections.Add (newConnection);
            m_ByteBuffer.Add (new ArrayList());
            if (debug)
                Debug.Log ("Did connect");
        }

        // Pruning runs only when there are at least two connections.
        if (m_Connections.Count > 1) {
            // A copy is iterated because m_Connections shrinks during the loop.
            ArrayList tmpSockets = new ArrayList (m_Connections);
            foreach (Socket connection in tmpSockets) {
                if (!isConnected(connection)) {
                    connection.Close();
                    // The index must be read before Remove, or the wrong byte list would be
                    // dropped.
                    theServer.m_ByteBuffer.RemoveAt(m_Connections.IndexOf (connection));
                    theServer.m_Connections.Remove (connection);
                    if (debug)
                        Debug.Log ("Removing closed sockets from the list");
                }
            }
        }

        if (m_Connections.Count > 0) {

            listWrite = new ArrayList (m_Connections);
            // listWrite is trimmed to sockets that are ready to send.
            Socket.Select (null, listWrite, null, 1000 * 1);

            // Each string goes to every writable socket and is then removed from the queue,
            // whether or not the sends worked.
            while (theServer.m_sBuffer.Count > 0) {
                sBuffer = (string)theServer.m_sBuffer[0];
                SendBuffer = new Byte[sBuffer.Length];
                for (int i = 0;i < SendBuffer.Length; i++)
                    SendBuffer[i] = (byte)sBuffer[i];

                foreach (Socket o in listWrite) {
                    try {
                        if (o.Connected) {
                            o.Send (SendBuffer);
                        } else {
                            continue;
                        }
                    }
                    catch (SocketException e) {
                        Debug.Log(e.StackTrace);
                        Debug.Log(e.NativeErrorCode + " " + e.Message);
                        // Only reset or shutdown drops the client; other errors are logged and the
                        // socket is kept.
                        if (e.SocketErrorCode == SocketError.ConnectionReset || 
                            e.SocketErrorCode == SocketError.Shutdown) {
                            o.Close();
                            theServer.m_ByteBuffer.RemoveAt(m_Connections.IndexOf (o));
                            theServer.m_Connections.Remove (o);                     
                        }
                    } 
                }

                theServer.m_sBuffer.RemoveAt (0);
            }

            listRead = new ArrayList (m_Connections);
            Socket.Select (listRead, null, null, 1000 * 1);

            foreach (Socket o in listRead) {
                ArrayList pBuffer = null;
                try {
                    if (o.Connected) {
                        buffer = new byte[512];
                        pBuffer = (ArrayList)m_ByteBuffer[ m_Connections.IndexOf(o) ];
                        int bytesRead = o.Receive (buffer);
                        // Zero bytes means the peer closed the connection; throwing Shutdown
                        // reuses the removal path below.
                        if (bytesRead == 0)
                            throw new SocketException ((int)SocketError.Shutdown);
                        // A read whose first byte is zero is dropped as a whole.
                        if (buffer[0] != 0x00) {
                            for (int i=0; i < bytesRead; i++)
                                pBuffer.Add(buffer[i]);
                        }
                    }
                }
                catch (SocketException e) {
                    if (e.SocketErrorCode == SocketError.ConnectionReset || e.SocketErrorCode == SocketError.Shutdown) {
                        o.Close();
                        theServer.m_ByteBuffer.RemoveAt(m_Connections.IndexOf (o));
                        theServer.m_Connections.Remove (o);                         
                    }
                }
                // pBuffer is copied and then emptied, so each read chunk becomes one string.
                while (pBuffer != null && pBuffer.Count > 0) {
                    ArrayList Buf = new ArrayList (pBuffer);
                    pBuffer.RemoveRange(0, Buf.Count);

                    buffer = (byte [])Buf.ToArray(typeof(byte));
                    readString = "";
                    foreach (byte b in buffer)
                        readString += (char)b;
                    // Components on this GameObject get the text through "TcpData", and the same
                    // string is also queued for GetMessage.
                    gameObject.SendMessage("TcpData", readString);
                    theServer.m_rBuffer.Add (readString);
                    if (theServer != this)
                        Debug.Log("Bug");
                }
            }
        }
    }
}
