// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour (UnityEngine.CoreModule).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public partial class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int nextId = 1;
        internal bool destroyed;
        int instanceId;
        string objName = "";
        public HideFlags hideFlags;

        public Object() { instanceId = nextId++; Live.Add(this); }

        public virtual string name { get => objName; set => objName = value; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));
        public override int GetHashCode() => instanceId;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) { if (!IsNull(obj)) Engine.ScheduleDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }

        /// <summary>
        /// A child object passed here marks its root to survive, where Unity accepts only root
        /// objects or their components and otherwise just logs a warning.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.dontDestroy = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        /// <summary>
        /// Every live, undestroyed object of the type matches, meshes and materials included;
        /// Unity's FindObjectsOfType leaves assets out.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
            => Live.Where(o => !o.destroyed && type.IsInstanceOfType(o) && (includeInactive || IsActiveObject(o))).ToArray();
        static bool IsActiveObject(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Behaviour b) return b.isActiveAndEnabled;
            if (o is Component c) return c.gameObject.activeInHierarchy;
            return true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var clone = Instantiate<T>(original);
            GameObject go = clone as GameObject ?? (clone as Component)?.gameObject;
            go?.transform.SetParent(parent, worldPositionStays);
            return clone;
        }
        public static Object Instantiate(Object original)
        {
            if (original is GameObject g) return g.CloneTree();
            if (original is Component c)
            {
                var go = c.gameObject.CloneTree();
                int idx = c.gameObject.components.IndexOf(c);
                return go.components[idx];
            }
            var o = original.CloneObject();
            o.name = original.name + "(Clone)";
            return o;
        }
        internal virtual Object CloneObject()
        {
            var o = (Object)MemberwiseClone();
            o.instanceId = nextId++;
            Live.Add(o);
            return o;
        }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal bool dontDestroy;
        internal Scene sceneRef = SceneManager.activeScene;
        /// <summary>
        /// Any string is accepted as a tag and CompareTag just tests string equality; Unity rejects
        /// tags missing from the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; AddTransform(new Transform()); }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddTransform(components.Any(t => typeof(Transform).IsAssignableFrom(t)) ? (Transform)Activator.CreateInstance(components.First(t => typeof(Transform).IsAssignableFrom(t))) : new Transform());
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        void AddTransform(Transform t) { t.gameObjectRef = this; components.Add(t); }

        public Transform transform => (Transform)components[0];
        public Scene scene => transform.parent != null ? transform.root.gameObject.scene : (dontDestroy ? SceneManager.dontDestroyScene : sceneRef);
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.HierarchyActiveChanged(this, now);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                var old = transform;
                if (componentType.IsInstanceOfType(old)) return old;
                var nt = (Transform)Activator.CreateInstance(componentType);
                nt.gameObjectRef = this;
                nt.CopyFrom(old);
                components[0] = nt;
                old.destroyed = true; Live.Remove(old);
                return nt;
            }
            var c = (Component)Activator.CreateInstance(componentType);
            c.gameObjectRef = this;
            components.Add(c);
            Engine.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectChildren(this, type, includeInactive, list);
            return list.ToArray();
        }
        static void CollectChildren(GameObject g, Type type, bool includeInactive, List<Component> list)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            list.AddRange(g.GetComponents(type));
            foreach (var ch in g.transform.children.ToArray()) CollectChildren(ch.gameObject, type, includeInactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive) => GetComponentsInParent(type, includeInactive).FirstOrDefault();
        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents(type));
            return list.ToArray();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
            if (activeInHierarchy)
                foreach (var b in components.OfType<MonoBehaviour>().ToArray()) if (b.enabled) Engine.Disable(b);
            var t = transform;
            t.SetParentRaw(null);
            foreach (var c in Enumerable.Reverse(components.ToArray())) c.DestroyCore(false);
            base.DestroyNow();
        }

        internal GameObject CloneTree()
        {
            var g = new GameObject(name + "(Clone)");
            g.tag = tag; g.layer = layer; g.activeSelfFlag = false;
            var map = new Dictionary<object, object>();
            CopyInto(g, map);
            foreach (var c in g.AllComponentsInTree()) c.RemapRefs(map);
            g.activeSelfFlag = activeSelfFlag;
            if (g.activeInHierarchy) Engine.HierarchyActiveChanged(g, true);
            return g;
        }
        IEnumerable<Component> AllComponentsInTree()
        {
            foreach (var c in components) yield return c;
            foreach (var ch in transform.children) foreach (var c in ch.gameObject.AllComponentsInTree()) yield return c;
        }
        void CopyInto(GameObject g, Dictionary<object, object> map)
        {
            map[this] = g;
            if (g.transform.GetType() != transform.GetType()) g.AddComponent(transform.GetType());
            g.transform.CopyLocal(transform);
            map[transform] = g.transform;
            foreach (var c in components.Skip(1))
            {
                // Components are duplicated with MemberwiseClone, so every field carries over,
                // serialized or not, and lists or arrays stay shared with the original; Unity
                // copies only serialized fields and gives the clone its own collections.
                var nc = (Component)c.CloneObject();
                nc.gameObjectRef = g;
                nc.ResetForClone();
                g.components.Add(nc);
                map[c] = nc;
            }
            foreach (var ch in transform.children)
            {
                var cg = new GameObject(ch.gameObject.name);
                cg.tag = ch.gameObject.tag; cg.layer = ch.gameObject.layer; cg.activeSelfFlag = ch.gameObject.activeSelfFlag;
                cg.transform.SetParentRaw(g.transform);
                ch.gameObject.CopyInto(cg, map);
            }
        }
    }

    public partial class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef.transform;
        public override string name { get => gameObjectRef != null ? gameObjectRef.name : base.name; set { if (gameObjectRef != null) gameObjectRef.name = value; else base.name = value; } }
        public bool CompareTag(string t) => gameObject.tag == t;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (this is Transform) { gameObject.DestroyNow(); return; }
            DestroyCore(true);
        }
        internal void DestroyCore(bool remove)
        {
            if (destroyed) return;
            if (remove && this is MonoBehaviour mb && mb.enabled && gameObject.activeInHierarchy) Engine.Disable(mb);
            if (this is MonoBehaviour m2) Engine.Destroyed(m2);
            if (remove) gameObjectRef?.components.Remove(this);
            base.DestroyNow();
        }
        internal virtual void ResetForClone() { }
        /// <summary>
        /// Only fields that point straight at an object of the copied tree are retargeted, and
        /// readonly fields are skipped; references held inside lists or arrays keep pointing at the
        /// original, whereas Unity remaps serialized references there too.
        /// </summary>
        internal void RemapRefs(Dictionary<object, object> map)
        {
            for (var t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType || f.IsInitOnly) continue;
                    var v = f.GetValue(this);
                    if (v != null && map.TryGetValue(v, out var nv)) f.SetValue(this, nv);
                }
        }
    }

    public partial class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                {
                    if (value) Engine.Enable(mb); else Engine.Disable(mb);
                }
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledFlag && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnableCalled;

        internal override void ResetForClone() { awoken = started = onEnableCalled = false; }

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(routine, this);
        public void StopAllCoroutines() => Engine.StopAllRoutines(this);
    }
}
