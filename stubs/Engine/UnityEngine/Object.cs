// Stand-in of the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour): objects in a hierarchy, components and their life, as the mod uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        /// <summary>
        /// worldPositionStays is never read. The copy always keeps the source's local position,
        /// rotation and scale under the new parent, whereas Unity, when the flag is true, adjusts
        /// them so the copy's world pose matches the original's.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = GameObject.Clone(source, parent);
            copy.name = source.name + "(Clone)";
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, parent);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, (Transform)null);

        /// <summary>
        /// Destruction happens at once, with OnDisable and OnDestroy sent during this call. Unity
        /// delays the actual destroy until after the current Update loop, so there the object still
        /// tests as alive for the rest of that frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            SceneManager.AllObjects().Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in SceneManager.AllObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (typeof(T) == typeof(GameObject)) return go as T;
                foreach (Component c in go.components)
                    if (c is T t && (includeInactive || !(c is Behaviour b) || b.enabled)) return t;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;
        public Scene scene { get; internal set; }

        public GameObject() : this("New Game Object") { }
        /// <summary>A RectTransform among the types takes the Transform's place, as in Unity.</summary>
        public GameObject(string name, params Type[] components)
            : this(name, components.Contains(typeof(RectTransform)), SceneManager.GetActiveScene())
        {
            foreach (Type t in components.Where(t => t != typeof(RectTransform))) AddComponent(t);
        }
        internal static GameObject CreateIn(Scene scene, string name, Transform parent)
        {
            var go = new GameObject(name, true, scene);
            if (parent) go.transform.SetParentInternal(parent);
            return go;
        }
        internal void SetActiveInternal(bool value) => _activeSelf = value;
        internal Component AddComponentUnactivated(Type type) => AddComponentInternal(type);

        GameObject(string name, bool rectTransform, Scene scene)
        {
            this.name = name;
            AddComponentInternal(rectTransform ? typeof(RectTransform) : typeof(Transform));
            this.scene = scene;
            scene.data.roots.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) transform.PropagateActive(activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = AddComponentInternal(type);
            if (activeInHierarchy) c.Activate(true);
            return c;
        }
        Component AddComponentInternal(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }
        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && activeInHierarchy && b.enabled) b.SendMessageSafe("OnDisable");
            c.SendMessageSafe("OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public static GameObject Find(string name)
        {
            foreach (GameObject go in SceneManager.AllObjects())
                if (go.activeInHierarchy && (go.name == name || (name.Contains("/") && go.transform.Path() == name.TrimStart('/'))))
                    return go;
            return null;
        }

        internal void MoveToScene(Scene target)
        {
            scene.data.roots.Remove(this);
            foreach (Transform t in transform.SelfAndDescendants()) t.gameObject.scene = target;
            target.data.roots.Add(this);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) transform.PropagateActive(false);
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList())
            {
                c.SendMessageSafe("OnDestroy");
                c.destroyed = true;
            }
            destroyed = true;
            if (transform.parent != null) transform.parent.children.Remove(transform);
            else scene.data.roots.Remove(this);
        }

        /// <summary>Copies a whole hierarchy, its components and their fields; references inside the copy point into the copy.</summary>
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, parent, map);
            foreach (var pair in map)
                if (pair.Value is Component c) RemapFields(c, map);
            if (copy.activeInHierarchy) copy.transform.PropagateActive(true);
            return copy;
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            Scene scene = parent ? parent.gameObject.scene : SceneManager.GetActiveScene();
            var copy = new GameObject(source.name, source.transform is RectTransform, scene) { _activeSelf = source._activeSelf };
            map[source] = copy;
            Transform t = copy.transform;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            map[source.transform] = t;
            if (parent) t.SetParentInternal(parent);
            foreach (Component c in source.components.Skip(1))
            {
                // MemberwiseClone copies every field, including private and non-serialized ones,
                // and RemapFields then repoints references. Unity's Instantiate copies only
                // serialized fields and leaves the others at the values set by the constructor and
                // field initializers.
                Component cc = (Component)c.CloneShallow();
                cc.gameObject = copy;
                cc.destroyed = false;
                if (cc is Behaviour b) b.awoken = b.started = false;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children.ToList())
                CloneTree(child.gameObject, t, map);
            return copy;
        }

        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    else if (v is Events.UnityEventBase e) f.SetValue(c, e.Copy());
                    else if (v is IList list && !(v is Array) && v.GetType().IsGenericType) f.SetValue(c, Activator.CreateInstance(v.GetType(), list));
                    else if (v is Array arr) f.SetValue(c, arr.Clone());
                }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal object CloneShallow() => MemberwiseClone();

        internal virtual void Activate(bool active) { }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool HasMessage(string message) => FindMessage(message) != null;
        MethodInfo FindMessage(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = GetType(); t != null && m == null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            return m;
        }
        /// <summary>Calls a Unity message (Awake, Start, Update...) as the engine does; an exception is logged, not thrown.</summary>
        internal void SendMessageSafe(string message)
        {
            MethodInfo m = FindMessage(message);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool awoken, started;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && awoken) SendMessageSafe(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;

        internal override void Activate(bool active)
        {
            if (active)
            {
                if (!awoken) { awoken = true; EngineLoop.Register(this); SendMessageSafe("Awake"); }
                if (_enabled && !destroyed) SendMessageSafe("OnEnable");
            }
            else if (_enabled && awoken) SendMessageSafe("OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;
        public Vector3 position
        {
            // Neither the getter nor the setter applies the parent's scale, so under a parent
            // whose scale is not one, position differs from Unity, which includes lossyScale. For
            // example, a child at local (1,0,0) under a parent scaled 2 reports world x as the
            // parent's x plus 1 here, but plus 2 in Unity.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored and local values are kept unchanged. So SetParent(p) and
        /// SetParent(p, true) both behave like Unity's SetParent(p, false), the form that does not
        /// recompute local values to keep the world pose.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            SetParentInternal(p);
            if (was != gameObject.activeInHierarchy) PropagateActive(gameObject.activeInHierarchy);
        }
        internal void SetParentInternal(Transform p)
        {
            if (_parent != null) _parent.children.Remove(this);
            else gameObject.scene.data.roots.Remove(gameObject);
            _parent = p;
            if (p != null)
            {
                p.children.Add(this);
                foreach (Transform t in SelfAndDescendants()) t.gameObject.scene = p.gameObject.scene;
            }
            else gameObject.scene.data.roots.Add(gameObject);
        }

        public Transform GetChild(int index) => children[index];
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
        public void SetSiblingIndex(int index)
        {
            // For a root object this returns without any change. Unity would instead reorder the
            // root among the scene's root objects.
            List<Transform> list = _parent != null ? _parent.children : null;
            if (list == null) return;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            if (d.magnitude > 0) rotation = Quaternion.LookRotation(d);
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform c in children.ToList())
                foreach (Transform d in c.SelfAndDescendants()) yield return d;
        }
        internal string Path() => _parent == null ? name : _parent.Path() + "/" + name;

        internal void PropagateActive(bool active)
        {
            foreach (Component c in gameObject.components.ToList()) c.Activate(active);
            foreach (Transform child in children.ToList())
                if (child.gameObject.activeSelf) child.PropagateActive(active);
        }

        public new T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public new T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform c in t.children) Collect(c, found, includeInactive);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 sizeDelta { get; set; }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
    }
}
