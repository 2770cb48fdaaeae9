/*
 * Holds one skin's sparse audio overrides: voice lines keyed by an event enum, sound cues keyed by
 * a case-insensitive string id, and per-bus gain trims. Resolution looks in this profile first
 * and, if nothing usable is found, in one optional vanilla profile. That profile's own overrides
 * are read directly, so the fallback goes at most one level deep. An override only counts when at
 * least one of its clips is non-null, and null entries are stripped before clips are returned.
 * Sound cues also yield a gain that combines the cue's own multiplier with the owning profile's
 * bus trim.
 */
using System;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// Reusable, playback-agnostic voice-over and sound effect resource pointer set.
    /// Holds sparse override mappings for vocalizations and combat cues sourced from
    /// skin projects (e.g. Riot extraction). Composes cleanly with VEX without requiring
    /// a single monolithic profile per skin.
    /// </summary>
    [CreateAssetMenu(fileName = "Skin_AudioProfile", menuName = "MellaLix/Skins/Audio Profile")]
    public class SkinAudioProfileSO : ScriptableObject
    {
        [Header("Coverage & Source Documentation")]
        public SkinAudioCoverageKind ExpectedCoverage;
        [TextArea(2, 4)] public string SourceBankNotes;

        [Header("Relative Bus Trims (applied in Step 5)")]
        [Range(0.25f, 1.5f)] public float VoiceGainMultiplier = 1.0f;
        /// <summary>
        /// Read only by TryResolveSfxClips, where it multiplies the matching cue's gain.
        /// VoiceGainMultiplier is not read anywhere in this class.
        /// </summary>
        [Range(0.25f, 1.5f)] public float SfxGainMultiplier = 1.0f;

        [Header("Voice-Over Event Overrides (Independent from SFX, Per-Event Fallback)")]
        public SkinVoiceEventOverride[] VoiceOverrides = Array.Empty<SkinVoiceEventOverride>();

        [Header("Sound Effect Cue Overrides (Independent from VO, Per-Cue Fallback)")]
        public SkinSfxOverride[] SfxOverrides = Array.Empty<SkinSfxOverride>();

        /// <summary>
        /// Resolves playable voice clips for a given gameplay event enum. If this profile has no
        /// valid local override, falls back to the optional global Vanilla profile.
        /// </summary>
        public bool TryResolveVoiceClips(
            SkinVoiceEventKey eventKey,
            SkinAudioProfileSO vanillaFallback,
            out AudioClip[] validClips,
            out bool usedFallback,
            out SkinVoiceEventOverride resolvedMetadata)
        {
            if (TryExtractLocalVoice(eventKey, out validClips, out resolvedMetadata))
            {
                usedFallback = false;
                return true;
            }

            // The self check stops a profile passed as its own fallback from being searched twice
            // and reported as a fallback hit.
            if (vanillaFallback != null && vanillaFallback != this)
            {
                if (vanillaFallback.TryExtractLocalVoice(eventKey, out validClips, out resolvedMetadata))
                {
                    usedFallback = true;
                    return true;
                }
            }

            // On a miss usedFallback is still true and the metadata is default, so callers should
            // check the return value before reading either.
            validClips = Array.Empty<AudioClip>();
            usedFallback = true;
            resolvedMetadata = default;
            return false;
        }

        public bool TryResolveVoiceClips(
            VexVoiceEvent gameplayEvent,
            SkinAudioProfileSO vanillaFallback,
            out AudioClip[] validClips,
            out bool usedFallback,
            out SkinVoiceEventOverride resolvedMetadata)
        {
            // Runs the same lookup after SkinVoiceEventMapper turns the gameplay event into a
            // voice key.
            return TryResolveVoiceClips(SkinVoiceEventMapper.FromVexVoiceEvent(gameplayEvent), vanillaFallback, out validClips, out usedFallback, out resolvedMetadata);
        }

        /// <summary>
        /// Resolves playable sound effect clips for a given combat cue string. Developer-configurable
        /// per-cue fallback handled locally, with a Vanilla fallback chain.
        /// </summary>
        public bool TryResolveSfxClips(
            string sfxCueId,
            SkinAudioProfileSO vanillaFallback,
            out AudioClip[] validClips,
            out bool usedFallback,
            out float effectiveGainMultiplier)
        {
            if (TryExtractLocalSfx(sfxCueId, out validClips, out float localGain))
            {
                usedFallback = false;
                // Example: a cue gain of 1.8 with a trim of 1.5 gives 2.7, which is clamped to
                // 2.0. A cue gain of 0.5 with a trim of 0.25 gives 0.125, which stays above the
                // 0.1 floor.
                effectiveGainMultiplier = Mathf.Clamp(localGain * SfxGainMultiplier, 0.1f, 2.0f);
                return true;
            }

            if (vanillaFallback != null && vanillaFallback != this)
            {
                if (vanillaFallback.TryExtractLocalSfx(sfxCueId, out validClips, out float vanillaCueGain))
                {
                    usedFallback = true;
                    // A fallback hit is scaled by the vanilla profile's own trim, not this
                    // profile's, because the clips come from that profile.
                    effectiveGainMultiplier = Mathf.Clamp(vanillaCueGain * vanillaFallback.SfxGainMultiplier, 0.1f, 2.0f);
                    return true;
                }
            }

            validClips = Array.Empty<AudioClip>();
            usedFallback = true;
            effectiveGainMultiplier = 1.0f;
            return false;
        }

        public bool HasValidLocalVoiceOverride(SkinVoiceEventKey eventKey)
        {
            // Checks only this profile's overrides; no vanilla fallback is consulted.
            return TryExtractLocalVoice(eventKey, out _, out _);
        }

        public bool HasValidLocalSfxOverride(string sfxCueId)
        {
            return TryExtractLocalSfx(sfxCueId, out _, out _);
        }

        private bool TryExtractLocalVoice(SkinVoiceEventKey eventKey, out AudioClip[] validClips, out SkinVoiceEventOverride metadata)
        {
            if (VoiceOverrides != null)
            {
                for (int i = 0; i < VoiceOverrides.Length; i++)
                {
                    // The first entry with this key and at least one non-null clip wins. An entry
                    // whose clips are all null is skipped, so a later duplicate key can still
                    // match.
                    if (VoiceOverrides[i].EventKey == eventKey)
                    {
                        AudioClip[] filtered = FilterNonNullClips(VoiceOverrides[i].Clips);
                        if (filtered.Length > 0)
                        {
                            validClips = filtered;
                            metadata = VoiceOverrides[i];
                            return true;
                        }
                    }
                }
            }

            validClips = Array.Empty<AudioClip>();
            metadata = default;
            return false;
        }

        private bool TryExtractLocalSfx(string sfxCueId, out AudioClip[] validClips, out float cueGain)
        {
            // A null or empty cue id never matches, even if an override has an empty SfxCueId.
            if (SfxOverrides != null && !string.IsNullOrEmpty(sfxCueId))
            {
                for (int i = 0; i < SfxOverrides.Length; i++)
                {
                    if (string.Equals(SfxOverrides[i].SfxCueId, sfxCueId, StringComparison.OrdinalIgnoreCase))
                    {
                        AudioClip[] filtered = FilterNonNullClips(SfxOverrides[i].Clips);
                        if (filtered.Length > 0)
                        {
                            validClips = filtered;
                            // A cue gain of zero, a negative value or anything at or below 0.001
                            // is treated as unset and becomes 1.0.
                            cueGain = (SfxOverrides[i].GainMultiplier > 0.001f) ? SfxOverrides[i].GainMultiplier : 1.0f;
                            return true;
                        }
                    }
                }
            }

            validClips = Array.Empty<AudioClip>();
            cueGain = 1.0f;
            return false;
        }

        private static AudioClip[] FilterNonNullClips(AudioClip[] source)
        {
            if (source == null || source.Length == 0)
            {
                return Array.Empty<AudioClip>();
            }

            int count = 0;
            for (int i = 0; i < source.Length; i++)
            {
                if (source[i] != null)
                {
                    count++;
                }
            }

            if (count == 0)
            {
                return Array.Empty<AudioClip>();
            }
            // With no nulls the override's own array is returned rather than a copy, so changing
            // its elements would change this asset's override data.
            if (count == source.Length)
            {
                return source;
            }

            // Otherwise the non-null clips are copied in order; for example [a, null, b] becomes
            // [a, b].
            var filtered = new System.Collections.Generic.List<AudioClip>(count);
            for (int i = 0; i < source.Length; i++)
            {
                if (source[i] != null)
                {
                    filtered.Add(source[i]);
                }
            }
            return filtered.ToArray();
        }
    }
}
