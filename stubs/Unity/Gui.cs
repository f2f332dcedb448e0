// Stand-in for Unity's IMGUI and input as a text screen: GUI records what is drawn, Event/Input carry the host's clicks, keys and typing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, KeyDown = 4, Repaint = 7, Used = 12 }
    public enum TextAnchor { UpperLeft, MiddleLeft = 3, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold, Italic }

    public enum KeyCode
    {
        Backspace = 8, Return = 13, Escape = 27, KeypadEnter = 271,
        Mouse0 = 323, Mouse1
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720 in this stub, unlike Unity, which gives the window's size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public class Event
    {
        public EventType type;
        public int button, clickCount;
        public bool shift, control;
        public KeyCode keyCode;
        internal Vector2 m_screen;
        public Event() { }
        public static Event current { get; set; }
        public Vector2 mousePosition { get => m_screen - GUI.s_offset; set => m_screen = value + GUI.s_offset; }
        public void Use() { type = EventType.Used; }
        public override string ToString() => "Event:" + type;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_pendingKeys = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        internal static readonly Queue<Event> s_events = new Queue<Event>();
        static Vector2 s_mouse;

        internal static void QueueClick(float x, float y, bool right, bool shift, bool ctrl)
        {
            s_events.Enqueue(new Event { type = EventType.MouseDown, button = right ? 1 : 0, clickCount = 1, shift = shift, control = ctrl, m_screen = new Vector2(x, y) });
        }
        internal static void QueueKey(KeyCode k)
        {
            s_pendingKeys.Add(k);
            s_events.Enqueue(new Event { type = EventType.KeyDown, keyCode = k });
        }
        internal static Event TakeEvent() => s_events.Count > 0 ? s_events.Dequeue() : null;
        internal static void BeginFrame()
        {
            s_down.UnionWith(s_pendingKeys);
            s_pendingKeys.Clear();
            Event e = s_events.Count > 0 ? s_events.Peek() : null;
            if (e != null && e.type == EventType.MouseDown)
            {
                s_mouse = e.m_screen;
                s_down.Add(e.button == 1 ? KeyCode.Mouse1 : KeyCode.Mouse0);
            }
        }
        internal static void EndFrame() { s_down.Clear(); }
        internal static void ResetAll() { s_pendingKeys.Clear(); s_down.Clear(); s_events.Clear(); s_mouse = Vector2.zero; }

        public static bool GetKeyDown(KeyCode k) => s_down.Contains(k);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = other.padding.Copy();
        }
        public override string ToString() => name;
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public static GUIContent none => new GUIContent("");
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box = new GUIStyle { name = "box" }, button = new GUIStyle { name = "button" }, label = new GUIStyle { name = "label" };
        public GUIStyle textField = new GUIStyle { name = "textfield" };
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
    }

    public static class GUI
    {
        sealed class Drawn { public string kind, text; public Rect rect; }
        static List<Drawn> s_drawn = new List<Drawn>(), s_last = new List<Drawn>();
        static readonly Stack<(Vector2 offset, Rect clip)> s_clips = new Stack<(Vector2, Rect)>();
        static readonly Dictionary<string, int> s_nameIds = new Dictionary<string, int>();
        static Event s_event;
        static Rect s_clip = new Rect(0, 0, Screen.width, Screen.height);
        static string s_nextName, s_focusName = "";
        static GUISkin s_skin;
        internal static Vector2 s_offset;
        internal static int s_controlCount;
        internal static string s_typed;

        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        /// <summary>
        /// Stored but never read by drawing or hit tests here, unlike Unity, where the matrix moves
        /// and scales every control; the three colors above are likewise unused.
        /// </summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => s_skin ??= new GUISkin { name = "GameSkin" }; set => s_skin = value; }

        internal static void BeginFrame()
        {
            s_drawn = new List<Drawn>();
            s_event = Input.TakeEvent() ?? new Event { type = EventType.Repaint };
            s_controlCount = 0;
        }
        internal static void BeginPass()
        {
            Event.current = s_event;
            s_clips.Clear(); s_offset = Vector2.zero; s_clip = new Rect(0, 0, Screen.width, Screen.height);
            enabled = true; color = backgroundColor = contentColor = Color.white; matrix = Matrix4x4.identity; s_nextName = null;
        }
        internal static void EndFrame()
        {
            s_last = s_drawn;
            s_typed = null;
            Event.current = null;
            s_offset = Vector2.zero;
        }
        internal static void ResetAll()
        {
            s_drawn = new List<Drawn>(); s_last = new List<Drawn>(); s_clips.Clear(); s_nameIds.Clear();
            s_offset = Vector2.zero; s_typed = null; s_focusName = ""; s_nextName = null; s_skin = null;
            GUIUtility.keyboardControl = 0; GUIUtility.hotControl = 0; Event.current = null;
        }
        internal static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (Drawn d in s_last)
                sb.Append(d.kind).Append(' ').Append(N(d.rect.x)).Append(' ').Append(N(d.rect.y)).Append(' ').Append(N(d.rect.width)).Append(' ').Append(N(d.rect.height))
                  .Append((' ' + (d.text ?? "").Replace("\r", "").Replace("\n", "\\n")).TrimEnd()).Append('\n');
            return sb.ToString();
        }
        static string N(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);

        static Rect ToScreen(Rect r) => new Rect(r.x + s_offset.x, r.y + s_offset.y, r.width, r.height);
        // Records a control that shows inside the current clip; false when it is clipped away.
        static bool Record(string kind, Rect r, string text)
        {
            Rect s = ToScreen(r);
            if (s_event == null || !s.Overlaps(s_clip) || s.width <= 0 || s.height <= 0) return false;
            s_drawn.Add(new Drawn { kind = enabled ? kind : kind + "(disabled)", rect = s, text = text });
            return true;
        }
        static bool Hit(Rect r)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || !enabled) return false;
            return s_clip.Contains(e.m_screen) && ToScreen(r).Contains(e.m_screen);
        }
        static string Text(GUIContent c) => c == null ? "" : c.text != "" || c.image == null ? c.text : "[" + c.image.name + "]";

        /// <summary>
        /// The style is ignored by every control in this stub, so fonts, padding and alignment
        /// never change what is recorded.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Record("Label", r, text);
        public static void Box(Rect r, GUIContent c, GUIStyle style) => Record("Box", r, Text(c));

        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        /// <summary>
        /// Reports a click on the mouse press itself, unlike Unity, which returns true only when
        /// the mouse is released over the button.
        /// </summary>
        public static bool Button(Rect r, GUIContent c, GUIStyle style)
        {
            s_controlCount++;
            s_nextName = null;
            if (!Record("Button", r, Text(c)) || !Hit(r)) return false;
            Event.current.Use();
            changed = true;
            return true;
        }

        /// <summary>
        /// Typed text is only appended at the end and Backspace is the only editing key, unlike
        /// Unity, which edits at a cursor and handles arrows, Delete and selection.
        /// </summary>
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            int id = ++s_controlCount + 100000;
            string name = s_nextName;
            s_nextName = null;
            if (name != null) { if (!s_nameIds.TryGetValue(name, out id)) s_nameIds[name] = id = s_nameIds.Count + 1; }
            text ??= "";
            if (!Record("TextField", r, text)) return text;
            Event e = Event.current;
            if (Hit(r)) { GUIUtility.keyboardControl = id; s_focusName = name ?? ""; e.Use(); }
            if (GUIUtility.keyboardControl != id || !enabled) return text;
            if (name != null) s_focusName = name;
            string result = text;
            if (s_typed != null) { result += s_typed; s_typed = null; }
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Backspace) && result.Length > 0) { result = result.Substring(0, result.Length - 1); e.Use(); }
            if (maxLength > 0 && result.Length > maxLength) result = result.Substring(0, maxLength);
            if (result != text) { changed = true; s_drawn[s_drawn.Count - 1].text = result; }
            return result;
        }

        public static void SetNextControlName(string name) { s_nextName = name; }
        public static string GetNameOfFocusedControl()
            => GUIUtility.keyboardControl != 0 && s_nameIds.TryGetValue(s_focusName, out int id) && id == GUIUtility.keyboardControl ? s_focusName : "";

        public static void DrawTexture(Rect r, Texture image) => Record("Texture", r, image != null ? image.name : "");
        /// <summary>
        /// texCoords is ignored, so the whole texture's name is recorded, unlike Unity, which draws
        /// only that part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) => DrawTexture(r, image);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>
        /// No scrollbars are drawn and both show flags are ignored; the view moves only through the
        /// position passed in, unlike Unity, which handles the bars and the mouse wheel.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            Push(position, position.position - scrollPosition - viewRect.position);
            return scrollPosition;
        }
        public static void EndScrollView() => Pop();
        static void Push(Rect position, Vector2 shift)
        {
            s_clips.Push((s_offset, s_clip));
            Rect s = ToScreen(position);
            float x0 = Math.Max(s.xMin, s_clip.xMin), y0 = Math.Max(s.yMin, s_clip.yMin), x1 = Math.Min(s.xMax, s_clip.xMax), y1 = Math.Min(s.yMax, s_clip.yMax);
            s_clip = new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
            s_offset += shift;
        }
        static void Pop()
        {
            if (s_clips.Count == 0) throw new InvalidOperationException("You are popping more GUIClips than you are pushing.");
            (s_offset, s_clip) = s_clips.Pop();
        }
    }
}
