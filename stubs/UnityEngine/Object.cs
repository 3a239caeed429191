// Stand-in for the Unity engine (not rebuilt): objects, game objects, components and the
// MonoBehaviour life cycle, driven frame by frame through PlayerLoop.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        /// <summary>
        /// The object is destroyed at once, with OnDisable and OnDestroy run inside this call,
        /// whereas Unity defers destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object obj) { return obj != null; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public bool activeInHierarchy { get { return activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            activeSelf = value;
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true)) behaviour.Refresh();
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() { return components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Collect(found, includeInactive);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in components.ToArray()) component.DestroyNow();
            transform.SetParent(null, true);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored here; Unity also refuses, but logs an
            // error.
            if (destroyed || this is Transform) return;
            base.DestroyNow();
            gameObject.components.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;
        public bool enabled { get { return enabledSelf; } set { enabledSelf = value; if (this is MonoBehaviour behaviour) behaviour.Refresh(); } }
        public bool isActiveAndEnabled { get { return enabledSelf && !destroyed && gameObject.activeInHierarchy; } }
    }

    /// <summary>
    /// Awake and OnEnable run when the object is active, Start (or an IEnumerator Start, run as a
    /// coroutine) before the first Update, OnDisable and OnDestroy on Destroy.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, notifiedEnabled;

        internal void Refresh()
        {
            if (destroyed) return;
            if (!awoken && gameObject.activeInHierarchy) { awoken = true; Send("Awake"); }
            if (awoken && isActiveAndEnabled != notifiedEnabled)
            {
                notifiedEnabled = !notifiedEnabled;
                Send(notifiedEnabled ? "OnEnable" : "OnDisable");
            }
        }

        internal object Send(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                // Like the engine, an exception in a message is logged and the frame goes on.
                try { return method.Invoke(this, null); }
                catch (TargetInvocationException exception) { Console.Error.WriteLine(exception.InnerException); return null; }
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (notifiedEnabled) { notifiedEnabled = false; Send("OnDisable"); }
            if (awoken) Send("OnDestroy");
            base.DestroyNow();
        }
    }

    /// <summary>
    /// The stand-in's frame loop: the host's part calls Step to run one frame.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        internal static void Add(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            behaviour.Refresh();
        }

        /// <summary>
        /// Advances every clock by deltaTime, then runs pending Starts, Updates and coroutines.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            behaviours.RemoveAll(b => b.destroyed);
            MonoBehaviour[] frame = behaviours.ToArray();
            IEnumerator[] running = coroutines.ToArray();
            foreach (MonoBehaviour behaviour in frame)
            {
                if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                if (behaviour.Send("Start") is IEnumerator routine && Resume(routine)) coroutines.Add(routine);
            }
            foreach (MonoBehaviour behaviour in frame)
                if (behaviour.started && behaviour.isActiveAndEnabled) behaviour.Send("Update");
            // Every coroutine is resumed once per Step whatever it yields, so WaitForSeconds and
            // similar instructions are not honoured as in Unity. Only an IEnumerator Start becomes
            // a coroutine here.
            foreach (IEnumerator routine in running)
                if (!Resume(routine)) coroutines.Remove(routine);
        }

        private static bool Resume(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception exception) { Console.Error.WriteLine(exception); return false; }
        }
    }
}
