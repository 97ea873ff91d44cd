// Stand-in for the game: terrain editing (raising, digging and painting ground), kept per zone on the
// zone's terrain object as TCData, the zone's heightmap carrying it, and the console's terrain and height.
using System;
using System.Collections.Generic;
using UnityEngine;

// A zone's edits: 65 x 65 vertices 1 m apart over the 64 m zone, row by row from its south-west
// corner, each with a height change and a paint, saved compressed in the zone's terrain object.
public partial class TerrainComp : MonoBehaviour
{
    const int Size = 65;
    static readonly int s_prefab = "_TerrainCompiler".GetStableHashCode();

    internal class Edits
    {
        public int m_operations;
        public Vector3 m_lastOpPoint;
        public float m_lastOpRadius;
        public bool[] m_modifiedHeight = new bool[Size * Size];
        public float[] m_levelDelta = new float[Size * Size];
        public float[] m_smoothDelta = new float[Size * Size];
        public bool[] m_modifiedPaint = new bool[Size * Size];
        public Color[] m_paint = new Color[Size * Size];
    }

    static ZDO Find(Vector2s zone)
    {
        var here = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, 0, 0, here, null);
        return here.Find(z => z.GetPrefab() == s_prefab);
    }

    // The zone's saved edits, or null when it has none.
    internal static Edits Get(Vector2s zone)
    {
        byte[] data = Find(zone)?.GetByteArray(ZDOVars.s_TCData);
        if (data == null) return null;
        var p = new ZPackage(Utils.Decompress(data));
        var e = new Edits();
        p.ReadInt();
        e.m_operations = p.ReadInt();
        e.m_lastOpPoint = p.ReadVector3();
        e.m_lastOpRadius = p.ReadSingle();
        int n = p.ReadInt();
        for (int i = 0; i < n; i++)
            if (e.m_modifiedHeight[i] = p.ReadBool()) { e.m_levelDelta[i] = p.ReadSingle(); e.m_smoothDelta[i] = p.ReadSingle(); }
        n = p.ReadInt();
        for (int i = 0; i < n; i++)
            if (e.m_modifiedPaint[i] = p.ReadBool()) e.m_paint[i] = new Color(p.ReadSingle(), p.ReadSingle(), p.ReadSingle(), p.ReadSingle());
        return e;
    }

    static void Save(Vector2s zone, Edits e)
    {
        var p = new ZPackage();
        p.Write(1);
        p.Write(e.m_operations);
        p.Write(e.m_lastOpPoint);
        p.Write(e.m_lastOpRadius);
        p.Write(Size * Size);
        for (int i = 0; i < Size * Size; i++)
        {
            p.Write(e.m_modifiedHeight[i]);
            if (e.m_modifiedHeight[i]) { p.Write(e.m_levelDelta[i]); p.Write(e.m_smoothDelta[i]); }
        }
        p.Write(Size * Size);
        for (int i = 0; i < Size * Size; i++)
        {
            p.Write(e.m_modifiedPaint[i]);
            if (e.m_modifiedPaint[i]) { Color c = e.m_paint[i]; p.Write(c.r); p.Write(c.g); p.Write(c.b); p.Write(c.a); }
        }
        ZDO zdo = Find(zone) ?? ZDOMan.instance.CreateNewZDO(ZoneSystem.GetZonePos(zone), s_prefab);
        zdo.Set(ZDOVars.s_TCData, Utils.Compress(p.GetArray()));
    }

    // Raises (or with a negative height digs) the ground within radius of the point, or paints it,
    // in every zone the circle reaches; the zones' own heightmaps are made again.
    public static void Modify(Vector3 point, float radius, float height, Color? paint)
    {
        Vector2s a = ZoneSystem.GetZone(point - new Vector3(radius, 0f, radius));
        Vector2s b = ZoneSystem.GetZone(point + new Vector3(radius, 0f, radius));
        for (int zy = a.y; zy <= b.y; zy++)
            for (int zx = a.x; zx <= b.x; zx++)
            {
                var zone = new Vector2s(zx, zy);
                Vector3 corner = ZoneSystem.GetZonePos(zone) - new Vector3(32f, 0f, 32f);
                Edits e = Get(zone) ?? new Edits();
                bool hit = false;
                for (int i = 0; i < Size; i++)
                    for (int j = 0; j < Size; j++)
                    {
                        float dx = corner.x + j - point.x, dz = corner.z + i - point.z;
                        if (dx * dx + dz * dz > radius * radius) continue;
                        int k = i * Size + j;
                        if (paint.HasValue) { e.m_modifiedPaint[k] = true; e.m_paint[k] = paint.Value; }
                        else { e.m_modifiedHeight[k] = true; e.m_levelDelta[k] += height; }
                        hit = true;
                    }
                if (!hit) continue;
                e.m_operations++;
                e.m_lastOpPoint = point;
                e.m_lastOpRadius = radius;
                Save(zone, e);
                ZoneSystem.instance.GetZoneHeightmap(zone)?.Reapply();
            }
    }
}

public partial class Heightmap
{
    internal void Reapply()
    {
        if (m_buildData != null) Apply(m_buildData);
    }

    // The zone's edits onto its own heights and paint, each vertex taking the nearest edit vertex.
    void ApplyEdits()
    {
        Vector3 pos = transform.position;
        TerrainComp.Edits e = TerrainComp.Get(ZoneSystem.GetZone(pos));
        if (e == null) return;
        for (int i = 0; i <= m_width; i++)
            for (int j = 0; j <= m_width; j++)
            {
                int gx = Mathf.Clamp(Mathf.RoundToInt((j - m_width * 0.5f) * m_scale + 32f), 0, 64);
                int gz = Mathf.Clamp(Mathf.RoundToInt((i - m_width * 0.5f) * m_scale + 32f), 0, 64);
                int k = gz * 65 + gx;
                if (e.m_modifiedHeight[k]) m_heights[i * (m_width + 1) + j] += e.m_levelDelta[k] + e.m_smoothDelta[k];
                if (e.m_modifiedPaint[k]) m_paintMask.SetPixel(j, i, e.m_paint[k]);
            }
    }

    // The height at a point between the vertices, and the paint of the nearest one; false outside
    // this heightmap or while it waits for its build.
    public bool GetHeight(Vector3 p, out float height, out Color paint)
    {
        height = 0f;
        paint = default;
        float x = (p.x - transform.position.x) / m_scale + m_width * 0.5f, z = (p.z - transform.position.z) / m_scale + m_width * 0.5f;
        int s = m_width + 1;
        if (m_buildData == null || x < 0f || z < 0f || x > m_width || z > m_width) return false;
        int cx = Mathf.Min((int)x, m_width - 1), cz = Mathf.Min((int)z, m_width - 1);
        float fx = x - cx, fz = z - cz;
        height = Mathf.Lerp(Mathf.Lerp(m_heights[cz * s + cx], m_heights[cz * s + cx + 1], fx),
            Mathf.Lerp(m_heights[(cz + 1) * s + cx], m_heights[(cz + 1) * s + cx + 1], fx), fz);
        paint = m_paintMask.GetPixel(Mathf.RoundToInt(x), Mathf.RoundToInt(z));
        return true;
    }
}

public partial class ZoneSystem
{
    public Heightmap GetZoneHeightmap(Vector2s z) => m_zones.TryGetValue(z, out GameObject root) ? root.GetComponent<Heightmap>() : null;
    public Heightmap GetDistantLod() => m_distantLod;
}

public static partial class GameWorld
{
    static readonly Dictionary<string, Color> s_paints = new Dictionary<string, Color>
    {
        ["dirt"] = new Color(1f, 0f, 0f, 1f), ["cultivated"] = new Color(0f, 1f, 0f, 1f), ["paved"] = new Color(0f, 0f, 1f, 1f),
    };

    // terrain raise|dig X Z [RADIUS [METRES]]: raises or digs the ground (2 m round, 1 m deep by default).
    // terrain paint X Z [RADIUS [dirt|cultivated|paved]]: paints it (dirt by default).
    // height X Z: the ground there as the game has it: untouched, in its zone if loaded, on the distant land.
    static bool Terrain(string[] w)
    {
        if (w[0] == "height" && w.Length == 3)
        {
            var p = new Vector3(F(w[1]), 0f, F(w[2]));
            Heightmap zone = ZoneSystem.instance.GetZoneHeightmap(ZoneSystem.GetZone(p)), far = ZoneSystem.instance.GetDistantLod();
            string said = $"height {p.x:0} {p.z:0}: untouched {WorldGenerator.instance.GetHeight(p.x, p.z):0.00}";
            said += zone && zone.GetHeight(p, out float h, out Color c) ? $", zone {h:0.00} paint {c.r:0.#} {c.g:0.#} {c.b:0.#}" : ", zone not loaded";
            said += far && far.GetHeight(p, out h, out c) ? $", distant land {h:0.00} paint {c.r:0.#} {c.g:0.#} {c.b:0.#}" : ", no distant land there";
            Reply(said);
            return true;
        }
        if (w[0] != "terrain") return false;
        if (w.Length < 4 || (w[1] != "raise" && w[1] != "dig" && w[1] != "paint"))
        {
            Reply("terrain raise|dig X Z [RADIUS [METRES]], terrain paint X Z [RADIUS [dirt|cultivated|paved]]");
            return true;
        }
        var at = new Vector3(F(w[2]), 0f, F(w[3]));
        float radius = w.Length > 4 ? F(w[4]) : 2f;
        if (w[1] == "paint")
        {
            string kind = w.Length > 5 ? w[5] : "dirt";
            if (!s_paints.TryGetValue(kind, out Color c)) { Reply("terrain paint: no paint " + kind); return true; }
            TerrainComp.Modify(at, radius, 0f, c);
        }
        else TerrainComp.Modify(at, radius, (w.Length > 5 ? F(w[5]) : 1f) * (w[1] == "dig" ? -1f : 1f), null);
        if (ZNet.instance.IsServer()) ZDOMan.instance.Save();
        Reply($"terrain {w[1]}: {at.x:0} {at.z:0}, {radius:0.#} m round");
        return true;
    }
}
