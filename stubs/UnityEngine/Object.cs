// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and
// ScriptableObject. Own code: lifetime, instance ids, Unity's null check, hierarchy copies, component
// lookups and activation. The frame loop that calls the scripts lives in StandInPlayer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: each Object takes the next instance id and joins a live set,
    /// and a destroyed flag makes it compare equal to null. Instantiate clones a GameObject tree,
    /// maps every original to its clone so references within the copied hierarchy point at the
    /// clones, and then passes the new root to StandInPlayer.Wake. Destroy is handed to
    /// StandInPlayer.QueueDestroy. DestroyImmediate tears a GameObject down children first, then
    /// its non-Transform components, then the Transform. Activation and enabled changes are
    /// reported to StandInPlayer, which runs the script callbacks.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_nextId;
        internal static readonly HashSet<Object> s_live = new HashSet<Object>();
        readonly int m_id;
        internal bool m_destroyed;
        string m_name = "";

        public Object() { m_id = ++s_nextId; s_live.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // ------------------------------------------------------------- copies
        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Copy(original, null, false, new KeyValuePair<Vector3, Quaternion>(position, rotation));

        static Object Copy(Object original, Transform parent, bool worldStays, KeyValuePair<Vector3, Quaternion>? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            root.name = source.name + "(Clone)";
            var t = root.transform;
            if (pose.HasValue) { t.SetParent(parent, false); t.SetPositionAndRotation(pose.Value.Key, pose.Value.Value); }
            else if (parent != null && worldStays)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }
            else t.SetParent(parent, false);
            StandInPlayer.Wake(root);
            return original is GameObject ? root : map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true) { m_activeSelf = src.m_activeSelf, m_layer = src.m_layer };
            map[src] = go;
            var st = src.transform; var gt = go.transform;
            gt.m_localPosition = st.m_localPosition; gt.m_localRotation = st.m_localRotation; gt.m_localScale = st.m_localScale;
            map[st] = gt;
            foreach (var c in src.m_components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_gameObject = go;
                go.m_components.Add(n);
                map[c] = n;
            }
            foreach (var child in st.m_children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.m_parent = gt;
                gt.m_children.Add(cc.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_copied = new Dictionary<Type, FieldInfo[]>();

        // Engine types copy all their data; scripts copy what Unity serializes: public or [SerializeField]
        // fields that are not readonly, static or [NonSerialized].
        static FieldInfo[] CopiedFields(Type type)
        {
            if (s_copied.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && (engine || (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))))))
                        list.Add(f);
            }
            return s_copied[type] = list.ToArray();
        }

        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            foreach (var f in CopiedFields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) nl.Add(CopyValue(x, map));
                    return nl;
            }
            var type = v.GetType();
            if (type.IsClass && type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type))
            {
                var n = Activator.CreateInstance(type, true);
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsNotSerialized) f.SetValue(n, CopyValue(f.GetValue(v), map));
                return n;
            }
            return v;
        }

        // ------------------------------------------------------------- destruction
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            StandInPlayer.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (!allowDestroyingAssets && StandInPlayer.IsAsset(obj))
                throw new InvalidOperationException("Destroying assets is not permitted to avoid data loss.");
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { m_destroyed = true; s_live.Remove(this); }
        /// <summary>
        /// This stub ignores the target and does nothing, whereas Unity moves the object to a scene
        /// that is kept when other scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ------------------------------------------------------------- finding
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Live<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy && !c.gameObject.m_asset : !(o is GameObject g) || (g.activeInHierarchy && !g.m_asset)).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        /// <summary>
        /// FindObjectsByType filters this sequence, which is ordered by ascending instance id, and
        /// so it ignores its sortMode argument. For FindObjectsSortMode.None, Unity gives no
        /// guaranteed order.
        /// </summary>
        internal static IEnumerable<T> Live<T>() where T : Object
            => s_live.OfType<T>().Where(o => !o.m_destroyed).OrderBy(o => o.m_id);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only constructs the object, whereas Unity's CreateInstance also calls the new
        /// ScriptableObject's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true, m_asset;
        internal int m_layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { StandInPlayer.Wake(this); }
        internal GameObject(string name, bool noWake)
        {
            this.name = name;
            var t = new Transform { m_gameObject = this };
            m_components.Add(t);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public int layer { get => m_layer; set => m_layer = value; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && !m_destroyed && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == m_activeSelf) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            if (activeInHierarchy != before) StandInPlayer.ActiveChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed.");
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            c.Added();
            if (activeInHierarchy && !m_asset) StandInPlayer.WakeComponent(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => !c.m_destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (var c in t.m_children) Collect(c, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (var child in transform.m_children.ToArray()) child.gameObject.DestroyNow();
            for (int i = m_components.Count - 1; i >= 1; i--) m_components[i].Remove(wasActive);
            transform.m_parent?.m_children.Remove(transform);
            transform.m_parent = null;
            transform.DestroyBase();
            base.DestroyNow();
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        // Called once the component sits on its GameObject; engine components register here.
        internal virtual void Added() { }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform) throw new InvalidOperationException("Can't destroy Transform component.");
            Remove(m_gameObject.activeInHierarchy);
        }

        internal void Remove(bool wasActive)
        {
            if (m_destroyed) return;
            if (this is Behaviour b) StandInPlayer.Unwake(b, wasActive);
            Removed();
            m_gameObject.m_components.Remove(this);
            base.DestroyNow();
        }
        internal void DestroyBase() => base.DestroyNow();
        internal virtual void Removed() { }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        [NonSerialized] internal bool m_awoken, m_started, m_onEnabled;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; StandInPlayer.EnabledChanged(this); }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (m_destroyed || !gameObject.activeInHierarchy || m_gameObject.m_asset)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            m_routines.Add(c);
            StandInPlayer.Advance(c);
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in m_routines) c.m_done = true; m_routines.Clear(); }
    }
}
