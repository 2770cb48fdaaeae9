/*
 * Drives a Unity camera that follows a target transform from a pitched, yawed height, with the
 * follow and zoom math delegated to CameraRigMath and the smoothed focus held in a
 * CameraRigStepState. SetTarget and SetContext snap the rig straight onto the target the first
 * time both are usable. Each LateUpdate then updates zoom, steps the focus toward the target plus
 * a look-ahead lead, layers decaying kick, trauma shake with roll and FOV punch on top, and writes
 * position and rotation. Follow and zoom smoothing use scaled delta time, while kick, shake and
 * FOV punch decay on capped unscaled time, so they keep settling during hitstop. When map data is
 * set, it supplies the ground height and the bounds the focus is clamped to.
 */
using UnityEngine;
using UnityEngine.Serialization;

using SimCameraMath = MellaLix.Core.CameraRigMath;
using SimCameraState = MellaLix.Core.CameraRigStepState;

namespace MellaLix.Player
{
    /// <summary>
    /// Third-person isometric(ish) camera with focus framing.
    /// Pure math/state lives in <see cref="SimCameraMath"/> / <see cref="SimCameraState"/>.
    /// </summary>
    public class CameraRigController : MonoBehaviour
    {
        /// <summary>
        /// The Y component, multiplied by CurrentZoomScale, is the camera height passed to both the
        /// offset math and the visible-bounds math.
        /// </summary>
        [SerializeField] private Vector3 _baseOffset = new Vector3(-3.84f, 22f, -14.33f);
        /// <summary>
        /// The same pitch and yaw feed Quaternion.Euler in ApplyCameraTransform and the offset and
        /// bounds math, so the view direction and the framing stay consistent.
        /// </summary>
        [SerializeField] private float _pitchAngle = 56f;
        [SerializeField] private float _yawAngle = 15f;

        [Header("Follow & Deadzone")]
        [SerializeField] private float _followRate = 9f;
        [SerializeField] private float _verticalRate = 5.5f;
        [SerializeField] private float _followDeadzoneMeters = 0.16f;

        [Header("Look-Ahead")]
        [SerializeField] private float _cursorLookAheadMax = 2.55f;
        /// <summary>
        /// Pointer offsets are in normalized viewport units; below the deadzone there is no lead,
        /// and the lead reaches _cursorLookAheadMax at _cursorMaxNdc.
        /// </summary>
        [SerializeField] private float _cursorDeadzoneNdc = 0.18f;
        [SerializeField] private float _cursorMaxNdc = 0.86f;
        [SerializeField] private float _moveLeadMeters = 0.95f;
        /// <summary>
        /// Cap on the pointer lead plus move lead, applied before _lookAheadScale.
        /// </summary>
        [SerializeField] private float _maxTotalLookAhead = 2.85f;
        [SerializeField] private float _lookAheadRate = 5.6f;

        [Header("Zoom")]
        [SerializeField] private float _minUserZoom = 0.78f;
        [SerializeField] private float _maxUserZoom = 1.15f;
        [SerializeField] private float _zoomStepPerNotch = 0.085f;
        [SerializeField] private float _zoomSmoothRate = 8.5f;
        /// <summary>
        /// Also raises the upper clamp of CurrentZoomScale, so horde zoom can go past _maxUserZoom.
        /// </summary>
        [SerializeField] private float _maxHordeZoomBonus = 0.1f;

        /// <summary>
        /// Replaced in Awake by the camera's own FOV, which becomes the value every FOV punch
        /// returns to.
        /// </summary>
        private float _baseFov = 38f;
        private UnityEngine.Camera _cam;
        private float _shakeMultiplier = 1f;
        private float _lookAheadScale = 1f;
        private MellaLix.Core.ArenaMapData _mapData;
        private MellaLix.Core.RunTimeController _timeController;
        private PlayerInputRouter _input;

        /// <summary>
        /// Holds the smoothed focus (XZ and ground Y) and the Initialized flag; reset by Snap and
        /// advanced by StepFollowState.
        /// </summary>
        private SimCameraState _rigState;
        private float _fovPunchOffset;
        private UnityEngine.Vector3 _kickOffset;
        /// <summary>
        /// Kept in 0..1; shake amplitude grows with its square.
        /// </summary>
        private float _trauma;
        private bool _zoomEnabled = true;

        /// <summary>
        /// The user and horde zooms are added together; the targets change instantly and the
        /// current values ease toward them in LateUpdate.
        /// </summary>
        private float _userZoomTarget = 1f;
        private float _userZoomCurrent = 1f;
        private float _hordeZoomTarget;
        private float _hordeZoomCurrent;

        public Vector2 CurrentGroundFocusXZ => _rigState.FocusXZ;
        public float YawAngle => _yawAngle;
        /// <summary>
        /// Defaults give a range of 0.78 to 1.25, e.g. user 1.15 plus horde 0.1 gives 1.25, the
        /// ceiling.
        /// </summary>
        public float CurrentZoomScale =>
            UnityEngine.Mathf.Clamp(_userZoomCurrent + _hordeZoomCurrent, _minUserZoom, _maxUserZoom + _maxHordeZoomBonus);

        [SerializeField] private Transform _target;

        private void Awake()
        {
            _cam = GetComponent<UnityEngine.Camera>();
            if (_cam != null)
            {
                _baseFov = _cam.fieldOfView;
                // Raises the far clip plane to at least 280 and leaves a larger value alone.
                if (_cam.farClipPlane < 280f)
                {
                    _cam.farClipPlane = 280f;
                }
            }
        }

        public void SetContext(MellaLix.Core.ArenaMapData mapData, MellaLix.Core.RunTimeController timeController)
        {
            _mapData = mapData;
            _timeController = timeController;

            // Snaps only while the state is uninitialized, so setting the context again mid-run
            // does not make the camera jump.
            if (_target != null && !_rigState.Initialized)
            {
                SnapToTarget();
            }
        }

        public void SetTarget(UnityEngine.Transform target, PlayerInputRouter input = null)
        {
            // Evaluated before the new target is stored, so replacing one target with another
            // after initialization does not snap; the camera glides there instead.
            bool wasUninitialized = _target == null || !_rigState.Initialized;
            _target = target;
            _input = input;

            if (wasUninitialized && _target != null)
            {
                SnapToTarget();
            }
        }

        public void SnapToTarget()
        {
            if (_target == null)
            {
                return;
            }

            Vector2 focus = new Vector2(_target.position.x, _target.position.z);
            float groundY = SampleStableGroundY(focus);
            _rigState.Snap(focus, groundY);
            _trauma = 0f;
            _kickOffset = Vector3.zero;
            _fovPunchOffset = 0f;
            // Zoom jumps straight to its targets so the snapped framing does not ease in
            // afterwards.
            _hordeZoomCurrent = _hordeZoomTarget;
            _userZoomCurrent = _userZoomTarget;

            ComputeBoundsParams(out float boundsHalf, out float wX, out float eX, out float sZ, out float nZ);
            // The bounds depend on CurrentZoomScale, so the zoom is settled above before they are
            // computed.
            _rigState.FocusXZ = SimCameraMath.ClampFocusToMapBounds(focus, focus, boundsHalf, wX, eX, sZ, nZ);

            // Applies the transform with no shake or roll, then resets the FOV to base.
            ApplyCameraTransform(Vector3.zero, 0f);
            if (_cam != null)
            {
                _cam.fieldOfView = _baseFov;
            }
        }

        public void SetShakeIntensity(float multiplier)
        {
            // A multiplier of 0 turns off the positional trauma shake, but the FOV punch and the
            // kick clamp it to minimums of 0.35 and 0.25, so they never vanish completely.
            _shakeMultiplier = UnityEngine.Mathf.Clamp(multiplier, 0f, 1.5f);
        }

        public void SetLookAheadScale(float scale)
        {
            _lookAheadScale = UnityEngine.Mathf.Clamp01(scale);
        }

        /// <summary>Disable for codex / overlays / high-res captures (forces zoom 1.0).</summary>
        public void SetZoomEnabled(bool enabled)
        {
            _zoomEnabled = enabled;
            if (!enabled)
            {
                // Only the target is reset; _userZoomCurrent eases back to 1 through the smoothing
                // in LateUpdate.
                _userZoomTarget = 1f;
            }
        }

        public void AddTrauma(float amount)
        {
            if (amount <= 0f) return;
            _trauma = UnityEngine.Mathf.Clamp01(_trauma + amount);
        }

        /// <summary>
        /// Perspective-correct hit punch.
        /// Negative <paramref name="deltaDegrees"/> narrows FOV for impact feel.
        /// </summary>
        public void AddFovPunch(float deltaDegrees)
        {
            float scaled = deltaDegrees * Mathf.Clamp(_shakeMultiplier, 0.35f, 1.5f);
            // With a multiplier of 1, a punch of -3 followed by another -3 gives -6, which clamps
            // to -5.5.
            _fovPunchOffset = Mathf.Clamp(_fovPunchOffset + scaled, -5.5f, 3.5f);
        }

        /// <summary>World-space XZ kick that decays quickly (physical recoil on XZ plane).</summary>
        public void AddDirectionalKick(Vector3 worldDir, float strength)
        {
            worldDir.y = 0f;
            // Directions that are nearly vertical or zero-length are ignored, which avoids
            // normalizing a near-zero vector.
            if (worldDir.sqrMagnitude < 0.001f)
            {
                return;
            }

            _kickOffset += worldDir.normalized * (strength * Mathf.Clamp(_shakeMultiplier, 0.25f, 1.5f));
            // Stacked kicks are capped at a magnitude of 1.15, keeping their direction.
            if (_kickOffset.magnitude > 1.15f)
            {
                _kickOffset = _kickOffset.normalized * 1.15f;
            }
        }

        public void SetHordeDensityZoom(int activeEnemies)
        {
            // At 15 enemies or fewer the bonus is 0; at 40 it is 25 × 0.0022 = 0.055; from 61
            // upward it clamps to 0.1.
            _hordeZoomTarget = UnityEngine.Mathf.Clamp((activeEnemies - 15) * 0.0022f, 0f, _maxHordeZoomBonus);
        }

        private void LateUpdate()
        {
            if (_target == null)
            {
                return;
            }

            // && binds tighter than ||, so the Time.timeScale fallback applies only when there is
            // no time controller.
            if (_timeController != null && _timeController.IsPaused || (_timeController == null && Time.timeScale <= 0.001f))
            {
                return;
            }

            bool isHitstop = _timeController != null && _timeController.IsInHitstop;
            float scaledDelta = Time.deltaTime;
            // Capped at 0.05 s so a long frame cannot wipe out the shake or kick in a single step.
            float safeUnscaled = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // Zoom input + smoothing always run so reset/focus paths can restore a clean framing.
            if (_zoomEnabled && !isHitstop && _input != null && Mathf.Abs(_input.ZoomScrollDelta) > 0.01f)
            {
                // A positive scroll lowers the scale and so the camera height; one notch moves the
                // target by 0.085, e.g. 1.0 to 0.915.
                _userZoomTarget = UnityEngine.Mathf.Clamp(
                    _userZoomTarget - (_input.ZoomScrollDelta * _zoomStepPerNotch),
                    _minUserZoom,
                    _maxUserZoom);
            }

            if (scaledDelta > 0f)
            {
                _userZoomCurrent = UnityEngine.Mathf.Lerp(_userZoomCurrent, _userZoomTarget,
                    SimCameraMath.ExpSmoothAlpha(_zoomSmoothRate, scaledDelta));
                // Horde zoom eases at a slow fixed rate of 2.2, so enemy-count swings do not make
                // the camera pump.
                _hordeZoomCurrent = UnityEngine.Mathf.Lerp(_hordeZoomCurrent, _hordeZoomTarget,
                    SimCameraMath.ExpSmoothAlpha(2.2f, scaledDelta));
            }

            // The focus freezes during hitstop, while the effects below keep animating.
            if (!isHitstop && scaledDelta > 0f)
            {
                Vector2 desiredFocus = new Vector2(_target.position.x, _target.position.z);
                float desiredGroundY = SampleStableGroundY(desiredFocus);
                Vector2 desiredLookAheadXZ = ComputeDesiredLookAhead();

                ComputeBoundsParams(out float boundsHalf, out float westX, out float eastX, out float southZ, out float northZ);

                SimCameraMath.StepFollowState(
                    ref _rigState,
                    desiredFocus,
                    desiredGroundY,
                    desiredLookAheadXZ,
                    scaledDelta,
                    _followRate,
                    _verticalRate,
                    _lookAheadRate,
                    _followDeadzoneMeters,
                    boundsHalf,
                    westX,
                    eastX,
                    southZ,
                    northZ);
            }

            Vector3 additiveOffset = Vector3.zero;
            float rollDeg = 0f;

            if (_kickOffset.sqrMagnitude > 0.00005f)
            {
                additiveOffset += _kickOffset;
                // The kick is applied at full strength this frame, then decays at rate 16; below
                // the threshold it snaps to exactly zero.
                _kickOffset = Vector3.Lerp(_kickOffset, Vector3.zero, SimCameraMath.ExpSmoothAlpha(16f, safeUnscaled));
            }
            else
            {
                _kickOffset = Vector3.zero;
            }

            if (_trauma > 0.001f)
            {
                float traumaSq = _trauma * _trauma;
                // Trauma 0.5 with multiplier 1 gives 0.25 × 0.72 = 0.18 m of maximum offset.
                float maxOff = traumaSq * 0.72f * _shakeMultiplier;
                float t = Time.unscaledTime * 34f;

                // Each axis samples Perlin noise along a different path so the axes move
                // independently; vertical swing reaches 0.45 of the horizontal amplitude.
                additiveOffset += new Vector3(
                    (Mathf.PerlinNoise(t, 0.37f) - 0.5f) * 2f * maxOff,
                    ((Mathf.PerlinNoise(0.71f, t) - 0.5f) * 0.9f) * maxOff,
                    (Mathf.PerlinNoise(t * 0.93f, t + 4.1f) - 0.5f) * 2f * maxOff);

                rollDeg = (Mathf.PerlinNoise(t * 0.85f, 11.3f) - 0.5f) * 2f * (traumaSq * 0.85f * _shakeMultiplier);

                // Drains 2.75 per unscaled second, so full trauma is gone in about 0.36 s.
                _trauma = Mathf.Max(0f, _trauma - (safeUnscaled * 2.75f));
            }

            if (_cam != null)
            {
                // While a punch is active it decays toward zero and is reapplied each frame;
                // otherwise the FOV is restored to base once if it drifted.
                if (Mathf.Abs(_fovPunchOffset) > 0.01f)
                {
                    _fovPunchOffset = Mathf.Lerp(_fovPunchOffset, 0f, SimCameraMath.ExpSmoothAlpha(14f, safeUnscaled));
                    _cam.fieldOfView = _baseFov + _fovPunchOffset;
                }
                else if (Mathf.Abs(_cam.fieldOfView - _baseFov) > 0.01f)
                {
                    _fovPunchOffset = 0f;
                    _cam.fieldOfView = _baseFov;
                }
            }

            ApplyCameraTransform(additiveOffset, rollDeg);
        }

        private Vector2 ComputeDesiredLookAhead()
        {
            if (_input == null || _lookAheadScale <= 0.001f)
            {
                return Vector2.zero;
            }

            // Move input counts only when its length exceeds 0.2 (squared 0.04).
            Vector2 moveLead = _input.MoveInput.sqrMagnitude > 0.04f
                ? _input.MoveInput * _moveLeadMeters
                : Vector2.zero;

            if (_input.IsUsingTouch)
            {
                // Touch ignores the pointer: full move input gives 0.95 × 1.45 ≈ 1.38 m, under the
                // 0.72 × 2.85 ≈ 2.05 m cap.
                Vector2 touchLead = Vector2.ClampMagnitude(moveLead * 1.45f, _maxTotalLookAhead * 0.72f);
                return touchLead * _lookAheadScale;
            }

            Vector2 viewportLookAhead = SimCameraMath.ComputeViewportLookAhead(
                _input.PointerViewportOffset,
                _cursorDeadzoneNdc,
                _cursorMaxNdc,
                _cursorLookAheadMax);

            // The viewport lead is turned into world XZ by the camera yaw, so pushing the pointer
            // toward the screen edge leads the view in that direction.
            Vector2 pointerWorldLead = SimCameraMath.ScreenToWorldXZ(viewportLookAhead, _yawAngle);
            Vector2 combinedDesired = pointerWorldLead + (moveLead * 0.55f);
            return Vector2.ClampMagnitude(combinedDesired, _maxTotalLookAhead) * _lookAheadScale;
        }

        private float SampleStableGroundY(Vector2 posXZ)
        {
            if (_mapData != null && _mapData.NavGrid != null && _mapData.NavGrid.IsValid)
            {
                // Uses the map height only while the nav grid is valid; otherwise the focus height
                // follows the target's Y.
                return _mapData.SampleHeight(posXZ);
            }

            return _target != null ? _target.position.y : 0f;
        }

        private void ComputeBoundsParams(out float boundsHalf, out float westExtentX, out float eastExtentX, out float southExtentZ, out float northExtentZ)
        {
            // An inset of 1.5 from the map half extent, or 112.5 when there is no map.
            boundsHalf = _mapData != null ? _mapData.HalfExtent - 1.5f : 112.5f;

            float offsetY = _baseOffset.y * CurrentZoomScale;

            // Uses base FOV rather than the punched FOV, so punches do not move the focus clamp.
            float fov = _cam != null ? _baseFov : 38f;
            float aspect = _cam != null && _cam.aspect > 0.1f ? _cam.aspect : 16f / 9f;
            SimCameraMath.ComputeVisibleGroundBoundsXZ(offsetY, _pitchAngle, _yawAngle, fov, aspect, out westExtentX, out eastExtentX, out southExtentZ, out northExtentZ);
        }

        private void ApplyCameraTransform(Vector3 additiveOffset, float rollDeg)
        {
            float currentZoom = CurrentZoomScale;

            Vector3 groundFocus = new Vector3(_rigState.FocusXZ.x, _rigState.FocusY, _rigState.FocusXZ.y);
            Vector3 cameraOffset = SimCameraMath.ComputeCameraOffset(_baseOffset.y * currentZoom, _pitchAngle, _yawAngle);

            // The additive shake and kick are added in world space after the offset is placed, so
            // they do not rotate with the camera.
            transform.position = groundFocus + cameraOffset + additiveOffset;

            transform.rotation = Quaternion.Euler(_pitchAngle, _yawAngle, rollDeg);
        }
    }
}
