// Stand-in for Unity's ScrollRect: the scroll settings, and content moved by the wheel, drags and the normalized position inside the viewport.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Moves content inside viewport (its own rect when viewport is unset). The wheel moves by
    /// scrollSensitivity per notch, a drag follows the pointer, and verticalNormalizedPosition (1 top,
    /// 0 bottom) places the content. Clamped and Elastic keep the content inside its scroll range;
    /// there is no inertia or elastic animation. Content sizes come from its RectTransform (no layout
    /// pass runs, so a ContentSizeFitter does not grow it).
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped,
        }

        private Vector2 _dragStartContentPos;
        private Vector2 _dragStartPointer;
        private bool _dragging;

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1f;

        private RectTransform ViewRect => viewport != null ? viewport : transform as RectTransform;

        /// <summary>1 shows the top of the content, 0 the bottom.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (!GetBounds(out Rect view, out Rect contentBounds))
                {
                    return 0f;
                }

                float hidden = contentBounds.height - view.height;
                if (hidden <= 0f)
                {
                    return view.yMin > contentBounds.yMin ? 1f : 0f;
                }

                return (view.yMin - contentBounds.yMin) / hidden;
            }
            set
            {
                if (!GetBounds(out Rect view, out Rect contentBounds))
                {
                    return;
                }

                float hidden = contentBounds.height - view.height;
                if (hidden <= 0f)
                {
                    return;
                }

                float targetMin = view.yMin - Mathf.Clamp01(value) * hidden;
                content.anchoredPosition = content.anchoredPosition + new Vector2(0f, targetMin - contentBounds.yMin);
            }
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null)
            {
                return;
            }

            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                {
                    delta.y = delta.x;
                }

                delta.x = 0f;
            }

            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                {
                    delta.x = delta.y;
                }

                delta.y = 0f;
            }

            MoveContent(delta * scrollSensitivity);
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsActive() || content == null || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, eventData.pressEventCamera, out _dragStartPointer))
            {
                return;
            }

            _dragStartContentPos = content.anchoredPosition;
            _dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || content == null || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, eventData.pressEventCamera, out Vector2 local))
            {
                return;
            }

            Vector2 target = _dragStartContentPos + (local - _dragStartPointer);
            MoveContent(target - content.anchoredPosition);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                _dragging = false;
            }
        }

        /// <summary>Moves the content by delta (view units) on the enabled axes, then keeps it in range unless Unrestricted.</summary>
        private void MoveContent(Vector2 delta)
        {
            if (content == null)
            {
                return;
            }

            if (!horizontal) delta.x = 0f;
            if (!vertical) delta.y = 0f;
            if (movementType != MovementType.Unrestricted && GetBounds(out Rect view, out Rect c))
            {
                delta.x = ClampAxis(delta.x, c.xMin, c.xMax, view.xMin, view.xMax);
                delta.y = ClampAxis(delta.y, c.yMin, c.yMax, view.yMin, view.yMax);
            }

            if (delta.x != 0f || delta.y != 0f)
            {
                content.anchoredPosition = content.anchoredPosition + delta;
            }
        }

        /// <summary>
        /// Content larger than the view may move until its edges reach the view's edges; content that
        /// fits in the view does not move.
        /// </summary>
        private static float ClampAxis(float delta, float cMin, float cMax, float vMin, float vMax)
        {
            float newMin = cMin + delta;
            float newMax = cMax + delta;
            float size = cMax - cMin;
            if (size <= vMax - vMin)
            {
                return 0f;
            }

            if (newMin > vMin) delta -= newMin - vMin;
            else if (newMax < vMax) delta += vMax - newMax;
            return delta;
        }

        /// <summary>The view rect and the content's rect, both in the view's local space.</summary>
        private bool GetBounds(out Rect view, out Rect contentBounds)
        {
            view = default;
            contentBounds = default;
            RectTransform viewRt = ViewRect;
            if (content == null || viewRt == null)
            {
                return false;
            }

            view = viewRt.rect;
            Rect cr = content.rect;
            Vector3 a = viewRt.InverseTransformPoint(content.TransformPoint(new Vector3(cr.xMin, cr.yMin, 0f)));
            Vector3 b = viewRt.InverseTransformPoint(content.TransformPoint(new Vector3(cr.xMax, cr.yMax, 0f)));
            float xMin = Mathf.Min(a.x, b.x);
            float yMin = Mathf.Min(a.y, b.y);
            contentBounds = new Rect(xMin, yMin, Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
            return true;
        }
    }
}
