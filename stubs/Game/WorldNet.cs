// Stand-in for the game: the network session (ZNet, ZRoutedRpc over 127.0.0.1) and the scene of network objects (ZNetScene, ZNetView).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public partial class World
{
    public string m_name;
    public long m_uid;
}

public partial struct SimulationDistance
{
    public int NearSimulationDistance, TotalSimulationDistance;
    public bool IsClassic;
}

// One other process of the session, with the socket to it.
public partial class ZNetPeer
{
    public long m_uid;
    internal TcpClient m_socket;
    internal BinaryWriter m_out;
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;
    internal bool m_isServer = true, m_dedicated;
    double m_netTime = 600;
    const float DayLength = 1800f;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal long m_serverUid;
    TcpListener m_listener;
    readonly ConcurrentQueue<(ZNetPeer peer, byte[] msg)> m_received = new ConcurrentQueue<(ZNetPeer, byte[])>();

    void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public long GetUID() => ZDOMan.instance.m_sessionID;
    public ZNetPeer GetPeer(long uid) { lock (m_peers) return m_peers.Find(p => p.m_uid == uid); }
    public float GetWrappedDayTimeSeconds() => (float)(m_netTime % DayLength);
    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance { NearSimulationDistance = 2, TotalSimulationDistance = 4, IsClassic = true };

    public Vector3 GetReferencePosition()
    {
        if (Player.m_localPlayer) return Player.m_localPlayer.transform.position;
        Camera cam = Utils.GetMainCamera();
        return cam ? cam.transform.position : Vector3.zero;
    }

    // Hosts on 127.0.0.1:port; each peer that connects is read on a thread of its own.
    internal void Host(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(() =>
        {
            try { while (true) Attach(m_listener.AcceptTcpClient(), true); }
            catch (Exception) { }
        }) { IsBackground = true, Name = "znet accept" }.Start();
    }

    // Joins a host; the host's first message names it and its world.
    internal void Join(string hostPort)
    {
        m_isServer = false;
        int colon = hostPort.LastIndexOf(':');
        // A host started at the same time may not listen yet: tried for ten seconds.
        for (int i = 0; ; i++)
            try
            {
                Attach(new TcpClient(hostPort.Substring(0, colon), int.Parse(hostPort.Substring(colon + 1))), false);
                return;
            }
            catch (SocketException) when (i < 50) { Thread.Sleep(200); }
            catch (SocketException) { System.Console.WriteLine("could not connect to " + hostPort); Environment.Exit(0); }
    }

    void Attach(TcpClient c, bool byServer)
    {
        c.NoDelay = true;
        var s = c.GetStream();
        var peer = new ZNetPeer { m_socket = c, m_out = new BinaryWriter(s) };
        var r = new BinaryReader(s);
        lock (peer.m_out)
        {
            peer.m_out.Write(GetUID());
            peer.m_out.Write(World?.m_name ?? "");
            peer.m_out.Write(World?.m_uid ?? 0);
            peer.m_out.Flush();
        }
        peer.m_uid = r.ReadInt64();
        string world = r.ReadString();
        long worldUid = r.ReadInt64();
        if (!byServer) { m_serverUid = peer.m_uid; World = new World { m_name = world, m_uid = worldUid }; }
        lock (m_peers) m_peers.Add(peer);
        new Thread(() =>
        {
            try { while (true) m_received.Enqueue((peer, r.ReadBytes(r.ReadInt32()))); }
            catch (Exception) { lock (m_peers) m_peers.Remove(peer); }
        }) { IsBackground = true, Name = "znet peer" }.Start();
    }

    internal void Send(ZNetPeer peer, byte[] msg)
    {
        try { lock (peer.m_out) { peer.m_out.Write(msg.Length); peer.m_out.Write(msg); peer.m_out.Flush(); } }
        catch (Exception) { lock (m_peers) m_peers.Remove(peer); }
    }

    internal List<ZNetPeer> GetPeers() { lock (m_peers) return new List<ZNetPeer>(m_peers); }

    void Update()
    {
        m_netTime += Time.deltaTime;
        if (ZDOMan.instance.Loading) ZDOMan.instance.LoadChunks();
        while (m_received.TryDequeue(out var m)) ZRoutedRpc.instance.Receive(m.msg);
        ZRoutedRpc.instance.Deliver();
    }

    void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer p in GetPeers()) p.m_socket.Close();
        // The world's objects are let go with the session.
        if (instance == this) { instance = null; World = null; ZDOMan.instance = null; }
    }
}

// Named calls carrying one ZPackage, to one peer, to the server, or to everybody (0).
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    readonly Queue<(long sender, string method, byte[] data)> m_local = new Queue<(long, string, byte[])>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage => m_functions[name] = (s, p) => f(s, (T)p);

    public void InvokeRoutedRPC(string method, params object[] args) => InvokeRoutedRPC(ZNet.instance.IsServer() ? ZNet.instance.GetUID() : ZNet.instance.m_serverUid, method, args);

    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        var p = new ZPackage();
        p.Write(ZNet.instance.GetUID());
        p.Write(target);
        p.Write(method);
        // Only the first argument is sent, and it is cast to ZPackage: further arguments are
        // dropped, and a first argument of another type throws an InvalidCastException. The game's
        // routed calls instead serialize each parameter by its type.
        p.Write(args.Length > 0 ? ((ZPackage)args[0]).GetArray() : new byte[0]);
        Route(p.GetArray());
    }

    // A call for this process waits for the next frame, as one from another process does; the
    // server passes on calls meant for others.
    void Route(byte[] msg)
    {
        var p = new ZPackage(msg);
        long sender = p.ReadLong(), target = p.ReadLong();
        string method = p.ReadString();
        byte[] data = p.ReadByteArray();
        long me = ZNet.instance.GetUID();
        if (target == me || target == Everybody) m_local.Enqueue((sender, method, data));
        if (target == me) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.m_uid != sender && (target == Everybody || peer.m_uid == target || !ZNet.instance.IsServer()))
                ZNet.instance.Send(peer, msg);
    }

    internal void Receive(byte[] msg) => Route(msg);

    internal void Deliver()
    {
        for (int n = m_local.Count; n > 0; n--)
        {
            var (sender, method, data) = m_local.Dequeue();
            if (m_functions.TryGetValue(method, out var f)) f(sender, new ZPackage(data));
        }
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    List<ZNetView> m_tempRemoved = new List<ZNetView>();
    readonly HashSet<ZDO> m_tempKeep = new HashSet<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
    }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;

    // True for points in the inner zones of the loaded area around the reference zone.
    public static bool InActiveArea(Vector3 point, Vector2s refZone)
    {
        int n = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance - 1;
        Vector2s z = ZoneSystem.GetZone(point);
        return Math.Abs(z.x - refZone.x) <= n && Math.Abs(z.y - refZone.y) <= n;
    }

    // The zone of the point is loaded and its objects are made.
    public bool IsAreaReady(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;
        var here = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, 0, 0, here, null);
        return here.TrueForAll(z => z.Created);
    }

    void Update() => CreateDestroyObjects();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateDestroyObjects()
    {
        SimulationDistance sd = ZNet.instance.GetSyncedSimulationDistance();
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, sd.NearSimulationDistance, sd.TotalSimulationDistance, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        foreach (ZDO z in m_tempCurrentObjects)
            if (!z.Created && ZoneSystem.instance.IsZoneLoaded(z.GetSector())) CreateObject(z);
        foreach (ZDO z in m_tempCurrentDistantObjects)
            if (!z.Created) CreateObject(z);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        zdo.Created = true;
        m_instances[zdo] = nview;
    }

    // Instances whose objects are in neither list are destroyed; their objects stay in the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_tempKeep.Clear();
        m_tempKeep.UnionWith(currentNearObjects);
        m_tempKeep.UnionWith(currentDistantObjects);
        m_tempRemoved.Clear();
        foreach (var kv in m_instances)
            if (!kv.Value || !m_tempKeep.Contains(kv.Key)) m_tempRemoved.Add(kv.Value);
        foreach (ZNetView v in m_tempRemoved)
        {
            ZDO z = v.GetZDO();
            if (z == null) continue;
            z.Created = false;
            m_instances.Remove(z);
            v.ResetZDO();
            if (v) UnityEngine.Object.Destroy(v.gameObject);
        }
    }

    // Removes the object from the world along with its network object.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView v = go.GetComponent<ZNetView>();
        ZDO z = v ? v.GetZDO() : null;
        if (z != null)
        {
            m_instances.Remove(z);
            v.ResetZDO();
            // In this stub the network object is destroyed whichever process owns it. The game's
            // ZNetScene.Destroy removes the instance in either case but destroys the ZDO only when
            // it is the owner.
            ZDOMan.instance.DestroyZDO(z);
        }
        UnityEngine.Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView v)) return;
        m_instances.Remove(zdo);
        v.ResetZDO();
        if (v) UnityEngine.Object.Destroy(v.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveInstanceInSector(Vector2s sector)
    {
        foreach (ZNetView v in m_instances.Values)
            if (v && !v.m_distant && ZoneSystem.GetZone(v.transform.position) == sector) return true;
        return false;
    }

    // Destroys every instance; the objects themselves stay in ZDOMan.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (var kv in m_instances)
        {
            kv.Key.Created = false;
            if (kv.Value) UnityEngine.Object.Destroy(kv.Value.gameObject);
        }
        m_instances.Clear();
        enabled = false;
    }

    void OnDestroy()
    {
        if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed -= OnZDODestroyed;
        if (instance == this) instance = null;
    }
}

// The link between a scene object and its network object (ZDO).
public partial class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    public bool m_distant;
    public bool m_syncInitialScale;
    ZDO m_zdo;

    // Made by ZNetScene: takes the object it was made for. Placed in the world: makes a new one.
    void Awake()
    {
        if (ZNetScene.instance == null || ZDOMan.instance == null) return;
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(name).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Distant = m_distant;
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        else
        {
            transform.SetPositionAndRotation(m_zdo.GetPosition(), m_zdo.GetRotation());
            if (m_syncInitialScale) transform.localScale = m_zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
}
