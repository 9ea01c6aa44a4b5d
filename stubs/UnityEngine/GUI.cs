// Stand-in for the Unity engine's immediate-mode GUI and textures (UnityEngine): nothing is drawn;
// each pass records what it would draw, so the console can print the last repaint pass, click a
// GUILayout button by its text, answer the next TextField and queue mouse events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, KeyUp, Repaint, Layout, Used }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public int button;
        public int clickCount;
        public Vector2 mousePosition;
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public sealed class GUILayoutOption
    {
        internal readonly float? Width;
        internal GUILayoutOption(float? width) { Width = width; }
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        /// <summary>What the last repaint pass drew, one line each.</summary>
        public static IReadOnlyList<string> LastRepaint { get; private set; } = new List<string>();

        static List<string> record = new List<string>();
        static List<string> row;
        internal static string click, answer;
        internal static Rect last;
        static float y;

        public static void DrawTexture(Rect position, Texture image) => record.Add("texture " + position);
        public static void Label(Rect position, string text, GUIStyle style) => record.Add("label " + position + ": " + text);

        /// <summary><c>click TEXT</c>: the GUILayout button of that text is clicked in the next pass.</summary>
        public static void QueueClick(string text)
        {
            click = text;
            Engine.QueueEvent(new Event { type = EventType.MouseUp, mousePosition = new Vector2(-1f, -1f) });
        }

        /// <summary><c>type TEXT</c>: the answer of the next TextField.</summary>
        public static void QueueText(string text) => answer = text;

        internal static void Pass(Event e, List<MonoBehaviour> behaviours)
        {
            Event.current = e;
            bool repaint = e.type == EventType.Repaint;
            record = new List<string>();
            row = null;
            y = 0f;
            enabled = true;
            color = Color.white;
            foreach (MonoBehaviour mb in behaviours) Engine.Call(mb, "OnGUI");
            if (repaint) LastRepaint = record;
            Event.current = null;
        }

        internal static void EndFrame()
        {
            if (click != null) Console.WriteLine("gui: no button \"" + click + "\" to click");
            click = null;
        }

        /// <summary>One GUILayout control: its rectangle, and its line (or part of the horizontal line).</summary>
        internal static void Control(string text, GUILayoutOption[] options)
        {
            float w = options?.FirstOrDefault(o => o.Width.HasValue)?.Width ?? 100f;
            if (row != null)
            {
                last = new Rect(row.Count == 0 ? 0f : last.x + last.width, y, w, 20f);
                row.Add(text);
            }
            else
            {
                last = new Rect(0f, y, w, 20f);
                y += 22f;
                record.Add(text);
            }
        }

        internal static void BeginRow() => row = new List<string>();

        internal static void EndRow()
        {
            if (row == null) return;
            record.Add(string.Join("  ", row));
            row = null;
            y += 22f;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(null);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Control(text, options);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Control("[" + text + "]" + (GUI.enabled ? "" : " (disabled)"), options);
            if (GUI.click != text || Event.current == null || Event.current.type == EventType.Repaint) return false;
            GUI.click = null;
            return GUI.enabled;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            if (GUI.answer != null) { text = GUI.answer; GUI.answer = null; }
            GUI.Control("<" + text + ">", options);
            return text;
        }

        public static void BeginHorizontal() => GUI.BeginRow();
        public static void EndHorizontal() => GUI.EndRow();
        public static void Space(float pixels) { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => GUI.last;
    }

    public class Texture
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => pixels = colors.Select(c => (Color)c).ToArray();
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        public void Apply() { }
    }
}
