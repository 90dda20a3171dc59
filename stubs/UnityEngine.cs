// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform and
// MonoBehaviour, the frame loop (Engine.Frame, which the host calls once a frame), time, keyboard
// input, scene loading and the console log. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        // A destroyed object equals null and is false as a bool, as in the engine.
        private static bool Alive(Object o) => (object)o != null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Copies a hierarchy with its components' field values; references that lead inside
        /// the copied hierarchy point at the copies, and serializable data such as ItemData is copied.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent = null, bool instantiateInWorldSpace = false)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c && c is not Transform) CopyFields(c, c.GetType(), map);
            copy.transform.SetParent(parent);
            if (instantiateInWorldSpace) copy.transform.position = original.transform.position;
            copy.Awaken();
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, m_active = source.m_active };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.m_components.Skip(1))
            {
                // MemberwiseClone copies every field, private and non-serialized ones too, while
                // Unity's Instantiate copies only serialized fields and leaves the others at the
                // values the class gives a new instance.
                var clone = (Component)c.MemberwiseClone();
                clone.m_gameObject = go;
                if (clone is MonoBehaviour mb) mb.m_awoken = false;
                go.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in source.transform.m_children.ToArray())
                CopyTree(child.gameObject, map).transform.SetParent(go.transform);
            return go;
        }

        private static void CopyFields(object target, Type type, Dictionary<Object, Object> map)
        {
            for (; type != typeof(Component) && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(target, CopyValue(f.GetValue(target), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case Array a:
                    var array = (Array)a.Clone();
                    for (var i = 0; i < a.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var e in list) newList.Add(CopyValue(e, map));
                    return newList;
            }
            var type = value.GetType();
            // Only the game's own serializable data is copied; other values are shared.
            if (type.Assembly != typeof(Object).Assembly || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            var data = type.IsValueType ? value : MemberwiseCloneMethod.Invoke(value, null);
            CopyFields(data, type, map);
            return data;
        }

        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Destruction happens at once here, while Unity's Destroy waits until the end of the
        /// current frame, so there the object still counts as alive for the rest of that frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is Component c)
            {
                c.gameObject.m_components.Remove(c);
                Engine.Dispose(c);
                return;
            }
            if (obj is not GameObject go)
            {
                obj.m_destroyed = true;
                return;
            }
            foreach (var child in go.transform.m_children.ToArray()) DestroyImmediate(child.gameObject);
            go.transform.SetParent(null);
            foreach (var component in go.m_components.ToArray()) Engine.Dispose(component);
            go.m_destroyed = true;
            Engine.s_objects.Remove(go);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.Root().gameObject.m_keep = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal bool m_keep;
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(new Transform());
            Engine.s_objects.Add(this);
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            Awaken();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Awaken();
            return c;
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(m_components.OfType<T>());
            foreach (var child in transform.m_children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Inactive objects are searched too in this stub, while Unity's GetComponentInParent skips
        /// components on inactive objects unless asked to include them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Awake runs once for each MonoBehaviour when its object is active in the hierarchy.
        internal void Awaken()
        {
            if (!activeInHierarchy) return;
            foreach (var mb in m_components.OfType<MonoBehaviour>().ToArray())
            {
                if (mb.m_awoken || mb.m_destroyed) continue;
                mb.m_awoken = true;
                Engine.s_live.Add(mb);
                Engine.Call(mb, "Awake");
            }
            foreach (var child in transform.m_children.ToArray()) child.gameObject.Awaken();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
        internal bool m_awoken;
        public bool enabled = true;
    }

    /// <summary>Position and scale in a parent hierarchy; rotation is not modelled.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value); }

        /// <summary>
        /// The local position and scale are kept, so the world position changes with the new
        /// parent, while Unity's SetParent with one argument keeps the world position instead.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
        }

        internal Transform Root() => m_parent == null ? this : m_parent.Root();

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + Vector3.Scale(localScale, point);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = (m_parent == null ? point : m_parent.InverseTransformPoint(point)) - localPosition;
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        /// <summary>
        /// Only direct children are matched, by their whole name, while Unity's Transform.Find also
        /// takes a path such as a/b.
        /// </summary>
        public Transform Find(string childName) => m_children.Find(c => c.name == childName);

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.m_parent)
                if (t == ancestor) return true;
            return false;
        }
    }

    /// <summary>The host's side of the engine: one call of Frame runs one frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Advances time, holds the given keys down for this frame and calls Update on every
        /// live, active MonoBehaviour.</summary>
        public static void Frame(float deltaTime = 0.02f, params KeyCode[] keysDown)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Input.s_down = new HashSet<KeyCode>(keysDown);
            foreach (var mb in s_live.ToArray())
                if (mb && mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "Update");
            Input.s_down.Clear();
        }

        internal static void Dispose(Component c)
        {
            if (c is MonoBehaviour mb && s_live.Remove(mb)) Call(mb, "OnDestroy");
            c.m_destroyed = true;
        }

        // Runs a message such as Awake or Update, public or private, declared on the type or a base.
        internal static void Call(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (var t = mb.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = method;
            }
            try { method?.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        internal static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.WriteLine("Error: " + message);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>No scene is stored here: loading one destroys every root object that
        /// DontDestroyOnLoad did not keep, and leaves an empty scene.</summary>
        public static void LoadScene(string sceneName)
        {
            // Objects are destroyed at once, while Unity finishes a non-additive LoadScene on the
            // next frame.
            foreach (var go in Engine.s_objects.ToArray())
                if (go && go.transform.parent == null && !go.m_keep) Object.Destroy(go);
        }
    }
}
