// Stand-in for the game engine's object model (UnityEngine): objects, game objects, components, behaviours and the
// frame loop that runs them. No renderer: it only keeps the hierarchy and calls the behaviours' messages.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        // Every object that is not destroyed yet, in the order it was made.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool Destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }

        internal static bool Alive(Object o) => (object)o != null && !o.Destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        // Takes effect at the end of the frame.
        public static void Destroy(Object o)
        {
            if (Alive(o) && !EngineLoop.Doomed.Contains(o)) EngineLoop.Doomed.Add(o);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            // Unity keeps only root objects and warns, doing nothing, when called for a child.
            // This stub moves the whole tree of the object's root into the kept scene, even when
            // called on a child.
            if (go != null) foreach (Transform t in go.transform.root.Below()) t.gameObject.scene = SceneManager.Kept;
        }

        internal virtual void DestroyNow() { Destroyed = true; Live.Remove(this); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.Active;
            transform = components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            foreach (Type t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public Scene scene { get; internal set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once, then OnEnable when the object is active.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            // Unity holds Awake back until an inactive object is first activated. This stub runs
            // it at once, even on an inactive object, and a later SetActive(true) only brings
            // OnEnable.
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.Send(behaviour, "Awake");
                if (activeInHierarchy) EngineLoop.Send(behaviour, "OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindBelow<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => transform.FindAbove<T>(includeInactive);

        // The behaviours that become active in the hierarchy get OnEnable.
        public void SetActive(bool value)
        {
            if (_active == value) return;
            var before = transform.Below().Select(t => t.gameObject).Where(g => g.activeInHierarchy).ToList();
            // Deactivating sends no OnDisable here, unlike Unity, which sends it to the behaviours
            // that leave the active hierarchy. SetParent under an inactive parent sends none
            // either.
            _active = value;
            if (value) EngineLoop.Enable(transform.Below().Select(t => t.gameObject).Where(g => g.activeInHierarchy).Except(before));
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToList()) c.DestroyNow();
            transform.SetParent(null);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject { get => _gameObject; internal set { _gameObject = value; name = value.name; } }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindBelow<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.FindAbove<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            // Only OnDestroy is sent, also when the game quits. Unity first sends OnDisable to a
            // behaviour that is active and enabled.
            if (this is MonoBehaviour behaviour) EngineLoop.Send(behaviour, "OnDestroy");
            gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;
        public int childCount => Children.Count;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform GetChild(int index) => Children[index];
        public int GetSiblingIndex() => parent == null ? 0 : parent.Children.IndexOf(this);
        public void SetAsLastSibling() { if (parent == null) return; parent.Children.Remove(this); parent.Children.Add(this); }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var before = Below().Select(t => t.gameObject).Where(g => g.activeInHierarchy).ToList();
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (newParent != null) foreach (Transform t in Below()) t.gameObject.scene = newParent.gameObject.scene;
            EngineLoop.Enable(Below().Select(t => t.gameObject).Where(g => g.activeInHierarchy).Except(before));
        }

        // This transform and every one below it, depth first.
        internal IEnumerable<Transform> Below()
        {
            yield return this;
            foreach (Transform child in Children.ToList())
                foreach (Transform t in child.Below()) yield return t;
        }

        internal T FindBelow<T>(bool includeInactive)
            => Below().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.Components.OfType<T>()).FirstOrDefault();

        internal T FindAbove<T>(bool includeInactive)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (T found in t.gameObject.Components.OfType<T>()) return found;
            return default;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        // No layout engine: a rect keeps the size it was given, and zero otherwise.
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag in the stub. Unity sends OnEnable or OnDisable when it changes on
        /// an active object, and this stub sends neither.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent) top = t.gameObject.GetComponent<Canvas>() ?? top;
                return top;
            }
        }
    }

    // The frame loop that the game's host drives: it calls the behaviours' messages in the engine's order.
    public static class EngineLoop
    {
        internal static readonly List<Object> Doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            if (!Messages.TryGetValue((behaviour.GetType(), message), out MethodInfo method))
            {
                for (Type t = behaviour.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(behaviour.GetType(), message)] = method;
            }
            if (method == null) return;
            // As in the engine, an exception is logged and the frame goes on.
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{behaviour.GetType().Name}.{message}: {e.InnerException}"); }
        }

        internal static void Enable(IEnumerable<GameObject> objects)
        {
            foreach (GameObject go in objects.ToList())
                foreach (MonoBehaviour b in go.Components.OfType<MonoBehaviour>().ToList())
                    if (b.enabled && Object.Alive(b)) Send(b, "OnEnable");
        }

        private static List<MonoBehaviour> Running()
            => Object.Live.OfType<MonoBehaviour>().Where(b => Object.Alive(b) && b.isActiveAndEnabled).ToList();

        // One frame: Start for behaviours new to the loop, then Update, then LateUpdate; destroys take effect last.
        public static void RunFrame()
        {
            // Behaviours made by a Start get theirs in the same frame.
            for (MonoBehaviour b; (b = Running().FirstOrDefault(r => !r.Started)) != null; Send(b, "Start")) b.Started = true;
            foreach (MonoBehaviour b in Running()) if (b.Started) Send(b, "Update");
            foreach (MonoBehaviour b in Running()) if (b.Started) Send(b, "LateUpdate");
            foreach (Object o in Doomed.ToList()) o.DestroyNow();
            Doomed.Clear();
            InputSystem.Keyboard.current.EndFrame();
        }

        // Quitting destroys what is left.
        public static void Quit()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) go.DestroyNow();
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(Object.Alive).ToArray();

        // The engine's built-in font; other names are not in this build.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf") return (T)(Object)new Font("LegacyRuntime");
            throw new ArgumentException($"{path} is not a built-in resource");
        }
    }

    public static class GUIUtility
    {
        // The clipboard, held in memory.
        public static string systemCopyBuffer { get; set; } = "";
    }
}
