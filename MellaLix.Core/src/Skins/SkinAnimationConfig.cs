/*
 * Serializable per-skin animation settings: whether clip names have a trailing suffix stripped,
 * optional pairs mapping a canonical clip key to this skin's clip name, and which clip plays for
 * Recall. CreateVanillaDefault gives the baseline with every option off.
 */
using System;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// Parsed from GLB animation naming contract and optional skin-specific aliases.
    /// Holds playback behaviors and clip resolution shifts for specific skins.
    /// </summary>
    [Serializable]
    public struct SkinAnimationConfig
    {
        [UnityEngine.Tooltip("Contract flag for Step 2: strip trailing '.anm' suffixes found in several Riot skin GLBs.")]
        public bool NormalizeAnmSuffix;

        [UnityEngine.Tooltip("Optional per-skin clip name overrides (canonical key -> skin clip name).")]
        public SkinClipAlias[] ClipAliases;

        [UnityEngine.Tooltip("Whether this skin provides a themed Recall animation clip.")]
        public bool HasCustomRecallClip;

        [UnityEngine.Tooltip("Clip name played for Recall (defaults to 'Recall').")]
        public string RecallClipName;

        public static SkinAnimationConfig CreateVanillaDefault()
        {
            // Aliases get an empty array rather than null, so code looping over ClipAliases on the
            // default needs no null check. RecallClipName is set here because a default struct
            // would leave it null.
            return new SkinAnimationConfig
            {
                NormalizeAnmSuffix = false,
                ClipAliases = Array.Empty<SkinClipAlias>(),
                HasCustomRecallClip = false,
                RecallClipName = "Recall"
            };
        }
    }
}
