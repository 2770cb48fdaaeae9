// Stand-in for Unity's EventSystem and UIBehaviour: the current event system, the selected object (with select/deselect events), pointer-over queries.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components: the lifecycle methods are virtual so UI subclasses override them.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    /// <summary>
    /// current is the first enabled EventSystem. Each frame the current one lets the input module on
    /// its GameObject process the mouse and keyboard.
    /// </summary>
    [DisallowMultipleComponent]
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        private GameObject _selected;

        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[0] : null;

        internal static void ResetRegistry()
        {
            s_Systems.Clear();
        }

        /// <summary>Pixels the pointer must move while pressed before a drag begins.</summary>
        internal const float PixelDragThreshold = 10f;

        public GameObject currentSelectedGameObject => _selected;

        internal bool alreadySelecting { get; private set; }

        protected override void OnEnable()
        {
            base.OnEnable();
            UiFrameUpdate.EnsureHooked();
            if (!s_Systems.Contains(this))
            {
                s_Systems.Add(this);
            }
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        /// <summary>The old selection gets OnDeselect, then the new one OnSelect (ISelectHandler / IDeselectHandler).</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }

            alreadySelecting = true;
            try
            {
                if (selected == _selected)
                {
                    return;
                }

                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.deselectHandler);
                _selected = selected;
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                alreadySelecting = false;
            }
        }

        /// <summary>True when the mouse is over a raycast target of a canvas that has a GraphicRaycaster.</summary>
        public bool IsPointerOverGameObject()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null)
            {
                return false;
            }

            return UiRaycast.RaycastAll(mouse.position.ReadValue()).Count > 0;
        }

        protected virtual void Update()
        {
            if (current != this)
            {
                return;
            }

            BaseInputModule[] modules = GetComponents<BaseInputModule>();
            for (int i = 0; i < modules.Length; i++)
            {
                if (modules[i] != null && modules[i].IsActive())
                {
                    modules[i].Process();
                    break;
                }
            }
        }
    }

    /// <summary>Base of the input modules; the EventSystem on the same GameObject calls Process once a frame.</summary>
    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();

        public abstract void Process();
    }
}
