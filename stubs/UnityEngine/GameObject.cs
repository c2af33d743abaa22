// Stand-in for Unity's GameObject and Transform: names, active state, components and children held
// for real; positions are plain values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            AddComponent(transformType);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true))
                if (b.enabled && b.gameObject.activeSelf) Engine.Call(b, value ? "OnEnable" : "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && components.Count > 0)
            {
                // A RectTransform takes the place of the plain Transform, as in the engine.
                if (type == typeof(RectTransform) && !(components[0] is RectTransform)) components[0] = ((Transform)components[0]).ToRect();
                return components[0];
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            // Awake runs here even when the GameObject is inactive; Unity waits until it first
            // becomes active.
            Engine.Call(c, "Awake");
            if (c is Behaviour b && activeInHierarchy) Engine.Call(b, "OnEnable");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => !((Object)(object)c).destroyed);
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        /// <summary>
        /// The flag is ignored; the search never checks whether the GameObjects are active.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentInParent<T>();

        /// <summary>
        /// Matches the whole name only; Unity's Find also reads a '/'-separated path.
        /// </summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.OnDestroyed();
            foreach (Component c in components.ToList())
            {
                if (c is MonoBehaviour) Engine.Call(c, "OnDestroy");
                c.OnDestroyed();
            }
            transform.SetParent(null);
            base.OnDestroyed();
        }

        /// <summary>Copies the tree as Unity's Instantiate does: references inside the tree point
        /// at their copies, and every copy wakes once all are made.</summary>
        internal GameObject CloneTree(Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(parent, copies);
            List<Component> made = copies.Values.OfType<Component>().Where(c => !(c is Transform)).ToList();
            foreach (Component c in made)
                for (Type type = c.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(c) is Object target && copies.TryGetValue(target, out Object mapped)) field.SetValue(c, mapped);
            // Copies get Awake even when inactive and never get OnEnable, while Unity wakes and
            // enables only the active copies.
            foreach (Component c in made) Engine.Call(c, "Awake");
            return copy;
        }

        private GameObject CloneTree(Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name);
            copies[this] = copy;
            copy.activeSelfValue = activeSelfValue;
            copy.tag = tag;
            copy.layer = layer;
            foreach (Component c in components)
            {
                if (c is Transform t)
                {
                    Transform nt = t is RectTransform ? copy.AddComponent<RectTransform>() : copy.transform;
                    t.CopyTo(nt);
                    copies[t] = nt;
                    continue;
                }
                var nc = (Component)c.MemberwiseCloneObject();
                nc.owner = copy;
                nc.destroyed = false;
                if (nc is MonoBehaviour mb) mb.started = false;
                Live.Add(nc);
                copy.components.Add(nc);
                copies[c] = nc;
            }
            foreach (Transform child in transform.children.ToList()) child.gameObject.CloneTree(copy.transform, copies);
            copy.transform.SetParent(parent, false);
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;

        /// <summary>
        /// Local and world values are the same stored value, so a parent's position, rotation and
        /// scale never move a child; Unity combines local values with every parent's.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localPosition { get => position; set => position = value; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parentValue == null ? localScale : new Vector3(parentValue.lossyScale.x * localScale.x, parentValue.lossyScale.y * localScale.y, parentValue.lossyScale.z * localScale.z);
        /// <summary>
        /// Only subtracts the position, ignoring rotation and scale, unlike Unity.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
        /// <summary>
        /// Kept apart from rotation, so setting one never changes the other, unlike Unity.
        /// </summary>
        public Vector3 eulerAngles { get; set; }
        /// <summary>
        /// These are fixed world axes whatever the rotation; Unity rotates them with the Transform.
        /// </summary>
        public Vector3 forward => Vector3.forward;
        public Vector3 right => Vector3.right;
        public Vector3 up => Vector3.up;
        public Transform parent { get => parentValue; set => SetParent(value); }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;

        public void SetParent(Transform p) { SetParent(p, true); }
        /// <summary>
        /// worldPositionStays is ignored; in Unity true changes the local values so the world
        /// position is kept.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parentValue != null) parentValue.children.Remove(this);
            parentValue = p;
            if (p != null) p.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            parentValue.children.Remove(this);
            parentValue.children.Insert(Math.Max(0, Math.Min(index, parentValue.children.Count)), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentValue) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        /// <summary>
        /// Does nothing here; Unity turns the Transform to face the point.
        /// </summary>
        public void LookAt(Vector3 worldPosition) { }

        /// <summary>A path of child names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal virtual void CopyTo(Transform other)
        {
            other.position = position; other.rotation = rotation; other.localScale = localScale;
        }

        internal RectTransform ToRect()
        {
            var rect = new RectTransform { owner = owner };
            CopyTo(rect);
            rect.parentValue = parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(this)] = rect;
            foreach (Transform child in children) { child.parentValue = rect; rect.children.Add(child); }
            Live.Remove(this);
            return rect;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
