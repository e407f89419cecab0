// Stand-in for the Unity engine (UnityEngine): objects, components, transforms and MonoBehaviour.
// Only what the game calls is here; Engine.cs runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Objects, components and transforms keep their state in plain fields and in Engine's lists.
    /// Transforms store world positions and do no rotation or scale maths, so positions differ from
    /// Unity's once a parent or point is rotated or scaled.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        /// <summary>Where Resources.Load found this asset; null for objects made in code.</summary>
        internal string ResourcePath;

        public static void Destroy(Object obj)
        {
            if (obj is object) Engine.ToDestroy.Add(obj);
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in Engine.Live())
                if (go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is T t && !c.destroyed) return t;
            return null;
        }

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type type) { m_Type0 = type; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.Objects.Add(this);
            foreach (var t in types) AddComponent(t);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) Engine.WakeUp(this);
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
            if (type == typeof(RectTransform))
            {
                // The plain Transform becomes a RectTransform, keeping its place in the tree.
                if (transform is RectTransform rect) return rect;
                var old = transform;
                rect = new RectTransform();
                rect.CopyFrom(old);
                components[components.IndexOf(old)] = rect;
                rect.gameObject = this;
                transform = rect;
                return rect;
            }
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Engine.Awake(mb);
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(this, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> found)
        {
            if (!go.activeInHierarchy || go.destroyed) return;
            found.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// Only the parent's position is subtracted here, while Unity's localPosition also undoes
        /// the parent's rotation and scale.
        /// </summary>
        public Vector3 localPosition
        {
            get => parentTransform == null ? position : position - parentTransform.position;
            set => position = parentTransform == null ? value : parentTransform.position + value;
        }

        public Transform parent => parentTransform;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// worldPositionStays is ignored, and the world position always stays. In Unity, false
        /// keeps the local position instead.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n && !c.gameObject.destroyed);
        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        /// <summary>
        /// Adds the position only, while Unity's TransformPoint also applies rotation and scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + p;

        internal void CopyFrom(Transform old)
        {
            position = old.position;
            localScale = old.localScale;
            rotation = old.rotation;
            children.AddRange(old.children);
            foreach (var c in old.children) c.parentTransform = this;
            var p = old.parentTransform;
            if (p != null)
            {
                p.children[p.children.IndexOf(old)] = this;
                parentTransform = p;
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Built from sizeDelta and pivot alone, and the anchor and offset properties never update
        /// one another. In Unity the rect comes from the anchors and the parent's size, and those
        /// properties are linked.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored, while Unity projects the point through a given camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
    }

    /// <summary>A running coroutine: a stack of enumerators, stepped once a frame.</summary>
    public class Coroutine
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        AsyncOperation waiting;
        internal bool Done => stack.Count == 0;

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        internal void Step()
        {
            if (waiting != null && !waiting.isDone) return;
            waiting = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case AsyncOperation op: waiting = op; return;
                    default: return;
                }
            }
        }
    }

    public class AsyncOperation
    {
        public virtual bool isDone { get; internal set; }
    }
}
