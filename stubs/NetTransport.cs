// Stand-in driver (not game API and not the real game code): carries a world's network between a
// server Host and client Hosts over TCP on this machine. A package goes as an int length and its
// bytes, the first byte its kind; a reader thread per connection queues what arrives, and
// ZNet.Update hands the queue to Poll on the main loop thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

public sealed class ZNetTransport
{
    /// The port a Host listens on and connects to when its command line names none.
    public const int DefaultPort = 2456;

    // Kinds: 0 is queued by a reader whose connection ended.
    private const byte Closed = 0;
    /// Client to server: uid, host name, player id and name.
    private const byte Hello = 1;
    /// Server to client: server uid, whether the client is admin, the server's plugins.
    private const byte Welcome = 2;
    /// A routed RPC package, either way.
    private const byte Routed = 3;
    /// Client to server: the character's ZDOID and its ZDO data.
    private const byte Character = 4;

    private sealed class Connection
    {
        public TcpClient m_client;
        public ZNetPeer m_peer;

        public void Send(byte kind, byte[] data)
        {
            var frame = new byte[5 + data.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(0, 4), data.Length + 1);
            frame[4] = kind;
            data.CopyTo(frame, 5);
            try
            {
                lock (this) m_client.GetStream().Write(frame, 0, frame.Length);
            }
            catch (Exception) { } // a broken connection is reported by its reader
        }
    }

    private readonly ConcurrentQueue<(Connection conn, byte kind, byte[] data)> m_received = new ConcurrentQueue<(Connection, byte, byte[])>();
    private readonly List<Connection> m_connections = new List<Connection>();
    private TcpListener m_listener;
    private Connection m_server;
    private ZDOID m_sentCharacter = ZDOID.None;
    private uint m_sentRevision;
    private Vector3 m_sentPosition;

    /// <summary>Server: accepts clients on the address and port; null (with a message) when the
    /// port cannot be taken.</summary>
    public static ZNetTransport Listen(string address, int port)
    {
        var transport = new ZNetTransport();
        try
        {
            transport.m_listener = new TcpListener(IPAddress.Parse(address), port);
            transport.m_listener.Start();
        }
        catch (Exception e)
        {
            System.Console.Out.WriteLine($"[ZNet] не удалось слушать {address}:{port}: {e.Message}");
            return null;
        }
        new Thread(transport.Accept) { IsBackground = true }.Start();
        System.Console.Out.WriteLine($"[ZNet] сервер слушает {address}:{port}");
        return transport;
    }

    /// <summary>Client: connects to the server and introduces itself under the host name; null
    /// (with a message) when no server answers.</summary>
    public static ZNetTransport Connect(string address, int port, string hostName)
    {
        var transport = new ZNetTransport();
        var conn = new Connection { m_client = new TcpClient() };
        try
        {
            conn.m_client.Connect(address, port);
        }
        catch (Exception e)
        {
            System.Console.Out.WriteLine($"[ZNet] нет подключения к {address}:{port}: {e.Message}");
            return null;
        }
        conn.m_peer = new ZNetPeer(new ZSocket(address, pkg => conn.Send(Routed, pkg.GetArray())), true);
        transport.m_server = conn;
        transport.Start(conn);
        var hello = new ZPackage();
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        hello.Write(ZDOMan.GetSessionID());
        hello.Write(hostName);
        hello.Write(profile != null ? profile.GetPlayerID() : 0L);
        hello.Write(profile != null ? profile.GetName() : "");
        conn.Send(Hello, hello.GetArray());
        return transport;
    }

    /// <summary>Handles what arrived since the last frame; a client then sends its character
    /// when it changed.</summary>
    public void Poll(ZNet net)
    {
        while (m_received.TryDequeue(out var item))
        {
            var pkg = new ZPackage(item.data);
            ZNetPeer peer = item.conn.m_peer;
            switch (item.kind)
            {
                case Hello when m_server == null && peer == null:
                    long uid = pkg.ReadLong();
                    var conn = item.conn;
                    peer = conn.m_peer = new ZNetPeer(new ZSocket(pkg.ReadString(), p => conn.Send(Routed, p.GetArray())), false)
                    {
                        m_uid = uid, m_playerID = pkg.ReadLong(), m_playerName = pkg.ReadString()
                    };
                    net.m_peers.Add(peer);
                    var welcome = new ZPackage();
                    welcome.Write(ZDOMan.GetSessionID());
                    welcome.Write(net.IsAdmin(peer.m_socket.GetHostName()));
                    welcome.Write(Chainloader.PluginInfos.Count);
                    foreach (string guid in Chainloader.PluginInfos.Keys) welcome.Write(guid);
                    conn.Send(Welcome, welcome.GetArray());
                    System.Console.Out.WriteLine($"[ZNet] подключился {peer.m_socket.GetHostName()} ({peer.m_uid})");
                    break;
                case Welcome when item.conn == m_server:
                    peer.m_uid = pkg.ReadLong();
                    bool admin = pkg.ReadBool();
                    var plugins = new List<string>();
                    for (int n = pkg.ReadInt(); n > 0; n--) plugins.Add(pkg.ReadString());
                    net.m_peers.Add(peer);
                    SynchronizationManager.Instance.SetServerInfo(admin, plugins);
                    System.Console.Out.WriteLine($"[ZNet] подключено к серверу{(admin ? " (администратор)" : "")}");
                    break;
                case Routed:
                    if (peer != null && peer.IsReady()) ZRoutedRpc.instance?.RPC_RoutedRPC(peer.m_rpc, pkg);
                    break;
                case Character when m_server == null:
                    if (peer == null || ZDOMan.instance == null) break;
                    peer.m_characterID = pkg.ReadZDOID();
                    ZDOMan.instance.GetOrCreateZDO(peer.m_characterID).Deserialize(pkg);
                    break;
                case Closed:
                    if (peer == null || !net.m_peers.Remove(peer)) break;
                    System.Console.Out.WriteLine(peer.m_server ? "[ZNet] соединение с сервером потеряно" : $"[ZNet] отключился {peer.m_socket.GetHostName()} ({peer.m_uid})");
                    break;
            }
        }
        if (m_server != null) SendCharacter();
    }

    /// <summary>Stops listening and ends every connection.</summary>
    public void Close()
    {
        m_listener?.Stop();
        lock (m_connections)
            foreach (var conn in m_connections) conn.m_client.Close();
    }

    private void SendCharacter()
    {
        if (!m_server.m_peer.IsReady() || Player.m_localPlayer == null || ZDOMan.instance == null) return;
        ZDO zdo = ZDOMan.instance.GetZDO(Player.m_localPlayer.GetZDOID());
        if (zdo == null || (zdo.m_uid == m_sentCharacter && zdo.DataRevision == m_sentRevision && zdo.GetPosition() == m_sentPosition)) return;
        m_sentCharacter = zdo.m_uid;
        m_sentRevision = zdo.DataRevision;
        m_sentPosition = zdo.GetPosition();
        var pkg = new ZPackage();
        pkg.Write(zdo.m_uid);
        zdo.Serialize(pkg);
        m_server.Send(Character, pkg.GetArray());
    }

    private void Accept()
    {
        try
        {
            while (true) Start(new Connection { m_client = m_listener.AcceptTcpClient() });
        }
        catch (Exception) { } // the listener was stopped
    }

    private void Start(Connection conn)
    {
        lock (m_connections) m_connections.Add(conn);
        new Thread(() => Read(conn)) { IsBackground = true }.Start();
    }

    private void Read(Connection conn)
    {
        try
        {
            var reader = new BinaryReader(conn.m_client.GetStream());
            while (true)
            {
                int length = reader.ReadInt32();
                if (length < 1) break;
                byte[] frame = reader.ReadBytes(length);
                if (frame.Length < length) break;
                m_received.Enqueue((conn, frame[0], frame.AsSpan(1).ToArray()));
            }
        }
        catch (Exception) { }
        m_received.Enqueue((conn, Closed, Array.Empty<byte>()));
    }
}
