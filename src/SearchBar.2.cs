/*
 * Draws an IMGUI search panel centred horizontally, with a text field, a clear button, a status
 * line and one button per Category value. The caller passes the current search text and category
 * on every GUI pass. Draw returns them in a Result, changed if the user acted this pass, along
 * with whether the field still holds keyboard focus, so the caller keeps the state between passes.
 * All drawing happens under a scale matrix based on a 1080-pixel-high screen, so every rect
 * constant is in those reference units. Styles and their framed textures are built once, on the
 * first Draw.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ChestTerminal;

// IMGUI search bar in the vanilla UI look (brown panel, serif font).
internal class SearchBar
{
    /// <summary>
    /// Panel width in reference units before scaling. The category row maths assumes this value
    /// with 12 units of padding on each side.
    /// </summary>
    private const float Width = 900f;

    // Named control, so its focus can be checked and dropped.
    private const string SearchControl = "ChestTerminal_Search";

    /// <summary>
    /// Set by the first EnsureStyles call, so the styles and textures below are created once per
    /// SearchBar.
    /// </summary>
    private bool _stylesReady;
    private GUIStyle _panel, _field, _placeholder, _tab, _tabActive, _info;

    /// <summary>
    /// Enum values in declaration order. This sets the left-to-right button order, and the count
    /// divides the row width.
    /// </summary>
    private static readonly Category[] Categories = (Category[])System.Enum.GetValues(typeof(Category));

    /// <summary>
    /// Draw's output. Search and Category echo the inputs unless the user changed them during this
    /// pass.
    /// </summary>
    public struct Result
    {
        public string Search;
        public Category Category;
        public bool Focused;   // text field focused - block game hotkeys
    }

    public Result Draw(string search, Category category, int chestCount)
    {
        EnsureStyles();
        var result = new Result { Search = search, Category = category };

        Matrix4x4 oldMatrix = GUI.matrix;
        // Scale relative to a 1080-pixel-high screen. For example, 1440 px high with UiScale 1
        // gives s = 1.333.
        float s = Screen.height / 1080f * Plugin.UiScale.Value;
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));

        // Screen width in reference units, used for centring. At 2560x1440, s = 1.333 and sw =
        // 1920, so the box x is round((1920 - 900) / 2) = 510.
        float sw = Screen.width / s;
        var box = new Rect(Mathf.Round((sw - Width) / 2f), Plugin.SearchBarOffset.Value, Width, 92f);

        // Clicking outside the block blurs the field
        Event e = Event.current;
        // A mouse-down outside the panel drops keyboard focus, so the field stops taking typed
        // keys after a click elsewhere.
        if (e.type == EventType.MouseDown && !box.Contains(e.mousePosition))
            GUI.FocusControl(null);

        GUI.Box(box, GUIContent.none, _panel);
        // Rects inside the group are relative to the panel's top-left corner.
        GUI.BeginGroup(box);

        var fieldR = new Rect(12f, 10f, 420f, 32f);
        // Read before the TextField is drawn, so this is the focus left by earlier events.
        bool fieldFocused = GUI.GetNameOfFocusedControl() == SearchControl;

        // Esc or Enter blurs the field
        if (fieldFocused && e.type == EventType.KeyDown
            && (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return
                || e.keyCode == KeyCode.KeypadEnter))
        {
            // Use() consumes the key so the TextField does not act on it. Clearing fieldFocused
            // lets the placeholder show on this same pass.
            GUI.FocusControl(null);
            e.Use();
            fieldFocused = false;
        }

        // The name attaches to the next control, so it must come directly before the TextField.
        GUI.SetNextControlName(SearchControl);
        // A null search is shown as an empty field. Input is capped at 64 characters.
        result.Search = GUI.TextField(fieldR, search ?? "", 64, _field);

        // The placeholder is drawn over the field, shifted 10 to match the field's left padding,
        // only when the field is empty and unfocused.
        if (string.IsNullOrEmpty(result.Search) && !fieldFocused)
            GUI.Label(new Rect(fieldR.x + 10f, fieldR.y, fieldR.width - 10f, fieldR.height),
                      Loc.T("search"), _placeholder);

        // The clear button exists only while there is text. Clicking it empties the search and
        // drops focus.
        if (!string.IsNullOrEmpty(result.Search) &&
            GUI.Button(new Rect(fieldR.xMax + 6f, fieldR.y, 32f, 32f), "X", _tab))
        {
            result.Search = "";
            GUI.FocusControl(null);
        }

        // The status format gets the chest count as argument 0 and the radius, rounded to a whole
        // number, as argument 1.
        GUI.Label(new Rect(480f, 10f, 408f, 32f),
                  string.Format(Loc.T("status"), chestCount, Mathf.RoundToInt(Plugin.Radius.Value)), _info);

        // category row across the full dialog width: 900 - 2*12 padding = 876
        float x = 12f, gap = 4f;
        // Equal button width with 4-unit gaps. For example, with 11 values: (876 - 40) / 11 = 76.
        float catW = (876f - gap * (Categories.Length - 1)) / Categories.Length;
        foreach (Category cat in Categories)
        {
            // The current category uses the active style. A click selects it and drops the field's
            // focus.
            if (GUI.Button(new Rect(x, 50f, catW, 30f), Loc.Category(cat),
                           cat == category ? _tabActive : _tab))
            {
                result.Category = cat;
                GUI.FocusControl(null);
            }
            x += catW + gap;
        }

        GUI.EndGroup();
        // Restores the previous matrix so later GUI code is not scaled.
        GUI.matrix = oldMatrix;

        // Read at the end, after Esc, Enter, outside clicks, the clear button and category clicks
        // have all taken effect.
        result.Focused = GUI.GetNameOfFocusedControl() == SearchControl;
        return result;
    }

    private void EnsureStyles()
    {
        if (_stylesReady) return;
        // The flag is set before anything is built, so the build runs at most once.
        _stylesReady = true;

        var gold = new Color(0.80f, 0.66f, 0.40f);
        var parchment = new Color(0.93f, 0.88f, 0.78f);

        // Unity's default font lacks Cyrillic - Valheim game font with RU glyph check
        Font font = PickFont();

        // The 2-pixel border matches the 2-pixel frame that Framed paints, so the frame keeps its
        // size while the middle stretches.
        _panel = new GUIStyle(GUI.skin.box) { border = new RectOffset(2, 2, 2, 2) };
        SetBackground(_panel, Framed(new Color(0.09f, 0.075f, 0.06f, 0.94f), gold));

        _field = new GUIStyle(GUI.skin.textField)
        {
            font = font, fontSize = 18, alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(10, 10, 4, 4), border = new RectOffset(2, 2, 2, 2),
        };
        Texture2D dark = Framed(new Color(0.04f, 0.035f, 0.03f, 1f), new Color(0.45f, 0.37f, 0.24f));
        Texture2D focus = Framed(new Color(0.06f, 0.05f, 0.04f, 1f), gold);
        // SetStates gives the focused state the normal texture. The next line replaces it with the
        // gold-framed one.
        SetStates(_field, dark, dark, focus, Color.white);
        _field.focused.background = focus;

        _placeholder = new GUIStyle(GUI.skin.label)
        {
            font = font, fontSize = 17, fontStyle = FontStyle.Italic,
            alignment = TextAnchor.MiddleLeft,
        };
        _placeholder.normal.textColor = new Color(parchment.r, parchment.g, parchment.b, 0.45f);

        _info = new GUIStyle(GUI.skin.label)
        {
            font = font, fontSize = 16, alignment = TextAnchor.MiddleRight,
        };
        _info.normal.textColor = new Color(parchment.r, parchment.g, parchment.b, 0.75f);

        _tab = new GUIStyle(GUI.skin.button)
        {
            font = font, fontSize = 15, alignment = TextAnchor.MiddleCenter,
            border = new RectOffset(2, 2, 2, 2),
        };
        SetStates(_tab, Framed(new Color(0.16f, 0.13f, 0.10f), new Color(0.40f, 0.33f, 0.22f)),
                  Framed(new Color(0.24f, 0.19f, 0.13f), gold), Framed(new Color(0.30f, 0.24f, 0.15f), gold),
                  parchment);

        // Copies the tab style, then uses one texture for normal, hover and active, so the
        // selected tab looks the same under the mouse.
        _tabActive = new GUIStyle(_tab);
        Texture2D act = Framed(new Color(0.78f, 0.62f, 0.33f), new Color(0.95f, 0.82f, 0.55f));
        SetStates(_tabActive, act, act, act, new Color(0.12f, 0.09f, 0.05f));
    }

    // Valheim game font if it has the needed glyphs, otherwise the default
    private static Font PickFont()
    {
        // Any exception from the lookup leaves game as null, and the styles then fall back to the
        // skin's default font.
        Font game = null;
        try { game = Jotunn.Managers.GUIManager.Instance?.AveriaSerifBold; } catch { }
        if (!game) return null;
        // When Russian is selected, a font without the Cyrillic glyph is rejected.
        if (Loc.IsRussian && !game.HasCharacter('П')) return null;
        return game;
    }

    private static void SetBackground(GUIStyle style, Texture2D tex)
    {
        style.normal.background = tex;
        style.hover.background = tex;
        style.active.background = tex;
        style.focused.background = tex;
    }

    /// <summary>
    /// The focused state reuses the normal texture. The on-states cover controls drawn in their
    /// toggled state.
    /// </summary>
    private static void SetStates(GUIStyle style, Texture2D normal, Texture2D hover, Texture2D active,
                                  Color textColor)
    {
        style.normal.background = normal;
        style.hover.background = hover;
        style.active.background = active;
        style.focused.background = normal;
        style.onNormal.background = normal;
        style.onHover.background = hover;
        style.onActive.background = active;
        // Text color for all states - otherwise TextField grays the text on focus,
        // as if the field were disabled
        style.normal.textColor = textColor;
        style.hover.textColor = textColor;
        style.active.textColor = textColor;
        style.focused.textColor = textColor;
    }

    private static Texture2D Framed(Color fill, Color frame)
    {
        // A 6x6 texture with point filtering so the frame edges stay sharp. HideAndDontSave keeps
        // it out of the hierarchy and out of unloading of unused assets.
        var tex = new Texture2D(6, 6, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
        // Pixels with x or y in 0-1 or 4-5 get the frame colour. Only the central 2x2 block gets
        // the fill.
        for (int yy = 0; yy < 6; yy++)
            for (int xx = 0; xx < 6; xx++)
                tex.SetPixel(xx, yy, (xx < 2 || yy < 2 || xx >= 4 || yy >= 4) ? frame : fill);
        // Apply uploads the pixels set above, and the texture is used only after this.
        tex.Apply();
        return tex;
    }
}
