// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, GUIContent, Event): nothing is drawn;
// every label, button and texture of a frame is recorded with its rect so the host can print the
// screen, and mouse events the host injects reach Event.current.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public class Font : Object { }
    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }
    public class GUIStyle
    {
        public GUIStyleState normal = new(), hover = new(), active = new();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public Font font;
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            normal = new GUIStyleState { textColor = o.normal.textColor, background = o.normal.background };
            fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; wordWrap = o.wordWrap; richText = o.richText; font = o.font;
        }
        public static GUIStyle none => new GUIStyle();
    }
    public class GUIContent
    {
        public string text = "";
        public GUIContent() { }
        public static GUIContent none => new GUIContent();
    }
    public class GUISkin : Object
    {
        public GUIStyle label = new() { fontSize = 14 }, button = new() { fontSize = 14, alignment = TextAnchor.MiddleCenter }, box = new();
    }

    public class Event
    {
        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;
        public int button;
        public static Event current { get; internal set; } = new();
        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        /// <summary>One call that drew on the screen: a label's text, a button, or a texture.</summary>
        public sealed record Drawn(string Kind, Rect Rect, string Text);

        public static Color color = Color.white;
        public static bool enabled = true;
        public static GUISkin skin { get; } = new();

        private static List<Drawn> _now = new();
        /// <summary>What the last frame's OnGUI calls drew, in order.</summary>
        public static IReadOnlyList<Drawn> LastFrame { get; private set; } = new List<Drawn>();
        private static readonly Queue<Event> Pending = new();

        /// <summary>Queues a mouse event for the next frame's OnGUI (the host's click and drag).</summary>
        public static void Inject(EventType type, Vector2 at) => Pending.Enqueue(new Event { type = type, mousePosition = at });

        internal static void Frame(Action onGui)
        {
            var events = new List<Event>(Pending); Pending.Clear();
            var mouse = events.Count > 0 ? events[^1].mousePosition : Event.current.mousePosition;
            _now = new List<Drawn>();
            foreach (var e in events) { Event.current = e; onGui(); }
            Event.current = new Event { type = EventType.Layout, mousePosition = mouse }; onGui();
            _now = new List<Drawn>();
            Event.current = new Event { type = EventType.Repaint, mousePosition = mouse }; onGui();
            LastFrame = _now;
        }

        private static void Add(string kind, Rect r, string text) { if (Event.current.type == EventType.Repaint) _now.Add(new Drawn(kind, r, text)); }

        public static void Label(Rect r, string text, GUIStyle s) => Add("label", r, text);
        public static void DrawTexture(Rect r, Texture t) => Add("texture", r, t?.name);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) => Add("texture", r, t?.name);
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) => Add("texture", r, t?.name);
        /// <summary>True when this frame's injected mouse-up lands inside the rect.</summary>
        public static bool Button(Rect r, GUIContent c, GUIStyle s)
        {
            Add("button", r, c.text);
            var e = Event.current;
            if (enabled && e.type == EventType.MouseUp && e.button == 0 && r.Contains(e.mousePosition)) { e.Use(); return true; }
            return false;
        }
    }
}
