/*
 * Two data structs: a full atmosphere snapshot covering sun, ambient light, fog, skybox, weather
 * and post-processing values, and a shadow quality profile. They hold values only and compute
 * nothing, so whatever fills one must set every field it relies on.
 */
using UnityEngine;

namespace MellaLix.Core
{
    public struct RiftAtmosphereSample
    {
        public float TimeOfDay01;
        public float NightFactor;
        public float BiolumIntensity;
        public float SunPitchDeg;
        public float SunYawDeg;
        public Color SunColor;
        public float SunIntensity;
        public Color AtmoLightTint;
        public Color AtmoShadowTint;
        public Color AmbientSky;
        public Color AmbientEquator;
        public Color AmbientGround;
        public Color FogColor;
        public float FogStart;
        public float FogEnd;
        public Color SkyboxTint;
        public Color SkyboxGround;
        public float SkyboxExposure;
        public float SkyboxAtmosphereThickness;
        /// <summary>
        /// Weather is stored both as one RiftWeatherKind and as separate mist, rain and storm
        /// weights, so a sample can express a blend; Clear has no weight field.
        /// </summary>
        public RiftWeatherKind ActiveWeather;
        public float MistWeight;
        public float RainWeight;
        public float StormWeight;
        public float Wetness;
        public float WindStrength;
        public float LightningFlash;

        public float PostExposure;
        public float Contrast;
        public float Saturation;
        public float BloomIntensity;
        public float BloomThreshold;
        public float VignetteIntensity;
        public Color SplitShadowColor;
        public Color SplitHighlightColor;
    }

    public struct ShadowQualityProfile
    {
        public bool ShadowsEnabled;
        public bool SoftShadows;
        /// <summary>
        /// Holds a ShadowSoftnessTier alongside the SoftShadows flag; Cascade2Split is a single
        /// value whatever CascadeCount holds.
        /// </summary>
        public ShadowSoftnessTier SoftQuality;
        public int ShadowmapResolution;
        public int CascadeCount;
        public float Cascade2Split;
        public float CascadeBorder;
        public float ShadowDistance;
        public float DepthBias;
        public float NormalBias;
        public bool EnvironmentCliffShadows;
        public bool ContactShadowsEnabled;
    }
}
