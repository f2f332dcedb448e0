using UnityEngine;

namespace PeonsPeasants.SharedUI
{
    /// <summary>
    /// What a window asks of its theme: the trim's metal, how much of the panel shows, and the
    /// colours of plain and muted text.
    /// </summary>
    internal struct ThemeOptions
    {
        public Color Metal;
        public float PanelOpacity;
        public Color Text;
        public Color MutedText;

        internal static ThemeOptions Default => new ThemeOptions
        {
            Metal = new Color(0.83f, 0.66f, 0.32f, 1f), PanelOpacity = 0.85f,
            Text = Color.white, MutedText = new Color(0.7f, 0.7f, 0.7f, 1f)
        };
    }

    /// <summary>
    /// The gilt frame: a dark panel with a metal trim, its title on top, its footer line at the
    /// bottom, and the text, row, field and button styles drawn inside it.
    /// </summary>
    internal static class GiltFrameTheme
    {
        internal static readonly Color GoldBright = new Color(1f, 0.86f, 0.42f, 1f);
        internal static GUIStyle Header, SubTitle, Value, Key, Note, Footer, Row, Field, Button, Primary;
        private static GUIStyle s_window, s_title, s_inset;
        private static Texture2D s_rule;
        private static ThemeOptions s_built;

        // The window is drawn at scale 1.
        internal static float S(float v) { return v; }

        // The styles are built once, and again whenever the options change.
        internal static void EnsureBuilt(ThemeOptions o)
        {
            if (Button != null && s_built.Equals(o)) return;
            s_built = o;
            Color panel = new Color(0.09f, 0.07f, 0.05f, o.PanelOpacity);
            s_window = Boxed(Fill(panel), o.Text);
            s_inset = Boxed(Fill(new Color(0f, 0f, 0f, o.PanelOpacity * 0.6f)), o.Text);
            s_rule = Fill(o.Metal);
            s_title = Text(20, o.Metal, FontStyle.Bold, TextAnchor.MiddleCenter);
            Header = Text(14, o.Metal, FontStyle.Bold, TextAnchor.MiddleLeft);
            SubTitle = Text(13, o.MutedText, FontStyle.Italic, TextAnchor.MiddleRight);
            Value = Text(14, o.Text, FontStyle.Normal, TextAnchor.MiddleLeft);
            Key = Text(12, o.MutedText, FontStyle.Normal, TextAnchor.MiddleLeft);
            Note = Text(13, o.MutedText, FontStyle.Italic, TextAnchor.UpperLeft);
            Note.wordWrap = true;
            Footer = Text(13, o.Text, FontStyle.Normal, TextAnchor.MiddleCenter);
            Row = Boxed(null, o.Text);
            Row.hover.background = Fill(new Color(o.Metal.r, o.Metal.g, o.Metal.b, 0.2f));
            Field = new GUIStyle(GUI.skin.textField) { fontSize = 14, alignment = TextAnchor.MiddleRight };
            Field.normal.textColor = o.Text;
            Button = new GUIStyle(GUI.skin.button) { fontSize = 14 };
            Button.normal.textColor = o.Text;
            Primary = new GUIStyle(Button) { fontStyle = FontStyle.Bold };
            Primary.normal.background = Fill(new Color(o.Metal.r * 0.5f, o.Metal.g * 0.5f, o.Metal.b * 0.5f, 1f));
        }

        internal static void DrawWindow(Rect r, string title)
        {
            GUI.Box(r, GUIContent.none, s_window);
            DrawRule(new Rect(r.x, r.y, r.width, 2f));
            DrawRule(new Rect(r.x, r.yMax - 2f, r.width, 2f));
            GUI.Label(new Rect(r.x + 24f, r.y + 18f, r.width - 48f, 30f), title, s_title);
        }

        // Under the title, above the footer line.
        internal static Rect Body(Rect r) { return new Rect(r.x + 24f, r.y + 64f, r.width - 48f, r.height - 64f - 44f); }

        internal static Rect FooterLine(Rect r) { return new Rect(r.x + 24f, r.yMax - 36f, r.width - 48f, 24f); }

        internal static void DrawInset(Rect r) { GUI.Box(r, GUIContent.none, s_inset); }

        internal static void DrawRule(Rect r) { GUI.DrawTexture(r, s_rule); }

        private static GUIStyle Text(int size, Color c, FontStyle f, TextAnchor a)
        {
            var s = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = f, alignment = a, richText = true };
            s.normal.textColor = c;
            return s;
        }

        private static GUIStyle Boxed(Texture2D background, Color text)
        {
            var s = new GUIStyle(GUI.skin.box);
            s.normal.background = background;
            s.normal.textColor = text;
            return s;
        }

        private static Texture2D Fill(Color c)
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }
    }
}
