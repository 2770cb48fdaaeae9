/*
 * Holds the serializable per-skin settings for rendering, ability VFX colors and recall
 * presentation. Each struct has a factory for the Vanilla baseline. The palette and recall structs
 * also have a WithResolvedDefaults merge that takes any instance as its fallback and fills in the
 * values left unset. A color counts as unset when its alpha is near zero, a test made by
 * SkinVfxPalette.ResolveColor and reused by the recall config. SkinVoiceEventMapper handles voice
 * lines in two separate steps: it maps a VexVoiceEvent to a SkinVoiceEventKey, then maps that key
 * to a legacy category string.
 */
using System;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// Plain value struct with no merge step, so each field is used exactly as set, and a
    /// default-constructed instance has zero scale, false flags and fully transparent black colors.
    /// </summary>
    [Serializable]
    public struct SkinRenderingConfig
    {
        public float VisualScale;
        public float VisualYOffset;
        public bool EligibleForToonInking;
        public bool EnableOccludedSilhouette;
        public bool EnableShadowPresenceRig;
        public bool EnableContactShadow;
        public int StencilRef;

        [Header("Body State Colors (Resting / Brush Stealth)")]
        public Color BodyRestingBaseColor;
        public Color BodyRestingRimColor;
        public float BodyRestingRimStrength;
        public Color BodyStealthBaseColor;
        public Color BodyStealthRimColor;
        public float BodyStealthRimStrength;

        [Header("Shadow Companion & Ult Form State Colors")]
        public Color ShadowRestingRimColor;
        public Color ShadowDoomRimColor;
        public Color EyeRestingColor;
        public Color EyeDoomColor;
        public Color UltActiveTintColor;
        public Color MoveWakeInkColor;
        public Color MoveWakeGlowColor;

        /// <summary>
        /// Builds the baseline rendering values. Unity's Color does not clamp, so components above
        /// 1, such as the eye colors (1.38, 1.68, 2.40), are stored exactly as written.
        /// </summary>
        public static SkinRenderingConfig CreateVanillaVexDefault()
        {
            return new SkinRenderingConfig
            {
                VisualScale = 1.10f,
                VisualYOffset = 0.09900001f,
                EligibleForToonInking = true,
                EnableOccludedSilhouette = true,
                EnableShadowPresenceRig = true,
                EnableContactShadow = true,
                StencilRef = 4,
                BodyRestingBaseColor = new Color(1.05f, 1.05f, 1.06f, 1f),
                BodyRestingRimColor = new Color(0.62f, 0.64f, 0.78f, 1f),
                BodyRestingRimStrength = 0.08f,
                BodyStealthBaseColor = new Color(0.62f, 0.72f, 0.88f, 1f),
                BodyStealthRimColor = new Color(0.28f, 0.86f, 0.72f, 1f),
                BodyStealthRimStrength = 0.42f,
                ShadowRestingRimColor = new Color(0.42f, 0.24f, 0.82f, 1f),
                ShadowDoomRimColor = new Color(0.22f, 0.91f, 1f, 1f),
                EyeRestingColor = new Color(1.38f, 1.68f, 2.40f, 1f),
                EyeDoomColor = new Color(0.65f, 2.25f, 2.55f, 1f),
                UltActiveTintColor = new Color(0.68f, 0.34f, 1f, 0.85f),
                MoveWakeInkColor = new Color(0.03f, 0.015f, 0.07f, 0.85f),
                MoveWakeGlowColor = ArtBible.ShadowPurple
            };
        }
    }

    /// <summary>
    /// HasCustomPalette gates the merge. When it is false, WithResolvedDefaults returns the
    /// fallback whole and ignores every other field of this instance.
    /// </summary>
    [Serializable]
    public struct SkinVfxPalette
    {
        [Tooltip("When false, consumers fall back to the Vanilla baseline palette.")]
        public bool HasCustomPalette;

        [Header("Core Shadow & Ability Palette")]
        public Color PrimaryMagic;
        public Color DeepShadow;
        public Color DoomHighlight;
        public Color GloomAccent;
        public Color InkDark;
        public Color InkCore;
        public Color GroundRingBase;
        public Color GroundRingDoom;
        public Color GroundRingStealth;

        /// <summary>
        /// ResolveColor counts any alpha at or below 0.001 as unset, not only an alpha of exactly
        /// 0.
        /// </summary>
        [Header("Per-Ability & Effect Overrides (alpha == 0 falls back to core/Vanilla)")]
        public Color BasicBoltColor;
        public Color EmpoweredColor;
        public Color SpellQPrimary;
        public Color SpellQIgnite;
        public Color SpellWShieldRim;
        public Color SpellWShieldSecondary;
        public Color SpellWBlastColor;
        public Color SpellEZoneColor;
        public Color SpellEEruptColor;
        public Color SpellRCometColor;
        public Color SpellRImpactColor;
        public Color FearColor;
        public Color GloomSigilColor;
        public Color ShadowWispEdge;
        public Color ShadowWispDoom;
        public Color OverdrivePrimary;
        public Color OverdriveSecondary;

        [Header("Optional Data-Driven Multi-Hue Confetti Accents (e.g. Surprise Party)")]
        public bool EnableConfettiAccents;
        public Color ConfettiColorA;
        public Color ConfettiColorB;
        public Color ConfettiColorC;
        public Color ConfettiColorD;

        /// <summary>
        /// Only alpha decides here: RGB plays no part. For example, (1, 0, 0, 0.0005) yields the
        /// fallback while (1, 0, 0, 0.01) is kept. Color.clear and default(Color) both count as
        /// unset.
        /// </summary>
        public static Color ResolveColor(Color candidate, Color fallback)
        {
            return candidate.a > 0.001f ? candidate : fallback;
        }

        /// <summary>
        /// Cycles through the four confetti slots by index and returns the caller's fallback
        /// untouched when confetti is disabled. Slots A to C fall back to this instance's
        /// PrimaryMagic, DoomHighlight and GloomAccent as they currently stand, while slot D falls
        /// back to the caller's fallback.
        /// </summary>
        public Color PickConfettiColor(int index, Color fallback)
        {
            if (!EnableConfettiAccents) return fallback;
            // Also wraps negative indexes, because C# % keeps the sign of the dividend. Index -1
            // gives -1 % 4 = -1, then +4 = 3, then % 4 = 3, which is slot D. Index 9 gives 1,
            // which is slot B.
            int safeIndex = ((index % 4) + 4) % 4;
            switch (safeIndex)
            {
                case 0: return ResolveColor(ConfettiColorA, PrimaryMagic);
                case 1: return ResolveColor(ConfettiColorB, DoomHighlight);
                case 2: return ResolveColor(ConfettiColorC, GloomAccent);
                case 3: return ResolveColor(ConfettiColorD, fallback);
                default: return fallback;
            }
        }

        /// <summary>
        /// Returns a resolved copy. Because this is a struct, the assignment below copies it, so
        /// the instance the method is called on is left unchanged.
        /// </summary>
        public SkinVfxPalette WithResolvedDefaults(SkinVfxPalette fallback)
        {
            if (!HasCustomPalette) return fallback;
            SkinVfxPalette resolved = this;

            // The core colors resolve against the fallback first. Most of the later lines fall
            // back to these resolved values, so moving them below would let derived colors inherit
            // colors that are still unset.
            resolved.PrimaryMagic = ResolveColor(resolved.PrimaryMagic, fallback.PrimaryMagic);
            resolved.DeepShadow = ResolveColor(resolved.DeepShadow, fallback.DeepShadow);
            resolved.DoomHighlight = ResolveColor(resolved.DoomHighlight, fallback.DoomHighlight);
            resolved.GloomAccent = ResolveColor(resolved.GloomAccent, fallback.GloomAccent);
            resolved.InkDark = ResolveColor(resolved.InkDark, fallback.InkDark);
            resolved.InkCore = ResolveColor(resolved.InkCore, fallback.InkCore);
            // The ring base and doom colors fall back to this palette's resolved core colors, not
            // to the fallback's ring colors. GroundRingStealth takes the fallback's value
            // directly. So a skin that sets only PrimaryMagic gets a ring base in that same hue.
            resolved.GroundRingBase = ResolveColor(resolved.GroundRingBase, resolved.PrimaryMagic);
            resolved.GroundRingDoom = ResolveColor(resolved.GroundRingDoom, resolved.DoomHighlight);
            resolved.GroundRingStealth = ResolveColor(resolved.GroundRingStealth, fallback.GroundRingStealth);

            // Each per-ability color draws only on the resolved PrimaryMagic, DoomHighlight or
            // GloomAccent, never on the fallback's own per-ability value. For example, a custom
            // PrimaryMagic with SpellQPrimary alpha 0 resolves SpellQPrimary to that custom
            // PrimaryMagic. The only colors taken straight from the fallback are the four core
            // colors, the two ink colors and GroundRingStealth.
            resolved.BasicBoltColor = ResolveColor(resolved.BasicBoltColor, resolved.PrimaryMagic);
            resolved.EmpoweredColor = ResolveColor(resolved.EmpoweredColor, resolved.DoomHighlight);
            resolved.SpellQPrimary = ResolveColor(resolved.SpellQPrimary, resolved.PrimaryMagic);
            resolved.SpellQIgnite = ResolveColor(resolved.SpellQIgnite, resolved.DoomHighlight);
            resolved.SpellWShieldRim = ResolveColor(resolved.SpellWShieldRim, resolved.PrimaryMagic);
            resolved.SpellWShieldSecondary = ResolveColor(resolved.SpellWShieldSecondary, resolved.DoomHighlight);
            resolved.SpellWBlastColor = ResolveColor(resolved.SpellWBlastColor, resolved.DoomHighlight);
            resolved.SpellEZoneColor = ResolveColor(resolved.SpellEZoneColor, resolved.PrimaryMagic);
            resolved.SpellEEruptColor = ResolveColor(resolved.SpellEEruptColor, resolved.GloomAccent);
            resolved.SpellRCometColor = ResolveColor(resolved.SpellRCometColor, resolved.GloomAccent);
            resolved.SpellRImpactColor = ResolveColor(resolved.SpellRImpactColor, resolved.GloomAccent);
            resolved.FearColor = ResolveColor(resolved.FearColor, resolved.DoomHighlight);
            resolved.GloomSigilColor = ResolveColor(resolved.GloomSigilColor, resolved.GloomAccent);
            resolved.ShadowWispEdge = ResolveColor(resolved.ShadowWispEdge, resolved.PrimaryMagic);
            resolved.ShadowWispDoom = ResolveColor(resolved.ShadowWispDoom, resolved.DoomHighlight);
            resolved.OverdrivePrimary = ResolveColor(resolved.OverdrivePrimary, resolved.GloomAccent);
            resolved.OverdriveSecondary = ResolveColor(resolved.OverdriveSecondary, resolved.DoomHighlight);

            // Confetti slots are filled only when confetti is enabled; otherwise they keep their
            // authored values, which PickConfettiColor never reads in that case. Slot D is
            // resolved after SpellWShieldSecondary, so it gets that color's resolved value.
            if (resolved.EnableConfettiAccents)
            {
                resolved.ConfettiColorA = ResolveColor(resolved.ConfettiColorA, resolved.PrimaryMagic);
                resolved.ConfettiColorB = ResolveColor(resolved.ConfettiColorB, resolved.DoomHighlight);
                resolved.ConfettiColorC = ResolveColor(resolved.ConfettiColorC, resolved.GloomAccent);
                resolved.ConfettiColorD = ResolveColor(resolved.ConfettiColorD, resolved.SpellWShieldSecondary);
            }

            return resolved;
        }

        /// <summary>
        /// The baseline sets HasCustomPalette to true, so passing it through WithResolvedDefaults
        /// resolves its colors instead of returning the fallback. Confetti is off, with all four
        /// slots clear and therefore unset.
        /// </summary>
        public static SkinVfxPalette CreateVanillaVexDefault()
        {
            return new SkinVfxPalette
            {
                HasCustomPalette = true,
                PrimaryMagic = ArtBible.ShadowPurple,
                DeepShadow = ArtBible.ShadowDeep,
                DoomHighlight = ArtBible.DoomCyan,
                GloomAccent = ArtBible.GloomMagenta,
                InkDark = new Color(0.035f, 0.016f, 0.078f, 1f),
                InkCore = new Color(0.035f, 0.016f, 0.078f, 0.95f),
                GroundRingBase = new Color(0.50f, 0.28f, 0.94f, 0.80f),
                GroundRingDoom = new Color(0.14f, 0.88f, 1.00f, 1.00f),
                GroundRingStealth = new Color(0.24f, 0.72f, 0.68f, 0.62f),
                BasicBoltColor = ArtBible.ShadowPurple,
                EmpoweredColor = ArtBible.DoomCyan,
                SpellQPrimary = ArtBible.ShadowPurple,
                SpellQIgnite = ArtBible.DoomCyan,
                SpellWShieldRim = ArtBible.ShadowPurple,
                SpellWShieldSecondary = ArtBible.DoomCyan,
                SpellWBlastColor = ArtBible.DoomCyan,
                SpellEZoneColor = ArtBible.ShadowPurple,
                SpellEEruptColor = ArtBible.GloomMagenta,
                SpellRCometColor = ArtBible.GloomMagenta,
                SpellRImpactColor = ArtBible.GloomMagenta,
                FearColor = ArtBible.DoomCyan,
                GloomSigilColor = ArtBible.GloomMagenta,
                ShadowWispEdge = new Color(0.38f, 0.16f, 0.78f, 1f),
                ShadowWispDoom = new Color(0.18f, 0.88f, 1.00f, 1f),
                OverdrivePrimary = ArtBible.GloomMagenta,
                OverdriveSecondary = ArtBible.DoomCyan,
                EnableConfettiAccents = false,
                ConfettiColorA = Color.clear,
                ConfettiColorB = Color.clear,
                ConfettiColorC = Color.clear,
                ConfettiColorD = Color.clear
            };
        }
    }

    /// <summary>
    /// Recall presentation for one skin: prefab, decal, audio key, clip names, durations and
    /// colors. WithResolvedDefaults fills gaps from a fallback instance.
    /// </summary>
    [Serializable]
    public struct SkinRecallVfxConfig
    {
        public bool HasCustomRecallConfig;
        public GameObject RecallVfxPrefab;
        public Material RecallGroundDecalMaterial;
        public string RecallAudioSfxKey;
        public float RecallDurationSeconds;
        public float WinddownDurationSeconds;
        public string RecallClipName;
        public string RecallWinddownClipName;

        [Header("Data-Driven Recall Presentation Colors")]
        public Color RingPrimaryColor;
        public Color RingSecondaryColor;
        public Color BeamColor;
        public Color SparkColor;
        public bool UseConfettiSparks;

        [Header("Authentic GLB Recall Prop Activation (e.g. Surprise Party Recall_Needle)")]
        public bool UsesRecallProp;
        public Material RecallPropMaterial;

        /// <summary>
        /// Returns the fallback whole only when the skin has no custom flag, no prefab, no decal
        /// material, no audio key and no prop. Any one of these keeps the skin's own values and
        /// fills only the gaps handled below. RecallPropMaterial, clip names and colors do not
        /// count toward that test.
        /// </summary>
        public SkinRecallVfxConfig WithResolvedDefaults(SkinRecallVfxConfig fallback)
        {
            SkinRecallVfxConfig resolved = this;
            // These == null checks use Unity's object equality, so a destroyed prefab or material
            // also counts as absent.
            if (!resolved.HasCustomRecallConfig && resolved.RecallVfxPrefab == null && resolved.RecallGroundDecalMaterial == null && string.IsNullOrEmpty(resolved.RecallAudioSfxKey) && !resolved.UsesRecallProp)
            {
                 return fallback;
            }

            // A recall duration at or under 0.05 s counts as unset. It takes the fallback's value
            // if that passes the same bar, else 4.0 s. For example, a skin value of 0 with a
            // fallback of 0.03 gives 4.0.
            if (resolved.RecallDurationSeconds <= 0.05f)
            {
                resolved.RecallDurationSeconds = fallback.RecallDurationSeconds > 0.05f ? fallback.RecallDurationSeconds : 4.0f;
            }
            // The same rule applies with a 0.01 s bar and 0.45 s as the last resort.
            if (resolved.WinddownDurationSeconds <= 0.01f)
            {
                resolved.WinddownDurationSeconds = fallback.WinddownDurationSeconds > 0.01f ? fallback.WinddownDurationSeconds : 0.45f;
            }
            // Whitespace-only names count as empty. The fallback's name is used if it is usable,
            // otherwise the literal clip name.
            if (string.IsNullOrWhiteSpace(resolved.RecallClipName))
            {
                resolved.RecallClipName = string.IsNullOrWhiteSpace(fallback.RecallClipName) ? "Recall" : fallback.RecallClipName;
            }
            if (string.IsNullOrWhiteSpace(resolved.RecallWinddownClipName))
            {
                resolved.RecallWinddownClipName = string.IsNullOrWhiteSpace(fallback.RecallWinddownClipName) ? "Recall_Winddown" : fallback.RecallWinddownClipName;
            }
            // The audio key is copied from the fallback with no built-in default, so the result
            // can still be empty or null.
            if (string.IsNullOrWhiteSpace(resolved.RecallAudioSfxKey))
            {
                resolved.RecallAudioSfxKey = fallback.RecallAudioSfxKey;
            }

            // Colors resolve against the fallback's colors directly, so if the fallback's color is
            // also unset the result stays unset. Prefab, decal, prop material and the two bool
            // flags are never filled from the fallback.
            resolved.RingPrimaryColor = SkinVfxPalette.ResolveColor(resolved.RingPrimaryColor, fallback.RingPrimaryColor);
            resolved.RingSecondaryColor = SkinVfxPalette.ResolveColor(resolved.RingSecondaryColor, fallback.RingSecondaryColor);
            resolved.BeamColor = SkinVfxPalette.ResolveColor(resolved.BeamColor, fallback.BeamColor);
            resolved.SparkColor = SkinVfxPalette.ResolveColor(resolved.SparkColor, fallback.SparkColor);

            return resolved;
        }

        /// <summary>
        /// The baseline sets HasCustomRecallConfig to true, so merging it never returns its
        /// fallback. It has no prefab, decal or prop and an empty audio key.
        /// </summary>
        public static SkinRecallVfxConfig CreateVanillaVexDefault()
        {
            return new SkinRecallVfxConfig
            {
                HasCustomRecallConfig = true,
                RecallVfxPrefab = null,
                RecallGroundDecalMaterial = null,
                RecallAudioSfxKey = string.Empty,
                RecallDurationSeconds = 4.0f,
                WinddownDurationSeconds = 0.45f,
                RecallClipName = "Recall",
                RecallWinddownClipName = "Recall_Winddown",
                RingPrimaryColor = ArtBible.ShadowPurple,
                RingSecondaryColor = ArtBible.DoomCyan,
                BeamColor = ArtBible.DoomCyan,
                SparkColor = ArtBible.GloomMagenta,
                UseConfettiSparks = false,
                UsesRecallProp = false,
                RecallPropMaterial = null
            };
        }
    }

    /// <summary>
    /// Two-step voice routing: from the gameplay event enum to the skin key, then from the skin key
    /// to a legacy category string.
    /// </summary>
    public static class SkinVoiceEventMapper
    {
        /// <summary>
        /// Maps each listed event to the key of the same name. Any other value maps to IdleTaunt.
        /// </summary>
        public static SkinVoiceEventKey FromVexVoiceEvent(VexVoiceEvent evt)
        {
            switch (evt)
            {
                case VexVoiceEvent.Select:
                    return SkinVoiceEventKey.Select;
                case VexVoiceEvent.RunStart:
                    return SkinVoiceEventKey.RunStart;
                case VexVoiceEvent.BasicAttack:
                    return SkinVoiceEventKey.BasicAttack;
                case VexVoiceEvent.Dash:
                    return SkinVoiceEventKey.Dash;
                case VexVoiceEvent.PerfectDash:
                    return SkinVoiceEventKey.PerfectDash;
                case VexVoiceEvent.SpellQ:
                    return SkinVoiceEventKey.SpellQ;
                case VexVoiceEvent.SpellW:
                    return SkinVoiceEventKey.SpellW;
                case VexVoiceEvent.SpellE:
                    return SkinVoiceEventKey.SpellE;
                case VexVoiceEvent.SpellR1:
                    return SkinVoiceEventKey.SpellR1;
                case VexVoiceEvent.SpellR2:
                    return SkinVoiceEventKey.SpellR2;
                case VexVoiceEvent.DoomFear:
                    return SkinVoiceEventKey.DoomFear;
                case VexVoiceEvent.MultiKill:
                    return SkinVoiceEventKey.MultiKill;
                case VexVoiceEvent.WaveClear:
                    return SkinVoiceEventKey.WaveClear;
                case VexVoiceEvent.LevelUp:
                    return SkinVoiceEventKey.LevelUp;
                case VexVoiceEvent.BossEncounter:
                    return SkinVoiceEventKey.BossEncounter;
                case VexVoiceEvent.BossSlain:
                    return SkinVoiceEventKey.BossSlain;
                case VexVoiceEvent.Overdrive:
                    return SkinVoiceEventKey.Overdrive;
                case VexVoiceEvent.ShopBuy:
                    return SkinVoiceEventKey.ShopBuy;
                case VexVoiceEvent.IdleTaunt:
                    return SkinVoiceEventKey.IdleTaunt;
                case VexVoiceEvent.Death:
                    return SkinVoiceEventKey.Death;
                case VexVoiceEvent.Respawn:
                    return SkinVoiceEventKey.Respawn;
                case VexVoiceEvent.Recall:
                    return SkinVoiceEventKey.Recall;
                case VexVoiceEvent.Interaction:
                    return SkinVoiceEventKey.Interaction;
                default:
                    return SkinVoiceEventKey.IdleTaunt;
            }
        }

        /// <summary>
        /// Several keys share a category. RunStart and FirstMove give vo_start; Dash and
        /// PerfectDash give vo_dash; LevelUp, BossEncounter and Encounter give vo_levelup;
        /// BossSlain and Overdrive give vo_penta; WaveClear and ShopBuy give vo_waveclear; Move,
        /// IdleTaunt and any unlisted key give vo_idle. FromVexVoiceEvent never returns FirstMove,
        /// Move or Encounter, so those cases are reached only with keys from other sources.
        /// </summary>
        public static string GetLegacyCategoryKey(SkinVoiceEventKey key)
        {
            switch (key)
            {
                case SkinVoiceEventKey.Select: return "vo_select";
                case SkinVoiceEventKey.RunStart: return "vo_start";
                case SkinVoiceEventKey.FirstMove: return "vo_start";
                case SkinVoiceEventKey.Move: return "vo_idle";
                case SkinVoiceEventKey.BasicAttack: return "vo_attack";
                case SkinVoiceEventKey.Dash: return "vo_dash";
                case SkinVoiceEventKey.PerfectDash: return "vo_dash";
                case SkinVoiceEventKey.SpellQ: return "vo_spell_q";
                case SkinVoiceEventKey.SpellW: return "vo_spell_w";
                case SkinVoiceEventKey.SpellE: return "vo_spell_e";
                case SkinVoiceEventKey.SpellR1: return "vo_spell_r";
                case SkinVoiceEventKey.SpellR2: return "vo_spell_r2";
                case SkinVoiceEventKey.DoomFear: return "vo_doom";
                case SkinVoiceEventKey.MultiKill: return "vo_kill";
                case SkinVoiceEventKey.WaveClear: return "vo_waveclear";
                case SkinVoiceEventKey.LevelUp: return "vo_levelup";
                case SkinVoiceEventKey.BossEncounter: return "vo_levelup";
                case SkinVoiceEventKey.BossSlain: return "vo_penta";
                case SkinVoiceEventKey.Overdrive: return "vo_penta";
                case SkinVoiceEventKey.ShopBuy: return "vo_waveclear";
                case SkinVoiceEventKey.Interaction: return "vo_interaction";
                case SkinVoiceEventKey.Encounter: return "vo_levelup";
                case SkinVoiceEventKey.Recall: return "vo_recall";
                case SkinVoiceEventKey.IdleTaunt: return "vo_idle";
                case SkinVoiceEventKey.Death: return "vo_death";
                case SkinVoiceEventKey.Respawn: return "vo_respawn";
                default: return "vo_idle";
            }
        }
    }
}
