// Stand-in for Unity's engine core: objects, GameObjects holding components and children, and the
// frame loop that the host ticks (Awake on AddComponent, Start once, then Update and LateUpdate on
// live behaviours; OnDestroy on Destroy). Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string objectName = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public int GetInstanceID() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// Both overloads destroy at once and ignore any delay; Unity destroys at the end of the
        /// current frame, or after the delay.
        /// </summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }
        public static void Destroy(Object obj, float delay) { DestroyImmediate(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { destroyed = true; Live.Remove(this); }

        /// <summary>
        /// Does nothing here; Unity marks the object to survive scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Clone(original, null);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null) { go.transform.position = position; go.transform.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original) => Clone(original, null);

        private static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go) return go.CloneTree(parent);
            if (original is Component c)
            {
                GameObject copy = c.gameObject.CloneTree(parent);
                return copy.GetComponent(c.GetType());
            }
            var shallow = (Object)original.MemberwiseCloneObject();
            Live.Add(shallow);
            return shallow;
        }

        internal object MemberwiseCloneObject() => MemberwiseClone();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
            => Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public Component GetComponent(string type) => owner.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == type);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public bool CompareTag(string t) => owner.tag == t;
        /// <summary>
        /// Does nothing here; Unity calls the named method on every MonoBehaviour of the
        /// GameObject.
        /// </summary>
        public void SendMessage(string methodName) { }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (owner != null && owner.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        private readonly List<IEnumerator> routines = new List<IEnumerator>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) routines.Add(routine);
            return new Coroutine();
        }
        public void StopAllCoroutines() { routines.Clear(); }
        /// <summary>
        /// Calls the method at once and ignores the delay; Unity calls it after the given seconds.
        /// </summary>
        public void Invoke(string methodName, float time) { Engine.Call(this, methodName); }
        /// <summary>
        /// These do nothing here, so no repeating call is ever made or cancelled; in Unity
        /// InvokeRepeating calls the method again at each interval.
        /// </summary>
        public void CancelInvoke() { }
        public void CancelInvoke(string methodName) { }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { }

        internal void StepRoutines()
        {
            // Every routine moves one step per frame whatever it yielded, so a yielded
            // WaitForSeconds or nested routine does not delay it as in Unity.
            foreach (IEnumerator r in routines.ToList())
                if (!r.MoveNext()) routines.Remove(r);
        }
    }

    public class ScriptableObject : Object { }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) { bools[name] = value; }
    }

    public sealed class Coroutine { }

    public class YieldInstruction { }
    /// <summary>
    /// The seconds are ignored, so yielding this waits exactly one frame.
    /// </summary>
    public sealed class WaitForSeconds : YieldInstruction { public WaitForSeconds(float seconds) { } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>The frame loop: the host calls Tick once a frame.</summary>
    public static class Engine
    {
        public static int Frame { get; private set; }

        public static void Tick(float deltaTime = 1f / 60f)
        {
            Frame++;
            Time.frameCount = Frame;
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.unscaledTime += deltaTime;
            List<MonoBehaviour> live = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in live)
            {
                if (b.destroyed || !b.isActiveAndEnabled || b.started) continue;
                b.started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in live) if (!b.destroyed && b.isActiveAndEnabled) Call(b, "Update");
            foreach (MonoBehaviour b in live) if (!b.destroyed && b.isActiveAndEnabled) b.StepRoutines();
            foreach (MonoBehaviour b in live) if (!b.destroyed && b.isActiveAndEnabled) Call(b, "LateUpdate");
            Input.EndFrame();
        }

        /// <summary>Calls a Unity message (Awake, Start, Update...) however it is declared.</summary>
        public static void Call(Component target, string message)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }
    }
}
