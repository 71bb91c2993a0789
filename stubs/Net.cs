// Stand-in for the game's networking and persistence (not the real game code): the members the plugin
// calls, with plain behaviour. Members marked "driver" are not game API; the Host and the tests use
// them to set up and run a world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None => new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>A byte buffer with a read/write position: little-endian numbers, strings as a 7-bit
/// length and UTF-8 bytes, arrays and nested packages as an int length and the bytes.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(byte v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(ushort v) => m_writer.Write(v);
    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    public void Write(byte[] v)
    {
        m_writer.Write(v.Length);
        m_writer.Write(v);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(ZDOID v)
    {
        m_writer.Write(v.UserID);
        m_writer.Write(v.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position)
            throw new EndOfStreamException();
        return m_reader.ReadBytes(length);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        return new ZDOID(user, m_reader.ReadUInt32());
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        return new Vector3(x, y, m_reader.ReadSingle());
    }
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    // The item names VisEquipment shares through the ZDO of a character.
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
}

/// <summary>A world object's data: values kept by key and type, position, prefab and owner.</summary>
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; private set; }

    internal Vector2i m_sector;
    internal bool m_valid = true;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool IsValid() => m_valid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int hash) => m_prefab = hash;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    /// <summary>Moves the ZDO, and into another sector list of ZDOMan when it crosses a zone.</summary>
    public void SetPosition(Vector3 pos)
    {
        if (pos == m_position) return;
        m_position = pos;
        Vector2i sector = ZoneSystem.GetZone(pos);
        if (sector == m_sector) return;
        if (ZDOMan.instance != null && m_valid)
            ZDOMan.instance.MoveSector(this, m_sector, sector);
        m_sector = sector;
    }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public int GetInt(int key, int defaultValue = 0) => m_ints.TryGetValue(key, out int v) ? v : defaultValue;
    public long GetLong(int key, long defaultValue) => m_longs.TryGetValue(key, out long v) ? v : defaultValue;
    public float GetFloat(int key, float defaultValue) => m_floats.TryGetValue(key, out float v) ? v : defaultValue;
    public bool GetBool(int key, bool defaultValue) => m_ints.TryGetValue(key, out int v) ? v != 0 : defaultValue;
    public string GetString(int key, string defaultValue) => m_strings.TryGetValue(key, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int key, byte[] defaultValue = null) => m_byteArrays.TryGetValue(key, out byte[] v) ? v : defaultValue;

    public void Set(int key, int v) => Put(m_ints, key, v);
    public void Set(int key, long v) => Put(m_longs, key, v);
    public void Set(int key, float v) => Put(m_floats, key, v);
    public void Set(int key, bool v) => Put(m_ints, key, v ? 1 : 0);
    public void Set(int key, string v) => Put(m_strings, key, v);

    public void Set(int key, byte[] v)
    {
        m_byteArrays[key] = v;
        DataRevision++;
    }

    // Only a changed value counts as a new data revision.
    private void Put<T>(Dictionary<int, T> values, int key, T v)
    {
        if (values.TryGetValue(key, out T old) && EqualityComparer<T>.Default.Equals(old, v)) return;
        values[key] = v;
        DataRevision++;
    }

    /// <summary>Writes the data as another peer's copy receives it (driver counterpart of Deserialize).</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_owner);
        pkg.Write(m_position);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        pkg.Write(m_ints.Count);
        foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count);
        foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_floats.Count);
        foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    /// <summary>Replaces the data with a copy received from another peer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_owner = pkg.ReadLong();
        SetPosition(pkg.ReadVector3());
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        m_ints.Clear();
        m_longs.Clear();
        m_floats.Clear();
        m_strings.Clear();
        m_byteArrays.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        DataRevision++;
    }
}

/// <summary>The zones around a sector that FindSectorObjects looks at: <c>area</c> zones each way,
/// and, when distant objects are included, their distant ZDOs <c>distantArea</c> zones further.</summary>
public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

/// <summary>Creates, finds and destroys ZDOs, kept by id and in one list per zone (sector).</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    // Sectors cover the zones -SectorHalfWidth..SectorHalfWidth each way; ZDOs outside go to a
    // dictionary of their own.
    private const int SectorHalfWidth = 160;
    private const int SectorWidth = SectorHalfWidth * 2 + 1;

    public List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    private readonly Dictionary<Vector2i, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2i, List<ZDO>>();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    /// <summary>Driver: a fresh store for this session.</summary>
    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);

    /// <summary>A ZDO under the given id, owned by the peer the id names (driver: one another peer
    /// made, as it arrives here).</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(uid, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(uid.UserID);
        m_objectsByID[zdo.m_uid] = zdo;
        SectorList(zdo.m_sector, true).Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>Driver: the copy of another peer's ZDO under its id, made at its first data.</summary>
    public ZDO GetOrCreateZDO(ZDOID id)
    {
        if (m_objectsByID.TryGetValue(id, out ZDO zdo)) return zdo;
        zdo = new ZDO(id, Vector3.zero);
        m_objectsByID[id] = zdo;
        SectorList(zdo.m_sector, true).Add(zdo);
        return zdo;
    }

    /// <summary>Destroys a ZDO this session owns; one owned by another peer is left alone.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid || zdo.GetOwner() != m_sessionID) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        SectorList(zdo.m_sector, false)?.Remove(zdo);
    }

    /// <summary>Adds the ZDOs of the zones within the area around a sector.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int outer = area.m_includeDistant ? area.m_area + area.m_distantArea : area.m_area;
        for (int y = sector.y - outer; y <= sector.y + outer; y++)
        {
            for (int x = sector.x - outer; x <= sector.x + outer; x++)
            {
                List<ZDO> list = SectorList(new Vector2i(x, y), false);
                if (list == null) continue;
                bool near = Math.Abs(x - sector.x) <= area.m_area && Math.Abs(y - sector.y) <= area.m_area;
                foreach (ZDO zdo in list)
                {
                    if (near) sectorObjects.Add(zdo);
                    else if (zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
                }
            }
        }
    }

    internal void MoveSector(ZDO zdo, Vector2i from, Vector2i to)
    {
        SectorList(from, false)?.Remove(zdo);
        SectorList(to, true).Add(zdo);
    }

    private List<ZDO> SectorList(Vector2i sector, bool create)
    {
        int x = sector.x + SectorHalfWidth;
        int y = sector.y + SectorHalfWidth;
        List<ZDO> list;
        if (x >= 0 && x < SectorWidth && y >= 0 && y < SectorWidth)
        {
            int index = y * SectorWidth + x;
            list = m_objectsBySector[index];
            if (list == null && create) list = m_objectsBySector[index] = new List<ZDO>();
            return list;
        }
        if (!m_objectsByOutsideSector.TryGetValue(sector, out list) && create)
            m_objectsByOutsideSector[sector] = list = new List<ZDO>();
        return list;
    }
}

/// <summary>The role of a connection: its remote host name, and the way packages leave through it.</summary>
public interface ISocket
{
    string GetHostName();
    void Send(ZPackage pkg);
}

/// <summary>Driver (not game API): a connection whose packages go to a delegate, which a transport
/// (or a test) sets to carry them to the other side.</summary>
public class ZSocket : ISocket
{
    public string m_hostName;
    public Action<ZPackage> m_send;

    public ZSocket(string hostName, Action<ZPackage> send = null)
    {
        m_hostName = hostName;
        m_send = send;
    }

    public string GetHostName() => m_hostName;
    public void Send(ZPackage pkg) => m_send?.Invoke(pkg);
}

/// <summary>The call channel of one connection. A package that arrives on it is handed to
/// ZRoutedRpc.RPC_RoutedRPC together with this ZRpc, so the receiver knows the delivering peer.</summary>
public class ZRpc
{
    private readonly ISocket m_socket;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public void SendPackage(ZPackage pkg) => m_socket?.Send(pkg);
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public long m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    /// <summary>Driver: true for the connection to the server (on a client).</summary>
    public bool m_server;
    internal bool m_joinAnnounced;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>Ready once the handshake gave the peer its uid.</summary>
    public bool IsReady() => m_uid != 0L;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Driver: set by the world set-up.</summary>
    public bool m_isServer = true;
    public bool m_isDedicated;
    /// <summary>Driver: the admin host names; null reads adminlist.txt in the working folder.</summary>
    public List<string> m_adminList;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>Driver: the TCP connection to the server or the clients (set by the Host), if any.</summary>
    public ZNetTransport m_transport;
    private double m_netTime;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_netTime = 0.0;
    }

    /// <summary>Advances the world clock, handles what the transport received and, on the server,
    /// hands each newly ready peer to the initial synchronisation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_netTime += Time.deltaTime;
        m_transport?.Poll(this);
        if (!m_isServer) return;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_joinAnnounced || !peer.IsReady()) continue;
            peer.m_joinAnnounced = true;
            Jotunn.Managers.SynchronizationManager.Instance.OnPeerJoined(peer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        m_transport?.Close();
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server && peer.IsReady()) return peer;
        return null;
    }

    public bool IsAdmin(string hostName)
    {
        IEnumerable<string> list = m_adminList;
        if (list == null)
        {
            string path = Path.Combine(Directory.GetCurrentDirectory(), "adminlist.txt");
            list = File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
        }
        foreach (string line in list)
        {
            string entry = line.Trim();
            if (entry.Length > 0 && !entry.StartsWith("//") && entry == hostName) return true;
        }
        return false;
    }

    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
}

/// <summary>Calls a named method on one peer (target uid), or on every peer and this instance
/// (target 0). A package carries the header msgId, sender, target, target ZDO and method hash,
/// then the arguments.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    private long m_rpcMsgID = 1;

    /// <summary>Driver: the router of this instance; registers the plugin RPCs made so far.</summary>
    public ZRoutedRpc()
    {
        instance = this;
        Jotunn.Managers.NetworkManager.Instance.RegisterAll();
    }

    /// <summary>The handler gets the sender uid and a package holding the call's arguments.</summary>
    public void Register(string name, Action<long, ZPackage> handler)
    {
        m_functions[name.GetStableHashCode()] = handler;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        var pkg = new ZPackage();
        pkg.Write(m_rpcMsgID++);
        pkg.Write(self);
        pkg.Write(targetPeerID);
        pkg.Write(targetZDO);
        pkg.Write(methodName.GetStableHashCode());
        foreach (object parameter in parameters)
            WriteParameter(pkg, parameter);

        // The package leaves for the peers first; the call on this instance comes last.
        if (targetPeerID != self)
            Forward(pkg, targetPeerID, null);
        if (targetPeerID == self || targetPeerID == Everybody)
            RPC_RoutedRPC(null, new ZPackage(pkg.GetArray()));
    }

    /// <summary>Takes a routed package that arrived through <paramref name="rpc"/> (null for this
    /// instance's own calls): the server passes on what is meant for other peers, and a call meant
    /// for this instance runs its handler.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        pkg.ReadLong();
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        ZDOID targetZDO = pkg.ReadZDOID();
        int method = pkg.ReadInt();
        var args = new ZPackage(data.AsSpan(pkg.GetPos()).ToArray());

        long self = ZDOMan.GetSessionID();
        if (rpc != null && target != self && ZNet.instance != null && ZNet.instance.IsServer())
            Forward(new ZPackage(data), target, rpc);
        if (target != self && target != Everybody) return;

        Action<long, ZPackage> handler;
        if (!targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
            handler = view != null ? view.GetRPC(method) : null;
        }
        else
        {
            m_functions.TryGetValue(method, out handler);
        }
        handler?.Invoke(sender, args);
    }

    // A server sends to the target peer (or all peers but the one it came from); a client sends
    // everything to its server, which routes it on.
    private static void Forward(ZPackage pkg, long target, ZRpc from)
    {
        ZNet net = ZNet.instance;
        if (net == null) return;
        if (!net.IsServer())
        {
            net.GetServerPeer()?.m_rpc.SendPackage(pkg);
            return;
        }
        foreach (ZNetPeer peer in net.GetPeers())
        {
            if (!peer.IsReady() || peer.m_rpc == from) continue;
            if (target == Everybody || peer.m_uid == target)
                peer.m_rpc.SendPackage(pkg);
        }
    }

    private static void WriteParameter(ZPackage pkg, object parameter)
    {
        switch (parameter)
        {
            case ZPackage v: pkg.Write(v); break;
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            default: throw new ArgumentException("ZRoutedRpc: unsupported parameter type " + parameter?.GetType());
        }
    }
}

/// <summary>Links a scene object to its ZDO, made when the object wakes up in a world (prefabs stay
/// inactive and get none); while this instance owns it, the object's position is written to it.</summary>
public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void Update()
    {
        if (!IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    /// <summary>Driver: a handler for routed calls aimed at this object's ZDO.</summary>
    public void Register(string name, Action<long, ZPackage> handler)
    {
        m_functions[name.GetStableHashCode()] = handler;
    }

    internal Action<long, ZPackage> GetRPC(int hash) => m_functions.TryGetValue(hash, out var handler) ? handler : null;
}

/// <summary>The animation values a character shares: kept in its ZDO, bools as 0/1 ints under
/// their hash plus a fixed offset.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private const int BoolOffset = 438569;

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetFloat(int hash, float v) => Owned()?.Set(hash, v);
    public void SetInt(int hash, int v) => Owned()?.Set(hash, v);
    public void SetBool(int hash, bool v) => Owned()?.Set(hash + BoolOffset, v ? 1 : 0);

    /// <summary>Driver: the last trigger set (the stand-in plays no animations).</summary>
    public string m_lastTrigger;
    public void SetTrigger(string name) => m_lastTrigger = name;

    private ZDO Owned()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsOwner() ? view.GetZDO() : null;
    }
}
