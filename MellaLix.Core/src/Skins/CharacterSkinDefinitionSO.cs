/*
 * Describes one character skin as an editor-created asset and decides which visual, VFX, audio and
 * UI profile it uses. Each Resolve method first tries the profile assigned on this skin. For
 * visual, VFX and audio it then tries a profile that SkinAssetLoader has cached for this
 * definition, and finally the profile set directly on the vanilla fallback passed in. Release
 * availability and unlock data are kept apart, so the registry can reject a skin for either
 * reason. ValidateIntegrity reports authoring errors into a caller-supplied list and uses the same
 * resolution chain to do so.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    [CreateAssetMenu(fileName = "Skin_Definition", menuName = "MellaLix/Skins/Character Skin Definition")]
    public class CharacterSkinDefinitionSO : ScriptableObject
    {
        [Header("Identity & Metadata")]
        public string SkinId = "vex_classic";
        public string ChampionId = "vex";
        public string DisplayName = "Classic Vex";
        public int RiotSkinNumber;
        public int SortOrder;
        /// <summary>
        /// When true, the skin counts as available whatever ReleaseAvailability says.
        /// ValidateIntegrity then demands that all four profiles be assigned locally and that the
        /// unlock mode be DefaultUnlocked.
        /// </summary>
        public bool IsVanillaBaseline;

        [Header("Release Availability & Unlock Metadata (Strictly Separated)")]
        [Tooltip("Controls whether this skin is playable in the current release version (separate from player ownership).")]
        public SkinReleaseAvailability ReleaseAvailability;
        /// <summary>
        /// Ownership data, checked through an ISkinUnlockProvider during registry resolution and
        /// independent of ReleaseAvailability.
        /// </summary>
        public SkinUnlockDescriptor Unlock = SkinUnlockDescriptor.DefaultFree;

        /// <summary>
        /// A null profile here is filled in during resolution; a vanilla baseline itself must set
        /// all four.
        /// </summary>
        [Header("Modular Sub-Profiles (null entries fall back to Vanilla baseline or lazy path)")]
        public SkinVisualProfileSO VisualProfile;
        public SkinVfxProfileSO VfxProfile;
        public SkinAudioProfileSO AudioProfile;
        public SkinUiProfileSO UiProfile;

        /// <summary>
        /// This class only checks these paths for emptiness. Resolution asks SkinAssetLoader for a
        /// cached profile keyed by this definition rather than reading the path here.
        /// </summary>
        [Header("Lazy Loading Resource Paths (keeps registry lightweight — no eager GLB/audio load)")]
        [Tooltip("Optional Resources path for on-demand loading of SkinVisualProfileSO when VisualProfile is left null.")]
        public string VisualProfileResourcePath;
        [Tooltip("Optional Resources path for future lazy-loaded SkinVfxProfileSO (Step 4).")]
        public string VfxProfileResourcePath;
        [Tooltip("Optional Resources path for future lazy-loaded SkinAudioProfileSO (Step 5).")]
        public string AudioProfileResourcePath;
        [Tooltip("Optional Resources path for future lazy-loaded SkinUiProfileSO (Step 6).")]
        public string UiProfileResourcePath;

        // True when this skin may be used in the current game version (unlock state is separate).
        public bool IsAvailableInCurrentRelease =>
            IsVanillaBaseline || ReleaseAvailability == SkinReleaseAvailability.AvailableInCurrentVersion;

        // True when local VisualProfile is null but a Resources path is configured for lazy load.
        public bool UsesLazyVisualLoading =>
            VisualProfile == null &&
            !string.IsNullOrWhiteSpace(VisualProfileResourcePath);

        /// <summary>
        /// Same rule as UsesLazyVisualLoading, applied to the VFX profile; a path made only of
        /// whitespace counts as unset.
        /// </summary>
        public bool UsesLazyVfxLoading =>
            VfxProfile == null &&
            !string.IsNullOrWhiteSpace(VfxProfileResourcePath);

        public bool UsesLazyAudioLoading =>
            AudioProfile == null &&
            !string.IsNullOrWhiteSpace(AudioProfileResourcePath);



        /// <summary>
        /// Order is the local VisualProfile, then SkinAssetLoader's cached profile for this skin,
        /// then the fallback's own VisualProfile field (the fallback's cache is not consulted).
        /// Returns null when all three are missing or the fallback is null.
        /// </summary>
        public SkinVisualProfileSO ResolveVisualProfile(CharacterSkinDefinitionSO vanillaFallback)
        {
            if (VisualProfile != null)
            {
                return VisualProfile;
            }

            var lazy = SkinAssetLoader.GetCachedVisualProfile(this);
            if (lazy != null)
            {
                return lazy;
            }

            return vanillaFallback != null ? vanillaFallback.VisualProfile : null;
        }

        public SkinVfxProfileSO ResolveVfxProfile(CharacterSkinDefinitionSO vanillaFallback)
        {
            if (VfxProfile != null)
            {
                return VfxProfile;
            }

            var lazy = SkinAssetLoader.GetCachedVfxProfile(this);
            if (lazy != null)
            {
                return lazy;
            }

            return vanillaFallback != null ? vanillaFallback.VfxProfile : null;
        }

        public SkinAudioProfileSO ResolveAudioProfile(CharacterSkinDefinitionSO vanillaFallback)
        {
            if (AudioProfile != null)
            {
                return AudioProfile;
            }

            var lazy = SkinAssetLoader.GetCachedAudioProfile(this);
            if (lazy != null)
            {
                return lazy;
            }

            return vanillaFallback != null ? vanillaFallback.AudioProfile : null;
        }

        /// <summary>
        /// Unlike the other three, UI has no cache step: it returns the local UiProfile, else the
        /// fallback's UiProfile, else null.
        /// </summary>
        public SkinUiProfileSO ResolveUiProfile(CharacterSkinDefinitionSO vanillaFallback)
        {
            if (UiProfile != null)
            {
                return UiProfile;
            }

            return vanillaFallback != null ? vanillaFallback.UiProfile : null;
        }

        /// <summary>
        /// Appends one message per problem and returns true only if this call added none. With a
        /// null list nothing is recorded and the result is true.
        /// </summary>
        public bool ValidateIntegrity(CharacterSkinDefinitionSO vanillaFallback, List<string> errors)
        {
            // Counting from the list's current size lets one list collect errors across many skins
            // while each call judges only its own additions.
            int startCount = errors != null ? errors.Count : 0;

            if (string.IsNullOrWhiteSpace(SkinId))
            {
                errors?.Add($"{name}: SkinId is empty.");
            }

            if (string.IsNullOrWhiteSpace(ChampionId))
            {
                errors?.Add($"{name}: ChampionId is empty.");
            }

            if (string.IsNullOrWhiteSpace(DisplayName))
            {
                errors?.Add($"{name}: DisplayName is empty.");
            }

            // When the visual profile comes from a resource path, the resolved-profile and model
            // checks below are skipped.
            if (UsesLazyVisualLoading)
            {
                if (string.IsNullOrWhiteSpace(VisualProfileResourcePath))
                {
                    errors?.Add($"{SkinId}: UsesLazyVisualLoading is true but VisualProfileResourcePath is empty.");
                }
            }
            else
            {
                var visual = ResolveVisualProfile(vanillaFallback);
                if (visual == null)
                {
                    errors?.Add($"{SkinId}: No VisualProfile available (neither local nor Vanilla fallback).");
                }
                else if (visual.ResolveVisualModel(vanillaFallback != null ? vanillaFallback.VisualProfile : null) == null)
                {
                    errors?.Add($"{SkinId}: VisualProfile has no VisualModelAsset (neither local nor Vanilla fallback).");
                }
            }

            // The baseline ends every fallback chain, so it must supply each profile itself and be
            // unlocked by default.
            if (IsVanillaBaseline)
            {
                if (VisualProfile == null)
                {
                    errors?.Add($"{SkinId}: Vanilla baseline must define VisualProfile.");
                }
                if (VfxProfile == null)
                {
                    errors?.Add($"{SkinId}: Vanilla baseline must define VfxProfile.");
                }
                if (AudioProfile == null)
                {
                    errors?.Add($"{SkinId}: Vanilla baseline must define AudioProfile.");
                }
                if (UiProfile == null)
                {
                    errors?.Add($"{SkinId}: Vanilla baseline must define UiProfile.");
                }
                if (Unlock.Mode != SkinUnlockMode.DefaultUnlocked)
                {
                    errors?.Add($"{SkinId}: Vanilla baseline must have Unlock.Mode = DefaultUnlocked.");
                }
            }

            // Only the locally assigned profile's bindings are checked; cached or inherited
            // profiles are not. Every entry needs a non-blank pattern and a material, and each
            // failure is reported with its index.
            if (VisualProfile != null && VisualProfile.SubmeshBindings != null)
            {
                for (int i = 0; i < VisualProfile.SubmeshBindings.Length; i++)
                {
                    SkinSubmeshBinding binding = VisualProfile.SubmeshBindings[i];
                    if (string.IsNullOrWhiteSpace(binding.SourceMaterialPattern))
                    {
                        errors?.Add($"{SkinId}: SubmeshBinding[{i}] has empty SourceMaterialPattern.");
                    }
                    if (binding.OverrideMaterial == null)
                    {
                        errors?.Add($"{SkinId}: SubmeshBinding[{i}] ('{binding.SourceMaterialPattern}') has null OverrideMaterial.");
                    }
                }
            }

            return errors == null || errors.Count == startCount;
        }
    }
}
