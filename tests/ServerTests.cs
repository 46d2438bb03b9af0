/*
 * Tests Server by building a fresh host GameObject for each test, since xUnit creates one class
 * instance per test, with Server on a free loopback port and a Recorder beside it, and by sending
 * it OnApplicationQuit in Dispose. Tests step frames by sending LateUpdate, as the example's loop
 * does, and act as clients through Connect, Read and Reset, polling with FramesUntil where the
 * outcome takes more than one frame.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// Drives the real Server through the UnityEngine stand-in, as the example does, with clients on 127.0.0.1.
public class ServerTests : IDisposable {

    /// <summary>
    /// Collects each string that SendMessage delivers to TcpData, in order of arrival, so tests can
    /// check what the component side saw.
    /// </summary>
    class Recorder : MonoBehaviour {
        public List<string> received = new List<string> ();

        void TcpData (string data) {
            received.Add (data);
        }
    }

    private GameObject m_Host = new GameObject ("Server");
    private Recorder m_Recorder;
    private int m_Port;

    public ServerTests () {
        // Port 0 lets the system pick a free port; the listener is stopped straight away so Server
        // can bind that port itself.
        TcpListener free = new TcpListener (IPAddress.Loopback, 0);
        free.Start ();
        m_Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop ();

        // The host is inactive while components are added because the stub wakes a component at
        // once on an active object, so Awake and OnEnable would run before the port is set.
        m_Host.SetActive (false);
        m_Host.AddComponent<Server> ().port = m_Port;
        m_Recorder = m_Host.AddComponent<Recorder> ();
        m_Host.SetActive (true);
    }

    public void Dispose () {
        m_Host.SendMessage ("OnApplicationQuit");
    }

    void Frame () {
        m_Host.SendMessage ("LateUpdate");
    }

    /// <summary>
    /// Tries up to 200 frames 10 ms apart, stops early once done holds, and returns a last check so
    /// the caller can assert on it.
    /// </summary>
    bool FramesUntil (Func<bool> done) {
        for (int i = 0; i < 200 && !done (); i++) {
            Frame ();
            Thread.Sleep (10);
        }
        return done ();
    }

    /// <summary>
    /// The Frame after connecting lets Server accept the waiting client; the 2000 ms timeout makes
    /// Read throw instead of blocking forever.
    /// </summary>
    TcpClient Connect () {
        TcpClient client = new TcpClient ();
        client.Connect (IPAddress.Loopback, m_Port);
        client.ReceiveTimeout = 2000;
        Frame ();
        return client;
    }

    /// <summary>
    /// One Read returns whatever has arrived, up to 512 bytes, so messages sent in one frame come
    /// joined, and a closed connection gives an empty string.
    /// </summary>
    static string Read (TcpClient client) {
        byte[] buffer = new byte[512];
        return Encoding.ASCII.GetString (buffer, 0, client.GetStream ().Read (buffer, 0, buffer.Length));
    }

    /// <summary>
    /// Lingering on with a zero timeout makes Close abort the connection with a reset rather than a
    /// normal close.
    /// </summary>
    static void Reset (TcpClient client) {
        client.Client.LingerState = new LingerOption (true, 0);
        client.Client.Close ();
    }

    [Fact]
    public void Listens_on_its_port_once_awake () {
        using TcpClient client = new TcpClient ();
        client.Connect (IPAddress.Loopback, m_Port);
        Assert.True (client.Connected);
    }

    [Fact]
    public void Accepts_waiting_clients_on_a_frame () {
        Assert.False (Server.Connected ());
        using TcpClient client = Connect ();
        Assert.True (Server.Connected ());
    }

    [Fact]
    public void Hands_received_data_to_TcpData_and_the_queue_oldest_first () {
        using TcpClient client = Connect ();
        Assert.Null (Server.GetMessage ());
        client.GetStream ().Write (Encoding.ASCII.GetBytes ("hello"));
        Assert.True (FramesUntil (() => Server.MessageAvailable () == 1));
        client.GetStream ().Write (Encoding.ASCII.GetBytes ("again"));
        Assert.True (FramesUntil (() => Server.MessageAvailable () == 2));

        Assert.Equal (new[] { "hello", "again" }, m_Recorder.received);
        Assert.Equal ("hello", Server.GetMessage ());
        Assert.Equal ("again", Server.GetMessage ());
        Assert.Null (Server.GetMessage ());
        Assert.Equal (0, Server.MessageAvailable ());
    }

    [Fact]
    public void Sends_queued_text_to_every_client_on_the_next_frame () {
        using TcpClient first = Connect ();
        using TcpClient second = Connect ();
        Server.PutMessage ("hi");
        Assert.Equal (1, Server.SendBufferBackLog ());
        Frame ();
        Assert.Equal (0, Server.SendBufferBackLog ());
        Assert.Equal ("hi", Read (first));
        Assert.Equal ("hi", Read (second));
    }

    [Fact]
    public void Send_queue_counts_clears_and_restarts_past_100 () {
        // PutMessage returns 0 to 100 here, one per message, leaving 101 queued; the next call
        // returns 0 and leaves 1 queued, so past 100 the queue is emptied before the message is
        // added.
        for (int i = 0; i <= 100; i++)
            Assert.Equal (i, Server.PutMessage ("m" + i));
        Assert.Equal (101, Server.SendBufferBackLog ());
        Assert.Equal (0, Server.PutMessage ("last"));
        Assert.Equal (1, Server.SendBufferBackLog ());
        Server.ClearSendBuffer ();
        Assert.Equal (0, Server.SendBufferBackLog ());
    }

    [Fact]
    public void Drops_reset_and_closed_clients_and_serves_the_others () {
        TcpClient closed = Connect ();
        using TcpClient kept = Connect ();
        Reset (Connect ());
        for (int i = 0; i < 5; i++)
            Frame ();
        Server.PutMessage ("still here");
        Frame ();
        Assert.Equal ("still here", Read (kept));

        // Reads the "still here" that was also sent to this client before closing it normally.
        Read (closed);
        closed.Close ();
        Thread.Sleep (50);
        foreach (string m in new[] { "a", "b", "c", "d" })
            Server.PutMessage (m);
        Frame ();
        Assert.Equal ("abcd", Read (kept));

        Reset (kept);
        Assert.True (FramesUntil (() => !Server.Connected ()));
        // The client closes right after the accept frame, so Server still counts it as connected
        // until later frames drop it.
        Connect ().Close ();
        Assert.True (Server.Connected ());
        Assert.True (FramesUntil (() => !Server.Connected ()));
    }

    [Fact]
    public void Disabling_stops_listening_enabling_listens_again_and_quitting_closes_all () {
        m_Host.SetActive (false);
        Assert.Throws<SocketException> (() => new TcpClient ().Connect (IPAddress.Loopback, m_Port));

        m_Host.SetActive (true);
        using TcpClient client = Connect ();
        Assert.True (Server.Connected ());

        m_Host.SendMessage ("OnApplicationQuit");
        Assert.False (Server.Connected ());
        // An empty read means the server side has closed the connection.
        Assert.Equal ("", Read (client));
        Assert.Throws<SocketException> (() => new TcpClient ().Connect (IPAddress.Loopback, m_Port));
    }
}
