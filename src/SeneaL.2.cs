/*
 * Connects to an optional UI mod purely by reflection: types are looked up by name, and members
 * are read, written or called by string. PanelBar uses these helpers to create a search box and a
 * chip bar inside the game's container panel. While it is Alive, Tick keeps their width, labels,
 * selected chip and placement in step. It also slides the grid and its bar down to make room,
 * growing the panel by the same amount. Destroy undoes that shift and removes both widgets, so the
 * expected order is TryCreate once, Tick repeatedly, then Destroy.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChestTerminal;

/// SeneaL UI is optional: its API is reached only through reflection.
internal static class SeneaL
{
    public const string UiGuid = "seneaL.valheim.ui";
    public const string ApiGuid = "seneaL.valheim.api";

    public static Type SearchBox { get; private set; }
    public static Type ChipBar { get; private set; }
    /// <summary>
    /// The lookup runs once. A failed lookup is kept as well, so HasWidgets stays false afterwards.
    /// </summary>
    private static bool _resolved;

    /// True, if SeneaL UI is installed and its widget types resolved.
    public static bool HasWidgets
    {
        get
        {
            if (!_resolved)
            {
                _resolved = true;
                SearchBox = AccessTools.TypeByName("SeneaLUI.Components.SearchBox");
                ChipBar = AccessTools.TypeByName("SeneaLUI.Components.ChipBar");
            }
            return SearchBox != null && ChipBar != null;
        }
    }

    /// Adds a config entry to the SeneaL UI mod settings; does nothing if SeneaL API is not loaded.
    public static void AddSetting(ConfigEntryBase entry, Func<string> label, Func<string> tip)
    {
        try
        {
            var settings = AccessTools.TypeByName("SeneaL.API.ModSettings");
            // Expects a public static Add taking the mod id, a display name chosen by the current
            // language, the entry, and the label and tip delegates. If Add is missing, the call
            // does nothing.
            var add = settings?.GetMethod("Add", BindingFlags.Static | BindingFlags.Public);
            if (add == null) return;
            add.Invoke(null, new object[]
            {
                "ChestTerminal",
                Loc.IsRussian ? "Терминал сундуков" : "Chest terminal",
                entry, label, tip,
            });
        }
        catch (Exception e)
        {
            // Any failure here, including one thrown inside Add, becomes a warning instead of
            // stopping the caller.
            Plugin.Log.LogWarning("Could not add setting " + entry.Definition.Key + " to SeneaL UI: " + e.Message);
        }
    }

    /// <summary>
    /// Looks for an instance field first, then a property, public or not. Returns null if neither
    /// exists.
    /// </summary>
    public static object Get(object target, string member)
    {
        var t = target.GetType();
        var field = t.GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null) return field.GetValue(target);
        return t.GetProperty(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(target, null);
    }

    /// <summary>
    /// Fields only. If no field has that name, nothing happens.
    /// </summary>
    public static void Set(object target, string member, object value)
    {
        var field = target.GetType().GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        field?.SetValue(target, value);
    }

    /// <summary>
    /// The method is found by name alone, so args must fit its parameters. Returns null if the
    /// method is missing.
    /// </summary>
    public static object Call(object target, string method, params object[] args)
    {
        return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                     ?.Invoke(target, args);
    }
}

/// The chest panel bar: search + categories, SearchBox/ChipBar in the SeneaL UI widget style.
/// The bar occupies the area above the grid, sliding the grid with its top bar down.
internal class PanelBar
{
    private const float Pad = 22f;        // edge indent
    private const float Gap = 8f;         // vertical gap between the elements
    private const float SearchH = 32f;    // search field height

    private readonly RectTransform _panel;
    private readonly RectTransform _gridHost;
    private readonly RectTransform _gridBar;
    /// <summary>
    /// The grid's original y. It is the reference for telling whether the grid is currently
    /// shifted.
    /// </summary>
    private readonly float _gridBaseY;
    private readonly object _search;     // SeneaLUI.Components.SearchBox
    private readonly object _chips;      // SeneaLUI.Components.ChipBar
    private readonly RectTransform _searchRoot;
    private readonly RectTransform _chipsRoot;
    /// <summary>
    /// Null when the search widget has no Focused property, and Focused then reads false.
    /// </summary>
    private readonly PropertyInfo _focused;

    private float _applied;              // how much we are sliding the grid down now, in pixels
    /// <summary>
    /// The sentinels -1 and a null language differ from any real value, so the first Tick always
    /// sets width, labels and the selected chip.
    /// </summary>
    private float _lastWidth = -1f;
    private int _lastCat = -1;
    private string _lastLang;

    public bool Focused
    {
        get
        {
            // A missing property or a failing read counts as not focused.
            try { return _focused != null && (bool)_focused.GetValue(_search, null); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Unity object checks are false once any of the three objects is destroyed.
    /// </summary>
    public bool Alive => _panel && _searchRoot && _chipsRoot;

    private PanelBar(RectTransform panel, RectTransform gridHost, RectTransform gridBar,
                     object search, object chips, RectTransform searchRoot, RectTransform chipsRoot)
    {
        _panel = panel;
        _gridHost = gridHost;
        _gridBar = gridBar;
        _gridBaseY = gridHost.anchoredPosition.y;
        _search = search;
        _chips = chips;
        _searchRoot = searchRoot;
        _chipsRoot = chipsRoot;
        _focused = search.GetType().GetProperty("Focused");
    }

    /// Builds the bar for the container grid, or null, if SeneaL UI is not used with this panel.
    public static PanelBar TryCreate(Action<string> onSearch, Action<int> onCategory)
    {
        // Creates nothing unless the widget types resolved and the hierarchy is the expected grid
        // inside "grid" inside an active "container".
        if (!SeneaL.HasWidgets) return null;
        var gui = InventoryGui.instance;
        var grid = gui ? gui.m_containerGrid : null;
        var gridHost = grid ? grid.transform.parent as RectTransform : null;       // SeneaL's grid frame
        var panel = gridHost ? gridHost.parent as RectTransform : null;            // the container panel
        if (gridHost == null || gridHost.name != "grid" || panel == null
            || panel.name != "container" || !panel.gameObject.activeInHierarchy)
            return null;

        // Activator picks the constructor that fits these argument types.
        var search = Activator.CreateInstance(SeneaL.SearchBox, panel, "terminal_search", 300f, "search");
        var chips = Activator.CreateInstance(SeneaL.ChipBar, panel, "terminal_cats", CategoryIcons, onCategory);

        var searchRoot = SeneaL.Get(search, "Root") as RectTransform;
        var chipsRoot = SeneaL.Get(chips, "Root") as RectTransform;
        // Both widgets must expose a RectTransform Root, otherwise no bar is returned.
        if (!searchRoot || !chipsRoot) return null;

        SeneaL.Call(search, "SetPlaceholder", Loc.T("search"));
        var searchEvent = search.GetType().GetEvent("Changed");
        searchEvent?.AddEventHandler(search, onSearch);

        // The grid bar may be missing. Shift only moves it when it exists.
        return new PanelBar(panel, gridHost, panel.Find("gridbar") as RectTransform, search, chips,
                            searchRoot, chipsRoot);
    }

    public void Tick(Category category)
    {
        if (!Alive) return;
        // The bar width leaves 44 for the circle buttons. For example, a 600-wide panel gives 556,
        // and anything narrower than 244 is clamped to 200.
        float barWidth = Mathf.Max(200f, _panel.sizeDelta.x - 44f);   // panel minus the circle buttons
        string lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";

        // Width, placeholder and labels are pushed only when the width moves by more than 0.5 or
        // the language changes, not on every Tick.
        if (Mathf.Abs(barWidth - _lastWidth) > 0.5f || lang != _lastLang)
        {
            _lastWidth = barWidth;
            _lastLang = lang;
            SeneaL.Call(_search, "SetWidth", barWidth);
            SeneaL.Call(_search, "SetPlaceholder", Loc.T("search"));
            SeneaL.Set(_chips, "MaxWidth", barWidth);
            // One label per icon entry. Index i is read as (Category)i.
            var labels = new string[CategoryIcons.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = Loc.Category((Category)i);
            // The array is wrapped in object[] so it reaches SetLabels as one argument instead of
            // filling the params list.
            SeneaL.Call(_chips, "SetLabels", new object[] { labels });
        }

        if ((int)category != _lastCat)
        {
            _lastCat = (int)category;
            SeneaL.Call(_chips, "SetOn", _lastCat);
        }

        // Positions measured down from the panel's top edge
        float panelTopLocal = -_gridBaseY;
        Place(_searchRoot, Pad, panelTopLocal);
        Place(_chipsRoot, Pad, panelTopLocal + SearchH + Gap);

        // Falls back to 28 when the chip bar gives no float Height.
        float chipsH = SeneaL.Get(_chips, "Height") is float height ? height : 28f;
        // The room needed is search + gap + chips + 14. With 28-high chips that is 82.
        ApplyOffset(SearchH + Gap + chipsH + 14f);
    }

    private static void Place(RectTransform rt, float x, float y)
    {
        Vector2 top = new Vector2(0f, 1f);
        // Top-left anchors and pivot make the position an offset from the panel's top-left corner.
        // Values are written only when they differ.
        if (rt.anchorMin != top) rt.anchorMin = rt.anchorMax = rt.pivot = top;
        var pos = new Vector2(x, -y);
        if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
    }

    /// Slides the grid down by `extra`; if the grid is back at its base position, the offset is applied anew
    private void ApplyOffset(float extra)
    {
        // If the grid is found back at its base y, the earlier offset is forgotten so the full
        // offset is applied again.
        if (Mathf.Abs(_gridHost.anchoredPosition.y - _gridBaseY) < 0.5f) _applied = 0f;
        // For example, 82 already applied and chips growing to 56 give extra = 110, so delta = 28.
        float delta = extra - _applied;
        if (Mathf.Abs(delta) < 0.5f) return;
        Shift(delta);
        _applied = extra;
    }

    private void Shift(float delta)
    {
        // The grid and its bar move down by delta, and the panel grows by delta so the grid still
        // fits inside it.
        _gridHost.anchoredPosition -= new Vector2(0f, delta);
        if (_gridBar) _gridBar.anchoredPosition -= new Vector2(0f, delta);
        _panel.sizeDelta += new Vector2(0f, delta);
    }

    public void Destroy()
    {
        try
        {
            // Shifts back by the applied amount only while the grid is still away from its base y.
            if (_panel && _gridHost && Mathf.Abs(_gridHost.anchoredPosition.y - _gridBaseY) > 0.5f)
                Shift(-_applied);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not restore the chest panel layout: " + e.Message);
        }

        if (_searchRoot) UnityEngine.Object.Destroy(_searchRoot.gameObject);
        if (_chipsRoot) UnityEngine.Object.Destroy(_chipsRoot.gameObject);
    }

    // SeneaL UI's category icons, one per category, null = none
    private static readonly string[] CategoryIcons =
    {
        null, "ore", "fork", "spark", "swords", "helmet", "quiver", "hammer", "trophy", "anchor", "other",
    };
}
