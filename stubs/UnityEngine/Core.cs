// Stand-in for the Unity engine's object model: objects, game objects, components, transforms,
// the frame loop (EngineLoop, for the host) and the small services the mod calls. Not the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();
        internal bool m_destroyed;
        private string m_name = "";

        public Object() { s_live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        /// <summary>
        /// Destruction happens at once in this stub, while Unity defers Destroy to the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        /// <summary>
        /// Does nothing in this stub, which has no scene loads; in Unity it keeps the object alive
        /// when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        private static bool Alive(Object o) => !(o is null) && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) =>
            Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
        }

        public int layer { get; set; }
        public Transform transform => m_transform;
        public GameObject gameObject => this;

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            bool needsRect = typeof(RectTransform).IsAssignableFrom(type) || typeof(UI.Graphic).IsAssignableFrom(type);
            if (needsRect && !(m_transform is RectTransform))
            {
                var rt = new RectTransform();
                m_components[m_components.IndexOf(m_transform)] = rt;
                rt.m_gameObject = this;
                rt.TakeOver(m_transform);
                m_transform.OnDestroyed();
                m_transform = rt;
            }
            if (typeof(Transform).IsAssignableFrom(type)) return m_transform;

            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Only Awake is called on the new behaviour here; Unity also calls OnEnable right
            // after Awake.
            if (c is MonoBehaviour mb) mb.Invoke("Awake");
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_transform.GetComponentsInChildren<T>(includeInactive);

        internal IEnumerable<Component> Components => m_components.Where(c => !c.m_destroyed);
        internal void Remove(Component c) => m_components.Remove(c);

        internal override void OnDestroyed()
        {
            // No OnDestroy method is called on the destroyed behaviours in this stub, unlike
            // Unity, which calls it.
            foreach (var t in m_transform.Children.ToList()) Destroy(t.gameObject);
            m_transform.parent?.Children.Remove(m_transform);
            foreach (var c in m_components.ToList()) c.OnDestroyed();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        internal override void OnDestroyed()
        {
            m_gameObject?.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        internal void Invoke(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => m_parent;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }

        /// <summary>
        /// Only world position and rotation are kept when worldPositionStays is true; Unity also
        /// adjusts the local scale so the world scale stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.Children.Remove(this);
            m_parent = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }

        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            m_parent = old.m_parent;
            if (m_parent != null) m_parent.Children[m_parent.Children.IndexOf(old)] = this;
            foreach (var c in old.Children) { c.m_parent = this; Children.Add(c); }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// offsetMin and offsetMax are stored on their own in this stub, while in Unity they are
        /// derived from the anchors, sizeDelta and anchoredPosition.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    /// <summary>The host's frame loop: the one call that drives every live behaviour.</summary>
    public static class EngineLoop
    {
        /// <summary>Advances Time by dt, then calls Start once, FixedUpdate and Update on each live behaviour.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Input.BeginFrame();
            foreach (var mb in Live()) { if (mb.m_started || !Alive(mb)) continue; mb.m_started = true; mb.Invoke("Start"); }
            // FixedUpdate runs exactly once per Step here, while Unity runs it on its own fixed
            // timestep, zero or several times in a frame.
            foreach (var mb in Live()) if (Alive(mb)) mb.Invoke("FixedUpdate");
            foreach (var mb in Live()) if (Alive(mb)) mb.Invoke("Update");
        }

        private static List<MonoBehaviour> Live() => Object.s_live.OfType<MonoBehaviour>().Where(Alive).ToList();
        private static bool Alive(MonoBehaviour mb) => !mb.m_destroyed && mb.enabled && mb.gameObject;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values in this stub, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public static class Application
    {
        /// <summary>Every URL the game was asked to open, for the host to read.</summary>
        public static readonly List<string> OpenedURLs = new List<string>();

        /// <summary>
        /// Records and prints the URL instead of opening it as Unity does.
        /// </summary>
        public static void OpenURL(string url)
        {
            OpenedURLs.Add(url);
            Console.WriteLine("[Application] open URL: " + url);
        }
    }

    /// <summary>Integer preferences kept in a file beside the program, so a saved value is read in the next run.</summary>
    public static class PlayerPrefs
    {
        private static readonly string s_path = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        private static Dictionary<string, int> s_values;

        private static Dictionary<string, int> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, int>();
                if (File.Exists(s_path))
                    foreach (var line in File.ReadAllLines(s_path))
                    {
                        int eq = line.LastIndexOf('=');
                        if (eq > 0 && int.TryParse(line.Substring(eq + 1), out int v)) s_values[line.Substring(0, eq)] = v;
                    }
                return s_values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out int v) ? v : defaultValue;
        /// <summary>
        /// Only changes the values in memory; the file is written by Save or DeleteAll alone, while
        /// Unity also writes its preferences when the application quits.
        /// </summary>
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void DeleteAll() { Values.Clear(); Save(); }
        public static void Save() => File.WriteAllLines(s_path, Values.Select(kv => kv.Key + "=" + kv.Value));
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var found = Object.s_live.OfType<T>().FirstOrDefault(o => o.name == path);
            if (found != null) return found;
            // Any path yields an object here, created on first request, where Unity offers only
            // its fixed set of built-in resources.
            var created = (T)Activator.CreateInstance(typeof(T), true);
            created.name = path;
            return created;
        }
    }

    public enum KeyCode { None = 0, Escape = 27 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>For the host: the key counts as pressed during the next EngineLoop.Step.</summary>
        public static void PressKey(KeyCode key) => s_pending.Add(key);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        internal static void BeginFrame()
        {
            s_down.Clear();
            s_down.UnionWith(s_pending);
            s_pending.Clear();
        }
    }
}
