// Stand-in for Unity's Selectable, Button, Navigation and ColorBlock: interactable state (with CanvasGroups), selection, keyboard navigation, clicks and submit.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>How a Selectable finds its neighbour for a navigation move.</summary>
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }

        public Mode mode { get; set; }

        public Selectable selectOnUp { get; set; }

        public Selectable selectOnDown { get; set; }

        public Selectable selectOnLeft { get; set; }

        public Selectable selectOnRight { get; set; }

        internal static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    /// <summary>Tint colours of a Selectable's states (kept; no tint is drawn).</summary>
    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public Color disabledColor { get; set; }

        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            fadeDuration = 0.1f,
        };
    }

    /// <summary>
    /// A UI control that can be selected and navigated to. IsInteractable() is false when
    /// interactable is off or an enabled CanvasGroup above (up to one with ignoreParentGroups) has
    /// interactable off. Pointer down selects it (unless its navigation mode is None); a move event
    /// selects the neighbour given by its navigation.
    /// </summary>
    public class Selectable : UIBehaviour,
        IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation,
        }

        private static readonly List<Selectable> s_Selectables = new List<Selectable>();

        private bool _interactable = true;

        internal static void ResetRegistry()
        {
            s_Selectables.Clear();
        }

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public Graphic targetGraphic { get; set; }

        /// <summary>Turning it off deselects this object if it is the current selection.</summary>
        public bool interactable
        {
            get => _interactable;
            set
            {
                if (_interactable == value)
                {
                    return;
                }

                _interactable = value;
                if (!_interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }


        public virtual bool IsInteractable()
        {
            if (!_interactable)
            {
                return false;
            }

            Transform t = transform;
            while (t != null)
            {
                CanvasGroup[] groups = t.GetComponents<CanvasGroup>();
                bool stop = false;
                for (int i = 0; i < groups.Length; i++)
                {
                    CanvasGroup g = groups[i];
                    if (g == null || !g.enabled)
                    {
                        continue;
                    }

                    if (!g.interactable)
                    {
                        return false;
                    }

                    if (g.ignoreParentGroups)
                    {
                        stop = true;
                    }
                }

                if (stop)
                {
                    break;
                }

                t = t.parent;
            }

            return true;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Selectables.Contains(this))
            {
                s_Selectables.Add(this);
            }
        }

        protected override void OnDisable()
        {
            s_Selectables.Remove(this);
            base.OnDisable();
        }

        /// <summary>Makes this the EventSystem's selected object.</summary>
        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting)
            {
                return;
            }

            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        private Selectable FindNeighbour(MoveDirection dir)
        {
            Navigation nav = navigation;
            if (nav.mode == Navigation.Mode.Explicit)
            {
                switch (dir)
                {
                    case MoveDirection.Up: return nav.selectOnUp;
                    case MoveDirection.Down: return nav.selectOnDown;
                    case MoveDirection.Left: return nav.selectOnLeft;
                    case MoveDirection.Right: return nav.selectOnRight;
                    default: return null;
                }
            }

            bool vertical = dir == MoveDirection.Up || dir == MoveDirection.Down;
            bool allowed = nav.mode == Navigation.Mode.Automatic
                || (vertical && nav.mode == Navigation.Mode.Vertical)
                || (!vertical && nav.mode == Navigation.Mode.Horizontal);
            if (!allowed)
            {
                return null;
            }

            Vector3 local;
            switch (dir)
            {
                case MoveDirection.Up: local = new Vector3(0f, 1f, 0f); break;
                case MoveDirection.Down: local = new Vector3(0f, -1f, 0f); break;
                case MoveDirection.Left: local = new Vector3(-1f, 0f, 0f); break;
                default: local = new Vector3(1f, 0f, 0f); break;
            }

            return FindSelectable(transform.rotation * local);
        }

        /// <summary>The active, interactable, navigable Selectable whose centre lies most directly and closely along dir.</summary>
        private Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            // Distances are measured from this object's centre, while Unity measures them from the
            // point where dir leaves this object's rect, so the neighbour chosen here can differ
            // from Unity's.
            Vector3 pos = WorldCenter(this);
            float bestScore = float.NegativeInfinity;
            Selectable best = null;
            for (int i = 0; i < s_Selectables.Count; i++)
            {
                Selectable sel = s_Selectables[i];
                if (sel == null || sel == this || !sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None)
                {
                    continue;
                }

                Vector3 v = WorldCenter(sel) - pos;
                float dot = Vector3.Dot(dir, v);
                if (dot <= 0f)
                {
                    continue;
                }

                float score = dot / v.sqrMagnitude;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = sel;
                }
            }

            return best;
        }

        private static Vector3 WorldCenter(Selectable s)
        {
            if (s.transform is RectTransform rt)
            {
                return rt.TransformPoint(rt.rect.center);
            }

            return s.transform.position;
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = FindNeighbour(eventData.moveDir);
            if (next != null && next.IsActive())
            {
                eventData.Use();
                next.Select();
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
        }

        /// <summary>
        /// This handler and the pointer-enter, pointer-exit, select and deselect handlers below are
        /// empty in this stub, while Unity's Selectable uses them to record press, hover and
        /// selection state and update its transition visuals.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData)
        {
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }
    }

    /// <summary>Runs onClick on a left click or a submit, when active and interactable.</summary>
    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }

            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
        }
    }
}
