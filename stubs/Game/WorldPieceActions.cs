// Stand-in for the game: what a player does to a building piece with the hammer and weapons
// (remove it, hit it, hover it), and the material values set on a hovered piece.
using UnityEngine;

public static partial class GameWorld
{
    static WearNTear s_hovered;

    // remove X Z, damage X Z AMOUNT, hover X Z: on the piece nearest X Z. hover alone looks away.
    static bool PieceAction(string[] w)
    {
        if (w[0] == "hover" && w.Length == 1) { Hover(null); Reply("hover: nothing"); return true; }
        if (!(w[0] == "remove" && w.Length == 3 || w[0] == "damage" && w.Length == 4 || w[0] == "hover" && w.Length == 3)) return false;
        WearNTear p = WearNTear.Nearest(new Vector3(F(w[1]), 0f, F(w[2])));
        if (p == null) { Reply(w[0] + ": no piece"); return true; }
        Vector3 at = p.transform.position;
        if (w[0] == "remove") p.Remove();
        else if (w[0] == "damage") p.Damage(F(w[3]));
        else Hover(p);
        if (w[0] != "hover" && ZNet.instance.IsServer()) ZDOMan.instance.Save();
        Reply($"{w[0]}: {Utils.GetPrefabName(p.name)} at {at.x:0.#} {at.z:0.#}" + (w[0] == "damage" ? $", health {p.GetHealthPercentage() * 100f:0}%" : ""));
        return true;
    }

    // The piece looked at is highlighted; the one looked at before loses its highlight.
    static void Hover(WearNTear p)
    {
        if (s_hovered) MaterialMan.instance.ResetValues(s_hovered.gameObject);
        s_hovered = p;
        if (!p) return;
        MaterialMan.instance.RegisterRenderers(p.gameObject);
        MaterialMan.instance.SetValue(p.gameObject, MaterialMan.s_highlight, 1f);
    }
}

public partial class WearNTear
{
    // The built piece nearest the point (prefabs have no network object).
    public static WearNTear Nearest(Vector3 point)
    {
        WearNTear best = null;
        foreach (WearNTear w in s_allInstances)
            if (w && w.m_nview && w.m_nview.GetZDO() != null && (!best || Utils.DistanceXZ(w.transform.position, point) < Utils.DistanceXZ(best.transform.position, point))) best = w;
        return best;
    }

    // Taken down by its builder: the piece goes with its network object.
    public void Remove() => ZNetScene.instance.Destroy(gameObject);

    // A hit: the health kept on the network object drops, and the look follows it.
    public void Damage(float damage)
    {
        ZDO z = m_nview ? m_nview.GetZDO() : null;
        if (z == null) return;
        z.Set(s_health, Mathf.Max(0f, z.GetFloat(s_health, m_health) - damage));
        SetHealthVisual(GetHealthPercentage(), true);
    }
}

public partial class MaterialMan
{
    public static readonly int s_highlight = Shader.PropertyToID("_EmissionColor");

    // The value goes on the registered renderers of the object as a property block.
    public void SetValue(GameObject go, int nameID, float value)
    {
        if (!m_renderers.TryGetValue(go, out Renderer[] rs)) return;
        var block = new MaterialPropertyBlock();
        block.SetFloat(nameID, value);
        foreach (Renderer r in rs) if (r) r.SetPropertyBlock(block);
    }

    // The values set on the object's renderers are dropped.
    public void ResetValues(GameObject go)
    {
        if (!m_renderers.TryGetValue(go, out Renderer[] rs)) return;
        foreach (Renderer r in rs) if (r) r.SetPropertyBlock(null);
    }
}
