// Stand-in for the game: water volumes, their waves, and the things that float in them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum LiquidType { Water, Tar }

public interface IWaterInteractable
{
    Transform GetTransform();
    void SetLiquidLevel(float level, LiquidType type, Component liquidObj);
}

// A zone's water: a 64 m box at the water level whose depth at each corner follows the ground.
// Each frame it finds the characters and dropped items over it and sets their liquid level from its waves.
public partial class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> Instances = new List<WaterVolume>();
    public MeshRenderer m_waterSurface;
    public bool m_useGlobalWind = true;
    public float m_surfaceOffset;
    public float m_forceDepth = -1f;
    List<IWaterInteractable> m_inWater = new List<IWaterInteractable>();
    Collider m_collider;
    float m_oneDepth;
    float[] m_normalizedDepth = new float[4];

    static float s_wrappedDayTimeSeconds;
    static Vector4 s_globalWind1, s_globalWind2;
    static float s_globalWindAlpha;
    static Vector2[] s_createWaveDirections, s_createWaveTangents;
    static float s_waterTime;
    static int s_lastFrame = -1;
    static readonly int s_waterTimeID = Shader.PropertyToID("_WaterTime");
    static Material s_waterMaterial;

    void Awake()
    {
        Instances.Add(this);
        var surface = new GameObject("WaterSurface");
        surface.transform.SetParent(transform, false);
        surface.AddComponent<MeshFilter>();
        m_waterSurface = surface.AddComponent<MeshRenderer>();
        m_waterSurface.sharedMaterial = s_waterMaterial ??= new Material(new Shader("Custom/Water", "_WaterTime")) { name = "water" };
        m_collider = gameObject.AddComponent<Collider>();
        m_collider.size = new Vector3(64f, 60f, 64f);
        m_collider.center = new Vector3(0f, -30f, 0f);
        // Corners 0..3: north-west, north-east, south-east, south-west; depth 1 at 10 m of water.
        Vector3 p = transform.position;
        float[] dx = { -32f, 32f, 32f, -32f }, dz = { 32f, 32f, -32f, -32f };
        for (int i = 0; i < 4; i++)
            m_normalizedDepth[i] = m_forceDepth >= 0f ? m_forceDepth
                : Mathf.Clamp01((p.y - WorldGenerator.instance.GetHeight(p.x + dx[i], p.z + dz[i])) / 10f);
        float[] d = m_normalizedDepth;
        m_oneDepth = d[0] == d[1] && d[1] == d[2] && d[2] == d[3] ? d[0] : -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() => Instances.Remove(this);

    void Update()
    {
        if (s_lastFrame != Time.frameCount)
        {
            s_lastFrame = Time.frameCount;
            UpdateGlobals();
        }
        Bounds b = m_collider.bounds;
        // Membership here is tested each frame by the x-z square alone, at any height, and only
        // for characters and item drops; the game instead fills this list from trigger enter and
        // exit events on the water's collider.
        foreach (IWaterInteractable c in Character.s_characters.Concat<IWaterInteractable>(ItemDrop.s_instances))
        {
            Vector3 p = c.GetTransform().position;
            bool over = p.x >= b.min.x && p.x < b.max.x && p.z >= b.min.z && p.z < b.max.z;
            if (over && !m_inWater.Contains(c)) m_inWater.Add(c);
            else if (!over) m_inWater.Remove(c);
        }
        UpdateMaterials();
        UpdateFloaters();
    }

    // Water time, the day's time, and a wind that turns every five minutes, blending into the
    // next over the last thirty seconds.
    static void UpdateGlobals()
    {
        s_waterTime += Time.deltaTime;
        s_wrappedDayTimeSeconds = ZNet.instance ? ZNet.instance.GetWrappedDayTimeSeconds() : 0f;
        float t = s_waterTime / 300f;
        int turn = Mathf.FloorToInt(t);
        // The wind here follows a fixed pattern worked out from water time alone; the game takes
        // both winds and their blend from its environment's wind.
        s_globalWind1 = Wind(turn);
        s_globalWind2 = Wind(turn + 1);
        s_globalWindAlpha = Mathf.Clamp01(((t - turn) * 300f - 270f) / 30f);
        if (s_createWaveDirections == null)
        {
            s_createWaveDirections = new Vector2[10];
            s_createWaveTangents = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                var d = new Vector2(Mathf.Cos(i * 2.4f), Mathf.Sin(i * 2.4f));
                s_createWaveDirections[i] = d;
                s_createWaveTangents[i] = new Vector2(-d.y, d.x);
            }
        }
    }

    static Vector4 Wind(int turn) => new Vector4(Mathf.Cos(turn * 1.3f), 0f, Mathf.Sin(turn * 1.3f), 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(turn * 0.7f)));

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMaterials() => m_waterSurface.material.SetFloat(s_waterTimeID, s_waterTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFloaters()
    {
        for (int i = m_inWater.Count - 1; i >= 0; i--)
        {
            IWaterInteractable iw = m_inWater[i];
            Transform t = iw?.GetTransform();
            if (!t) { m_inWater.RemoveAt(i); continue; }
            iw.SetLiquidLevel(GetWaterSurface(t.position, 1f), LiquidType.Water, this);
        }
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float wave = 0f;
        if (m_useGlobalWind)
        {
            float depth = Depth(point);
            if (depth != 0f) wave = CalcWave(point, depth, s_wrappedDayTimeSeconds, waveFactor, 1f - (float)WorldGenerator.DeepNorthWaveFade(point.x, point.z));
        }
        float level = transform.position.y + wave + m_surfaceOffset;
        if (m_forceDepth < 0f && Utils.LengthXZ(point) > 10500f) level -= 100f;
        return level;
    }

    float Depth(Vector3 point)
    {
        if (m_oneDepth > -1f) return m_oneDepth;
        Vector3 size = m_collider.bounds.size, local = transform.InverseTransformPoint(point);
        float x = (local.x + size.x / 2f) / size.x, z = (local.z + size.z / 2f) / size.z;
        float[] nd = m_normalizedDepth;
        return Mathf.Lerp(Mathf.Lerp(nd[3], nd[2], x), Mathf.Lerp(nd[0], nd[1], x), z);
    }

    // Ten wave trains; the first follows the wind and the six longest fade with shelf.
    public float CalcWave(Vector3 p, float depth, float time, float waveFactor, float shelf)
    {
        if (s_createWaveDirections == null) UpdateGlobals();
        float a = Wave(p, depth, s_globalWind1, time, shelf);
        float w = s_globalWindAlpha == 0f ? a : Mathf.LerpUnclamped(a, Wave(p, depth, s_globalWind2, time, shelf), s_globalWindAlpha);
        return w * waveFactor;
    }

    static float Wave(Vector3 p, float depth, Vector4 wind, float time, float big)
    {
        var d0 = new Vector2(wind.x, wind.z);
        d0.Normalize();
        var t0 = new Vector2(-d0.y, d0.x);
        Vector2[] d = s_createWaveDirections, t = s_createWaveTangents;
        float strength = Mathf.Lerp(0f, wind.w, depth), s = time / 20f;
        float sum = One(p, s, 10f, 0.04f, 8f * big, d0, t0, 0.5f)
            + One(p, s, 14.123f, 0.08f, 6f * big, d[1], t[1], 0.5f)
            + One(p, s, 22.312f, 0.1f, 4f * big, d[2], t[2], 0.5f)
            + One(p, s, 31.42f, 0.2f, 2f * big, d[3], t[3], 0.5f)
            + One(p, s, 35.42f, 0.4f, 1f * big, d[4], t[4], 0.5f)
            + One(p, s, 38.1223f, 1f, 0.8f * big, d[5], t[5], 0.7f)
            + One(p, s, 41.1223f, 1.2f, 0.6f, d[6], t[6], 0.8f)
            + One(p, s, 51.5123f, 1.3f, 0.4f, d[7], t[7], 0.9f)
            + One(p, s, 54.2f, 1.3f, 0.3f, d[8], t[8], 0.9f)
            + One(p, s, 56.123f, 1.5f, 0.2f, d[9], t[9], 0.9f);
        return sum * strength;
    }

    static float Troch(float x, float k) => Mathf.Sin(x - Mathf.Cos(x) * k) * 0.5f + 0.5f;

    static float One(Vector3 p, float time, float speed, float length, float height, Vector2 dir, Vector2 tan, float sharp)
    {
        Vector2 coord = -(p.z * dir + p.x * tan);
        float t = time * speed;
        return (Troch(t + coord.y * length, sharp) * Troch(t * 0.123f + coord.x * 0.13123f * length, sharp) - 0.2f) * height;
    }
}

// A dropped item: it floats on the water it lies in.
public partial class ItemDrop : MonoBehaviour, IWaterInteractable
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public float m_liquidLevel = -10000f;

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);
    public Transform GetTransform() => transform;
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj) => m_liquidLevel = level;
}
