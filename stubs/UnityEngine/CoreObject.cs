// Stand-in for the Unity engine: objects, game objects, components, behaviours and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal int m_id = ++s_lastId;
        static int s_lastId;
        string m_name = "";
        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_id;

        static bool Alive(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        /// <summary>
        /// Equals here is plain reference equality, so a destroyed object never equals null through
        /// it; in Unity, Equals compares the way == does and treats a destroyed object as equal to
        /// null.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => m_id;
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        // Called once when the object is finally destroyed; engine-side types release their data here.
        internal virtual void Destroyed() { }

        public static void Destroy(Object o) => Engine.QueueDestroy(o);
        /// <summary>
        /// Does nothing in this stub; in Unity the object is kept when another scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static GameObject Instantiate(GameObject original, Transform parent) => Engine.Clone(original, parent);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject c = Engine.Clone(original, null);
            c.transform.position = position; c.transform.rotation = rotation;
            return c;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var r = new List<T>();
            foreach (GameObject g in Engine.s_objects.ToArray())
            {
                if (!g || !g.activeInHierarchy) continue;
                if (g is T gt) r.Add(gt);
                foreach (Component c in g.m_components) if (c is T ct && c) r.Add(ct);
            }
            return r.ToArray();
        }
    }

    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_active = true;
        [NonSerialized] Transform m_transform;
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Engine.s_objects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }
        // The bare object Instantiate fills in.
        internal GameObject(Transform t) { m_transform = t; t.m_gameObject = this; m_components.Add(t); Engine.s_objects.Add(this); }

        public Transform transform => m_transform;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => !m_destroyed && m_active && (m_transform.m_parent is null || m_transform.m_parent.m_gameObject.activeInHierarchy);
        /// <summary>
        /// A plain string compare, so an undefined tag just gives false here, while Unity reports
        /// an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Engine.Wake(c);
            return c;
        }

        internal IEnumerable<Component> Live => m_components.Where(c => c);
        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var r = new List<T>(); Collect(transform, includeInactive, r); return r.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> r) { r.Clear(); Collect(transform, includeInactive, r); }
        static void Collect<T>(Transform t, bool inactive, List<T> r)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            r.AddRange(t.gameObject.Live.OfType<T>());
            foreach (Transform c in t.m_children.ToArray()) if (c) Collect(c, inactive, r);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.m_parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> r) => m_gameObject.GetComponentsInChildren(includeInactive, r);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;
        [NonSerialized] internal bool m_awake, m_started;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awake && gameObject.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal List<Coroutine> m_coroutines = new List<Coroutine>();
        /// <summary>
        /// Starts the routine even when the game object is inactive, while Unity logs an error and
        /// does not start a coroutine on an inactive game object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine();
            c.m_stack.Push(routine);
            m_coroutines.Add(c);
            c.Step();
            return c;
        }
        internal void StopAllCoroutines() { foreach (Coroutine c in m_coroutines) c.m_done = true; }
    }

    public sealed partial class Coroutine
    {
        internal Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        int m_frame = -1;
        internal bool SteppedThisFrame => m_frame == Engine.FrameCount;

        // Runs the routine to its next yield: null waits a frame, a nested routine runs to its end first.
        internal void Step()
        {
            m_frame = Engine.FrameCount;
            while (!m_done && m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; break; }
                if (!more) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                return;
            }
            m_done = true;
        }
    }
}
