// Stand-in for the game's network: objects' shared data (ZDO) owned by a session, remote calls delivered to a peer
// and run as that peer, the prefab scene and the network time. All peers share one process and one scene here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

public sealed class ZDO
{
    private readonly Dictionary<int, object> values = new();
    private long owner;
    private Vector3 position;
    private int prefab;

    public ZDOID m_uid;
    public bool Persistent { get; set; }

    public ZDO(ZDOID uid, long owner, Vector3 position, int prefab) => (m_uid, this.owner, this.position, this.prefab) = (uid, owner, position, prefab);

    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public int GetPrefab() => prefab;

    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, object value) => values[hash] = value;

    /// <summary>
    /// One map of boxed values serves every type, so reading a key as a different type from the one
    /// it was set with throws an invalid cast; the game's ZDO keeps each type apart.
    /// </summary>
    private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object value) ? (T)value : fallback;
    public float GetFloat(int hash, float fallback = 0f) => Get(hash, fallback);
    public bool GetBool(string name, bool fallback = false) => Get(name.GetStableHashCode(), fallback);
    public long GetLong(string name, long fallback = 0L) => Get(name.GetStableHashCode(), fallback);
    public string GetString(int hash, string fallback = "") => Get(hash, fallback);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}

public static class ZDOVars
{
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_overrideHoverName = "overrideHoverName".GetStableHashCode();
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new();
    private uint lastID;

    /// The session this process acts as now.
    public long m_sessionID = 1;

    public ZDOMan() => instance = this;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new(new ZDOID(m_sessionID, ++lastID), m_sessionID, position, prefab);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo.m_uid);
    public IEnumerable<ZDO> GetAll() => objects.Values;
}

public sealed class ZNet
{
    public static ZNet instance;
    private static readonly DateTime Start = new(2026, 1, 1);
    internal double time;

    /// Each session's player.
    public readonly Dictionary<long, Player> m_players = new();

    public ZNet() => instance = this;

    /// <summary>
    /// Network time here is a fixed start plus the time field; in the game it comes from the
    /// server.
    /// </summary>
    public DateTime GetTime() => Start.AddSeconds(time);

    /// Runs an action as the given session, with that session's player as the local one.
    public void RunAs(long session, Action action)
    {
        (long previous, Player local) = (ZDOMan.instance.m_sessionID, Player.m_localPlayer);
        ZDOMan.instance.m_sessionID = session;
        Player.m_localPlayer = m_players.GetValueOrDefault(session);
        try { action(); }
        finally { (ZDOMan.instance.m_sessionID, Player.m_localPlayer) = (previous, local); }
    }
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO zdo;
    private Dictionary<int, Delegate> functions;

    private void Awake()
    {
        functions = new Dictionary<int, Delegate>();
        zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.Replace("(Clone)", "").GetStableHashCode());
    }

    private void OnDestroy()
    {
        if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
        zdo = null;
    }

    public bool IsValid() => zdo != null && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => IsValid() && zdo.GetOwner() == ZDOMan.instance.m_sessionID;

    public void Register<T>(string name, Action<long, T> function) => functions[name.GetStableHashCode()] = function;
    public void Register<T1, T2>(string name, Action<long, T1, T2> function) => functions[name.GetStableHashCode()] = function;

    /// Delivered to the owner of the object's ZDO.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(zdo.GetOwner(), method, parameters);

    /// <summary>
    /// The handler runs synchronously before InvokeRPC returns, unlike the game, where it runs on
    /// the target peer when the message arrives.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        long sender = ZDOMan.instance.m_sessionID;
        if (functions.TryGetValue(method.GetStableHashCode(), out Delegate function))
            ZNet.instance.RunAs(target, () => function.DynamicInvoke(parameters.Prepend(sender).ToArray()));
    }
}

public sealed class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition, m_syncRotation, m_syncScale, m_syncBodyVelocity;

    private void LateUpdate()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view.IsOwner()) view.GetZDO().SetPosition(transform.position);
    }
}

public sealed class ZSyncAnimation : MonoBehaviour
{
    public Dictionary<string, object> m_values;
    private void Awake() => m_values = new Dictionary<string, object>();
    public void SetBool(string name, bool value) => m_values[name] = value;
    public void SetFloat(string name, float value) => m_values[name] = value;
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name.GetStableHashCode());
}
