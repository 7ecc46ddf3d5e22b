// Stand-in for the Unity engine's object model (UnityEngine.dll): objects and their instance
// ids, game objects with components and child transforms, and the frame step the host calls.
// No rendering. Written from what the plugin, the other stand-ins and mods call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int _nextAsset, _nextRuntime;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int _id;
        bool _destroyed;

        public string name { get; set; }

        public Object()
        {
            // Assets the game loads at start or from a bundle count up; objects made at run time
            // count down, as the engine's ids do.
            _id = Host.Loading ? ++_nextAsset : --_nextRuntime;
            name = "";
            Live.Add(this);
        }

        public int GetInstanceID() { return _id; }

        public static void Destroy(Object o)
        {
            if (!o) return;
            o._destroyed = true;
            Live.Remove(o);
            o.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o._destroyed; }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object o) { return ReferenceEquals(this, o); }

        public override int GetHashCode() { return _id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static void Awake(object o)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { Host.Invoke(m, o); return; }
            }
        }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            transform = Attach(new Transform());
        }

        T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            _components.Add(c);
            return c;
        }

        /// <summary>Awake runs at once on an active object, else when it is activated.</summary>
        public Component AddComponent(Type t)
        {
            var c = Attach((Component)Activator.CreateInstance(t, true));
            if (activeSelf) c.Wake();
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public void SetActive(bool on)
        {
            activeSelf = on;
            if (on) foreach (var c in _components.ToList()) c.Wake();
        }

        public Component GetComponent(Type t) { return _components.FirstOrDefault(c => c && t.IsInstanceOfType(c)); }

        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

        public Component[] GetComponents(Type t) { return _components.Where(c => c && t.IsInstanceOfType(c)).ToArray(); }

        public Component[] GetComponentsInChildren(Type t, bool includeInactive)
        {
            var all = new List<Component>(GetComponents(t));
            foreach (var child in transform.Children) all.AddRange(child.gameObject.GetComponentsInChildren(t, includeInactive));
            return all.ToArray();
        }

        internal override void OnDestroyed()
        {
            foreach (var c in _components.ToList()) Destroy(c);
            foreach (var child in transform.Children.ToList()) Destroy(child.gameObject);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        bool _awake;

        internal void Wake()
        {
            if (_awake) return;
            _awake = true;
            if (this is MonoBehaviour) Host.Behaviours.Add((MonoBehaviour)this);
            Awake(this);
        }
    }

    public sealed class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent
        {
            get { return _parent; }
            set
            {
                if (_parent != null) _parent.Children.Remove(this);
                _parent = value;
                if (value != null) value.Children.Add(this);
            }
        }

    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs to the first yield now, then one step a frame, as the engine does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            if (Host.Step(c)) Host.Coroutines.Add(c);
            return c;
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type t)
        {
            var o = (ScriptableObject)Activator.CreateInstance(t, true);
            Awake(o);
            return o;
        }

        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>
    /// Stand-in only: what the host program does to drive the engine. Frame() calls Update on
    /// every live behaviour, then steps each coroutine once.
    /// </summary>
    public static class Host
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static bool Loading;
        static readonly Dictionary<Type, MethodInfo> Updates = new Dictionary<Type, MethodInfo>();

        /// <summary>True while a coroutine is still running.</summary>
        public static bool Busy { get { return Coroutines.Count > 0; } }

        /// <summary>Objects made inside get the positive ids of assets loaded from the game's files.</summary>
        public static T Load<T>(Func<T> make)
        {
            bool was = Loading;
            Loading = true;
            try { return make(); }
            finally { Loading = was; }
        }

        /// <summary>The key reads as pressed in the next frame only.</summary>
        public static void Press(KeyCode key) { Input.Next.Add(key); }

        public static void Frame()
        {
            Input.Down.Clear();
            Input.Down.UnionWith(Input.Next);
            Input.Next.Clear();
            Behaviours.RemoveAll(b => !b);
            foreach (var b in Behaviours.ToList())
            {
                if (!b || !b.enabled || !b.gameObject.activeSelf) continue;
                MethodInfo m;
                var t = b.GetType();
                if (!Updates.TryGetValue(t, out m))
                {
                    for (var x = t; x != null && m == null; x = x.BaseType)
                        m = x.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Updates[t] = m;
                }
                if (m != null) Invoke(m, b);
            }
            foreach (var c in Coroutines.ToList())
                if (!Step(c)) Coroutines.Remove(c);
        }

        /// <summary>One step; false once the routine ends, throws, or its behaviour is gone.</summary>
        internal static bool Step(Coroutine c)
        {
            if (!c.Owner) return false;
            try { return c.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return false; }
        }

        // An exception in a message is logged and the frame goes on, as in the engine.
        internal static void Invoke(MethodInfo m, object target)
        {
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }

        public static void LogException(Exception e) { Console.Error.WriteLine(e); }
    }
}
