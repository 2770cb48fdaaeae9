/*
 * Drives an icon button's hover scale and glowing focus frame from EventSystem hover, select and
 * press callbacks. The callbacks only set flags; those that change hover or selection also toggle
 * the frame's visibility. Update eases the scale toward a target and pulses the frame colour,
 * using unscaled time so the effect still runs while the game's time scale is zero. Configure must
 * run first so that the Selectable and the frame are known.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MellaLix.Audio;

namespace MellaLix.UI
{
    /// <summary>Icon-only launchers: hover scale, light press, cyan gaze on icon only.</summary>
    public class UiButtonJuice : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler,
        ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// May stay null; every frame access is guarded.
        /// </summary>
        private Image _focusFrame;
        private Selectable _selectable;
        private float _scale = 1f;
        private float _hoverScale = 1.032f;
        private bool _hovered;
        private bool _selected;
        private bool _pressed;

        public void Configure(Image focusFrame, float hoverScale = 1.032f)
        {
            _focusFrame = focusFrame;
            _hoverScale = hoverScale;
            // When no Selectable exists, the button is treated as always interactable.
            _selectable = GetComponent<Selectable>();
            RefreshFocusFrame();
        }

        private void OnDisable()
        {
            _hovered = false;
            _selected = false;
            _pressed = false;
            _scale = 1f;
            // Resets flags and scale so a re-enabled button does not come back enlarged or
            // glowing.
            transform.localScale = Vector3.one;
            RefreshFocusFrame();
        }

        private void Update()
        {
            bool interactable = _selectable == null || _selectable.interactable;
            float target = 1f;
            if (interactable)
            {
                // Pressing returns the target to rest size, so a click eases back from the hover
                // size instead of shrinking below 1.
                if (_pressed)
                    target = 1f;
                else if (_selected || _hovered)
                    target = _hoverScale;
            }

            if (Mathf.Abs(_scale - target) > 0.0005f)
            {
                // The lerp factor is unscaledDeltaTime × 18, clamped to 1; at 60fps this moves
                // about 30% of the remaining gap each frame.
                _scale = Mathf.Lerp(_scale, target, Mathf.Clamp01(Time.unscaledDeltaTime * 18f));
                transform.localScale = new Vector3(_scale, _scale, 1f);
            }

            if (_focusFrame != null && _focusFrame.enabled)
            {
                // The pulse factor runs from 0.56 to 1.0 with a period of about 1.14s.
                float gaze = 0.78f + 0.22f * Mathf.Sin(Time.unscaledTime * 5.5f);
                Color glow = _selected ? UiTheme.FocusGlow : UiTheme.BronzeBright;
                // Selected frames peak at alpha 0.92 and hovered ones at 0.55; both are scaled
                // down by the pulse.
                glow.a = (_selected ? 0.92f : 0.55f) * gaze;
                _focusFrame.color = glow;
            }
        }

        private void RefreshFocusFrame()
        {
            if (_focusFrame == null)
                return;
            var interactable = _selectable == null || _selectable.interactable;
            // Visibility is set only here, on hover, select or disable events. Update recolours
            // the frame but never shows or hides it.
            _focusFrame.enabled = interactable && (_selected || _hovered);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            RefreshFocusFrame();
            // The hover sound plays only for interactable buttons.
            if (_selectable == null || _selectable.interactable)
                AudioManager.Instance?.PlaySfx("sfx_ui_hover", 0.28f, 0.06f);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            // Leaving the button also clears the press, so dragging off and releasing elsewhere
            // does not leave it stuck at rest scale.
            _pressed = false;
            RefreshFocusFrame();
        }

        public void OnSelect(BaseEventData eventData)
        {
            _selected = true;
            RefreshFocusFrame();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _selected = false;
            RefreshFocusFrame();
        }

        /// <summary>
        /// Press changes only the scale target; the frame is not refreshed.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) => _pressed = true;

        public void OnPointerUp(PointerEventData eventData) => _pressed = false;
    }
}
