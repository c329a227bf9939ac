using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ChestTerminal
{
    /// <summary>
    /// The bar is seneaL.valheim.UI's SearchBox + ChipBar, mounted into the chest panel.
    /// Everything the bar itself does not know about - the grid's real position, return to the own bar when the library is missing - stays here.
    /// </summary>
    internal class PanelBar
    {
        private const float Pad = 22f;
        private const float Gap = 8f;
        private const float SearchH = 32f;

        /// <summary>
        /// The index is the Category's integer value: Tick casts i to Category, and TryCreate
        /// compares it with Category.Magic. The order must follow the enum.
        /// </summary>
        private static readonly string[] CategoryIcons =
        {
            null,          // Everything - a chip without an icon
            "ore", "fork", "spark", "swords", "helmet", "quiver", "hammer", "trophy", "anchor", "bag", "star",
        };

        /// <summary>
        /// The order matches the tool indices 0 sort, 1 deposit and 2 tidy, like the labels set in
        /// Tick.
        /// </summary>
        private static readonly string[] ToolIcons = { "sortname", "down", "box" };

        // which chips are VISIBLE lives in the bar: Show is handed to it once and then filled in place
        private class SubBar
        {
            public object Chips;
            public RectTransform Root;
            public string[] Keys;
            public bool[] Show;
            /// <summary>
            /// The key of the last label build. Null forces the first build.
            /// </summary>
            public string Sig;
        }

        private readonly RectTransform _panel, _gridHost, _gridBar;
        private readonly float _gridBaseY;
        private readonly object _search, _chips;
        private readonly RectTransform _searchRoot, _chipsRoot;
        private readonly PropertyInfo _focused;
        private readonly Dictionary<Category, SubBar> _subBars;
        private readonly object _tools;
        private readonly RectTransform _toolsRoot;
        private readonly object _status;
        private readonly RectTransform _statusRoot;
        private string _toolSig, _statusText;

        private float _applied;          // how much space we added above the grid
        private string _catSig;

        public bool Focused
        {
            // Any reflection failure counts as not focused.
            get { try { return _focused != null && (bool)_focused.GetValue(_search, null); } catch { return false; } }
        }

        /// <summary>
        /// Unity's null check turns false once the panel or either root is destroyed.
        /// </summary>
        public bool Alive => _panel && _searchRoot && _chipsRoot;

        /// <summary>
        /// -1 forces SetOn on the next Tick.
        /// </summary>
        private int _catOn = -1;

        private PanelBar(RectTransform panel, RectTransform gridHost, RectTransform gridBar,
                         object search, object chips, RectTransform searchRoot, RectTransform chipsRoot, Dictionary<Category, SubBar> subBars, object tools, object status)
        {
            _tools = tools; _toolsRoot = SeneaL.Get(tools, "Root") as RectTransform; _status = status; _statusRoot = SeneaL.Get(status, "Root") as RectTransform;
            _subBars = subBars;
            _panel = panel;
            _gridHost = gridHost;
            _gridBar = gridBar;
            // Captured before any shift. Every later offset and the undo in Destroy are measured
            // from it, so the grid must still be unmoved when this runs.
            _gridBaseY = gridHost.anchoredPosition.y;
            _search = search;
            _chips = chips;
            _searchRoot = searchRoot;
            _chipsRoot = chipsRoot;
            _focused = search.GetType().GetProperty("Focused");
        }

        /// <summary>
        /// Builds the bars into the opened panel - or returns null, and the mod keeps its own bar.
        /// </summary>
        public static PanelBar TryCreate(Action<string> onSearch, Action<int> onCategory, Action<int> onSub, Action<int> onTool)
        {
            if (!SeneaL.HasWidgets) return null;

            var inv = InventoryGui.instance;
            var grid = inv ? inv.m_containerGrid : null;
            var gridHost = grid ? grid.transform.parent as RectTransform : null;
            var panel = gridHost ? gridHost.parent as RectTransform : null;
            // The names confirm the grid-inside-container layout. Anything else returns null, and
            // the own bar stays in use.
            if (!gridHost || gridHost.name != "grid" || !panel || panel.name != "container" || !panel.gameObject.activeInHierarchy) return null;

            // Constructor arguments are matched by position. A signature mismatch throws
            // MissingMethodException.
            var search = Activator.CreateInstance(SeneaL.SearchBox, panel, "terminal_search", 300f, "search");
            var chips = Activator.CreateInstance(SeneaL.ChipBar, panel, "terminal_cats", CategoryIcons, onCategory);
            var searchRoot = SeneaL.Get(search, "Root") as RectTransform;
            var chipsRoot = SeneaL.Get(chips, "Root") as RectTransform;
            // The tools and status roots are not required here; Tick checks them each frame.
            if (!searchRoot || !chipsRoot) return null;

            SeneaL.Call(search, "SetPlaceholder", Loc.T("search"));
            search.GetType().GetEvent("Changed")?.AddEventHandler(search, onSearch);

            // the Magic tab only together with the effects
            var show = new bool[CategoryIcons.Length];
            for (int i = 0; i < show.Length; i++) show[i] = i != (int)Category.Magic || Rarity.Available;
            SeneaL.Set(chips, "Show", show);

            var tools = Activator.CreateInstance(SeneaL.ChipBar, panel, "terminal_tools", ToolIcons, onTool);
            // A one-chip bar with a no-op callback, used as a text label.
            var status = Activator.CreateInstance(SeneaL.ChipBar, panel, "terminal_status", new string[1], (Action<int>)(_ => { }));

            var subBars = new Dictionary<Category, SubBar>();
            foreach (var pair in Catalog.Subs)
            {
                // One extra slot at index 0 for "All", so sub i sits at chip i + 1.
                var bar = Activator.CreateInstance(SeneaL.ChipBar, panel, "terminal_sub_" + pair.Key, new string[pair.Value.Length + 1], onSub);
                var root = SeneaL.Get(bar, "Root") as RectTransform;
                if (!root) continue;
                var subShow = new bool[pair.Value.Length + 1];
                SeneaL.Set(bar, "Show", subShow);
                // Hidden until Tick shows the bar of the current category.
                root.gameObject.SetActive(false);
                subBars[pair.Key] = new SubBar { Chips = bar, Root = root, Keys = pair.Value, Show = subShow };
            }

            return new PanelBar(panel, gridHost, panel.Find("gridbar") as RectTransform, search, chips, searchRoot, chipsRoot, subBars, tools, status);
        }


        /// <summary>Called every frame: translates the state into the library's words and shifts the grid to make room.</summary>
        public void Tick(Category category, int sub, int[] subCounts, string status)
        {
            if (!Alive) return;
            // A 600-wide panel gives 556.
            float width = Mathf.Max(200f, _panel.sizeDelta.x - Pad * 2);     // full panel width
            var lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";

            // Width is rounded to whole units, so sub-unit jitter doesn't rebuild the labels.
            var sig = width.ToString("0") + "|" + lang;
            if (sig != _catSig)
            {
                _catSig = sig;
                SeneaL.Call(_search, "SetWidth", width);
                SeneaL.Call(_search, "SetPlaceholder", Loc.T("search"));
                SeneaL.Set(_chips, "MaxWidth", width);
                var labels = new string[CategoryIcons.Length];
                for (int i = 0; i < labels.Length; i++) labels[i] = Loc.Category((Category)i);
                SeneaL.Call(_chips, "SetLabels", (object)labels);
                // New labels may drop the selection, so it is sent again below.
                _catOn = -1;
            }
            if (_catOn != (int)category)
            {
                _catOn = (int)category;
                SeneaL.Call(_chips, "SetOn", _catOn);
            }

            // from the grid's base top edge, no matter how the panel is centred
            float gridY = -_gridBaseY;
            Place(_searchRoot, Pad, gridY);
            var searchY = gridY + SearchH + Gap;
            Place(_chipsRoot, Pad, searchY);

            // The search row and its gap, then the chips, then a 14 margin.
            float extra = SearchH + Gap + ChipsHeight(_chips) + 14f;

            // one bar per category - and only the one being shown
            foreach (var pair in _subBars)
            {
                var bar = pair.Value;
                bool show = false;
                if (pair.Key == category && bar.Root)
                {
                    int n = 0;
                    bar.Show[0] = true;                        // "All"
                    for (int i = 0; i < bar.Keys.Length; i++)
                    {
                        // Same rule as the IMGUI bar: items or selected. Chip indices are shifted
                        // by one for "All".
                        bar.Show[i + 1] = (subCounts != null && i < subCounts.Length && subCounts[i] > 0) || i == sub;
                        if (bar.Show[i + 1]) n++;
                    }
                    // n excludes "All". The row shows with two or more sub-categories, or with a
                    // selection.
                    show = n > 1 || sub >= 0;

                    if (show)
                    {
                        // rebuild the labels only when the width, the language, the selection or the visible chips change
                        var key = width.ToString("0") + "|" + lang + "|" + sub + "|" +
                                  string.Join("", bar.Show.Select(b => b ? "1" : "0"));
                        if (key != bar.Sig)
                        {
                            bar.Sig = key;
                            SeneaL.Set(bar.Chips, "MaxWidth", width);      // the chips are fitted into this width -
                            var labels = new string[bar.Keys.Length + 1];             // without it a chip with a long label sticks out of the panel
                            labels[0] = Loc.Category(Category.All);
                            for (int i = 0; i < bar.Keys.Length; i++) labels[i + 1] = Loc.Sub(bar.Keys[i]);
                            SeneaL.Call(bar.Chips, "SetLabels", (object)labels);
                            SeneaL.Call(bar.Chips, "SetOn", sub + 1);
                        }
                        // -14 takes back the margin in extra, so this row starts one Gap below the
                        // category chips.
                        Place(bar.Root, Pad, gridY + extra - 14f + Gap);
                        extra += Gap + ChipsHeight(bar.Chips);
                    }
                }
                // Comparing first avoids calling SetActive every frame. Bars of other categories
                // stay hidden.
                if (bar.Root && bar.Root.gameObject.activeSelf != show) bar.Root.gameObject.SetActive(show);
            }

            // the tools - the sort mode and the icons "deposit" / "tidy"
            var toolSig = width.ToString("0") + "|" + lang + "|" + Plugin.Sort.Value;
            if (toolSig != _toolSig && _toolsRoot)
            {
                _toolSig = toolSig;
                SeneaL.Set(_tools, "MaxWidth", width);
                SeneaL.Call(_tools, "SetLabels", (object)new[] { Loc.T("sort_" + Plugin.Sort.Value), Loc.T("deposit"), Loc.T("tidy") });
                // Cleared so the status is relabelled after the tools are rebuilt.
                _statusText = null;
            }
            if (status != _statusText && _statusRoot)
            {
                _statusText = status;
                SeneaL.Call(_status, "SetLabels", (object)new[] { status ?? "" });
            }
            if (_toolsRoot && _statusRoot)
            {
                // under the section: the status to the right of the tools, or under them if it won't fit
                float ty = gridY + extra - 14f + Gap;
                // 0 when Width is missing or not a float. The status then sits 12 right of the
                // left pad.
                float wt = SeneaL.Get(_tools, "Width") is float tw ? tw : 0;
                float ws = SeneaL.Get(_status, "Width") is float sw ? sw : 0;
                Place(_toolsRoot, Pad, ty);
                extra += Gap + ChipsHeight(_tools);
                // With width 556, tools 300 and status 200, 512 fits, so the status sits beside
                // the tools.
                if (wt + 12f + ws <= width)
                {
                    Place(_statusRoot, Pad + wt + 12f, ty);
                }
                else
                {
                    Place(_statusRoot, Pad, ty + ChipsHeight(_tools) + Gap);
                    extra += Gap + ChipsHeight(_status);
                }
            }

            ApplyOffset(extra);
        }

        /// <summary>
        /// Falls back to 28 when Height is missing or not a float.
        /// </summary>
        private static float ChipsHeight(object chips) => SeneaL.Get(chips, "Height") is float h ? h : 28f;

        private static void Place(RectTransform rt, float x, float y)
        {
            var tl = new Vector2(0f, 1f);
            // Top-left anchors and pivot make anchoredPosition an offset from the panel's
            // top-left. y is negated because it grows upward. The guarded writes avoid dirtying
            // the layout every frame.
            if (rt.anchorMin != tl) { rt.anchorMin = rt.anchorMax = rt.pivot = tl; }
            var pos = new Vector2(x, -y);
            if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
        }

        private void ApplyOffset(float extra)
        {
            // the grid is back at its base position - the space we took is no longer applied
            if (Mathf.Abs(_gridHost.anchoredPosition.y - _gridBaseY) < 0.5f) _applied = 0f;
            float d = extra - _applied;
            // Changes under half a unit are ignored to avoid shifting every frame.
            if (Mathf.Abs(d) < 0.5f) return;
            Shift(d);
            _applied = extra;
        }

        /// <summary>Moves the grid down and grows the panel by the given delta (local panel coordinates).</summary>
        private void Shift(float delta)
        {
            // The grid and its bar move together, and the panel grows by the same delta so the
            // grid's bottom stays inside.
            _gridHost.anchoredPosition -= new Vector2(0f, delta);
            if (_gridBar) _gridBar.anchoredPosition -= new Vector2(0f, delta);
            _panel.sizeDelta += new Vector2(0f, delta);
        }


        public void Destroy()
        {
            try
            {
                // Undone only while the grid is still shifted. Otherwise the panel is already at
                // its base.
                if (_panel && _gridHost && Mathf.Abs(_gridHost.anchoredPosition.y - _gridBaseY) > 0.5f) Shift(-_applied);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not restore the chest panel layout: " + e.Message); }

            if (_searchRoot) UnityEngine.Object.Destroy(_searchRoot.gameObject);
            if (_chipsRoot) UnityEngine.Object.Destroy(_chipsRoot.gameObject);
            foreach (var bar in _subBars.Values) if (bar.Root) UnityEngine.Object.Destroy(bar.Root.gameObject);
            if (_toolsRoot) UnityEngine.Object.Destroy(_toolsRoot.gameObject);
            if (_statusRoot) UnityEngine.Object.Destroy(_statusRoot.gameObject);
        }
    }
}
