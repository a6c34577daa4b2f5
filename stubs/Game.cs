// Stand-in for the game's own types (networking, world, environment, player, pieces): plain classes that
// hold their state so that the plug-in's code runs and computes its results. A ZDO keeps its values,
// ZRoutedRpc dispatches to handlers registered on this machine, EnvMan keeps the current environment and
// the world's clock. Nothing is sent over a network or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s) { return StableHash.Of(s); }
}

public static class StableHash
{
    /// <summary>
    /// A single running hash with one multiplier, so its values differ from the game's
    /// GetStableHashCode for the same string. Hashes made here must not be compared with ones saved
    /// by the game.
    /// </summary>
    public static int Of(string s) { unchecked { int h = 5381; foreach (char c in s ?? "") { h = h * 33 + c; } return h; } }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static readonly ZDOID None = new ZDOID(0, 0);
    public bool IsNone() { return UserID == 0 && ID == 0; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_bakeTimer = StableHash.Of("bakeTimer"), s_content = StableHash.Of("Content"),
        s_creator = StableHash.Of("creator"), s_fuel = StableHash.Of("fuel"), s_inUse = StableHash.Of("inUse"), s_ownerZDOId = StableHash.Of("owner"),
        s_ownerZDOUserId = StableHash.Of("ownerUser"), s_pickedTime = StableHash.Of("picked_time"), s_plantTime = StableHash.Of("plantTime"),
        s_product = StableHash.Of("product"), s_startTime = StableHash.Of("StartTime"),
        s_owner = StableHash.Of("owner"), s_ownerName = StableHash.Of("ownerName");
}

public class ZDO
{
    readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    public ZDOID m_uid;
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    public bool Distant { get; set; }
    long _owner;
    int _prefab;
    Vector3 _position;
    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; _position = position; }
    public int GetPrefab() { return _prefab; }
    public void SetPrefab(int prefab) { _prefab = prefab; }
    public Vector3 GetPosition() { return _position; }
    public void SetPosition(Vector3 p) { _position = p; DataRevision++; }
    public Vector2s GetSector() { return ZoneSystem.GetZone(_position); }
    public Vector2s GetSectorIndex() { return ZoneSystem.GetZone(_position); }
    public long GetOwner() { return _owner; }
    public bool IsOwner() { return ZDOMan.instance != null && _owner == ZDOMan.GetSessionID(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetOwner(long uid) { if (_owner == uid) { return; } _owner = uid; OwnerRevision++; }
    public bool IsValid() { return ZDOMan.instance != null && ZDOMan.instance.m_objectsByID.ContainsKey(m_uid); }
    T Get<T>(int hash, T fallback) { return _values.TryGetValue(hash, out object v) && v is T t ? t : fallback; }
    void Put(int hash, object v) { _values[hash] = v; DataRevision++; }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public void Set(int hash, int value) { Put(hash, value); }
    /// <summary>
    /// The okForNotOwner flag is ignored and the write always happens, and it bumps DataRevision
    /// like any other Set.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner) { Put(hash, value); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(StableHash.Of(name), defaultValue); }
    public void Set(int hash, float value) { Put(hash, value); }
    public void Set(string name, float value) { Put(StableHash.Of(name), value); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public void Set(int hash, long value) { Put(hash, value); }
    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(StableHash.Of(name), defaultValue); }
    public void Set(int hash, string value) { Put(hash, value); }
    public void Set(string name, string value) { Put(StableHash.Of(name), value); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(StableHash.Of(name), defaultValue); }
    public void Set(string name, bool value) { Put(StableHash.Of(name), value); }
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    uint _next = 1;
    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() { return s_sessionID; }
    public class ZDOPeer
    {
        public struct PeerZDOInfo { public uint m_dataRevision; public long m_ownerRevision; }
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    }
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, _next++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) { return m_objectsByID.TryGetValue(id, out ZDO z) ? z : null; }
    /// <summary>
    /// Adds every ZDO the peer does not own, with no check of revisions, distance or priority,
    /// which the game applies when choosing what to send.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void CreateSyncList(ZDOPeer peer, List<ZDO> toSync) { toSync.AddRange(m_objectsByID.Values.Where(z => z.GetOwner() != peer.m_peer.m_uid)); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShutDown() { m_objectsByID.Clear(); }
}

/// <summary>
/// Values are kept as objects in write order and are never serialized to bytes as in the game. Each
/// read must ask for the same type in the same order, or the cast throws. m_reader wraps an empty
/// stream.
/// </summary>
public class ZPackage
{
    readonly List<object> _items = new List<object>();
    int _read;
    public ZPackage() { }
    public void Write(int v) { _items.Add(v); }
    public void Write(long v) { _items.Add(v); }
    public void Write(float v) { _items.Add(v); }
    public void Write(double v) { _items.Add(v); }
    public void Write(bool v) { _items.Add(v); }
    public void Write(string v) { _items.Add(v); }
    public void Write(byte[] v) { _items.Add(v); }
    public void Write(ZPackage v) { _items.Add(v); }
    public void Write(Vector3 v) { _items.Add(v); }
    public void Write(ZDOID v) { _items.Add(v); }
    T Next<T>() { return (T)_items[_read++]; }
    public int ReadInt() { return Next<int>(); }
    public long ReadLong() { return Next<long>(); }
    public float ReadSingle() { return Next<float>(); }
    public string ReadString() { return Next<string>(); }
    public System.IO.BinaryReader m_reader = new System.IO.BinaryReader(new System.IO.MemoryStream());
    public int GetPos() { return _read; }
    internal object[] Items { get { return _items.ToArray(); } }
}

public interface ISocket
{
    void Send(ZPackage pkg);
    ZPackage Recv();
    void Close();
}

/// <summary>
/// Send puts the package straight into the paired socket's in-memory queue, and no Steam connection
/// is made. Close does not stop later sends or receives here.
/// </summary>
public class ZSteamSocket : ISocket
{
    readonly Queue<ZPackage> _in = new Queue<ZPackage>();
    public ZSteamSocket Other;
    bool _open = true;
    public void Send(ZPackage pkg) { if (Other != null) { Other._in.Enqueue(pkg); } }
    public ZPackage Recv() { return _in.Count > 0 ? _in.Dequeue() : null; }
    public void Close() { _open = false; }
}

public class ZRpc : IDisposable
{
    public ISocket m_socket;
    public readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    public ZRpc(ISocket socket) { m_socket = socket; }
    public void Register(string name, Action<ZRpc, ZPackage> f) { m_functions[StableHash.Of(name)] = f; }
    public void Invoke(string method, params object[] args) { ZPackage p = new ZPackage(); p.Write(StableHash.Of(method)); foreach (object a in args) { ZRoutedRpc.Add(p, a); } m_socket.Send(p); }
    public void HandlePackage(ZPackage package) { int hash = package.ReadInt(); if (m_functions.TryGetValue(hash, out var f)) { f(this, package); } }
    public void Dispose() { m_socket?.Close(); }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID;
    public bool m_server;
    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); m_server = server; }
    public bool IsReady() { return m_uid != 0; }
    public Vector3 GetRefPos() { return m_refPos; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    public readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    public ZRoutedRpc() { instance = this; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[StableHash.Of(name)] = (s, p) => f(s, (T)p.Items[p.GetPos()]); }
    /// <summary>Runs the handler on this machine, the only one in the stand-in world.</summary>
    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        ZPackage p = new ZPackage();
        foreach (object a in args) { Add(p, a); }
        if (m_functions.TryGetValue(StableHash.Of(method), out var f)) { f(ZDOMan.GetSessionID(), p); }
    }
    /// <summary>A routed package that came in over a peer's connection: the method hash, then the arguments.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        int hash = pkg.ReadInt();
        if (m_functions.TryGetValue(hash, out var f)) { f(RoutedSender(rpc), pkg); }
    }
    static long RoutedSender(ZRpc rpc) { ZNetPeer peer = ZNet.instance == null ? null : ZNet.instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc); return peer == null ? 0L : peer.m_uid; }
    internal static void Add(ZPackage p, object a)
    {
        switch (a)
        {
            case int i: p.Write(i); break; case long l: p.Write(l); break; case float f: p.Write(f); break; case double d: p.Write(d); break;
            case bool b: p.Write(b); break; case string s: p.Write(s); break; case ZPackage z: p.Write(z); break; case Vector3 v: p.Write(v); break;
            case ZDOID id: p.Write(id); break; case byte[] bytes: p.Write(bytes); break; default: p.Write(a + ""); break;
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool IsServerInstance = true;
    public bool Dedicated;
    public long WorldUID = 1;
    public double WorldTime;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnDestroy() { if (instance == this) { instance = null; } }
    public bool IsServer() { return IsServerInstance; }
    public bool IsDedicated() { return Dedicated; }
    public double GetTimeSeconds() { return WorldTime; }
    public DateTime GetTime() { return new DateTime(2000, 1, 1).AddSeconds(WorldTime); }
    public long GetWorldUID() { return WorldUID; }
    public static long GetUID() { return ZDOMan.GetSessionID(); }
    public List<ZNetPeer> GetConnectedPeers() { return m_peers.Where(p => p.IsReady()).ToList(); }
    public List<ZNetPeer> GetPeers() { return m_peers.ToList(); }
    public ZNetPeer GetServerPeer() { return IsServer() ? null : m_peers.FirstOrDefault(p => p.m_server); }
    /// <summary>Each frame, every peer's connection hands what came in to its RPCs.</summary>
    private void Update() { foreach (ZNetPeer peer in m_peers.ToList()) { for (ZPackage p; peer.m_socket != null && (p = peer.m_socket.Recv()) != null;) { peer.m_rpc.HandlePackage(p); } } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnNewConnection(ZNetPeer peer) { m_peers.Add(peer); peer.m_rpc.Register("PeerInfo", RPC_PeerInfo); }
    /// <summary>The other end's PeerInfo completes the connection: the peer takes its id and name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg) { ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc); if (peer != null) { peer.m_uid = pkg.ReadLong(); peer.m_playerName = pkg.ReadString(); } }
    /// <summary>A peer leaves: it is dropped from the list and its socket closed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Disconnect(ZNetPeer peer) { if (m_peers.Remove(peer)) { peer.m_socket?.Close(); } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StopAll() { foreach (ZNetPeer p in m_peers.ToList()) { Disconnect(p); } }
}

public class ZNetView : MonoBehaviour
{
    ZDO _zdo;
    readonly Dictionary<int, Delegate> _rpcs = new Dictionary<int, Delegate>();
    public ZDO GetZDO() { return _zdo; }
    public void SetZDO(ZDO zdo) { _zdo = zdo; }
    public bool IsValid() { return _zdo != null && _zdo.IsValid(); }
    public bool IsOwner() { return _zdo != null && _zdo.IsOwner(); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public readonly List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private void Awake() { instance = this; }
    public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(p => p.name == name); }
    public GameObject GetPrefab(int hash) { return m_prefabs.FirstOrDefault(p => StableHash.Of(p.name) == hash); }
    public bool Loading;
    public bool InLoadingScreen() { return Loading; }
    public bool HaveInstanceInSector(Vector2s sector) { return m_instances.Keys.Any(z => z.GetSector() == sector); }
    /// <summary>Creates a live object for a ZDO from the prefab its hash names.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject("Object");
        if (prefab != null) { go.name = prefab.name; }
        go.transform.position = zdo.GetPosition();
        ZNetView view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        view.SetZDO(zdo);
        m_instances[zdo] = view;
        return go;
    }
    public int m_maxCreatedPerFrame = 10;
    /// <summary>The frame's scene pass: creates the objects of the ZDOs whose prefab it holds, near ones before distant ones.</summary>
    private void Update()
    {
        List<ZDO> known = ZDOMan.instance == null ? new List<ZDO>() : ZDOMan.instance.m_objectsByID.Values.Where(z => GetPrefab(z.GetPrefab()) != null).ToList();
        CreateObjects(known.Where(z => !z.Distant).ToList(), known.Where(z => z.Distant).ToList());
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int created = 0;
        CreateObjectsSorted(currentNearObjects, m_maxCreatedPerFrame, ref created);
        CreateDistantObjects(currentDistantObjects, m_maxCreatedPerFrame, ref created);
    }
    /// <summary>
    /// The near list is taken in the order given, with no sorting by distance as in the game.
    /// Creation stops once the shared created count reaches the limit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        for (int i = 0; i < currentNearObjects.Count; i++)
        {
            ZDO zdo = currentNearObjects[i];
            if (m_instances.ContainsKey(zdo)) continue;
            CreateObject(zdo);
            created++;
            if (created >= maxCreatedPerFrame) break;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        for (int i = 0; i < objects.Count; i++)
        {
            ZDO zdo = objects[i];
            if (m_instances.ContainsKey(zdo)) continue;
            CreateObject(zdo);
            created++;
            if (created >= maxCreatedPerFrame) break;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Shutdown() { foreach (ZNetView v in m_instances.Values.ToList()) { UnityEngine.Object.Destroy(v.gameObject); } m_instances.Clear(); }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) { return GetPrefabName(go.name); }
    public static string GetPrefabName(string name)
    {
        int paren = name.IndexOf('(');
        return (paren >= 0 ? name.Substring(0, paren) : name).Trim();
    }
}

public static class ZInput
{
    /// <summary>
    /// Fixed at false here, whereas the game reports whether a gamepad is in use.
    /// </summary>
    public static bool IsGamepadActive() { return false; }
    public static bool IsNonClassicFunctionality() { return false; }
}

/// <summary>
/// Only a plain dictionary here: entries are never evicted by use or count, only all together by
/// EvictAll.
/// </summary>
public class LRUCache<T> : Dictionary<string, T>
{
    public void EvictAll() { Clear(); }
}

public class Localization
{
    public static Localization m_instance = new Localization();
    public static Localization instance { get { return m_instance; } set { m_instance = value; } }
    public readonly LRUCache<string> m_cache = new LRUCache<string>();
    public static event Action OnLanguageChange;
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public void AddWord(string key, string text) { m_translations[key] = text; }
    public string Localize(string text)
    {
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}
