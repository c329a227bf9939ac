// Stand-in for the game's interface (InventoryGui, InventoryGrid, SplitDialog, MessageHud),
// input (ZInput) and localization. The chest panel is laid out as the game's is: an overlay canvas
// holding the "container" panel, its "grid" with the container grid inside and its "gridbar".
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour { }

public class SplitDialog : MonoBehaviour
{
    public int m_maxValue;
    public int m_value;

    public void Show(ItemDrop.ItemData item, Inventory from)
    {
        m_maxValue = item.m_stack;
        m_value = Math.Max(1, item.m_stack / 2);
        gameObject.SetActive(true);
    }

    /// <summary>The largest amount the slider offers; whole puts the slider at it.</summary>
    public void UpdateLimits(int maxValue, bool whole)
    {
        m_maxValue = maxValue;
        m_value = whole ? maxValue : Math.Min(m_value, maxValue);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_container;
    public InventoryGrid m_containerGrid;
    public SplitDialog m_splitDialog;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        m_container = Panel("container", transform, new Vector2(0f, -100f), new Vector2(600f, 380f));
        m_container.gameObject.AddComponent<Image>();
        var grid = Panel("grid", m_container, new Vector2(0f, -40f), new Vector2(560f, 300f));
        m_containerGrid = new GameObject("ContainerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        m_containerGrid.transform.SetParent(grid, false);
        Panel("gridbar", m_container, new Vector2(0f, -8f), new Vector2(560f, 28f));
        m_container.gameObject.SetActive(false);
        m_splitDialog = new GameObject("SplitDialog").AddComponent<SplitDialog>();
        m_splitDialog.transform.SetParent(transform, false);
        m_splitDialog.gameObject.SetActive(false);
    }

    /// <summary>A rect hanging from the top centre of its parent.</summary>
    private static RectTransform Panel(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return rt;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_container.gameObject.SetActive(true);
        m_visible = true;
    }

    public void Hide()
    {
        if (m_currentContainer && m_currentContainer.m_nview.IsValid())
            m_currentContainer.m_nview.GetZDO().Set(ZDOVars.s_inUse, 0);
        SetupDragItem(null, null, 0);
        m_splitDialog.gameObject.SetActive(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        m_visible = false;
    }

    /// <summary>Picks up an amount of the item to drag, or lets go with a null item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) Destroy(m_dragGo);
        m_dragGo = item == null ? null : new GameObject("DragItem");
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory) => m_splitDialog.Show(item, fromInventory);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        // Messages are only recorded in this stub; none is put on screen as the game's hud does.
        m_messages.Add(amount > 0 ? $"{text} x{amount}" : text);
    }
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "Inventory", KeyCode.Tab },
    };
    private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_held = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();

    /// <summary>The player presses (true) or lets go of (false) a key.</summary>
    public static void SetKey(KeyCode key, bool pressed)
    {
        // Down and up stay set until the same key is set again, because no frame clears them; real
        // input reports them for a single frame only.
        s_down.Remove(key); s_up.Remove(key);
        (pressed ? s_down : s_up).Add(key);
        if (pressed) s_held.Add(key); else s_held.Remove(key);
    }

    private static bool Button(string name, HashSet<KeyCode> keys) => s_buttons.TryGetValue(name, out var k) && keys.Contains(k);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Button(name, s_down);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Button(name, s_held);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Button(name, s_up);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => s_up.Contains(key);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string language, string key, string value)
    {
        if (!m_words.TryGetValue(language, out var words)) m_words[language] = words = new Dictionary<string, string>();
        words[key] = value;
    }

    /// <summary>Replaces each $token with its word in the selected language, else in English; an unknown token stays.</summary>
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)", m =>
        Word(m_language, m.Groups[1].Value) ?? Word("English", m.Groups[1].Value) ?? m.Value);

    private string Word(string language, string key) =>
        m_words.TryGetValue(language, out var words) && words.TryGetValue(key, out var w) ? w : null;
}
