// Stand-in for the game: building pieces and their switched parts, foliage, characters, the player and the game's session objects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A building piece: the new, worn and broken looks are child objects, one shown at a time.
public partial class WearNTear : MonoBehaviour
{
    static List<WearNTear> s_allInstances = new List<WearNTear>();
    static readonly int s_health = "health".GetStableHashCode();
    public GameObject m_new, m_worn, m_broken, m_wet;
    public MeshRenderer m_snow, m_snowWorn, m_snowBroken;
    public float m_health = 100f;
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        SetHealthVisual(GetHealthPercentage(), false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() => s_allInstances.Remove(this);

    public float GetHealthPercentage()
    {
        ZDO z = m_nview ? m_nview.GetZDO() : null;
        return z == null ? 1f : Mathf.Clamp01(z.GetFloat(s_health, m_health) / m_health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetHealthVisual(float health, bool triggerEffects)
    {
        if (m_new) m_new.SetActive(health > 0.75f || !m_worn);
        if (m_worn) m_worn.SetActive(health <= 0.75f && (health > 0.25f || !m_broken));
        if (m_broken) m_broken.SetActive(health <= 0.25f);
        float snow = m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_snow, 0f) : 0f;
        if (m_snow) m_snow.enabled = snow > 0.25f && health > 0.75f;
        if (m_snowWorn) m_snowWorn.enabled = snow > 0.25f && health <= 0.75f && health > 0.25f;
        if (m_snowBroken) m_snowBroken.enabled = snow > 0.25f && health <= 0.25f;
    }
}

public partial class Piece : MonoBehaviour { }

public partial class Container : MonoBehaviour { public GameObject m_open, m_closed; }

public partial class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh, m_fullObject, m_halfObject, m_emptyObject, m_playerBaseObject, m_snowMelter;
}

public partial class CraftingStation : MonoBehaviour { public GameObject m_areaMarker, m_inUseObject, m_haveFireObject; }

public partial class Sign : MonoBehaviour { public GameObject m_textWidget; }

public partial class ItemStand : MonoBehaviour { public GameObject m_attachOther; }

public partial class Door : MonoBehaviour { public GameObject m_openEnable; }

public partial class TreeBase : MonoBehaviour { }

public partial class MineRock : MonoBehaviour { }

public partial class MineRock5 : MonoBehaviour { }

public partial class ZSyncTransform : MonoBehaviour { }

// The terrain edits of a zone live on an object with this component.
public partial class TerrainComp : MonoBehaviour { }

// Keeps the renderers of objects whose material values it sets.
public partial class MaterialMan
{
    public static readonly MaterialMan instance = new MaterialMan();
    readonly Dictionary<GameObject, Renderer[]> m_renderers = new Dictionary<GameObject, Renderer[]>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterRenderers(GameObject gameObject) => m_renderers[gameObject] = gameObject.GetComponentsInChildren<Renderer>(true);
}

public partial class Character : MonoBehaviour, IWaterInteractable
{
    public static readonly List<Character> s_characters = new List<Character>();
    public float m_liquidLevel = -10000f;

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);
    public Transform GetTransform() => transform;
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj) => m_liquidLevel = level;
}

public partial class Player : Character
{
    public static Player m_localPlayer;

    protected override void Awake()
    {
        base.Awake();
        // Here every Player that wakes becomes the local player. In the game, m_localPlayer is set
        // only for the player spawned for this client.
        m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }
}

public partial class PlayerProfile
{
    public Vector3? m_customSpawnPoint;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    readonly PlayerProfile m_playerProfile = new PlayerProfile();

    void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}
