// Stand-in for the Unity engine (not Unity): objects in a parent/child hierarchy, components,
// a frame step that runs Update/LateUpdate/OnGUI and coroutines, a simple 2D RectTransform layout,
// Input set by the caller, and IMGUI drawing that keeps the drawn text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public override string ToString() => ToString("F1");
        public string ToString(string f) => "(" + x.ToString(f) + ", " + y.ToString(f) + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public override string ToString() => "(" + x.ToString("F1") + ", " + y.ToString("F1") + ", " + z.ToString("F1") + ")";
    }

    /// <summary>
    /// Here identity is new Quaternion(), with all four components zero, unlike Unity, whose
    /// identity has w = 1.
    /// </summary>
    public struct Quaternion { public static Quaternion identity => new Quaternion(); }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= xMin && p.x <= xMax && p.y >= yMin && p.y <= yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public override string ToString() => ToString("F3");
        public string ToString(string f) => "RGBA(" + r.ToString(f) + ", " + g.ToString(f) + ", " + b.ToString(f) + ", " + a.ToString(f) + ")";
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Abs(float v) => Math.Abs(v);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Round(float v) => (float)Math.Round(v);
        public static float Exp(float v) => (float)Math.Exp(v);
    }

    public enum KeyCode { None = 0, F9 = 290 }
    public enum FontStyle { Normal, Bold }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextureFormat { RGBA32 = 4 }

    /// <summary>Game time, advanced only by <see cref="EngineLoop.Step"/>.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// This stub raises realtimeSinceStartup only by each step's dt, unlike Unity, where it
        /// follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>Input state; the caller sets it, and one-frame values clear after each step.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static Vector2 mouseScrollDelta { get; set; }
        public static Vector3 mousePosition { get; set; }
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        /// <summary>Stand-in only: the key counts as pressed during the next frame step.</summary>
        public static void PressKey(KeyCode key) { s_down.Add(key); }
        internal static void EndFrame() { s_down.Clear(); mouseScrollDelta = Vector2.zero; }
    }

    /// <summary>
    /// These are fixed 1920 by 1080 fields that can be set, unlike Unity, where width and height
    /// are read-only and report the actual screen.
    /// </summary>
    public static class Screen { public static int width = 1920; public static int height = 1080; }

    /// <summary>Stand-in only: the player loop that the engine would run.</summary>
    public static class EngineLoop
    {
        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            // This stub never calls Start, unlike Unity, which calls it once before a script's
            // first Update.
            foreach (var b in Object.Live<MonoBehaviour>()) if (b.isActiveAndEnabled) b.Call("Update");
            // Coroutines resume here even on deactivated objects, unlike Unity, where deactivating
            // the GameObject stops them; a routine started during Update that yields null also
            // resumes in this same step, because its wait time equals Time.time, while Unity
            // resumes it on the next frame.
            foreach (var b in Object.Live<MonoBehaviour>()) b.ResumeCoroutines();
            foreach (var b in Object.Live<MonoBehaviour>()) if (b.isActiveAndEnabled) b.Call("LateUpdate");
            Canvas.RaiseWillRender();
            GUI.Drawn.Clear();
            foreach (var b in Object.Live<MonoBehaviour>()) if (b.isActiveAndEnabled) b.Call("OnGUI");
            Input.EndFrame();
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0; t < seconds; t += dt) Step(dt);
        }
    }

    public class Object
    {
        private static int s_nextId;
        private static readonly List<Object> s_all = new List<Object>();
        private readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        private string m_name = "";

        protected Object() { s_all.Add(this); }

        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_id;

        internal static List<T> Live<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in s_all.ToArray()) if (o is T t && !o.m_destroyed) list.Add(t);
            return list;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.m_destroyed, bn = ReferenceEquals(b, null) || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is Object u && this == u);
        public override int GetHashCode() => m_id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// The empty body does nothing, unlike Unity, which keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction happens at once here, unlike Unity, which delays it until after the current
        /// Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c.gameObject.m_components.Remove(c); c.MarkDestroyed(); }
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (m_destroyed) return;
            if (this is MonoBehaviour mb) mb.Call("OnDestroy");
            m_destroyed = true;
            s_all.Remove(this);
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (var o in Live<Object>())
                if (type.IsInstanceOfType(o) && (!(o is Component c) || c.gameObject.activeInHierarchy)) list.Add(o);
            return list.ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);

        /// <summary>Clones a GameObject tree; references inside the tree point at the clones.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>();
            GameObject clone = CloneTree(src, null, map);
            foreach (var kv in map) if (kv.Key is Component sc) CopyFields(sc, (Component)kv.Value, map);
            foreach (var kv in map) if (kv.Value is MonoBehaviour mb) mb.Call("Awake");
            clone.name = src.name + "(Clone)";
            return original is GameObject ? (T)(object)clone : (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go; map[src.transform] = go.transform;
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (var c in src.m_components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.Attach(go);
                map[c] = nc;
            }
            foreach (var child in src.transform.m_children) CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        /// <summary>
        /// Every instance field is copied, private and unserialized ones too, unlike Unity's
        /// Instantiate, which copies only serialized data.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(Transform) && f.Name == "m_children") continue;
                    if (t == typeof(Transform) && f.Name == "m_parent") continue;
                    object v = f.GetValue(from);
                    if (v is UnityEventBase) v = Activator.CreateInstance(v.GetType());
                    else if (v != null && map.TryGetValue(v, out object mapped)) v = mapped;
                    f.SetValue(to, v);
                }
        }
    }

    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }
    public class Sprite : Object { }
    public class Material : Object { }
    public class Camera : Behaviour { }
    public sealed class Coroutine { internal IEnumerator routine; internal float waitUntil; }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        /// <summary>
        /// SetPixel and Apply do nothing, and the constructor ignores its arguments, unlike Unity,
        /// which stores the pixels and uploads them.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            (rect ? new RectTransform() : new Transform()).Attach(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, while Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { m_activeSelf = value; }

        public Component AddComponent(Type type)
        {
            if (typeof(RectTransform) == type) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            // Only Awake runs here, while Unity also calls OnEnable on a newly added enabled
            // behaviour.
            if (c is MonoBehaviour mb) mb.Call("Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component
        {
            if (typeof(T) == typeof(RectTransform) && !(transform is RectTransform)) return (T)(Component)transform.ToRect();
            return (T)AddComponent(typeof(T));
        }

        public Component GetComponent(Type type) { foreach (var c in m_components) if (type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in m_components) if (c.GetType().Name == type) return c; return null; }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in m_components) if (c is T t) l.Add(t); return l.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { var a = GetComponentsInChildren<T>(includeInactive); return a.Length > 0 ? a[0] : default(T); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(this, l, includeInactive);
            return l.ToArray();
        }
        private static void Collect<T>(GameObject go, List<T> l, bool inactive)
        {
            if (!inactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_components) if (c is T t) l.Add(t);
            foreach (var ch in go.transform.m_children.ToArray()) Collect(ch.gameObject, l, inactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default(T);
        }

        internal void DestroyTree()
        {
            foreach (var ch in transform.m_children.ToArray()) ch.gameObject.DestroyTree();
            transform.SetParent(null);
            foreach (var c in m_components.ToArray()) c.MarkDestroyed();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        private GameObject m_gameObject;
        internal void Attach(GameObject go) { m_gameObject = go; go.m_components.Add(this); }
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private readonly List<Coroutine> m_routines = new List<Coroutine>();

        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine };
            m_routines.Add(c);
            Advance(c);
            return c;
        }

        internal void ResumeCoroutines()
        {
            foreach (var c in m_routines.ToArray())
                if (Time.time >= c.waitUntil) Advance(c);
        }

        private void Advance(Coroutine c)
        {
            if (!c.routine.MoveNext()) { m_routines.Remove(c); return; }
            c.waitUntil = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Transform m_parent;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation;

        public Transform parent { get => m_parent; set => SetParent(value); }
        public Transform root { get { var t = this; while (t.parent != null) t = t.parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored here, unlike Unity, where true keeps the world position by
        /// adjusting the local values.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
        }
        public void SetAsLastSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }
        /// <summary>
        /// Only a direct child's exact name matches here, unlike Unity, whose Find also accepts a
        /// slash-separated path to deeper children.
        /// </summary>
        public Transform Find(string n) { foreach (var c in m_children) if (c.name == n) return c; return null; }

        internal virtual Vector3 LocalPivotPosition => localPosition;
        internal Vector3 LossyScale
        {
            get { var s = parent != null ? parent.LossyScale : Vector3.one; return new Vector3(s.x * localScale.x, s.y * localScale.y, 1); }
        }
        public Vector3 position
        {
            get { if (parent == null) return LocalPivotPosition; return parent.TransformPoint(LocalPivotPosition); }
        }
        public Vector3 TransformPoint(Vector3 p)
        {
            var o = position; var s = LossyScale;
            return new Vector3(o.x + p.x * s.x, o.y + p.y * s.y, o.z + p.z);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var o = position; var s = LossyScale;
            return new Vector3((p.x - o.x) / s.x, (p.y - o.y) / s.y, p.z - o.z);
        }

        internal RectTransform ToRect()
        {
            var go = gameObject;
            var rt = new RectTransform();
            go.m_components.Remove(this);
            go.m_components.Insert(0, rt);
            typeof(Component).GetField("m_gameObject", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(rt, go);
            rt.m_parent = m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = rt;
            foreach (var c in m_children) { rt.m_children.Add(c); c.m_parent = rt; }
            MarkDestroyed();
            return rt;
        }
    }

    /// <summary>2D layout: size from the parent's rect, anchors and sizeDelta; no rotation.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        internal override Vector3 LocalPivotPosition
        {
            get
            {
                if (!(parent is RectTransform)) return new Vector3(anchoredPosition.x, anchoredPosition.y, 0);
                var pr = ParentRect;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
                float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector3(pr.x + pr.width * ax + anchoredPosition.x, pr.y + pr.height * ay + anchoredPosition.y, 0);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set { var d = value - offsetMin; sizeDelta = sizeDelta - d; anchoredPosition = anchoredPosition + new Vector2(d.x * (1 - pivot.x), d.y * (1 - pivot.y)); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y));
            set { var d = value - offsetMax; sizeDelta = sizeDelta + d; anchoredPosition = anchoredPosition + new Vector2(d.x * pivot.x, d.y * pivot.y); }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 screenPoint, Camera cam)
        {
            Vector2 lp;
            return ScreenPointToLocalPointInRectangle(rt, screenPoint, cam, out lp) && rt.rect.Contains(lp);
        }
        /// <summary>
        /// The cam argument is ignored and the result is always true, unlike Unity, which uses the
        /// camera for non-overlay canvases and returns false when the point's ray misses the
        /// rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rt, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rt.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        internal static void RaiseWillRender() { willRenderCanvases?.Invoke(); }
    }

    // ---------------- IMGUI ----------------
    public class GUIStyleState { public Color textColor; public Texture2D background; }
    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Only font size, font style and the normal text color are copied, not the normal
        /// background, unlike Unity, which copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; normal.textColor = other.normal.textColor; }
    }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }
    public class GUIContent { public static GUIContent none = new GUIContent(); }

    public static class GUI
    {
        /// <summary>Stand-in only: every text drawn in the current frame's OnGUI pass.</summary>
        public static readonly List<string> Drawn = new List<string>();
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;
        /// <summary>
        /// Box, BeginGroup and EndGroup draw nothing in this stub, unlike Unity.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, string text, GUIStyle style) { if (text != null) Drawn.Add(text); }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { m_calls.Add(call); }
        public void RemoveAllListeners() { m_calls.Clear(); }
        public void Invoke() { foreach (var c in m_calls.ToArray()) c(); }
    }
}
