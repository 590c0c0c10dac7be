// Stand-in for the game's networking, all in one process: the server (ZNet) with its clock and the
// peers the host adds, networked objects (ZDO, ZDOMan, ZNetView), the binary ZPackage, and routed
// RPCs whose arguments travel through a ZPackage as on the wire.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Runs the game's network inside one process, so some answers differ from the game's.
/// ZNet.IsServer always returns true here, where a connected client's copy returns false. Every
/// networked object lives in this one ZDOMan under this session's id. ZNetView creates and owns its
/// ZDO when it wakes, and an RPC's arguments are written into a ZPackage and read back in the order
/// of the registered handler's type parameters.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>The same number for the same text on every run and machine.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // The world's clock, in seconds; it starts on the morning of day 1.
    private double m_netTime = 2100.0;

    private void Awake() => instance = this;

    private void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => true;

    public double GetTimeSeconds() => m_netTime;

    public List<ZNetPeer> GetPeers() => m_peers.ToList();

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    /// <summary>A player connects: a peer with its own connection and character.</summary>
    public ZNetPeer AddPeer(string playerName)
    {
        long uid = ZDOMan.GetSessionID() + 1 + m_peers.Count;
        var peer = new ZNetPeer { m_uid = uid, m_playerName = playerName, m_characterID = new ZDOID(uid, 1) };
        m_peers.Add(peer);
        return peer;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
}

/// <summary>A networked object's data: values by key hash, its owner, prefab and position.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private int m_prefab;
    private Vector3 m_position;
    private long m_owner;
    internal bool m_valid = true;

    internal ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    // Booleans are kept as ints, 1 or 0.
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, byte[] value) => m_values[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_values.TryGetValue(hash, out object v) && v is byte[] b ? b : defaultValue;
}

/// <summary>Every ZDO of the world, by id and, in m_objectsBySector, under its zone's sector.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.SectorCount];

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefabHash, position);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        uint sector = SectorOf(zdo);
        if (sector < m_objectsBySector.Length) (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
        return zdo;
    }

    private static uint SectorOf(ZDO zdo)
    {
        Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
        return ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
    }

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        uint sector = SectorOf(zdo);
        if (sector < m_objectsBySector.Length) m_objectsBySector[sector]?.Remove(zdo);
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Adds the ZDOs of this prefab to the list; true once the walk is done (here, at once).</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index = m_objectsByID.Count;
        return true;
    }
}

/// <summary>Gives an instantiated networked object its own ZDO, owned by this game.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        string prefab = gameObject.name.Replace("(Clone)", "");
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
}

/// <summary>Binary data written and read in order, as it crosses the network.</summary>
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
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(double value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public void Write(ZDOID value) { m_writer.Write(value.UserID); m_writer.Write(value.ID); }
    public void Write(ZPackage package) => Write(package.GetArray());
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;
}

/// <summary>RPCs by name. Everybody, this session, the server and every joined peer are in this
/// process, so each call is handled here, its arguments read back from the ZPackage they travel in.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, p) => f(sender, (T)Read(p, typeof(T)));

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) =>
        m_functions[name.GetStableHashCode()] = (sender, p) => f(sender, (T1)Read(p, typeof(T1)), (T2)Read(p, typeof(T2)));

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) =>
        m_functions[name.GetStableHashCode()] = (sender, p) =>
            f(sender, (T1)Read(p, typeof(T1)), (T2)Read(p, typeof(T2)), (T3)Read(p, typeof(T3)));

    /// <summary>To the server, which is this game.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var wire = new ZPackage();
        foreach (object p in parameters) Write(wire, p);
        // A routed call is handled once, right here, and the handler always receives this
        // session's id as the sender. In the game, a call to Everybody reaches each peer and the
        // sender is the calling peer. A target that is not Everybody, this session or an added
        // peer is dropped without error, and so is a name that was never registered.
        bool here = targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID()
            || (ZNet.instance && ZNet.instance.GetPeer(targetPeerID) != null);
        if (!here || !m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, ZPackage> f)) return;
        f(ZDOMan.GetSessionID(), new ZPackage(wire.GetArray()));
    }

    private static void Write(ZPackage p, object value)
    {
        switch (value)
        {
            case int i: p.Write(i); break;
            case long l: p.Write(l); break;
            case float f: p.Write(f); break;
            case double d: p.Write(d); break;
            case bool b: p.Write(b); break;
            case string s: p.Write(s); break;
            case Vector3 v: p.Write(v); break;
            case ZDOID id: p.Write(id); break;
            case ZPackage package: p.Write(package); break;
            case byte[] data: p.Write(data); break;
            default: throw new ArgumentException("Can't send a " + value?.GetType().Name);
        }
    }

    private static object Read(ZPackage p, Type type)
    {
        if (type == typeof(int)) return p.ReadInt();
        if (type == typeof(long)) return p.ReadLong();
        if (type == typeof(float)) return p.ReadSingle();
        if (type == typeof(double)) return p.ReadDouble();
        if (type == typeof(bool)) return p.ReadBool();
        if (type == typeof(string)) return p.ReadString();
        if (type == typeof(Vector3)) return p.ReadVector3();
        if (type == typeof(ZDOID)) return p.ReadZDOID();
        if (type == typeof(ZPackage)) return p.ReadPackage();
        if (type == typeof(byte[])) return p.ReadByteArray();
        throw new ArgumentException("Can't receive a " + type.Name);
    }
}
