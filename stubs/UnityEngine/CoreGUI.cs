// Stand-in for the Unity engine: immediate-mode GUI, which records what is drawn instead of drawing it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each frame's label strings go into a list that BeginFrame starts afresh and EndFrame exposes
    /// as s_lastLabels.
    /// </summary>
    public enum FontStyle { Normal, Bold }

    public partial class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public partial class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap, richText = true;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText; normal.textColor = other.normal.textColor; }
        // Measures text as a plain monospaced font: 0.6 of the size per character, 1.2 per line.
        public Vector2 CalcSize(GUIContent c)
        {
            float size = fontSize > 0 ? fontSize : 13;
            string[] lines = (c.text ?? "").Split('\n');
            int w = 0;
            foreach (string l in lines) w = Math.Max(w, l.Length);
            return new Vector2(MathF.Ceiling(w * size * 0.6f), MathF.Ceiling(lines.Length * size * 1.2f));
        }
    }

    public partial class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public partial class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public static partial class GUI
    {
        static List<string> s_labels = new List<string>();
        internal static List<string> s_lastLabels = new List<string>();
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect r, string text, GUIStyle style) => s_labels.Add(text);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => s_labels.Add(content.text);
        /// <summary>
        /// Draws nothing here, unlike Unity, which draws the texture.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) { }
        internal static void BeginFrame() { s_labels = new List<string>(); color = Color.white; }
        internal static void EndFrame() => s_lastLabels = s_labels;
    }
}
