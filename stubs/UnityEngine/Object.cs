// Stand-in for Unity's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, Sprite.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool m_destroyed;

        /// <summary>Unity's equality: a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && this == null);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once, children and components included, unlike Unity, which delays
        /// destruction until the current frame ends.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>()
        {
            var result = new List<T>();
            foreach (var c in FrameLoop.LiveComponents())
                if (c is T t) result.Add(t);
            return result.ToArray();
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneHierarchy(original, null, map);
            foreach (var pair in map)
                if (pair.Key is Component src) CopyFields(src, (Component)pair.Value, map);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Children keep their offset from the root, turned with it.
            Quaternion toLocal = Quaternion.Inverse(original.transform.rotation);
            foreach (var srcChild in original.transform.Descendants())
            {
                var child = (Transform)map[srcChild];
                child.position = position + rotation * (toLocal * (srcChild.position - original.transform.position));
                child.rotation = rotation * (toLocal * srcChild.rotation);
            }
            copy.Activate();
            return copy;
        }

        private static GameObject CloneHierarchy(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            // Only a prefab root gets the (Clone) suffix here, while Unity appends it to the root
            // of any instantiated object.
            var go = new GameObject(src.IsPrefab && parent == null ? src.name + "(Clone)" : src.name, live: false);
            go.layer = src.layer;
            map[src] = go;
            map[src.transform] = go.transform;
            if (parent != null) go.transform.SetParent(parent);
            foreach (var c in src.m_components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                map[c] = nc;
            }
            for (int i = 0; i < src.transform.childCount; i++)
                CloneHierarchy(src.transform.GetChild(i).gameObject, go.transform, map);
            return go;
        }

        /// <summary>Copies the serialized state: public fields, as Unity does (private ones start fresh).</summary>
        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                // Private fields marked SerializeField are skipped here, though Unity copies them
                // as serialized state.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    object v = f.GetValue(src);
                    if (v is Object o && !ReferenceEquals(o, null) && map.TryGetValue(o, out var mapped)) v = mapped;
                    f.SetValue(dst, v);
                }
            }
        }

        internal static void CallMessage(object target, string method)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null)
                {
                    // A throwing message stops the caller here, unlike Unity, which logs the
                    // exception and carries on.
                    try { m.Invoke(target, null); }
                    catch (TargetInvocationException e) { throw new InvalidOperationException($"{target.GetType().Name}.{method} failed: {e.InnerException?.Message}", e.InnerException); }
                    return;
                }
            }
        }
    }

    public class Sprite : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_live;
        public int layer;

        /// <summary>True for templates made with CreatePrefab: they never run and are never found.</summary>
        public bool IsPrefab { get; private set; }

        public Transform transform { get; }

        public GameObject(string name) : this(name, live: true) { }

        internal GameObject(string name, bool live)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            if (live) Activate();
        }

        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name, live: false) { IsPrefab = true };
            return go;
        }

        internal bool IsLive => m_live && !m_destroyed && !IsPrefab;

        internal void Attach(Component c)
        {
            c.gameObject = this;
            // Copied once, so renaming the GameObject later leaves its components' names as they
            // were, unlike Unity, where a component's name is its GameObject's.
            c.name = name;
            m_components.Add(c);
        }

        internal void Activate()
        {
            if (m_live || IsPrefab) return;
            m_live = true;
            FrameLoop.Register(this);
            foreach (var c in m_components.ToArray()) FrameLoop.Awaken(c);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Activate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (m_live) FrameLoop.Awaken(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
                if (!c.m_destroyed && c is T t) return t;
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyNow()
        {
            if (m_destroyed) return;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyNow();
            foreach (var c in m_components.ToArray()) c.DestroyComponent();
            m_destroyed = true;
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        internal bool m_started;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            if (gameObject != null && gameObject.IsLive) CallMessage(this, "OnDestroy");
            m_destroyed = true;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();
        /// <summary>
        /// A plain field: setting it moves no children, unlike Unity, where children follow their
        /// parent's position and rotation.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent { get; private set; }

        public Vector3 forward => rotation * Vector3.forward;
        public int childCount => m_children.Count;
        public Transform GetChild(int i) => m_children[i];

        public void SetParent(Transform newParent)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }

        internal IEnumerable<Transform> Descendants()
        {
            foreach (var c in m_children)
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Just a field here, so changing it sends no OnEnable or OnDisable message, as Unity
        /// would.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }
}
