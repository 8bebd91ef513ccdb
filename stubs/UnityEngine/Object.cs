// Stand-in for UnityEngine's Object/GameObject/Component/Transform hierarchy (the real engine can't run here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32 }

    public enum PrimitiveType { Cylinder = 2, Cube = 3 }

    public class Object : Il2CppSystem.Object
    {
        private static int _nextId = 1;
        private int _instanceId = _nextId++;
        private string _name = "";
        internal bool destroyed;
        public HideFlags hideFlags;
        public bool dontDestroyOnLoad;

        public Object() { }

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _instanceId;

        /// <summary>
        /// Destruction happens at once here, so the object already reads as null on the next line.
        /// Unity's Destroy waits until the end of the current frame, and only DestroyImmediate acts
        /// at once.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyInternal();
        }
        internal virtual void DestroyInternal() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
            else target.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool place, Vector3 pos, Quaternion rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = CopyOf(original);
                copy._name = original._name + "(Clone)";
                CopyCollections(copy, null);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            foreach (var c in map.Values) RemapFields(c, map);
            if (parent != null) clone.transform.SetParent(parent, false);
            if (place) { clone.transform.position = pos; clone.transform.rotation = rot; }
            // Only Awake is sent to the cloned components, even when the clone is inactive. Unity
            // holds Awake back on inactive clones until they are activated, and follows it with
            // OnEnable for enabled behaviours on active ones.
            foreach (var c in map.Values) if (c is Component comp && !(c is Transform)) Messages.Send(comp, "Awake");
            if (original is GameObject) return clone;
            return map[original];
        }

        internal static Object CopyOf(Object o)
        {
            var c = (Object)o.CopyWithNewPointer();
            c._instanceId = _nextId++;
            return c;
        }

        // Fields of a copy that point into the cloned tree are pointed at the clones; lists and arrays get copies of their own.
        internal static void RemapFields(Object o, Dictionary<Object, Object> map) => CopyCollections(o, map);

        private static void CopyCollections(Object o, Dictionary<Object, Object> map)
        {
            for (Type t = o.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(Component) || t == typeof(GameObject) || t == typeof(Transform)) break;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(o);
                    if (v == null) continue;
                    if (v is Object uo)
                    {
                        if (map != null && map.TryGetValue(uo, out var r)) f.SetValue(o, r);
                    }
                    else if (v is Array arr)
                    {
                        var na = (Array)arr.Clone();
                        if (map != null)
                            for (int i = 0; i < na.Length; i++)
                                if (na.GetValue(i) is Object e && map.TryGetValue(e, out var r)) na.SetValue(r, i);
                        f.SetValue(o, na);
                    }
                    else if (IsCollection(v.GetType()))
                    {
                        var copy = Activator.CreateInstance(v.GetType(), v);
                        if (map != null && copy is IList list)
                            for (int i = 0; i < list.Count; i++)
                                if (list[i] is Object e && map.TryGetValue(e, out var r)) list[i] = r;
                        f.SetValue(o, copy);
                    }
                }
            }
        }

        private static bool IsCollection(Type t)
        {
            for (; t != null; t = t.BaseType)
                if (t.IsGenericType)
                {
                    var g = t.GetGenericTypeDefinition();
                    if (g == typeof(List<>) || g == typeof(Dictionary<,>) || g == typeof(HashSet<>)) return true;
                }
            return false;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var res = new List<T>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) res.Add(g);
                foreach (var c in go.components)
                    if (c is T t && !c.destroyed && (includeInactive || !(c is Behaviour b) || b.enabled)) res.Add(t);
            }
            return res.ToArray();
        }
    }

    // Unity's messages (Awake, OnEnable, OnDisable, OnDestroy) sent to the components that declare them.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();
        public static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!Cache.TryGetValue(key, out var m))
            {
                for (Type t = c.GetType(); t != null && m == null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Cache[key] = m;
            }
            if (m != null) m.Invoke(c, null);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, unlike Unity's CreateInstance,
        /// which calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name; set { if (_gameObject != null) _gameObject.name = value; } }

        public T GetComponent<T>() where T : Component => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : Component => _gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) where T : Component => _gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyInternal()
        {
            // Destroying a Transform is silently ignored here, where Unity logs an error instead.
            // An enabled behaviour also gets only OnDestroy below, without the OnDisable that
            // Unity sends first.
            if (this is Transform) return;
            if (_gameObject != null) _gameObject.components.Remove(this);
            Messages.Send(this, "OnDestroy");
            base.DestroyInternal();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject != null && _gameObject.activeInHierarchy) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        // Every live GameObject (the scene), for the host and FindObjectsOfType.
        public static readonly List<GameObject> All = new List<GameObject>();

        internal List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        private Transform _transform;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types != null && Array.IndexOf(types, typeof(RectTransform)) >= 0;
            _transform = rect ? new RectTransform() : new Transform();
            Attach(_transform);
            All.Add(this);
            if (types != null) foreach (var t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy) NotifyActive(this, value);
        }
        private static void NotifyActive(GameObject go, bool on)
        {
            foreach (var c in go.components.ToArray())
                if (c is Behaviour b && b.enabled) Messages.Send(b, on ? "OnEnable" : "OnDisable");
            foreach (var ch in go._transform.children.ToArray())
                if (ch.gameObject._activeSelf) NotifyActive(ch.gameObject, on);
        }

        private void Attach(Component c)
        {
            c._gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake runs here even when the GameObject is inactive, whereas Unity delays it until
            // the object first becomes active.
            Messages.Send(c, "Awake");
            if (c is Behaviour b && b.enabled && activeInHierarchy) Messages.Send(c, "OnEnable");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in components) if (c is T t) return t;
            return null;
        }
        public T[] GetComponents<T>() where T : Component
        {
            var res = new List<T>();
            foreach (var c in components) if (c is T t) res.Add(t);
            return res.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var res = new List<T>();
            Collect(this, includeInactive, res);
            return res.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> res) where T : Component
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t) res.Add(t);
            foreach (var ch in go._transform.children) Collect(ch.gameObject, includeInactive, res);
        }
        public T GetComponentInParent<T>() where T : Component => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) where T : Component
        {
            var all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) where T : Component
        {
            var res = new List<T>();
            for (Transform t = _transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components) if (c is T x) res.Add(x);
            }
            return res.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Only a MeshRenderer and a collider are added. Unity's primitives also get a
            // MeshFilter holding the built-in mesh.
            var mr = go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); mr.localBoundsSize = Vector3.one; break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); mr.localBoundsSize = new Vector3(1, 2, 1); break;
            }
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        internal override void DestroyInternal()
        {
            foreach (var ch in _transform.children.ToArray()) ch.gameObject.DestroyInternal();
            if (_transform.parent != null) _transform.parent.children.Remove(_transform);
            foreach (var c in components.ToArray())
            {
                if (c is Behaviour b && b.enabled && activeInHierarchy) Messages.Send(c, "OnDisable");
                Messages.Send(c, "OnDestroy");
                c.destroyed = true;
            }
            components.Clear();
            All.Remove(this);
            base.DestroyInternal();
        }

        // Deep copy of a GameObject tree: components copied memberwise, children cloned and re-parented.
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)CopyOf(src);
            go.components = new List<Component>();
            map[src] = go;
            foreach (var c in src.components)
            {
                var cc = (Component)CopyOf(c);
                cc._gameObject = go;
                go.components.Add(cc);
                map[c] = cc;
                if (c == src._transform) go._transform = (Transform)cc;
            }
            var t = go._transform;
            t.children = new List<Transform>();
            t._parent = null;
            All.Add(go);
            foreach (var ch in src._transform.children)
            {
                var cg = CloneTree(ch.gameObject, map);
                cg._transform._parent = t;
                t.children.Add(cg._transform);
            }
            return go;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            if (_parent != null) _parent.children.Remove(this);
            _parent = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0 ? scale.x / ps.x : scale.x, ps.y != 0 ? scale.y / ps.y : scale.y, ps.z != 0 ? scale.z / ps.z : scale.z);
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(localScale.x != 0 ? v.x / localScale.x : v.x, localScale.y != 0 ? v.y / localScale.y : v.y, localScale.z != 0 ? v.z / localScale.z : v.z);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
