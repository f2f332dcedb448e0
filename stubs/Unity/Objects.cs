// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, Instantiate/Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    /// <summary>
    /// Only Exclude is defined in this stub; Unity's FindObjectsInactive also has Include, so a
    /// search here can never be asked to return objects that are not active in the hierarchy.
    /// </summary>
    public enum FindObjectsInactive { Exclude }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_nextId;
        internal readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public override int GetHashCode() => m_id;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && m_destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => (object)o == null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool da = Dead(a), db = Dead(b);
            if (da || db) return da && db;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));

        static Object Clone(Object original, Transform parent, bool stays, (Vector3, Quaternion)? at)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            // Objects that are neither a GameObject nor a Component are cloned here by copying
            // every instance field, private and non-serialized ones included. Unity's Instantiate
            // copies only what its serializer keeps, so clones can differ in fields that Unity
            // would leave at their defaults.
            if (src == null) return CloneAsset(original);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            Transform t = copy.transform;
            if (at.HasValue) { t.position = at.Value.Item1; t.rotation = at.Value.Item2; }
            if (parent != null)
            {
                if (at.HasValue || stays) { Vector3 p = t.position; Quaternion r = t.rotation; t.SetParentRaw(parent); t.position = p; t.rotation = r; }
                else t.SetParentRaw(parent);
            }
            foreach (var pair in map.ToArray()) if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            EngineLoop.Wake(copy);
            return original is GameObject ? copy : (Object)map[original];
        }

        static Object CloneAsset(Object o)
        {
            var copy = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(o.GetType());
            for (Type ty = o.GetType(); ty != null && ty != typeof(object); ty = ty.BaseType)
                foreach (FieldInfo f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, f.GetValue(o));
            typeof(Object).GetField("m_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, ++s_nextId);
            copy.name = o.name + "(Clone)";
            return copy;
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.m_active = src.m_active;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_go = go;
                if (c is Behaviour b) ((Behaviour)nc).m_enabled = b.m_enabled;
                go.m_components.Add(nc);
                if (nc is MonoBehaviour mb) EngineLoop.s_behaviours.Add(mb);
                map[c] = nc;
            }
            foreach (Transform child in src.transform.m_children.ToArray())
                CloneTree(child.gameObject, map).transform.SetParentRaw(go.transform, false);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static bool NonSer(FieldInfo f) => f.IsDefined(typeof(NonSerializedAttribute), false);
        static bool BuiltIn(Type t) => t.Assembly == typeof(Object).Assembly && (t.Namespace ?? "").StartsWith("UnityEngine", StringComparison.Ordinal);
        // The fields Unity would serialize: public or [SerializeField], not readonly or [NonSerialized]; all of a built-in component's own.
        static FieldInfo[] Fields(Type t)
        {
            if (s_fields.TryGetValue(t, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type ty = t; ty != typeof(MonoBehaviour) && ty != typeof(Behaviour) && ty != typeof(Component); ty = ty.BaseType)
                foreach (FieldInfo f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!NonSer(f) && !f.IsInitOnly && (f.IsPublic || BuiltIn(ty) || f.GetCustomAttribute<SerializeField>() != null)) list.Add(f);
            return s_fields[t] = list.ToArray();
        }

        // Unity objects inside the clone are remapped; arrays, lists and plain data classes are copied.
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || v is string || v is Delegate || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (depth > 8) return v;
            if (map.TryGetValue(v, out var seen)) return seen;
            Type t = v.GetType();
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map, depth + 1));
                return nl;
            }
            if ((t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal)) return v;
            object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            map[v] = copy;
            for (Type ty = t; ty != null && ty != typeof(object); ty = ty.BaseType)
                foreach (FieldInfo f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, NonSer(f) ? f.GetValue(v) : CopyValue(f.GetValue(v), map, depth + 1));
            return copy;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_destroyed) return;
            EngineLoop.s_pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored, so any object is destroyed at once. Unity
        /// uses this flag to refuse destroying assets unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// The body is empty, so nothing is kept across scene loads. Unity marks the target so that
        /// it survives when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in EngineLoop.s_objects.ToArray())
            {
                if (go.m_destroyed || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T tg) { list.Add(tg); continue; }
                foreach (Component c in go.m_components) if (!c.m_destroyed && c is T tc) list.Add(tc);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        readonly Transform m_transform;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub. In Unity, setting a tag that is not
        /// defined in the tag manager throws.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform { m_go = this };
            m_components.Add(m_transform);
            EngineLoop.s_objects.Add(this);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_active == value || m_destroyed) return;
            m_active = value;
            EngineLoop.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (type == typeof(Transform)) return m_transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_go = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) { EngineLoop.s_behaviours.Add(mb); if (activeInHierarchy) EngineLoop.WakeOne(mb); }
            return c;
        }

        public Component GetComponent(Type t) { foreach (Component c in m_components) if (!c.m_destroyed && t.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive = false)
        {
            foreach (Component c in InChildren(t, includeInactive)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        IEnumerable<Component> InChildren(Type t, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in m_components.ToArray()) if (!c.m_destroyed && t.IsInstanceOfType(c)) yield return c;
            foreach (Transform ch in m_transform.m_children.ToArray())
                foreach (Component c in ch.gameObject.InChildren(t, includeInactive)) yield return c;
        }
        public T GetComponentInParent<T>(bool includeInactive) { var a = GetComponentsInParent<T>(includeInactive); return a.Length > 0 ? a[0] : default; }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.m_components) if (!c.m_destroyed && c is T tc) list.Add(tc);
            return list.ToArray();
        }
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string m) : base(m) { } }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public override string name { get => m_go != null ? m_go.name : base.name; set { if (m_go != null) m_go.name = value; else base.name = value; } }
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && !m_destroyed && m_go != null && m_go.activeInHierarchy) EngineLoop.WakeOne(mb);
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_go != null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_onEnabled, m_started;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        Vector3 m_lp;
        Quaternion m_lr = Quaternion.identity;
        Vector3 m_ls = Vector3.one;

        public Vector3 localPosition { get => m_lp; set => m_lp = value; }
        public Quaternion localRotation { get => m_lr; set => m_lr = value.normalized; }
        public Vector3 localScale { get => m_ls; set => m_ls = value; }
        public Vector3 position
        {
            get => m_parent == null ? m_lp : m_parent.TransformPoint(m_lp);
            set => m_lp = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_lr : (m_parent.rotation * m_lr).normalized;
            set => m_lr = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? m_ls : Vector3.Scale(m_parent.lossyScale, m_ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(m_lp, m_lr, m_ls) : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_lp, m_lr, m_ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = m_lp + m_lr * Vector3.Scale(m_ls, p);
            return m_parent == null ? q : m_parent.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            return Vector3.Scale(Inv(m_ls), Quaternion.Inverse(m_lr) * (q - m_lp));
        }
        static Vector3 Inv(Vector3 s) => new Vector3(s.x != 0 ? 1f / s.x : 0f, s.y != 0 ? 1f / s.y : 0f, s.z != 0 ? 1f / s.z : 0f);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here. Unity throws
        /// its own UnityException for an out-of-bounds child.
        /// </summary>
        public Transform GetChild(int i) => m_children[i];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.m_children.FirstOrDefault(c => !c.m_destroyed && c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            if (p != null && p.IsChildOf(this)) throw new InvalidOperationException("A transform cannot be parented under itself.");
            SetParentRaw(p, worldPositionStays);
            EngineLoop.Wake(gameObject);
        }
        internal void SetParentRaw(Transform p, bool worldPositionStays = false)
        {
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                m_ls = p == null ? ws : Vector3.Scale(ws, Inv(p.lossyScale));
            }
        }
    }
}
