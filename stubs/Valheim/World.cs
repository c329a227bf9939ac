// Stand-in for the game's containers, pieces and network objects (Container, ZNetView, ZDO,
// PrivateArea, WearNTear, CraftingStation, CircleProjector, TombStone, Vagon, Ship). There is one
// peer: a network object belongs to whoever claimed it last, and a ZDO is a plain value table.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Every call here gives the same ID, 1, so each network object made in this process starts out
/// owned by this peer; the game gives each session its own ID.
/// </summary>
public static class ZDOMan
{
    /// <summary>This peer.</summary>
    public static long GetSessionID() => 1L;
}

public static class ZDOVars
{
    public static readonly int s_inUse = "inUse".GetHashCode();
    public static readonly int s_items = "items".GetHashCode();
    public static readonly int s_creator = "creator".GetHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public long m_owner;

    public void Set(int hash, object value) => m_values[hash] = value;
    public object Get(int hash) => m_values.TryGetValue(hash, out var v) ? v : null;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash) is int i ? i : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash) is long l ? l : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while a placement ghost is made, so it gets no network object.</summary>
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (!m_forceDisableInit) m_zdo = new ZDO { m_owner = ZDOMan.GetSessionID() };
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDOMan.GetSessionID();

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.m_owner = ZDOMan.GetSessionID();
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Vagon m_wagon;
    public GameObject m_open;
    public GameObject m_closed;
    public ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>A private chest opens for the player who built it only.</summary>
    public bool CheckAccess(long playerID) =>
        m_privacy != PrivacySetting.Private || m_nview.GetZDO().GetLong(ZDOVars.s_creator) == playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_inventory == null) return false;
        var zdo = m_nview.GetZDO();
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (!CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()))
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_cantopen");
        else if (!m_nview.IsOwner() && zdo.GetInt(ZDOVars.s_inUse) == 1)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_inuse");
        else
        {
            m_nview.ClaimOwnership();
            zdo.Set(ZDOVars.s_inUse, 1);
            InventoryGui.instance.Show(this);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    private void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    /// <summary>Writes a copy of the items to the network object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_items, m_inventory.GetAllItems().Select(i => i.Clone()).ToList());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        if (!(m_nview.GetZDO().Get(ZDOVars.s_items) is List<ItemDrop.ItemData> saved)) return;
        m_loading = true;
        try
        {
            m_inventory.m_inventory.Clear();
            m_inventory.m_inventory.AddRange(saved.Select(i => i.Clone()));
            m_inventory.Changed();
        }
        finally { m_loading = false; }
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public long m_creator;

    /// <summary>False inside a ward of another player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // This stub uses radius but ignores flash and wardCheck, and it lets any ward of another
        // player block access; the game's wards let their permitted players through and block only
        // while enabled.
        long me = Game.instance.GetPlayerProfile().GetPlayerID();
        return !FindObjectsOfType<PrivateArea>().Any(a => a.m_creator != me
            && (a.transform.position - point).magnitude <= a.m_radius + radius);
    }
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet;
    public GameObject[] m_fragmentRoots;
    private float m_highlightUntil = -1f;

    /// <summary>Lit for a fifth of a second.</summary>
    public void Highlight() => m_highlightUntil = Time.time + 0.2f;
    public bool IsHighlighted() => Time.time < m_highlightUntil;
}

public class CraftingStation : MonoBehaviour
{
    public GameObject m_areaMarker;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
}

public class TombStone : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Ship : MonoBehaviour { }
