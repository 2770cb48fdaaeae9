// Stand-in only (no Unity counterpart): pointer event sequencing shared by the input module, and the host's click helper for the player program and tests.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The host's way to click UI: Click(target) delivers, in Unity's order, pointer enter (target and
    /// its parents), pointer down (first handler from target up), selection change, pointer up, pointer
    /// click (first click handler from target up: a Button runs onClick when active and interactable),
    /// then pointer exit. It needs no EventSystem, but selection only changes when one exists.
    /// </summary>
    public static class PointerSimulator
    {
        /// <summary>Left click on target. True when some handler took the down or the click.</summary>
        public static bool Click(GameObject target)
        {
            return Click(target, PointerEventData.InputButton.Left);
        }

        /// <summary>Click with the given button. False (and nothing sent) when target is null or inactive.</summary>
        public static bool Click(GameObject target, PointerEventData.InputButton button)
        {
            if (target == null || !target.activeInHierarchy)
            {
                return false;
            }

            EventSystem es = EventSystem.current;
            Camera cam = UiRaycast.EventCameraOf(target);
            Vector2 screen = UiRaycast.ScreenCenterOf(target);
            var data = new PointerEventData(es)
            {
                button = button,
                pointerId = -1 - (int)button,
                position = screen,
                pressEventCamera = cam,
                clickCount = 1,
                clickTime = Time.unscaledTime,
            };

            PointerDispatch.HandlePointerExitAndEnter(data, target);
            PointerDispatch.Press(es, data, target);
            GameObject pressed = data.pointerPress;
            GameObject clickHandler = data.pointerClick;
            bool clicked = PointerDispatch.Release(data, target);
            PointerDispatch.HandlePointerExitAndEnter(data, null);
            return clicked || pressed != null || clickHandler != null;
        }
    }

    /// <summary>The pointer event sequence of Unity's input modules, shared by the module and the simulator.</summary>
    internal static class PointerDispatch
    {
        /// <summary>Exit for the old hover chain up to the common parent, enter for the new chain.</summary>
        internal static void HandlePointerExitAndEnter(PointerEventData data, GameObject newEnter)
        {
            if (newEnter == null || data.pointerEnter == null)
            {
                List<GameObject> hovered = new List<GameObject>(data.hovered);
                for (int i = 0; i < hovered.Count; i++)
                {
                    ExecuteEvents.Execute(hovered[i], data, ExecuteEvents.pointerExitHandler);
                }

                data.hovered.Clear();
                if (newEnter == null)
                {
                    data.pointerEnter = null;
                    return;
                }
            }

            if (data.pointerEnter == newEnter)
            {
                return;
            }

            GameObject commonRoot = FindCommonRoot(data.pointerEnter, newEnter);
            if (data.pointerEnter != null)
            {
                Transform t = data.pointerEnter.transform;
                while (t != null)
                {
                    if (commonRoot != null && commonRoot.transform == t)
                    {
                        break;
                    }

                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                    t = t.parent;
                }
            }

            data.pointerEnter = newEnter;
            Transform n = newEnter.transform;
            while (n != null && n.gameObject != commonRoot)
            {
                ExecuteEvents.Execute(n.gameObject, data, ExecuteEvents.pointerEnterHandler);
                data.hovered.Add(n.gameObject);
                n = n.parent;
            }
        }

        private static GameObject FindCommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null)
            {
                return null;
            }

            Transform ta = a.transform;
            while (ta != null)
            {
                Transform tb = b.transform;
                while (tb != null)
                {
                    if (ta == tb)
                    {
                        return ta.gameObject;
                    }

                    tb = tb.parent;
                }

                ta = ta.parent;
            }

            return null;
        }

        /// <summary>Button down over `over`: selection change, pointer down, remembers the press, click and drag targets.</summary>
        internal static void Press(EventSystem es, PointerEventData data, GameObject over)
        {
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = data.position;

            // A press elsewhere than the selected object's select handler clears the selection.
            if (es != null)
            {
                GameObject selectHandler = ExecuteEvents.GetEventHandler<ISelectHandler>(over);
                if (selectHandler != es.currentSelectedGameObject)
                {
                    es.SetSelectedGameObject(null, data);
                }
            }

            GameObject newPressed = ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler);
            GameObject newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (newPressed == null)
            {
                newPressed = newClick;
            }

            data.pointerPress = newPressed;
            data.rawPointerPress = over;
            data.pointerClick = newClick;
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
        }

        /// <summary>While the button is held: begin drag past the threshold, then drag events.</summary>
        internal static void Drag(EventSystem es, PointerEventData data)
        {
            if (data.delta.sqrMagnitude <= 0f || data.pointerDrag == null)
            {
                return;
            }

            if (!data.dragging)
            {
                float threshold = EventSystem.PixelDragThreshold;
                if (!data.useDragThreshold || (data.pressPosition - data.position).sqrMagnitude >= threshold * threshold)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                }
            }

            if (data.dragging)
            {
                if (data.pointerPress != data.pointerDrag)
                {
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                    data.rawPointerPress = null;
                }

                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            }
        }

        /// <summary>Button up over `over`: pointer up, click when released over the same click handler, end drag. True when a click was sent.</summary>
        internal static bool Release(PointerEventData data, GameObject over)
        {
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);

            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            bool clicked = false;
            if (data.pointerClick != null && data.pointerClick == clickHandler && data.eligibleForClick)
            {
                clicked = ExecuteEvents.Execute(data.pointerClick, data, ExecuteEvents.pointerClickHandler);
            }

            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            data.pointerClick = null;

            if (data.pointerDrag != null && data.dragging)
            {
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            }

            data.dragging = false;
            data.pointerDrag = null;
            return clicked;
        }
    }
}
