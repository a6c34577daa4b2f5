// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Audio, UnityEngine.Rendering,
// TMPro): plain objects that hold their state so that the plug-in's code runs outside the engine. Nothing
// is drawn or played. GameObject.AddComponent runs Awake; Frames.Tick runs Start once, then Update, on live components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum ColorSpace { Linear }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum PrimitiveType { Cylinder, Quad }
    public enum AnimatorCullingMode { CullUpdateTransforms }

    public class Object
    {
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        internal bool destroyed, started;
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) { return an && bn; }
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object u ? this == u : (o == null && destroyed); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public int GetInstanceID() { return base.GetHashCode(); }
        public override string ToString() { return name; }

        /// <summary>
        /// Destruction happens at once, children first, with OnDisable and OnDestroy run during the
        /// call. Unity delays destruction to the end of the frame. So an object destroyed here
        /// already compares equal to null on the next line, which in Unity holds only after that
        /// frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) { return; }
            if (o is GameObject go) { go.DestroyAll(); }
            else if (o is Component c) { c.gameObject.RemoveComponent(c); }
            o.destroyed = true;
        }
        public static void DestroyImmediate(Object o) { Destroy(o); }
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }
        /// <summary>
        /// A GameObject copy gets fresh components of the same types with default field values, no
        /// children and only the position copied. Unity clones the whole hierarchy with every
        /// serialized field, rotation and scale. Any other object gets a shallow member-wise copy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go)
            {
                GameObject copy = new GameObject(go.name + "(Clone)");
                copy.transform.parent = parent;
                copy.transform.position = go.transform.position;
                foreach (Component c in go.Components.Where(k => !(k is Transform))) { copy.AddComponent(c.GetType()); }
                return copy as T;
            }
            T clone = (T)original.MemberwiseClone();
            clone.name = original.name + "(Clone)";
            return clone;
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return Instantiate(original, parent); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original, null);
            if (clone is GameObject go) { go.transform.position = position; go.transform.rotation = rotation; }
            return clone;
        }
        /// <summary>
        /// Components on inactive objects and disabled behaviours are included here. Unity's
        /// overload without arguments skips inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.Live.SelectMany(g => g.Components).OfType<T>().ToArray();
        }
    }

    public static class Resources
    {
        // Assets that no scene holds: the host registers them here so FindObjectsOfTypeAll can see them.
        public static readonly List<Object> Loaded = new List<Object>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Loaded.OfType<T>().Concat(Object.FindObjectsOfType<T>()).Distinct().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public int layer { get; set; }
        public Transform transform { get; private set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Live.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) { AddComponent(t); }
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<Collider>();
            return go;
        }
        void Attach(Component c) { c.gameObject = this; c.name = name; Components.Add(c); }
        public Component AddComponent(Type t)
        {
            if (t == typeof(RectTransform) && transform is RectTransform) { return transform; }
            Component c = (Component)Activator.CreateInstance(t, true);
            if (c is Transform moved)
            {
                Components.Remove(transform);
                moved.position = transform.position;
                moved.parent = transform.parent;
                foreach (Transform child in transform.children.ToArray()) { child.parent = moved; }
                transform = moved;
            }
            Attach(c);
            // Awake runs only if the object is active at this moment. A later SetActive(true) runs
            // OnEnable but never Awake, whereas Unity runs the deferred Awake on the first
            // activation.
            if (activeInHierarchy) { c.Call("Awake"); c.Call("OnEnable"); }
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> into) { into.Clear(); into.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            IEnumerable<T> mine = Components.OfType<T>();
            foreach (Transform child in transform.children)
            {
                if (includeInactive || child.gameObject.activeSelf) { mine = mine.Concat(child.gameObject.GetComponentsInChildren<T>(includeInactive)); }
            }
            return mine.ToArray();
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        /// <summary>
        /// OnEnable or OnDisable is called only on this object's own components, disabled
        /// behaviours included, and not on its children. Unity notifies the whole hierarchy and
        /// skips disabled behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) { return; }
            activeSelf = value;
            foreach (Component c in Components.ToArray()) { c.Call(value ? "OnEnable" : "OnDisable"); }
        }
        internal void RemoveComponent(Component c)
        {
            if (!Components.Remove(c)) { return; }
            c.Call("OnDisable");
            c.Call("OnDestroy");
            c.destroyed = true;
        }
        internal void DestroyAll()
        {
            if (!Live.Remove(this)) { return; }
            foreach (Transform child in transform.children.ToArray()) { Destroy(child.gameObject); }
            foreach (Component c in Components.ToArray()) { RemoveComponent(c); }
            if (transform.parent != null) { transform.parent.children.Remove(transform); }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> into) { into.Clear(); into.AddRange(gameObject.GetComponentsInChildren<T>(includeInactive)); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) { return c; } }
            return default(T);
        }
        public bool TryGetComponent<T>(out T component) { return gameObject.TryGetComponent(out component); }
        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            // These callbacks run even when the object is inactive. Unity calls OnEnable and
            // OnDisable only while the object is active.
            set { if (_enabled == value) { return; } _enabled = value; Call(value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string method, float delay, float rate) { Frames.Invocations.Add(new Frames.Invocation { Target = this, Method = method, Due = Time.timeAsDouble + delay, Rate = rate }); }
        public void CancelInvoke(string method) { Frames.Invocations.RemoveAll(i => i.Target == (object)this && i.Method == method); }
    }

    /// <summary>The engine's frame loop, which the host calls: Tick advances Time and runs Start (once) and Update on live components.</summary>
    public static class Frames
    {
        internal sealed class Invocation { public MonoBehaviour Target; public string Method; public double Due; public float Rate; }
        internal static readonly List<Invocation> Invocations = new List<Invocation>();
        public static void Tick(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.timeAsDouble += dt;
            Time.realtimeSinceStartupAsDouble += dt;
            Time.frameCount++;
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go.activeInHierarchy) { continue; }
                foreach (Component c in go.Components.ToArray())
                {
                    if (c.destroyed || (c is Behaviour b && !b.enabled)) { continue; }
                    if (!c.started) { c.started = true; c.Call("Start"); }
                    c.Call("Update");
                }
            }
            foreach (Invocation i in Invocations.ToArray())
            {
                if (i.Target.destroyed) { Invocations.Remove(i); continue; }
                if (i.Due > Time.timeAsDouble || !i.Target.isActiveAndEnabled) { continue; }
                if (i.Rate < 0f) { Invocations.Remove(i); } else { i.Due += Math.Max(i.Rate, 1e-3f); }
                i.Target.Call(i.Method);
            }
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go.activeInHierarchy) { continue; }
                foreach (Component c in go.Components.ToArray())
                {
                    if (!c.destroyed && (!(c is Behaviour b) || b.enabled)) { c.Call("LateUpdate"); }
                }
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; set; } = 0.02f;
        public static double timeAsDouble { get; set; }
        public static float time { get { return (float)timeAsDouble; } }
        public static float unscaledTime { get { return (float)timeAsDouble; } }
        public static double realtimeSinceStartupAsDouble { get; set; }
        public static int frameCount { get; set; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Epsilon = float.Epsilon;
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        /// <summary>
        /// An empty array throws here, because Enumerable.Max fails on an empty sequence. Unity
        /// returns 0 for it.
        /// </summary>
        public static float Max(params float[] values) { return values.Max(); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
        public static float Sin(float v) { return (float)Math.Sin(v); }
        public static float Cos(float v) { return (float)Math.Cos(v); }
        public static float Pow(float a, float b) { return (float)Math.Pow(a, b); }
        public static int FloorToInt(float v) { return (int)Math.Floor(v); }
        public static int RoundToInt(float v) { return (int)Math.Round(v, MidpointRounding.ToEven); }
    }

    public static class Random
    {
        static System.Random _rng = new System.Random(0);
        public struct State { internal int Seed; internal int Draws; }
        static State _state;
        public static State state
        {
            get { return _state; }
            set { _state = value; _rng = new System.Random(value.Seed); for (int i = 0; i < value.Draws; i++) { _rng.Next(); } }
        }
        public static void InitState(int seed) { state = new State { Seed = seed }; }
        static double Next() { _state.Draws++; return _rng.Next() / (double)int.MaxValue; }
        public static float Range(float min, float max) { return min + (float)Next() * (max - min); }
        /// <summary>
        /// The result is min plus a rounded draw over max − min − 1, so the two end values come up
        /// half as often as the values between. For example, Range(0, 3) gives 0 for draws below
        /// 0.25, 2 from 0.75 up and 1 otherwise, that is 1/4, 1/2 and 1/4. Unity gives 0, 1 and 2 a
        /// third each.
        /// </summary>
        public static int Range(int min, int max) { return max <= min ? min : min + (int)(Next() * (max - min - 1) + 0.5); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public static bool operator ==(Vector2Int a, Vector2Int b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2Int a, Vector2Int b) { return !(a == b); }
        public bool Equals(Vector2Int o) { return this == o; }
        public override bool Equals(object o) { return o is Vector2Int v && this == v; }
        public override int GetHashCode() { return x * 73856093 ^ y * 19349663; }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public float magnitude { get { return Mathf.Sqrt(sqrMagnitude); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public bool Equals(Vector3 o) { return x == o.x && y == o.y && z == o.z; }
        public override bool Equals(object o) { return o is Vector3 v && Equals(v); }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2; }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
        {
            float n = Dot(normal, normal);
            return n < 1e-10f ? v : v - normal * (Dot(v, normal) / n);
        }
        public override string ToString() { return "(" + x.ToString("0.0") + ", " + y.ToString("0.0") + ", " + z.ToString("0.0") + ")"; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }
        public static Quaternion Euler(float x, float y, float z)
        {
            double cx = Math.Cos(x * Math.PI / 360), sx = Math.Sin(x * Math.PI / 360), cy = Math.Cos(y * Math.PI / 360), sy = Math.Sin(y * Math.PI / 360);
            double cz = Math.Cos(z * Math.PI / 360), sz = Math.Sin(z * Math.PI / 360);
            return new Quaternion((float)(sx * cy * cz + cx * sy * sz), (float)(cx * sy * cz - sx * cy * sz), (float)(cx * cy * sz - sx * sy * cz), (float)(cx * cy * cz + sx * sy * sz));
        }
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
            return dot > 0.999999f ? 0f : (float)(Math.Acos(dot) * 2 * 180 / Math.PI);
        }
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            return u * (2f * Vector3.Dot(u, v)) + v * (q.w * q.w - Vector3.Dot(u, u)) + Vector3.Cross(u, v) * (2f * q.w);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f); } }
        public float grayscale { get { return 0.299f * r + 0.587f * g + 0.114f * b; } }
        /// <summary>
        /// This is a plain 2.2 power, not Unity's sRGB curve. For example, 0.5 gives about 0.218
        /// here against about 0.214 in Unity.
        /// </summary>
        public Color linear { get { return new Color(Mathf.Pow(r, 2.2f), Mathf.Pow(g, 2.2f), Mathf.Pow(b, 2.2f), a); } }
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }
        public static Color operator *(Color x, Color y) { return new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a); }
        public static Color operator +(Color x, Color y) { return new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a); }
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public override bool Equals(object o) { return o is Color c && this == c; }
        public override int GetHashCode() { return r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode(); }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
        public override string ToString() { return "RGBA(" + r.ToString("0.000") + ", " + g.ToString("0.000") + ", " + b.ToString("0.000") + ", " + a.ToString("0.000") + ")"; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c)
        {
            return new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents { get { return size * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
        public float SqrDistance(Vector3 p) { Vector3 a = min, b = max; float dx = Math.Max(0f, Math.Max(a.x - p.x, p.x - b.x)), dy = Math.Max(0f, Math.Max(a.y - p.y, p.y - b.y)), dz = Math.Max(0f, Math.Max(a.z - p.z, p.z - b.z)); return dx * dx + dy * dy + dz * dz; }
    }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderMode { Stretch, Mesh, None }
    public enum CubemapFace { Unknown = -1 }
    public static class GL { public const int QUADS = 7; public static bool sRGBWrite { get; set; } public static void Begin(int mode) { } public static void End() { } public static void Color(UnityEngine.Color c) { } public static void Vertex3(float x, float y, float z) { } public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { } public static void PushMatrix() { } public static void PopMatrix() { } public static void LoadOrtho() { } }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct LayerMask
    {
        static readonly List<string> Names = new List<string> { "Default" };
        /// <summary>
        /// An unknown name is added and gets the next index, with Default at 0, so every name
        /// becomes a layer. Unity returns -1 for a name that has no layer.
        /// </summary>
        public static int NameToLayer(string name) { if (!Names.Contains(name)) { Names.Add(name); } return Names.IndexOf(name); }
        public static int GetMask(params string[] names) { int m = 0; foreach (string n in names) { m |= 1 << NameToLayer(n); } return m; }
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        /// <summary>
        /// World position is stored on each transform and does not follow the parent. Moving a
        /// parent, reparenting, or SetParent with either worldPositionStays value leaves a child
        /// where it was, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Transform parent
        {
            get { return _parent; }
            set { if (_parent != null) { _parent.children.Remove(this); } _parent = value; if (value != null) { value.children.Add(this); } }
        }
        public void SetParent(Transform p, bool worldPositionStays) { parent = p; }
        public int childCount { get { return children.Count; } }
        public bool hasChanged { get; set; }
        /// <summary>
        /// The parents' scales are ignored here. Unity multiplies them in.
        /// </summary>
        public Vector3 lossyScale { get { return localScale; } }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parent) { if (t == p) { return true; } } return false; }
        public System.Collections.IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Rigidbody : Component { public Vector3 angularVelocity { get; set; } public Quaternion rotation { get; set; } = Quaternion.identity; }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public override Bounds bounds { get { Vector3 scale = transform.lossyScale; return new Bounds(transform.position + center, new Vector3(size.x * scale.x, size.y * scale.y, size.z * scale.z)); } }
    }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; public Vector3 center { get; set; } }

    public class Collider : Component
    {
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.one); } }
        /// <summary>
        /// Always returns the collider's transform position. Unity returns the nearest point on the
        /// collider, or the point itself when it lies inside.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) { return transform.position; }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>The nearest live collider on the mask that the ray enters within maxDistance: spheres as spheres, others as their bounds.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = new RaycastHit { distance = float.PositiveInfinity };
            Vector3 d = direction.normalized;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore) || ((1 << c.gameObject.layer) & layerMask) == 0) { continue; }
                float t = Enter(c, origin, d);
                if (t >= 0f && t <= maxDistance && t < hit.distance) { hit.distance = t; hit.point = origin + d * t; hit.collider = c; }
            }
            return hit.collider != null;
        }
        /// <summary>
        /// A ray that starts inside a sphere or a box gets 0 from both branches, so Raycast reports
        /// that collider at distance 0. Unity's Raycast skips colliders that the ray starts inside.
        /// </summary>
        static float Enter(Collider c, Vector3 o, Vector3 d)
        {
            if (c is SphereCollider s)
            {
                Vector3 scale = s.transform.lossyScale;
                float r = s.radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
                Vector3 m = o - (s.transform.position + s.center);
                float b = Vector3.Dot(m, d), k = m.sqrMagnitude - r * r, disc = b * b - k;
                return (k > 0f && b > 0f) || disc < 0f ? -1f : Math.Max(0f, -b - (float)Math.Sqrt(disc));
            }
            Bounds box = c.bounds;
            float near = 0f, far = float.MaxValue;
            float[] from = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z }, lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f) { if (from[i] < lo[i] || from[i] > hi[i]) { return -1f; } continue; }
                float t1 = (lo[i] - from[i]) / dir[i], t2 = (hi[i] - from[i]) / dir[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) { return -1f; }
            }
            return near;
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q) { return OverlapSphereNonAlloc(position, radius, results, layerMask); }
        /// <summary>
        /// layerMask and isTrigger are ignored, and only the distance to each collider's transform
        /// position is compared, not the collider's shape. Unity tests the shape against the sphere
        /// and honours the mask.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int n = 0;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (n < results.Length && c.enabled && Vector3.Distance(c.transform.position, position) <= radius) { results[n++] = c; }
            }
            return n;
        }
    }

    public class Shader : Object
    {
        static readonly List<string> Properties = new List<string>();
        /// <summary>
        /// Never returns null here. Unity returns null for a shader name it can't find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
        public bool isSupported { get { return true; } }
        public static int PropertyToID(string name) { if (!Properties.Contains(name)) { Properties.Add(name); } return Properties.IndexOf(name); }
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public void SetPixels32(Color32[] colors) { _pixels = colors.Select(c => (Color)c).ToArray(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Texture2DArray : Texture
    {
        public int depth { get; }
        public UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; } = UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
        public int mipmapCount { get; set; } = 1;
        public int anisoLevel { get; set; }
        public float mipMapBias { get; set; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public bool Create() { return true; }
        public int anisoLevel { get; set; }
        public float mipMapBias { get; set; }
        public void GenerateMips() { }
        public RenderTexture(RenderTextureDescriptor d) : this(d.width, d.height, d.depthBufferBits) { }
        public void Release() { }
        public bool IsCreated() { return true; }
    }

    public static class Graphics
    {
        public static readonly List<string> Calls = new List<string>();
        public static void Blit(Texture source, RenderTexture dest) { Calls.Add("Blit " + (source == null ? "" : source.name)); }
        public static void SetRenderTarget(RenderTexture rt, int mip, CubemapFace face, int depthSlice) { RenderTexture.active = rt; }
        public static void Blit(Texture source, RenderTexture dest, int sourceDepthSlice, int destDepthSlice) { Blit(source, dest); }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, volumeDepth, msaaSamples;
        public bool useMipMap, autoGenerateMips;
        public UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat;
        public UnityEngine.Rendering.TextureDimension dimension;
        public RenderTextureDescriptor(int width, int height) : this() { this.width = width; this.height = height; volumeDepth = 1; }
        public RenderTextureDescriptor(int width, int height, UnityEngine.Experimental.Rendering.GraphicsFormat format, int depth) : this(width, height) { graphicsFormat = format; depthBufferBits = depth; }
    }

    public static class RenderSettings { public static Color fogColor = Color.white; public static float fogDensity; }
    public static class QualitySettings { public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear; }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader == null ? "" : shader.name; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source._values) { _values[kv.Key] = kv.Value; } }
        /// <summary>
        /// True only once a value has been set on this material. Unity reports whether the shader
        /// declares the property. Values set by name and by ID are stored under different keys, so
        /// a value set with SetFloat(string) can't be read with GetFloat(int).
        /// </summary>
        public bool HasProperty(string n) { return _values.ContainsKey(n); }
        public bool HasProperty(int id) { return _values.ContainsKey("#" + id); }
        T Get<T>(string n) { return _values.TryGetValue(n, out object v) && v is T t ? t : default(T); }
        public void SetColor(int id, Color c) { _values["#" + id] = c; }
        public Color GetColor(int id) { return Get<Color>("#" + id); }
        public void SetFloat(string n, float v) { _values[n] = v; }
        public void SetFloat(int id, float v) { _values["#" + id] = v; }
        public float GetFloat(string n) { return Get<float>(n); }
        public float GetFloat(int id) { return Get<float>("#" + id); }
        public void SetInt(int id, int v) { _values["#" + id] = v; }
        public void SetTexture(int id, Texture t) { _values["#" + id] = t; }
        public Texture GetTexture(int id) { return Get<Texture>("#" + id); }
        /// <summary>
        /// No tag is ever stored, so this always returns defaultValue. Unity reads the tag from the
        /// shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") { return _values.TryGetValue("tag:" + tag, out object v) ? (string)v : defaultValue; }
        public bool SetPass(int pass) { return true; }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        public void Clear() { _values.Clear(); }
        public bool HasProperty(int id) { return _values.ContainsKey(id); }
        public bool isEmpty { get { return _values.Count == 0; } }
        public void SetFloat(int id, float v) { _values[id] = v; }
        public float GetFloat(int id) { return _values.TryGetValue(id, out object v) ? (float)v : 0f; }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get { return sharedMaterials.FirstOrDefault(); } set { sharedMaterials = new[] { value }; } }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public void GetSharedMaterials(List<Material> into) { into.Clear(); into.AddRange(sharedMaterials); }
        public void GetPropertyBlock(MaterialPropertyBlock block) { block.Clear(); CopyInto(_block, block); }
        public void SetPropertyBlock(MaterialPropertyBlock block) { _block = new MaterialPropertyBlock(); if (block != null) { CopyInto(block, _block); } }
        static void CopyInto(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            FieldInfo f = typeof(MaterialPropertyBlock).GetField("_values", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var kv in (Dictionary<int, object>)f.GetValue(from)) { ((Dictionary<int, object>)f.GetValue(to))[kv.Key] = kv.Value; }
        }
    }

    public class MeshRenderer : Renderer { public bool receiveShadows { get; set; } = true; }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class ParticleSystemRenderer : Renderer { public float lengthScale { get; set; } = 2f; public float velocityScale { get; set; } public float maxParticleSize { get; set; } = 0.5f; public ParticleSystemRenderMode renderMode { get; set; } }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public int vertexCount { get { return vertices.Length; } }
        /// <summary>
        /// Gives each vertex's x and z as its UV and ignores channel. Unity returns the mesh's
        /// stored UVs for that channel.
        /// </summary>
        public void GetUVs(int channel, List<Vector2> into) { into.Clear(); into.AddRange(vertices.Select(v => new Vector2(v.x, v.z))); }
        public void GetColors(List<Color32> into) { into.Clear(); into.AddRange(colors32); }
        public void SetColors(List<Color32> from) { colors32 = from.ToArray(); }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture, rect = rect, name = texture == null ? "" : texture.name }; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot); }
    }

    public class Cloth : Behaviour { }
    public class Animator : Behaviour { public AnimatorCullingMode cullingMode { get; set; } }
    public class Canvas : Behaviour { }
    public class Light : Behaviour { }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }
        public void Play() { isPlaying = true; }
        public void Play(bool withChildren) { Play(); }
        public void Clear(bool withChildren) { Clear(); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { Clear(); } }
        public void Clear() { particleCount = 0; }
        public void Emit(EmitParams p, int count) { particleCount += count; }
        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        internal float rate; internal float radius; internal bool emitting = true;
        /// <summary>
        /// These properties live in the struct that main returns anew on each access, so a value
        /// set through it is lost. In Unity, the module writes through to the particle system.
        /// Here, only EmissionModule's enabled and rateOverTime and ShapeModule's radius write
        /// through.
        /// </summary>
        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public int maxParticles { get; set; }
            public bool playOnAwake { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSize { get; set; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get { return _s.emitting; } set { _s.emitting = value; } }
            public MinMaxCurve rateOverTime { get { return new MinMaxCurve(_s.rate); } set { _s.rate = value.constant; } }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public float radius { get { return _s.radius; } set { _s.radius = value; } }
            public float length { get; set; }
            public float radiusThickness { get; set; }
            public Vector3 position { get; set; }
        }
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float c) { constant = c; }
            /// <summary>
            /// Keeps only the midpoint: (2, 6) gives constant 4. Unity keeps both bounds.
            /// </summary>
            public MinMaxCurve(float min, float max) { constant = (min + max) / 2f; }
            public static implicit operator MinMaxCurve(float c) { return new MinMaxCurve(c); }
        }
        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color c) { return new MinMaxGradient { color = c }; }
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
        }
    }

    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float maxDistance { get; set; } = 500f;
        public bool isPlaying { get; private set; }
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public readonly List<AudioClip> Played = new List<AudioClip>();
        /// <summary>
        /// isPlaying stays true until Stop is called, even past the clip's length. Unity's source
        /// stops by itself at the end of a clip that doesn't loop.
        /// </summary>
        public void Play() { isPlaying = clip != null; if (clip != null) { Played.Add(clip); } }
        public void Stop() { isPlaying = false; }
    }

    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2DArray }
    public enum CullMode { Off }
    public enum CompareFunction { Never, Equal, NotEqual, Always }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm = 8, R8G8B8A8_SRGB = 29 }
    public static class GraphicsFormatUtility { public static bool IsSRGBFormat(GraphicsFormat f) { return f == GraphicsFormat.R8G8B8A8_SRGB; } }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }
    public class Image : Graphic { }
    public class RawImage : Graphic { public Material material { get; set; } public Material defaultMaterial { get; } = new Material(Shader.Find("UI/Default")); }
    public class Text : Graphic { }
}

namespace TMPro
{
    public enum TextWrappingModes { Normal, NoWrap }
    public enum TextOverflowModes { Ellipsis }
    public enum TextAlignmentOptions { Left = 513, Center = 514, Top = 258 }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 18f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
}
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Runs only the constructor. Unity also runs the new instance's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }
}
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        /// <summary>The groups by their path from the master group.</summary>
        readonly Dictionary<string, AudioMixerGroup> Groups = new[] { "Master", "Master/Effects", "Master/Effects/SFX" }.ToDictionary(p => p, p => new AudioMixerGroup { name = p.Substring(p.LastIndexOf('/') + 1) });
        public AudioMixerGroup[] FindMatchingGroups(string path) { return Groups.Where(g => ("/" + g.Key).Contains("/" + path)).Select(g => g.Value).ToArray(); }
    }
}

namespace MagicaCloth2
{
    // Stand-in for the MagicaCloth2 cloth component that the game's armour uses.
    public class MagicaCloth : UnityEngine.Behaviour { }
}
