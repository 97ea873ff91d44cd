// Stand-in for the game: its trees (with levels of detail and swaying leaves) and big rocks, a tree
// felled and a ship sailed.
using System;
using UnityEngine;

public static partial class GameWorld
{
    // A tree: trunk and crown up close, one coarse shape far off; the leaves sway in the wind.
    static GameObject Tree(string name, Material bark)
    {
        GameObject go = Prefab(name);
        go.AddComponent<TreeBase>();
        var leaves = new Material(new Shader("Custom/Vegetation", "_SwaySpeed", "_SwayDistance", "_SwayAmount", "_RippleSpeed", "_RippleDistance")) { name = "leaves" };
        foreach (string p in new[] { "_SwaySpeed", "_SwayDistance", "_SwayAmount", "_RippleSpeed", "_RippleDistance" })
            leaves.SetFloat(Shader.PropertyToID(p), 1f);
        var near = new GameObject("lod0");
        near.transform.SetParent(go.transform, false);
        GameObject trunk = Part(near, "trunk", Box(new Vector3(0.6f, 8f, 0.6f), false), bark, new Vector3(0f, 4f, 0f));
        GameObject crown = Part(near, "crown", Box(new Vector3(5f, 5f, 5f), false), leaves, new Vector3(0f, 9f, 0f));
        GameObject low = Part(go, "lod1", Box(new Vector3(4f, 11f, 4f), false), leaves, new Vector3(0f, 5.5f, 0f));
        LODGroup lg = go.AddComponent<LODGroup>();
        lg.SetLODs(new[]
        {
            new LOD(0.2f, new Renderer[] { trunk.GetComponent<MeshRenderer>(), crown.GetComponent<MeshRenderer>() }),
            new LOD(0.02f, new Renderer[] { low.GetComponent<MeshRenderer>() }),
        });
        lg.RecalculateBounds();
        return go;
    }

    // A big rock that is mined away in parts.
    static GameObject Rock(string name, Material stone)
    {
        GameObject go = Prefab(name);
        go.AddComponent<MineRock5>();
        Part(go, "rock", Box(new Vector3(8f, 5f, 6f), false), stone, new Vector3(0f, 2f, 0f));
        return go;
    }

    // fell X Z: the tree nearest X Z falls. sail X Z TOX TOZ: the ship nearest X Z sails to TOX TOZ.
    // Each goes for the object when it is loaded here, else for its record, as when another player
    // fells or sails it.
    static bool FoliageAction(string[] w)
    {
        bool fell = w[0] == "fell" && w.Length == 3, sail = w[0] == "sail" && w.Length == 5;
        if (!fell && !sail) return false;
        var at = new Vector3(F(w[1]), 0f, F(w[2]));
        ZDO z = ZDOMan.instance.Nearest(at, 16f, p => fell ? p.GetComponent<TreeBase>() != null : p.GetComponent<Rigidbody>() != null && p.GetComponent<WearNTear>() != null);
        if (z == null) { Reply(w[0] + ": no " + (fell ? "tree" : "ship") + " there"); return true; }
        ZNetView v = ZNetScene.instance.FindInstance(z);
        Vector3 was = z.GetPosition();
        if (fell)
        {
            if (v) ZNetScene.instance.Destroy(v.gameObject);
            else ZDOMan.instance.DestroyZDO(z);
        }
        else
        {
            z.SetPosition(Ground(F(w[3]), F(w[4])));
            if (v) v.transform.position = z.GetPosition();
        }
        if (ZNet.instance.IsServer()) ZDOMan.instance.Save();
        Reply($"{w[0]}: {ZNetScene.instance.GetPrefab(z.GetPrefab()).name} at {was.x:0.#} {was.z:0.#}" + (sail ? $" now at {z.GetPosition().x:0} {z.GetPosition().z:0}" : ""));
        return true;
    }
}

public partial class ZDOMan
{
    // The object nearest the point, within the distance, whose prefab passes the test.
    public ZDO Nearest(Vector3 point, float within, Func<GameObject, bool> test)
    {
        ZDO best = null;
        float bestD = within;
        foreach (ZDO z in m_objectsByID.Values)
        {
            float d = Utils.DistanceXZ(z.GetPosition(), point);
            if (d > bestD) continue;
            GameObject p = ZNetScene.instance.GetPrefab(z.GetPrefab());
            if (p == null || !test(p)) continue;
            best = z; bestD = d;
        }
        return best;
    }
}
