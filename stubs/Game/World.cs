// Stand-in for the game: its object database (ZDO, ZDOMan), packages and small helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x},{y})";
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID v && Equals(v);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 486187739;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static partial class StringExtensionMethods
{
    // A hash that is the same in every run and process (string.GetHashCode is not).
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h = 5381;
            // Each char is folded into one running value by multiply-by-33 and xor, starting from
            // 5381. The game's own GetStableHashCode mixes alternate chars into two values and
            // combines them, so the hash of a name here need not equal the game's.
            foreach (char c in s) h = h * 33 ^ c;
            return h;
        }
    }
}

public static partial class ZDOVars
{
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_snow = "snow".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    public bool Created;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    Vector2s m_sector;
    bool m_distant;
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    public bool Distant
    {
        get => m_distant;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => m_distant = value;
    }
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion r) => m_rotation = r;
    public Vector2s GetSector() => m_sector;
    // Moving into another zone moves the object into that zone's sector list.
    public void SetPosition(Vector3 p)
    {
        m_position = p;
        Vector2s s = ZoneSystem.GetZone(p);
        if (s == m_sector) return;
        ZDOMan.instance?.RemoveFromSector(this, m_sector);
        m_sector = s;
        ZDOMan.instance?.AddToSector(this, s);
    }
    internal void InitSector() => m_sector = ZoneSystem.GetZone(m_position);
    public float GetFloat(int hash, float def = 0f) => m_floats.TryGetValue(hash, out float v) ? v : def;
    public Vector3 GetVec3(int hash, Vector3 def) => m_vecs.TryGetValue(hash, out Vector3 v) ? v : def;
    public byte[] GetByteArray(int hash, byte[] def = null) => m_bytes.TryGetValue(hash, out byte[] v) ? v : def;
    public void Set(int hash, float v) => m_floats[hash] = v;
    public void Set(int hash, Vector3 v) => m_vecs[hash] = v;
    public void Set(int hash, byte[] v) => m_bytes[hash] = v;

    internal void Save(ZPackage p)
    {
        p.Write(m_uid.UserID); p.Write((int)m_uid.ID); p.Write(m_prefab); p.Write(m_position); p.Write(m_rotation); p.Write(m_distant);
        p.Write(m_floats.Count); foreach (var kv in m_floats) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_vecs.Count); foreach (var kv in m_vecs) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_bytes.Count); foreach (var kv in m_bytes) { p.Write(kv.Key); p.Write(kv.Value); }
    }
    internal static ZDO Read(ZPackage p)
    {
        var z = new ZDO { m_uid = new ZDOID(p.ReadLong(), (uint)p.ReadInt()), m_prefab = p.ReadInt(), m_position = p.ReadVector3(), m_rotation = p.ReadQuaternion(), m_distant = p.ReadBool() };
        for (int n = p.ReadInt(); n > 0; n--) z.m_floats[p.ReadInt()] = p.ReadSingle();
        for (int n = p.ReadInt(); n > 0; n--) z.m_vecs[p.ReadInt()] = p.ReadVector3();
        for (int n = p.ReadInt(); n > 0; n--) z.m_bytes[p.ReadInt()] = p.ReadByteArray();
        return z;
    }
}

// Holds every object of the world by id and by zone (sector).
public partial class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID;
    uint m_nextUid = 1;
    Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    readonly List<ZDO> m_loading = new List<ZDO>();
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var z = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
        z.SetPrefab(prefab);
        z.SetPosition(position);
        m_objectsByID[z.m_uid] = z;
        InitialAddToSector(z);
        AddIfPortal(z);
        return z;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitialAddToSector(ZDO zdo) { zdo.InitSector(); AddToSector(zdo, zdo.GetSector()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> l)) m_objectsBySector[sector] = l = new List<ZDO>();
        if (!l.Contains(zdo)) l.Add(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> l)) l.Remove(zdo);
    }

    // The game lists portals apart from their sectors; the stand-in's world has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddIfPortal(ZDO zdo) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && m_objectsByID.ContainsKey(zdo.m_uid)) HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_onZDODestroyed?.Invoke(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        m_objectsByID.Remove(uid);
    }

    // The objects of the sectors within area of the zone go to near, and the distant ones
    // out to distantArea go to distant.
    public void FindSectorObjects(Vector2s zone, int area, int distantArea, List<ZDO> near, List<ZDO> distant)
    {
        for (int y = -distantArea; y <= distantArea; y++)
            for (int x = -distantArea; x <= distantArea; x++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(zone.x + x, zone.y + y), out List<ZDO> l)) continue;
                bool inner = Math.Abs(x) <= area && Math.Abs(y) <= area;
                foreach (ZDO z in l)
                    if (inner) near.Add(z);
                    else if (z.Distant) distant.Add(z);
            }
    }

    static string SavePath => Path.Combine(GameWorld.Root, "worlds", ZNet.World.m_name + ".db");

    public void Save()
    {
        var p = new ZPackage();
        p.Write((int)m_nextUid);
        p.Write(m_objectsByID.Count);
        foreach (ZDO z in m_objectsByID.Values) z.Save(p);
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
        File.WriteAllBytes(SavePath, Utils.Compress(p.GetArray()));
    }

    // Reads the saved world into a waiting list; LoadChunks adds it a slice at a time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        if (!File.Exists(SavePath)) return;
        var p = new ZPackage(Utils.Decompress(File.ReadAllBytes(SavePath)));
        m_nextUid = (uint)p.ReadInt();
        for (int n = p.ReadInt(); n > 0; n--) m_loading.Add(ZDO.Read(p));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadChunks()
    {
        int n = Math.Min(m_loading.Count, 500);
        for (int i = 0; i < n; i++)
        {
            ZDO z = m_loading[i];
            m_objectsByID[z.m_uid] = z;
            InitialAddToSector(z);
            AddIfPortal(z);
        }
        m_loading.RemoveRange(0, n);
    }

    public bool Loading => m_loading.Count > 0;
}

public partial class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }
    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static float Remap(float v, float a0, float a1, float b0, float b1) => b0 + (v - a0) * (b1 - b0) / (a1 - a0);
    public static Camera GetMainCamera() => Camera.main;
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public static byte[] Compress(byte[] data)
    {
        var o = new MemoryStream();
        using (var g = new GZipStream(o, System.IO.Compression.CompressionLevel.Fastest)) g.Write(data, 0, data.Length);
        return o.ToArray();
    }
    public static byte[] Decompress(byte[] data)
    {
        var o = new MemoryStream();
        using (var g = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) g.CopyTo(o);
        return o.ToArray();
    }
}
