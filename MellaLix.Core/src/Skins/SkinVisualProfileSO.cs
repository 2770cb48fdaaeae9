/*
 * Holds one skin's visual setup as a ScriptableObject asset and resolves each lookup against an
 * optional fallback profile that the caller passes in. The Resolve methods return the local
 * reference when Unity treats it as non-null. Otherwise they return the fallback's field, which
 * may itself be null. Clip names go through ClipAliases in AnimationConfig. Source material names
 * go through SubmeshBindings, checked on this asset first and then on the fallback. Lookups change
 * no state, so calls can come in any order.
 */
using System;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// Visual profile of a character skin: model and prefab references, auxiliary materials,
    /// semantic submesh bindings, shader parameter overrides, and animation and rendering configuration.
    /// Missing references fall back safely to the Vanilla profile.
    /// </summary>
    [CreateAssetMenu(fileName = "Skin_VisualProfile", menuName = "MellaLix/Skins/Visual Profile")]
    public class SkinVisualProfileSO : ScriptableObject
    {
        [Header("Model & Prefab References")]
        [Tooltip("Optional full character root prefab (for Vanilla baseline: VexPlayer.prefab).")]
        public GameObject CharacterPrefab;

        [Tooltip("Visual 3D model asset (e.g. imported GLB prefab). Falls back to Vanilla if null.")]
        public GameObject VisualModelAsset;

        [Header("Auxiliary Character Materials")]
        public Material OccludedSilhouetteMaterial;
        public Material GroundRingMaterial;
        public Material ShadowWispMaterial;
        public Material ContactShadowMaterial;

        /// <summary>Selected visual model with safe Vanilla baseline fallback.</summary>
        public GameObject ResolveVisualModel(SkinVisualProfileSO fallback)
        {
            if (VisualModelAsset != null) return VisualModelAsset;
            // Reads the fallback's field directly rather than calling its resolver, so lookups
            // never chain past one fallback and a null there is returned as is.
            return fallback != null ? fallback.VisualModelAsset : null;
        }

        /// <summary>Selected root prefab with safe Vanilla baseline fallback.</summary>
        public GameObject ResolveCharacterPrefab(SkinVisualProfileSO fallback)
        {
            if (CharacterPrefab != null) return CharacterPrefab;
            return fallback != null ? fallback.CharacterPrefab : null;
        }

        /// <summary>Selected silhouette material with safe Vanilla baseline fallback.</summary>
        public Material ResolveOccludedSilhouetteMaterial(SkinVisualProfileSO fallback)
        {
            if (OccludedSilhouetteMaterial != null) return OccludedSilhouetteMaterial;
            return fallback != null ? fallback.OccludedSilhouetteMaterial : null;
        }

        /// <summary>Selected ground-ring material with safe Vanilla baseline fallback.</summary>
        public Material ResolveGroundRingMaterial(SkinVisualProfileSO fallback)
        {
            if (GroundRingMaterial != null) return GroundRingMaterial;
            return fallback != null ? fallback.GroundRingMaterial : null;
        }

        /// <summary>Selected wisp material with safe Vanilla baseline fallback.</summary>
        public Material ResolveShadowWispMaterial(SkinVisualProfileSO fallback)
        {
            if (ShadowWispMaterial != null) return ShadowWispMaterial;
            return fallback != null ? fallback.ShadowWispMaterial : null;
        }

        /// <summary>Selected contact-shadow material with safe Vanilla baseline fallback.</summary>
        public Material ResolveContactShadowMaterial(SkinVisualProfileSO fallback)
        {
            if (ContactShadowMaterial != null) return ContactShadowMaterial;
            return fallback != null ? fallback.ContactShadowMaterial : null;
        }

        /// <summary>
        /// Resolves a canonical gameplay clip name to the skin's replacement animation clip name.
        /// Falls back to the canonical name when no alias matches.
        /// </summary>
        public string ResolveClipAlias(string canonicalClipName)
        {
            // A null or empty name is returned unchanged, as is any name when no aliases are set.
            if (string.IsNullOrEmpty(canonicalClipName) || AnimationConfig.ClipAliases == null) return canonicalClipName;
            // Entries are scanned in array order and the first usable match wins; matching ignores
            // case, so 'spell2_moving' finds an entry keyed 'Spell2_Moving'.
            for (int i = 0; i < AnimationConfig.ClipAliases.Length; i++)
            {
                var alias = AnimationConfig.ClipAliases[i];
                // An entry with an empty SkinClipName is skipped, which lets a later entry for the
                // same canonical name apply: with aliases {Spell2_Moving, ''} then {Spell2_Moving,
                // 'S2_Alt'}, the result is 'S2_Alt'.
                if (string.Equals(alias.CanonicalClipName, canonicalClipName, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(alias.SkinClipName))
                {
                    return alias.SkinClipName;
                }
            }
            return canonicalClipName;
        }

        /// <summary>Resolves gameplay gating rules for a source submesh material, inheriting Vanilla rules on fallback.</summary>
        public bool TryMatchSubmeshBinding(string sourceMaterialName, SkinVisualProfileSO fallback, out SkinSubmeshBinding binding)
        {
            // Both the local and the fallback lookups see this cleaned name, so patterns must be
            // written against the cleaned form.
            var cleanName = SkinSubmeshSemanticBinder.CleanMaterialName(sourceMaterialName);
            
            // 1. Check local bindings first
            if (TryMatchLocalBinding(cleanName, out binding))
            {
                return true;
            }

            // 2. Check inherited Vanilla parent bindings
            if (fallback != null && fallback != this && fallback.TryMatchLocalBinding(cleanName, out binding))
            {
                // Reached only when the fallback is a different asset, since scanning this same
                // asset again would repeat the first check; only the fallback's own bindings are
                // read, not any further fallback.
                return true;
            }

            // Neither profile matched, so the binding is left default, with a null
            // OverrideMaterial and Role Body, the first enum member.
            binding = default;
            return false;
        }

        /// <summary>
        /// Matches an already cleaned name against this asset's SubmeshBindings only, in two
        /// passes, so an exact rule always beats a wildcard rule whatever their order in the array.
        /// </summary>
        private bool TryMatchLocalBinding(string sourceMaterialName, out SkinSubmeshBinding binding)
        {
            if (SubmeshBindings == null || string.IsNullOrEmpty(sourceMaterialName))
            {
                binding = default;
                return false;
            }

            // Pass 1: Exact name matches
            for (int i = 0; i < SubmeshBindings.Length; i++)
            {
                var pattern = SubmeshBindings[i].SourceMaterialPattern;
                // Patterns containing '*' are left to the second pass; the exact comparison
                // ignores case, so 'body' matches a rule 'Body'.
                if (!string.IsNullOrEmpty(pattern) && pattern.IndexOf('*') < 0 &&
                    string.Equals(sourceMaterialName, pattern, StringComparison.OrdinalIgnoreCase))
                {
                    binding = SubmeshBindings[i];
                    return true;
                }
            }

            // Pass 2: Supported Wildcards (prefix*, *suffix, *contains*)
            for (int i = 0; i < SubmeshBindings.Length; i++)
            {
                var pattern = SubmeshBindings[i].SourceMaterialPattern;
                if (string.IsNullOrEmpty(pattern) || pattern.IndexOf('*') < 0) continue;

                // A pattern that both starts and ends in '*' is a contains test only when it is
                // longer than two characters; '*Eye*' becomes 'Eye' and matches 'LeftEyeDefault'.
                if (pattern.StartsWith("*", StringComparison.Ordinal) && pattern.EndsWith("*", StringComparison.Ordinal) && pattern.Length > 2)
                {
                    var contains = pattern.Substring(1, pattern.Length - 2);
                    if (sourceMaterialName.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        binding = SubmeshBindings[i];
                        return true;
                    }
                }
                else if (pattern.EndsWith("*", StringComparison.Ordinal))
                {
                    // A lone '*' reaches here with an empty prefix and matches every name, and
                    // '**' becomes the literal prefix '*'.
                    var prefix = pattern.Substring(0, pattern.Length - 1);
                    if (sourceMaterialName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        binding = SubmeshBindings[i];
                        return true;
                    }
                }
                else if (pattern.StartsWith("*", StringComparison.Ordinal))
                {
                    // '*Shadow' becomes the suffix 'Shadow' and matches 'VexShadow'; a star only
                    // in the middle, as in 'Ey*e', fits none of the three shapes and never
                    // matches.
                    var suffix = pattern.Substring(1);
                    if (sourceMaterialName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        binding = SubmeshBindings[i];
                        return true;
                    }
                }
            }

            binding = default;
            return false;
        }

        /// <summary>
        /// Starts as an empty array on a new asset; TryMatchLocalBinding still guards against a
        /// null from serialized data.
        /// </summary>
        [Header("Semantic Submesh Material Bindings")]
        public SkinSubmeshBinding[] SubmeshBindings = Array.Empty<SkinSubmeshBinding>();

        [Header("Optional Per-Skin Shader Parameter Overrides")]
        public SkinShaderColorParameter[] BodyColorOverrides = Array.Empty<SkinShaderColorParameter>();
        public SkinShaderFloatParameter[] BodyFloatOverrides = Array.Empty<SkinShaderFloatParameter>();
        public SkinShaderColorParameter[] ShadowColorOverrides = Array.Empty<SkinShaderColorParameter>();
        public SkinShaderFloatParameter[] ShadowFloatOverrides = Array.Empty<SkinShaderFloatParameter>();

        /// <summary>
        /// Field initializers give a new asset Vanilla animation and rendering defaults, and values
        /// saved in the asset replace them on load.
        /// </summary>
        [Header("Animation & Rendering Configuration")]
        public SkinAnimationConfig AnimationConfig = SkinAnimationConfig.CreateVanillaDefault();
        public SkinRenderingConfig RenderingConfig = SkinRenderingConfig.CreateVanillaVexDefault();
    }
}
