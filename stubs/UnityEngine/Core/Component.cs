// Stand-in for Unity's Component, Behaviour, MonoBehaviour and Collider: the owning GameObject, component lookups, enabled state and coroutines.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public Component()
        {
            // Set while AddComponent constructs it, so field initializers and constructors see their GameObject.
            m_GameObject = Engine.s_Constructing;
        }

        public GameObject gameObject => m_GameObject;

        public Transform transform => (object)m_GameObject != null ? m_GameObject.m_Transform : null;

        internal override string GetNameInternal() => (object)m_GameObject != null ? m_GameObject.name : base.GetNameInternal();

        internal override void SetNameInternal(string value)
        {
            if ((object)m_GameObject != null)
            {
                m_GameObject.name = value;
            }
            else
            {
                base.SetNameInternal(value);
            }
        }

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    /// <summary>A component that can be enabled and disabled; gets the lifecycle messages (Awake, OnEnable, Start, Update, ...).</summary>
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal bool m_Awoken;
        internal bool m_EnabledState; // OnEnable sent and OnDisable not yet
        internal bool m_Started;
        internal int m_ActiveSlot = -1;
        internal MessageInfo m_Messages;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }

                m_Enabled = value;
                if (!m_Destroyed && (object)m_GameObject != null)
                {
                    Engine.RefreshBehaviour(this);
                }
            }
        }

        public bool isActiveAndEnabled => m_EnabledState && !m_Destroyed;
    }

    /// <summary>Base of game scripts: coroutines on top of Behaviour.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> m_Coroutines;

        /// <summary>Runs the routine up to its first yield now, then once per frame as its yields say.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                Engine.StopCoroutine(routine);
            }
        }

        public void StopAllCoroutines()
        {
            Engine.StopAllCoroutines(this);
        }
    }

    /// <summary>The collider CreatePrimitive adds. Nothing collides in the stand-in.</summary>
    public class Collider : Component
    {
    }
}
