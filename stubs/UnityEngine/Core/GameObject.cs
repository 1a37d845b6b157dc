// Stand-in for UnityEngine's GameObject, Component and Behaviour: a GameObject holds its components (the
// Transform first); activation, enabling and adding run the lifecycle through the engine host.
using System;
using System.Collections.Generic;
using UnityEngine.Host;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, asset, dontDestroy;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
            transform = (Transform)Engine.Create(typeof(Transform), this);
            components.Add(transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        /// <summary>Raw form for Instantiate: starts inactive so nothing wakes before the copy is done.</summary>
        internal GameObject(string name, bool rectTransform) : this(name)
        {
            active = false;
            if (rectTransform) Engine.ToRect(this);
        }

        public Transform transform { get; internal set; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public Scene scene => IsAsset ? default : new Scene(transform.root.gameObject.dontDestroy ? "DontDestroyOnLoad" : "Game");
        internal bool IsAsset => transform.root.gameObject.asset;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; ; t = t.parent)
                {
                    if (!t.gameObject.active) return false;
                    if (t.parent is null) return !t.gameObject.asset;
                }
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (activeInHierarchy != was) Engine.Cascade(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform)) return Engine.ToRect(this);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = Engine.Create(type, this);
            components.Add(c);
            c.OnEngineAdded();
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in components) if (c.GetType().Name == type) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = new List<T>();
            Collect(transform, includeInactive, all, true);
            return all.Count > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var all = new List<T>();
            Collect(transform, includeInactive, all, false);
            return all.ToArray();
        }

        static bool Collect<T>(Transform t, bool includeInactive, List<T> into, bool first)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return false;
            foreach (Component c in t.gameObject.components)
                if (c is T x) { into.Add(x); if (first) return true; }
            for (int i = 0; i < t.children.Count; i++)
                if (Collect(t.children[i], includeInactive, into, first) && first) return true;
            return false;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T x && x != null) return x;
            return default;
        }

        /// <summary>The first active object with this name, or at this path ("a/b", "/root/b").</summary>
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split('/');
            foreach (GameObject go in Engine.objects)
            {
                if (go.destroyed || go.name != parts[^1] || !go.activeInHierarchy) continue;
                Transform t = go.transform;
                int i = parts.Length - 2;
                for (; i >= 0 && t.parent is not null && t.parent.name == parts[i]; i--) t = t.parent;
                if (i < 0 && (name[0] != '/' || t.parent is null)) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        protected Component() { gameObject = Engine.creatingFor; }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        /// <summary>Called by the engine right after the component is added (and after Instantiate copies it).</summary>
        internal virtual void OnEngineAdded() { }
        /// <summary>Called by the engine when the component or its object is destroyed.</summary>
        internal virtual void OnEngineDestroyed() { }
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb && mb.awoken && gameObject.activeInHierarchy)
                {
                    if (value) Engine.Enable(mb); else Engine.Call(mb, Engine.Info(mb).OnDisable);
                }
            }
        }
    }
}
