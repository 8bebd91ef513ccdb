// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, Event): draws are recorded for the host instead of rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Event
    {
        // Host: the event OnGUI is handling (a Repaint event for a drawing pass).
        public static Event current;
        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition;
        public Event() { }
        public Event(EventType type) { this.type = type; }
        public void Use() => type = EventType.Used;
    }

    // One thing an OnGUI pass drew.
    public sealed class GUIDrawItem
    {
        public string Kind;      // "label", "box", "texture", "style"
        public Rect Rect;
        public string Text;
        public Color Color;
        public string Texture;
        public override string ToString() => Kind + " " + Rect + (Text != null ? " \"" + Text + "\"" : "") + (Texture != null ? " tex=" + Texture : "") + " " + Color;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
        }
        public static GUIStyle none => new GUIStyle();

        // Draws the background tinted by GUI.color * GUI.backgroundColor (only in a Repaint pass).
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || normal.background == null) return;
            GUI.Record("style", position, null, GUI.color * GUI.backgroundColor, normal.background);
        }
    }

    public static class GUI
    {
        // Host: what OnGUI drew; clear it before each frame's OnGUI.
        public static readonly List<GUIDrawItem> Drawn = new List<GUIDrawItem>();
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static int depth;
        public static bool enabled = true;

        internal static void Record(string kind, Rect r, string text, Color c, Texture tex)
            => Drawn.Add(new GUIDrawItem { Kind = kind, Rect = r, Text = text, Color = c, Texture = tex?.name });

        private static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;

        public static void Label(Rect position, string text) { if (Repaint) Record("label", position, text, color * contentColor, null); }
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, text);
        public static void Box(Rect position, string text) { if (Repaint) Record("box", position, text, color * backgroundColor, null); }
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, text);
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { if (Repaint && image != null) Record("texture", position, null, color, image); }
    }
}
