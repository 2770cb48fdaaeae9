/*
 * Keeps ambient particles and local shader lights alive around a ground focus point for the arena.
 * Initialize builds procedural textures and materials, then seven particle systems parented under
 * this host, then the fixed and torch light anchors, and finally reapplies the quality preset.
 * Each Tick picks a focus point, emits particles by hand through a shared EmitParams, and rebuilds
 * the global shader light arrays: spell lights from a two-slot ring first, then the nearest
 * anchors. Tick does nothing until Initialize has supplied a non-null map. Quality-assurance hooks
 * can suspend particles, freeze the light phase, override the light budget and focus, and read
 * back the uploaded arrays.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

using MellaLix.Core;
using MellaLix.Player;

namespace MellaLix.VFX
{
    /// <summary>
    /// Ambient life registry: weather particles (rain, wind leaves), day insects,
    /// night fireflies, river mist, jungle spores, repeated landmark embers,
    /// and dynamic local-light emitters (braziers + spell FX + ability impacts).
    /// Spawns around camera focus; all systems respect RiftAtmosphereSample.
    /// </summary>
    public class RiftAmbientLifeSystem : MonoBehaviour
    {
        /// <summary>
        /// Size of the spell-light ring. A third TriggerSpellLight call while two are still lit
        /// overwrites the older slot, whatever its remaining life.
        /// </summary>
        private const int MaxSpellLights = 2;

        // Spell light pool
        private readonly EphemeralSpellLight[] _spellLights = new EphemeralSpellLight[MaxSpellLights];
        /// <summary>
        /// Index of the next spell slot to overwrite. It always stays in [0, MaxSpellLights)
        /// because it advances modulo the pool size.
        /// </summary>
        private int _spellLightCursor;

        // Dependencies
        private ArenaMapData _mapData;
        private CameraRigController _camRig;
        private Transform _player;
        /// <summary>
        /// These three defaults equal the values for preset 3 (particle scale 1, four lights, rain
        /// on). They apply only until Initialize reapplies the preset.
        /// </summary>
        private int _qualityPreset = 3;
        private float _qualityParticleScale = 1f;
        private int _maxShaderLights = 4;
        private bool _rainAllowed = true;
        private bool _ambientParticlesSuspended;
        private RiftLocalLightEvalMode _localLightMode;
        private float _localLightFixedPhaseSec;
        /// <summary>
        /// A value of -1 means no override. Any other value has already been clamped to [0,
        /// LocalLightSlotCount] by SetLocalLightEvaluationMode.
        /// </summary>
        private int _localLightBudgetOverride = -1;
        private bool _hasLocalLightFocusOverride;
        private Vector2 _localLightFocusOverrideXZ;
        /// <summary>
        /// Number of leading slots filled by the most recent upload. Slots past it are zero vectors
        /// in both GPU arrays.
        /// </summary>
        private int _lastActiveLocalLightCount;
        /// <summary>
        /// Scratch arrays sized to the shader slot count. They are reused on every upload so a
        /// frame allocates nothing. _bestDists and _bestIndices hold the sorted nearest-anchor
        /// candidates while one upload runs.
        /// </summary>
        private readonly Vector4[] _gpuLightPos = new Vector4[RiftAtmosphereState.LocalLightSlotCount];
        private readonly Vector4[] _gpuLightCol = new Vector4[RiftAtmosphereState.LocalLightSlotCount];
        private readonly float[] _bestDists = new float[RiftAtmosphereState.LocalLightSlotCount];
        private readonly int[] _bestIndices = new int[RiftAtmosphereState.LocalLightSlotCount];

        public bool AmbientParticlesSuspended => _ambientParticlesSuspended;
        public RiftLocalLightEvalMode LocalLightMode => _localLightMode;
        public float LocalLightFixedPhaseSec => _localLightFixedPhaseSec;
        /// <summary>
        /// An override wins whenever it is non-negative. An override of 0 therefore uploads no
        /// lights while the mode stays Live. Without an override the budget comes from quality: 0,
        /// 1, 2 or 4.
        /// </summary>
        public int MaxShaderLights => _localLightBudgetOverride >= 0 ? _localLightBudgetOverride : _maxShaderLights;
        public int LastActiveLocalLightCount => _lastActiveLocalLightCount;
        /// <summary>
        /// Reads 0 until BuildLightAnchors has run inside Initialize.
        /// </summary>
        public int LightAnchorCount => _lightAnchors != null ? _lightAnchors.Length : 0;

        // Textures & materials (procedural, created once)
        private Texture2D _softDotTex;
        private Texture2D _rainStreakTex;
        private Material _additiveMat;
        private Material _alphaSoftMat;
        private Material _rainMat;

        // Particle systems
        private ParticleSystem _psDayInsects;
        private ParticleSystem _psFireflies;
        private ParticleSystem _psJungleSpores;
        private ParticleSystem _psRiverMist;
        private ParticleSystem _psRainStreaks;
        private ParticleSystem _psWindLeaves;
        private ParticleSystem _psLandmarkEmbers;

        /// <summary>
        /// One EmitParams is shared by all six manual emitters. Each emitter overwrites position,
        /// velocity, size, lifetime and colour before it calls Emit, so no values leak from one
        /// system into the next.
        /// </summary>
        private ParticleSystem.EmitParams _emitParams;

        // Spawn accumulators (fractional rate -> whole count)
        private float _insectAccum;
        private float _fireflyAccum;
        private float _sporeAccum;
        private float _mistAccum;
        private float _leafAccum;
        private float _landmarkAccum;

        // Light anchors
        private AmbientLightAnchor[] _lightAnchors;
        /// <summary>
        /// One light source that feeds both ember puffs and the shader light arrays. The 17
        /// AnchorSpecs entries fill it, then any torches found in the scene. NightBoost selects the
        /// steeper night curve in UpdateShaderLocalLights; it does not switch the light off by day.
        /// Phase offsets the flicker or breathing wave so lights do not pulse in sync.
        /// </summary>
        private struct AmbientLightAnchor
        {
            public Vector3 WorldPos;
            public Color BaseColor;
            public float BaseIntensity;
            public float Range;
            public bool NightBoost;
            public bool Flicker;
            public float Phase;
        }

        // Complete set of map-driven ambient light anchors. These are not randomized;
        // they give every recurring landmark its own slowly drifting light phase.
        private static readonly (Vector2 xz, Color c, float intensity, float range, bool nightOnly, bool flicker)[] AnchorSpecs =
        {
            (new Vector2(-103f, -102f), new Color(0.28f, 0.88f, 1f), 0.72f, 22f, false, false),
            (new Vector2(-84f, -48f), new Color(1f, 0.56f, 0.18f), 0.82f, 16f, true, true),
            (new Vector2(-54f, -84f), new Color(1f, 0.56f, 0.18f), 0.82f, 16f, true, true),
            (new Vector2(-69f, -66f), new Color(1f, 0.58f, 0.2f), 0.78f, 16f, true, true),
            (new Vector2(84f, 48f), new Color(1f, 0.44f, 0.18f), 0.82f, 16f, true, true),
            (new Vector2(54f, 84f), new Color(1f, 0.44f, 0.18f), 0.82f, 16f, true, true),
            (new Vector2(68f, 68f), new Color(1f, 0.44f, 0.2f), 0.78f, 16f, true, true),
            (new Vector2(42f, -52f), new Color(1f, 0.48f, 0.16f), 0.90f, 20f, true, true),
            (new Vector2(-42f, 48f), new Color(0.68f, 0.32f, 1f), 0.95f, 20f, true, false),
            (new Vector2(-9f, 16.5f), new Color(1f, 0.58f, 0.2f), 0.72f, 14f, true, true),
            (new Vector2(9f, -16.5f), new Color(1f, 0.58f, 0.2f), 0.72f, 14f, true, true),
            (new Vector2(-66f, 22f), new Color(0.24f, 0.88f, 1f), 0.72f, 15f, true, false),
            (new Vector2(66f, -20f), new Color(0.24f, 0.88f, 1f), 0.72f, 15f, true, false),
            (new Vector2(-18f, 62f), new Color(1f, 0.56f, 0.24f), 0.66f, 15f, true, true),
            (new Vector2(18f, -58f), new Color(1f, 0.56f, 0.24f), 0.66f, 15f, true, true),
            (new Vector2(-22.5f, 20.5f), new Color(0.26f, 0.9f, 1f), 0.58f, 14f, true, false),
            (new Vector2(22.5f, -20.5f), new Color(0.26f, 0.9f, 1f), 0.58f, 14f, true, false),
        };

        // ---------------------------------------------------------------------
        // Public API
        // ---------------------------------------------------------------------

        public void Initialize(ArenaMapData mapData, CameraRigController camRig, Transform player)
        {
            _mapData = mapData;
            _camRig = camRig;
            _player = player;

            // The order matters here. The materials must exist before CreateManualSystem assigns
            // them, and the anchors sample map heights from _mapData. ApplyQualityPreset runs last
            // because preset 0 clears particle systems that must already exist.
            BuildProceduralTexturesAndMaterials();
            BuildParticleSystems();
            BuildLightAnchors();
            ApplyQualityPreset(_qualityPreset);
        }

        /// <summary>
        /// Plain alias, so callers using either name reach the same code.
        /// </summary>
        public void ApplyQualityPreset(int qualityPreset) => ApplyVfxQuality(qualityPreset);

        public void ApplyVfxQuality(int vfxQuality)
        {
            // Out-of-range input is clamped. For example, 5 becomes preset 3, which gives full
            // particle scale and four lights, and -2 becomes preset 0, which turns everything off.
            _qualityPreset = Mathf.Clamp(vfxQuality, 0, 3);
            _qualityParticleScale = _qualityPreset switch
            {
                0 => 0f,
                1 => 0.35f,
                2 => 0.68f,
                _ => 1f,
            };
            _maxShaderLights = _qualityPreset switch
            {
                0 => 0,
                1 => 1,
                2 => 2,
                _ => 4,
            };
            // Rain is turned off only at preset 0. At presets 1 and 2 its rate is scaled down
            // through _qualityParticleScale instead.
            _rainAllowed = _qualityPreset > 0;

            // At preset 0 the particle scale is zero, so the accumulators would stop growing.
            // Zeroing them, clearing live particles and freeing spell lights keeps leftover
            // fractions and old effects from surviving until quality is raised again.
            if (_qualityPreset == 0)
            {
                _insectAccum = 0f;
                _fireflyAccum = 0f;
                _sporeAccum = 0f;
                _mistAccum = 0f;
                _leafAccum = 0f;
                _landmarkAccum = 0f;
                ClearAll();
                if (_psRainStreaks != null)
                {
                    var em = _psRainStreaks.emission;
                    em.rateOverTime = 0f;
                }
            }
        }

        /// <summary>
        /// Removes live particles and frees both spell slots, since a Duration of 0 marks a slot as
        /// free. Accumulators are left as they are. The uploaded shader arrays are replaced on the
        /// next UpdateShaderLocalLights, which rebuilds them from zero.
        /// </summary>
        public void ClearAll()
        {
            _psDayInsects?.Clear();
            _psFireflies?.Clear();
            _psJungleSpores?.Clear();
            _psRiverMist?.Clear();
            _psRainStreaks?.Clear();
            _psWindLeaves?.Clear();
            _psLandmarkEmbers?.Clear();
            for (int i = 0; i < _spellLights.Length; i++)
                _spellLights[i].Duration = 0f;
        }

        /// <summary>
        /// Hides or restores the entire ambient particle registry without changing upload mode.
        /// Used by focused QA so local-light correctness remains isolated from ground VFX noise.
        /// </summary>
        public int SetAmbientParticlesSuspended(bool suspended)
        {
            // Returns how many non-null systems were toggled. Suspending zeroes the accumulators
            // so no burst builds up while paused, and zeroes the rain rate, which TickRainSystem
            // sets again after resume. Tick skips all particle work while this flag is set. A new
            // seven-element array is allocated on each call.
            _ambientParticlesSuspended = suspended;
            var systems = new[]
            {
                _psDayInsects, _psFireflies, _psJungleSpores, _psRiverMist,
                _psRainStreaks, _psWindLeaves, _psLandmarkEmbers,
            };
            int count = 0;
            if (suspended)
            {
                _insectAccum = _fireflyAccum = _sporeAccum = _mistAccum = _leafAccum = _landmarkAccum = 0f;
                if (_psRainStreaks != null)
                {
                    var em = _psRainStreaks.emission;
                    em.rateOverTime = 0f;
                }

                for (int i = 0; i < systems.Length; i++)
                {
                    var ps = systems[i];
                    if (ps == null) continue;
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ps.gameObject.SetActive(false);
                    count++;
                }
            }
            else
            {
                for (int i = 0; i < systems.Length; i++)
                {
                    var ps = systems[i];
                    if (ps == null) continue;
                    ps.gameObject.SetActive(true);
                    ps.Play(true);
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Disabled clears the uploaded arrays at once and again on every Tick. FrozenPhase
        /// evaluates anchor flicker at fixedPhaseSec and leaves spell lights out. A negative
        /// maxLightsOverride removes the budget override.
        /// </summary>
        public void SetLocalLightEvaluationMode(
            RiftLocalLightEvalMode mode,
            float fixedPhaseSec = 0f,
            int maxLightsOverride = -1)
        {
            _localLightMode = mode;
            _localLightFixedPhaseSec = fixedPhaseSec;
            _localLightBudgetOverride = maxLightsOverride >= 0
                ? Mathf.Clamp(maxLightsOverride, 0, RiftAtmosphereState.LocalLightSlotCount)
                : -1;
            if (mode == RiftLocalLightEvalMode.Disabled)
                ClearUploadedShaderLocalLights();
        }

        /// <summary>
        /// While set, Tick uses this point instead of the camera or player focus for both particle
        /// spawning and light selection. EvaluateLocalLightsNow ignores it and uses the point it is
        /// given.
        /// </summary>
        public void SetLocalLightFocusOverride(Vector2? focusXZ)
        {
            if (focusXZ.HasValue)
            {
                _hasLocalLightFocusOverride = true;
                _localLightFocusOverrideXZ = focusXZ.Value;
            }
            else
            {
                _hasLocalLightFocusOverride = false;
            }
        }

        /// <summary>
        /// Deterministically refreshes the same local-light upload path used by <see cref="Tick"/>.
        /// Useful for QA samples that request a mode/budget but do not advance the MonoBehaviour between probes.
        /// </summary>
        public int EvaluateLocalLightsNow(in RiftAtmosphereSample sample, Vector2 focusXZ)
        {
            // Follows the same branches as Tick's light section, with two differences: it runs
            // even when no frame time has passed, and in Live mode it passes dt 0. Spell lights
            // are therefore included but do not age, so probing repeatedly does not use up their
            // lifetime.
            if (_localLightMode == RiftLocalLightEvalMode.Disabled)
            {
                ClearUploadedShaderLocalLights();
                return 0;
            }

            if (_localLightMode == RiftLocalLightEvalMode.FrozenPhase)
            {
                UpdateShaderLocalLights(sample, focusXZ, _localLightFixedPhaseSec, 0f, false);
                return _lastActiveLocalLightCount;
            }

            UpdateShaderLocalLights(sample, focusXZ, Time.time, 0f, true);
            return _lastActiveLocalLightCount;
        }

        /// <summary>
        /// Copies at most the slot count, limited further by each non-null destination length. For
        /// example, a 2-element posDst and a null colDst copy two positions. The return value is
        /// the active light count from the last upload, not the number of elements copied.
        /// </summary>
        public int CopyLastUploadedLocalLights(Vector4[] posDst, Vector4[] colDst)
        {
            int count = RiftAtmosphereState.LocalLightSlotCount;
            if (posDst != null)
                count = Mathf.Min(count, posDst.Length);
            if (colDst != null)
                count = Mathf.Min(count, colDst.Length);
            for (int i = 0; i < count; i++)
            {
                if (posDst != null)
                    posDst[i] = _gpuLightPos[i];
                if (colDst != null)
                    colDst[i] = _gpuLightCol[i];
            }

            return _lastActiveLocalLightCount;
        }

        /// <summary>
        /// Returns the mode to Live and removes the phase, budget and focus overrides. Particles
        /// are resumed only if they were suspended. The arrays already uploaded stay in place until
        /// the next Tick rebuilds them.
        /// </summary>
        public void RestoreDefaultQaOverrides()
        {
            _localLightMode = RiftLocalLightEvalMode.Live;
            _localLightFixedPhaseSec = 0f;
            _localLightBudgetOverride = -1;
            _hasLocalLightFocusOverride = false;
            if (_ambientParticlesSuspended)
                SetAmbientParticlesSuspended(false);
        }

        /// <summary>
        /// Zeroes both arrays and the active count, then uploads them. A Disabled mode always
        /// leaves the shader with all-zero light data rather than the last frame's lights.
        /// </summary>
        private void ClearUploadedShaderLocalLights()
        {
            for (int i = 0; i < RiftAtmosphereState.LocalLightSlotCount; i++)
            {
                _gpuLightPos[i] = Vector4.zero;
                _gpuLightCol[i] = Vector4.zero;
            }

            _lastActiveLocalLightCount = 0;
            Shader.SetGlobalVectorArray(RiftAtmosphereState.PropLocalLightPos, _gpuLightPos);
            Shader.SetGlobalVectorArray(RiftAtmosphereState.PropLocalLightColor, _gpuLightCol);
        }

        /// <summary>
        /// Triggers an ephemeral spell/impact light at <paramref name="worldPos"/>.
        /// Cursor reuse keeps Update allocation-free.
        /// </summary>
        public void TriggerSpellLight(Vector3 worldPos, Color color, float peakIntensity, float range, float duration)
        {
            // A ref to the array element makes the writes below land in the pooled slot itself
            // instead of a copy of the struct.
            ref var slot = ref _spellLights[_spellLightCursor];
            _spellLightCursor = (_spellLightCursor + 1) % MaxSpellLights;

            // The light is lifted 1.15 units above the given point. The inputs are clamped: peak
            // to [0.2, 2.6], range to [5, 24], and duration to at least 0.12 s so the envelope
            // never divides by zero. Setting Age to 0 restarts the envelope.
            slot.WorldPos = worldPos + Vector3.up * 1.15f;
            slot.Color = color;
            slot.PeakIntensity = Mathf.Clamp(peakIntensity, 0.2f, 2.6f);
            slot.Range = Mathf.Clamp(range, 5f, 24f);
            slot.Age = 0f;
            slot.Duration = Mathf.Max(0.12f, duration);
        }

        // ---------------------------------------------------------------------
        // Update
        // ---------------------------------------------------------------------

        public void Tick(in RiftAtmosphereSample sample, float dt)
        {
            if (_mapData == null) return;

            // The focus override, when present, takes priority over GetFocusXZ.
            Vector2 focusXZ = _hasLocalLightFocusOverride ? _localLightFocusOverrideXZ : GetFocusXZ();
            // Particle work stops when suspended or when dt is zero or negative, for example while
            // the game is paused, so nothing is emitted on a frame with no time step.
            bool ambientParticlesActive = !_ambientParticlesSuspended && dt > 0f;
            if (ambientParticlesActive)
            {
                // Zoom is floored at 1. The spawn boxes and the rain sheet grow with zoom, so a
                // zoomed-out camera still sees effects at its edges.
                float zoom = _camRig != null ? Mathf.Max(1f, _camRig.CurrentZoomScale) : 1f;
                // Only the rain sheet uses the ground height at the focus. The other emitters
                // sample the height at each spawn point.
                float focusY = _mapData.SampleHeight(focusXZ);

                // ---- Precipitation ----
                TickRainSystem(sample, focusXZ, focusY, zoom);

                // ---- Day insects ----
                TickDayInsects(sample, focusXZ, dt, zoom);

                // ---- Night fireflies ----
                TickNightFireflies(sample, focusXZ, dt, zoom);

                // ---- Jungle spores (alien biolum) ----
                TickJungleSpores(sample, focusXZ, dt, zoom);

                // ---- River mist ----
                TickRiverMist(sample, focusXZ, dt, zoom);

                // ---- Wind carried leaves ----
                TickWindLeaves(sample, focusXZ, dt, zoom);

                // ---- Landmark embers ----
                TickLandmarkEmbers(sample, focusXZ, dt);
            }

            // ---- Dynamic local lights (shader arrays) ----
            if (_localLightMode == RiftLocalLightEvalMode.Disabled)
            {
                // Disabled clears the arrays on every tick, which undoes any upload made in the
                // meantime.
                ClearUploadedShaderLocalLights();
                return;
            }

            if (_localLightMode == RiftLocalLightEvalMode.FrozenPhase)
            {
                // FrozenPhase runs even when dt is 0, so a paused frame still gets a repeatable
                // upload with no spell lights.
                UpdateShaderLocalLights(sample, focusXZ, _localLightFixedPhaseSec, 0f, false);
            }
            else if (dt > 0f)
            {
                // Live mode uploads only when time advanced. A paused frame keeps the previous
                // upload. Time.time drives the flicker, and dt ages the spell lights.
                UpdateShaderLocalLights(sample, focusXZ, Time.time, dt, true);
            }
        }

        /// <summary>
        /// Falls back from the camera rig to the player position, then to the world origin.
        /// </summary>
        private Vector2 GetFocusXZ()
        {
            if (_camRig != null)
                return _camRig.CurrentGroundFocusXZ;
            if (_player != null)
                return new Vector2(_player.position.x, _player.position.z);
            return Vector2.zero;
        }

        private void TickRainSystem(in RiftAtmosphereSample s, Vector2 focusXZ, float focusY, float zoom)
        {
            if (_psRainStreaks == null)
                return;
            // Rain stops when it is not allowed or when the particle scale is effectively zero.
            if (!_rainAllowed || _qualityParticleScale <= 0.001f)
            {
                var emOff = _psRainStreaks.emission;
                emOff.rateOverTime = 0f;
                return;
            }

            // The wind angle both offsets the emitter and sets the sideways drift. For example,
            // WindStrength 0.5 gives 4.3, which moves the sheet 2.06 toward -x and 0.77 toward +z,
            // with x velocity between 3.66 and 4.95. Mathf.Lerp clamps, so wind outside [0, 1]
            // saturates.
            float windAngle = Mathf.Lerp(2.4f, 6.2f, s.WindStrength);
            // Widens the sheet only for screens wider than 16:9 and never narrows it. For example,
            // an aspect of 2.333 gives 1.31.
            float visibilityScale = Camera.main != null
                ? Mathf.Max(1f, Camera.main.aspect / 1.778f)
                : 1f;

            // Sheet of rain in front of the camera, dynamic but cheap: only one dense system.
            _psRainStreaks.transform.position = new Vector3(
                focusXZ.x - windAngle * 0.48f,
                focusY + 15.5f,
                focusXZ.y + windAngle * 0.18f);

            var shape = _psRainStreaks.shape;
            shape.scale = new Vector3(
                58f * zoom * visibilityScale,
                50f * zoom,
                3f);

            var em = _psRainStreaks.emission;
            // Rain weight below 0.04 counts as none, so a trace of rain emits nothing.
            float active = s.RainWeight > 0.04f ? s.RainWeight : 0f;
            // The box area grows with zoom in both axes, so the rate scales with zoom squared to
            // keep density constant. For example, RainWeight 0.5 at no storm gives 57.5/s at zoom
            // 1 and about 129/s at zoom 1.5 on 16:9. maxParticles 540 caps the result.
            float visibilityBoost = zoom * zoom * visibilityScale;
            float rate = active * Mathf.Lerp(115f, 265f, s.StormWeight) * _qualityParticleScale * visibilityBoost;
            em.rateOverTime = rate;

            // Start speed is zero, so all fall and drift comes from these curves: a descent of 26
            // to 32 units/s plus wind on x and z.
            var mo = _psRainStreaks.velocityOverLifetime;
            mo.enabled = true;
            mo.x = new ParticleSystem.MinMaxCurve(windAngle * 0.85f, windAngle * 1.15f);
            mo.y = new ParticleSystem.MinMaxCurve(-32f, -26f);
            mo.z = new ParticleSystem.MinMaxCurve(-windAngle * 0.45f, -windAngle * 0.25f);

            var main = _psRainStreaks.main;
            Color rainTint = Color.Lerp(
                new Color(0.68f, 0.82f, 0.96f, 0.24f),
                new Color(0.56f, 0.72f, 0.94f, 0.34f),
                s.StormWeight);
            // Alpha scales from 0.55 to 1 as rain weight rises, so light drizzle is fainter.
            rainTint.a *= Mathf.Clamp01(0.55f + s.RainWeight * 0.45f);
            main.startColor = rainTint;
        }

        private void TickDayInsects(in RiftAtmosphereSample s, Vector2 focusXZ, float dt, float zoom)
        {
            if (_psDayInsects == null) return;

            // Day activity: high at midday, low at night/dawn
            float dayActivity = Mathf.Clamp01(1f - s.NightFactor * 1.55f) * Mathf.Clamp01(1f - s.RainWeight * 2.2f);
            // Returning early leaves the accumulator untouched, so the stored fraction waits for
            // the next active frame.
            if (dayActivity <= 0.05f) return;

            const float baseRate = 4.2f;
            _insectAccum += dt * (baseRate * dayActivity * _qualityParticleScale);
            int toEmit = 0;
            // At most three insects per tick. Any whole units left over stay in the accumulator
            // and are spent on later ticks.
            while (_insectAccum >= 1f && toEmit < 3)
            {
                _insectAccum -= 1f;
                toEmit++;

                // The z range is -15 to 18, so spawns lean slightly toward +z of the focus.
                Vector2 spawnXZ = focusXZ + new Vector2(
                    Random.Range(-18f, 18f) * zoom,
                    Random.Range(-15f, 18f) * zoom);
                float spawnY = _mapData.SampleHeight(spawnXZ);
                // About 28% are larger moths that are also less transparent. Half of those are
                // warm and half are cool.
                bool largeMoth = Random.value < 0.28f;
                _emitParams.ResetPosition();
                _emitParams.position = new Vector3(spawnXZ.x, spawnY + Random.Range(0.55f, 2.2f), spawnXZ.y);
                _emitParams.velocity = new Vector3(
                    Random.Range(-0.9f, 0.9f),
                    Random.Range(-0.18f, 0.28f),
                    Random.Range(-0.9f, 0.9f));
                _emitParams.startSize = largeMoth ? Random.Range(0.11f, 0.16f) : Random.Range(0.055f, 0.09f);
                _emitParams.startLifetime = Random.Range(3.2f, 5.6f);
                _emitParams.startColor = largeMoth
                    ? (Random.value < 0.5f ? new Color(0.98f, 0.92f, 0.66f, 0.68f) : new Color(0.70f, 0.94f, 1f, 0.65f))
                    : new Color(0.95f, 0.96f, 0.84f, 0.42f);

                _psDayInsects.Emit(_emitParams, 1);
            }
        }

        private void TickNightFireflies(in RiftAtmosphereSample s, Vector2 focusXZ, float dt, float zoom)
        {
            if (_psFireflies == null) return;

            // Active at dusk/night, dormant in storms
            float nightActivity = Mathf.Clamp01((s.NightFactor - 0.22f) / 0.65f) * Mathf.Clamp01(1f - s.StormWeight * 0.78f);
            if (nightActivity <= 0.05f) return;

            const float baseRate = 6.5f;
            _fireflyAccum += dt * (baseRate * nightActivity * _qualityParticleScale);
            int toEmit = 0;
            while (_fireflyAccum >= 1f && toEmit < 4)
            {
                _fireflyAccum -= 1f;
                toEmit++;

                // The spawn point may sit on a brush segment rather than in the plain box around
                // the focus.
                Vector2 spawnXZ = PickBrushOrWaterBiasedPos(focusXZ, 21f * zoom);
                float spawnY = _mapData.SampleHeight(spawnXZ);
                // About 68% of fireflies are gold and the rest are mint.
                bool goldFirefly = Random.value < 0.68f;
                _emitParams.position = new Vector3(spawnXZ.x, spawnY + Random.Range(0.45f, 2.3f), spawnXZ.y);
                _emitParams.velocity = new Vector3(
                    Random.Range(-0.55f, 0.55f),
                    Random.Range(0.08f, 0.34f),
                    Random.Range(-0.55f, 0.55f));
                _emitParams.startSize = Random.Range(0.10f, 0.18f);
                _emitParams.startLifetime = Random.Range(3.4f, 6.2f);
                _emitParams.startColor = goldFirefly
                    ? new Color(1f, 0.92f, 0.38f, 0.85f)
                    : new Color(0.55f, 1f, 0.78f, 0.8f);

                _psFireflies.Emit(_emitParams, 1);
            }
        }

        private void TickJungleSpores(in RiftAtmosphereSample s, Vector2 focusXZ, float dt, float zoom)
        {
            if (_psJungleSpores == null) return;

            // The floor of 0.18 keeps a trickle of spores at zero bioluminescence, about 0.72/s at
            // full quality. The output saturates near BiolumIntensity 0.965.
            float biolum = Mathf.Clamp01(0.18f + s.BiolumIntensity * 0.85f);
            _sporeAccum += dt * (4f * biolum * _qualityParticleScale);
            int toEmit = 0;
            // At most three units are spent per tick. A unit rejected by the clearance test below
            // is still spent, which is how open ground ends up with fewer spores.
            while (_sporeAccum >= 1f && toEmit < 3)
            {
                _sporeAccum -= 1f;
                toEmit++;

                Vector2 spawnXZ = focusXZ + new Vector2(
                    Random.Range(-22f, 22f) * zoom,
                    Random.Range(-18f, 22f) * zoom);

                // Bias slightly toward canopy / dense brush using nav clearance heuristic when available
                RiftNavGridData nav = _mapData.NavGrid;
                if (nav != null && nav.IsValid && nav.WallClearance != null)
                {
                    if (nav.WorldToCell(spawnXZ, out int ix, out int iy))
                    {
                        // Cells are indexed row-major. The bounds check protects against a
                        // WallClearance array shorter than Resolution squared.
                        int n = iy * nav.Resolution + ix;
                        if (n >= 0 && n < nav.WallClearance.Length && nav.WallClearance[n] > 4.2f)
                            continue; // open center — fewer dense spores
                    }
                }

                float spawnY = _mapData.SampleHeight(spawnXZ);
                // The choice between violet and teal depends only on position: z above 0 and x
                // below 10. Both alphas rise from 0.25 to 0.72 as night deepens.
                bool denseCanopy = spawnXZ.y > 0f && spawnXZ.x < 10f; // top-left quadrant
                _emitParams.position = new Vector3(spawnXZ.x, spawnY + Random.Range(0.2f, 1.2f), spawnXZ.y);
                _emitParams.velocity = new Vector3(
                    Random.Range(-0.22f, 0.22f),
                    Random.Range(0.24f, 0.55f),
                    Random.Range(-0.22f, 0.22f));
                _emitParams.startSize = Random.Range(0.08f, 0.16f);
                _emitParams.startLifetime = Random.Range(3.6f, 6f);
                _emitParams.startColor = denseCanopy
                    ? new Color(0.76f, 0.45f, 1f, 0.72f * Mathf.Clamp01(0.35f + s.NightFactor * 0.65f)) // violet at night canopy
                    : new Color(0.28f, 0.94f, 1f, 0.72f * Mathf.Clamp01(0.35f + s.NightFactor * 0.65f)); // teal alien

                _psJungleSpores.Emit(_emitParams, 1);
            }
        }

        private void TickRiverMist(in RiftAtmosphereSample s, Vector2 focusXZ, float dt, float zoom)
        {
            if (_psRiverMist == null) return;

            // The base amount is 0.14, with mist, night and rain added on top. For example,
            // MistWeight 0.5 alone gives 0.59, or about 1.9 puffs/s. At most two units are spent
            // per tick.
            float mistAmount = Mathf.Clamp01(0.14f + s.MistWeight * 0.9f + s.NightFactor * 0.25f + s.RainWeight * 0.3f);
            _mistAccum += dt * (3.2f * mistAmount * _qualityParticleScale);
            int toEmit = 0;
            while (_mistAccum >= 1f && toEmit < 2)
            {
                _mistAccum -= 1f;
                toEmit++;

                // Try up to 4 tries per mist particle to land on water
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    Vector2 spawnXZ = focusXZ + new Vector2(
                        Random.Range(-24f, 24f) * zoom,
                        Random.Range(-20f, 24f) * zoom);
                    if (_mapData.IsInWater(spawnXZ))
                    {
                        float surfaceY = _mapData.SampleHeight(spawnXZ);
                        _emitParams.position = new Vector3(spawnXZ.x, surfaceY + 0.3f, spawnXZ.y);
                        // Puffs drift toward +x, faster in wind, and slightly toward -z, close
                        // above the water surface.
                        _emitParams.velocity = new Vector3(
                            0.45f + s.WindStrength * 0.9f,
                            0.05f,
                            -0.35f);
                        _emitParams.startSize = Random.Range(2.8f, 5.4f);
                        _emitParams.startLifetime = Random.Range(5.5f, 8.5f);
                        Color mistTint = Color.Lerp(
                            new Color(0.76f, 0.88f, 0.96f, 0.065f),
                            new Color(0.50f, 0.66f, 0.92f, 0.095f),
                            s.NightFactor);
                        // The night tint sets a base alpha. Mist weight then scales it by 0.45 to
                        // 1.
                        mistTint.a *= Mathf.Clamp01(0.45f + s.MistWeight * 0.7f);
                        _emitParams.startColor = mistTint;
                        _psRiverMist.Emit(_emitParams, 1);
                        break;
                    }
                }
            }
        }

        private void TickWindLeaves(in RiftAtmosphereSample s, Vector2 focusXZ, float dt, float zoom)
        {
            if (_psWindLeaves == null) return;

            // The 0.25 floor keeps an occasional leaf even in calm air. At most one leaf is
            // emitted per tick.
            float windActivity = Mathf.Clamp01(0.25f + s.WindStrength * 0.85f);
            _leafAccum += dt * (1.8f * windActivity * _qualityParticleScale);
            if (_leafAccum < 1f) return;
            _leafAccum -= 1f;

            // The x range of -20 to 12 pairs with the +x wind velocity below, so leaves tend to
            // cross the view.
            Vector2 spawnXZ = focusXZ + new Vector2(
                Random.Range(-20f, 12f) * zoom,  // leaves blow in from upwind side
                Random.Range(-14f, 20f) * zoom);
            float spawnY = _mapData.SampleHeight(spawnXZ);
            float windMag = Mathf.Lerp(1.6f, 5.2f, s.WindStrength);
            _emitParams.position = new Vector3(spawnXZ.x, spawnY + Random.Range(2.4f, 5.5f), spawnXZ.y);
            _emitParams.velocity = new Vector3(
                windMag,
                Random.Range(-0.95f, -0.45f),
                -windMag * 0.35f);
            _emitParams.startSize = Random.Range(0.11f, 0.19f);
            _emitParams.startLifetime = Random.Range(3.2f, 5.2f);
            // The blend stops at 0.45, so leaves stay mostly green and only lean toward amber.
            _emitParams.startColor = Color.Lerp(
                new Color(0.46f, 0.76f, 0.38f, 0.68f),
                new Color(0.86f, 0.68f, 0.34f, 0.62f),
                Random.value * 0.45f);

            _psWindLeaves.Emit(_emitParams, 1);
        }

        private void TickLandmarkEmbers(in RiftAtmosphereSample s, Vector2 focusXZ, float dt)
        {
            if (_psLandmarkEmbers == null || _lightAnchors == null) return;

            // Ember rate depends only on quality, not weather: 10/s at full quality.
            _landmarkAccum += dt * (10f * _qualityParticleScale);
            if (_landmarkAccum < 1f) return;
            // Only whole units up to three are taken. The full count is subtracted even when fewer
            // anchors are in range. For example, an accumulator of 2.4 takes 2 and leaves 0.4.
            int maxToEmit = Mathf.Min(3, (int)_landmarkAccum);
            _landmarkAccum -= maxToEmit;

            // Emit a few ember puffs near the nearest braziers around camera focus
            int emitted = 0;
            // Anchors are visited in array order, and the first ones within 38 units of the focus
            // receive the puffs. With a budget of three, the same early anchors tend to win.
            for (int i = 0; i < _lightAnchors.Length && emitted < maxToEmit; i++)
            {
                ref var a = ref _lightAnchors[i];
                float dx = a.WorldPos.x - focusXZ.x;
                float dz = a.WorldPos.z - focusXZ.y;
                if (dx * dx + dz * dz > 38f * 38f) continue;

                emitted++;
                // Flickering fire anchors puff tightly around the flame. Steady anchors scatter
                // embers over a 2.2-unit spread.
                float jitter = a.Flicker ? 0.65f : 2.2f;
                Vector3 pos = a.WorldPos + new Vector3(Random.Range(-jitter, jitter), Random.Range(-0.2f, 0.5f), Random.Range(-jitter, jitter));
                _emitParams.position = pos;
                _emitParams.velocity = new Vector3(
                    Random.Range(-0.25f, 0.25f) + s.WindStrength * 0.5f,
                    Random.Range(0.75f, 1.85f),
                    Random.Range(-0.25f, 0.25f));
                _emitParams.startSize = a.Flicker ? Random.Range(0.14f, 0.28f) : Random.Range(0.12f, 0.24f);
                _emitParams.startLifetime = Random.Range(1.2f, 2.4f);
                Color emberTint = a.BaseColor;
                // Fire embers keep a fixed alpha of 0.82. Steady anchors fade from 0.32 by day to
                // 0.84 at night.
                emberTint.a = a.Flicker ? 0.82f : Mathf.Lerp(0.32f, 0.84f, s.NightFactor);
                _emitParams.startColor = emberTint;

                _psLandmarkEmbers.Emit(_emitParams, 1);
            }
        }

        /// <summary>
        /// Rebuilds both GPU arrays from zero on every call. Spell lights are placed first, then
        /// the nearest anchors fill what is left of the budget, and both arrays are uploaded at the
        /// end. The now argument sets the flicker phase, and dt advances spell ages.
        /// </summary>
        private void UpdateShaderLocalLights(
            in RiftAtmosphereSample s,
            Vector2 focusXZ,
            float now,
            float dt,
            bool includeSpellLights)
        {
            // Clear
            for (int i = 0; i < RiftAtmosphereState.LocalLightSlotCount; i++)
            {
                _gpuLightPos[i] = Vector4.zero;
                _gpuLightCol[i] = Vector4.zero;
                _bestDists[i] = float.MaxValue;
                _bestIndices[i] = -1;
            }

            // A budget of 0 skips both the spell and anchor blocks and uploads empty arrays.
            int maxSlots = MaxShaderLights;
            int used = 0;

            // 1) Ephemeral spell / impact lights have priority because they are short-lived and explicit.
            //    The two-slot pool gives every new cast a free cursor slot.
            if (includeSpellLights && maxSlots > 0)
            {
                // Spell lights grow brighter after dark, from 0.55 by day to 1.18 at full night.
                float nightBoost = Mathf.Lerp(0.55f, 1.18f, s.NightFactor);
                for (int i = 0; i < MaxSpellLights; i++)
                {
                    ref var sl = ref _spellLights[i];
                    if (sl.Duration <= 0f) continue;

                    // Ageing happens only here. When the budget is 0, or spells are excluded, or
                    // dt is 0, spell lights neither age nor expire.
                    sl.Age += dt;
                    // An expired light frees its slot by setting Duration back to 0.
                    if (sl.Age >= sl.Duration)
                    {
                        sl.Duration = 0f;
                        continue;
                    }

                    // The light rises linearly over the first 14% of its life, then falls with
                    // exponent 1.85. For example, Duration 1 gives intensity 0.5 at Age 0.07 and
                    // about 0.28 at Age 0.57.
                    float envelope = sl.Age / sl.Duration;
                    float intensity = envelope < 0.14f
                        ? envelope / 0.14f
                        : Mathf.Pow(1f - (envelope - 0.14f) / 0.86f, 1.85f);
                    float emittedIntensity = sl.PeakIntensity * nightBoost * intensity;
                    // A spell light that is too dim, or that finds no slot, is skipped without an
                    // upload. It still aged above.
                    if (emittedIntensity <= 0.01f || used >= maxSlots || used >= RiftAtmosphereState.LocalLightSlotCount) continue;

                    // The w component holds the inverse squared range. For example, range 12
                    // stores 1/144, about 0.0069.
                    _gpuLightPos[used] = new Vector4(sl.WorldPos.x, sl.WorldPos.y, sl.WorldPos.z, 1f / (sl.Range * sl.Range));
                    // RGB is already multiplied by intensity, so the shader gets final colour
                    // energy and w is fixed at 1.
                    _gpuLightCol[used] = new Vector4(sl.Color.r * emittedIntensity, sl.Color.g * emittedIntensity, sl.Color.b * emittedIntensity, 1f);
                    used++;
                }
            }

            // 2) Static brazier / crystal / beacon anchors fill the remaining budget.
            int maxFillSlots = Mathf.Max(0, Mathf.Min(maxSlots - used, RiftAtmosphereState.LocalLightSlotCount - used));
            if (maxFillSlots > 0 && _lightAnchors != null)
            {
                for (int i = 0; i < _lightAnchors.Length; i++)
                {
                    ref var a = ref _lightAnchors[i];
                    float dx = a.WorldPos.x - focusXZ.x;
                    float dz = a.WorldPos.z - focusXZ.y;
                    float distSq = dx * dx + dz * dz;
                    // The cull radius is range plus 34. For example, a 16-range brazier is
                    // considered within 50 units.
                    float cullRadius = a.Range + 34f;
                    if (distSq > cullRadius * cullRadius) continue;

                    // Insert into nearest-N
                    for (int s2 = 0; s2 < maxFillSlots; s2++)
                    {
                        if (distSq < _bestDists[s2])
                        {
                            // Shift right
                            for (int k = maxFillSlots - 1; k > s2; k--)
                            {
                                _bestDists[k] = _bestDists[k - 1];
                                _bestIndices[k] = _bestIndices[k - 1];
                            }
                            _bestDists[s2] = distSq;
                            _bestIndices[s2] = i;
                            break;
                        }
                    }
                }

                // Slots left at index -1 were never filled because fewer anchors passed the cull.
                for (int s2 = 0; s2 < maxFillSlots && used < RiftAtmosphereState.LocalLightSlotCount; s2++)
                {
                    int idx = _bestIndices[s2];
                    if (idx < 0) continue;
                    ref var a = ref _lightAnchors[idx];

                    // NightBoost anchors swing from 0.28 by day to 1.15 at night. Other anchors
                    // move from 0.55 to 1.05.
                    float nightBoost = a.NightBoost ? Mathf.Lerp(0.28f, 1.15f, s.NightFactor) : Mathf.Lerp(0.55f, 1.05f, s.NightFactor);
                    float flickerMul;
                    if (a.Flicker)
                    {
                        // Two-frequency flicker for believable flame randomness
                        float f1 = Mathf.Sin(now * 8.2f + a.Phase);
                        float f2 = Mathf.Cos(now * 5.7f + a.Phase * 1.4f);
                        // The product of the two waves lies in [-1, 1], so flame intensity wobbles
                        // between 0.76 and 1.0.
                        flickerMul = 0.88f + 0.12f * f1 * f2;
                    }
                    else
                    {
                        // Slow breathing for crystals / beacons
                        flickerMul = 0.92f + 0.08f * Mathf.Sin(now * 2.1f + a.Phase);
                    }

                    // Distance attenuation near cull radius
                    float dist = Mathf.Sqrt(_bestDists[s2]);
                    // Full strength out to range plus 16, then a linear fade that reaches zero at
                    // range plus 34, the cull radius. For example, with range 16 the factor is 0.5
                    // at 41 units.
                    float distFall = Mathf.Clamp01(1f - (dist - (a.Range + 16f)) / 18f);

                    float intensity = a.BaseIntensity * nightBoost * flickerMul * distFall;
                    // An anchor dropped here is not replaced by the next-nearest candidate outside
                    // the top N, so fewer slots than the budget may be used.
                    if (intensity <= 0.01f) continue;

                    _gpuLightPos[used] = new Vector4(a.WorldPos.x, a.WorldPos.y, a.WorldPos.z, 1f / (a.Range * a.Range));
                    _gpuLightCol[used] = new Vector4(a.BaseColor.r * intensity, a.BaseColor.g * intensity, a.BaseColor.b * intensity, 1f);
                    used++;
                }
            }

            // The count and arrays are set together so CopyLastUploadedLocalLights reports a
            // consistent pair.
            _lastActiveLocalLightCount = used;
            Shader.SetGlobalVectorArray(RiftAtmosphereState.PropLocalLightPos, _gpuLightPos);
            Shader.SetGlobalVectorArray(RiftAtmosphereState.PropLocalLightColor, _gpuLightCol);
        }

        /// <summary>
        /// With 55% chance, tries up to six consecutive brushes starting at a random index,
        /// wrapping around, and takes the first whose centre is within radius. The point is then
        /// placed along that segment and offset inside a disc of HalfWidth, so it can lie past
        /// radius. Otherwise it returns a box point whose z range is -0.85 radius to radius.
        /// </summary>
        private Vector2 PickBrushOrWaterBiasedPos(Vector2 focusXZ, float radius)
        {
            // 55% chance to spawn near brush segments for jungle-trail firefly ambience
            if (_mapData.Brushes != null && _mapData.Brushes.Length > 0 && Random.value < 0.55f)
            {
                int brushIdx = Random.Range(0, _mapData.Brushes.Length);
                // Try a few times to find a brush within radius
                for (int t = 0; t < 6; t++)
                {
                    var b = _mapData.Brushes[(brushIdx + t) % _mapData.Brushes.Length];
                    Vector2 c = b.Center;
                    if ((c - focusXZ).sqrMagnitude <= radius * radius)
                    {
                        Vector2 along = Vector2.Lerp(b.Start, b.End, Random.value);
                        Vector2 perp = Random.insideUnitCircle * b.HalfWidth;
                        return along + perp;
                    }
                }
            }

            return focusXZ + new Vector2(
                Random.Range(-radius, radius),
                Random.Range(-radius * 0.85f, radius));
        }

        // ---------------------------------------------------------------------
        // Init helpers
        // ---------------------------------------------------------------------

        private void BuildLightAnchors()
        {
            // The extra 44 entries are only initial capacity for torches. The list grows if the
            // scene holds more.
            var anchors = new List<AmbientLightAnchor>(AnchorSpecs.Length + 44);

            // Fixed redesign landmarks and brazier branches. Storing the data here isolates
            // ambience from the existing static map/prop pipeline while remaining deterministic.
            for (int i = 0; i < AnchorSpecs.Length; i++)
            {
                var spec = AnchorSpecs[i];
                // Without a map the anchors sit at height 0 plus their offset. Flame anchors sit
                // 2.4 units up and steady ones 1.6.
                float floorY = _mapData != null ? _mapData.SampleHeight(spec.xz) : 0f;
                float height = spec.flicker ? 2.4f : 1.6f;
                anchors.Add(new AmbientLightAnchor
                {
                    WorldPos = new Vector3(spec.xz.x, floorY + height, spec.xz.y),
                    BaseColor = spec.c,
                    BaseIntensity = spec.intensity,
                    Range = spec.range,
                    NightBoost = spec.nightOnly,
                    Flicker = spec.flicker,
                    Phase = i * 1.73f,
                });
            }

            // Brazier torches under the scene's flame root (if present)
            var torchRoot = GameObject.Find("BrazierFlamesRoot");
            if (torchRoot != null)
            {
                var children = torchRoot.transform;
                for (int i = 0; i < children.childCount; i++)
                {
                    var ct = children.GetChild(i);
                    Vector3 wp = ct.position;
                    // Torches with x and z both above 25 get the deeper orange. Their phases start
                    // at index 19 so they do not repeat the spec anchors' offsets.
                    bool gold = wp.x > 25f && wp.z > 25f;
                    anchors.Add(new AmbientLightAnchor
                    {
                        WorldPos = wp + Vector3.up * 0.85f,
                        BaseColor = gold ? new Color(1f, 0.48f, 0.16f) : new Color(1f, 0.6f, 0.2f),
                        BaseIntensity = 0.72f,
                        Range = 14.5f,
                        NightBoost = true,
                        Flicker = true,
                        Phase = (i + 19) * 2.17f,
                    });
                }
            }

            // The array is built only in Initialize. Torches added later are not picked up.
            _lightAnchors = anchors.ToArray();
        }

        private void BuildProceduralTexturesAndMaterials()
        {
            _softDotTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "RiftAtmoSoftDot" };
            var dotPx = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Pixel centres are mapped onto [-1, 1]. Alpha is the square of one minus the
                    // radius. For example, pixel (15, 15) sits 0.044 from the centre and gets
                    // alpha about 233, while corner pixels fall outside the unit circle and get 0.
                    float u = (x + 0.5f) / 16f - 1f;
                    float v = (y + 0.5f) / 16f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    byte a = (byte)Mathf.RoundToInt(r * r * 255f);
                    dotPx[y * 32 + x] = new Color32(255, 255, 255, a);
                }
            }
            _softDotTex.SetPixels32(dotPx);
            // No mipmaps are generated, and makeNoLongerReadable drops the CPU-side pixel copy
            // after upload.
            _softDotTex.Apply(false, true);

            _rainStreakTex = new Texture2D(8, 32, TextureFormat.RGBA32, false) { name = "RiftAtmoRainStreak" };
            var streakPx = new Color32[8 * 32];
            // Elongated vertical pill
            for (int y = 0; y < 32; y++)
            {
                // A half sine along y tapers both ends of the streak. The squared horizontal
                // falloff peaks at the two middle columns, where xFade is 0.875.
                float yFade = Mathf.Sin((y + 0.5f) / 32f * Mathf.PI); // taper at ends
                for (int x = 0; x < 8; x++)
                {
                    float u = Mathf.Abs((x + 0.5f) / 4f - 1f);
                    float xFade = Mathf.Clamp01(1f - u);
                    byte a = (byte)Mathf.RoundToInt(xFade * xFade * yFade * 255f);
                    streakPx[y * 8 + x] = new Color32(255, 255, 255, a);
                }
            }
            _rainStreakTex.SetPixels32(streakPx);
            _rainStreakTex.Apply(false, true);

            // URP Particles/Unlit shader, falling back to plain URP Unlit
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                      ?? Shader.Find("Universal Render Pipeline/Unlit");

            // The higher the queue, the later a material draws: soft alpha at 2990, additive glow
            // at 3010, then rain at 3025 on top.
            _additiveMat = CreateParticleMat(shader, _softDotTex, additive: true, queue: 3010);
            _alphaSoftMat = CreateParticleMat(shader, _softDotTex, additive: false, queue: 2990);
            _rainMat = CreateParticleMat(shader, _rainStreakTex, additive: false, queue: 3025);
        }

        private static Material CreateParticleMat(Shader shader, Texture2D tex, bool additive, int queue)
        {
            // Blend factors, ZWrite and the transparent keyword are set directly on the material,
            // since setting the URP surface and blend floats at runtime does not reconfigure it by
            // itself.
            var m = new Material(shader);
            m.SetTexture("_BaseMap", tex);
            m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_Surface", 1f); // Transparent
            m.SetFloat("_Blend", additive ? 2f : 0f); // 0 alpha / 2 additive
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (additive)
                m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = queue;
            return m;
        }

        private void BuildParticleSystems()
        {
            // These six systems have emission disabled and receive particles only through the Tick
            // methods. Insects, mist and leaves use the soft alpha material, while fireflies,
            // spores and embers use additive. Calls to Emit beyond maxParticles add nothing.
            _psDayInsects = CreateManualSystem(
                name: "PS_DayInsects",
                mat: _alphaSoftMat,
                maxParticles: 48,
                noiseStrength: 0.75f,
                noiseFreq: 1.4f,
                fadeAlpha: true);

            _psFireflies = CreateManualSystem(
                name: "PS_NightFireflies",
                mat: _additiveMat,
                maxParticles: 64,
                noiseStrength: 0.65f,
                noiseFreq: 0.85f,
                fadeAlpha: true);

            _psJungleSpores = CreateManualSystem(
                name: "PS_JungleSpores",
                mat: _additiveMat,
                maxParticles: 48,
                noiseStrength: 0.35f,
                noiseFreq: 0.6f,
                fadeAlpha: true);

            _psRiverMist = CreateManualSystem(
                name: "PS_RiverMist",
                mat: _alphaSoftMat,
                maxParticles: 28,
                noiseStrength: 0.25f,
                noiseFreq: 0.3f,
                fadeAlpha: true);

            _psWindLeaves = CreateManualSystem(
                name: "PS_WindLeaves",
                mat: _alphaSoftMat,
                maxParticles: 24,
                noiseStrength: 0.9f,
                noiseFreq: 1.1f,
                fadeAlpha: true);

            _psLandmarkEmbers = CreateManualSystem(
                name: "PS_LandmarkEmbers",
                mat: _additiveMat,
                maxParticles: 56,
                noiseStrength: 0.45f,
                noiseFreq: 1.6f,
                fadeAlpha: true);

            // Rain (stretched box shape, fast fall) — parented to this host, moved to camera focus each tick
            var rainGo = new GameObject("PS_RainStreaks");
            // Passing false keeps the child's local transform. TickRainSystem moves it to the
            // focus each tick.
            rainGo.transform.SetParent(transform, false);
            _psRainStreaks = rainGo.AddComponent<ParticleSystem>();
            var rm = _psRainStreaks.main;
            rm.loop = true;
            rm.playOnAwake = true;
            // World simulation leaves falling drops where they are when the emitter jumps to a new
            // focus.
            rm.simulationSpace = ParticleSystemSimulationSpace.World;
            rm.maxParticles = 540;
            rm.startLifetime = new ParticleSystem.MinMaxCurve(0.76f, 1.02f);
            // Start speed is zero, so motion comes from velocityOverLifetime and the stretch
            // renderer lengthens drops along that velocity.
            rm.startSpeed = 0f;
            rm.startSize = new ParticleSystem.MinMaxCurve(0.055f, 0.095f);
            rm.startColor = new Color(0.7f, 0.84f, 0.98f, 0.28f);

            var rem = _psRainStreaks.emission;
            rem.enabled = true;
            // The rate starts at zero and stays there until TickRainSystem sets it from the
            // weather.
            rem.rateOverTime = 0f;

            var rshape = _psRainStreaks.shape;
            rshape.enabled = true;
            rshape.shapeType = ParticleSystemShapeType.Box;
            rshape.rotation = new Vector3(90f, 0f, 0f); // emit downward
            // This size is replaced on every rain tick by the zoom-scaled box.
            rshape.scale = new Vector3(44f, 38f, 3f);

            var rRenderer = rainGo.GetComponent<ParticleSystemRenderer>();
            rRenderer.sharedMaterial = _rainMat;
            rRenderer.renderMode = ParticleSystemRenderMode.Stretch;
            rRenderer.velocityScale = 0.045f;
            rRenderer.lengthScale = 2.4f;
            rRenderer.shadowCastingMode = ShadowCastingMode.Off;
            rRenderer.receiveShadows = false;
            _psRainStreaks.Play();
        }

        private ParticleSystem CreateManualSystem(string name, Material mat, int maxParticles, float noiseStrength, float noiseFreq, bool fadeAlpha)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            // World space keeps manually emitted particles where they were placed, even if the
            // host moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = maxParticles;
            main.startSpeed = 0f;
            // Size / lifetime / color are always set per-emit via EmitParams.

            var em = ps.emission;
            // With emission off, Play is still needed below so noise, fading and ageing simulate
            // the emitted particles.
            em.enabled = false; // fully manual emit path

            var noise = ps.noise;
            noise.enabled = noiseStrength > 0f;
            noise.strength = noiseStrength;
            noise.frequency = noiseFreq;
            noise.quality = ParticleSystemNoiseQuality.Low;

            if (fadeAlpha)
            {
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                // Alpha fades in to 1 by 18% of life, eases to 0.85 by 72%, then reaches 0. Every
                // call here passes fadeAlpha true.
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, 0.18f),
                        new GradientAlphaKey(0.85f, 0.72f),
                        new GradientAlphaKey(0f, 1f),
                    });
                col.color = new ParticleSystem.MinMaxGradient(g);
            }

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode. DestroyImmediate is used in the editor
        /// outside play. Unity's overloaded null test also treats already destroyed objects as
        /// null.
        /// </summary>
        private static void SafeDestroy(Object obj)
        {
            if (obj == null) return;
            if (Application.isPlaying)
                Object.Destroy(obj);
            else
                Object.DestroyImmediate(obj);
        }

        /// <summary>
        /// Releases only the textures and materials created with new. The particle GameObjects are
        /// children of this host and are not destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            SafeDestroy(_softDotTex);
            SafeDestroy(_rainStreakTex);
            SafeDestroy(_additiveMat);
            SafeDestroy(_alphaSoftMat);
            SafeDestroy(_rainMat);
        }


        /// <summary>
        /// Age counts up inside UpdateShaderLocalLights until it reaches Duration, at which point
        /// the slot is freed.
        /// </summary>
        private struct EphemeralSpellLight
        {
            public Vector3 WorldPos;
            public Color Color;
            public float PeakIntensity;
            public float Range;
            public float Age;
            public float Duration; // 0 = free
        }
    }
}
