// Stand-in for Unity's Object: names, instance ids, deferred Destroy, Instantiate, Find*, DontDestroyOnLoad and the "destroyed equals null" rule.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
    }

    /// <summary>An object's identity; equal ids are the same object.</summary>
    public readonly struct EntityId : IEquatable<EntityId>
    {
        private readonly int m_Id;

        internal EntityId(int id)
        {
            m_Id = id;
        }

        public bool Equals(EntityId other) => m_Id == other.m_Id;

        public override bool Equals(object obj) => obj is EntityId other && other.m_Id == m_Id;

        public override int GetHashCode() => m_Id;

        public static bool operator ==(EntityId a, EntityId b) => a.m_Id == b.m_Id;

        public static bool operator !=(EntityId a, EntityId b) => a.m_Id != b.m_Id;

        public override string ToString() => m_Id.ToString();
    }

    /// <summary>
    /// Base of everything the engine owns. Once destroyed an Object compares equal to null (==, !=
    /// and the bool conversion), as in Unity, while the C# reference stays valid.
    /// </summary>
    public class Object
    {
        private static int s_NextId;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal bool m_Destroying;
        private string m_Name = string.Empty;

        public Object()
        {
            // Runtime objects get negative ids, as scene objects do in Unity.
            s_NextId -= 2;
            m_InstanceID = s_NextId;
        }

        internal static void ResetIds()
        {
            s_NextId = 0;
        }

        public string name
        {
            get => GetNameInternal();
            set => SetNameInternal(value);
        }

        internal virtual string GetNameInternal() => m_Name;

        internal virtual void SetNameInternal(string value)
        {
            m_Name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public EntityId GetEntityId() => new EntityId(m_InstanceID);

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return CompareBaseObjects(this, o);
            }

            // A destroyed Object equals null, as Unity's Equals does.
            return other == null && !IsAlive(this);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = !IsAlive(a);
            bool bNull = !IsAlive(b);
            if (aNull && bNull)
            {
                return true;
            }

            if (aNull || bNull)
            {
                return false;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);

        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        /// <summary>Called once when the object is destroyed (after the messages); stand-in parts may release state here.</summary>
        internal virtual void OnDestroyedInternal()
        {
        }

        // ---- Destroy ----

        /// <summary>Destroys the object at the end of the current frame (GameObjects with their children and components).</summary>
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj))
            {
                return;
            }

            Engine.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj))
            {
                return;
            }

            Engine.DestroyNow(obj);
        }

        /// <summary>Keeps the root GameObject (of a GameObject or component) alive across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if ((object)go == null && target is Component c)
            {
                go = c.gameObject;
            }

            if (!IsAlive(go))
            {
                return;
            }

            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }

            Engine.MoveRootToScene(go, Engine.DontDestroyScene);
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Engine.Instantiate(original, null, false, false, default, default);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Engine.Instantiate(original, parent, false, false, default, default);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Engine.Instantiate(original, parent, worldPositionStays, false, default, default);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Engine.Instantiate(original, null, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Engine.Instantiate(original, parent, false, true, position, rotation);
        }

        // ---- Find ----

        public static T[] FindObjectsByType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            // The sortMode argument is not used; with None, the only mode defined here, Unity does
            // not sort the result either.
            Engine.FindObjects(findObjectsInactive == FindObjectsInactive.Include, list, false);
            return list.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var list = new List<T>(1);
            Engine.FindObjects(findObjectsInactive == FindObjectsInactive.Include, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        }

        /// <summary>Instantiate's copy of a non-scene object (assets such as Mesh or Material): fields copied, new identity.</summary>
        internal Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            s_NextId -= 2;
            copy.m_InstanceID = s_NextId;
            copy.m_Destroyed = false;
            copy.m_Destroying = false;
            return copy;
        }
    }
}
