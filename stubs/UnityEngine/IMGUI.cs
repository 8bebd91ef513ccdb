// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, Event): draws are recorded for the host instead of rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Repaint = 7 }
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }

    public sealed class Event
    {
        // Host: the event OnGUI is handling (a Repaint event for a drawing pass).
        public static Event current;
        public EventType type;
        public Event() { }
        public Event(EventType type) { this.type = type; }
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
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }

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

        // Open groups in screen space; what is drawn inside one is placed relative to it and cut to it.
        private static readonly Stack<Rect> Groups = new Stack<Rect>();

        public static void BeginGroup(Rect position) => Groups.Push(Place(position));

        public static void EndGroup() => Groups.Pop();

        private static Rect Place(Rect r)
        {
            if (Groups.Count == 0) return r;
            Rect g = Groups.Peek();
            float x = Mathf.Max(g.x + r.xMin, g.xMin), y = Mathf.Max(g.y + r.yMin, g.yMin);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(g.x + r.xMax, g.xMax) - x), Mathf.Max(0f, Mathf.Min(g.y + r.yMax, g.yMax) - y));
        }

        internal static void Record(string kind, Rect r, string text, Color c, Texture tex)
            => Drawn.Add(new GUIDrawItem { Kind = kind, Rect = Place(r), Text = text, Color = c, Texture = tex?.name });

        private static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;

        public static void Label(Rect position, string text) { if (Repaint) Record("label", position, text, color * contentColor, null); }
    }
}
