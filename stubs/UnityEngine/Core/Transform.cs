// Stand-in for Unity's Transform: the parent/child hierarchy with sibling order, and local/world position, rotation and scale with real TRS math.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    /// <summary>
    /// Local position/rotation/scale are stored; world values are composed up the parent chain on
    /// each read (TRS per level, as Unity's matrices do), so they are always current.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition = new Vector3(0f, 0f, 0f);
        internal Quaternion m_LocalRotation = new Quaternion(0f, 0f, 0f, 1f);
        internal Vector3 m_LocalScale = new Vector3(1f, 1f, 1f);

        internal Transform()
        {
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && (object)p == this)
            {
                Debug.LogError("Cannot make a Transform its own parent.");
                return;
            }

            if ((object)p != null && p.m_Destroyed)
            {
                p = null;
            }

            if (ReferenceEquals(p, m_Parent))
            {
                if (p == null)
                {
                    return;
                }

                // Same parent: Unity moves it to the end of the children.
                m_Parent.m_Children.Remove(this);
                m_Parent.m_Children.Add(this);
                return;
            }

            for (Transform a = p; (object)a != null; a = a.m_Parent)
            {
                if ((object)a == this)
                {
                    Debug.LogError("Cannot parent a Transform under one of its own children.");
                    return;
                }
            }

            bool wasActive = m_GameObject.activeInHierarchy;
            Vector3 worldPos = default;
            Quaternion worldRot = default;
            Vector3 worldScale = default;
            if (worldPositionStays)
            {
                worldPos = position;
                worldRot = rotation;
                worldScale = lossyScale;
            }

            Engine.Reparent(this, p);

            if (worldPositionStays)
            {
                rotation = worldRot;
                Vector3 ps = (object)m_Parent != null ? m_Parent.lossyScale : new Vector3(1f, 1f, 1f);
                m_LocalScale = new Vector3(SafeDiv(worldScale.x, ps.x), SafeDiv(worldScale.y, ps.y), SafeDiv(worldScale.z, ps.z));
                position = worldPos;
            }

            if (wasActive != m_GameObject.activeInHierarchy)
            {
                Engine.RefreshActivation(m_GameObject);
            }
        }

        private static float SafeDiv(float a, float b) => Mathf.Abs(b) < 1e-12f ? a : a / b;

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.m_Parent != null)
                {
                    t = t.m_Parent;
                }

                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count)
            {
                throw new UnityException("Transform child out of bounds");
            }

            return m_Children[index];
        }

        public int GetSiblingIndex()
        {
            if ((object)m_Parent != null)
            {
                return m_Parent.m_Children.IndexOf(this);
            }

            SceneData scene = m_GameObject.m_Scene;
            return scene != null ? scene.Roots.IndexOf(m_GameObject) : 0;
        }

        public void SetSiblingIndex(int index)
        {
            if ((object)m_Parent != null)
            {
                List<Transform> list = m_Parent.m_Children;
                list.Remove(this);
                list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
                return;
            }

            SceneData scene = m_GameObject.m_Scene;
            if (scene != null)
            {
                List<GameObject> roots = scene.Roots;
                roots.Remove(m_GameObject);
                roots.Insert(Math.Max(0, Math.Min(index, roots.Count)), m_GameObject);
            }
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        /// <summary>A descendant by name; "a/b/c" walks down one child per name. Inactive children are found too.</summary>
        public Transform Find(string n)
        {
            if (n == null)
            {
                return null;
            }

            Transform current = this;
            int start = 0;
            while (true)
            {
                int slash = n.IndexOf('/', start);
                string part = slash < 0 ? n.Substring(start) : n.Substring(start, slash - start);
                Transform next = null;
                List<Transform> children = current.m_Children;
                for (int i = 0; i < children.Count; i++)
                {
                    if (children[i].m_GameObject.name == part)
                    {
                        next = children[i];
                        break;
                    }
                }

                if ((object)next == null)
                {
                    return null;
                }

                if (slash < 0)
                {
                    return next;
                }

                current = next;
                start = slash + 1;
            }
        }

        public IEnumerator GetEnumerator()
        {
            // A copy, so children may be reparented or destroyed while iterating.
            return m_Children.ToArray().GetEnumerator();
        }

        // ---- local values ----

        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;

        internal virtual void SetLocalPosition(Vector3 value)
        {
            m_LocalPosition = value;
        }

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = Normalize(value);
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        private static Quaternion Normalize(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 1e-12f)
            {
                return new Quaternion(0f, 0f, 0f, 1f);
            }

            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        // ---- world values ----

        public Vector3 position
        {
            get => (object)m_Parent != null ? m_Parent.TransformPoint(GetLocalPosition()) : GetLocalPosition();
            set => SetLocalPosition((object)m_Parent != null ? m_Parent.InverseTransformPoint(value) : value);
        }

        public Quaternion rotation
        {
            get => (object)m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
            set => m_LocalRotation = Normalize((object)m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value);
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>The scale in world space, ignoring rotation (component-wise product up the chain).</summary>
        public Vector3 lossyScale
        {
            get
            {
                // Unity derives lossyScale from the world matrix, so rotation counts there. A
                // child turned 90° about z under a parent scaled (2,1,1) reads about (1,2,1) in
                // Unity, but (2,1,1) from this per-axis product.
                Vector3 s = m_LocalScale;
                for (Transform p = m_Parent; (object)p != null; p = p.m_Parent)
                {
                    s = Vector3.Scale(s, p.m_LocalScale);
                }

                return s;
            }
        }

        /// <summary>
        /// These are get-only here, while in Unity right, up and forward can also be set to turn
        /// the transform.
        /// </summary>
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);

        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(GetLocalPosition(), m_LocalRotation, m_LocalScale);
                return (object)m_Parent != null ? m_Parent.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        /// <summary>Local point to world: scale, rotate, translate, then the same for each parent.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = GetLocalPosition() + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return (object)m_Parent != null ? m_Parent.TransformPoint(v) : v;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = (object)m_Parent != null ? m_Parent.InverseTransformPoint(p) : p;
            Vector3 v = Quaternion.Inverse(m_LocalRotation) * (inParent - GetLocalPosition());
            return new Vector3(SafeDiv(v.x, m_LocalScale.x), SafeDiv(v.y, m_LocalScale.y), SafeDiv(v.z, m_LocalScale.z));
        }

        /// <summary>Direction (rotation only).</summary>
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        /// <summary>Vector (rotation and scale, no translation).</summary>
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 r = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return (object)m_Parent != null ? m_Parent.TransformVector(r) : r;
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = (object)m_Parent != null ? m_Parent.InverseTransformVector(v) : v;
            Vector3 r = Quaternion.Inverse(m_LocalRotation) * inParent;
            return new Vector3(SafeDiv(r.x, m_LocalScale.x), SafeDiv(r.y, m_LocalScale.y), SafeDiv(r.z, m_LocalScale.z));
        }

        public void LookAt(Transform target)
        {
            if (target != null)
            {
                LookAt(target.position, new Vector3(0f, 1f, 0f));
            }
        }

        public void LookAt(Vector3 worldPosition)
        {
            LookAt(worldPosition, new Vector3(0f, 1f, 0f));
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude < 1e-12f)
            {
                return;
            }

            rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self)
            {
                localRotation = m_LocalRotation * q;
            }
            else
            {
                rotation = q * rotation;
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        }
    }

    /// <summary>Thrown where Unity throws its own exception type.</summary>
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
