// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, scenes), for running Fish Warden without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    // As in Unity, AddComponent first adds the components a type requires (a RectTransform replaces the Transform).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }

    public class Object
    {
        static int _nextId;
        // Every live Object, in creation order: the "loaded" world that the Find functions search.
        internal static readonly List<Object> Live = new List<Object>();
        int _id;
        internal bool _destroyed;
        string _name = "";

        public Object() { _id = ++_nextId; Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => (object)o != null && !o._destroyed;
        /// <summary>
        /// Any two dead Objects compare equal here, even distinct ones; when neither reference is
        /// null, Unity compares instance IDs, so two different destroyed Objects are unequal there,
        /// though each still equals null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;

        // --- destruction ---
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// Both Destroy overloads act at once, and this one ignores t; Unity delays Destroy until
        /// the end of the current frame, or until t seconds have passed, so in this stub the object
        /// is already dead on the next line.
        /// </summary>
        public static void Destroy(Object obj, float t) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform t: break; // Unity refuses to destroy a Transform on its own
                case Component c: c.DestroyComponent(); break;
                default: obj.MarkDestroyed(); break;
            }
        }
        internal void MarkDestroyed() { _destroyed = true; Live.Remove(this); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._scene = Scene.DontDestroy;
        }

        // --- searching the live world ---
        static IEnumerable<Component> SceneComponents(Type t, bool includeInactive) =>
            Live.OfType<Component>().Where(c => t.IsInstanceOfType(c) && c.gameObject != null
                && (includeInactive || c.gameObject.activeInHierarchy));
        static IEnumerable<Object> SceneObjects(Type t, bool includeInactive) =>
            typeof(Component).IsAssignableFrom(t) ? SceneComponents(t, includeInactive)
            : t == typeof(GameObject) ? Live.OfType<GameObject>().Where(g => includeInactive || g.activeInHierarchy)
            : Live.Where(t.IsInstanceOfType);

        public static T FindAnyObjectByType<T>() where T : Object => (T)SceneObjects(typeof(T), false).FirstOrDefault();
        public static Object FindAnyObjectByType(Type type) => SceneObjects(type, false).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort = FindObjectsSortMode.None) where T : Object
        {
            var all = SceneObjects(typeof(T), inactive == FindObjectsInactive.Include).Cast<T>();
            if (sort == FindObjectsSortMode.InstanceID) all = all.OrderBy(o => o.GetInstanceID());
            return all.ToArray();
        }

        // --- instantiation ---
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) => Clone(original, parent, worldPositionStays, null);

        // Assets (skins, materials, textures) are copied by CloneAsset; a GameObject or Component copies the whole GameObject tree.
        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? place)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = GameObject.CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            var t = clone.transform; var st = srcGo.transform;
            if (place.HasValue) { t.SetParent(parent, false); t.position = place.Value.Item1; t.rotation = place.Value.Item2; }
            else if (parent != null)
            {
                if (worldStays) { var p = st.position; var r = st.rotation; t.SetParent(parent, false); t.position = p; t.rotation = r; }
                else t.SetParent(parent, false);
            }
            else if (st.parent != null) { t.position = st.position; t.rotation = st.rotation; }
            foreach (var (from, to) in map.Where(kv => kv.Key is Component).Select(kv => ((Component)kv.Key, (Component)kv.Value)).ToList())
                Copier.CopyFields(from, to, map);
            clone.WakeTree();
            return (Object)map[original];
        }

        // An asset copy: a new Object (new id, registered) whose fields are the original's; overridden where an asset owns parts.
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId; copy._destroyed = false; Live.Add(copy);
            return copy;
        }
    }

    // Copies a component's fields into its clone as Unity's serializer would: references into the copied tree point at the copies,
    // other Objects are shared, lists/arrays and plain classes are copied, delegates (runtime listeners) are not carried over.
    static class Copier
    {
        static readonly object Keep = new object();
        static readonly HashSet<Type> EngineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform) };

        /// <summary>
        /// Copies every instance field, private ones without SerializeField included; Unity's
        /// Instantiate copies only serialized fields and leaves the clone's other fields as its
        /// constructor and field initializers set them.
        /// </summary>
        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && !EngineBases.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    var v = CopyValue(f.GetValue(from), map);
                    if (v != Keep) f.SetValue(to, v);
                }
            if (from is Behaviour bf && to is Behaviour bt) bt._enabled = bf._enabled;
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Type || v is Delegate) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (map.TryGetValue(v, out var done)) return done;
            if (t.IsValueType) return v; // structs are copied by value
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length); map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t); map[v] = list;
                foreach (var e in (IList)v) if (!(e is Delegate)) list.Add(CopyValue(e, map));
                return list;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return Keep; // not serialized: the copy keeps what its constructor made
            var obj = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = obj;
            CopyFields(v, obj, map);
            return obj;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        bool _activeSelf = true;
        internal Scene _scene = Scene.Main;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = components.Any(c => typeof(RectTransform).IsAssignableFrom(c)) ? new RectTransform() : new Transform();
            Attach(t);
            foreach (var c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }
        GameObject(bool bare) { }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public Scene scene => _destroyed ? default : transform.root.gameObject._scene;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed) return;
            var before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            _activeSelf = value;
            if (value) WakeTree();
            else foreach (var b in before) if (!b.isActiveAndEnabled && b._onEnabled) { b._onEnabled = false; b.Call("OnDisable"); }
        }

        IEnumerable<MonoBehaviour> Behaviours(bool children) =>
            (children ? GetComponentsInChildren<MonoBehaviour>(true) : GetComponents<MonoBehaviour>());

        // Awake (once) and OnEnable for every behaviour that has become active, as Unity does on activation.
        internal void WakeTree()
        {
            foreach (var b in Behaviours(true).ToList())
            {
                if (!b.gameObject.activeInHierarchy || b._destroyed) continue;
                if (!b._awoken) { b._awoken = true; b.Call("Awake"); }
                if (b._enabled && !b._onEnabled && !b._destroyed) { b._onEnabled = true; b.Call("OnEnable"); }
            }
        }

        void Attach(Component c) { c._gameObject = this; _components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return typeof(RectTransform).IsAssignableFrom(type) ? (transform as RectTransform ?? ToRect()) : transform;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (need != null && need != type && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy)
            {
                b._awoken = true; b.Call("Awake");
                if (b._enabled && !b._destroyed) { b._onEnabled = true; b.Call("OnEnable"); }
            }
            return c;
        }

        // Unity swaps a Transform for a RectTransform when a UI component needs one.
        RectTransform ToRect()
        {
            var old = transform; var rt = new RectTransform { name = name };
            rt._gameObject = this; rt._parent = old._parent; rt._children.AddRange(old._children);
            rt._localPosition = old._localPosition; rt._localRotation = old._localRotation; rt._localScale = old._localScale;
            foreach (var ch in rt._children) ch._parent = rt;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            _components[0] = rt; old.MarkDestroyed();
            return rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => _components.Where(c => !c._destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.GetComponents<T>());
                foreach (var ch in g.transform._children.ToList()) Walk(ch.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        internal void DestroyTree()
        {
            if (_destroyed) return;
            foreach (var ch in transform._children.ToList()) ch.gameObject.DestroyTree();
            foreach (var b in GetComponents<MonoBehaviour>())
            {
                if (b._onEnabled) { b._onEnabled = false; b.Call("OnDisable"); }
                if (b._awoken) b.Call("OnDestroy");
            }
            transform.SetParent(null, false);
            foreach (var c in _components.ToList()) c.MarkDestroyed();
            MarkDestroyed();
        }

        // Copies this GameObject and its children; map records original -> copy for every GameObject and Component.
        internal static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(true) { name = src.name };
            go._activeSelf = src._activeSelf; go.layer = src.layer; go.hideFlags = src.hideFlags;
            map[src] = go;
            var st = src.transform;
            var t = st is RectTransform srt
                ? new RectTransform { _anchorMin = srt._anchorMin, _anchorMax = srt._anchorMax, _pivot = srt._pivot, _sizeDelta = srt._sizeDelta, _anchoredPosition = srt._anchoredPosition }
                : new Transform();
            t._localPosition = st._localPosition; t._localRotation = st._localRotation; t._localScale = st._localScale;
            go.Attach(t); map[st] = t;
            foreach (var c in src._components.Skip(1).Where(c => !c._destroyed))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (copy is Behaviour b) b._enabled = ((Behaviour)c)._enabled;
                go.Attach(copy); map[c] = copy;
            }
            foreach (var ch in st._children.ToList())
            {
                var cc = CloneTree(ch.gameObject, map);
                cc.transform._parent = t; t._children.Add(cc.transform);
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (this is MonoBehaviour b)
            {
                if (b._onEnabled) { b._onEnabled = false; b.Call("OnDisable"); }
                if (b._awoken) b.Call("OnDestroy");
            }
            _gameObject?._components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour b && gameObject != null && gameObject.activeInHierarchy)
                {
                    if (value) { if (!b._awoken) { b._awoken = true; b.Call("Awake"); } if (!b._onEnabled) { b._onEnabled = true; b.Call("OnEnable"); } }
                    else if (b._onEnabled) { b._onEnabled = false; b.Call("OnDisable"); }
                }
            }
        }
        public bool isActiveAndEnabled => !_destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    // Drives animation in Unity; here it only exists to be found, disabled and removed.
    public class Animator : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = (object)p != null && !p._destroyed ? p : null;
            _parent?._children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public int GetSiblingIndex() => _parent != null ? _parent._children.IndexOf(this) : 0;
        public void SetSiblingIndex(int i) { if (_parent == null) return; _parent._children.Remove(this); _parent._children.Insert(Math.Max(0, Math.Min(i, _parent._children.Count)), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        internal virtual Vector3 LocalPos { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 position
        {
            get => _parent == null ? LocalPos : _parent.TransformPoint(LocalPos);
            set => LocalPos = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = LocalPos + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var p = _parent == null ? w : _parent.InverseTransformPoint(w);
            var v = Quaternion.Inverse(_localRotation) * (p - LocalPos);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
    }

    public class RectTransform : Transform
    {
        internal Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f), _sizeDelta = new Vector2(100, 100), _anchoredPosition;
        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set { var d = value - offsetMin; _sizeDelta -= d; _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot); }
        }
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set { var d = value - offsetMax; _sizeDelta += d; _anchoredPosition += Vector2.Scale(d, _pivot); }
        }
        // The size is the parent's rect spread over the anchors plus sizeDelta, as Unity computes it (no layout engine).
        public Rect rect
        {
            get
            {
                var parentSize = _parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = Vector2.Scale(parentSize, _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }
        // Under a RectTransform parent the position follows the anchors and anchoredPosition, as Unity places it.
        Vector2 AnchorPoint()
        {
            var pr = ((RectTransform)_parent).rect;
            return new Vector2(pr.xMin + pr.width * (_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x),
                               pr.yMin + pr.height * (_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y));
        }
        internal override Vector3 LocalPos
        {
            get { if (!(_parent is RectTransform)) return _localPosition; var a = AnchorPoint() + _anchoredPosition; return new Vector3(a.x, a.y, _localPosition.z); }
            set { _localPosition = value; if (_parent is RectTransform) _anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint(); }
        }
        // Corners in world space: bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the instance; Unity's CreateInstance also calls the new object's Awake
        /// and OnEnable, which this stub does not call.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal static readonly Scene Main = new Scene { _handle = 1, _name = "Main" };
        internal static readonly Scene DontDestroy = new Scene { _handle = 2, _name = "DontDestroyOnLoad" };
        int _handle; string _name;
        public string name => _name;
        public bool isLoaded => _handle != 0;
        public bool IsValid() => _handle != 0;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object o) => o is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
    }
}
