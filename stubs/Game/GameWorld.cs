// Stand-in for the game: making the world (network, scene and its prefabs, zones, player, camera) and the console's spawn and goto.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

public static partial class GameWorld
{
    public static string Root;
    static GameObject s_prefabs;
    static GameObject[] s_scene;
    static GameOptions s_options;

    // A host or single player keeps its world's objects under Root/worlds; a guest gets the
    // host's world when it joins.
    public static void Create(GameOptions o)
    {
        s_options = o;
        Root = Path.GetFullPath(o.Root);
        new ZDOMan(new System.Random().NextInt64(1, long.MaxValue));
        new ZRoutedRpc();
        var net = new GameObject("_NetScene");
        ZNet znet = net.AddComponent<ZNet>();
        // A dedicated server runs without graphics, in batch mode or not.
        znet.m_dedicated = o.Batch || o.NoGraphics;
        if (o.Connect != null) znet.Join(o.Connect);
        else
        {
            ZNet.World = new World { m_name = o.World, m_uid = o.World.GetStableHashCode() & 0x7fffffff };
            ZDOMan.instance.Load();
            if (o.Port > 0) znet.Host(o.Port);
        }
        new WorldGenerator(ZNet.World.m_name.GetStableHashCode());
        ZNetScene scene = net.AddComponent<ZNetScene>();
        s_prefabs = new GameObject("_Prefabs");
        s_prefabs.SetActive(false);
        var wood = new Material(new Shader("Custom/Piece")) { name = "wood" };
        var stone = new Material(new Shader("Custom/Piece")) { name = "stone" };
        scene.AddPrefab(Piece("wood_wall", Box(new Vector3(2f, 2f, 0.2f), true), wood));
        scene.AddPrefab(Piece("wood_floor", Box(new Vector3(2f, 0.2f, 2f), true), wood));
        scene.AddPrefab(Piece("stone_wall", Box(new Vector3(2f, 2f, 1f), false), stone));
        scene.AddPrefab(Piece("stone_floor", Box(new Vector3(2f, 0.5f, 2f), false), stone));
        scene.AddPrefab(Piece("stone_carved", Carved(), stone));
        GameObject chest = Piece("chest", Box(new Vector3(1f, 0.6f, 0.6f), true), wood);
        Container c = chest.AddComponent<Container>();
        c.m_closed = Part(chest, "closed", Box(new Vector3(1f, 0.1f, 0.6f), true), wood, new Vector3(0f, 0.35f, 0f));
        scene.AddPrefab(chest);
        GameObject raft = Piece("raft", Box(new Vector3(3f, 0.4f, 5f), false), wood);
        raft.AddComponent<Rigidbody>();
        raft.AddComponent<ZSyncTransform>();
        scene.AddPrefab(raft);
        GameObject item = Prefab("wood");
        item.AddComponent<ItemDrop>();
        item.AddComponent<Rigidbody>();
        item.AddComponent<ZSyncTransform>();
        scene.AddPrefab(item);
        scene.AddPrefab(Tree("beech", wood));
        scene.AddPrefab(Rock("rock", stone));
        GameObject terrain = Prefab("_TerrainCompiler");
        terrain.AddComponent<TerrainComp>();
        scene.AddPrefab(terrain);
        net.AddComponent<ZoneSystem>();
        net.AddComponent<Game>();
        net.AddComponent<Weather>();
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        s_scene = new[] { net, s_prefabs, cam };
        if (!znet.m_dedicated)
        {
            var player = new GameObject("Player");
            player.transform.position = Ground(0f, 0f);
            player.AddComponent<Player>();
            cam.transform.SetParent(player.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            s_scene[2] = player;
        }
    }

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform, false);
        go.AddComponent<ZNetView>();
        return go;
    }

    static GameObject Part(GameObject parent, string name, Mesh mesh, Material mat, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    // A piece shows one of three looks (new, worn, broken) and a snow cover over the new one.
    static GameObject Piece(string name, Mesh mesh, Material mat)
    {
        GameObject go = Prefab(name);
        Vector3 mid = new Vector3(0f, mesh.bounds.size.y / 2f, 0f);
        WearNTear w = go.AddComponent<WearNTear>();
        w.m_new = Part(go, "new", mesh, mat, mid);
        w.m_worn = Part(go, "worn", mesh, mat, mid);
        w.m_broken = Part(go, "broken", mesh, mat, mid);
        w.m_worn.SetActive(false);
        w.m_broken.SetActive(false);
        w.m_snow = Part(go, "snow", mesh, mat, mid + new Vector3(0f, 0.05f, 0f)).GetComponent<MeshRenderer>();
        w.m_snow.enabled = false;
        go.AddComponent<Piece>();
        return go;
    }

    // A box of the given size centred on the origin; an unreadable one is uploaded and let go,
    // as a game's meshes are.
    static Mesh Box(Vector3 size, bool readable)
    {
        var v = new Vector3[24];
        var n = new Vector3[24];
        var uv = new Vector2[24];
        var t = new int[36];
        Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
        for (int f = 0; f < 6; f++)
        {
            Vector3 nrm = axes[f % 3] * (f < 3 ? 1f : -1f), a = axes[(f + 1) % 3], b = axes[(f + 2) % 3];
            if (f >= 3) (a, b) = (b, a);
            for (int k = 0; k < 4; k++)
            {
                float sa = k == 1 || k == 2 ? 1f : -1f, sb = k >= 2 ? 1f : -1f;
                v[f * 4 + k] = Vector3.Scale(nrm + a * sa + b * sb, size * 0.5f);
                n[f * 4 + k] = nrm;
                uv[f * 4 + k] = new Vector2((sa + 1f) / 2f, (sb + 1f) / 2f);
            }
            int[] q = { 0, 2, 1, 0, 3, 2 };
            for (int k = 0; k < 6; k++) t[f * 6 + k] = f * 4 + q[k];
        }
        var m = new Mesh { name = "box", vertices = v, normals = n, uv = uv, triangles = t };
        m.RecalculateBounds();
        if (!readable) m.UploadMeshData(true);
        return m;
    }

    static Vector3 Ground(float x, float z) => new Vector3(x, Mathf.Max(WorldGenerator.instance.GetHeight(x, z), ZoneSystem.instance.m_waterLevel), z);

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // spawn PREFAB [N] [X Z]: N objects in rows 2 m apart, in front of the player or at X Z.
    // goto X Z: moves the player (the camera with no player).
    public static bool Command(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return false;
        if (Terrain(w)) return true;
        if (PieceAction(w)) return true;
        if (FoliageAction(w)) return true;
        if (Session(w)) return true;
        if (w[0] == "goto" && w.Length == 3)
        {
            Transform t = Player.m_localPlayer ? Player.m_localPlayer.transform : Camera.main.transform;
            t.position = Ground(F(w[1]), F(w[2]));
            Reply($"goto: at {t.position.x:0} {t.position.z:0}");
            return true;
        }
        if (w[0] != "spawn" || w.Length < 2) return false;
        GameObject prefab = ZNetScene.instance.GetPrefab(w[1]);
        if (prefab == null) { Reply("spawn: no prefab " + w[1]); return true; }
        int count = w.Length == 3 || w.Length == 5 ? int.Parse(w[2]) : 1;
        Vector3 at = ZNet.instance.GetReferencePosition();
        if (w.Length >= 4) at = new Vector3(F(w[w.Length - 2]), 0f, F(w[w.Length - 1]));
        else if (Player.m_localPlayer) at += Player.m_localPlayer.transform.forward * 4f;
        int row = Mathf.CeilToInt(Mathf.Sqrt(count));
        for (int i = 0; i < count; i++)
        {
            // Only a ZDO is created for each object, with no GameObject made here. The game's
            // spawn command instead instantiates the prefab in front of the player, and its
            // further words are an amount and a level rather than a position.
            ZDO z = ZDOMan.instance.CreateNewZDO(Ground(at.x + i % row * 2f, at.z + i / row * 2f), w[1].GetStableHashCode());
            z.Distant = prefab.GetComponent<ZNetView>().m_distant;
        }
        if (ZNet.instance.IsServer()) ZDOMan.instance.Save();
        Reply($"spawn: {count} {w[1]} at {at.x:0} {at.z:0}");
        return true;
    }

    static void Reply(string s) => Console.instance.AddString(s);
}
