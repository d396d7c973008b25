// Stand-in for the Unity engine that the game runs on: only the members that the add-on and the
// other stand-ins call. Nothing is rendered; what the GUI draws is kept as text (see GUI.Drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Keeps the object (a component's whole GameObject) across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? ((Component)target).gameObject;
            go.kept = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Host.Objects.SelectMany(o => o.components).OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        public string name;
        internal bool kept;
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<GameObject> children = new List<GameObject>();

        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            parent?.children.Add(this);
            Host.Objects.Add(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Creates the component and, as the engine does, calls its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            Host.Call(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        /// <summary>
        /// includeInactive is ignored and every descendant is searched. In Unity, false skips
        /// inactive GameObjects, and this stub has no such state.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            var open = new Stack<GameObject>(new[] { gameObject });
            while (open.Count > 0)
            {
                var go = open.Pop();
                found.AddRange(go.components.OfType<T>());
                go.children.ForEach(open.Push);
            }
            return found.ToArray();
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }
    public class Collider : Component { public bool enabled = true; }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("WARNING: " + message); }
    }

    public static class Time
    {
        public static float realtimeSinceStartup => (float)Host.Clock.Elapsed.TotalSeconds;
        public static float timeSinceLevelLoad => realtimeSinceStartup - Host.LevelLoadedAt;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1280 by 720, where Unity reports the real screen or window size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Application
    {
        public static void Quit()
        {
            Debug.Log("Application.Quit: the game ends");
            Host.Quit = true;
        }
    }

    public static class Mathf
    {
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Repeat(float t, float length) { return t - (float)Math.Floor(t / length) * length; }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        /// <summary>
        /// The arguments are dropped, unlike Unity's Rect, which keeps the position and size.
        /// </summary>
        public Rect(float x, float y, float width, float height) { }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public enum TextureFormat { RGBA32 }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { MiddleLeft, MiddleCenter }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        /// <summary>
        /// Unlike Unity, no pixel is stored and nothing is uploaded.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }

        /// <summary>Takes the size from the PNG header (IHDR width and height, big-endian).</summary>
        public bool LoadImage(byte[] data)
        {
            // Unity decodes the PNG or JPG into pixels. This stub only reads the size and checks
            // no signature, so any 24 or more bytes return true.
            if (data.Length < 24) return false;
            Func<int, int> be = i => data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
            width = be(16);
            height = be(20);
            return true;
        }
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
        public static int depth;
        public static Color color = Color.white;
        /// <summary>The text drawn in this frame, in order; the game writes it to screen.txt.</summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>The text of the button the player clicked for this frame, until a button takes it.</summary>
        internal static string Click;

        /// <summary>
        /// Draws nothing, unlike Unity, and adds nothing to Drawn.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image) { }
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(text); }

        public static bool Button(Rect position, string text)
        {
            Drawn.Add("[" + text + "]");
            if (Click != text) return false;
            Click = null;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            return DrawWindow(id, clientRect, func, text);
        }

        internal static Rect DrawWindow(int id, Rect rect, WindowFunction func, string text)
        {
            Drawn.Add("== " + text + " ==");
            func(id);
            return rect;
        }
    }

    public static class GUILayout
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            return GUI.DrawWindow(id, screenRect, func, text);
        }
    }
}
