/*
 * Drives a seeded time-of-day and weather simulation for one run and turns its state into a full
 * lighting, fog, sky and post-processing sample. Callers reset it per run, report each wave start
 * with NotifyWaveStarted, and call Tick every frame. Wave starts set a target hour and may reroll
 * the weather. Tick eases the clock toward that hour, blends the weather weights toward the active
 * kind, and runs the lightning envelope, in that order. EvaluateSample then interpolates a looping
 * table of diurnal keyframes at the current hour and layers the weather weights and lightning
 * flash on top. All random draws share one generator, so a given seed and call sequence replays
 * the same weather and lightning.
 */
using System;
using UnityEngine;

namespace MellaLix.Core
{
    public class RiftAtmosphereState
    {
        /// <summary>
        /// Measured in fractions of a day per second, so closing a gap of 0.1 takes about 45
        /// seconds of ticking.
        /// </summary>
        public const float MaxTimeRatePerSec = 0.0022f;
        /// <summary>
        /// The target hour creeps forward by this much per second within a wave and stops at
        /// MaxIntraWaveDriftLead, which it reaches after roughly 143 seconds.
        /// </summary>
        public const float IntraWaveDriftPerSec = 0.00035f;
        public const float MaxIntraWaveDriftLead = 0.05f;
        public const float MinWeatherDwellSec = 38f;
        public const float MinLightningCooldownSec = 11f;
        public const float MaxLightningCooldownSec = 22f;
        public const float MaxLightningIntensity = 0.55f;
        public const int LocalLightSlotCount = 4;

        /// <summary>
        /// The single source of randomness for cooldowns, dwell times, weather rolls and strike
        /// peaks, so the order of those calls decides every later draw.
        /// </summary>
        private System.Random _rng;
        private int _seed;

        private float _waveAnchorHour;
        private float _intraWaveDrift;
        /// <summary>
        /// Counts down only inside Tick; while it is above zero, NotifyWaveStarted keeps the
        /// current weather except in the late boss case.
        /// </summary>
        private float _weatherDwellRemaining;

        private float _mistWeight;
        private float _rainWeight;
        private float _stormWeight;
        private float _wetness;
        private float _windStrength = 0.25f;

        private float _lightningCooldown;
        /// <summary>
        /// Seconds since the current strike began, or -1 when no flash envelope is running.
        /// </summary>
        private float _lightningAge = -1f;
        private float _lightningPeak;
        private float _lightningFlash;

        public static readonly int PropAtmoLightTint = Shader.PropertyToID("_RiftAtmoLightTint");
        public static readonly int PropAtmoShadowTint = Shader.PropertyToID("_RiftAtmoShadowTint");
        public static readonly int PropAtmoWeather = Shader.PropertyToID("_RiftAtmoWeather");
        public static readonly int PropLocalLightPos = Shader.PropertyToID("_RiftLocalLightPos");
        public static readonly int PropLocalLightColor = Shader.PropertyToID("_RiftLocalLightColor");
        private static readonly Vector4[] ZeroLightArray = new Vector4[LocalLightSlotCount];

        /// <summary>
        /// The hour that is actually rendered, moving only forward toward TargetTimeOfDay01 at a
        /// capped rate.
        /// </summary>
        public float CurrentTimeOfDay01 { get; private set; }
        public float TargetTimeOfDay01 { get; private set; }
        public RiftWeatherKind ActiveWeather { get; private set; }
        public int CurrentWave { get; private set; }

        /// <summary>
        /// Raised synchronously from inside Tick with the strike's peak intensity, at most once per
        /// Tick call.
        /// </summary>
        public event Action<float> OnLightningFlash;

        public RiftAtmosphereState(int seed = 1337)
        {
            _seed = seed;
            ResetForNewRun(seed);
        }

        /// <summary>
        /// Passing no seed reuses the stored one, so a restarted run replays the same random
        /// sequence. The lightning cooldown is the first draw from the new generator.
        /// </summary>
        public void ResetForNewRun(int? newSeed = null)
        {
            if (newSeed.HasValue) _seed = newSeed.Value;
            _rng = new System.Random(_seed);
            CurrentWave = 1;
            // The run starts exactly on wave 1's hour with no lag, so the clock does not sweep in
            // from another time.
            _waveAnchorHour = WaveTargetHours[0];
            CurrentTimeOfDay01 = _waveAnchorHour;
            TargetTimeOfDay01 = _waveAnchorHour;
            _intraWaveDrift = 0f;
            ActiveWeather = RiftWeatherKind.Clear;
            _weatherDwellRemaining = MinWeatherDwellSec;
            _mistWeight = _rainWeight = _stormWeight = _wetness = 0f;
            _windStrength = 0.24f;
            _lightningCooldown = NextRange(MinLightningCooldownSec, MaxLightningCooldownSec);
            _lightningAge = -1f;
            _lightningPeak = 0f;
            _lightningFlash = 0f;
        }

        /// <summary>
        /// Waves 1 to 12 read the table directly and waves below 1 are treated as wave 1. Later
        /// waves step 0.08 of a day past the last entry and wrap. For example, wave 13 gives 0.27 +
        /// 0.08 = 0.35 and wave 20 gives 0.27 + 0.64 = 0.91.
        /// </summary>
        public static float GetTargetHourForWave(int waveNumber)
        {
            int w1 = Mathf.Max(1, waveNumber);
            if (w1 <= WaveTargetHours.Length)
                return WaveTargetHours[w1 - 1];
            int extra = w1 - WaveTargetHours.Length;
            return Wrap01(WaveTargetHours[WaveTargetHours.Length - 1] + extra * 0.08f);
        }

        /// <summary>
        /// Only the target moves here and the current hour is left alone, so TickClock eases the
        /// rendered time over to the new wave's hour.
        /// </summary>
        public void NotifyWaveStarted(int waveNumber, bool isBossWave)
        {
            int w1 = Mathf.Max(1, waveNumber);
            CurrentWave = w1;
            _waveAnchorHour = GetTargetHourForWave(w1);
            _intraWaveDrift = 0f;
            TargetTimeOfDay01 = _waveAnchorHour;

            // Wave 1 always starts Clear with a full dwell, whatever the previous run left behind.
            if (w1 == 1)
            {
                ActiveWeather = RiftWeatherKind.Clear;
                _weatherDwellRemaining = MinWeatherDwellSec;
                return;
            }

            // The weather is kept while dwell time remains. The exception is a boss wave at wave
            // 10 or later that is still Clear, which rerolls early so that fight never stays
            // clear.
            if (_weatherDwellRemaining > 0f && (!isBossWave || w1 < 10 || ActiveWeather != RiftWeatherKind.Clear))
                return;

            ActiveWeather = RollWeatherForWave(w1, isBossWave);
            // The new dwell falls between 38 and 56 seconds of ticking before another wave start
            // may reroll.
            _weatherDwellRemaining = MinWeatherDwellSec + NextRange(0f, 18f);
        }

        /// <summary>
        /// Sets the weights to the same targets TickWeather eases toward, but instantly. A negative
        /// wetness derives it from rain, giving 0.75 for LightRain and 1 for ArcaneStorm. The
        /// lightning age is cleared, so the forced flash shows in EvaluateSample only until the
        /// next Tick with positive dt zeroes it.
        /// </summary>
        public void ForceStateForPreview(
            float timeOfDay01,
            RiftWeatherKind weather,
            float wetness = -1f,
            float lightningFlash = 0f)
        {
            float t = Wrap01(timeOfDay01);
            CurrentTimeOfDay01 = TargetTimeOfDay01 = _waveAnchorHour = t;
            _intraWaveDrift = 0f;
            ActiveWeather = weather;
            _mistWeight = weather == RiftWeatherKind.RiverMist ? 1f : weather == RiftWeatherKind.LightRain ? 0.35f : weather == RiftWeatherKind.ArcaneStorm ? 0.45f : 0f;
            _rainWeight = weather == RiftWeatherKind.LightRain ? 0.68f : weather == RiftWeatherKind.ArcaneStorm ? 1f : 0f;
            _stormWeight = weather == RiftWeatherKind.ArcaneStorm ? 1f : 0f;
            _wetness = wetness >= 0f ? Mathf.Clamp01(wetness) : _rainWeight > 0.1f ? Mathf.Max(0.75f, _rainWeight) : 0f;
            _windStrength = weather == RiftWeatherKind.ArcaneStorm ? 1f : weather == RiftWeatherKind.LightRain ? 0.6f : weather == RiftWeatherKind.RiverMist ? 0.32f : 0.24f;
            _lightningFlash = Mathf.Clamp(lightningFlash, 0f, MaxLightningIntensity);
            _lightningAge = -1f;
        }

        public RiftAtmosphereSample Tick(float dt)
        {
            // A zero or negative step changes nothing and just reports the current state.
            if (dt <= 0f)
                return EvaluateSample();

            // A long frame advances the simulation by at most 0.25 seconds, so a hitch cannot jump
            // the weather or lightning. Weather runs before lightning so the strike check reads
            // this step's storm weight.
            float clampedDt = Mathf.Min(dt, 0.25f);
            TickClock(clampedDt);
            TickWeather(clampedDt);
            TickLightning(clampedDt);
            return EvaluateSample();
        }

        private void TickClock(float dt)
        {
            // The drift builds on the wave's anchor hour rather than on the previous target, and
            // it was zeroed at the wave start.
            _intraWaveDrift = Mathf.Min(
                MaxIntraWaveDriftLead,
                _intraWaveDrift + IntraWaveDriftPerSec * dt);
            float target = Wrap01(_waveAnchorHour + _intraWaveDrift);
            TargetTimeOfDay01 = target;

            // Wrap01 turns the gap into a forward distance around the day. Going from 0.97 to a
            // target of 0.04 gives a gap of 0.07, so the clock crosses midnight forward.
            float diff = Wrap01(target - CurrentTimeOfDay01);
            // A gap of 0.85 or more means the target sits slightly behind the current hour, and
            // the clock holds there instead of racing most of a day ahead. For example, a current
            // hour of 0.5 and a target of 0.45 give a gap of 0.95, so nothing moves.
            if (diff > 1e-5f && diff < 0.85f)
            {
                // The step is capped by the gap so the clock lands on the target and does not
                // overshoot it.
                float step = Mathf.Min(diff, MaxTimeRatePerSec * dt);
                CurrentTimeOfDay01 = Wrap01(CurrentTimeOfDay01 + step);
            }
        }

        private void TickWeather(float dt)
        {
            if (_weatherDwellRemaining > 0f)
                _weatherDwellRemaining = Mathf.Max(0f, _weatherDwellRemaining - dt);

            // These targets match the ones in ForceStateForPreview, so a preview equals the
            // settled result of ticking.
            float mistTarget = ActiveWeather == RiftWeatherKind.RiverMist ? 1f : ActiveWeather == RiftWeatherKind.LightRain ? 0.35f : ActiveWeather == RiftWeatherKind.ArcaneStorm ? 0.45f : 0f;
            float rainTarget = ActiveWeather == RiftWeatherKind.LightRain ? 0.68f : ActiveWeather == RiftWeatherKind.ArcaneStorm ? 1f : 0f;
            float stormTarget = ActiveWeather == RiftWeatherKind.ArcaneStorm ? 1f : 0f;
            float windTarget = ActiveWeather == RiftWeatherKind.ArcaneStorm ? 1f : ActiveWeather == RiftWeatherKind.LightRain ? 0.6f : ActiveWeather == RiftWeatherKind.RiverMist ? 0.32f : 0.24f;

            // Mist and rain move a full unit over 22 seconds, because the divisor is the 22-second
            // lightning cooldown constant. Storm takes 24 seconds and wind takes 18.
            _mistWeight = Mathf.MoveTowards(_mistWeight, mistTarget, dt / MaxLightningCooldownSec);
            _rainWeight = Mathf.MoveTowards(_rainWeight, rainTarget, dt / MaxLightningCooldownSec);
            _stormWeight = Mathf.MoveTowards(_stormWeight, stormTarget, dt / 24f);
            _windStrength = Mathf.MoveTowards(_windStrength, windTarget, dt / 18f);

            // LightRain's 0.68 rain gives a wetness target of 0.782, and a full storm saturates at
            // 1.
            float wetTarget = Mathf.Clamp01(_rainWeight * 1.15f);
            // Surfaces soak over about 22 seconds but take 40 to dry.
            float wetRate = wetTarget > _wetness ? (1f / 22f) : (1f / 40f);
            _wetness = Mathf.MoveTowards(_wetness, wetTarget, dt * wetRate);
        }

        private void TickLightning(float dt)
        {
            // The running flash is advanced before the storm check, so a strike already under way
            // finishes even if the storm fades below the threshold.
            if (_lightningAge >= 0f)
            {
                _lightningAge += dt;
                if (_lightningAge >= 0.38f)
                {
                    _lightningAge = -1f;
                    _lightningFlash = 0f;
                }
                else
                {
                    float age = _lightningAge;
                    // There is a linear rise to full over the first 0.06 seconds and then a fast
                    // exponential fall. A second, weaker pulse peaks at 0.52 around 0.19 seconds.
                    // At age 0.19 the first term is exp(-2.08), about 0.125, so the second pulse
                    // dominates. The envelope ends at 0.38 seconds.
                    float first = age < 0.06f ? age / 0.06f : Mathf.Exp(-(age - 0.06f) * 16f);
                    float second = age > 0.14f ? 0.52f * Mathf.Exp(-Mathf.Abs(age - 0.19f) * 20f) : 0f;
                    _lightningFlash = Mathf.Clamp01(Mathf.Max(first, second)) * _lightningPeak;
                }
            }
            else
            {
                _lightningFlash = 0f;
            }

            // Below 0.35 storm weight the countdown freezes with at least 4.5 seconds left, so the
            // first bolt comes no sooner than 4.5 seconds after the storm builds past the
            // threshold. From calm, that threshold takes about 8.4 seconds to reach.
            if (_stormWeight <= 0.35f)
            {
                _lightningCooldown = Mathf.Max(_lightningCooldown, 4.5f);
                return;
            }

            _lightningCooldown -= dt;
            if (_lightningCooldown <= 0f)
            {
                _lightningCooldown = NextRange(MinLightningCooldownSec, MaxLightningCooldownSec);
                _lightningAge = 0f;
                // The peak scales with storm strength but stays between 0.22 and 0.55. A random
                // 0.4 at full storm gives 0.4.
                _lightningPeak = Mathf.Clamp(NextRange(0.32f, MaxLightningIntensity) * _stormWeight, 0.22f, MaxLightningIntensity);
                // The strike frame shows 65 percent of the peak at once. The envelope takes over
                // on the following Tick.
                _lightningFlash = _lightningPeak * 0.65f;
                OnLightningFlash?.Invoke(_lightningPeak);
            }
        }

        /// <summary>
        /// Wave 1 never reaches this method, so the first band effectively covers waves 2 and 3, at
        /// 62 percent Clear and otherwise mist. Waves 4 to 6 split 36, 26 and 38 percent across
        /// Clear, mist and rain, whether or not it is a boss wave. Non-boss waves 7 to 9 add a 22
        /// percent storm chance. Anything later, or a boss from wave 7 on, is never Clear: 46
        /// percent storm, 30 percent rain and 24 percent mist.
        /// </summary>
        private RiftWeatherKind RollWeatherForWave(int wave, bool isBoss)
        {
            double roll = _rng.NextDouble();

            if (wave <= 3)
                return roll < 0.62 ? RiftWeatherKind.Clear : RiftWeatherKind.RiverMist;
            if (wave <= 6)
            {
                if (roll < 0.36) return RiftWeatherKind.Clear;
                if (roll < 0.62) return RiftWeatherKind.RiverMist;
                return RiftWeatherKind.LightRain;
            }
            if (wave <= 9 && !isBoss)
            {
                if (roll < 0.24) return RiftWeatherKind.Clear;
                if (roll < 0.48) return RiftWeatherKind.RiverMist;
                if (roll < 0.78) return RiftWeatherKind.LightRain;
                return RiftWeatherKind.ArcaneStorm;
            }

            if (roll < 0.46) return RiftWeatherKind.ArcaneStorm;
            if (roll < 0.76) return RiftWeatherKind.LightRain;
            return RiftWeatherKind.RiverMist;
        }

        /// <summary>
        /// Reads state without changing it, so it is safe to call between Ticks.
        /// </summary>
        public RiftAtmosphereSample EvaluateSample()
        {
            float t = Wrap01(CurrentTimeOfDay01);
            // The fallback pair is the last keyframe wrapping to the first. The loop keeps the
            // last keyframe whose time is at or before t. Since the first keyframe sits at 0 and t
            // is in [0,1), the loop always finds one. This relies on the table being sorted by T.
            int k0 = Keyframes.Length - 1;
            int k1 = 0;

            for (int i = 0; i < Keyframes.Length; i++)
            {
                if (Keyframes[i].T <= t)
                {
                    k0 = i;
                    k1 = (i + 1) % Keyframes.Length;
                }
            }

            DiurnalKeyframe a = Keyframes[k0];
            DiurnalKeyframe b = Keyframes[k1];
            // The final segment wraps past midnight, so from 0.85 to the first keyframe at 0 the
            // span is 0.15.
            float span = k1 == 0 ? (1f - a.T + b.T) : (b.T - a.T);
            // At t = 0.30 the pair is 0.25 and 0.38, so segmentT = 0.05 / 0.13 ≈ 0.385, which
            // smooths to m ≈ 0.33.
            float segmentT = span > 1e-4f ? Wrap01(t - a.T) / span : 0f;
            float m = SmoothStep01(segmentT);

            float night = Mathf.Lerp(a.Night, b.Night, m);
            // Mist and storm add glow on top of the time-of-day value. The clamp bounds the sum to
            // 0.1 to 1.35.
            float biolum = Mathf.Lerp(a.Biolum, b.Biolum, m) + _mistWeight * 0.12f + _stormWeight * 0.18f;
            biolum = Mathf.Clamp(biolum, 0.1f, 1.35f);
            // Yaw is blended the shortest way around in degrees, so keyframe yaws that cross the
            // ±180 seam do not spin the sun the long way.
            float yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, m);
            float pitch = Mathf.Lerp(a.Pitch, b.Pitch, m);

            Color sunCol = Color.Lerp(a.SunCol, b.SunCol, m);
            float sunInt = Mathf.Lerp(a.SunInt, b.SunInt, m);
            Color lightTint = Color.Lerp(a.LightTint, b.LightTint, m);
            Color shadowTint = Color.Lerp(a.ShadowTint, b.ShadowTint, m);
            Color ambSky = Color.Lerp(a.AmbSky, b.AmbSky, m);
            Color ambEq = Color.Lerp(a.AmbEq, b.AmbEq, m);
            Color ambGnd = Color.Lerp(a.AmbGnd, b.AmbGnd, m);
            Color fogCol = Color.Lerp(a.FogCol, b.FogCol, m);
            Color skyTint = Color.Lerp(a.SkyTint, b.SkyTint, m);
            Color skyGround = Color.Lerp(a.SkyGround, b.SkyGround, m);
            float skyExposure = Mathf.Lerp(a.SkyExposure, b.SkyExposure, m);
            float skyAtmo = Mathf.Lerp(a.SkyAtmoThick, b.SkyAtmoThick, m);

            // Full ArcaneStorm sums to about 1.21 here and clamps to 1. LightRain alone gives
            // about 0.55.
            float overcast = Mathf.Clamp01(_rainWeight * 0.68f + _stormWeight * 0.42f + _mistWeight * 0.24f);
            Color overcastColor = new Color(0.56f, 0.74f, 0.9f);
            sunCol = Color.Lerp(sunCol, overcastColor, overcast * 0.62f);
            // Overcast dims the sun by at most 24 percent and lightning adds up to 0.55 times the
            // flash, with the intensity never below 0.78.
            sunInt = Mathf.Max(0.78f, sunInt * (1f - overcast * 0.24f) + _lightningFlash * MaxLightningIntensity);
            lightTint = Color.Lerp(lightTint, new Color(0.68f, 0.8f, 0.92f), overcast * 0.58f);
            shadowTint = Color.Lerp(shadowTint, new Color(0.38f, 0.48f, 0.64f), overcast * 0.5f);
            ambSky = Color.Lerp(ambSky, new Color(0.28f, 0.46f, 0.62f), overcast * 0.65f);
            ambEq = Color.Lerp(ambEq, new Color(0.22f, 0.34f, 0.47f), overcast * 0.65f);
            ambGnd = Color.Lerp(ambGnd, new Color(0.13f, 0.18f, 0.24f), overcast * 0.58f);

            // Rec. 601 luma weights. A tint darker than 0.66 is scaled up uniformly to that luma,
            // which keeps its hue, and near-black tints are skipped to avoid dividing by almost
            // zero.
            float lightLuma = lightTint.r * 0.299f + lightTint.g * 0.587f + lightTint.b * 0.114f;
            if (lightLuma < 0.66f && lightLuma > 0.001f)
                lightTint *= 0.66f / lightLuma;

            // The weather fog color itself shifts darker with the night factor before it is
            // blended in by weather weight.
            Color overcastFog = Color.Lerp(new Color(0.16f, 0.27f, 0.38f), new Color(0.1f, 0.16f, 0.28f), night);
            fogCol = Color.Lerp(fogCol, overcastFog, Mathf.Clamp01(_rainWeight * 0.55f + _mistWeight * 0.42f + _stormWeight * 0.4f));
            fogCol = Color.Lerp(fogCol, new Color(0.68f, 0.78f, 0.96f), _lightningFlash * 0.35f);
            skyTint = Color.Lerp(skyTint, overcastFog * 1.15f, overcast * 0.6f);
            skyGround = Color.Lerp(skyGround, overcastFog * 0.65f, overcast * 0.55f);
            skyExposure = Mathf.Max(0.42f, skyExposure * (1f - overcast * 0.22f) + _lightningFlash * 0.45f);

            float weatherDensity = Mathf.Clamp01(_mistWeight * 0.6f + _rainWeight * 0.55f + _stormWeight * 0.45f);
            // Full weather pulls fog in from 58–168 to 38–115. A full storm already saturates the
            // density at 1.
            float fogStart = Mathf.Lerp(58f, 38f, weatherDensity);
            float fogEnd = Mathf.Lerp(168f, 115f, weatherDensity);

            // Weather dims exposure by up to 0.48 in daylight but only 0.18 at full night.
            float weatherDimming = overcast * Mathf.Lerp(0.48f, 0.18f, night);
            float exposure = Mathf.Lerp(a.Exposure, b.Exposure, m) - weatherDimming + _lightningFlash * 0.22f;
            float contrast = Mathf.Lerp(a.Contrast, b.Contrast, m) + overcast * 0.5f + _stormWeight * 0.5f;
            // Saturation is in the same units as the keyframe values, so full overcast subtracts
            // 7.5 from a base between -3.5 and 3.
            float saturation = Mathf.Lerp(a.Saturation, b.Saturation, m) - overcast * 7.5f;
            float bloom = Mathf.Lerp(a.BloomInt, b.BloomInt, m) + _stormWeight * 0.04f + _lightningFlash * 0.16f;
            float vignette = Mathf.Lerp(a.Vignette, b.Vignette, m) + overcast * 0.02f + _stormWeight * 0.02f;

            Color splitShadow = Color.Lerp(Color.Lerp(a.SplitShadow, b.SplitShadow, m), new Color(0.38f, 0.44f, 0.54f), overcast * 0.62f);
            Color splitHigh = Color.Lerp(Color.Lerp(a.SplitHighlight, b.SplitHighlight, m), new Color(0.46f, 0.5f, 0.54f), overcast * 0.55f);

            return new RiftAtmosphereSample
            {
                TimeOfDay01 = t,
                NightFactor = night,
                BiolumIntensity = biolum,
                SunPitchDeg = pitch,
                SunYawDeg = yaw,
                SunColor = sunCol,
                SunIntensity = sunInt,
                AtmoLightTint = lightTint,
                AtmoShadowTint = shadowTint,
                AmbientSky = ambSky,
                AmbientEquator = ambEq,
                AmbientGround = ambGnd,
                FogColor = fogCol,
                FogStart = fogStart,
                FogEnd = fogEnd,
                SkyboxTint = skyTint,
                SkyboxGround = skyGround,
                SkyboxExposure = skyExposure,
                SkyboxAtmosphereThickness = skyAtmo,
                ActiveWeather = ActiveWeather,
                MistWeight = _mistWeight,
                RainWeight = _rainWeight,
                StormWeight = _stormWeight,
                Wetness = _wetness,
                WindStrength = _windStrength,
                LightningFlash = _lightningFlash,
                PostExposure = exposure,
                Contrast = contrast,
                Saturation = saturation,
                BloomIntensity = bloom,
                BloomThreshold = Mathf.Lerp(1.06f, 0.98f, night),
                VignetteIntensity = vignette,
                SplitShadowColor = splitShadow,
                SplitHighlightColor = splitHigh
            };
        }

        /// <summary>
        /// Writes neutral light and shadow tints, a default weather vector, and four zero entries
        /// for the local light position and color arrays as global shader values. It is static and
        /// does not read or change any instance state.
        /// </summary>
        public static void ResetGlobalShaderDefaults()
        {
            Shader.SetGlobalVector(PropAtmoLightTint, new Vector4(1f, 1f, 1f, 0f));
            Shader.SetGlobalVector(PropAtmoShadowTint, new Vector4(0.76f, 0.78f, 0.88f, 0f));
            Shader.SetGlobalVector(PropAtmoWeather, new Vector4(0f, 0.15f, 0.2f, 0f));
            Shader.SetGlobalVectorArray(PropLocalLightPos, ZeroLightArray);
            Shader.SetGlobalVectorArray(PropLocalLightColor, ZeroLightArray);
        }

        /// <summary>
        /// Uniform in [min, max), drawn from the shared seeded generator.
        /// </summary>
        private float NextRange(float min, float max) => min + (float)_rng.NextDouble() * (max - min);

        /// <summary>
        /// Maps any float into [0,1), so -0.93 becomes 0.07 and 1.2 becomes 0.2.
        /// </summary>
        private static float Wrap01(float v) => v - Mathf.Floor(v);

        /// <summary>
        /// Has zero slope at both ends, so each channel eases in and out of every keyframe instead
        /// of changing rate abruptly at it.
        /// </summary>
        private static float SmoothStep01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// One sample of every diurnal channel at day position T. Colors and floats are blended
        /// pairwise between neighbouring entries.
        /// </summary>
        private struct DiurnalKeyframe
        {
            public float T;
            public float Night, Biolum, Pitch, Yaw;
            public Color SunCol;
            public float SunInt;
            public Color LightTint, ShadowTint;
            public Color AmbSky, AmbEq, AmbGnd;
            public Color FogCol, SkyTint, SkyGround;
            public float SkyExposure, SkyAtmoThick;
            public float Exposure, Contrast, Saturation, BloomInt, Vignette;
            public Color SplitShadow, SplitHighlight;
        }

        /// <summary>
        /// Seven keyframes sorted by T from 0 to 0.85, with the first at exactly 0. The lookup in
        /// EvaluateSample depends on both facts.
        /// </summary>
        private static readonly DiurnalKeyframe[] Keyframes =
        {
            new DiurnalKeyframe
            {
                T = 0.00f, Night = 1f, Biolum = 1.18f, Pitch = 50f, Yaw = -28f,
                SunCol = new Color(0.52f, 0.72f, 1f), SunInt = 0.80f,
                LightTint = new Color(0.54f, 0.70f, 0.98f), ShadowTint = new Color(0.30f, 0.39f, 0.66f),
                AmbSky = new Color(0.20f, 0.32f, 0.62f), AmbEq = new Color(0.16f, 0.24f, 0.48f), AmbGnd = new Color(0.09f, 0.13f, 0.26f),
                FogCol = new Color(0.10f, 0.16f, 0.33f), SkyTint = new Color(0.09f, 0.16f, 0.34f), SkyGround = new Color(0.06f, 0.09f, 0.18f),
                SkyExposure = 0.66f, SkyAtmoThick = 0.56f,
                Exposure = -0.88f, Contrast = 2.5f, Saturation = 1f, BloomInt = 0.48f, Vignette = 0.08f,
                SplitShadow = new Color(0.34f, 0.40f, 0.60f), SplitHighlight = new Color(0.46f, 0.52f, 0.62f)
            },
            new DiurnalKeyframe
            {
                T = 0.11f, Night = 0.95f, Biolum = 1.14f, Pitch = 48f, Yaw = -12f,
                SunCol = new Color(0.54f, 0.73f, 1f), SunInt = 0.82f,
                LightTint = new Color(0.56f, 0.71f, 0.98f), ShadowTint = new Color(0.31f, 0.40f, 0.67f),
                AmbSky = new Color(0.21f, 0.33f, 0.63f), AmbEq = new Color(0.17f, 0.25f, 0.49f), AmbGnd = new Color(0.10f, 0.14f, 0.27f),
                FogCol = new Color(0.12f, 0.18f, 0.35f), SkyTint = new Color(0.10f, 0.17f, 0.36f), SkyGround = new Color(0.07f, 0.10f, 0.19f),
                SkyExposure = 0.70f, SkyAtmoThick = 0.58f,
                Exposure = -0.84f, Contrast = 2.5f, Saturation = 1f, BloomInt = 0.46f, Vignette = 0.08f,
                SplitShadow = new Color(0.35f, 0.41f, 0.60f), SplitHighlight = new Color(0.47f, 0.52f, 0.61f)
            },
            new DiurnalKeyframe
            {
                T = 0.25f, Night = 0.32f, Biolum = 0.42f, Pitch = 36f, Yaw = 18f,
                SunCol = new Color(1.00f, 0.87f, 0.72f), SunInt = 1.12f,
                LightTint = new Color(1.02f, 0.93f, 0.84f), ShadowTint = new Color(0.50f, 0.57f, 0.73f),
                AmbSky = new Color(0.55f, 0.65f, 0.86f), AmbEq = new Color(0.44f, 0.47f, 0.66f), AmbGnd = new Color(0.21f, 0.20f, 0.31f),
                FogCol = new Color(0.35f, 0.41f, 0.58f), SkyTint = new Color(0.36f, 0.43f, 0.60f), SkyGround = new Color(0.18f, 0.17f, 0.25f),
                SkyExposure = 1.00f, SkyAtmoThick = 0.82f,
                Exposure = -0.22f, Contrast = 2.0f, Saturation = -1f, BloomInt = 0.36f, Vignette = 0.04f,
                SplitShadow = new Color(0.44f, 0.46f, 0.55f), SplitHighlight = new Color(0.58f, 0.51f, 0.46f)
            },
            new DiurnalKeyframe
            {
                T = 0.38f, Night = 0.00f, Biolum = 0.14f, Pitch = 56f, Yaw = 34f,
                SunCol = new Color(1.00f, 0.96f, 0.88f), SunInt = 1.22f,
                LightTint = new Color(0.99f, 0.96f, 0.90f), ShadowTint = new Color(0.55f, 0.63f, 0.76f),
                AmbSky = new Color(0.58f, 0.78f, 0.94f), AmbEq = new Color(0.44f, 0.56f, 0.72f), AmbGnd = new Color(0.22f, 0.23f, 0.31f),
                FogCol = new Color(0.25f, 0.41f, 0.58f), SkyTint = new Color(0.19f, 0.38f, 0.56f), SkyGround = new Color(0.14f, 0.16f, 0.23f),
                SkyExposure = 1.12f, SkyAtmoThick = 0.68f,
                Exposure = -0.10f, Contrast = 2.0f, Saturation = -3.5f, BloomInt = 0.32f, Vignette = 0.02f,
                SplitShadow = new Color(0.485f, 0.495f, 0.518f), SplitHighlight = new Color(0.525f, 0.51f, 0.485f)
            },
            new DiurnalKeyframe
            {
                T = 0.60f, Night = 0.00f, Biolum = 0.16f, Pitch = 54f, Yaw = 50f,
                SunCol = new Color(1.00f, 0.93f, 0.80f), SunInt = 1.24f,
                LightTint = new Color(1.01f, 0.95f, 0.87f), ShadowTint = new Color(0.55f, 0.62f, 0.76f),
                AmbSky = new Color(0.64f, 0.76f, 0.90f), AmbEq = new Color(0.48f, 0.54f, 0.68f), AmbGnd = new Color(0.24f, 0.23f, 0.30f),
                FogCol = new Color(0.31f, 0.41f, 0.55f), SkyTint = new Color(0.25f, 0.40f, 0.54f), SkyGround = new Color(0.16f, 0.16f, 0.22f),
                SkyExposure = 1.12f, SkyAtmoThick = 0.74f,
                Exposure = -0.09f, Contrast = 2.0f, Saturation = -3.5f, BloomInt = 0.34f, Vignette = 0.02f,
                SplitShadow = new Color(0.485f, 0.495f, 0.518f), SplitHighlight = new Color(0.525f, 0.51f, 0.485f)
            },
            new DiurnalKeyframe
            {
                T = 0.75f, Night = 0.44f, Biolum = 0.68f, Pitch = 34f, Yaw = 72f,
                SunCol = new Color(1.00f, 0.74f, 0.46f), SunInt = 1.12f,
                LightTint = new Color(1.08f, 0.85f, 0.60f), ShadowTint = new Color(0.39f, 0.42f, 0.70f),
                AmbSky = new Color(0.36f, 0.40f, 0.78f), AmbEq = new Color(0.32f, 0.30f, 0.58f), AmbGnd = new Color(0.15f, 0.13f, 0.27f),
                FogCol = new Color(0.36f, 0.30f, 0.50f), SkyTint = new Color(0.50f, 0.30f, 0.44f), SkyGround = new Color(0.15f, 0.12f, 0.23f),
                SkyExposure = 0.94f, SkyAtmoThick = 0.95f,
                Exposure = -0.34f, Contrast = 2.5f, Saturation = 3f, BloomInt = 0.42f, Vignette = 0.07f,
                SplitShadow = new Color(0.36f, 0.38f, 0.56f), SplitHighlight = new Color(0.64f, 0.52f, 0.40f)
            },
            new DiurnalKeyframe
            {
                T = 0.85f, Night = 0.84f, Biolum = 1.00f, Pitch = 40f, Yaw = -40f,
                SunCol = new Color(0.56f, 0.74f, 1f), SunInt = 0.84f,
                LightTint = new Color(0.58f, 0.72f, 0.98f), ShadowTint = new Color(0.32f, 0.41f, 0.68f),
                AmbSky = new Color(0.22f, 0.34f, 0.64f), AmbEq = new Color(0.17f, 0.25f, 0.50f), AmbGnd = new Color(0.10f, 0.14f, 0.27f),
                FogCol = new Color(0.14f, 0.20f, 0.38f), SkyTint = new Color(0.13f, 0.19f, 0.38f), SkyGround = new Color(0.08f, 0.10f, 0.20f),
                SkyExposure = 0.74f, SkyAtmoThick = 0.64f,
                Exposure = -0.74f, Contrast = 2.5f, Saturation = 0.5f, BloomInt = 0.46f, Vignette = 0.07f,
                SplitShadow = new Color(0.35f, 0.41f, 0.59f), SplitHighlight = new Color(0.47f, 0.52f, 0.60f)
            },
        };

        /// <summary>
        /// Target hours for waves 1 to 12. The sequence moves forward across the day and wraps past
        /// midnight between waves 8 and 9, from 0.97 to 0.04.
        /// </summary>
        private static readonly float[] WaveTargetHours =
        {
            0.38f, 0.48f, 0.62f, 0.71f, 0.77f, 0.83f,
            0.90f, 0.97f, 0.04f, 0.08f, 0.19f, 0.27f
        };
    }
}
