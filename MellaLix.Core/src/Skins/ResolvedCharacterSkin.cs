/*
 * Pairs the chosen skin with the vanilla baseline it falls back to, and exposes profile lookups
 * that apply that fallback. The profile properties call the active skin's Resolve methods with the
 * baseline. The VFX, audio and UI helpers pass the resolved profile together with the baseline's
 * own profile to that profile's resolve methods. CharacterSkinRegistrySO.ResolveSkinOrDefault
 * produces these values, and a default instance holds no skins.
 */
using System;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    public readonly struct ResolvedCharacterSkin
    {
        public readonly CharacterSkinDefinitionSO Active;
        public readonly CharacterSkinDefinitionSO VanillaBaseline;

        /// <summary>
        /// Each argument stands in for the other when null: (skin, null) makes the skin its own
        /// baseline, and (null, base) makes the base active. IsValid turns false only when both are
        /// null.
        /// </summary>
        public ResolvedCharacterSkin(CharacterSkinDefinitionSO active, CharacterSkinDefinitionSO vanillaBaseline)
        {
            VanillaBaseline = vanillaBaseline != null ? vanillaBaseline : active;
            Active = active != null ? active : VanillaBaseline;
        }

        public bool IsValid => Active != null;
        /// <summary>
        /// True for a null active skin, for the baseline itself, or for any skin flagged
        /// IsVanillaBaseline even when it is not this pair's baseline.
        /// </summary>
        public bool IsVanilla => Active == null || Active == VanillaBaseline || Active.IsVanillaBaseline;

        public string SkinId => Active != null ? Active.SkinId : string.Empty;
        public string ChampionId => Active != null ? Active.ChampionId : string.Empty;
        public string DisplayName => Active != null ? Active.DisplayName : string.Empty;

        /// <summary>
        /// Runs the full chain from CharacterSkinDefinitionSO: local profile, then loader cache,
        /// then the baseline's field.
        /// </summary>
        public SkinVisualProfileSO Visual => Active != null ? Active.ResolveVisualProfile(VanillaBaseline) : null;
        public SkinVfxProfileSO Vfx => Active != null ? Active.ResolveVfxProfile(VanillaBaseline) : null;
        public SkinAudioProfileSO Audio => Active != null ? Active.ResolveAudioProfile(VanillaBaseline) : null;
        public SkinUiProfileSO Ui => Active != null ? Active.ResolveUiProfile(VanillaBaseline) : null;

        /// <summary>
        /// Reads only the baseline's directly assigned profiles, with no cache lookup; these serve
        /// as the fallback handed to each profile-level resolve method.
        /// </summary>
        public SkinVisualProfileSO VanillaVisual => VanillaBaseline != null ? VanillaBaseline.VisualProfile : null;
        public SkinVfxProfileSO VanillaVfx => VanillaBaseline != null ? VanillaBaseline.VfxProfile : null;
        public SkinAudioProfileSO VanillaAudio => VanillaBaseline != null ? VanillaBaseline.AudioProfile : null;
        public SkinUiProfileSO VanillaUi => VanillaBaseline != null ? VanillaBaseline.UiProfile : null;

        // VFX routing thin shells
        public SkinVfxPalette ResolveVfxPalette()
        {
            // When no VFX profile resolves, the baseline's VFX profile is asked with no further
            // fallback; failing that, a built-in default palette is created.
            SkinVfxProfileSO profile = Vfx;
            if (profile != null)
            {
                return profile.ResolvePalette(VanillaVfx);
            }
            return VanillaVfx != null ? VanillaVfx.ResolvePalette(null) : SkinVfxPalette.CreateVanillaVexDefault();
        }

        /// <summary>
        /// Without a resolved VFX profile the result is null with usedFallback set to true;
        /// otherwise the profile decides, using the baseline VFX profile as its fallback.
        /// </summary>
        public Material ResolveVfxMaterial(string targetKey, out bool usedFallback)
        {
            SkinVfxProfileSO profile = Vfx;
            if (profile != null)
            {
                return profile.ResolveMaterial(targetKey, VanillaVfx, out usedFallback);
            }
            usedFallback = true;
            return null;
        }

        public GameObject ResolveVfxPrefab(string curatedVfxId, out bool usedFallback)
        {
            SkinVfxProfileSO profile = Vfx;
            if (profile != null)
            {
                return profile.ResolvePrefab(curatedVfxId, VanillaVfx, out usedFallback);
            }
            usedFallback = true;
            return null;
        }

        public SkinRecallVfxConfig ResolveRecallVfx()
        {
            SkinVfxProfileSO profile = Vfx;
            if (profile != null)
            {
                return profile.ResolveRecallVfx(VanillaVfx);
            }
            // Same order as ResolveVfxPalette, ending in a built-in default recall config.
            return VanillaVfx != null ? VanillaVfx.ResolveRecallVfx(null) : SkinRecallVfxConfig.CreateVanillaVexDefault();
        }

        // Audio routing thin shells
        public bool TryResolveVoiceClips(SkinVoiceEventKey eventKey, out UnityEngine.AudioClip[] validClips, out bool usedFallback, out SkinVoiceEventOverride metadata)
        {
            SkinAudioProfileSO profile = Audio;
            if (profile != null)
            {
                return profile.TryResolveVoiceClips(eventKey, VanillaAudio, out validClips, out usedFallback, out metadata);
            }
            if (VanillaAudio != null)
            {
                return VanillaAudio.TryResolveVoiceClips(eventKey, null, out validClips, out usedFallback, out metadata);
            }
            // Result when no audio profile is found: an empty clip array, usedFallback true,
            // default metadata and a false return.
            validClips = Array.Empty<UnityEngine.AudioClip>();
            usedFallback = true;
            metadata = default;
            return false;
        }

        /// <summary>
        /// Works like TryResolveVoiceClips but is keyed by a cue id string. The empty result sets
        /// the gain multiplier to 1, so a caller multiplying volume by it changes nothing.
        /// </summary>
        public bool TryResolveSfxClips(string sfxCueId, out UnityEngine.AudioClip[] validClips, out bool usedFallback, out float effectiveGainMultiplier)
        {
            SkinAudioProfileSO profile = Audio;
            if (profile != null)
            {
                return profile.TryResolveSfxClips(sfxCueId, VanillaAudio, out validClips, out usedFallback, out effectiveGainMultiplier);
            }
            if (VanillaAudio != null)
            {
                return VanillaAudio.TryResolveSfxClips(sfxCueId, null, out validClips, out usedFallback, out effectiveGainMultiplier);
            }
            validClips = Array.Empty<UnityEngine.AudioClip>();
            usedFallback = true;
            effectiveGainMultiplier = 1f;
            return false;
        }

        // UI routing thin shells
        public Sprite ResolvePortrait()
        {
            // UI has no built-in default: with no UI profile on the skin or the baseline, the
            // portrait and spell icons are null.
            SkinUiProfileSO profile = Ui;
            return profile != null ? profile.ResolvePortrait(VanillaUi) : null;
        }

        /// <summary>
        /// slotIndex is passed through unchecked; its range is left to the UI profile.
        /// </summary>
        public Sprite ResolveSpellIcon(int slotIndex)
        {
            SkinUiProfileSO profile = Ui;
            return profile != null ? profile.ResolveSpellIcon(slotIndex, VanillaUi) : null;
        }
    }
}
