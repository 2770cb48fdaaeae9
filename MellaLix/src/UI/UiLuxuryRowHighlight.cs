/*
 * Animates a menu row's highlight from hover and select flags. A blend value from 0 to 1 eases
 * toward 1 while either flag is set, and ApplyVisual maps it to background alpha, an optional
 * underline, and label and icon colours. A row locked as active hides the background and
 * underline, keeps its icon fully lit and leaves its label colour untouched. Configure,
 * SetLockedActive and OnDisable repaint instantly; the pointer and select callbacks only set flags
 * and leave the easing to Update.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using MellaLix.Audio;

namespace MellaLix.UI
{
    /// <summary>Campaign menu rows: bronze emboss + parchment reveal + thin underline on hover.</summary>
    public class UiLuxuryRowHighlight : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        private Image _hoverBg;
        private Image _icon;
        private TextMeshProUGUI _label;
        private Image _underline;
        private bool _hovered;
        private bool _selected;
        /// <summary>
        /// This state is independent of hover: the blend still eases, but ApplyVisual overrides its
        /// visible effects.
        /// </summary>
        private bool _lockedActive;
        private float _blend;

        public void Configure(Image hoverBg, Image icon, TextMeshProUGUI label)
        {
            Configure(hoverBg, icon, label, null);
        }

        public void Configure(Image hoverBg, Image icon, TextMeshProUGUI label, Image underline)
        {
            _hoverBg = hoverBg;
            _icon = icon;
            _label = label;
            _underline = underline;
            ApplyInstant();
        }

        /// <summary>Current campaign page — always fully lit, ignores transient hover state.</summary>
        public void SetLockedActive(bool active)
        {
            _lockedActive = active;
            // The instant repaint is needed because Update repaints only while the blend is still
            // moving.
            ApplyInstant();
        }

        private void OnDisable()
        {
            _hovered = false;
            _selected = false;
            _blend = 0f;
            ApplyInstant();
        }

        private void Update()
        {
            var target = _hovered || _selected ? 1f : 0f;
            // Update stops repainting once the blend is within 0.002 of its target.
            if (Mathf.Abs(_blend - target) > 0.002f)
            {
                // The factor is unscaledDeltaTime × 16, so the fade also runs while the time scale
                // is zero.
                _blend = Mathf.Lerp(_blend, target, Mathf.Clamp01(Time.unscaledDeltaTime * 16f));
                ApplyVisual();
            }
        }

        private void ApplyInstant()
        {
            _blend = _hovered || _selected ? 1f : 0f;
            ApplyVisual();
        }

        private void ApplyVisual()
        {
            if (_hoverBg != null)
            {
                if (_lockedActive)
                {
                    // Hidden outright when locked, whatever the blend.
                    _hoverBg.enabled = false;
                }
                else
                {
                    // Below a blend of 0.01 the image is disabled rather than drawn almost
                    // transparent; full hover reaches alpha 0.92.
                    _hoverBg.enabled = _blend > 0.01f;
                    var c = _hoverBg.color;
                    c.a = _blend * 0.92f;
                    _hoverBg.color = c;
                }
            }

            if (_underline != null)
            {
                bool showUnderline = !_lockedActive && _blend > 0.01f;
                _underline.enabled = showUnderline;
                if (showUnderline)
                {
                    var lc = UiTheme.ChampagneGold;
                    lc.a = _blend * 0.85f;
                    _underline.color = lc;
                }
            }

            // The icon uses full brightness when locked, otherwise the blend.
            float lit = _lockedActive ? 1f : _blend;

            // A locked row's label keeps whatever colour it had before.
            if (_label != null && !_lockedActive)
            {
                _label.color = Color.Lerp(UiTheme.ParchmentMuted, UiTheme.BronzeBright, lit);
            }
            if (_icon != null)
                _icon.color = Color.Lerp(new Color(0.84f, 0.75f, 0.56f, 0.88f), UiTheme.BronzeBright, lit);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            // The sound plays on every enter, locked rows included; there is no interactable check
            // here.
            AudioManager.Instance?.PlaySfx("sfx_ui_hover", 0.25f, 0.06f);
        }

        /// <summary>
        /// Select and deselect events also light the row, so a keyboard or gamepad focus matches a
        /// hover.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) => _hovered = false;

        public void OnSelect(BaseEventData eventData) => _selected = true;

        public void OnDeselect(BaseEventData eventData) => _selected = false;
    }
}
