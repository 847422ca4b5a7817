// Stands in for Unity (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.SceneManagement,
// UnityEngine.TextCore and TextMesh Pro's TMPro) so the plug-in can build and run outside the game.
// Nothing is drawn: objects, input, time, IMGUI calls and text layout are plain data, and
// EngineLoop.Frame sends the Update / LateUpdate / OnGUI messages as the engine's player loop would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode { None = 0 }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4 }

    public enum FilterMode { Point = 0, Bilinear = 1 }

    public enum TextureWrapMode { Clamp = 1 }

    public enum SpriteMeshType { FullRect = 0 }

    public enum EventType { MouseDown = 0, Repaint = 7, Used = 12 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float value) => Math.Abs(value);
        public static float Round(float value) => (float)Math.Round(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static float Sin(float radians) => (float)Math.Sin(radians);
        public static float Cos(float radians) => (float)Math.Cos(radians);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static float value => Source.Next(0x1000001) / 16777216f;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? Source.Next(minInclusive, maxExclusive) : minInclusive;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        internal float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);

        public static Rect zero => new Rect(0, 0, 0, 0);

        /// <summary>
        /// These are read-only here; Unity's Rect lets code set x, y, width and height.
        /// </summary>
        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static Color clear => new Color(0, 0, 0, 0);
        public static Color white => new Color(1, 1, 1, 1);

        /// <summary>
        /// Uses a plain 2.2 power curve, whereas Unity converts with the exact sRGB curve, so
        /// results differ slightly, most near black.
        /// </summary>
        public Color linear => new Color((float)Math.Pow(r, 2.2), (float)Math.Pow(g, 2.2), (float)Math.Pow(b, 2.2), a);

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));

        private static byte Byte(float v) => (byte)Math.Round(Mathf.Clamp(v, 0f, 1f) * 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public class Object
    {
        private string _name = "";

        // A destroyed object equals null through ==, though the reference stays.
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed, yNull = (object)y == null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        // At once, not at the end of the frame; children first.
        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            if (obj is GameObject gameObject)
            {
                gameObject.DestroyAll();
            }
            else if (obj is Transform)
            {
                Debug.LogWarning("Can't destroy a Transform; destroy its GameObject.");
            }
            else if (obj is Component component)
            {
                component.DestroyComponent();
                component.gameObject?.Detach(component);
            }
            else
            {
                if (obj is ScriptableObject) EngineLoop.Send(obj, "OnDestroy");
                obj.destroyed = true;
            }
        }

        // No scene is ever unloaded here.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        /// <summary>
        /// Only components are searched, so asking for GameObjects gives an empty array here, while
        /// Unity returns the active ones.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            EngineLoop.Components.Where(EngineLoop.Live).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.Send(instance, "Awake");
            return instance;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once, even on an inactive object.
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                throw new ArgumentException("Can't add a component of type " + componentType);
            }
            if (destroyed) throw new InvalidOperationException("The GameObject " + name + " has been destroyed.");
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            // Unity waits to send Awake until the object first becomes active.
            if (component is MonoBehaviour) EngineLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (!component.destroyed && component is T found) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = includeInactive || at.gameObject.activeInHierarchy ? at.gameObject.GetComponent<T>() : default;
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        // Inactive objects get no messages.
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component component in activeInHierarchy ? _components.ToArray() : new Component[0])
            {
                MethodInfo method = component is MonoBehaviour && !component.destroyed
                    ? EngineLoop.FindMessage(component.GetType(), methodName, value) : null;
                if (method == null) continue;
                received = true;
                EngineLoop.Call(component, method, method.GetParameters().Length == 0 ? null : new[] { value });
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                throw new InvalidOperationException("SendMessage " + methodName + " has no receiver!");
            }
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(_components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            EngineLoop.Components.Add(component);
        }

        internal void Detach(Component component) => _components.Remove(component);

        internal void DestroyAll()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyAll();
            foreach (Component component in _components.ToArray()) component.DestroyComponent();
            transform.SetParent(null, false);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        /// <summary>
        /// Only the getter is overridden, so setting a component's name writes a field that is
        /// never read while the component is attached; in Unity, setting it renames the GameObject.
        /// </summary>
        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is MonoBehaviour) EngineLoop.Send(this, "OnDestroy");
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling this sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // World position = the parent's position + localPosition; parents add no rotation or scale.
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        protected internal Transform()
        {
        }

        /// <summary>
        /// Read-only here; in Unity, code can also set parent directly.
        /// </summary>
        public Transform parent { get => _parent; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 eulerAngles { get; set; }

        public Vector3 position
        {
            get => _parent != null ? _parent.position + localPosition : localPosition;
            set => localPosition = _parent != null ? value - _parent.position : value;
        }

        // From the yaw alone: 0 gives (1, 0, 0), 90 gives (0, 0, -1).
        public Vector3 right => new Vector3(Mathf.Cos(eulerAngles.y * Mathf.Deg2Rad), 0, -Mathf.Sin(eulerAngles.y * Mathf.Deg2Rad));

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Scale(change, pivot);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    // Canvas and CanvasRenderer sit in UnityEngine itself, as in Unity.
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasRenderer : Component
    {
    }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    // Pixels stay in memory, bottom row first; Apply has nothing to upload to.
    public class Texture2D : Texture
    {
        private readonly Color32[] _pixels;

        /// <summary>
        /// The format and mip flag are ignored, and every texture keeps its pixels as Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            (this.width, this.height) = (width, height);
            _pixels = new Color32[width * height];
        }

        public override int width { get; }
        public override int height { get; }
        public bool isReadable => true;

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32 needs " + _pixels.Length + " colors.");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        /// <summary>
        /// Keeps none of the texture, rect or pivot, only the texture's name; a Unity sprite holds
        /// all of them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { name = texture != null ? texture.name : "" };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        public static Shader Find(string name)
        {
            // Any other shader name gives null here, while Unity finds every shader included in
            // the build.
            if (name != "TextMeshPro/Sprite" && name != "TextMeshPro/Mobile/Distance Field") return null;
            if (!Known.TryGetValue(name, out Shader shader)) Known[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        /// <summary>
        /// Always zero and read-only here; Unity's BoxCollider lets code move its center.
        /// </summary>
        public Vector3 center { get; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Ignores the transform's rotation, so the box stays axis-aligned; Unity's box turns with
        /// its object.
        /// </summary>
        internal void Bounds(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.position + center, s = transform.localScale;
            var half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) / 2f;
            (min, max) = (c - half, c + half);
        }
    }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    // Live, active, enabled BoxColliders only. Layers are not modelled: masks are ignored.
    public static class Physics
    {
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<Collider>();
            foreach (BoxCollider box in Boxes(queryTriggerInteraction))
            {
                box.Bounds(out Vector3 min, out Vector3 max);
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 60; i++)
                {
                    float a = lo + (hi - lo) / 3f, b = hi - (hi - lo) / 3f;
                    if (SqrDistance(min, max, point0 + (point1 - point0) * a) <= SqrDistance(min, max, point0 + (point1 - point0) * b)) hi = b;
                    else lo = a;
                }
                if (SqrDistance(min, max, point0 + (point1 - point0) * ((lo + hi) / 2f)) <= radius * radius) hits.Add(box);
            }
            return hits.ToArray();
        }

        // A ray starting inside a box does not hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool hit = false;
            foreach (BoxCollider box in dir.magnitude > 0f ? Boxes(queryTriggerInteraction) : new BoxCollider[0])
            {
                box.Bounds(out Vector3 min, out Vector3 max);
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                for (int axis = 0; axis < 3; axis++)
                {
                    if (Math.Abs(dir[axis]) < 1e-9f)
                    {
                        if (origin[axis] < min[axis] || origin[axis] > max[axis]) near = float.PositiveInfinity;
                        continue;
                    }
                    float t1 = (min[axis] - origin[axis]) / dir[axis], t2 = (max[axis] - origin[axis]) / dir[axis];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far && near >= 0f && near <= maxDistance && (!hit || near < hitInfo.distance))
                {
                    hit = true;
                    hitInfo = new RaycastHit { point = origin + dir * near, distance = near };
                }
            }
            return hit;
        }

        private static BoxCollider[] Boxes(QueryTriggerInteraction query) =>
            EngineLoop.Components.OfType<BoxCollider>()
                .Where(b => b.enabled && EngineLoop.Live(b) && !(b.isTrigger && query == QueryTriggerInteraction.Ignore)).ToArray();

        private static float SqrDistance(Vector3 min, Vector3 max, Vector3 p)
        {
            float sum = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float d = p[axis] < min[axis] ? min[axis] - p[axis] : p[axis] > max[axis] ? p[axis] - max[axis] : 0f;
                sum += d * d;
            }
            return sum;
        }
    }

    public static class Time
    {
        public static double unscaledTimeAsDouble { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// There is no time scale or cap on the step, so this always equals the unscaled step;
        /// Unity scales deltaTime by Time.timeScale.
        /// </summary>
        public static float deltaTime => unscaledDeltaTime;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTimeAsDouble += seconds;
            frameCount++;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable so the host can pick a size; in Unity these are read-only and give the window's
        /// size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Settable here; Unity's version and unityVersion are read-only and come from the build.
        /// </summary>
        public static string version { get; set; } = "0.0.0";
        public static string unityVersion { get; set; } = "stand-in";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity] Warning: " + message);
    }

    // Set by the host. A key is down on the first frame it is seen held.
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> HeldBefore = new HashSet<KeyCode>();

        public static string inputString { get; set; } = "";
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        public static void SetKey(KeyCode key, bool held)
        {
            if (held) Held.Add(key);
            else Held.Remove(key);
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !HeldBefore.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !Held.Contains(key) && HeldBefore.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        internal static void EndFrame()
        {
            HeldBefore.Clear();
            HeldBefore.UnionWith(Held);
            inputString = "";
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>
        /// Always 0 and read-only here; Unity tracks the focused IMGUI control and lets code set
        /// it.
        /// </summary>
        public static int keyboardControl { get; }
    }

    // Nothing is drawn: each call is kept in Items (cleared every frame) for the host to show.
    public static class GUI
    {
        public struct Item
        {
            public string Kind;   // "texture" or "box"
            public Rect Rect;
            public string Text;   // a texture's name for "texture"
        }

        public static readonly List<Item> Items = new List<Item>();

        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, image != null ? image.name : null);
        public static void Box(Rect position, string text) => Record("box", position, text);

        private static void Record(string kind, Rect rect, string text) => Items.Add(new Item { Kind = kind, Rect = rect, Text = text });
    }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        /// <summary>
        /// Always 0, the left button.
        /// </summary>
        public int button { get; }

        public void Use() => type = EventType.Used;
    }

    // One frame: Update, LateUpdate, the text rebuild a canvas does, then OnGUI, on live, active, enabled
    // MonoBehaviours in the order they were added. Ones added during a frame start on the next.
    public static class EngineLoop
    {
        internal static readonly List<Component> Components = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Start, OnEnable and FixedUpdate are never sent. OnGUI runs once per frame with a single
        /// MouseDown or Repaint event, whereas Unity calls OnGUI again for layout and for each
        /// input event.
        /// </summary>
        public static void Frame(float deltaSeconds)
        {
            Time.Advance(deltaSeconds);
            Components.RemoveAll(c => c.destroyed);
            Component[] pass = Components.Where(c => c is MonoBehaviour).ToArray();
            Run(pass, "Update");
            Run(pass, "LateUpdate");
            foreach (TMPro.TMP_Text text in pass.OfType<TMPro.TMP_Text>().Where(t => t.dirty && Runs(t)).ToArray())
            {
                Guard(text.ForceMeshUpdate);
            }

            GUI.Items.Clear();
            Vector3 mouse = Input.mousePosition;
            Event.current = new Event
            {
                type = Input.GetMouseButtonDown(0) ? EventType.MouseDown : EventType.Repaint,
                mousePosition = new Vector2(mouse.x, Screen.height - mouse.y),
            };
            Run(pass, "OnGUI");
            Event.current = null;
            Input.EndFrame();
        }

        internal static bool Live(Component component) =>
            !component.destroyed && component.gameObject != null && component.gameObject.activeInHierarchy;

        private static bool Runs(Component component) => Live(component) && (!(component is Behaviour b) || b.enabled);

        private static void Run(Component[] pass, string message)
        {
            foreach (Component component in pass)
            {
                if (Runs(component)) Send(component, message);
            }
        }

        internal static void Send(Object target, string message)
        {
            if (!Methods.TryGetValue((target.GetType(), message), out MethodInfo method))
            {
                for (Type at = target.GetType(); at != null && method == null; at = at.BaseType)
                {
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                Methods[(target.GetType(), message)] = method;
            }
            if (method != null) Call(target, method, null);
        }

        internal static void Call(Object target, MethodInfo method, object[] arguments) => Guard(() => method.Invoke(target, arguments));

        // An exception is printed and the loop goes on, as in Unity.
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Console.WriteLine("[Unity] " + (exception is TargetInvocationException { InnerException: { } inner } ? inner : exception));
            }
        }

        internal static MethodInfo FindMessage(Type type, string message, object value)
        {
            for (Type at = type; at != null; at = at.BaseType)
            {
                foreach (MethodInfo method in at.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] p = method.Name == message ? method.GetParameters() : null;
                    if (p != null && (p.Length == 0 || (p.Length == 1
                        && (value == null ? !p[0].ParameterType.IsValueType : p[0].ParameterType.IsInstanceOfType(value)))))
                    {
                        return method;
                    }
                }
            }
            return null;
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    /// <summary>
    /// Empty: unlike Unity's RectMask2D, it clips nothing.
    /// </summary>
    public class RectMask2D : MonoBehaviour
    {
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }

    public class InputField : MonoBehaviour
    {
        /// <summary>
        /// Always false here, whatever the field's state.
        /// </summary>
        public bool isFocused => false;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Always null here, though Unity sets it to the enabled EventSystem.
        /// </summary>
        public static EventSystem current { get; }

        public GameObject currentSelectedGameObject { get; }
    }
}

namespace UnityEngine.SceneManagement
{
    // The plug-in only names this namespace.
    public static class SceneManager
    {
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public int pointSize { get; set; }
        public float lineHeight { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    // The 0x10000 bit marks the colour modes.
    public enum GlyphRenderMode
    {
        SDFAA = 4165,
        COLOR_HINTED = 69636,
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.TextCore;
    using UnityEngine.TextCore.LowLevel;

    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260, Left = 513, Center = 514, BottomLeft = 1025 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public enum TextOverflowModes { Overflow = 0 }

    // The face is not read and nothing is rasterised: an asset holds its settings and a blank atlas.
    public class TMP_FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
        public GlyphRenderMode atlasRenderMode { get; private set; }
        public Texture2D[] atlasTextures { get; private set; } = new Texture2D[0];
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth = 1024, int atlasHeight = 1024)
        {
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath)) return null;
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = Path.GetFileNameWithoutExtension(fontFilePath);
            // The face's line height is unknown; 1.2 times the point size stands in.
            asset.faceInfo = new FaceInfo { pointSize = samplingPointSize, lineHeight = samplingPointSize * 1.2f };
            asset.atlasRenderMode = renderMode;
            var format = ((int)renderMode & 0x10000) != 0 ? TextureFormat.RGBA32 : TextureFormat.Alpha8;
            asset.atlasTextures = new[] { new Texture2D(atlasWidth, atlasHeight, format, false) { name = asset.name + " Atlas" } };
            return asset;
        }

        /// <summary>
        /// Adds nothing and reports every character as missing; TMP adds glyphs from the font's
        /// face and returns true when all are added.
        /// </summary>
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            missingCharacters = characters ?? "";
            return false;
        }
    }

    // TMP's settings asset: the font a new text object gets; the host sets it.
    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public float origin;
        public float xAdvance;
        public int vertexIndex;
        public int materialReferenceIndex;
        public Color32 color;
        public TMP_FontAsset fontAsset;
    }

    public struct TMP_MeshInfo
    {
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { colors32 = new Color32[0] } };
    }

    // A fixed advance per character (0.55 of the font size); each line starts at 0. With richText,
    // anything shaped like <...> is a skipped tag, except inside <noparse>.
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        private string _text = "";
        private TMP_TextInfo _textInfo;

        // Whether mesh colours go to linear space; false, as the stand-in works in gamma.
        private bool m_ConvertToLinearSpace = false;

        // The text changed; EngineLoop.Frame rebuilds the mesh.
        internal bool dirty;

        public string text
        {
            get => _text;
            set
            {
                dirty |= _text != (value ?? "");
                _text = value ?? "";
            }
        }

        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public float fontSize { get; set; } = 36f;
        public float lineSpacing { get; set; }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        /// <summary>
        /// ForceMeshUpdate never reads this, nor alignment, lineSpacing or overflowMode, so lines
        /// break only at '\n' and never at the rect's width, unlike TMP.
        /// </summary>
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool extraPadding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public TMP_TextInfo textInfo => _textInfo ?? (_textInfo = new TMP_TextInfo { textComponent = this });

        public event Action<TMP_TextInfo> OnPreRenderText;

        public void ForceMeshUpdate()
        {
            dirty = false;
            var characters = new List<TMP_CharacterInfo>(_text.Length);
            float advance = fontSize * 0.55f, x = 0f;
            int visible = 0;
            bool noparse = false;
            for (int i = 0; i < _text.Length; i++)
            {
                char c = _text[i];
                if (richText && c == '<')
                {
                    int end = _text.IndexOf('>', i + 1), next = _text.IndexOf('<', i + 1);
                    string tag = end > i + 1 && (next < 0 || next > end) ? _text.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant() : null;
                    if (tag != null && (!noparse || tag == "/noparse"))
                    {
                        noparse = tag == "noparse";
                        i = end;
                        continue;
                    }
                }
                bool shows = !char.IsWhiteSpace(c) && !char.IsControl(c);
                characters.Add(new TMP_CharacterInfo
                {
                    isVisible = shows, origin = x, xAdvance = c == '\n' ? x : x + advance,
                    vertexIndex = visible * 4, color = color, fontAsset = font,
                });
                x = c == '\n' ? 0f : x + advance;
                if (shows) visible++;
            }

            Color32 vertex = m_ConvertToLinearSpace ? color.linear : color;
            var mesh = new Color32[visible * 4];
            for (int v = 0; v < mesh.Length; v++) mesh[v] = vertex;
            TMP_TextInfo info = textInfo;
            info.characterCount = characters.Count;
            info.characterInfo = characters.ToArray();
            info.meshInfo = new[] { new TMP_MeshInfo { colors32 = mesh } };
            OnPreRenderText?.Invoke(info);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>
    /// Typed keys never reach this field: its text changes only when code sets it, whereas TMP's
    /// field edits its text from input while focused.
    /// </summary>
    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
        public bool isFocused { get; private set; }

        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }
}
