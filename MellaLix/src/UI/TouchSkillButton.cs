/*
 * Turns touch events on one skill button into dash, held-basic or aimed-cast events, tracking only
 * the finger that pressed it first. A press records the start point and clears the drag delta.
 * Drags keep updating the delta from that start point. The release then decides what to emit. Dash
 * fires on press. A held basic reports on at press, its direction while dragging and off at
 * release. A classic cast shows the cancel zone on press and fires, or is cancelled, on release.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using MellaLix.Core;

namespace MellaLix.UI
{
    public class TouchSkillButton : MonoBehaviour, IDragHandler, IPointerUpHandler, IPointerDownHandler
    {
        public int SpellSlot;
        public bool IsHoldBasic = false;
        /// <summary>
        /// Every handler checks IsDash before IsHoldBasic, so a button with both flags set behaves
        /// only as a dash.
        /// </summary>
        public bool IsDash = false;
        
        public RectTransform CancelZoneRect; 
        
        [Header("Emissions")]
        public System.Action<int, Vector2> OnSkillFired;
        public System.Action<bool, Vector2> OnBasicStateChanged; 
        public System.Action OnDashFired;
        /// <summary>
        /// Raised with true on press and false on release, and only for classic casts.
        /// </summary>
        public System.Action<bool> OnCancelZoneVisibility; 

        // Pointer actif : -1 = aucun. Isole le drag/release au doigt d'origine.
        private int _activePointerId = -1;

        private Vector2 _downScreenPos;
        private Vector2 _lastDelta;
        private bool _pointerDown = false;

        // Zone d'annulation : 120px de diametre (60px de rayon) a (-130, 130)
        // relatif au bouton.
        private static readonly Vector2 CancelZoneOffset = new Vector2(-130f, 130f);
        private const float CancelZoneRadius = 60f;

        public void OnPointerDown(PointerEventData eventData)
        {
            // A second finger landing while one is held is ignored, so drag and release stay bound
            // to the first pointer.
            if (_pointerDown) return;
            _pointerDown = true;
            _activePointerId = eventData.pointerId;
            _downScreenPos = eventData.position;
            // Cleared so that a tap with no drag event releases with a zero delta.
            _lastDelta = Vector2.zero;

            if (IsDash)
            {
                OnDashFired?.Invoke();
            }
            else if (IsHoldBasic)
            {
                OnBasicStateChanged?.Invoke(true, Vector2.zero);
            }
            else
            {
                OnCancelZoneVisibility?.Invoke(true);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_pointerDown || eventData.pointerId != _activePointerId) return;

            // The delta is measured from the press point, not from the previous drag event.
            _lastDelta = eventData.position - _downScreenPos;
            if (IsHoldBasic && !IsDash)
            {
                // 16 is 4px squared: a delta of (3,2) gives 13, so the direction stays zero until
                // the finger has moved more than 4px.
                Vector2 dir = _lastDelta.sqrMagnitude > 16f ? _lastDelta.normalized : Vector2.zero;
                OnBasicStateChanged?.Invoke(true, dir);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!_pointerDown || eventData.pointerId != _activePointerId) return;
            _pointerDown = false;
            _activePointerId = -1;

            // A dash already fired on press, so the release only frees the pointer.
            if (IsDash)
            {
                return;
            }

            if (IsHoldBasic)
            {
                OnBasicStateChanged?.Invoke(false, Vector2.zero);
                return;
            }

            // Cast skill classique : tirer hors-bouton vers une zone annule.
            // CancelZoneRect assigne : rectangle d'ecran, prioritaire.
            bool inZone = CancelZoneRect != null &&
                RectTransformUtility.RectangleContainsScreenPoint(
                    CancelZoneRect, eventData.position, eventData.pressEventCamera);

            // Hidden before the zone test so that it closes whether the cast fires or is
            // cancelled.
            OnCancelZoneVisibility?.Invoke(false);

            if (inZone) return;

            if (CancelZoneRect != null)
            {
                // Rectangle negatif : tout relachement hors zone tire.
                // Un tap sec (delta sous la zone morte) tire sans direction.
                Vector2 aim = _lastDelta.sqrMagnitude >= 16f ? _lastDelta.normalized : Vector2.zero;
                // This test is >= 16, so a drag of exactly 4px aims here, while OnDrag needs more
                // than 4px.
                OnSkillFired?.Invoke(SpellSlot, aim);
                return;
            }

            // With no rect assigned, TouchAimEvaluator decides from the delta, offset and radius.
            // True fires with the direction it returns; false drops the cast with no event.
            if (TouchAimEvaluator.EvaluateDragRelease(_lastDelta, CancelZoneOffset, CancelZoneRadius, out Vector2 dragAim))
            {
                OnSkillFired?.Invoke(SpellSlot, dragAim);
            }
        }
    }
}
