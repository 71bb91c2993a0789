// Stand-in for Unity's core object model (not the real engine): objects with Unity's null
// semantics, game objects with components and a transform hierarchy, and a plain frame loop
// (EngineLoop) that the Host and tests drive by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = System.Threading.Interlocked.Increment(ref s_nextId);
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public int GetInstanceID() => m_instanceId;

        /// Destroys at once (Unity waits for the end of the frame): a game object takes its
        /// components and children with it.
        /// Driver of the loader (BepInEx keeps its plugins' object so): the object's behaviours
        /// outlive EngineLoop.Reset, so a plugin loaded once goes on updating in each new world.
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject go) go.m_dontDestroy = true;
        }

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override string ToString() => name;
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        private bool m_awoken, m_onEnabled;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        /// Awake once, then OnEnable, when the component first becomes active in the hierarchy.
        internal void Activate()
        {
            if (!m_awoken) { m_awoken = true; EngineLoop.Call(this, "Awake"); }
            if (!m_onEnabled && this) { m_onEnabled = true; EngineLoop.Call(this, "OnEnable"); }
        }

        internal void Deactivate()
        {
            if (!m_onEnabled) return;
            m_onEnabled = false;
            EngineLoop.Call(this, "OnDisable");
        }

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            Deactivate();
            if (m_awoken) EngineLoop.Call(this, "OnDestroy");
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
        /// Runs the routine up to its first yield now, then one step a frame after the Updates
        /// (a yielded IEnumerator runs nested).
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            if (co.Step()) EngineLoop.AddCoroutine(co);
            return co;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            if (routine != null) m_stack.Push(routine);
        }

        /// Advances to the next frame yield; false when the routine has finished.
        internal bool Step()
        {
            while (m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                if (!top.MoveNext()) { m_stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { m_stack.Push(nested); continue; }
                return true;
            }
            return false;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        internal bool m_dontDestroy;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        internal bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (activeInHierarchy != was) HierarchyActiveChanged(!was);
        }

        internal void HierarchyActiveChanged(bool active)
        {
            foreach (var c in m_components.ToArray())
                if (active) c.Activate(); else c.Deactivate();
            foreach (var child in transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf) child.gameObject.HierarchyActiveChanged(active);
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
                if (c is T t && c) return t;
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = new List<T>();
            Collect(all, includeInactive, true);
            return all.Count > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var all = new List<T>();
            Collect(all, includeInactive, false);
            return all.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(results, includeInactive, false);
        }

        // Self first, then the children depth first.
        private bool Collect<T>(List<T> into, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (var c in m_components)
                if (c is T t && c) { into.Add(t); if (firstOnly) return true; }
            foreach (var child in transform.m_children)
                if (child.gameObject.Collect(into, includeInactive, firstOnly)) return true;
            return false;
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (var child in transform.m_children.ToArray()) child.gameObject.DestroyTree();
            for (int i = m_components.Count - 1; i >= 0; i--)
                if (i < m_components.Count && !(m_components[i] is Transform)) m_components[i].DestroyComponent();
            transform.SetParent(null, true);
            transform.m_destroyed = true;
            m_destroyed = true;
        }
    }

    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;

        internal Transform() { }

        public Transform parent => m_parent;
        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        /// Kept for the visuals; the stand-in does not scale child positions by it.
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.position + m_parent.rotation * m_localPosition;
            set => m_localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (m_parent == parent) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (!m_destroyed && gameObject.activeInHierarchy != wasActive) gameObject.HierarchyActiveChanged(!wasActive);
        }
    }

    public sealed class RectTransform : Transform { }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public sealed class Sprite : Object { }

    public sealed class Camera : Component
    {
        /// The first camera made; a headless world has none.
        public static Camera main;
        private void Awake() { if (!main) main = this; }
    }

    /// Stand-in driver (not Unity API): the Host and tests advance frames with Tick.
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// Exceptions thrown by Awake/Update/OnDestroy and the like: logged and kept, as Unity
        /// logs them and goes on with the frame.
        public static readonly List<Exception> Errors = new List<Exception>();

        /// Advances the clock, then runs Update on every live, active behaviour in registration
        /// order, then one step of each running coroutine.
        public static void Tick(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            foreach (var b in s_behaviours.ToArray())
                if (b && b.gameObject.activeInHierarchy) Call(b, "Update");
            s_behaviours.RemoveAll(b => !b);
            foreach (var co in s_coroutines.ToArray())
            {
                if (!co.m_owner || !co.m_owner.gameObject.activeInHierarchy || !Run(co))
                    s_coroutines.Remove(co);
            }
        }

        /// Forgets every registered behaviour (but those kept by DontDestroyOnLoad) and coroutine
        /// and restarts the clock.
        public static void Reset()
        {
            s_behaviours.RemoveAll(b => !b || !b.gameObject.m_dontDestroy);
            s_coroutines.Clear();
            Errors.Clear();
            Time.time = Time.deltaTime = Time.realtimeSinceStartup = 0f;
            Time.frameCount = 0;
        }

        internal static void Register(MonoBehaviour b) => s_behaviours.Add(b);
        internal static void AddCoroutine(Coroutine co) => s_coroutines.Add(co);

        private static bool Run(Coroutine co)
        {
            try { return co.Step(); }
            catch (Exception e) { Report(e); return false; }
        }

        /// Calls a parameterless instance method of any visibility, declared on the type or a
        /// base, if there is one.
        internal static void Call(Component target, string method)
        {
            var type = target.GetType();
            if (!s_methods.TryGetValue((type, method), out var mi))
            {
                for (var t = type; mi == null && t != null && t != typeof(Component); t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        private static void Report(Exception e)
        {
            Errors.Add(e);
            System.Console.Out.WriteLine("[Error:Unity] " + e);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        /// Time since the loop started (follows the loop's clock, not the wall clock).
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        public static float value => (float)s_random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Application
    {
        /// A dedicated server runs without a window or graphics device; a player's game has them
        /// (set by GameWorld.Create).
        public static bool isBatchMode { get; internal set; } = true;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; internal set; } = Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11 }
}

namespace UnityEngine.UI
{
    /// Placeholder: the plugin only imports this namespace.
    public sealed class Image : Component { }
}

namespace UnityEngine.SceneManagement
{
    /// Placeholder: the plugin only imports this namespace.
    public static class SceneManager { }
}
