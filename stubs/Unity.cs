// Stand-in for the Unity engine (UnityEngine, IMGUI, scenes, events): only the members src/ calls,
// written from those callers. Stubs.Engine is its control surface: it runs frames, presses keys,
// clicks buttons, types into fields and reads back what IMGUI drew.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Stubs;

namespace UnityEngine
{
    public enum KeyCode { None, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum HideFlags { None, HideAndDontSave = 61 }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft = 3 }

    /// <summary>Unity's null rules: a destroyed object compares equal to null and is false.</summary>
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => id;
        /// <summary>
        /// Destroys at once, children and components included, and sends OnDisable even to disabled
        /// behaviours; Unity delays destruction until later in the frame and sends OnDisable only
        /// to enabled behaviours on active objects.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
                GameObject.all.Remove(go);
            }
            else if (o is MonoBehaviour b) { Engine.Send(b, "OnDisable"); Engine.Send(b, "OnDestroy"); }
            o.destroyed = true;
        }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.all.ToArray().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
    }
    public class ScriptableObject : Object { }
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject(string name = "", params Type[] components)
        {
            this.name = name; all.Add(this);
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }
        /// <summary>
        /// Sends Awake even when the object is inactive and never sends OnEnable; Unity calls Awake
        /// and OnEnable right away only on an active object and defers Awake on an inactive one
        /// until it is activated.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type); c.gameObject = this; components.Add(c);
            if (c is MonoBehaviour b) Engine.Send(b, "Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        /// <summary>
        /// Only flips the flag; Unity also sends OnEnable or OnDisable to the object's behaviours
        /// and runs any pending Awake.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
    }
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }
    /// <summary>
    /// Setting enabled sends no OnEnable or OnDisable here, unlike Unity.
    /// </summary>
    public class Behaviour : Component { public bool enabled { get; set; } = true; internal bool started; }
    public class MonoBehaviour : Behaviour { }
    /// <summary>Positions are world positions; parents only group objects.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        /// <summary>
        /// worldPositionStays is ignored, and because positions are stored in world space,
        /// reparenting never moves an object; TransformPoint below adds the position only, leaving
        /// out the rotation and scale that Unity applies.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true) { parent?.children.Remove(this); parent = p; p?.children.Add(this); }
        public Vector3 TransformPoint(Vector3 point) => position + point;
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Size comes from sizeDelta alone, which matches Unity only when the anchors coincide;
        /// with stretched anchors Unity adds part of the parent's size.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }
    public sealed class Texture2D : Object
    {
        readonly Color[] pixels; readonly int width;
        public Texture2D(int width, int height) { this.width = width; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Pixels stay in memory only; Unity uploads them to the GPU here.
        /// </summary>
        public void Apply() { }
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) { var d = a - b; return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z); }
    }
    public struct Quaternion { public static Quaternion identity => default; }
    public struct Matrix4x4
    {
        public Vector3 translation, scale;
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new Matrix4x4 { translation = position, scale = scale };
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
    }
    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }
    public static class Time { public static float unscaledTime { get; internal set; } public static float deltaTime { get; internal set; } }
    public static class Input { internal static HashSet<KeyCode> down = new HashSet<KeyCode>(); public static bool GetKeyDown(KeyCode key) => down.Contains(key); }
    public static class Cursor { public static CursorLockMode lockState { get; set; } public static bool visible { get; set; } = true; }
    /// <summary>
    /// Fixed at 1920 by 1080 here, while Unity reports the current resolution.
    /// </summary>
    public static class Screen { public static int width { get; internal set; } = 1920; public static int height { get; internal set; } = 1080; }
    public sealed class ExitGUIException : Exception { }

    public sealed class GUIStyleState { public Color textColor; public Texture2D background; }
    public sealed class GUIStyle
    {
        public int fontSize; public bool richText, wordWrap; public FontStyle fontStyle; public TextAnchor alignment;
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public GUIStyle() { }
        /// <summary>
        /// The RectOffsets are shared with the source style, so changing a copy's padding or margin
        /// changes the original too; a copy in Unity has its own.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap; fontStyle = other.fontStyle; alignment = other.alignment;
            normal.textColor = other.normal.textColor; normal.background = other.normal.background;
            hover.textColor = other.hover.textColor; hover.background = other.hover.background;
            padding = other.padding; margin = other.margin; border = other.border;
        }
    }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(); }
    public sealed class GUILayoutOption { internal GUILayoutOption() { } }
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; }
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// Returns the rect unchanged and ignores the style, so DragWindow has nothing to move;
        /// Unity returns the rect as moved by dragging.
        /// </summary>
        public static Rect Window(int id, Rect rect, WindowFunction draw, string text, GUIStyle style) { Engine.Drawn.Add(text); draw(id); return rect; }
        public static void Label(Rect rect, string text, GUIStyle style) => Engine.Drawn.Add(text);
        public static void Box(Rect rect, string text, GUIStyle style) => Engine.Drawn.Add(text);
        public static bool Button(Rect rect, string text, GUIStyle style) => Engine.Button(text);
        public static void DragWindow(Rect rect) { }
    }
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Engine.Drawn.Add(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Engine.Button(text);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => Engine.Field(text, maxLength);
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect rect) { }
        public static void EndArea() { }
        /// <summary>
        /// Returns the position it was given, whereas Unity returns it changed by the user's
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 position, params GUILayoutOption[] options) => position;
        public static Vector2 BeginScrollView(Vector2 position, bool horizontal, bool vertical, params GUILayoutOption[] options) => position;
        public static void EndScrollView() { }
    }
}
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}
namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } public int handle { get; internal set; } }
    public static class SceneManager { internal static Scene active = new Scene { name = "Main", handle = 1 }; public static Scene GetActiveScene() => active; }
}
namespace Stubs
{
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>The engine's side: frames, input, IMGUI record, scenes.</summary>
    public static class Engine
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<KeyCode> keys = new List<KeyCode>();
        static string click, typedOver, typed;
        /// <summary>The text of every label, button, box, window and field drawn in the last frame.</summary>
        public static List<string> Drawn { get; private set; } = new List<string>();
        public static void Press(KeyCode key) => keys.Add(key);
        /// <summary>In the next frame the first button whose text contains this text is clicked.</summary>
        public static void Click(string text) => click = text;
        /// <summary>In the next frame the first field whose text contains shown gets the text typed.</summary>
        public static void Type(string shown, string text) { typedOver = shown; typed = text; }
        public static void LoadScene(string name) => SceneManager.active = new Scene { name = name, handle = SceneManager.active.handle + 1 };
        public static void Frame(float seconds = .1f)
        {
            Time.deltaTime = seconds; Time.unscaledTime += seconds;
            Input.down = new HashSet<KeyCode>(keys); keys.Clear();
            var live = Object.FindObjectsOfType<MonoBehaviour>(false).Where(b => b.enabled).ToArray();
            foreach (var b in live.Where(b => !b.started)) { b.started = true; Send(b, "Start"); }
            foreach (var name in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                if (name == "OnGUI") Drawn = new List<string>();
                foreach (var b in live.Where(b => b)) Send(b, name);
            }
            click = typedOver = typed = null;
        }
        public static void Run(float seconds) { for (float t = 0; t < seconds; t += .1f) Frame(); }
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToArray()) Object.Destroy(go);
            keys.Clear(); Drawn = new List<string>(); click = typedOver = typed = null; Input.down.Clear();
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true; Time.unscaledTime = 0; LoadScene("Main");
        }
        internal static bool Button(string text)
        {
            Drawn.Add(text);
            if (click == null || !text.Contains(click)) return false;
            click = null; return true;
        }
        internal static string Field(string text, int maxLength)
        {
            if (typedOver != null && text.Contains(typedOver)) { text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed; typedOver = null; }
            Drawn.Add(text); return text;
        }
        internal static void Send(MonoBehaviour b, string name)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, name), out var method))
            {
                for (var t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                messages[(type, name)] = method;
            }
            if (method != null) ((Action)Delegate.CreateDelegate(typeof(Action), b, method))();
        }
    }
}
