// Stand-in for the game's networking, world and zone objects, for a single machine that is both
// server and client: every networked object has a ZDO owned here, RPCs run their handlers at once,
// and routed RPCs reach the handler registered under their name with this machine as the sender.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static readonly ZDOID None = new ZDOID(0, 0);
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly string s_playerID = "playerID";
}

/// <summary>A networked object's saved values, keyed by the hash of their names.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private long owner;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();

    public long GetOwner() => owner;
    public void SetOwner(long uid) { owner = uid; }
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public bool HasOwner() => owner != 0;

    public void Set(int hash, object value) { values[hash] = value; }
    public void Set(string name, object value) { values[name.GetStableHashCode()] = value; }
    private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    public float GetFloat(int hash, float fallback = 0f) => Get(hash, fallback);
    public float GetFloat(string name, float fallback = 0f) => Get(name.GetStableHashCode(), fallback);
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public int GetInt(string name, int fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public long GetLong(string name, long fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
    public bool GetBool(string name, bool fallback = false) => Get(name.GetStableHashCode(), fallback);
    public string GetString(int hash, string fallback = "") => Get(hash, fallback);
    public string GetString(string name, string fallback = "") => Get(name.GetStableHashCode(), fallback);
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint next;

    public static long GetSessionID() => ZNet.instance != null ? ZNet.instance.m_sessionID : 1;

    public ZDO CreateNewZDO()
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(GetSessionID(), ++next) };
        zdo.SetOwner(GetSessionID());
        objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    /// <summary>
    /// Sends nothing here; the game queues the ZDO to be sent to that peer.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

/// <summary>Writes and reads values in order, as the game's network packages do.</summary>
public class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }

    public void Write(int value) { writer.Write(value); }
    public void Write(long value) { writer.Write(value); }
    public void Write(bool value) { writer.Write(value); }
    public void Write(string value) { writer.Write(value); }
    public void Write(float value) { writer.Write(value); }
    public float ReadSingle() => reader.ReadSingle();
    public string GetBase64() => Convert.ToBase64String(stream.ToArray());
    public ZPackage(string base64) : this() { writer.Write(Convert.FromBase64String(base64)); stream.Position = 0; }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public void SetPos(int pos) { stream.Position = pos; }
}

/// <summary>Handlers by name; a call runs the handler with the arguments, the sender first.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    internal long sender;

    public void Register(string name, Action<ZRpc> f) { handlers[name] = f; }
    public void Register<T>(string name, Action<ZRpc, T> f) { handlers[name] = f; }
    public void Invoke(string name, params object[] parameters)
    {
        if (handlers.TryGetValue(name, out Delegate f)) f.DynamicInvoke(new object[] { this }.Concat(parameters).ToArray());
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
    public long m_uid;
    public string m_playerName = "";
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> f) { handlers[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { handlers[name] = f; }
    public void InvokeRoutedRPC(long targetPeerID, string name, params object[] parameters)
    {
        if (parameters.Length > 0 && parameters[0] is ZPackage p) p.SetPos(0);
        if (handlers.TryGetValue(name, out Delegate f)) RunAs(targetPeerID, f, parameters);
    }

    /// <summary>Every peer runs in this process: the call runs as the target peer, told who sent it.</summary>
    public static void RunAs(long target, Delegate f, object[] parameters)
    {
        long sender = ZDOMan.GetSessionID();
        if (ZNet.instance != null && target != 0) ZNet.instance.m_sessionID = target;
        try { f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray()); }
        finally { if (ZNet.instance != null) ZNet.instance.m_sessionID = sender; }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_openServer;
    public static bool m_publicServer;
    public long m_sessionID = 1;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool m_isServer = true;
    public bool IsServer() => m_isServer;
    /// <summary>
    /// Fixed to false here; the game returns true when it runs as a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public bool InPasswordDialog() => false;
    public List<ZNetPeer> GetConnectedPeers() => m_peers.ToList();

    /// <summary>A peer joins: the host calls it to add another machine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { m_peers.Add(peer); }
}

/// <summary>The networked part of an object: its ZDO and the RPCs registered on it.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO zdo;
    private Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

    private void Awake()
    {
        handlers = new Dictionary<string, Delegate>();
        zdo = (ZDOMan.instance ?? (ZDOMan.instance = new ZDOMan())).CreateNewZDO();
        ZNetScene.instance?.m_instances.Add(zdo, this);
    }

    private void OnDestroy() { ZNetScene.instance?.m_instances.Remove(zdo); }

    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null;
    public bool IsOwner() => zdo != null && zdo.IsOwner();
    public bool HasOwner() => zdo != null && zdo.HasOwner();
    public void ClaimOwnership() { zdo?.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Register(string name, Action<long> f) { handlers[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { handlers[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { handlers[name] = f; }
    public void Unregister(string name) { handlers.Remove(name); }
    /// <summary>Runs the call on the peer that owns the object, as the game sends it there.</summary>
    public void InvokeRPC(string name, params object[] parameters)
    {
        if (handlers.TryGetValue(name, out Delegate f)) ZRoutedRpc.RunAs(zdo.GetOwner(), f, parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }
}

public enum GlobalKeys { NoCraftCost, NoBuildCost, WorldLevel, NoWorkbench }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    private void Awake() { instance = this; }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
    public static Camera GetMainCamera() => UnityEngine.Object.FindObjectOfType<Camera>();
}
