/*
 * Gives a character a shadow body that follows terrain and airborne motion, with veils and an ink
 * trail. It mounts four veil renderers on spine bones and builds one curved mesh for them, then
 * pushes theme, doom and stealth values to the veils through one reused property block. While the
 * character moves on the ground it emits an ink wake. It also tilts the shadow spine bones to
 * follow the terrain slope or an airborne arc. Callers push context through SetRigContext. Update
 * puts the bones back to the pose saved before the last solve. LateUpdate saves the pose again,
 * applies the smoothed tilt and records the result, so the next restore can tell whether another
 * system rewrote the bones in between.
 */
using UnityEngine;
using UnityEngine.Rendering;
using MellaLix.Core;
using MellaLix.VFX;

namespace MellaLix.Player
{
    public class VexShadowPresenceRig : MonoBehaviour
    {
        /// <summary>
        /// Placement recipe for one veil. It names the bone to parent to, then a fallback bone,
        /// then the visual root as last resort. It also gives the child name used to find or create
        /// the veil object, its local transform, and the shader phase and alpha that ApplyMpbAll
        /// writes for that renderer.
        /// </summary>
        private struct VeilSlot
        {
            public string AnchorBoneName;
            public string FallbackBoneName;
            public string ChildName;
            public Vector3 LocalOffset;
            public Vector3 LocalEuler;
            public Vector3 LocalScale;
            public float PhaseOffset;
            public float BaseAlpha;
        }

        /// <summary>
        /// Used only when the material at WispMatResourcePath cannot be loaded or its shader is
        /// unsupported.
        /// </summary>
        private const string WispShaderName = "MellaLix/VexShadowWisp";
        private const string WispMatResourcePath = "VFX/Mat_VexShadowWisp";

        /// <summary>
        /// Above this altitude the body counts as airborne even when the airborne flag is false.
        /// The solver switches to the arc poses and the ink wake stops.
        /// </summary>
        private const float GroundedMaxAltitude = 0.14f;

        /// <summary>
        /// When all three sampled height differences (root to twin, root to look-ahead, left to
        /// right) fall below this, the ground counts as flat and every target angle and offset
        /// stays zero.
        /// </summary>
        private const float FlatHeightEpsilon = 0.015f;
        private const float MaxSlopePitchDeg = 32.0f;
        private const float MaxSlopeRollDeg = 22.0f;
        private const float MaxSpineBendDeg = 34.0f;
        /// <summary>
        /// Per-frame blend is 1 - exp(-SmoothRate * dt). At 60 fps that is 1 - e^-0.3 ≈ 0.26, so
        /// about a quarter of the remaining gap closes each frame.
        /// </summary>
        private const float SmoothRate = 18f;

        /// <summary>
        /// Index order here also indexes _veilRenderers, _slotBaseAlpha and _slotPhase. The two
        /// shoulder slots mirror each other through the sign of the z offset and of the x Euler
        /// angle.
        /// </summary>
        private static readonly VeilSlot[] Slots = new[]
        {
            new VeilSlot
            {
                AnchorBoneName = "Shadow_Body4_SKN", FallbackBoneName = "Shadow_Body3_SKN", ChildName = "VexShadowVeil_Crown",
                LocalOffset = new Vector3(0.08f, 0.015f, 0f), LocalEuler = new Vector3(4f, 90f, 0f),
                LocalScale = new Vector3(0.42f, 0.56f, 0.62f), PhaseOffset = 0f, BaseAlpha = 0.4f
            },
            new VeilSlot
            {
                AnchorBoneName = "Shadow_Body3_SKN", FallbackBoneName = "Shadow_Body2_SKN", ChildName = "VexShadowVeil_ShoulderL",
                LocalOffset = new Vector3(0.04f, 0.018f, 0.14f), LocalEuler = new Vector3(5f, 84f, -4f),
                LocalScale = new Vector3(0.36f, 0.52f, 0.58f), PhaseOffset = 1.7f, BaseAlpha = 0.36f
            },
            new VeilSlot
            {
                AnchorBoneName = "Shadow_Body3_SKN", FallbackBoneName = "Shadow_Body2_SKN", ChildName = "VexShadowVeil_ShoulderR",
                LocalOffset = new Vector3(0.04f, 0.018f, -0.14f), LocalEuler = new Vector3(-5f, 96f, -4f),
                LocalScale = new Vector3(0.36f, 0.52f, 0.58f), PhaseOffset = 3.4f, BaseAlpha = 0.36f
            },
            new VeilSlot
            {
                AnchorBoneName = "Shadow_Body2_SKN", FallbackBoneName = "Shadow_Body1_SKN", ChildName = "VexShadowVeil_SpineTail",
                LocalOffset = new Vector3(0.06f, 0.015f, 0f), LocalEuler = new Vector3(3f, 90f, 0f),
                LocalScale = new Vector3(0.46f, 0.5f, 0.58f), PhaseOffset = 2.5f, BaseAlpha = 0.38f
            }
        };

        /// <summary>
        /// Property IDs are resolved once, so ApplyMpbAll does no string lookups per renderer.
        /// </summary>
        private static readonly int PropDoomFactor = Shader.PropertyToID("_DoomFactor");
        private static readonly int PropStealthFactor = Shader.PropertyToID("_StealthFactor");
        private static readonly int PropPhaseOffset = Shader.PropertyToID("_PhaseOffset");
        private static readonly int PropAlpha = Shader.PropertyToID("_Alpha");
        private static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int PropEdgeColor = Shader.PropertyToID("_EdgeColor");
        private static readonly int PropRimColor = Shader.PropertyToID("_RimColor");
        private static readonly int PropDoomColor = Shader.PropertyToID("_DoomColor");
        private static readonly int PropStealthColor = Shader.PropertyToID("_StealthColor");
        private static readonly int PropEmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// IsVanilla on this snapshot decides whether veils and wake use built-in art colors or the
        /// skin palette.
        /// </summary>
        private SkinVfxThemeSnapshot _theme = SkinVfxThemeSnapshot.CreateVanillaDefault(0);

        /// <summary>
        /// Before initialization the theme is only stored; EnsureInitialized pushes it later
        /// through its own ApplyMpbAll call.
        /// </summary>
        public void ApplySkinVfxTheme(SkinVfxThemeSnapshot theme)
        {
            _theme = theme;
            if (_initialized)
                ApplyMpbAll();
        }

        private Mesh _veilMesh;
        /// <summary>
        /// Set only when the material was built from the shader at runtime, so OnDestroy destroys
        /// it. A material loaded from Resources is held only in _sharedWispMat and is left alone.
        /// </summary>
        private Material _ownedWispMat;
        private Material _sharedWispMat;
        /// <summary>
        /// Same length and index order as Slots. An entry stays null when its slot was never
        /// mounted, and ApplyMpbAll skips it.
        /// </summary>
        private Renderer[] _veilRenderers;
        /// <summary>
        /// Copied from Slots when a slot is mounted, so ApplyMpbAll reads per-renderer values
        /// without touching the static table.
        /// </summary>
        private float[] _slotBaseAlpha;
        private float[] _slotPhase;
        /// <summary>
        /// One block reused for every renderer; it is cleared before each renderer so values never
        /// leak from one veil to the next.
        /// </summary>
        private MaterialPropertyBlock _mpb;

        // Wake emitter (movement).
        private ParticleSystem _wakeInkPs;
        /// <summary>
        /// Created at runtime and destroyed in OnDestroy, along with _wakeInkMat.
        /// </summary>
        private Texture2D _inkTex;
        private Material _wakeInkMat;
        private Transform _wakeAnchor;
        /// <summary>
        /// Horizontal speed for the wake comes from the distance between this and the current
        /// position each LateUpdate.
        /// </summary>
        private Vector3 _lastPos;
        private bool _hasLastPos;
        /// <summary>
        /// Fractional particle debt carried between frames, so low emission rates still add up to
        /// whole particles over time.
        /// </summary>
        private float _emitAccum;

        // ── Posture solver state ────────────────────────────────────────────
        private Transform _visualRoot;
        /// <summary>
        /// These are the Ground bones the posture solver rotates. They differ from the SKN bones
        /// the veils and wake anchor hang on.
        /// </summary>
        private Transform _shadowRootBone;
        private Transform _shadowBody2Bone;
        private Transform _shadowBody3Bone;
        private Transform _shadowBody4Bone;
        /// <summary>
        /// When null, the solver does nothing except clear its smoothing and undo any applied pose.
        /// </summary>
        private ArenaMapData _mapData;
        /// <summary>
        /// Context fields are written by SetRigContext and read by the solver and the wake on later
        /// frames until replaced.
        /// </summary>
        private float _ctxAltitude;
        private Vector3 _ctxVelocityWS;
        private bool _ctxIsAirborne;
        private bool _ctxIsRDiving;
        private bool _ctxIsKnockUp;

        // Applied-pose tracking so the solver is idempotent across Update/LateUpdate.
        private bool _hasAppliedPose;
        /// <summary>
        /// Pose saved just before the solver's last change; RestorePreSolverPose writes these back.
        /// </summary>
        private Vector3 _preRootLocalPos;
        private Quaternion _preRootLocalRot;
        private Quaternion _preBody2LocalRot;
        private Quaternion _preBody3LocalRot;
        private Quaternion _preBody4LocalRot;
        /// <summary>
        /// Pose left by the solver's last change. If the bones no longer match it, another system
        /// wrote them and the saved pre-pose is stale.
        /// </summary>
        private Vector3 _postRootLocalPos;
        private Quaternion _postRootLocalRot;
        private Quaternion _postBody2LocalRot;
        private Quaternion _postBody3LocalRot;
        private Quaternion _postBody4LocalRot;

        // Smoothed angles (approach exponentially over dt) so hill crossings read as readable momentum, not perfect gluing.
        private bool _solverHasHistory;
        /// <summary>
        /// True from LateUpdate until the next Update. SetRigContext only re-solves inside this
        /// window, so the solve runs after other per-frame changes.
        /// </summary>
        private bool _inLateUpdateWindow;
        /// <summary>
        /// Makes the smoothing capture its starting values once per frame; later solves in the same
        /// frame blend from the same start.
        /// </summary>
        private bool _frameStepCaptured;
        private float _smRootPitch, _smRootRoll;
        private float _smBend2, _smBend3, _smBend4;
        private Vector3 _smRootOffsetWS;
        // Values captured at frame start so exp interpolation is stable across Update + LateUpdate in the same render frame.
        private float _frameStartPitch, _frameStartRoll;
        private float _frameStartBend2, _frameStartBend3, _frameStartBend4;
        private Vector3 _frameStartOffsetWS;

        /// <summary>
        /// Set at the start of EnsureInitialized, so a failed material lookup there is not retried
        /// by a later call to it.
        /// </summary>
        private bool _initialized;

        private void Awake()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Caches the bones first, so the posture solver works even without a material. Veils, wake
        /// emitter and property-block push only happen once a wisp material resolves. After that,
        /// only RebindVisual tries ResolveMaterial again.
        /// </summary>
        public void EnsureInitialized()
        {
            if (_initialized)
                return;

            _initialized = true;
            _mpb = new MaterialPropertyBlock();
            // Seeds the wake's last position so the first wake update does not read a jump from
            // the origin.
            _lastPos = transform.position;
            _hasLastPos = true;

            _visualRoot = ResolveVisualRoot(null);
            CacheShadowSpineBones(_visualRoot);

            ResolveMaterial();
            // With no usable material the method stops here. The veil arrays, wake emitter and
            // wake anchor stay unset, and UpdateMovementWake and ApplyMpbAll return early.
            if (_sharedWispMat == null) return;

            _veilMesh = BuildCurvedVeilMesh();
            _veilRenderers = new Renderer[Slots.Length];
            _slotBaseAlpha = new float[Slots.Length];
            _slotPhase = new float[Slots.Length];

            MountVeilSlots(_visualRoot);

            // The wake follows the Body2 skin bone when it exists, otherwise this object's own
            // transform.
            var anchor = FindDescendant(_visualRoot, "Shadow_Body2_SKN");
            _wakeAnchor = anchor != null ? anchor : transform;

            BuildMovementWakeEmitter();
            ApplyMpbAll();
        }

        /// <summary>
        /// Undoes any applied tilt on the old bones before dropping them. Skipping the restore
        /// would leave the old skeleton permanently tilted. It also clears the smoothing history,
        /// so the first solve on the new bones snaps instead of easing in from the old pose.
        /// </summary>
        public void RebindVisual(Transform newVisualRoot = null)
        {
            if (_hasAppliedPose)
                RestorePreSolverPose();
            _hasAppliedPose = false;
            _solverHasHistory = false;
            _frameStepCaptured = false;
            ResetSmoothedSolver();

            if (!_initialized)
            {
                // EnsureInitialized will cache from the (re)mounted visual root.
                EnsureInitialized();
                // EnsureInitialized has already bound the default root, so rebinding is only
                // needed when a different root was passed.
                if (newVisualRoot == null || _visualRoot == newVisualRoot)
                    return;
            }

            _visualRoot = ResolveVisualRoot(newVisualRoot);
            CacheShadowSpineBones(_visualRoot);

            // Retries material resolution, which is how a visual mounted after a failed first
            // lookup can still get veils.
            if (_sharedWispMat == null) ResolveMaterial();
            if (_sharedWispMat != null)
            {
                if (_veilMesh == null) _veilMesh = BuildCurvedVeilMesh();
                // Arrays are rebuilt only when missing or of the wrong length, so renderer
                // references from an earlier mount survive a rebind.
                if (_veilRenderers == null || _veilRenderers.Length != Slots.Length) _veilRenderers = new Renderer[Slots.Length];
                if (_slotBaseAlpha == null || _slotBaseAlpha.Length != Slots.Length) _slotBaseAlpha = new float[Slots.Length];
                if (_slotPhase == null || _slotPhase.Length != Slots.Length) _slotPhase = new float[Slots.Length];

                // Existing veil children are found by name under each anchor and reused, so
                // rebinding to the same hierarchy does not create duplicates.
                MountVeilSlots(_visualRoot);
            }

            var anchor = FindDescendant(_visualRoot, "Shadow_Body2_SKN");
            _wakeAnchor = anchor != null ? anchor : transform;
            ApplyMpbAll();
        }

        /// <summary>
        /// Priority is the explicit root, then a direct child named "VexVisual", then this
        /// transform. transform.Find here only looks one level down.
        /// </summary>
        private Transform ResolveVisualRoot(Transform explicitRoot)
        {
            if (explicitRoot != null)
                return explicitRoot;

            var directVisual = transform.Find("VexVisual");
            return directVisual != null ? directVisual : transform;
        }

        /// <summary>
        /// For each slot it finds or creates the named child under the anchor bone and resets its
        /// local transform every time. The shared mesh and material are assigned only when that
        /// slot's filter or renderer has none, so an existing child keeps whatever mesh or material
        /// it already had.
        /// </summary>
        private void MountVeilSlots(Transform visualRoot)
        {
            if (visualRoot == null || _sharedWispMat == null || _veilMesh == null) return;

            for (int i = 0; i < Slots.Length; i++)
            {
                var slot = Slots[i];
                var anchor = FindDescendant(visualRoot, slot.AnchorBoneName)
                          ?? FindDescendant(visualRoot, slot.FallbackBoneName)
                          ?? visualRoot;
                if (anchor == null) continue;

                var child = anchor.Find(slot.ChildName);
                GameObject go;
                if (child != null)
                    go = child.gameObject;
                else
                {
                    go = new GameObject(slot.ChildName);
                    go.transform.SetParent(anchor, false);
                }

                go.transform.localPosition = slot.LocalOffset;
                go.transform.localRotation = Quaternion.Euler(slot.LocalEuler);
                go.transform.localScale = slot.LocalScale;

                if (!go.TryGetComponent<MeshFilter>(out var mf))
                    mf = go.AddComponent<MeshFilter>();
                if (mf.sharedMesh == null)
                    mf.sharedMesh = _veilMesh;

                if (!go.TryGetComponent<MeshRenderer>(out var mr))
                    mr = go.AddComponent<MeshRenderer>();
                if (mr.sharedMaterial == null)
                    mr.sharedMaterial = _sharedWispMat;

                // Shadows, light probes and reflection probes are turned off on every mount,
                // including reused children.
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;

                // Stored by slot index so ApplyMpbAll can pair each renderer with its phase and
                // alpha.
                _veilRenderers[i] = mr;
                _slotBaseAlpha[i] = slot.BaseAlpha;
                _slotPhase[i] = slot.PhaseOffset;
            }
        }

        /// <summary>
        /// A null root keeps the previously cached bones. Otherwise each field is overwritten, and
        /// a bone missing from the new hierarchy becomes null.
        /// </summary>
        private void CacheShadowSpineBones(Transform visualRoot)
        {
            if (visualRoot == null)
                return;

            _shadowRootBone = FindDescendant(visualRoot, "Shadow_Root_Ground");
            _shadowBody2Bone = FindDescendant(visualRoot, "Shadow_Body2_Ground");
            _shadowBody3Bone = FindDescendant(visualRoot, "Shadow_Body3_Ground");
            _shadowBody4Bone = FindDescendant(visualRoot, "Shadow_Body4_Ground");
        }

        /// <summary>
        /// Stores the context for later frames. A null map undoes the applied pose, but only if the
        /// bones still hold the solver's output, and zeroes the smoothing. Otherwise it solves
        /// immediately only inside the LateUpdate window or while time is frozen; at other times
        /// the next LateUpdate uses these values.
        /// </summary>
        public void SetRigContext(
            ArenaMapData mapData,
            float altitudeAboveGround,
            Vector3 velocityWS,
            bool isAirborne,
            bool isRDiving,
            bool isKnockUp)
        {
            EnsureInitialized();

            _mapData = mapData;
            _ctxAltitude = altitudeAboveGround;
            _ctxVelocityWS = velocityWS;
            _ctxIsAirborne = isAirborne;
            _ctxIsRDiving = isRDiving;
            _ctxIsKnockUp = isKnockUp;

            if (_mapData == null)
            {
                if (_hasAppliedPose)
                    RestorePreSolverPoseIfStillPost();
                ResetSmoothedSolver();
                return;
            }

            // Re-solve only inside the LateUpdate window, or while the game is paused.
            if (_inLateUpdateWindow || Time.timeScale <= 0.0001f)
                SolveShadowPosture();
        }

        /// <summary>
        /// The resource material wins when its shader is supported. If neither path works, both
        /// material fields stay null.
        /// </summary>
        private void ResolveMaterial()
        {
            var resourceMat = Resources.Load<Material>(WispMatResourcePath);
            if (resourceMat != null && resourceMat.shader != null && resourceMat.shader.isSupported)
            {
                _sharedWispMat = resourceMat;
                return;
            }

            var shader = Shader.Find(WispShaderName);
            if (shader != null && shader.isSupported)
            {
                _ownedWispMat = new Material(shader) { name = "Runtime_VexShadowWisp" };
                _sharedWispMat = _ownedWispMat;
            }
        }

        /// <summary>
        /// Runs only in play mode. The emitter is parented to this transform, but simulates in
        /// world space so ink blots stay where they were dropped as the character moves on.
        /// </summary>
        private void BuildMovementWakeEmitter()
        {
            if (!Application.isPlaying) return;

            _inkTex = VexVfxFactory.BuildInkBlotTexture(64);
            _wakeInkMat = VexVfxFactory.CreateParticleMaterial(_inkTex, additive: false, Color.white, 3001);

            _wakeInkPs = VexVfxFactory.CreateEmitter(transform, "VexShadow_MoveWakeInk", _wakeInkMat,
                stretched: false, maxParticles: 48,
                startSize: 0.55f, startLifetime: 1.35f, gravity: -0.02f, speed: 2.4f);
            // Emission is driven by hand from UpdateMovementWake, so the per-particle values set
            // there override these start values.
            var m = _wakeInkPs.main;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var rol = _wakeInkPs.rotationOverLifetime;
            rol.enabled = true;
            rol.z = new ParticleSystem.MinMaxCurve(-1.8f, 1.8f);
            _wakeInkPs.Play(true);
        }

        /// <summary>
        /// The factor is 0 or 1. Once initialized, an unchanged value returns without touching the
        /// renderers. Before initialization the value is stored and pushed by EnsureInitialized.
        /// </summary>
        public void SetDoomReadyVisual(bool doomReady)
        {
            float target = doomReady ? 1f : 0f;
            if (_initialized && Mathf.Abs(_doomFactor - target) < 0.001f)
                return;

            _doomFactor = target;
            if (_initialized)
                ApplyMpbAll();
        }

        /// <summary>
        /// Same pattern as the doom toggle. Stealth lowers wake alpha and sets _StealthFactor on
        /// the veils.
        /// </summary>
        public void SetBrushStealthVisual(bool inBrush)
        {
            float target = inBrush ? 1f : 0f;
            if (_initialized && Mathf.Abs(_stealthFactor - target) < 0.001f)
                return;

            _stealthFactor = target;
            if (_initialized)
                ApplyMpbAll();
        }

        /// <summary>
        /// Drops the pending fraction too, so a partial particle is not emitted right after the
        /// clear.
        /// </summary>
        public void ClearLiveWake()
        {
            _emitAccum = 0f;
            if (_wakeInkPs != null)
                _wakeInkPs.Clear(true);
        }

        private float _doomFactor;
        private float _stealthFactor;

        /// <summary>
        /// Puts the bones back to the saved pre-solver pose without checking whether they still
        /// hold the solver's output. If nothing else rewrites them during the frame, the next solve
        /// starts from the same base and the tilt does not build up frame over frame.
        /// </summary>
        private void Update()
        {
            // Outside the LateUpdate window we do not re-solve: restore the pristine pose and wait.
            _inLateUpdateWindow = false;
            _frameStepCaptured = false;
            if (_hasAppliedPose)
                RestorePreSolverPose();
        }

        /// <summary>
        /// The posture solve runs every LateUpdate, including while paused. The wake update runs
        /// only while time is moving.
        /// </summary>
        private void LateUpdate()
        {
            if (!_initialized) return;

            _inLateUpdateWindow = true;
            SolveShadowPosture();

            // While paused, live particles are cleared and the last position keeps tracking the
            // character. On resume, movement made during the pause does not read as a burst of
            // speed.
            if (Time.timeScale <= 0.0001f)
            {
                if (_wakeInkPs != null && _wakeInkPs.particleCount > 0)
                    _wakeInkPs.Clear(true);
                _lastPos = transform.position;
                _emitAccum = 0f;
                return;
            }

            UpdateMovementWake();
        }

        // ────────────────────────────────────────────────────────────────────
        // Body-tilt posture solver.
        //
        // Samples the map heightfield along the forward corridor to derive
        // slope pitch and roll, then applies additive tilt to
        // Shadow_Root_Ground + smoothed sub-spine bends. Flat walkable
        // ground leaves the pose untouched. Smoothed angles converge over a
        // short window so hills read as readable momentum on entry/exit.
        // ────────────────────────────────────────────────────────────────────
        private void SolveShadowPosture()
        {
            // Always restore a pristine sub-graph first so upstream motion
            // solvers are baked in.
            if (_hasAppliedPose)
                RestorePreSolverPoseIfStillPost();

            // With no map, the smoothed values go to zero. The bones were already restored just
            // above, so the pose stays neutral.
            if (_mapData == null)
            {
                ResetSmoothedSolver();
                return;
            }

            // The bones are re-cached lazily, in case the visual hierarchy was attached after
            // initialization. Without a root bone there is nothing to tilt.
            if (_shadowRootBone == null)
            {
                if (_visualRoot == null)
                    _visualRoot = ResolveVisualRoot(null);
                CacheShadowSpineBones(_visualRoot);
                if (_shadowRootBone == null)
                    return;
            }

            // Lossy scale captured before we mutate anything.
            Vector3 visualLossyScale = (_visualRoot != null ? _visualRoot : transform).lossyScale;
            float halfLength = Mathf.Max(0.1f, Mathf.Abs(visualLossyScale.y));
            float halfWidth = Mathf.Max(0.1f, (Mathf.Abs(visualLossyScale.x) + Mathf.Abs(visualLossyScale.z)) * 0.5f);

            // Forward is flattened to the horizontal plane. If the transform points straight up or
            // down, world forward is used instead.
            Vector3 visualForward = transform.forward; visualForward.y = 0f;
            visualForward = visualForward.sqrMagnitude > 0.0001f ? visualForward.normalized : Vector3.forward;
            // All ground samples are taken along the negative of the flattened forward.
            Vector3 headAxisFlat = -visualForward;
            // Cross(up, forward) gives the horizontal axis to the right of forward. Pitch and
            // every spine bend rotate about this axis.
            Vector3 headRollAxis = Vector3.Cross(Vector3.up, visualForward);
            headRollAxis = headRollAxis.sqrMagnitude > 0.0001f ? headRollAxis.normalized : Vector3.right;

            // Decide intent first so we can scale body offsets by the visual's size.
            bool airborneVertical = _ctxIsAirborne || _ctxAltitude > GroundedMaxAltitude;
            bool targetFlatGround = false;

            float rootPitchDeg = 0f;
            float rootRollAroundForwardDeg = 0f;
            float bend2Deg = 0f, bend3Deg = 0f, bend4Deg = 0f;
            Vector3 rootOffsetWS = Vector3.zero;

            if (!airborneVertical)
            {
                // Ground / near-ground travel: sample the grid heightfield so hills pitch/roll the shadow body.
                float twinMeters = 0.52f * halfWidth;
                float lookAheadMeters = 1.05f * halfWidth;
                float sideBasePerpMeters = 0.32f * halfWidth;

                Vector3 rootWorld = _shadowRootBone.position;
                Vector2 rootXZ = new Vector2(rootWorld.x, rootWorld.z);
                Vector2 headAxisFlat2 = new Vector2(headAxisFlat.x, headAxisFlat.z);
                Vector2 headRollAxis2 = new Vector2(headRollAxis.x, headRollAxis.z);
                Vector2 twinXZ = rootXZ + headAxisFlat2 * twinMeters;
                Vector2 lookXZ = rootXZ + headAxisFlat2 * lookAheadMeters;
                Vector2 neckXZ = rootXZ + headAxisFlat2 * (0.42f * halfWidth);
                Vector2 sideL = neckXZ + headRollAxis2 * sideBasePerpMeters;
                Vector2 sideR = neckXZ - headRollAxis2 * sideBasePerpMeters;

                // If the root cell is unwalkable, the character's own height stands in. The twin
                // sample then falls back to the root height.
                float yRoot = SampleWalkableHeight(_mapData, rootXZ, transform.position.y);
                float yTwin = SampleWalkableHeight(_mapData, twinXZ, yRoot);
                // The look-ahead fallback extends the root-to-twin slope. For yRoot 0, yTwin 0.1,
                // twin 0.52 and look 1.05, that gives about 0.202.
                float yLookFallback = yRoot + (yTwin - yRoot) * (lookAheadMeters / Mathf.Max(0.05f, twinMeters));
                float yLook = SampleWalkableHeight(_mapData, lookXZ, yLookFallback);
                // The side samples fall back to the twin height, so an unwalkable side tilts the
                // body as if that side were at the twin's height.
                float ySideL = SampleWalkableHeight(_mapData, sideL, yTwin);
                float ySideR = SampleWalkableHeight(_mapData, sideR, yTwin);

                float dh13 = yLook - yRoot;
                float dh12 = yTwin - yRoot;
                float dhSide = ySideL - ySideR;

                if (Mathf.Abs(dh13) < FlatHeightEpsilon && Mathf.Abs(dh12) < FlatHeightEpsilon && Mathf.Abs(dhSide) < FlatHeightEpsilon)
                {
                    targetFlatGround = true;
                }
                else
                {
                    // For a rise of 0.1 m over 0.52 m, atan2 gives about 10.9° of root pitch, well
                    // inside the ±32° clamp.
                    rootPitchDeg = Mathf.Atan2(dh12, twinMeters) * Mathf.Rad2Deg;
                    // The pitch of the twin to look-ahead segment, set against root pitch, gives
                    // the spine curvature. The divisor is floored at 0.1 for small scales.
                    float visualPitchDeg = Mathf.Atan2(yLook - yTwin, Mathf.Max(0.1f, lookAheadMeters - twinMeters)) * Mathf.Rad2Deg;
                    rootPitchDeg = Mathf.Clamp(rootPitchDeg, -MaxSlopePitchDeg, MaxSlopePitchDeg);
                    rootRollAroundForwardDeg = Mathf.Clamp(Mathf.Atan2(dhSide, 2f * sideBasePerpMeters) * Mathf.Rad2Deg, -MaxSlopeRollDeg, MaxSlopeRollDeg);

                    // The bend is split 48/34/18 percent, which sums to the full bend. A 10°
                    // target gives 4.8°, 3.4° and 1.8° on Body2, Body3 and Body4.
                    float targetBend13 = Mathf.Clamp(visualPitchDeg - rootPitchDeg, -MaxSpineBendDeg, MaxSpineBendDeg);
                    bend2Deg = targetBend13 * 0.48f;
                    bend3Deg = targetBend13 * 0.34f;
                    bend4Deg = targetBend13 * 0.18f;

                    // Positive when the twin sample sits above the midpoint of root and
                    // look-ahead, that is on a crest. Only crests add lift, capped at 0.042 ×
                    // halfLength.
                    float centerTowardMesh = yTwin - 0.5f * (yRoot + yLook);
                    float meshLift = Mathf.Clamp(Mathf.Max(0f, centerTowardMesh) * 0.36f + Mathf.Abs(dh13) * 0.018f, 0.0f, 0.042f * halfLength);
                    // Moves the body toward the sampled ground under the root bone when that
                    // differs from the character's own height, by at most 0.1 × halfLength either
                    // way.
                    float simBodyHeadDrop = Mathf.Clamp(yRoot - transform.position.y, -0.1f * halfLength, 0.1f * halfLength);
                    rootOffsetWS = new Vector3(0f, simBodyHeadDrop + meshLift, 0f);
                }
            }
            else
            {
                // Airborne wind-up / arc posture — independent of terrain sampling.
                float riseToArc = Mathf.Clamp01((Mathf.Max(0f, _ctxAltitude) - 0.06f) / 1.15f);
                float easeArcBlend = riseToArc * riseToArc * (3f - 2f * riseToArc);
                float ascentSpeed = _ctxVelocityWS.y;
                float run = new Vector2(_ctxVelocityWS.x, _ctxVelocityWS.z).magnitude;
                // A shared 5.2 rad/s sine adds small sway to roll and the lower bends in every
                // airborne branch.
                float idle = Mathf.Sin(Time.time * 5.2f);

                if (_ctxIsRDiving)
                {
                    // Pitch follows the descent direction minus 10°, with horizontal speed floored
                    // at 5. Falling at 5 m/s with run 5 gives 45° - 10° = 35°, which clamps to
                    // 26°. The result is then scaled by at least 0.75, so the dive pose shows even
                    // near the ground.
                    rootPitchDeg = Mathf.Clamp(Mathf.Atan2(-ascentSpeed, Mathf.Max(5f, run)) * Mathf.Rad2Deg - 10f, -38f, 26f) * Mathf.Max(0.75f, easeArcBlend);
                    rootRollAroundForwardDeg = idle * 2f;
                    bend2Deg = -8f;
                    bend3Deg = -6f + idle * 1.8f;
                    bend4Deg = -4f - idle * 1.5f;
                    float diveBoost = Mathf.Max(0.8f, easeArcBlend);
                    rootOffsetWS = Vector3.up * (0.34f * halfLength * diveBoost) - visualForward * (0.06f * halfWidth * diveBoost);
                }
                else if (_ctxIsKnockUp)
                {
                    // Vertical speed becomes a kick clamped to [-10, 14]. At 4 m/s the kick is
                    // 6.6, giving root pitch -(32 + 3.63) × easeArcBlend.
                    float forwardKickMeters = Mathf.Clamp(ascentSpeed * 1.65f, -10f, 14f);
                    rootPitchDeg = -(MaxSlopePitchDeg + forwardKickMeters * 0.55f) * easeArcBlend;
                    rootRollAroundForwardDeg = idle * 3.5f * easeArcBlend;
                    bend2Deg = -(15f + forwardKickMeters * 0.25f) * easeArcBlend;
                    bend3Deg = -(12f - idle * 3f) * easeArcBlend;
                    bend4Deg = -(8f + idle * 2.5f) * easeArcBlend;
                    rootOffsetWS = Vector3.up * (0.22f * halfLength * easeArcBlend) + visualForward * (0.04f * halfWidth * easeArcBlend);
                }
                else
                {
                    // Vertical speed is normalized at ±8.5 m/s, and (n + 1) / 2 maps fast falling
                    // to 0 and fast rising to 1 for the lerps. At zero vertical speed the root
                    // pitch is -29.5° × easeArcBlend.
                    float ascentNormalized = Mathf.Clamp(ascentSpeed / 8.5f, -1f, 1f);
                    rootPitchDeg = -Mathf.Lerp(23f, 36f, (ascentNormalized + 1f) * 0.5f) * easeArcBlend;
                    rootRollAroundForwardDeg = idle * 2.4f * easeArcBlend;
                    bend2Deg = Mathf.Lerp(-7f, -15f, (ascentNormalized + 1f) * 0.5f) * easeArcBlend;
                    bend3Deg = (Mathf.Lerp(5f, -12f, (ascentNormalized + 1f) * 0.5f) + idle * 2.6f) * easeArcBlend;
                    bend4Deg = (Mathf.Lerp(9f, -8f, (ascentNormalized + 1f) * 0.5f) - idle * 2.2f) * easeArcBlend;
                    rootOffsetWS = Vector3.up * (0.12f * halfLength * easeArcBlend) + visualForward * (0.05f * halfWidth * easeArcBlend);
                }
            }

            // Exponential smoothing so sloped transitions read as gradual.
            bool instantSnap = Time.timeScale <= 0.0001f || !_solverHasHistory;
            if (instantSnap)
            {
                _smRootPitch = rootPitchDeg;
                _smRootRoll = rootRollAroundForwardDeg;
                _smBend2 = bend2Deg;
                _smBend3 = bend3Deg;
                _smBend4 = bend4Deg;
                _smRootOffsetWS = rootOffsetWS;
                _solverHasHistory = true;
                _frameStepCaptured = true;
                CaptureFrameStartFromSmoothed();
            }
            else
            {
                // Captured on the first solve of a frame only. Later solves that frame blend from
                // the same start with the same dt, so they reproduce the result instead of easing
                // further.
                if (!_frameStepCaptured)
                {
                    CaptureFrameStartFromSmoothed();
                    _frameStepCaptured = true;
                }
                float dt = Time.deltaTime;
                // A zero dt gives blend 1, which jumps straight to the targets.
                float blend = dt > 0.0001f ? 1f - Mathf.Exp(-SmoothRate * dt) : 1f;
                _smRootPitch = Mathf.Lerp(_frameStartPitch, rootPitchDeg, blend);
                _smRootRoll = Mathf.Lerp(_frameStartRoll, rootRollAroundForwardDeg, blend);
                _smBend2 = Mathf.Lerp(_frameStartBend2, bend2Deg, blend);
                _smBend3 = Mathf.Lerp(_frameStartBend3, bend3Deg, blend);
                _smBend4 = Mathf.Lerp(_frameStartBend4, bend4Deg, blend);
                _smRootOffsetWS = Vector3.Lerp(_frameStartOffsetWS, rootOffsetWS, blend);

                // Ground entry: on flat ground, once the smoothed pose is nearly neutral, snap the remainder home.
                if (targetFlatGround && Mathf.Abs(_smRootPitch) < 0.01f && Mathf.Abs(_smRootRoll) < 0.01f
                    && Mathf.Abs(_smBend2) < 0.01f && Mathf.Abs(_smBend3) < 0.01f && Mathf.Abs(_smBend4) < 0.01f
                    && _smRootOffsetWS.sqrMagnitude < 1e-6f)
                {
                    ResetSmoothedSolver();
                    _solverHasHistory = true;
                }
            }

            // A pose this close to neutral is not applied at all. Leaving _hasAppliedPose false
            // means no snapshot is stored, so Update has nothing to restore.
            if (Mathf.Abs(_smRootPitch) < 0.0005f && Mathf.Abs(_smRootRoll) < 0.0005f
                && Mathf.Abs(_smBend2) < 0.0005f && Mathf.Abs(_smBend3) < 0.0005f && Mathf.Abs(_smBend4) < 0.0005f
                && _smRootOffsetWS.sqrMagnitude < 1e-8f)
            {
                _hasAppliedPose = false;
                return;
            }

            // Snapshot pre-solver pose before any mutation.
            _preRootLocalPos = _shadowRootBone.localPosition;
            _preRootLocalRot = _shadowRootBone.localRotation;
            if (_shadowBody2Bone != null) _preBody2LocalRot = _shadowBody2Bone.localRotation;
            if (_shadowBody3Bone != null) _preBody3LocalRot = _shadowBody3Bone.localRotation;
            if (_shadowBody4Bone != null) _preBody4LocalRot = _shadowBody4Bone.localRotation;

            // World-space root offset (altitude lift, crunch). Applied before rotation so rotation pivots around the lifted point.
            if (_smRootOffsetWS.sqrMagnitude > 1e-8f)
            {
                var rootParent = _shadowRootBone.parent;
                if (rootParent != null)
                {
                    var localShift = rootParent.InverseTransformVector(_smRootOffsetWS);
                    _shadowRootBone.localPosition = _preRootLocalPos + localShift;
                }
                else
                {
                    _shadowRootBone.position += _smRootOffsetWS;
                }
            }

            // Root body tilt: roll around forward combined with pitch around the side axis.
            Quaternion rootDeltaWS = Quaternion.AngleAxis(_smRootRoll, visualForward) * Quaternion.AngleAxis(_smRootPitch, headRollAxis);
            ApplyWorldDeltaRotation(_shadowRootBone, rootDeltaWS);

            // Sub-spine bend, root→crown chain. Smoothed magnitudes; small threshold avoids ringing when bends hover near zero.
            if (_shadowBody2Bone != null && Mathf.Abs(_smBend2) >= 0.0005f)
                ApplyWorldDeltaRotation(_shadowBody2Bone, Quaternion.AngleAxis(_smBend2, headRollAxis));
            if (_shadowBody3Bone != null && Mathf.Abs(_smBend3) >= 0.0005f)
                ApplyWorldDeltaRotation(_shadowBody3Bone, Quaternion.AngleAxis(_smBend3, headRollAxis));
            if (_shadowBody4Bone != null && Mathf.Abs(_smBend4) >= 0.0005f)
                ApplyWorldDeltaRotation(_shadowBody4Bone, Quaternion.AngleAxis(_smBend4, headRollAxis));

            // Capture post-solver pose for the idempotency check on the next solve.
            _postRootLocalPos = _shadowRootBone.localPosition;
            _postRootLocalRot = _shadowRootBone.localRotation;
            if (_shadowBody2Bone != null) _postBody2LocalRot = _shadowBody2Bone.localRotation;
            if (_shadowBody3Bone != null) _postBody3LocalRot = _shadowBody3Bone.localRotation;
            if (_shadowBody4Bone != null) _postBody4LocalRot = _shadowBody4Bone.localRotation;
            _hasAppliedPose = true;
        }

        /// <summary>Samples the ground height; returns the fallback when the sample lands on an unwalkable cell.</summary>
        private static float SampleWalkableHeight(ArenaMapData mapData, Vector2 pos, float unwalkableFallbackY)
        {
            if (mapData == null) return unwalkableFallbackY;
            var nav = mapData.NavGrid;
            if (nav != null && nav.IsValid && nav.WorldToCell(pos, out int cx, out int cz))
            {
                if (!nav.IsCellWalkable(cx, cz)) return unwalkableFallbackY;
            }
            return mapData.SampleHeight(pos);
        }

        /// <summary>
        /// Adds a world-space rotation to a bone by storing it in the parent's frame, so the bone
        /// turns by worldDelta whatever its parents' orientation.
        /// </summary>
        private static void ApplyWorldDeltaRotation(Transform bone, Quaternion worldDelta)
        {
            // Pre-multiply the current world rotation by the delta, then reproject into the parent's frame.
            var worldRot = worldDelta * bone.rotation;
            var parent = bone.parent;
            bone.localRotation = parent != null
                ? Quaternion.Inverse(parent.rotation) * worldRot
                : worldRot;
        }

        private void CaptureFrameStartFromSmoothed()
        {
            _frameStartPitch = _smRootPitch;
            _frameStartRoll = _smRootRoll;
            _frameStartBend2 = _smBend2;
            _frameStartBend3 = _smBend3;
            _frameStartBend4 = _smBend4;
            _frameStartOffsetWS = _smRootOffsetWS;
        }

        /// <summary>
        /// Also sets the frame start values, so a blend right after a reset starts from neutral.
        /// </summary>
        private void ResetSmoothedSolver()
        {
            _smRootPitch = 0f;
            _smRootRoll = 0f;
            _smBend2 = 0f;
            _smBend3 = 0f;
            _smBend4 = 0f;
            _smRootOffsetWS = Vector3.zero;
            CaptureFrameStartFromSmoothed();
        }

        /// <summary>
        /// Writes the saved pose back even if another system changed the bones since, which is why
        /// Update uses it only at frame start.
        /// </summary>
        private void RestorePreSolverPose()
        {
            if (!_hasAppliedPose) return;
            if (_shadowRootBone != null)
            {
                _shadowRootBone.localPosition = _preRootLocalPos;
                _shadowRootBone.localRotation = _preRootLocalRot;
            }
            if (_shadowBody2Bone != null) _shadowBody2Bone.localRotation = _preBody2LocalRot;
            if (_shadowBody3Bone != null) _shadowBody3Bone.localRotation = _preBody3LocalRot;
            if (_shadowBody4Bone != null) _shadowBody4Bone.localRotation = _preBody4LocalRot;
            _hasAppliedPose = false;
        }

        /// <summary>
        /// Restores only when the bones match the recorded output within 1 mm of root position and
        /// 0.05° per rotation. If another system set a new pose, it is left as is.
        /// </summary>
        private void RestorePreSolverPoseIfStillPost()
        {
            if (!_hasAppliedPose) return;
            bool stillAtPost =
                _shadowRootBone != null
                && (_shadowRootBone.localPosition - _postRootLocalPos).sqrMagnitude < 1e-6f
                && Quaternion.Angle(_shadowRootBone.localRotation, _postRootLocalRot) < 0.05f
                && (_shadowBody2Bone == null
                    || Quaternion.Angle(_shadowBody2Bone.localRotation, _postBody2LocalRot) < 0.05f)
                && (_shadowBody3Bone == null
                    || Quaternion.Angle(_shadowBody3Bone.localRotation, _postBody3LocalRot) < 0.05f)
                && (_shadowBody4Bone == null
                    || Quaternion.Angle(_shadowBody4Bone.localRotation, _postBody4LocalRot) < 0.05f);
            if (stillAtPost)
            {
                RestorePreSolverPose();
            }
            else
            {
                // Something else already overwrote the pose. Forget the stale applied state; do not overwrite the new rest pose with a stale cached quaternion.
                _hasAppliedPose = false;
            }
        }

        /// <summary>
        /// Horizontal speed comes from the position change over deltaTime. The last position is
        /// updated before the airborne check, so landing does not read the whole arc as one step.
        /// </summary>
        private void UpdateMovementWake()
        {
            if (_wakeInkPs == null || _wakeAnchor == null) return;
            float dt = Time.deltaTime;
            if (dt <= 0.0001f) return;

            Vector3 p = transform.position;
            if (!_hasLastPos) { _lastPos = p; _hasLastPos = true; return; }
            Vector3 dv = p - _lastPos;
            dv.y = 0f;
            float speed = dv.magnitude / dt;
            _lastPos = p;

            // Skip ink wake in the air — otherwise aerial arcs read like ground dust.
            if (_ctxIsAirborne || _ctxAltitude > GroundedMaxAltitude)
            {
                _emitAccum = 0f;
                return;
            }

            // Between 1.4 and 35 m/s the rate is clamp((speed - 1.2) × 2.2, 3, 14) per second. At
            // 5 m/s that is 8.36/s, about one particle every seven frames at 60 fps; from about
            // 7.56 m/s it stays at 14.
            if (speed > 1.4f && speed < 35f)
            {
                float rate = Mathf.Clamp((speed - 1.2f) * 2.2f, 3f, 14f);
                _emitAccum += dt * rate;
                // Particles drift opposite to the horizontal move direction and slightly upward.
                Vector3 backDir = -dv.normalized;
                while (_emitAccum >= 1f)
                {
                    _emitAccum -= 1f;
                    // Each blot sits 8 cm above the anchor with up to 18 cm of random horizontal
                    // jitter.
                    Vector3 pos = _wakeAnchor.position + Vector3.up * 0.08f +
                                  new Vector3(UnityEngine.Random.Range(-0.18f, 0.18f), 0f, UnityEngine.Random.Range(-0.18f, 0.18f));
                    // Colors are chosen per particle. Doom mixes 8–28% of the doom color into the
                    // dark ink; otherwise 6–24% of the edge color is mixed in.
                    Color darkInk = _theme.IsVanilla ? VexInk.InkBlack : _theme.Palette.InkDark;
                    Color doomInk = _theme.IsVanilla ? ArtBible.DoomCyan : _theme.Palette.ShadowWispDoom;
                    Color edgeInk = _theme.IsVanilla ? ArtBible.ShadowPurple : _theme.Palette.ShadowWispEdge;
                    Color c = _doomFactor > 0.5f
                        ? Color.Lerp(darkInk, doomInk, UnityEngine.Random.Range(0.08f, 0.28f))
                        : Color.Lerp(darkInk, edgeInk, UnityEngine.Random.Range(0.06f, 0.24f));
                    // Stealth lowers wake alpha from 0.62 to 0.36.
                    c.a = _stealthFactor > 0.5f ? 0.36f : 0.62f;
                    // applyShapeToPosition is false, so the particle uses the computed position as
                    // is instead of passing it through the emitter's shape.
                    var ep = new ParticleSystem.EmitParams
                    {
                        position = pos,
                        velocity = backDir * UnityEngine.Random.Range(0.45f, 1.15f) + Vector3.up * UnityEngine.Random.Range(0.18f, 0.45f),
                        startSize = UnityEngine.Random.Range(0.22f, 0.42f),
                        startLifetime = UnityEngine.Random.Range(0.24f, 0.42f),
                        startColor = c,
                        rotation = UnityEngine.Random.Range(0f, 360f),
                        applyShapeToPosition = false
                    };
                    _wakeInkPs.Emit(ep, 1);
                }
            }
            else
            {
                // Leaving the speed window drops the partial debt, so a stop does not release a
                // leftover blot on the next move.
                _emitAccum = 0f;
            }
        }

        /// <summary>
        /// Vanilla themes set no colors, so the material's own colors show through. Skins override
        /// base, edge, rim, doom, emission and stealth colors. The doom and stealth factors, the
        /// phase and the alpha are set for every renderer.
        /// </summary>
        private void ApplyMpbAll()
        {
            if (_veilRenderers == null || _mpb == null) return;
            for (int i = 0; i < _veilRenderers.Length; i++)
            {
                var mr = _veilRenderers[i];
                if (mr == null) continue;
                _mpb.Clear();
                if (!_theme.IsVanilla)
                {
                    Color inkDark = _theme.Palette.InkDark;
                    Color edgeSoft = _theme.Palette.ShadowWispEdge;
                    // The base color is the palette's dark ink at 65% brightness with full alpha.
                    _mpb.SetColor(PropBaseColor, new Color(inkDark.r * 0.65f, inkDark.g * 0.65f, inkDark.b * 0.65f, 1f));
                    _mpb.SetColor(PropEdgeColor, edgeSoft);
                    _mpb.SetColor(PropRimColor, edgeSoft);
                    _mpb.SetColor(PropDoomColor, _theme.Palette.ShadowWispDoom);
                    _mpb.SetColor(PropEmissionColor, _theme.Palette.ShadowWispDoom);
                    _mpb.SetColor(PropStealthColor, _theme.Palette.GroundRingStealth);
                }
                _mpb.SetFloat(PropDoomFactor, _doomFactor);
                _mpb.SetFloat(PropStealthFactor, _stealthFactor);
                _mpb.SetFloat(PropPhaseOffset, _slotPhase[i]);
                _mpb.SetFloat(PropAlpha, _slotBaseAlpha[i]);
                mr.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// Builds a 7 × 3 vertex grid: seven rows along z from 0 to 0.72 and three columns across
        /// x. That is 21 vertices and 24 triangles. Each call returns a new Mesh.
        /// </summary>
        public static Mesh BuildCurvedVeilMesh()
        {
            int segmentsV = 3, segmentsU = 7;
            int vertCount = segmentsU * segmentsV;
            var verts = new Vector3[vertCount];
            var uvs = new Vector2[vertCount];

            for (int j = 0; j < segmentsU; j++)
            {
                float tj = j / (float)(segmentsU - 1);
                // The width eases from 0.48 at the near row to about 0.53 at the far row, after
                // peaking in between. The height rises from 0.015 to 0.1.
                float baseWidth = Mathf.Lerp(0.48f, 1f, Mathf.Sin(tj * Mathf.PI * 0.68f)) * (1f - 0.42f * tj * tj);
                float y = 0.015f + 0.085f * Mathf.Pow(tj, 1.35f);
                float z = tj * 0.72f;
                for (int i = 0; i < segmentsV; i++)
                {
                    float ti = i / (float)(segmentsV - 1);
                    float u = (ti - 0.5f) * 2f;
                    float x = u * 0.5f * baseWidth;
                    // The middle column bulges up by 0.036 at the near row, shrinking to 55% of
                    // that at the far row; the edge columns get no bulge.
                    float arc = (1f - (u * u)) * 0.036f * (1f - 0.45f * tj);
                    int idx = j * segmentsV + i;
                    verts[idx] = new Vector3(x, y + arc, z);
                    uvs[idx] = new Vector2(ti, tj);
                }
            }

            int tri = 0;
            var tris = new int[(segmentsU - 1) * (segmentsV - 1) * 6];
            for (int j = 0; j < segmentsU - 1; j++)
                for (int i = 0; i < segmentsV - 1; i++)
                {
                    // Each grid cell becomes two triangles, abc-side then bcd-side, with the same
                    // winding for every cell.
                    int a = j * segmentsV + i;
                    int b = a + 1;
                    int c = a + segmentsV;
                    int d = c + 1;
                    tris[tri++] = a; tris[tri++] = c; tris[tri++] = b;
                    tris[tri++] = b; tris[tri++] = c; tris[tri++] = d;
                }

            var m = new Mesh { name = "ProcVexShadowVeil", vertices = verts, uv = uvs, triangles = tris };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Depth-first search that checks the root itself first and returns the first exact,
        /// case-sensitive name match.
        /// </summary>
        private static Transform FindDescendant(Transform root, string targetName)
        {
            if (root == null || string.IsNullOrEmpty(targetName))
                return null;
            if (string.Equals(root.name, targetName, System.StringComparison.Ordinal))
                return root;
            int childCount = root.childCount;
            for (int i = 0; i < childCount; i++)
            {
                var found = FindDescendant(root.GetChild(i), targetName);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Restores the bones so a disabled rig does not leave the skeleton tilted.
        /// </summary>
        private void OnDisable()
        {
            if (_hasAppliedPose)
                RestorePreSolverPose();
        }

        /// <summary>
        /// Restores the pose, then releases only the assets this component created at runtime. A
        /// material loaded from Resources is not passed here.
        /// </summary>
        private void OnDestroy()
        {
            if (_hasAppliedPose)
                RestorePreSolverPose();
            VexVfxFactory.SafeDestroy(_veilMesh);
            VexVfxFactory.SafeDestroy(_ownedWispMat);
            VexVfxFactory.SafeDestroy(_wakeInkMat);
            VexVfxFactory.SafeDestroy(_inkTex);
        }
    }
}
