/*
 * Holds one skin's VFX settings: a palette, material overrides keyed by logical key, prefab
 * overrides keyed by curated VFX ID, and a recall config. Each is resolved against a second
 * profile passed as fallback. Material and prefab lookups search this profile's own array first,
 * then the fallback's, and report through usedFallback whether the result came from anywhere other
 * than this profile. Palette and recall resolution layer the vanilla defaults, then the fallback
 * profile, then this one, through WithResolvedDefaults. Passing this profile as its own fallback
 * is ignored by every resolver.
 */
using System;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// ScriptableObject representing a custom skin's visual effects profile.
    /// Maps logical effect slots to curated VFX libraries, material overrides, and palettes.
    /// Null or invalid mappings automatically fall back to the default champion VFX configuration.
    /// </summary>
    [CreateAssetMenu(fileName = "Skin_VfxProfile", menuName = "MellaLix/Skins/VFX Profile")]
    public class SkinVfxProfileSO : ScriptableObject
    {
        /// <summary>
        /// New assets start from the vanilla palette.
        /// </summary>
        [Header("Ability & Shadow Color Palette")]
        public SkinVfxPalette Palette = SkinVfxPalette.CreateVanillaVexDefault();

        [Header("Optional VFX Material Overrides (by logical key)")]
        public SkinVfxMaterialOverride[] MaterialOverrides = System.Array.Empty<SkinVfxMaterialOverride>();

        [Header("Optional Curated VFX Prefab Overrides (by Curated VFX ID)")]
        public SkinVfxPrefabOverride[] PrefabOverrides = System.Array.Empty<SkinVfxPrefabOverride>();

        [Header("Recall Presentation & Effects")]
        public SkinRecallVfxConfig RecallVfx;

        /// <summary>
        /// Resolves the active combat VFX palette.
        /// </summary>
        public SkinVfxPalette ResolvePalette(SkinVfxProfileSO vanillaFallback)
        {
            // The fallback palette becomes the baseline only when it is flagged custom; otherwise
            // the vanilla defaults are used directly.
            var baseline = vanillaFallback != null && vanillaFallback != this && vanillaFallback.Palette.HasCustomPalette
                ? vanillaFallback.Palette.WithResolvedDefaults(SkinVfxPalette.CreateVanillaVexDefault())
                : SkinVfxPalette.CreateVanillaVexDefault();

            // If this palette is not flagged custom, all of its values are ignored and the
            // baseline is returned.
            if (Palette.HasCustomPalette)
            {
                return Palette.WithResolvedDefaults(baseline);
            }

            return baseline;
        }

        /// <summary>
        /// Resolves an overridden runtime material by logical key, with fallback mechanics.
        /// </summary>
        public Material ResolveMaterial(string targetKey, SkinVfxProfileSO vanillaFallback, out bool usedFallback)
        {
            // A local hit means no fallback was used.
            if (TryFindLocalMaterial(targetKey, out Material mat))
            {
                usedFallback = false;
                return mat;
            }

            if (vanillaFallback != null && vanillaFallback != this && vanillaFallback.TryFindLocalMaterial(targetKey, out mat))
            {
                usedFallback = true;
                return mat;
            }

            // usedFallback is also true when nothing was found, so callers must check the returned
            // material for null, not just the flag.
            usedFallback = true;
            return null;
        }

        /// <summary>
        /// Resolves an overridden runtime prefab by curated VFX ID, with fallback mechanics.
        /// </summary>
        public GameObject ResolvePrefab(string curatedVfxId, SkinVfxProfileSO vanillaFallback, out bool usedFallback)
        {
            if (TryFindLocalPrefab(curatedVfxId, out GameObject prefab))
            {
                usedFallback = false;
                return prefab;
            }

            if (vanillaFallback != null && vanillaFallback != this && vanillaFallback.TryFindLocalPrefab(curatedVfxId, out prefab))
            {
                usedFallback = true;
                return prefab;
            }

            usedFallback = true;
            return null;
        }

        /// <summary>
        /// Resolves the recall presentation config, layered over the fallback profile and the vanilla defaults.
        /// </summary>
        public SkinRecallVfxConfig ResolveRecallVfx(SkinVfxProfileSO vanillaFallback)
        {
            // Unlike ResolvePalette, the fallback's recall config is layered without any
            // custom-flag check.
            var baseConfig = SkinRecallVfxConfig.CreateVanillaVexDefault();
            var fallbackConfig = vanillaFallback != null && vanillaFallback != this
                ? vanillaFallback.RecallVfx.WithResolvedDefaults(baseConfig)
                : baseConfig;

            return RecallVfx.WithResolvedDefaults(fallbackConfig);
        }

        private bool TryFindLocalMaterial(string targetKey, out Material mat)
        {
            // A null array or empty key finds nothing. Keys compare case-insensitively and the
            // first entry with a material wins, so if "Bolt" appears twice with the first material
            // null, the second is returned.
            if (MaterialOverrides != null && !string.IsNullOrEmpty(targetKey))
            {
                for (int i = 0; i < MaterialOverrides.Length; i++)
                {
                    if (string.Equals(MaterialOverrides[i].TargetKey, targetKey, StringComparison.OrdinalIgnoreCase) &&
                        MaterialOverrides[i].ReplacementMaterial != null)
                    {
                        mat = MaterialOverrides[i].ReplacementMaterial;
                        return true;
                    }
                }
            }

            mat = null;
            return false;
        }

        private bool TryFindLocalPrefab(string curatedVfxId, out GameObject prefab)
        {
            if (PrefabOverrides != null && !string.IsNullOrEmpty(curatedVfxId))
            {
                for (int i = 0; i < PrefabOverrides.Length; i++)
                {
                    // Same lookup rules as TryFindLocalMaterial: case-insensitive ID, and entries
                    // without a prefab are skipped.
                    if (string.Equals(PrefabOverrides[i].CuratedVfxId, curatedVfxId, StringComparison.OrdinalIgnoreCase) &&
                        PrefabOverrides[i].ReplacementPrefab != null)
                    {
                        prefab = PrefabOverrides[i].ReplacementPrefab;
                        return true;
                    }
                }
            }

            prefab = null;
            return false;
        }
    }
}
