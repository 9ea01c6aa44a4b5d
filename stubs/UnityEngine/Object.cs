// Stand-in for the Unity engine's object model (UnityEngine): GameObjects with components, every
// transform a RectTransform, Instantiate as a deep copy, Destroy, and the MonoBehaviour messages that
// the engine loop (Engine.cs) sends. No scene, rendering or physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return Copy(go, parent) as T;
            if (original is Component c)
            {
                GameObject copy = Copy(c.gameObject, parent);
                return copy.components[c.gameObject.components.IndexOf(c)] as T;
            }
            throw new ArgumentException("only GameObjects and components are instantiated");
        }

        static GameObject Copy(GameObject source, Transform parent)
        {
            GameObject copy = Clone(source);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent);
            return copy;
        }

        static GameObject Clone(GameObject source)
        {
            var copy = new GameObject(source.name, ((RectTransform)source.transform).CopyLayout());
            copy.activeSelf = source.activeSelf;
            // Copies are attached without Awake here, while Unity runs Awake on the components of
            // an instantiated active object.
            foreach (Component c in source.components)
                if (!(c is Transform)) copy.Attach(c.CloneFor(copy), false);
            foreach (Transform child in source.transform)
                Clone(child.gameObject).transform.SetParent(copy.transform);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            // Removal here is immediate, while Unity completes a Destroy after the current frame.
            // A Transform passed here takes its whole GameObject away, while Unity refuses to
            // destroy a Transform.
            if (obj is Component c && !(c is Transform)) { go.components.Remove(c); return; }
            if (go == null) return;
            go.transform.SetParent(null);
            go.Forget();
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject not destroyed, in the order of creation: the engine loop's list.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;

        public GameObject(string name) : this(name, new RectTransform()) { }

        internal GameObject(string name, RectTransform transform)
        {
            this.name = name;
            this.transform = transform;
            transform.gameObject = this;
            components.Add(transform);
            lock (All) All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T mine = GetComponent<T>();
            if (mine != null) return mine;
            foreach (Transform child in transform)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component; a MonoBehaviour gets Awake at once, as in the engine.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c, true);
            return c;
        }

        internal void Attach(Component c, bool awake)
        {
            c.gameObject = this;
            components.Add(c);
            if (awake && c is MonoBehaviour mb) mb.Send("Awake");
        }

        internal void Forget()
        {
            destroyed = true;
            lock (All) All.Remove(this);
            foreach (Transform child in transform) child.gameObject.Forget();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>The copy that Instantiate gives: the same field values, owned by the copied object.</summary>
        internal virtual Component CloneFor(GameObject owner) => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls the message method of this name if the class has one, public or not.</summary>
        internal void Send(string message)
        {
            MethodInfo m;
            lock (messages)
            {
                var key = (GetType(), message);
                if (!messages.TryGetValue(key, out m))
                {
                    for (Type t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[key] = m;
                }
            }
            m?.Invoke(this, null);
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    /// <summary>A running coroutine: a stack of enumerators, the innermost on top.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Stack.Push(routine); }
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        Vector3 localPosition;

        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            // Positions here are plain sums of offsets, without the parents' rotation and scale
            // that Unity applies.
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }

        /// <summary>
        /// The local offset is kept here, so the world position moves with the new parent, while
        /// Unity's one-argument SetParent keeps the world position.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        /// <summary>A child by its name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        /// <summary>
        /// The rect stays a fixed 100 by 40 until SetSizeWithCurrentAnchors changes it; Unity
        /// computes it from the anchors, the offsets and the parent.
        /// </summary>
        public Rect rect { get; internal set; } = new Rect(0f, 0f, 100f, 40f);
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect r = rect;
            if (axis == Axis.Vertical) r.height = size; else r.width = size;
            rect = r;
        }

        internal RectTransform CopyLayout()
        {
            var copy = new RectTransform
            {
                rect = rect, anchorMin = anchorMin, anchorMax = anchorMax, pivot = pivot,
                anchoredPosition = anchoredPosition, sizeDelta = sizeDelta, offsetMin = offsetMin, offsetMax = offsetMax
            };
            copy.name = name;
            return copy;
        }
    }
}
