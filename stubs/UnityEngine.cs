// Stand-in for Unity (UnityEngine): plain value types, textures that keep their name and pixels, and a GUI
// that records every draw in Verse.DrawLog instead of rendering.
using System;
using System.Globalization;
using Verse;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 position => new Vector2(x, y);
        /// <summary>
        /// Both edges count as inside here, whereas Unity's Rect.Contains excludes points on xMax
        /// and yMax.
        /// </summary>
        public bool Contains(Vector2 p) => p.x >= xMin && p.x <= xMax && p.y >= yMin && p.y <= yMax;
        public bool Equals(Rect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => (x, y, width, height).GetHashCode();
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:0.##}, y:{1:0.##}, w:{2:0.##}, h:{3:0.##})", x, y, width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.###}, {1:0.###}, {2:0.###}, {3:0.###})", r, g, b, a);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Floor(float f) => (float)Math.Floor(f);
    }

    /// <summary>Seconds since start; the host sets it, and pulsing follows it.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup;
    }

    public class Object
    {
        public string name;
        public bool destroyed;
        /// <summary>
        /// Only sets a flag here, whereas Unity really removes the object after the current update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj) => obj.destroyed = true;
        public override string ToString() => name;
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) { Resize(width, height); name = "Texture2D"; }
        public Texture2D(string name) : this(32, 32) { this.name = name; }
        public bool Resize(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; return true; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// Does nothing here. In Unity, Apply uploads the pixels from SetPixels to the graphics
        /// card.
        /// </summary>
        public void Apply() { }
    }

    public enum ScaleMode { ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter }
    public class GUIStyle { }

    public enum EventType { Repaint, MouseDown, Used }

    /// <summary>The current input event: the host puts a mouse click here; the widget under it uses it.</summary>
    public class Event
    {
        public static Event current = new Event();
        public EventType type;
        public Vector2 mousePosition;
        public void Use() => type = EventType.Used;
        public static bool ClickedIn(Rect rect)
        {
            if (current.type != EventType.MouseDown || !rect.Contains(current.mousePosition)) return false;
            current.Use();
            return true;
        }
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static void DrawTexture(Rect position, Texture image) => DrawLog.Add("Texture", position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawLog.Add("Texture", position, image);
        public static void Label(Rect position, string text, GUIStyle style) => DrawLog.Add("Label", position, null, text);
        /// <summary>
        /// Empty here, so rects inside a group stay in the caller's coordinates. Unity makes them
        /// relative to the group and clips to it.
        /// </summary>
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }
}
