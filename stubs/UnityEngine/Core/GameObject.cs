// Stand-in for Unity's GameObject: components, activation (with the lifecycle messages), tags, layers, Find and CreatePrimitive.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's GameObject: each object starts with its own Transform as first component
    /// and is registered as a new root, and activation walks the parent chain through that
    /// Transform.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>(4);
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal SceneData m_Scene; // set on root objects only
        private string m_Tag = "Untagged";

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name ?? string.Empty;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Engine.AddNewRoot(this);
            if (components != null)
            {
                for (int i = 0; i < components.Length; i++)
                {
                    if (components[i] != null)
                    {
                        AddComponent(components[i]);
                    }
                }
            }
        }

        public Transform transform => m_Transform;

        /// <summary>
        /// Any int is stored here, unlike Unity, which rejects a layer outside 0 to 31 with a
        /// logged error and keeps the old one.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get => m_Tag;
            // Null or empty becomes "Untagged" and any other string is stored as given, unlike
            // Unity, which throws for a tag not defined in the tag manager.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => string.Equals(m_Tag, tag, StringComparison.Ordinal);

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed)
                {
                    return false;
                }

                Transform t = m_Transform;
                while ((object)t != null)
                {
                    if (!t.m_GameObject.m_ActiveSelf)
                    {
                        return false;
                    }

                    t = t.m_Parent;
                }

                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed)
            {
                return;
            }

            bool parentActive = (object)m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy;
            m_ActiveSelf = value;
            if (parentActive)
            {
                Engine.RefreshActivation(this);
            }
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)Engine.AddComponent(this, typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            return Engine.AddComponent(this, componentType);
        }

        public T GetComponent<T>()
        {
            List<Component> comps = m_Components;
            for (int i = 0; i < comps.Count; i++)
            {
                if (comps[i] is T t && !comps[i].m_Destroyed)
                {
                    return t;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            List<Component> comps = m_Components;
            for (int i = 0; i < comps.Count; i++)
            {
                if (type.IsInstanceOfType(comps[i]) && !comps[i].m_Destroyed)
                {
                    return comps[i];
                }
            }

            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && !IsAlive(o));
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            CollectOwn(list);
            return list.ToArray();
        }

        internal void CollectOwn<T>(List<T> list)
        {
            List<Component> comps = m_Components;
            for (int i = 0; i < comps.Count; i++)
            {
                if (comps[i] is T t && !comps[i].m_Destroyed)
                {
                    list.Add(t);
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return FindInChildren<T>(this, includeInactive);
        }

        private static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return default;
            }

            T own = go.GetComponent<T>();
            if (own != null)
            {
                return own;
            }

            List<Transform> children = go.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++)
            {
                GameObject child = children[i].m_GameObject;
                if (!includeInactive && !child.m_ActiveSelf)
                {
                    continue;
                }

                T found = FindInChildren<T>(child, includeInactive);
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                CollectInChildren(this, includeInactive, list);
            }

            return list.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            go.CollectOwn(list);
            List<Transform> children = go.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++)
            {
                GameObject child = children[i].m_GameObject;
                if (includeInactive || child.m_ActiveSelf)
                {
                    CollectInChildren(child, includeInactive, list);
                }
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            Transform t = m_Transform;
            while ((object)t != null)
            {
                GameObject go = t.m_GameObject;
                if (includeInactive || go.activeInHierarchy)
                {
                    T c = go.GetComponent<T>();
                    if (c != null)
                    {
                        return c;
                    }
                }

                t = t.m_Parent;
            }

            return default;
        }

        // ---- statics ----

        /// <summary>The first active GameObject with that name ("a/b" walks a path from a root).</summary>
        public static GameObject Find(string name)
        {
            if (name == null)
            {
                return null;
            }

            List<GameObject> roots = Engine.CollectRoots();
            if (name.IndexOf('/') >= 0)
            {
                bool fromRoot = name.StartsWith("/", StringComparison.Ordinal);
                string path = fromRoot ? name.Substring(1) : name;
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                string rest = slash < 0 ? null : path.Substring(slash + 1);
                for (int i = 0; i < roots.Count; i++)
                {
                    GameObject r = roots[i];
                    if (r.name != first || !r.m_ActiveSelf)
                    {
                        continue;
                    }

                    if (rest == null)
                    {
                        return r;
                    }

                    Transform t = r.m_Transform.Find(rest);
                    if ((object)t != null && t.m_GameObject.activeInHierarchy)
                    {
                        return t.m_GameObject;
                    }
                }

                return null;
            }

            for (int i = 0; i < roots.Count; i++)
            {
                GameObject found = FindActiveByName(roots[i], name);
                if ((object)found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static GameObject FindActiveByName(GameObject go, string name)
        {
            if (!go.m_ActiveSelf)
            {
                return null;
            }

            if (go.name == name)
            {
                return go;
            }

            List<Transform> children = go.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++)
            {
                GameObject found = FindActiveByName(children[i].m_GameObject, name);
                if ((object)found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>The first active GameObject with that tag, or null.</summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            // A tag that is not defined only gives null here, unlike Unity, which throws.
            List<GameObject> roots = Engine.CollectRoots();
            for (int i = 0; i < roots.Count; i++)
            {
                GameObject found = FindActiveByTag(roots[i], tag);
                if ((object)found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static GameObject FindActiveByTag(GameObject go, string tag)
        {
            if (!go.m_ActiveSelf)
            {
                return null;
            }

            if (go.CompareTag(tag))
            {
                return go;
            }

            List<Transform> children = go.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++)
            {
                GameObject found = FindActiveByTag(children[i].m_GameObject, tag);
                if ((object)found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>A GameObject named after the primitive with a MeshFilter (a named, empty Mesh), a MeshRenderer and a Collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unity gives the primitive a built mesh and a shape-specific collider (box, sphere,
            // capsule or mesh collider), while this stub attaches an empty named Mesh and the base
            // Collider.
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }
    }
}
