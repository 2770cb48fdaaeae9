/*
 * Drives scene lighting, fog, skybox, post-processing overrides and global shader vectors from
 * samples produced by a RiftAtmosphereState. Initialize must run first. It stores references,
 * seeds the state, finds the sun light and volume, clones the skybox, adds an ambient-life
 * component, then applies one sample. Until then, Update and the public hooks do nothing. Each
 * frame, Update either ticks the state's clock or, while a preview is frozen, only re-evaluates
 * it, and ApplySample pushes the result to rendering, ambient life, water ripples and weather
 * audio. Lightning flashes raised by the state schedule a delayed thunder sound that Update counts
 * down, and OnDestroy puts the original skybox back.
 */
using System;
using MellaLix.Player;
using MellaLix.Core;
using MellaLix.Audio;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Random = UnityEngine.Random;

namespace MellaLix.VFX
{
    /// <summary>
    /// Crash-style dynamic world grade + weather from <see cref="RiftAtmosphereState"/>; optional <see cref="ForcePreview"/>.
    /// </summary>
    public class RiftAtmosphereController : MonoBehaviour
    {
        MellaLix.Core.ArenaMapData _mapData;
        Transform _player;
        CameraRigController _camRig;
        RiftWaterRippleSystem _waterRipples;
        RiftAmbientLifeSystem _ambientLife;

        Light _sunLight;
        Volume _globalVolume;
        Bloom _bloom;
        ColorAdjustments _colorAdj;
        Vignette _vignette;
        SplitToning _splitToning;

        Material _originalSkybox;
        Material _runtimeSkybox;

        bool _initialized;
        bool _previewFrozen;

        /// <summary>
        /// A value of -1 means no thunder is pending; any value of 0 or more is the seconds left
        /// before it plays.
        /// </summary>
        float _pendingThunderDelay = -1f;
        float _pendingThunderIntensity;

        /// <summary>
        /// Countdown in seconds until the next river proximity probe; the cached result is reused
        /// between probes.
        /// </summary>
        float _riverProxAccum;
        float _cachedRiverProx;

        public RiftAtmosphereState State { get; private set; }

        /// <summary>Most recent sample after <see cref="Update"/> / <see cref="ForcePreview"/>.</summary>
        public RiftAtmosphereSample LastSample { get; private set; }

        public RiftAmbientLifeSystem AmbientLife => _ambientLife;

        public void Initialize(
            MellaLix.Core.ArenaMapData mapData,
            Transform player,
            CameraRigController camRig,
            RiftWaterRippleSystem waterRipples)
        {
            _mapData = mapData;
            _player = player;
            _camRig = camRig;
            _waterRipples = waterRipples;

            // The seed is the tick count XORed with a fixed constant; ResetForNewRun reseeds from
            // the raw tick count.
            State = new RiftAtmosphereState(Environment.TickCount ^ 0x517CC1B7);
            // Unsubscribed in OnDestroy so the state does not keep calling into a destroyed
            // controller.
            State.OnLightningFlash += HandleLightningFlash;

            // Must come before the first ApplySample so the light, volume components and runtime
            // skybox are cached; anything not found stays null and its step is skipped.
            LocateSceneLightingAndVolume();
            _ambientLife = gameObject.AddComponent<RiftAmbientLifeSystem>();
            _ambientLife.Initialize(mapData, camRig, player);
            _initialized = true;
            var sample = State.EvaluateSample();
            // No frame time exists here, so a fixed 0.016 s step (about one 60 fps frame) is
            // passed for this one-off apply.
            ApplySample(sample, 0.016f);
        }

        public void ResetForNewRun()
        {
            if (!_initialized) return;
            // Leaving preview mode lets Update tick the clock again, and thunder scheduled in the
            // previous run is dropped.
            _previewFrozen = false;
            _pendingThunderDelay = -1f;
            State.ResetForNewRun(Environment.TickCount);
            _ambientLife?.ClearAll();
            var sample = State.EvaluateSample();
            ApplySample(sample, 0.016f);
        }

        /// <summary>Wave / boss hooks from wave manager (optional; safe to call without pressure loop).</summary>
        public void NotifyWaveStarted(int waveNumber, bool isBossWave)
        {
            // Wave notifications are ignored during a frozen preview so they cannot change the
            // forced look.
            if (!_initialized || _previewFrozen) return;
            State.NotifyWaveStarted(waveNumber, isBossWave);
        }

        public void ApplyQualityPreset(int qualityPreset) =>
            _ambientLife?.ApplyQualityPreset(qualityPreset);

        public void TriggerSpellLight(Vector3 worldPos, Color color, float intensity, float range, float duration) =>
            _ambientLife?.TriggerSpellLight(worldPos, color, intensity, range, duration);

        /// <summary>
        /// Force a specific time-of-day / weather for QA or screenshots.
        /// <paramref name="timeOfDay01"/> 0=midnight,0.25=sunrise,0.5=noon,0.75=sunset.
        /// </summary>
        public void ForcePreview(float timeOfDay01, RiftWeatherKind weather, float wetness = -1f, float lightningFlash = 0f, bool freezeClock = true)
        {
            if (!_initialized) return;
            // With freezeClock false, the forced state is only a starting point and Update keeps
            // ticking from it.
            _previewFrozen = freezeClock;
            State.ForceStateForPreview(timeOfDay01, weather, wetness, lightningFlash);
            var sample = State.EvaluateSample();
            ApplySample(sample, 0.016f);
        }

        void LocateSceneLightingAndVolume()
        {
            // The named sun object is preferred; otherwise the first directional light returned is
            // used, and the search order is unsorted.
            var sunGo = GameObject.Find("SunLight_Rift");
            if (sunGo != null) _sunLight = sunGo.GetComponent<Light>();
            if (_sunLight == null)
            {
                var lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
                foreach (var l in lights)
                {
                    if (l.type == LightType.Directional) { _sunLight = l; break; }
                }
            }

            var gvGo = GameObject.Find("GlobalVolume_Rift");
            if (gvGo != null) _globalVolume = gvGo.GetComponent<Volume>();
            if (_globalVolume == null) _globalVolume = FindAnyObjectByType<Volume>();

            if (_globalVolume != null && _globalVolume.sharedProfile != null)
            {
                // Reading profile rather than sharedProfile gives this volume its own profile
                // instance, so the overrides below do not write into the shared asset. Effects
                // missing from the profile stay null.
                var p = _globalVolume.profile;
                p.TryGet(out _bloom);
                p.TryGet(out _colorAdj);
                p.TryGet(out _vignette);
                p.TryGet(out _splitToning);
            }

            // Per-instance clone only — never mutates the project's skybox asset when runtime skybox is assigned.
            if (RenderSettings.skybox != null && _runtimeSkybox == null)
            {
                // The _runtimeSkybox null check keeps a repeat call from cloning the
                // already-swapped clone.
                _originalSkybox = RenderSettings.skybox;
                _runtimeSkybox = new Material(_originalSkybox)
                {
                    name = "RiftSkybox_Runtime"
                };
                RenderSettings.skybox = _runtimeSkybox;
            }
        }

        void HandleLightningFlash(float intensity)
        {
            // A new flash replaces any thunder still pending. Intensity example: flash 0.5 gives
            // 0.62 + 0.35 = 0.97; flash 1 gives 1.32, clamped to 1.00; flash 0 gives 0.62.
            _pendingThunderDelay = Random.Range(0.45f, 1.15f);
            _pendingThunderIntensity = Mathf.Clamp(0.62f + intensity * 0.70f, 0.55f, 1.00f);
        }

        void Update()
        {
            if (!_initialized) return;
            float dt = Time.deltaTime;
            // A zero delta, as when paused with timeScale 0, skips both the state update and the
            // thunder countdown.
            if (dt <= 0f) return;

            var sample = _previewFrozen
                ? State.EvaluateSample()
                : State.Tick(dt);

            ApplySample(sample, dt);

            if (_pendingThunderDelay >= 0f)
            {
                _pendingThunderDelay -= dt;
                if (_pendingThunderDelay <= 0f)
                {
                    // Resetting to -1 before playing makes each scheduled thunder fire once.
                    _pendingThunderDelay = -1f;
                    MellaLix.Audio.AudioManager.Instance?.PlayThunder(_pendingThunderIntensity);
                }
            }
        }

        void ApplySample(in RiftAtmosphereSample s, float dt)
        {
            LastSample = s;

            if (_sunLight != null)
            {
                _sunLight.color = s.SunColor;
                _sunLight.intensity = s.SunIntensity;
                _sunLight.transform.rotation = Quaternion.Euler(s.SunPitchDeg, s.SunYawDeg, 0f);
            }

            // Ambient mode and fog settings are forced on every apply, replacing whatever the
            // scene authored.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = s.AmbientSky;
            RenderSettings.ambientEquatorColor = s.AmbientEquator;
            RenderSettings.ambientGroundColor = s.AmbientGround;

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = s.FogColor;
            RenderSettings.fogStartDistance = s.FogStart;
            RenderSettings.fogEndDistance = s.FogEnd;

            if (_runtimeSkybox != null)
            {
                // Each property is checked so that a skybox shader lacking some of these
                // properties still works; only the properties it has are set.
                if (_runtimeSkybox.HasProperty(PropSkyTint))
                    _runtimeSkybox.SetColor(PropSkyTint, s.SkyboxTint);
                if (_runtimeSkybox.HasProperty(PropSkyGround))
                    _runtimeSkybox.SetColor(PropSkyGround, s.SkyboxGround);
                if (_runtimeSkybox.HasProperty(PropSkyExposure))
                    _runtimeSkybox.SetFloat(PropSkyExposure, s.SkyboxExposure);
                if (_runtimeSkybox.HasProperty(PropSkyAtmoThick))
                    _runtimeSkybox.SetFloat(PropSkyAtmoThick, s.SkyboxAtmosphereThickness);
            }

            Shader.SetGlobalVector(RiftAtmosphereState.PropAtmoLightTint, new Vector4(s.AtmoLightTint.r,
                s.AtmoLightTint.g,
                s.AtmoLightTint.b, 1f));
            // The w component carries the night factor, not alpha.
            Shader.SetGlobalVector(RiftAtmosphereState.PropAtmoShadowTint, new Vector4(s.AtmoShadowTint.r,
                s.AtmoShadowTint.g,
                s.AtmoShadowTint.b, s.NightFactor));
            // Four weather scalars packed in order: wetness, bioluminescence, wind, lightning
            // flash.
            Shader.SetGlobalVector(RiftAtmosphereState.PropAtmoWeather, new Vector4(s.Wetness,
                s.BiolumIntensity,
                s.WindStrength,
                s.LightningFlash));

            if (_colorAdj != null)
            {
                // Each override flag must be true or the volume ignores the value and keeps its
                // default.
                _colorAdj.postExposure.overrideState = true;
                _colorAdj.postExposure.value = s.PostExposure;
                _colorAdj.contrast.overrideState = true;
                _colorAdj.contrast.value = s.Contrast;
                _colorAdj.saturation.overrideState = true;
                _colorAdj.saturation.value = s.Saturation;
            }

            if (_bloom != null)
            {
                _bloom.threshold.overrideState = true;
                _bloom.threshold.value = s.BloomThreshold;
                _bloom.intensity.overrideState = true;
                _bloom.intensity.value = s.BloomIntensity;
            }

            if (_vignette != null)
            {
                _vignette.intensity.overrideState = true;
                _vignette.intensity.value = s.VignetteIntensity;
            }

            if (_splitToning != null)
            {
                _splitToning.shadows.overrideState = true;
                _splitToning.shadows.value = s.SplitShadowColor;
                _splitToning.highlights.overrideState = true;
                _splitToning.highlights.value = s.SplitHighlightColor;
            }

            // Ambient life gets the real frame delta, or 0.016 s on the one-off applies.
            _ambientLife?.Tick(in s, dt);
            _waterRipples?.SetRainIntensity(s.RainWeight);

            UpdateRiverProximityAndAudio(in s, dt);
        }

        void UpdateRiverProximityAndAudio(in RiftAtmosphereSample s, float dt)
        {
            // The probe runs at most every 0.25 s, while the audio call runs every apply with the
            // cached value.
            _riverProxAccum -= dt;
            if (_riverProxAccum <= 0f)
            {
                _riverProxAccum = 0.25f;
                _cachedRiverProx = EstimateRiverProximity();
            }

            AudioManager.Instance?.SetWeatherAmbience(
                s.NightFactor,
                s.RainWeight,
                s.StormWeight,
                s.WindStrength,
                _cachedRiverProx);
        }

        /// <summary>
        /// Returns 1 inside water, 0.68 if any of eight points on a 6 m ring is water, 0.30 if only
        /// the 14 m ring hits, else 0. Example: water spanning 10–16 m east misses the 6 m ring,
        /// then the first 14 m probe (angle 0) hits, giving 0.30.
        /// </summary>
        float EstimateRiverProximity()
        {
            // Without map data or a player, proximity reads as 0, so river ambience is silent.
            if (_mapData == null || _player == null) return 0f;
            var playerXZ = new Vector2(_player.position.x, _player.position.z);
            const float inner = 6f;
            const float outer = 14f;
            if (_mapData.IsInWater(playerXZ)) return 1f;
            for (int r = 0; r < 2; r++)
            {
                float radius = r == 0 ? inner : outer;
                for (int d = 0; d < 8; d++)
                {
                    // Eight directions in 45-degree steps, starting along +X.
                    float ang = d * (Mathf.PI * 0.25f);
                    if (_mapData.IsInWater(playerXZ + new Vector2(
                            Mathf.Cos(ang) * radius,
                            Mathf.Sin(ang) * radius))) return r == 0 ? 0.68f : 0.30f;
                }
            }
            return 0f;
        }

        void OnDestroy()
        {
            if (State != null) State.OnLightningFlash -= HandleLightningFlash;

            if (_runtimeSkybox != null)
            {
                // The skybox is restored only if it is still this clone, so a skybox assigned
                // elsewhere is left in place.
                if (RenderSettings.skybox == _runtimeSkybox) RenderSettings.skybox = _originalSkybox;
                // Destroy is deferred and only valid in play mode; edit mode needs
                // DestroyImmediate.
                if (Application.isPlaying) Destroy(_runtimeSkybox);
                else DestroyImmediate(_runtimeSkybox);
                _runtimeSkybox = null;
            }

            RiftAtmosphereState.ResetGlobalShaderDefaults();
        }

        /// <summary>
        /// Property IDs are looked up once and reused by every skybox update.
        /// </summary>
        static readonly int PropSkyTint = Shader.PropertyToID("_SkyTint");
        static readonly int PropSkyGround = Shader.PropertyToID("_GroundColor");
        static readonly int PropSkyExposure = Shader.PropertyToID("_Exposure");
        static readonly int PropSkyAtmoThick = Shader.PropertyToID("_AtmosphereThickness");
    }
}
