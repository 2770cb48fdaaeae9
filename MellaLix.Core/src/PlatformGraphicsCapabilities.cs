/*
 * Works out which anti-aliasing options and shadow settings the hardware described by a
 * GraphicsHardwareProbe can use, and converts between option values, MSAA sample counts, a 0–2
 * legacy MSAA index and display labels. GetSupportedAntiAliasingOptions builds the allowed list,
 * and SanitizeAntiAliasingOption checks a request against it before choosing a fallback.
 * ApplyAndroidPreset writes a whole tier of values into SettingsData, using the sanitizer for its
 * anti-aliasing choice. DetectAndroidPreset reads a tier back from QualityPreset.
 * ResolveShadowProfile turns a shadow mode and quality preset into a full ShadowQualityProfile,
 * with separate tables for mobile and other platforms.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Resolves AA and shadow profiles using hardware probes and per-platform rules.
    /// </summary>
    public static class PlatformGraphicsCapabilities
    {
        /// <summary>
        /// Builds the option list in a fixed order: Off, Fxaa, then any MSAA entries, then
        /// SmaaHigh, the combined option and Taa. Off and Fxaa are added for every probe, so every
        /// list contains them. For example, a desktop probe with SupportsMultisampledTextures of 1
        /// yields Off, Fxaa, SmaaHigh, Taa.
        /// </summary>
        public static AntiAliasingOption[] GetSupportedAntiAliasingOptions(in GraphicsHardwareProbe probe)
        {
            // Seven is the length of the longest list, the desktop list with 4× multisampled
            // texture support.
            List<AntiAliasingOption> result = new List<AntiAliasingOption>(7);
            result.Add(AntiAliasingOption.Off);
            result.Add(AntiAliasingOption.Fxaa);

            // Mobile lists end after the on-chip MSAA checks, so SmaaHigh, Msaa4xSmaaHigh and Taa
            // are never offered on mobile.
            if (probe.IsMobile)
            {
                if (probe.SupportsOnChipAndroidMsaa(2)) result.Add(AntiAliasingOption.Msaa2x);
                if (probe.SupportsOnChipAndroidMsaa(4)) result.Add(AntiAliasingOption.Msaa4x);
                return result.ToArray();
            }

            if (probe.SupportsMultisampledTextures >= 2) result.Add(AntiAliasingOption.Msaa2x);
            if (probe.SupportsMultisampledTextures >= 4) result.Add(AntiAliasingOption.Msaa4x);
            result.Add(AntiAliasingOption.SmaaHigh);
            if (probe.SupportsMultisampledTextures >= 4) result.Add(AntiAliasingOption.Msaa4xSmaaHigh);
            result.Add(AntiAliasingOption.Taa);
            return result.ToArray();
        }

        /// <summary>
        /// Returns the request unchanged if it is in the supported list, and otherwise picks a
        /// lower option. Fxaa is the final fallback and is always supported.
        /// </summary>
        public static AntiAliasingOption SanitizeAntiAliasingOption(AntiAliasingOption requested, in GraphicsHardwareProbe probe)
        {
            AntiAliasingOption[] supported = GetSupportedAntiAliasingOptions(in probe);
            foreach (AntiAliasingOption item in supported)
                if (item == requested) return requested;

            // Mobile example: requesting Msaa4x on a device with only 2× on-chip MSAA returns
            // Msaa2x. Any other unsupported request, such as SmaaHigh, returns Fxaa.
            if (probe.IsMobile)
            {
                if (requested == AntiAliasingOption.Msaa4x || requested == AntiAliasingOption.Msaa4xSmaaHigh)
                {
                    if (probe.SupportsOnChipAndroidMsaa(2)) return AntiAliasingOption.Msaa2x;
                }
                return AntiAliasingOption.Fxaa;
            }

            // The combined option falls back to SmaaHigh, which is always in the desktop list. A
            // desktop Msaa4x request with 2× support returns Msaa2x. Every other unsupported
            // request ends at Fxaa.
            if (requested == AntiAliasingOption.Msaa4xSmaaHigh) return AntiAliasingOption.SmaaHigh;
            if (requested == AntiAliasingOption.Msaa4x && probe.SupportsMultisampledTextures >= 2) return AntiAliasingOption.Msaa2x;
            return AntiAliasingOption.Fxaa;
        }

        /// <summary>
        /// Maps an option to a URP MSAA sample count. Options without MSAA, including SmaaHigh and
        /// Taa, map to 1.
        /// </summary>
        public static int ResolveUrpMsaaSampleCount(AntiAliasingOption option)
        {
            switch (option)
            {
                case AntiAliasingOption.Msaa2x:
                    return 2;
                case AntiAliasingOption.Msaa4x:
                    return 4;
                case AntiAliasingOption.Msaa4xSmaaHigh:
                    return 4;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Encodes the MSAA part of an option as 0, 1 or 2, for none, 2× and 4×. Any SMAA part is
        /// dropped, so Msaa4xSmaaHigh and Msaa4x both give 2.
        /// </summary>
        public static int OptionToLegacyMsaa(AntiAliasingOption option)
        {
            switch (option)
            {
                case AntiAliasingOption.Msaa2x:
                    return 1;
                case AntiAliasingOption.Msaa4x:
                    return 2;
                case AntiAliasingOption.Msaa4xSmaaHigh:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Reverses OptionToLegacyMsaa, with any value other than 1 or 2 decoded as Off. A round
        /// trip of Msaa4xSmaaHigh gives 2 and then Msaa4x, so the SMAA part is lost.
        /// </summary>
        public static AntiAliasingOption LegacyMsaaToOption(int legacyMsaa)
        {
            switch (legacyMsaa)
            {
                case 1:
                    return AntiAliasingOption.Msaa2x;
                case 2:
                    return AntiAliasingOption.Msaa4x;
                default:
                    return AntiAliasingOption.Off;
            }
        }

        /// <summary>
        /// Unknown enum values fall through to the same "Off" label as AntiAliasingOption.Off.
        /// </summary>
        public static string GetDisplayLabel(AntiAliasingOption option)
        {
            switch (option)
            {
                case AntiAliasingOption.Off:
                    return "Off";
                case AntiAliasingOption.Fxaa:
                    return "FXAA";
                case AntiAliasingOption.Msaa2x:
                    return "2× MSAA";
                case AntiAliasingOption.Msaa4x:
                    return "4× MSAA";
                case AntiAliasingOption.SmaaHigh:
                    return "SMAA High";
                case AntiAliasingOption.Msaa4xSmaaHigh:
                    return "4× MSAA + SMAA";
                case AntiAliasingOption.Taa:
                    return "TAA (No MSAA)";
                default:
                    return "Off";
            }
        }

        /// <summary>
        /// Overwrites every listed setting on data for the chosen tier and does nothing when data
        /// is null. The QualityPreset values written here, 0, 1 and 2, are the ones
        /// DetectAndroidPreset maps back to Low, Medium and High.
        /// </summary>
        public static void ApplyAndroidPreset(SettingsData data, AndroidQualityTier tier, in GraphicsHardwareProbe probe)
        {
            if (data == null) return;

            switch (tier)
            {
                case AndroidQualityTier.Low:
                    data.QualityPreset = 0;
                    data.TextureQuality = 1;
                    data.AnisotropicFiltering = false;
                    data.ShadowMode = 0;
                    data.VfxQuality = 1;
                    data.PostProcessing = false;
                    data.ResolutionScale = 0.75f;
                    data.EnvironmentFoliageAnim = false;
                    data.CharacterInking = false;
                    data.SetAntiAliasingOption(AntiAliasingOption.Off);
                    break;

                case AndroidQualityTier.Medium:
                    data.QualityPreset = 1;
                    data.TextureQuality = 1;
                    data.AnisotropicFiltering = false;
                    data.ShadowMode = 1;
                    data.VfxQuality = 1;
                    data.PostProcessing = false;
                    data.ResolutionScale = 0.85f;
                    data.EnvironmentFoliageAnim = true;
                    data.CharacterInking = true;
                    // Fxaa is in every supported list, so the sanitizer always returns it
                    // unchanged here.
                    data.SetAntiAliasingOption(SanitizeAntiAliasingOption(AntiAliasingOption.Fxaa, in probe));
                    break;

                // High and any other tier value take this branch.
                default:
                    data.QualityPreset = 2;
                    data.TextureQuality = 2;
                    data.AnisotropicFiltering = true;
                    data.ShadowMode = 2;
                    data.VfxQuality = 2;
                    data.PostProcessing = true;
                    data.ResolutionScale = 0.95f;
                    data.EnvironmentFoliageAnim = true;
                    data.CharacterInking = true;
                    // Msaa2x is kept only when the probe reports 2× support, on-chip for mobile or
                    // multisampled textures on other platforms. Otherwise the sanitizer falls back
                    // to Fxaa.
                    data.SetAntiAliasingOption(SanitizeAntiAliasingOption(AntiAliasingOption.Msaa2x, in probe));
                    break;
            }
        }

        /// <summary>
        /// Reads only QualityPreset: 0 or below gives Low, 1 gives Medium, 2 and above give High. A
        /// null data yields Medium.
        /// </summary>
        public static AndroidQualityTier DetectAndroidPreset(SettingsData data, in GraphicsHardwareProbe probe)
        {
            if (data == null) return AndroidQualityTier.Medium;
            if (data.QualityPreset <= 0) return AndroidQualityTier.Low;
            if (data.QualityPreset == 1) return AndroidQualityTier.Medium;
            return AndroidQualityTier.High;
        }

        /// <summary>
        /// The mode is clamped to 0–3, so -5 behaves as mode 0 and 9 as mode 3. Mode 0 disables
        /// shadows on every platform. Contact shadows are on in every profile where shadows are
        /// enabled.
        /// </summary>
        public static ShadowQualityProfile ResolveShadowProfile(int shadowMode, int qualityPreset, in GraphicsHardwareProbe probe)
        {
            int mode = Mathf.Clamp(shadowMode, 0, 3);
            if (mode == 0)
            {
                return new ShadowQualityProfile
                {
                    ShadowsEnabled = false,
                    SoftShadows = false,
                    SoftQuality = ShadowSoftnessTier.HardOnly,
                    ShadowmapResolution = 512,
                    CascadeCount = 1,
                    Cascade2Split = 0.48f,
                    CascadeBorder = 0.14f,
                    ShadowDistance = 0f,
                    DepthBias = 0.3f,
                    NormalBias = 0.45f,
                    EnvironmentCliffShadows = false,
                    ContactShadowsEnabled = false
                };
            }

            // On mobile, mode 1 is a single hard cascade with slightly larger biases. Modes 2 and
            // 3 share the same soft two-cascade profile, and qualityPreset has no effect.
            if (probe.IsMobile)
            {
                if (mode == 1)
                {
                    return new ShadowQualityProfile
                    {
                        ShadowsEnabled = true,
                        SoftShadows = false,
                        SoftQuality = ShadowSoftnessTier.HardOnly,
                        ShadowmapResolution = 1024,
                        CascadeCount = 1,
                        Cascade2Split = 0.48f,
                        CascadeBorder = 0.14f,
                        ShadowDistance = 30f,
                        DepthBias = 0.35f,
                        NormalBias = 0.5f,
                        EnvironmentCliffShadows = false,
                        ContactShadowsEnabled = true
                    };
                }

                return new ShadowQualityProfile
                {
                    ShadowsEnabled = true,
                    SoftShadows = true,
                    SoftQuality = ShadowSoftnessTier.Low,
                    ShadowmapResolution = 1024,
                    CascadeCount = 2,
                    Cascade2Split = 0.48f,
                    CascadeBorder = 0.14f,
                    ShadowDistance = 44f,
                    DepthBias = 0.3f,
                    NormalBias = 0.45f,
                    EnvironmentCliffShadows = false,
                    ContactShadowsEnabled = true
                };
            }

            // On other platforms, distance and resolution grow with the mode: 32 at 1024 for mode
            // 1, 48 at 2048 for mode 2, and 56 for mode 3.
            switch (mode)
            {
                case 1:
                    return new ShadowQualityProfile
                    {
                        ShadowsEnabled = true,
                        SoftShadows = false,
                        SoftQuality = ShadowSoftnessTier.HardOnly,
                        ShadowmapResolution = 1024,
                        CascadeCount = 1,
                        Cascade2Split = 0.48f,
                        CascadeBorder = 0.14f,
                        ShadowDistance = 32f,
                        DepthBias = 0.3f,
                        NormalBias = 0.45f,
                        EnvironmentCliffShadows = false,
                        ContactShadowsEnabled = true
                    };

                case 2:
                    return new ShadowQualityProfile
                    {
                        ShadowsEnabled = true,
                        SoftShadows = true,
                        SoftQuality = ShadowSoftnessTier.Low,
                        ShadowmapResolution = 2048,
                        CascadeCount = 2,
                        Cascade2Split = 0.48f,
                        CascadeBorder = 0.14f,
                        ShadowDistance = 48f,
                        DepthBias = 0.25f,
                        NormalBias = 0.4f,
                        EnvironmentCliffShadows = false,
                        ContactShadowsEnabled = true
                    };

                // Mode 3 is the only profile that enables EnvironmentCliffShadows and the only one
                // that reads qualityPreset. A preset of 4 or higher raises the softness from Low
                // to Medium.
                default:
                    return new ShadowQualityProfile
                    {
                        ShadowsEnabled = true,
                        SoftShadows = true,
                        SoftQuality = qualityPreset >= 4 ? ShadowSoftnessTier.Medium : ShadowSoftnessTier.Low,
                        ShadowmapResolution = 2048,
                        CascadeCount = 2,
                        Cascade2Split = 0.48f,
                        CascadeBorder = 0.14f,
                        ShadowDistance = 56f,
                        DepthBias = 0.25f,
                        NormalBias = 0.4f,
                        EnvironmentCliffShadows = true,
                        ContactShadowsEnabled = true
                    };
            }
        }
    }
}
