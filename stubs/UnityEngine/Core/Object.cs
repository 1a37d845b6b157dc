// Stand-in for UnityEngine.Object and UnityEngine.SceneManagement.Scene: a destroyed object compares equal
// to null; Destroy waits for the end of the frame; Instantiate and the Find* searches go through the engine host.
using System.Collections.Generic;
using UnityEngine.Host;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3 }

    public class Object
    {
        internal bool destroyed;
        string objName = "";

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : objName;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else objName = value; }
        }

        static bool Dead(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        internal Object ShallowClone() { var o = (Object)MemberwiseClone(); o.destroyed = false; return o; }

        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// Any object's GameObject is flagged here, child or root, unlike Unity, which only keeps
        /// root GameObjects across loads and warns when given a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is not null) go.dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Engine.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Engine.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Engine.Clone(original, parent, false, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (T t in Engine.Find<T>(includeInactive, false)) return t;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => new List<T>(Engine.Find<T>(includeInactive, false)).ToArray();
        /// <summary>
        /// sortMode is ignored; since this stub's enum only has None, the result matches Unity's
        /// unsorted search for that value.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one scene ("Game"); objects kept across loads sit in "DontDestroyOnLoad"; assets have none.</summary>
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
        public bool IsValid() => name != null;
    }
}
