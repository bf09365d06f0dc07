// Stand-in for the Unity engine's objects: game objects with their components, the transform
// hierarchy, and the frame loop that sends a MonoBehaviour its messages. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Numerics = System.Numerics;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool Destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
            => ReferenceEquals(a, b) || (IsGone(a) && IsGone(b));

        public static bool operator !=(Object a, Object b) => !(a == b);

        private static bool IsGone(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        // Destroyed at once rather than at the end of the frame.
        public static void Destroy(Object o)
        {
            if (IsGone(o)) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null, false);
                foreach (var c in go.Components.ToList()) Destroy(c);
                GameObject.All.Remove(go);
            }
            else if (o is Component c)
            {
                c.gameObject.Components.Remove(c);
                // No OnDisable is sent first, unlike Unity, which sends OnDisable before OnDestroy
                // to an enabled behaviour on an active object.
                if (c is MonoBehaviour b && b.Awoken) b.Send("OnDestroy");
            }
            o.Destroyed = true;
        }

        // There is one scene and it is never unloaded.
        public static void DontDestroyOnLoad(Object o)
        {
        }

        // Components on active objects, as Unity finds them.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
            // Behaviours added while their object was off wake when it comes on.
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            (c as MonoBehaviour)?.Wake();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>(false).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too, unlike Unity's GetComponentInParent without
            // arguments, which skips inactive objects.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        internal bool Awoken;

        internal void Wake()
        {
            if (Awoken || Destroyed || !gameObject.activeInHierarchy) return;
            Awoken = true;
            // Only Awake is ever sent on waking: OnEnable and Start never are, and neither enabled
            // nor SetActive sends OnEnable or OnDisable, as Unity would.
            Send("Awake");
        }

        // Calls a message method by name, private ones too; like Unity, an error is logged and the
        // frame goes on.
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }

        internal bool Live => Awoken && !Destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var (pos, rot) = (position, rotation);
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            // Only position and rotation are kept, and localScale stays as it was; Unity also
            // adjusts localScale to keep the world scale.
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Numerics.Matrix4x4.CreateScale(localScale.N) * Numerics.Matrix4x4.CreateFromQuaternion(localRotation.N)
                            * Numerics.Matrix4x4.CreateTranslation(localPosition.N);
                return new Matrix4x4(_parent == null ? local : local * _parent.localToWorldMatrix.M);
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Numerics.Matrix4x4.Invert(localToWorldMatrix.M, out var inverse);
                return new Matrix4x4(inverse);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// These are separate stored values, so setting one changes none of the others or the
        /// position, whereas in Unity they are linked.
        /// </summary>
        public Vector2 pivot { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    // What the engine does each frame, which a host calls in place of Unity's player loop: time
    // moves on, then Update, LateUpdate and OnGUI (a mouse-down event when there was a click, then
    // the repaint) go to every live behaviour.
    public static class Frames
    {
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            foreach (var message in new[] { "Update", "LateUpdate" }) SendAll(message);
            if (Input.TakeClick()) Gui(EventType.MouseDown);
            GUI.Drawn.Clear();
            Gui(EventType.Repaint);
            Input.EndFrame();
        }

        /// <summary>
        /// No Layout event comes before it, unlike Unity, which calls OnGUI with a Layout event
        /// ahead of each other event.
        /// </summary>
        private static void Gui(EventType type)
        {
            var mouse = Input.mousePosition;
            Event.current = new Event { type = type, button = 0, mousePosition = new Vector2(mouse.x, Screen.height - mouse.y) };
            GUI.InGui = true;
            SendAll("OnGUI");
            GUI.InGui = false;
        }

        private static void SendAll(string message)
        {
            var live = GameObject.All.SelectMany(g => g.Components).OfType<MonoBehaviour>().ToList();
            foreach (var b in live.Where(b => b.Live)) b.Send(message);
        }
    }
}
