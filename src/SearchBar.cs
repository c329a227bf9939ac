using System.Linq;
using UnityEngine;

namespace ChestTerminal
{
    /// <summary>
    /// An IMGUI bar with the search field, the category and sub-category tabs and the tools,
    /// drawn just under the chest panel on every resolution.
    /// </summary>
    internal class SearchBar
    {
        /// <summary>
        /// Upper bound of the bar width and the fallback when the container can't be measured.
        /// Place resets Width to it on every call.
        /// </summary>
        private const float DefaultWidth = 900f;

        public struct Result
        {
            public string Search;
            public Category Category;
            public int Sub;          // -1 - all sub-categories; 0.. - the index of one in Catalog.Subs
            public int Tool;         // -1 - no click; the index of the tool button
            public bool Focused;
        }

        private const string SearchControl = "ChestTerminal_Search";
        private static readonly Category[] Categories = (Category[])System.Enum.GetValues(typeof(Category));

        private bool _stylesReady;
        private GUIStyle _panel, _field, _placeholder, _tab, _tabActive, _info;
        private float Width = DefaultWidth;

        /// <summary>
        /// Returns the new state and keeps none of it. The caller passes the result back on the
        /// next call. The GUI calls here need an OnGUI pass.
        /// </summary>
        public Result Draw(string search, Category category, int sub, int[] subCounts, string status)
        {
            EnsureStyles();
            var r = new Result { Search = search, Category = category, Sub = sub, Tool = -1 };

            var categories = Categories.Where(
                c => c != Category.Magic || Rarity.Available).ToArray();      // the Magic tab appears only together with the effects

            // A category without sub-categories leaves list null, so shown stays 0.
            Catalog.Subs.TryGetValue(category, out var list);
            int shown = 0;
            // A sub-category counts when it holds items or is the selected one, so the selection
            // never disappears. For example, subCounts {0,3,0,5} with sub -1 gives shown 2, and
            // the row is drawn.
            if (list != null && subCounts != null)
                for (int i = 0; i < list.Length && i < subCounts.Length; i++)
                    if (subCounts[i] > 0 || i == sub) shown++;
            bool hasSub = shown > 1 || sub >= 0;                     // a row with a single "All" is pointless

            var oldMatrix = GUI.matrix;
            // At 1440 px height with UiScale 1, scale is 1.333, so a 900-wide bar covers 1200
            // screen pixels.
            float scale = Screen.height / 1080f * Plugin.UiScale.Value;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // For example, 2560 / 1.333 gives 1920.
            float sw = Screen.width / scale;                         // after the scale it's the 1080p canvas width

            // Placed from the container's own screen rectangle, not a global constant: then "+-" (ResolutionScale) doesn't pull
            // the panel - and the slots with their clicks - out of the place.
            var barRect = Place(scale, sw, (hasSub ? 126f : 92f) + 26f);

            var ev = Event.current;
            // A mouse press anywhere outside the bar releases the field.
            if (ev.type == EventType.MouseDown && !barRect.Contains(ev.mousePosition)) GUI.FocusControl(null);

            GUI.Box(barRect, GUIContent.none, _panel);
            GUI.BeginGroup(barRect);

            var fieldRect = new Rect(12f, 10f, 420f, 32f);
            // Read before the field is drawn, so Esc or Enter is consumed before TextField can act
            // on it.
            bool focused = GUI.GetNameOfFocusedControl() == SearchControl;

            // Esc or Enter removes the cursor from the field and consumes the key
            if (focused && ev.type == EventType.KeyDown &&
                (ev.keyCode == KeyCode.Escape || ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                GUI.FocusControl(null);
                ev.Use();
                focused = false;
            }

            // Must directly precede the TextField so the name attaches to it. Every focus check
            // compares against this name.
            GUI.SetNextControlName(SearchControl);
            // Null becomes an empty field, and input is capped at 64 characters.
            r.Search = GUI.TextField(fieldRect, search ?? "", 64, _field);
            // The placeholder is hidden while focused so it doesn't overlap the caret.
            if (string.IsNullOrEmpty(r.Search) && !focused)
                GUI.Label(new Rect(fieldRect.x + 10f, fieldRect.y, fieldRect.width - 10f, fieldRect.height), Loc.T("search"), _placeholder);
            if (!string.IsNullOrEmpty(r.Search))
                if (GUI.Button(new Rect(fieldRect.xMax + 6f, fieldRect.y, 32f, 32f), "X", _tab))
                {
                    r.Search = "";
                    GUI.FocusControl(null);        // let the hotkeys work
                }

            // The tools: the sort mode, "deposit", "tidy"
            var tools = new[] { Loc.T("sort_" + Plugin.Sort.Value), Loc.T("deposit"), Loc.T("tidy") };
            float tx = 480f;                                          // the tools - to the right of the text field
            const float gap = 4f;
            // With Width 900 each tool gets (900 - 12 - 480 - 8) / 3 = 133.3. At the minimum width
            // of 640 it gets 46.7.
            float toolW = (Width - 12f - tx - 2 * gap) / 3f;                // the three tools share the rest of the width
            for (int i = 0; i < tools.Length; i++)
            {
                // The index follows the array order: 0 is sort, 1 is deposit, 2 is tidy.
                if (GUI.Button(new Rect(tx, 10f, toolW, 32f), tools[i], _tab)) { r.Tool = i; GUI.FocusControl(null); }
                tx += toolW + gap;
            }
            GUI.Label(new Rect(12f, hasSub ? 120f : 86f, Width - 24f, 24f), status ?? "", _info);

            float sx = 12f;
            const float pad = 4f;
            // With 12 tabs at width 900: (900 - 24 - 44) / 12 = 69.3 each.
            float catW = (Width - 24f - pad * (categories.Length - 1)) / categories.Length;   // always - and from the scale alone, so "+-" can't reshuffle
            foreach (var c in categories)
            {
                if (GUI.Button(new Rect(sx, 50f, catW, 30f), Loc.Category(c), c == category ? _tabActive : _tab))
                { r.Category = c; GUI.FocusControl(null); }   // otherwise the field keeps the focus - and the hotkeys with it
                sx += catW + pad;
            }

            if (hasSub)
            {
                sx = 12f;
                // Divided into shown + 1 slots to include "All", and capped at 110. With shown 3
                // and width 900, min(110, 864 / 4) gives 110.
                float subW = Mathf.Min(110f, (Width - 24f - pad * shown) / (shown + 1));
                if (GUI.Button(new Rect(sx, 86f, subW, 28f), Loc.Category(Category.All), sub < 0 ? _tabActive : _tab)) r.Sub = -1;
                sx += subW + pad;
                // Stops once the next chip would pass the right edge, so extra chips are dropped
                // rather than drawn outside the panel.
                for (int i = 0; i < list.Length && sx + subW <= Width - 12f; i++)
                    if (i >= subCounts.Length || subCounts[i] != 0 || i == sub)
                    {
                        if (GUI.Button(new Rect(sx, 86f, subW, 28f), Loc.Sub(list[i]), i == sub ? _tabActive : _tab)) { r.Sub = i; GUI.FocusControl(null); }
                        sx += subW + pad;
                    }
            }
            GUI.EndGroup();

            // Restored before returning so later OnGUI code draws unscaled.
            GUI.matrix = oldMatrix;
            // Read after every control has run, so a button that took the focus this pass is
            // reflected.
            r.Focused = GUI.GetNameOfFocusedControl() == SearchControl;
            return r;
        }

        /// <summary>The strip right under the chest container, as wide as the container within limits;
        /// falls back to the top centre of the screen.</summary>
        private Rect Place(float scale, float sw, float height)
        {
            // Reset so a previous panel's clamped width doesn't carry over when no container is
            // found.
            Width = DefaultWidth;
            try
            {
                var container = InventoryGui.instance ? InventoryGui.instance.m_container : null;
                var canvas = container ? container.GetComponentInParent<Canvas>() : null;
                if (container && canvas)
                {
                    // An overlay canvas needs a null camera for WorldToScreenPoint.
                    var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                    var corners = new Vector3[4];
                    container.GetWorldCorners(corners);
                    var lo = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);         // bottom-left
                    var hi = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);         // top-right
                    float left = lo.x / scale;
                    float panelW = (hi.x - lo.x) / scale;
                    // Screen y grows upward and GUI y downward, so the panel's bottom edge becomes
                    // the bar's top, 6 units below. At height 1080, scale 1 and lo.y 300, top is
                    // 786.
                    float top = (Screen.height - lo.y) / scale + 6f;
                    Width = Mathf.Clamp(panelW, 640f, DefaultWidth);
                    // Falls back when the panel is collapsed or the bar would run past the bottom
                    // of the screen.
                    if (panelW > 10f && top + height <= Screen.height / scale - 4f)
                        return new Rect(Mathf.Clamp(left, 4f, sw - Width - 4f), top, Width, height);
                }
            }
            catch { }
            return new Rect(Mathf.Round((sw - Width) / 2f), Plugin.SearchBarOffset.Value, Width, height);   // fallback is useful without InventoryGui
        }

        private void EnsureStyles()
        {
            if (_stylesReady) return;
            // Styles are built once per instance, so the font picked here stays even if the
            // language changes later.
            _stylesReady = true;
            var accent = new Color(0.80f, 0.66f, 0.40f);
            var cream = new Color(0.93f, 0.88f, 0.78f);

            // Averia Serif has no Cyrillic, so the font is used only when it covers the current language.
            Font font = PickFont();

            _panel = new GUIStyle(GUI.skin.box) { border = new RectOffset(2, 2, 2, 2) };
            SetBackground(_panel, Framed(new Color(0.09f, 0.075f, 0.06f, 0.94f), accent));

            _field = new GUIStyle(GUI.skin.textField)
            { font = font, fontSize = 18, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 10, 4, 4), border = new RectOffset(2, 2, 2, 2) };
            var fieldBg = Framed(new Color(0.04f, 0.035f, 0.03f, 1f), new Color(0.45f, 0.37f, 0.24f));
            var fieldOn = Framed(new Color(0.06f, 0.05f, 0.04f, 1f), accent);
            SetStates(_field, fieldBg, fieldBg, fieldOn, Color.white);
            // Set after SetStates, which writes the normal texture into the focused state.
            _field.focused.background = fieldOn;

            _placeholder = new GUIStyle(GUI.skin.label)
            { font = font, fontSize = 17, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleLeft };
            _placeholder.normal.textColor = new Color(cream.r, cream.g, cream.b, 0.45f);

            _info = new GUIStyle(GUI.skin.label)
            { font = font, fontSize = 16, alignment = TextAnchor.MiddleRight, richText = true };
            _info.normal.textColor = new Color(cream.r, cream.g, cream.b, 0.75f);

            _tab = new GUIStyle(GUI.skin.button)
            { font = font, fontSize = 15, alignment = TextAnchor.MiddleCenter, border = new RectOffset(2, 2, 2, 2) };
            SetStates(_tab,
                Framed(new Color(0.16f, 0.13f, 0.10f), new Color(0.40f, 0.33f, 0.22f)),
                Framed(new Color(0.24f, 0.19f, 0.13f), accent),
                Framed(new Color(0.30f, 0.24f, 0.15f), accent),
                cream);
            // The copy keeps _tab's font, size and border, and replaces only the colours.
            _tabActive = new GUIStyle(_tab);
            var onBg = Framed(new Color(0.78f, 0.62f, 0.33f), new Color(0.95f, 0.82f, 0.55f));
            SetStates(_tabActive, onBg, onBg, onBg, new Color(0.12f, 0.09f, 0.05f));
        }

        private static Font PickFont()
        {
            Font f = null;
            try { f = Jotunn.Managers.GUIManager.Instance?.AveriaSerifBold; } catch { }
            if (!f) return null;
            // The Cyrillic letter is checked only for Russian. A null font leaves the skin's
            // default font in the styles.
            if (Loc.IsRussian && !f.HasCharacter('П')) return null;
            return f;
        }

        private static void SetBackground(GUIStyle style, Texture2D tex)
        {
            // The same texture in every state, so the panel doesn't react to hover or focus.
            style.normal.background = style.hover.background = style.active.background = style.focused.background = tex;
        }

        private static void SetStates(GUIStyle style, Texture2D normal, Texture2D hover, Texture2D active, Color textColor)
        {
            style.normal.background = normal;
            style.hover.background = hover;
            style.active.background = active;
            style.focused.background = normal;        // the "on" state in the panel is shown by the strip itself, the focus color on a "button" is pointless
            style.onNormal.background = normal;
            style.onHover.background = hover;
            style.onActive.background = active;
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = textColor;
        }

        /// <summary>A small 9-slice texture: a 2 px frame around the fill.</summary>
        private static Texture2D Framed(Color fill, Color frame)
        {
            // A 6 px texture with a 2 px frame leaves a 2 x 2 fill. The styles' 2 px borders keep
            // the frame fixed while the centre stretches.
            const int N = 6;
            // HideAndDontSave keeps the texture out of the scene and alive across scene loads.
            // Point filtering keeps the frame edge sharp.
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    tex.SetPixel(x, y, (x < 2 || y < 2 || x >= N - 2 || y >= N - 2) ? frame : fill);
            tex.Apply();
            return tex;
        }
    }
}
