/*
 * Stand-in for Unity's object model (UnityEngine): Object with Unity's null rules, GameObject,
 * Component, Behaviour, MonoBehaviour, Transform and RectTransform, ScriptableObject, Time and
 * Application. Objects are live (in the scene: their scripts get Awake, Start, FixedUpdate,
 * Update, LateUpdate and OnDestroy from StandIn.Engine) or prefabs (never run). Instantiate
 * deep-copies a hierarchy and points copied references that lead inside it at the copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives the bare name, where Unity's ToString also appends the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once, where Unity defers destruction to the end of the current frame; here
        /// the object already reads as null on the very next line.
        /// </summary>
        public static void Destroy(Object o) => StandIn.Engine.Destroy(o);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        /// <summary>
        /// A copy under a live parent (or with none) is live and wakes; under a prefab it stays part
        /// of that prefab.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject src = original is Component c ? c.gameObject : original as GameObject;
            // Only GameObjects and Components can be copied here, while Unity's Instantiate also
            // copies other objects such as a ScriptableObject.
            if (src == null) throw new ArgumentException("Instantiate needs a GameObject or a Component");
            var map = new Dictionary<Object, Object>();
            var copy = StandIn.Cloner.Clone(src, map);
            copy.name = src.name + "(Clone)";
            if (parent) copy.transform.SetParent(parent, worldPositionStays);
            StandIn.Engine.Wake(copy);
            return (T)map[original];
        }

        /// <summary>The components of the type on every active object in the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            StandIn.Engine.LiveObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isPrefab;
        bool active = true;
        public int layer;

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            StandIn.Engine.Register(this);
            foreach (var t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        /// <summary>A new prefab root: it and everything under it never run.</summary>
        internal static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.isPrefab = true;
            return go;
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        internal bool Live => !transform.root.gameObject.isPrefab && !destroyed;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Deactivating sends no message and activating sends only Awake to scripts not yet
            // awoken, while Unity also sends OnDisable and OnEnable.
            if (active == value) return;
            active = value;
            if (value) StandIn.Engine.Wake(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            c.name = name;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            // UI components live on a RectTransform, as Unity swaps it in for them.
            if (StandIn.Engine.NeedsRect(t) && !(transform is RectTransform)) StandIn.Cloner.SwapToRect(this);
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            StandIn.Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>();
            Collect(transform, list, includeInactive);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, List<T> list, bool includeInactive) where T : class
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.components.OfType<T>());
            foreach (var c in t.children.ToArray()) Collect(c, list, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public T GetComponent<T>() where T : class => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        /// <summary>
        /// Toggling enabled sends nothing here, while Unity sends OnEnable or OnDisable to a script
        /// on an active object.
        /// </summary>
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public bool isActiveAndEnabled => isEnabled && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Sends no Awake or OnEnable to the new instance, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentT;
        public Transform root => parentT == null ? this : parentT.root;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            // Keeps world position and rotation but not world scale, while Unity also adjusts
            // localScale so that the world scale stays.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void SetAsLastSibling()
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Add(this);
        }

        public bool IsChildOf(Transform t) => this == t || (parentT != null && parentT.IsChildOf(t));

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? l.x / s.x : 0, s.y != 0 ? l.y / s.y : 0, s.z != 0 ? l.z / s.z : 0);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    /// <summary>
    /// A UI transform. Offsets follow from anchoredPosition and sizeDelta with a centred pivot;
    /// rect is the parent's rect spanned by the anchors plus sizeDelta, and a canvas root's rect is
    /// its scaled screen.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * 0.5f;
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = (value + max) * 0.5f; }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * 0.5f;
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = (min + value) * 0.5f; }
        }

        public Rect rect
        {
            get
            {
                var canvas = go.GetComponent<Canvas>();
                if (canvas != null) return new Rect(0, 0, canvas.Size.x, canvas.Size.y);
                Vector2 parentSize = parentT is RectTransform p ? p.rect.size : Vector2.zero;
                var size = new Vector2(parentSize.x * (anchorMax.x - anchorMin.x), parentSize.y * (anchorMax.y - anchorMin.y)) + sizeDelta;
                return new Rect(-size.x / 2, -size.y / 2, size.x, size.y);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Starts at 1/60 here, while Unity's default is 0.02; Engine.Step overwrites it with each
        /// step's dt.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Application
    {
        public static event Action quitting;
        /// <summary>
        /// Only raises quitting here; Unity's player also exits after it.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, starting at 1920 by 1080, while Unity's Screen.width and height are
        /// read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>
    /// The stand-in engine's loop: it keeps the live objects and runs their scripts' messages,
    /// found by name as Unity does, one fixed step at a time.
    /// </summary>
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => objects.Add(go);
        internal static IEnumerable<GameObject> LiveObjects() => objects.Where(g => g.Live).ToArray();
        internal static bool NeedsRect(Type t) => typeof(Canvas).IsAssignableFrom(t) || typeof(UnityEngine.UI.Graphic).IsAssignableFrom(t);

        /// <summary>Advances the clocks by dt and runs one FixedUpdate, Update and LateUpdate pass.</summary>
        public static void Step(float dt)
        {
            // Runs exactly one FixedUpdate per step with the step's dt, while Unity runs
            // FixedUpdate zero or more times a frame at the fixed timestep.
            Time.fixedDeltaTime = Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            var scripts = LiveObjects().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
            foreach (var phase in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var m in scripts)
                {
                    if (!m || !m.awoken || !m.isActiveAndEnabled) continue;
                    if (!m.started) { m.started = true; Send(m, "Start"); }
                    Send(m, phase);
                }
            objects.RemoveAll(g => g.destroyed);
        }

        internal static void Send(MonoBehaviour m, string message)
        {
            var t = m.GetType();
            if (!messages.TryGetValue((t, message), out var method))
            {
                for (var k = t; k != null && method == null; k = k.BaseType)
                    method = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, message)] = method;
            }
            // An exception thrown by a message is written to standard error, where Unity logs it
            // to its console; the loop goes on either way.
            try { method?.Invoke(m, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{t.Name}.{message}: {e.InnerException}"); }
        }

        /// <summary>Runs Awake once on each live, active script of the object and under it.</summary>
        internal static void Wake(GameObject go)
        {
            if (!go.Live || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray()) Wake(c);
            foreach (Transform child in go.transform) Wake(child.gameObject);
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour m) || m.awoken || !c.gameObject.Live || !c.gameObject.activeInHierarchy) return;
            m.awoken = true;
            Send(m, "Awake");
        }

        internal static void Destroy(Object o)
        {
            if (!o) return;
            if (o is Transform t) o = t.gameObject;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform) Destroy(child.gameObject);
                foreach (var c in go.components.Skip(1).ToArray()) Destroy(c);
                go.transform.parentT?.children.Remove(go.transform);
                go.transform.destroyed = true;
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour m && m.awoken) Send(m, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }
    }

    /// <summary>
    /// Instantiate's deep copy. Each component is a new instance whose fields are copied, except
    /// delegates and [NonSerialized] ones; references to objects inside the copied hierarchy,
    /// also inside arrays, lists and structs, are pointed at their copies.
    /// </summary>
    internal static class Cloner
    {
        public static GameObject Clone(GameObject src, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component, Component)>();
            var copy = Copy(src, null, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return copy;
        }

        static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name);
            go.layer = src.layer;
            if (src.transform is RectTransform) SwapToRect(go);
            map[src] = go;
            map[src.transform] = go.transform;
            pairs.Add((src.transform, go.transform));
            foreach (var c in src.components.Skip(1))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (Transform child in src.transform) Copy(child.gameObject, go.transform, map, pairs);
            if (!src.activeSelf) go.SetActive(false);
            return go;
        }

        public static void SwapToRect(GameObject go)
        {
            var old = go.transform;
            var rt = new RectTransform { localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rt.go = go;
            go.components[0] = rt;
            rt.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            foreach (var child in old.children) { child.parentT = rt; rt.children.Add(child); }
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Component) && t != typeof(Object) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Copies every instance field not marked NonSerialized, private and readonly
                    // ones included, while Unity's Instantiate copies only serialized fields
                    // (public or [SerializeField]) and leaves the rest at their defaults.
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType) || f.Name == "children" || f.Name == "parentT") continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case string _: return v;
                case Delegate _: return null;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList list when v.GetType().IsGenericType:
                    var l = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) l.Add(Remap(e, map));
                    return l;
            }
            var type = v.GetType();
            if (!type.IsValueType || type.IsPrimitive || type.IsEnum) return v;
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(v, Remap(f.GetValue(v), map));
            return v;
        }
    }
}
