// Stand-in for the game's networking: ZNet as a dedicated server listening on a loopback TCP port,
// as a client of host:port, or, by default, as a single-player session that is its own server;
// its peers, RPCs and packages. All of it runs on the main thread: each frame ZNet takes new
// connections and handles the messages that have arrived.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Messages travel as ZPackage bytes written by a BinaryWriter. ZRpc puts a hash of the method name
/// first. ZSocket sends each package behind a four-byte length, and Recv returns it only once all
/// of its bytes have arrived. ZRpc.Update then dispatches each package by that hash. A client's
/// Awake opens the socket and sends PeerInfo, and the server's answer marks the client Connected.
/// The handshake carries only the random uid, so this stub never checks versions or passwords,
/// unlike the game, which turns away peers that do not match.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);

    public void Write(ZPackage pkg)
    {
        var data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
}

/// <summary>A TCP connection that carries whole packages, each behind its length.</summary>
public class ZSocket
{
    private readonly TcpClient m_client;
    private readonly List<byte> m_received = new List<byte>();
    private readonly string m_endPoint;
    private bool m_connected = true;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_endPoint = client.Client.RemoteEndPoint.ToString();
    }

    public string GetEndPointString() => m_endPoint;
    public bool IsConnected() => m_connected;

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        var data = pkg.GetArray();
        try
        {
            m_client.Client.Send(BitConverter.GetBytes(data.Length));
            m_client.Client.Send(data);
        }
        catch (SocketException) { m_connected = false; }
    }

    /// <summary>The next whole package that has arrived, or null.</summary>
    public ZPackage Recv()
    {
        if (m_connected)
        {
            try
            {
                var socket = m_client.Client;
                if (socket.Available > 0)
                {
                    var buffer = new byte[socket.Available];
                    m_received.AddRange(new ArraySegment<byte>(buffer, 0, socket.Receive(buffer)));
                }
                // Readable with nothing to read: the other side has closed.
                else if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0) m_connected = false;
            }
            catch (SocketException) { m_connected = false; }
        }
        if (m_received.Count < 4) return null;
        var length = BitConverter.ToInt32(m_received.GetRange(0, 4).ToArray());
        if (m_received.Count < 4 + length) return null;
        var pkg = new ZPackage(m_received.GetRange(4, length).ToArray());
        m_received.RemoveRange(0, 4 + length);
        return pkg;
    }

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }
}

public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ZSocket socket) { m_socket = socket; }

    public ZSocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));

    /// <summary>
    /// Any parameter other than an int, float, bool, string or ZPackage throws here, even a long,
    /// unlike the game's ZRpc, which also sends longs and other types.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var p in parameters)
        {
            switch (p)
            {
                case int i: pkg.Write(i); break;
                case float f: pkg.Write(f); break;
                case bool b: pkg.Write(b); break;
                case string s: pkg.Write(s); break;
                case ZPackage z: pkg.Write(z); break;
                default: throw new ArgumentException("ZRpc cannot send " + p?.GetType());
            }
        }
        m_socket.Send(pkg);
    }

    /// <summary>Handles every message that has arrived, in order; unknown methods are ignored.</summary>
    public void Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
            if (m_functions.TryGetValue(pkg.ReadInt(), out var f)) f(this, pkg);
    }

    private static object Read(ZPackage pkg, Type type) =>
        type == typeof(int) ? pkg.ReadInt() : type == typeof(float) ? pkg.ReadSingle() :
        type == typeof(bool) ? pkg.ReadBool() : type == typeof(string) ? pkg.ReadString() : pkg.ReadPackage();
}

public class ZNetPeer
{
    public readonly ZSocket m_socket;
    public readonly ZRpc m_rpc;

    public ZNetPeer(ZSocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public static ZNet instance;
    private static readonly long s_uid = new System.Random().NextInt64(1, long.MaxValue);
    private static bool s_server = true;
    private static string s_host;
    private static int s_port;
    private static ConnectionStatus s_status;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private TcpListener m_listener;

    /// <summary>host: the next session is a server; with a port above 0 a dedicated one that
    /// listens on the loopback, with 0 a single-player session.</summary>
    public static void SetServer(int port)
    {
        s_server = true;
        s_port = port;
    }

    /// <summary>host: the next session joins the server at host:port.</summary>
    public static void SetServerHost(string host, int port)
    {
        s_server = false;
        s_host = host;
        s_port = port;
    }

    public static long GetUID() => s_uid;
    public static ConnectionStatus GetConnectionStatus() => s_status;
    public bool IsServer() => s_server;

    private void Awake()
    {
        instance = this;
        if (s_server)
        {
            s_status = ConnectionStatus.Connected;
            if (s_port <= 0) return;
            m_listener = new TcpListener(IPAddress.Loopback, s_port);
            m_listener.Start();
            Debug.Log($"ZNet: server listening on {m_listener.LocalEndpoint}");
            return;
        }
        s_status = ConnectionStatus.Connecting;
        try
        {
            var peer = new ZNetPeer(new ZSocket(new TcpClient(s_host, s_port)));
            m_peers.Add(peer);
            OnNewConnection(peer);
            peer.m_rpc.Invoke("PeerInfo", PeerInfo());
        }
        catch (SocketException e)
        {
            Debug.Log($"ZNet: could not connect to {s_host}:{s_port}: {e.Message}");
            s_status = ConnectionStatus.ErrorConnectFailed;
        }
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            var peer = new ZNetPeer(new ZSocket(m_listener.AcceptTcpClient()));
            m_peers.Add(peer);
            Debug.Log($"ZNet: new connection from {peer.m_socket.GetEndPointString()}");
            OnNewConnection(peer);
        }
        foreach (var peer in m_peers.ToArray())
        {
            try { peer.m_rpc.Update(); }
            catch (Exception e) { Debug.LogError(e); }
            if (!peer.m_socket.IsConnected() && m_peers.Contains(peer)) Disconnect(peer);
        }
        if (s_server || m_peers.Count > 0) return;
        // The connection to the server is gone: the session ends and the main menu tells why.
        if (s_status == ConnectionStatus.Connecting || s_status == ConnectionStatus.Connected) s_status = ConnectionStatus.ErrorDisconnected;
        SceneManager.LoadScene("start");
        FejdStartup.instance.ShowConnectError();
    }

    private ZPackage PeerInfo()
    {
        var pkg = new ZPackage();
        pkg.Write(s_uid);
        return pkg;
    }

    private ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (!s_server) peer.m_rpc.Register<int>("Error", RPC_Error);
    }

    // The server takes the client's info and answers with its own; then the client is connected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var uid = pkg.ReadLong();
        if (!s_server)
        {
            s_status = ConnectionStatus.Connected;
            Debug.Log("ZNet: connected to the server");
            return;
        }
        Debug.Log($"ZNet: peer {uid} joined from {rpc.GetSocket().GetEndPointString()}");
        rpc.Invoke("PeerInfo", PeerInfo());
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        s_status = (ConnectionStatus)error;
        Debug.Log($"ZNet: the server sent error {s_status}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        Debug.Log($"ZNet: disconnecting {peer.m_socket.GetEndPointString()}");
        peer.m_socket.Close();
        m_peers.Remove(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (var peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        m_listener?.Stop();
        if (instance == this) instance = null;
    }
}
