// Stand-in for the game: zones, terrain heightmaps, their builder thread and the world's land shape.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

// Loads the zones round the reference point (each a heightmap and its water) and unloads the
// ones left behind that hold no object.
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    readonly List<Vector2s> m_unload = new List<Vector2s>();
    Heightmap m_distantLod;

    void Awake() => instance = this;

    void OnDestroy()
    {
        foreach (GameObject z in m_zones.Values) Destroy(z);
        if (m_distantLod) Destroy(m_distantLod.gameObject);
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2s z) => new Vector3(z.x * 64f, 0f, z.y * 64f);
    public bool IsZoneLoaded(Vector2s z) => m_zones.ContainsKey(z);

    void Update()
    {
        if (ZNet.instance == null || ZNetScene.instance == null) return;
        Vector2s here = GetZone(ZNet.instance.GetReferencePosition());
        int n = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
        for (int y = -n; y <= n; y++)
            for (int x = -n; x <= n; x++)
            {
                var z = new Vector2s(here.x + x, here.y + y);
                if (!m_zones.ContainsKey(z)) m_zones[z] = SpawnZone(z);
            }
        m_unload.Clear();
        foreach (Vector2s z in m_zones.Keys)
            if ((Mathf.Abs(z.x - here.x) > n || Mathf.Abs(z.y - here.y) > n) && !ZNetScene.instance.HaveInstanceInSector(z)) m_unload.Add(z);
        foreach (Vector2s z in m_unload)
        {
            Destroy(m_zones[z]);
            m_zones.Remove(z);
        }
        // One coarse heightmap, 2.5 km across, follows the player for the land beyond the zones.
        if (Player.m_localPlayer && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            Vector3 c = GetZonePos(here);
            if (m_distantLod == null)
            {
                m_distantLod = new GameObject("distant lod").AddComponent<Heightmap>();
                m_distantLod.m_isDistantLod = true;
                m_distantLod.m_width = 160;
                m_distantLod.m_scale = 16f;
                m_distantLod.transform.position = c;
            }
            else if (Utils.DistanceXZ(m_distantLod.transform.position, c) > 256f)
            {
                m_distantLod.transform.position = c;
                m_distantLod.Regenerate();
            }
        }
    }

    GameObject SpawnZone(Vector2s z)
    {
        var root = new GameObject("Zone " + z);
        root.transform.position = GetZonePos(z);
        // A zone here is only an empty object with a heightmap and a water child; the game's zones
        // also get their vegetation and locations placed the first time they are made.
        root.AddComponent<Heightmap>();
        var water = new GameObject("Water");
        water.transform.SetParent(root.transform, false);
        water.transform.position = GetZonePos(z) + new Vector3(0f, m_waterLevel, 0f);
        water.AddComponent<WaterVolume>();
        return root;
    }
}

public partial class Heightmap : MonoBehaviour
{
    public int m_width = 32;
    public float m_scale = 2f;
    public bool m_isDistantLod;
    List<float> m_heights = new List<float>();
    Texture2D m_paintMask;
    internal HeightmapBuilder.HMBuildData m_buildData;

    public bool IsDistantLod => m_isDistantLod;

    // A zone's own heightmap waits for its build; the distant one asks and is filled in later.
    void Start()
    {
        if (!m_isDistantLod) Apply(HeightmapBuilder.instance.RequestTerrainSync(transform.position, m_width, m_scale, false, WorldGenerator.instance));
    }

    void Update()
    {
        if (m_isDistantLod && m_buildData == null)
        {
            HeightmapBuilder.HMBuildData d = HeightmapBuilder.instance.RequestTerrain(transform.position, m_width, m_scale, true, WorldGenerator.instance);
            if (d != null) Apply(d);
        }
    }

    public void Regenerate() => m_buildData = null;

    void Apply(HeightmapBuilder.HMBuildData d)
    {
        m_buildData = d;
        m_heights = new List<float>(d.m_baseHeights);
        m_paintMask = new Texture2D(m_width + 1, m_width + 1);
        ApplyModifiers();
    }

    // Lays the zone's terrain edits onto the heights and paint over the plain ground colour; the
    // distant land is built without them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyModifiers()
    {
        for (int y = 0; y <= m_width; y++)
            for (int x = 0; x <= m_width; x++) m_paintMask.SetPixel(x, y, Color.black);
        if (!m_isDistantLod) ApplyEdits();
        m_paintMask.Apply();
    }
}

// Builds heightmaps' base heights on a thread of its own, keeping the last 16 finished ones.
public partial class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;
        public List<float> m_baseHeights;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center; m_width = width; m_scale = scale; m_distantLod = distantLod; m_worldGen = worldGen;
        }
        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen) =>
            m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod && m_worldGen == worldGen;
    }

    static HeightmapBuilder m_instance;
    readonly object m_lock = new object();
    List<HMBuildData> m_toBuild = new List<HMBuildData>();
    List<HMBuildData> m_ready = new List<HMBuildData>();

    public static HeightmapBuilder instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new HeightmapBuilder();
                new Thread(m_instance.BuildThread) { IsBackground = true, Name = "heightmap builder" }.Start();
            }
            return m_instance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void BuildThread()
    {
        while (true)
        {
            HMBuildData d = null;
            lock (m_lock)
                if (m_toBuild.Count > 0) { d = m_toBuild[0]; m_toBuild.RemoveAt(0); }
            if (d == null) { Thread.Sleep(2); continue; }
            Build(d);
            lock (m_lock)
            {
                m_ready.Add(d);
                if (m_ready.Count > 16) m_ready.RemoveAt(0);
            }
        }
    }

    static void Build(HMBuildData d)
    {
        int s = d.m_width + 1;
        var h = new List<float>(s * s);
        for (int i = 0; i < s; i++)
            for (int j = 0; j < s; j++)
                h.Add(d.m_worldGen.GetHeight(d.m_center.x + (j - d.m_width * 0.5f) * d.m_scale, d.m_center.z + (i - d.m_width * 0.5f) * d.m_scale));
        d.m_baseHeights = h;
    }

    // The finished build, or null while it is queued or building (it is queued when new).
    public HMBuildData RequestTerrain(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            HMBuildData d = m_ready.Find(r => r.IsEqual(center, width, scale, distantLod, worldGen));
            if (d == null && !m_toBuild.Exists(r => r.IsEqual(center, width, scale, distantLod, worldGen)))
                m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
            return d;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HMBuildData RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        HMBuildData d;
        while ((d = RequestTerrain(center, width, scale, distantLod, worldGen)) == null) Thread.Sleep(1);
        return d;
    }
}

// The land's shape: rolling ground round the water level, the same for one seed.
public partial class WorldGenerator
{
    public static WorldGenerator instance;
    readonly float m_offsetX, m_offsetZ;

    public WorldGenerator(int seed)
    {
        var r = new System.Random(seed);
        m_offsetX = r.Next(-10000, 10000);
        m_offsetZ = r.Next(-10000, 10000);
        instance = this;
    }

    public float GetHeight(float x, float z)
    {
        x += m_offsetX; z += m_offsetZ;
        // Two sine terms round 32 m make all the land here, so there are no biomes, mountains or
        // deep oceans as the game's generator makes.
        return 32f + 12f * Mathf.Sin(x * 0.004f) * Mathf.Cos(z * 0.005f) + 3f * Mathf.Sin(x * 0.031f + z * 0.017f);
    }

    // How much the big waves fade in the far north: 0 south of 10 km, 1 past 12 km.
    public static double DeepNorthWaveFade(float x, float z) => Mathf.Clamp01((z - 10000f) / 2000f);
}
