// Stand-in for the Input System's UI input module: turns Mouse.current and Keyboard.current into pointer, scroll, navigation, submit and cancel events.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Each frame: the topmost UI raycast target under the mouse gets enter/exit; the left, right and
    /// middle buttons give down/up/click and drag events; the wheel scrolls. With an object selected,
    /// arrows or WASD navigate (first move at once, repeats after 0.5 s every 0.1 s of unscaled time),
    /// Enter / keypad Enter submit and Escape cancels.
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        private const float MoveRepeatDelay = 0.5f;
        private const float MoveRepeatRate = 0.1f;
        private const float ClickInterval = 0.3f;
        private const float ScrollUnitsPerTick = 120f;

        private PointerState[] _buttons;
        private Vector2 _lastPosition;
        private bool _hasLastPosition;
        private MoveDirection _lastMoveDir = MoveDirection.None;
        private float _nextMoveTime;

        private sealed class PointerState
        {
            public PointerEventData data;
            public GameObject lastPress;
        }

        /// <summary>
        /// Only Mouse.current and Keyboard.current are read, through fixed keys and buttons. The
        /// Input System's module reads bound input actions and also handles touch, pen and tracked
        /// devices, so changing action bindings has no effect here.
        /// </summary>
        public override void Process()
        {
            EventSystem es = eventSystem;
            if (es == null)
            {
                return;
            }

            ProcessNavigation(es);

            ProcessMouse(es);
        }

        private void ProcessNavigation(EventSystem es)
        {
            Keyboard kb = Keyboard.current;
            GameObject selected = es.currentSelectedGameObject;
            if (kb == null || selected == null)
            {
                _lastMoveDir = MoveDirection.None;
                return;
            }

            if (kb[Key.Escape].wasPressedThisFrame)
            {
                ExecuteEvents.Execute(selected, new BaseEventData(es), ExecuteEvents.cancelHandler);
                return;
            }

            if (kb[Key.Enter].wasPressedThisFrame || kb[Key.NumpadEnter].wasPressedThisFrame)
            {
                ExecuteEvents.Execute(selected, new BaseEventData(es), ExecuteEvents.submitHandler);
                return;
            }

            float x = 0f;
            float y = 0f;
            if (kb[Key.RightArrow].isPressed || kb[Key.D].isPressed) x += 1f;
            if (kb[Key.LeftArrow].isPressed || kb[Key.A].isPressed) x -= 1f;
            if (kb[Key.UpArrow].isPressed || kb[Key.W].isPressed) y += 1f;
            if (kb[Key.DownArrow].isPressed || kb[Key.S].isPressed) y -= 1f;

            MoveDirection dir;
            if (x == 0f && y == 0f)
            {
                dir = MoveDirection.None;
            }
            else if (Mathf.Abs(x) > Mathf.Abs(y))
            {
                dir = x > 0f ? MoveDirection.Right : MoveDirection.Left;
            }
            else
            {
                dir = y > 0f ? MoveDirection.Up : MoveDirection.Down;
            }

            if (dir == MoveDirection.None)
            {
                _lastMoveDir = MoveDirection.None;
                return;
            }

            float now = Time.unscaledTime;
            bool send;
            if (dir != _lastMoveDir)
            {
                send = true;
                _nextMoveTime = now + MoveRepeatDelay;
            }
            else
            {
                send = now >= _nextMoveTime;
                if (send)
                {
                    _nextMoveTime = now + MoveRepeatRate;
                }
            }

            _lastMoveDir = dir;
            if (send)
            {
                var axis = new AxisEventData(es) { moveDir = dir, moveVector = new Vector2(x, y) };
                ExecuteEvents.Execute(selected, axis, ExecuteEvents.moveHandler);
            }
        }

        private void ProcessMouse(EventSystem es)
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }

            if (_buttons == null)
            {
                _buttons = new PointerState[3];
                for (int i = 0; i < 3; i++)
                {
                    _buttons[i] = new PointerState
                    {
                        data = new PointerEventData(es) { pointerId = -1 - i, button = (PointerEventData.InputButton)i },
                    };
                }
            }

            Vector2 pos = mouse.position.ReadValue();
            Vector2 delta = _hasLastPosition ? pos - _lastPosition : Vector2.zero;
            _lastPosition = pos;
            _hasLastPosition = true;

            List<UiRaycastHit> hits = UiRaycast.RaycastAll(pos);
            GameObject over = hits.Count > 0 ? hits[0].gameObject : null;
            Camera cam = hits.Count > 0 ? hits[0].camera : null;

            for (int i = 0; i < 3; i++)
            {
                PointerEventData d = _buttons[i].data;
                d.position = pos;
                d.delta = delta;
            }

            PointerDispatch.HandlePointerExitAndEnter(_buttons[0].data, over);
            _buttons[1].data.pointerEnter = over;
            _buttons[2].data.pointerEnter = over;

            ProcessButton(es, _buttons[0], mouse.leftButton, over, cam);
            ProcessButton(es, _buttons[1], mouse.rightButton, over, cam);
            ProcessButton(es, _buttons[2], mouse.middleButton, over, cam);

            Vector2 scroll = mouse.scroll.ReadValue();
            if (scroll.sqrMagnitude > 0f && over != null)
            {
                PointerEventData d = _buttons[0].data;
                d.scrollDelta = scroll / ScrollUnitsPerTick;
                ExecuteEvents.ExecuteHierarchy(over, d, ExecuteEvents.scrollHandler);
                d.scrollDelta = Vector2.zero;
            }
        }

        private void ProcessButton(EventSystem es, PointerState state, Controls.ButtonControl control, GameObject over, Camera cam)
        {
            PointerEventData d = state.data;
            if (control.wasPressedThisFrame)
            {
                d.pressEventCamera = cam;
                PointerDispatch.Press(es, d, over);
                float now = Time.unscaledTime;
                if (d.pointerPress != null && d.pointerPress == state.lastPress && now - d.clickTime < ClickInterval)
                {
                    d.clickCount++;
                }
                else
                {
                    d.clickCount = 1;
                }

                d.clickTime = now;
                state.lastPress = d.pointerPress;
            }

            if (control.isPressed)
            {
                PointerDispatch.Drag(es, d);
            }

            if (control.wasReleasedThisFrame)
            {
                PointerDispatch.Release(d, over);
            }
        }
    }
}
