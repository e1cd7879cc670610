// Stand-in for UnityEngine: GameObject with its components, active state and primitives.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        // A prefab asset (registered with Resources or made by Engine.MakePrefab): not in the scene.
        internal bool m_isAsset;
        // Set while Instantiate builds a copy, so nothing wakes before the copy is complete.
        internal bool m_building;
        private int m_layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, params Type[] components)
            : this(name, components != null && Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t)))
        {
            if (components == null) return;
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t))
                    AddComponent(t);
        }

        internal GameObject(string name, bool rect)
        {
            m_name = name ?? "";
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Engine.RegisterGameObject(this);
            Engine.RegisterComponent(m_transform);
        }

        public Transform transform => m_transform;

        public int layer
        {
            get => m_layer;
            set
            {
                if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                m_layer = value;
            }
        }

        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_transform; t != null; t = t.m_parent)
                {
                    var go = t.m_gameObject;
                    if (go.m_destroyed || !go.m_activeSelf || go.m_isAsset || go.m_building) return false;
                }
                return true;
            }
        }

        // Like activeInHierarchy, but a prefab's own objects count by their activeSelf (the child and
        // parent searches find components on prefabs the way they do on live objects).
        internal bool activeInHierarchyOrPrefab
        {
            get
            {
                for (var t = m_transform; t != null; t = t.m_parent)
                {
                    var go = t.m_gameObject;
                    if (go.m_destroyed || !go.m_activeSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) Engine.ActivationChanged(this, after);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType))
                throw new ArgumentException("AddComponent: " + componentType + " is not a Component");
            if (componentType.IsAbstract) throw new ArgumentException("AddComponent: " + componentType + " is abstract");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform)) return MakeRectTransform();
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null)
                        AddComponent(rt);
            var c = AddComponentInternal(componentType);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        // As in the engine, adding a RectTransform turns the plain Transform into one (same place in the hierarchy).
        private RectTransform MakeRectTransform()
        {
            if (m_transform is RectTransform existing) return existing;
            var old = m_transform;
            var rt = new RectTransform { m_gameObject = this };
            rt.CopyPoseFrom(old);
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (var child in old.m_children)
            {
                child.m_parent = rt;
                rt.m_children.Add(child);
            }
            old.m_children.Clear();
            old.m_parent = null;
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.m_destroyed = true;
            Engine.ReplaceComponent(old, rt);
            return rt;
        }

        internal Component AddComponentInternal(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Engine.RegisterComponent(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
                if (c is T t && !c.m_destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (var c in m_components)
                if (c.GetType().Name == type && !c.m_destroyed) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_components)
                if (c is T t && !c.m_destroyed) results.Add(t);
        }

        public T GetComponentInChildren<T>(bool includeInactive) => m_transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_transform.GetComponentsInChildren<T>(includeInactive);

        // Active objects only; a path "a/b" is looked up from the roots.
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.IndexOf('/') >= 0)
            {
                var path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (var go in Engine.SceneObjectsSnapshot())
                {
                    if (go.m_transform.m_parent != null || go.m_name != first || !go.activeInHierarchy) continue;
                    var t = slash < 0 ? go.m_transform : go.m_transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var go in Engine.SceneObjectsSnapshot())
                if (go.m_name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var asm = typeof(GameObject).Assembly;
            // The MeshFilter is added here without a mesh, unlike Unity, which fills it with the
            // primitive's own mesh.
            var filter = asm.GetType("UnityEngine.MeshFilter");
            var renderer = asm.GetType("UnityEngine.MeshRenderer");
            if (filter != null) go.AddComponent(filter);
            if (renderer != null) go.AddComponent(renderer);
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                // Plane and Quad get a flat BoxCollider in this stub, unlike Unity, which gives
                // both a MeshCollider.
                case PrimitiveType.Plane:
                    go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f);
                    break;
                case PrimitiveType.Quad:
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
                    break;
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }
    }
}
