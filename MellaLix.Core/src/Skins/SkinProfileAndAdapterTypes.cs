/*
 * Defines the skin unlock, access, audio coverage, release and voice types, plus two serializable
 * override structs that a skin asset fills in the inspector. RewardCodeEvaluator also reads
 * SkinReleaseAvailability, and it lets a redemption succeed only when the definition holds
 * AvailableInCurrentVersion. The override structs carry clip arrays and tuning values whose
 * tooltips describe falling back to Vanilla. The struct code itself applies no fallback or default
 * values.
 */
using System;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    public interface ISkinUnlockProvider
    {
        bool IsSkinUnlocked(CharacterSkinDefinitionSO skin);
    }

    public enum SkinAccessStatus
    {
        Equipped,
        Unlocked,
        LockedMilestone,
        LockedRedeemCode,
        UnavailableFutureMultiplayer,
        UnavailableHidden
    }

    public enum SkinAudioCoverageKind
    {
        VanillaReused,
        SfxOnly,
        PartialVoiceAndSfx,
        FullAlternativeVoiceAndSfx,
        MissingOrUnverified
    }

    /// <summary>
    /// AvailableInCurrentVersion is member zero, so it is the default value; it is also the
    /// optional-argument default in the RewardCodeDefinition constructor.
    /// </summary>
    public enum SkinReleaseAvailability
    {
        AvailableInCurrentVersion,
        FutureMultiplayerUpdate,
        Hidden,
        DeferredOptional
    }

    public enum SkinUnlockMode
    {
        DefaultUnlocked,
        GameplayMilestone,
        RedeemCode,
        SpecialEvent
    }

    /// <summary>
    /// As a struct, a newly added array entry starts with EventKey Select, PriorityOverride
    /// InheritDefault, a null clip array and both interrupt flags false.
    /// </summary>
    [Serializable]
    public struct SkinVoiceEventOverride
    {
        public SkinVoiceEventKey EventKey;

        [Tooltip("Optional legacy VexVoiceDirector category key (e.g. 'vo_attack', 'vo_spell_q') for seamless Step 5 wiring.")]
        public string LegacyCategoryKey;

        [Tooltip("Clips used for this voice event. Empty or null entries fall back safely to Vanilla.")]
        public AudioClip[] Clips;

        [Tooltip("Priority override for Step 5 Voice Director (InheritDefault preserves standard director priority).")]
        public SkinVoicePriority PriorityOverride;

        /// <summary>
        /// A new entry holds 0 here, which is not below zero, so only an explicitly negative value
        /// meets the inherit rule.
        /// </summary>
        [Tooltip("Optional post-speech cooldown override in seconds (< 0 inherits director default).")]
        public float CooldownOverrideSeconds;

        [Tooltip("When true, InterruptOverride dictates whether this event interrupts an active voice line.")]
        public bool UseInterruptOverride;
        public bool InterruptOverride;
    }

    public enum SkinVoiceEventKey
    {
        Select,
        RunStart,
        FirstMove,
        Move,
        BasicAttack,
        Dash,
        PerfectDash,
        SpellQ,
        SpellW,
        SpellE,
        SpellR1,
        SpellR2,
        DoomFear,
        MultiKill,
        WaveClear,
        LevelUp,
        BossEncounter,
        BossSlain,
        Overdrive,
        ShopBuy,
        Interaction,
        Encounter,
        Recall,
        IdleTaunt,
        Death,
        Respawn
    }

    public enum SkinVoicePriority
    {
        InheritDefault,
        Idle,
        Action,
        Milestone,
        Immediate
    }

    [Serializable]
    public struct SkinSfxOverride
    {
        [Tooltip("AudioManager SFX cue ID (e.g. 'sfx_basic_bolt', 'sfx_spell_q_cast', 'sfx_spell_w_blast', 'sfx_recall').")]
        public string SfxCueId;

        [Tooltip("Clips replacing the Vanilla cue. Empty or null entries fall back safely to Vanilla.")]
        public AudioClip[] Clips;

        [Tooltip("Relative loudness trim applied on top of AudioManager MixTable (default 1.0).")]
        public float GainMultiplier;
    }
}
