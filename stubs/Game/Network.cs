// Stand-in for the game (network objects, ZDOs, routed RPCs), written for this project's tests; it is not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    // A plain deterministic hash (FNV-1a over the UTF-16 characters).
    public static int GetStableHashCode(this string str)
    {
        // These hashes are not the game's own stable hash, so a hash made here does not match the
        // one the game makes for the same name.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).TrimEnd();
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1 }
}

// A network object's data: values by key, position, rotation, owner and connections.
public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    internal bool m_valid = true;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) && value is T t ? t : defaultValue;
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
    public void Set(string name, string value) => m_values[name] = value ?? "";
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
    }
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_prefab = prefabHash };
        zdo.SetPosition(position);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && m_objectsByID.Remove(zdo.m_uid)) zdo.m_valid = false;
    }

    // Every ZDO whose prefab carries a TeleportWorld, oldest first.
    public List<ZDO> GetPortals()
    {
        ZNetScene scene = ZNetScene.instance;
        return m_objectsByID.Values.Where(zdo =>
        {
            GameObject prefab = scene != null ? scene.GetPrefab(zdo.m_prefab) : null;
            return prefab != null && prefab.GetComponent<TeleportWorld>() != null;
        }).OrderBy(zdo => zdo.m_uid.ID).ToList();
    }

    // The server pairs portals by tag: a broken pair (renamed, destroyed or re-paired) is cleared,
    // then each unpaired tagged portal is joined with the first other unpaired one of the same tag.
    internal void ConnectPortals()
    {
        const ZDOExtraData.ConnectionType Portal = ZDOExtraData.ConnectionType.Portal;
        List<ZDO> portals = GetPortals();
        foreach (ZDO zdo in portals)
        {
            ZDOID id = zdo.GetConnectionZDOID(Portal);
            if (id.IsNone()) continue;
            ZDO other = GetZDO(id);
            string tag = zdo.GetString("tag", "");
            if (other == null || tag.Length == 0 || other.GetString("tag", "") != tag || other.GetConnectionZDOID(Portal) != zdo.m_uid)
                zdo.SetConnection(Portal, ZDOID.None);
        }
        foreach (ZDO zdo in portals)
        {
            string tag = zdo.GetString("tag", "");
            if (tag.Length == 0 || !zdo.GetConnectionZDOID(Portal).IsNone()) continue;
            ZDO other = portals.FirstOrDefault(o => o != zdo && o.GetConnectionZDOID(Portal).IsNone() && o.GetString("tag", "") == tag);
            if (other == null) continue;
            zdo.SetConnection(Portal, other.m_uid);
            other.SetConnection(Portal, zdo.m_uid);
        }
    }
}

// Plain binary package: writes append at the end, reads run from the start on their own position.
public class ZPackage
{
    private readonly List<byte> m_data = new List<byte>();
    private int m_read;

    public ZPackage() { }
    public ZPackage(byte[] data) { m_data.AddRange(data); }

    public byte[] GetArray() => m_data.ToArray();
    public int Size() => m_data.Count;
    public void Write(int data) => m_data.AddRange(BitConverter.GetBytes(data));
    public void Write(long data) => m_data.AddRange(BitConverter.GetBytes(data));
    public void Write(float data) => m_data.AddRange(BitConverter.GetBytes(data));
    public void Write(bool data) => m_data.Add(data ? (byte)1 : (byte)0);
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(string data)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(data ?? "");
        // The length goes first as a 4-byte int; the game writes strings with BinaryWriter, whose
        // length prefix is 7-bit encoded, so a package written by one does not read back in the
        // other.
        Write(bytes.Length);
        m_data.AddRange(bytes);
    }

    private byte[] Take(int count)
    {
        if (m_read + count > m_data.Count) throw new EndOfStreamException("Read past the end of the package.");
        byte[] bytes = m_data.GetRange(m_read, count).ToArray();
        m_read += count;
        return bytes;
    }

    public int ReadInt() => BitConverter.ToInt32(Take(4), 0);
    public long ReadLong() => BitConverter.ToInt64(Take(8), 0);
    public float ReadSingle() => BitConverter.ToSingle(Take(4), 0);
    public bool ReadBool() => Take(1)[0] != 0;
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public string ReadString() => Encoding.UTF8.GetString(Take(ReadInt()));
}

// Every peer of the stand-in lives in this process: a call goes synchronously to the handler
// registered under its name, with ZNet.GetUID() as the sender; a package arrives as a fresh copy.
public class ZRoutedRpc
{
    public static long Everybody = 0L;
    public static ZRoutedRpc instance { get; private set; }
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);

    /// <summary>
    /// This returns this process's own id even when m_isServer is false; the game returns the
    /// server peer's id.
    /// </summary>
    public long GetServerPeerID() => ZNet.GetUID();

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // targetPeerID is not read, so even a call meant for another peer, or for Everybody, runs
        // once, right here; the game routes it to that peer or to all of them.
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, object[]> f)) return;
        f(ZNet.GetUID(), parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p).ToArray());
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    private static long s_uid;
    public bool m_isServer = true; // stand-in: a local game is the server; tests may act as a client

    private void Awake()
    {
        instance = this;
        // The id is the same on every run; the game makes a new one for each session.
        s_uid = 6482915173L;
        new ZDOMan(s_uid);
        new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;
    /// <summary>
    /// This is always false here; the game gives true when it runs as a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public static long GetUID() => s_uid;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // A network object that wakes up in the world gets a new ZDO for its prefab.
    private void Awake()
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null) return;
        // Every Awake makes a new ZDO; the game first takes the ZDO that its scene hands over when
        // it builds an object for an existing ZDO.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        // Destroying the object here also destroys its ZDO; in the game an object that is only
        // unloaded keeps its ZDO.
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    // The owner keeps each object's ZDO in step with its transform.
    private void Update()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value == null || !pair.Key.IsOwner()) continue;
            pair.Key.SetPosition(pair.Value.transform.position);
            pair.Key.SetRotation(pair.Value.transform.rotation);
        }
    }
}
