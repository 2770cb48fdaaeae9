/*
 * Declares the shared enums for graphics settings, enemy behavior, crowd control on the player,
 * weather, UI layout, voice events and wave phases. None of them sets explicit values, so each
 * member is numbered from zero in declaration order. The default of each type is therefore its
 * first member, such as Off, Low, None, Clear, Idle or Desktop.
 */
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>Preset target for Android tier defaults.</summary>
    public enum AndroidQualityTier
    {
        Low,
        Medium,
        High
    }

    public enum AntiAliasingOption
    {
        Off,
        Fxaa,
        Msaa2x,
        Msaa4x,
        SmaaHigh,
        Msaa4xSmaaHigh,
        Taa
    }

    public enum EnemyMacroMode
    {
        Hunt,
        Roam
    }

    public enum PlayerCcKind
    {
        None,
        Slow,
        Knockback,
        Fear,
        KnockUp
    }

    public enum RiftWeatherKind
    {
        Clear,
        RiverMist,
        LightRain,
        ArcaneStorm
    }

    public enum ShadowSoftnessTier
    {
        HardOnly,
        Low,
        Medium,
        High
    }

    public enum UiLayoutMode
    {
        Desktop,
        MobileTouch
    }

    /// <summary>
    /// Member order differs from SkinVoiceEventKey, which adds FirstMove, Move and Encounter, so
    /// members with the same name do not share numeric values between the two enums.
    /// </summary>
    public enum VexVoiceEvent
    {
        Select,
        RunStart,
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
        IdleTaunt,
        Death,
        Respawn,
        Recall,
        Interaction
    }

    public enum WavePhase
    {
        Idle,
        Fighting,
        Intermission,
        VictoryMilestone
    }
}
