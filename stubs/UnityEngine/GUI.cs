// Stand-in for Unity's immediate-mode GUI (IMGUI). Nothing is painted: each control drawn in the
// repaint pass is recorded (kind, rect, text, style) for the host to print, and the player's
// clicks and keys queued by the host reach the OnGUI passes of the next frame as events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    /// <summary>
    /// Only a few of Unity's keys are listed, with Unity's values.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308,
    }

    public class Event
    {
        private Vector2 m_mouse;

        /// <summary>
        /// Outside OnGUI this holds the last event of the last pass, starting as Repaint; in Unity
        /// it is null there.
        /// </summary>
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        /// <summary>Relative to the innermost group, as Unity gives it.</summary>
        public Vector2 mousePosition { get => m_mouse - GUI.s_offset; set => m_mouse = value; }

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public RectOffset border = new RectOffset(0, 0, 0, 0);
        public bool richText;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            // padding and border are shared with the source style, where Unity's copy constructor
            // gives the new style its own offsets.
            padding = other.padding; border = other.border; richText = other.richText;
            GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), textField = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle();
    }

    public class GUIContent
    {
        public string text = "";
        public static GUIContent none => new GUIContent();
    }

    /// <summary>One control of a pass: its kind (Box, Label, Button, TextField), rect on screen before GUI.matrix, text and style.</summary>
    public class GUIControl
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public GUIStyle Style;
    }

    public static class GUI
    {
        internal static Vector2 s_offset;
        private static readonly Stack<Vector2> s_groups = new Stack<Vector2>();
        private static readonly Queue<Event> s_input = new Queue<Event>();
        private static List<GUIControl> s_pass = new List<GUIControl>();
        private static string s_nextName, s_focus;
        private static int s_unnamed;

        /// <summary>
        /// The matrix is only stored: rects and mouse positions are never transformed by it, as
        /// Unity does.
        /// </summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The controls of the last repaint pass.</summary>
        public static IReadOnlyList<GUIControl> Drawn { get; private set; } = new List<GUIControl>();

        /// <summary>Queues a click on the centre of the first control of the last pass that shows this text.</summary>
        public static bool Click(string text)
        {
            var c = Drawn.FirstOrDefault(d => d.Kind == "Button" && d.Text == text);
            if (c == null) return false;
            s_input.Enqueue(new Event { type = EventType.MouseDown, mousePosition = c.Rect.center });
            return true;
        }

        /// <summary>Clicks into the text field of the last pass and types the text.</summary>
        public static bool Type(string text)
        {
            var field = Drawn.FirstOrDefault(d => d.Kind == "TextField");
            if (field == null) return false;
            s_input.Enqueue(new Event { type = EventType.MouseDown, mousePosition = field.Rect.center });
            foreach (var ch in text) s_input.Enqueue(new Event { type = EventType.KeyDown, character = ch });
            return true;
        }

        public static void Key(KeyCode key) => s_input.Enqueue(new Event { type = EventType.KeyDown, keyCode = key });

        /// <summary>One pass for each queued event, then the repaint pass that is recorded.</summary>
        internal static void RunPasses(Action onGUI)
        {
            // No Layout pass is run; Unity sends a Layout event to OnGUI before each other event.
            var events = s_input.ToList();
            s_input.Clear();
            events.Add(new Event { type = EventType.Repaint });
            foreach (var e in events)
            {
                Event.current = e;
                s_pass = new List<GUIControl>();
                s_offset = Vector2.zero;
                s_groups.Clear();
                s_unnamed = 0;
                onGUI();
            }
            Drawn = s_pass;
        }

        private static Rect Record(string kind, Rect r, string text, GUIStyle style)
        {
            var abs = new Rect(r.x + s_offset.x, r.y + s_offset.y, r.width, r.height);
            s_pass.Add(new GUIControl { Kind = kind, Rect = abs, Text = text, Style = style });
            return abs;
        }

        private static bool Pressed(Rect abs)
        {
            var e = Event.current;
            if (e.type != EventType.MouseDown || !abs.Contains(e.mousePosition + s_offset)) return false;
            e.Use();
            return true;
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", position, content.text, style);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, style);
        /// <summary>
        /// True on the mouse-down itself; Unity's button reports true on the mouse-up after a press
        /// inside it.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) => Pressed(Record("Button", position, text, style));

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            var name = s_nextName ?? "unnamed" + s_unnamed++;
            s_nextName = null;
            var abs = Record("TextField", position, text, style);
            var e = Event.current;
            if (Pressed(abs)) s_focus = name;
            else if (e.type == EventType.KeyDown && s_focus == name)
            {
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.character >= ' ' && text.Length < maxLength) text += e.character;
                e.Use();
            }
            return text;
        }

        public static void BeginGroup(Rect position)
        {
            s_groups.Push(s_offset);
            s_offset += new Vector2(position.x, position.y);
        }

        public static void EndGroup() => s_offset = s_groups.Pop();
        public static void SetNextControlName(string name) => s_nextName = name;
        public static string GetNameOfFocusedControl() => s_focus ?? "";
        public static void FocusControl(string name) => s_focus = name;
    }
}
