// Stand-in for UnityEngine: Object with the engine's null rule, destroy, find and instantiate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int s_nextId;
        internal int m_id = ++s_nextId;
        internal bool m_destroyed;
        internal bool m_dontDestroyOnLoad;
        internal string m_name = "";

        public string name
        {
            get => GetNameInternal();
            set => SetNameInternal(value);
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetNameInternal() => m_name;
        internal virtual void SetNameInternal(string value) => m_name = value ?? "";

        public int GetInstanceID() => m_id;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other == null) return m_destroyed;
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode() => m_id;

        public override string ToString() => m_name + " (" + GetType().FullName + ")";

        internal Object ShallowCloneInternal()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_id = ++s_nextId;
            copy.m_destroyed = false;
            return copy;
        }

        // Destroy takes effect at the end of the current frame (or after t seconds).
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// The allowDestroyingAssets argument is ignored in this stub, unlike Unity, which refuses
        /// to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
            else target.m_dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)Cloner.Clone(original, parent, true, position, rotation);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// The sortMode argument is ignored here, so results come in whatever order Engine.FindAll
        /// yields them, whereas Unity sorts them by instance ID when InstanceID is given.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            foreach (var o in Engine.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include))
                result.Add((T)o);
            return result.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (var o in Engine.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include))
                return (T)o;
            return null;
        }
    }
}
