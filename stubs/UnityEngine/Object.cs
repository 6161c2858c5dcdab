// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform): GameObjects hold components in a transform hierarchy,
// and MonoBehaviours get Unity's messages as the engine sends them. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        static int nextId;
        readonly int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Unity's "fake null": a destroyed object compares equal to null.
        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), bb = Alive(b);
            if (!aa || !bb) return aa == bb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => instanceId;

        // Destroy is carried out at the end of the frame, as Unity does.
        public static void Destroy(Object obj) { if (Alive(obj)) PlayerLoopHost.pendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }

        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)InstantiateCore(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        static Object InstantiateCore(Object original, Transform parent)
        {
            if (original is GameObject go) return go.Clone(parent);
            if (original is Component c) return c.gameObject.Clone(parent).GetComponent(c.GetType());
            // A plain Object is copied with MemberwiseClone, so its lists and arrays stay shared
            // with the original, unlike Unity, which gives the clone its own copies of serialized
            // fields.
            Object copy = (Object)original.MemberwiseClone();
            copy.destroyed = false;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            // Only components are searched, so asking for GameObject gives an empty array in this
            // stub, unlike Unity, which returns the active GameObjects.
            foreach (GameObject go in GameObject.all)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (type.IsInstanceOfType(c) && (!(c is Behaviour b) || b.enabled)) found.Add(c);
            }
            return found.ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;
        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Every object reports the active scene in this stub, while Unity returns the scene the
        /// object actually belongs to.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            // A Transform type among the components (RectTransform) is the object's transform.
            Type transformType = Array.Find(components, typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            transform = (Transform)Activator.CreateInstance(transformType);
            Attach(transform);
            foreach (Type type in components) if (type != transformType) AddComponent(type);
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            if (before != activeInHierarchy) HierarchyActivationChanged(!before);
        }

        internal void HierarchyActivationChanged(bool nowActive)
        {
            foreach (Component c in components.ToArray())
                if (c is Behaviour b) b.ActivationChanged(nowActive);
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.HierarchyActivationChanged(nowActive);
        }

        void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            // Each component keeps its own copy of the name taken here, so renaming the GameObject
            // later leaves the component's name as it was, unlike Unity, where a component's name
            // is its GameObject's name.
            c.name = name;
            Attach(c);
            if (c is Behaviour b) b.Created();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (!(component is Object o) || o); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in components) if (!c.destroyed && c is T t) results.Add(t);
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) { var all = GetComponentsInChildren<T>(includeInactive); return all.Length > 0 ? all[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(transform, includeInactive, results);
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components) if (!c.destroyed && c is T item) results.Add(item);
            foreach (Transform child in t.children) Collect(child, includeInactive, results);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive GameObjects are searched too in this stub, unlike Unity, whose
            // GetComponentInParent without includeInactive looks only at active ones.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (Component c in components.ToArray())
                if (c is Behaviour b) b.Destroyed(wasActive);
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            transform.SetParent(null);
            all.Remove(this);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, tag = tag };
            copy.activeSelfValue = false;
            CopyInto(copy);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.SetActive(activeSelfValue);
            return copy;
        }

        // Components are copied field by field; references to objects inside the copied
        // hierarchy are pointed at their copies, as Unity's Instantiate does.
        void CopyInto(GameObject copy)
        {
            var map = new Dictionary<Object, Object>(new IdentityComparer());
            CloneTree(this, copy, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Behaviour b) b.Created();
        }

        static void CloneTree(GameObject source, GameObject copy, Dictionary<Object, Object> map)
        {
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var clone = (Component)c.CloneForInstantiate();
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                var childCopy = new GameObject(child.gameObject.name) { layer = child.gameObject.layer, tag = child.gameObject.tag };
                childCopy.activeSelfValue = child.gameObject.activeSelfValue;
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.transform.localPosition = child.localPosition;
                childCopy.transform.localRotation = child.localRotation;
                childCopy.transform.localScale = child.localScale;
                CloneTree(child.gameObject, childCopy, map);
            }
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Only plain Object fields and Object arrays are remapped, so a List of objects still
            // points into the original hierarchy, unlike Unity, which also remaps references
            // inside serialized lists.
            for (Type type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly) continue;
                    object value = field.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(c, mapped);
                    // An array is the copy's own, with elements inside the hierarchy mapped too.
                    else if (value is Object[] array)
                    {
                        var own = (Object[])array.Clone();
                        for (int i = 0; i < own.Length; i++)
                            if (own[i] is Object e && map.TryGetValue(e, out Object element)) own[i] = element;
                        field.SetValue(c, own);
                    }
                }
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        internal virtual Object CloneForInstantiate()
        {
            // Every field is copied, private and non-serialized ones included, and collections are
            // shared rather than duplicated, unlike Unity's Instantiate, which copies only
            // serialized fields.
            var copy = (Component)MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            // Destroying a Transform destroys its whole GameObject in this stub, while Unity
            // refuses to destroy a Transform and logs an error.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (this is Behaviour b) b.Destroyed(gameObject.activeInHierarchy);
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool enabledValue = true;
        internal bool awoken, started, onEnabled;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (awoken && gameObject.activeInHierarchy) SetEnabledState(value);
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledValue && gameObject.activeInHierarchy;

        internal void Created()
        {
            awoken = started = onEnabled = false;
            if (gameObject.activeInHierarchy) Wake();
        }

        void Wake()
        {
            awoken = true;
            PlayerLoopHost.Register(this);
            Messages.Send(this, "Awake");
            if (!destroyed && enabledValue && gameObject.activeInHierarchy) SetEnabledState(true);
        }

        internal void ActivationChanged(bool nowActive)
        {
            if (destroyed) return;
            if (nowActive && !awoken) { Wake(); return; }
            if (awoken && enabledValue) SetEnabledState(nowActive);
        }

        void SetEnabledState(bool value)
        {
            if (onEnabled == value) return;
            onEnabled = value;
            Messages.Send(this, value ? "OnEnable" : "OnDisable");
        }

        internal void Destroyed(bool wasActive)
        {
            if (destroyed) return;
            if (onEnabled) { onEnabled = false; Messages.Send(this, "OnDisable"); }
            if (awoken) Messages.Send(this, "OnDestroy");
            destroyed = true;
            PlayerLoopHost.Unregister(this);
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
    }

    internal sealed class IdentityComparer : IEqualityComparer<Object>
    {
        public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
        public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }

    // Finds and calls Unity's message methods (Awake, Update, ...) by name, as the engine does.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                cache[(type, name)] = found;
                return found;
            }
        }

        internal static void Send(Behaviour target, string name)
        {
            MethodInfo method = Find(target.GetType(), name);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException ?? error); }
        }
    }
}
