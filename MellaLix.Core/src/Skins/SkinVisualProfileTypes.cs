/*
 * Declares the serializable data that a skin visual profile stores: submesh binding rules, clip
 * aliases, and VFX prefab and material overrides, plus the alpha-mode and submesh-role enums.
 * SkinVisualProfileSO reads SkinSubmeshBinding in TryMatchLocalBinding and SkinClipAlias in
 * ResolveClipAlias. The VFX structs only pair a string key with a replacement asset.
 */
using System;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    public enum SkinSourceAlphaMode
    {
        Opaque,
        Mask,
        Blend
    }

    [Serializable]
    public struct SkinSubmeshBinding
    {
        /// <summary>
        /// Supported forms are an exact name, 'prefix*', '*suffix' and '*contains*', all
        /// case-insensitive, and exact rules win over wildcard ones.
        /// </summary>
        [Tooltip("Case-insensitive name pattern matched against the imported GLB material name (e.g. 'Body', 'Shadow', 'EyeDefault', 'Eye*', 'Ult').")]
        public string SourceMaterialPattern;
        
        public SkinSubmeshRole Role;

        [Tooltip("Calibrated Unity material assigned to submeshes matching this rule.")]
        public Material OverrideMaterial;

        [Tooltip("Include this submesh in the occluded X-Ray silhouette pass (Stencil Ref 4).")]
        public bool IncludeInOccludedSilhouette;

        [Tooltip("Allow Character ToonInking pass on this submesh (must use StylizedLit).")]
        public bool IncludeInToonInking;

        [Tooltip("Hide submesh during normal combat (e.g. expression overlays, Recall props, inactive Ult form).")]
        public bool HiddenByDefault;
    }

    public enum SkinSubmeshRole
    {
        Body,
        BodyAccessory,
        Shadow,
        EyeActive,
        EyeHidden,
        UltForm,
        SkinFxOverlay,
        RecallProp
    }

    [Serializable]
    public struct SkinClipAlias
    {
        /// <summary>
        /// ResolveClipAlias compares this field ignoring case and skips the entry when SkinClipName
        /// is empty.
        /// </summary>
        [Tooltip("Canonical gameplay clip key expected by the character animation driver (e.g. 'Spell2_Moving').")]
        public string CanonicalClipName;
        
        [Tooltip("Skin-specific replacement clip name on the skin's Animation component.")]
        public string SkinClipName;
    }

    [Serializable]
    public struct SkinVfxPrefabOverride
    {
        [Tooltip("Curated VFX pool ID (e.g. 'SpellQ_Cast', 'SpellW_Blast', 'SpellE_Erupt', 'SpellR_Impact').")]
        public string CuratedVfxId;
        
        public GameObject ReplacementPrefab;
    }

    [Serializable]
    public struct SkinVfxMaterialOverride
    {
        [Tooltip("Logical VFX material key (e.g. 'Mat_VexShadowProj', 'Mat_VexShieldDome', 'Mat_VexVoidGround').")]
        public string TargetKey;
        
        public Material ReplacementMaterial;
    }
}
