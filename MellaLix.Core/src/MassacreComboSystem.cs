/*
 * Runs a combo meter: kills, wall slams, perfect dashes and gloom detonations add points, and the
 * point total picks a tier at 10, 25 and 50. Each gain refills the decay timer. When Tick drains
 * it to zero, or heavy damage lands, the meter drops one tier and its points snap to that tier's
 * floor. The owner must call ApplyStatBuffs to push move and attack speed buffs into
 * ChampionStats; the buffs are only re-applied when the tier differs from the last one applied.
 * Entering tier 3 fires a shockwave event on a 10-second cooldown.
 */
using System;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// MASSACRE combo meter with four tiers.
    /// Tier 0 Normal – Tier 1 10 SHADOW (+7%) – Tier 2 25 GLOOM (+14%) – Tier 3 50 DOOM OVERDRIVE (+21%).
    /// </summary>
    public class MassacreComboSystem
    {
        public const float BaseDecayDuration = 3.8f;
        public const float GraceDecayDuration = 1.8f;
        public const float OverdriveShockwaveCooldown = 10f;
        /// <summary>
        /// All buff modifiers use this source so they can be removed as a group before the next
        /// tier's buffs are added.
        /// </summary>
        private const string StatBuffSource = "MassacreBuff";

        /// <summary>
        /// ComboCount is the shown count, while ComboPoints decides the tier; detonations add
        /// points only, and step-downs cap the count at the new tier's floor.
        /// </summary>
        public int ComboCount { get; private set; }
        public float ComboPoints { get; private set; }
        /// <summary>0 = normal, 1 = SHADOW, 2 = GLOOM, 3 = DOOM OVERDRIVE.</summary>
        public int CurrentTier { get; private set; }
        public float DecayTimer { get; private set; }
        public float DecayMaxDuration { get; private set; } = BaseDecayDuration;
        /// <summary>
        /// The fraction of the decay window left, from 0 to 1; the guard avoids dividing by a zero
        /// duration.
        /// </summary>
        public float DecayNormalized => DecayMaxDuration > 0.001f ? Mathf.Clamp01(DecayTimer / DecayMaxDuration) : 0f;
        public float OverdriveShockwaveCdRemaining { get; private set; }

        public string TierName
        {
            get
            {
                switch (CurrentTier)
                {
                    case 1: return "SHADOW";
                    case 2: return "GLOOM";
                    case 3: return "DOOM OVERDRIVE";
                    default: return "";
                }
            }
        }

        public float MoveSpeedPercent
        {
            get
            {
                switch (CurrentTier)
                {
                    case 1: return 0.07f;
                    case 2: return 0.14f;
                    case 3: return 0.21f;
                    default: return 0f;
                }
            }
        }

        public float AttackSpeedPercent
        {
            get
            {
                switch (CurrentTier)
                {
                    case 1: return 0.07f;
                    case 2: return 0.13f;
                    case 3: return 0.20f;
                    default: return 0f;
                }
            }
        }

        public float AreaMultiplier
        {
            get
            {
                switch (CurrentTier)
                {
                    // Tier 1 falls to the default, so only tiers 2 and 3 enlarge area.
                    case 2: return 1.08f;
                    case 3: return 1.14f;
                    default: return 1f;
                }
            }
        }

        /// <summary>Squash / glow pops tuned so each tier feels readable.</summary>
        public float VfxScaleMultiplier
        {
            get
            {
                switch (CurrentTier)
                {
                    case 1: return 1.1f;
                    case 2: return 1.18f;
                    case 3: return 1.28f;
                    default: return 1f;
                }
            }
        }

        public event Action<int> OnTierChanged;
        public event Action OnOverdriveShockwaveTriggered;

        /// <summary>
        /// -1 matches no tier, so the first ApplyStatBuffs after construction or Reset always runs,
        /// even at tier 0, and clears any leftover buff.
        /// </summary>
        private int _appliedBuffTier = -1;

        public void Reset(ChampionStats stats = null)
        {
            ComboCount = 0;
            ComboPoints = 0f;
            CurrentTier = 0;
            DecayTimer = 0f;
            DecayMaxDuration = BaseDecayDuration;
            OverdriveShockwaveCdRemaining = 0f;
            _appliedBuffTier = -1;
            // Without stats only the counters reset; the old buff modifiers stay until the next
            // ApplyStatBuffs, which the -1 sentinel makes sure will run.
            stats?.RemoveSource(StatBuffSource);
        }

        public void RegisterKill(bool isElite, bool isBoss)
        {
            // A boss is worth 10, an elite 3, anything else 1, and boss wins if both flags are
            // set; one boss kill from zero reaches tier 1.
            int pts = isBoss ? 10 : (isElite ? 3 : 1);
            ComboCount += pts;
            AddPoints(pts);
        }

        /// <summary>Chained detonation hops can grant small meter credit only (no inflated X count).</summary>
        public void RegisterGloomDetonation(int hopIndex = 0)
        {
            // The first hop gives 0.5 points and later hops 0.25; ComboCount is left unchanged.
            AddPoints(hopIndex <= 0 ? 0.5f : 0.25f);
        }

        public void RegisterWallSlam()
        {
            ComboCount += 2;
            AddPoints(2f);
        }

        public void RegisterPerfectDash()
        {
            ComboCount += 3;
            AddPoints(3f);
        }

        public void Tick(float dt, bool decayPaused)
        {
            // The shockwave cooldown keeps counting down even while decay is paused.
            if (OverdriveShockwaveCdRemaining > 0f)
                OverdriveShockwaveCdRemaining = Mathf.Max(0f, OverdriveShockwaveCdRemaining - dt);

            // With no points there is nothing to drain; points below 10 still decay and drop to
            // zero when the timer expires.
            if (decayPaused || ComboPoints <= 0f)
                return;

            DecayTimer -= dt;
            if (DecayTimer <= 0f)
                StepDownOneTier(withGraceTimer: true);
        }

        public void OnHeavyDamageTaken()
        {
            if (ComboPoints <= 0f) return;
            // A heavy hit drops one tier at once, and the remaining tier gets the full 3.8-second
            // timer rather than the grace window.
            StepDownOneTier(withGraceTimer: false);
        }

        public void ApplyStatBuffs(ChampionStats stats)
        {
            // Returns early when the tier is unchanged, so calling this every frame only touches
            // stats on a tier change.
            if (stats == null || _appliedBuffTier == CurrentTier) return;
            _appliedBuffTier = CurrentTier;
            stats.RemoveSource(StatBuffSource);
            if (CurrentTier > 0)
            {
                stats.AddModifier(new StatModifier(StatBuffSource, StatType.MoveSpeed, MoveSpeedPercent, isPercent: true));
                stats.AddModifier(new StatModifier(StatBuffSource, StatType.AttackSpeed, AttackSpeedPercent, isPercent: true));
            }
        }

        private void AddPoints(float pts)
        {
            if (pts <= 0f) return;
            ComboPoints += pts;
            // Any gain, however small, refills the timer to the full 3.8 seconds, which also ends
            // a grace window.
            DecayMaxDuration = BaseDecayDuration;
            DecayTimer = BaseDecayDuration;
            int oldTier = CurrentTier;
            int newTier = ComputeTier(ComboPoints);
            // A single gain can skip tiers, e.g. 48 + 3 = 51 goes straight from tier 2 to 3;
            // OnTierChanged fires once, with the final tier.
            if (newTier != oldTier)
            {
                CurrentTier = newTier;
                OnTierChanged?.Invoke(CurrentTier);
                // The shockwave fires only when crossing into tier 3 with the cooldown at zero; if
                // the cooldown is still running, that entry gets no shockwave and staying in tier
                // 3 does not try again.
                if (CurrentTier == 3 && oldTier < 3 && OverdriveShockwaveCdRemaining <= 0f)
                {
                    OverdriveShockwaveCdRemaining = OverdriveShockwaveCooldown;
                    OnOverdriveShockwaveTriggered?.Invoke();
                }
            }
        }

        private void StepDownOneTier(bool withGraceTimer)
        {
            int old = CurrentTier;
            // Points are set to the new tier's floor, so later gains count from there: after
            // dropping from tier 3, reaching 50 again needs 25 more points.
            if (CurrentTier >= 3)
            {
                ComboPoints = 25f;
                ComboCount = Mathf.Min(ComboCount, 25);
                CurrentTier = 2;
            }
            else if (CurrentTier == 2)
            {
                // OverdriveShockwaveCooldown is 10, the same value ComputeTier uses as the tier-1
                // threshold, so the points land exactly on tier 1's floor.
                ComboPoints = OverdriveShockwaveCooldown;
                ComboCount = Mathf.Min(ComboCount, 10);
                CurrentTier = 1;
            }
            else
            {
                ComboPoints = 0f;
                ComboCount = 0;
                CurrentTier = 0;
            }

            if (CurrentTier > 0)
            {
                // A decay expiry leaves only 1.8 seconds to score again before the next drop; a
                // heavy hit leaves the full 3.8.
                DecayMaxDuration = withGraceTimer ? GraceDecayDuration : BaseDecayDuration;
                DecayTimer = DecayMaxDuration;
            }
            else
            {
                DecayTimer = 0f;
                DecayMaxDuration = BaseDecayDuration;
            }

            if (CurrentTier != old)
                OnTierChanged?.Invoke(CurrentTier);
        }

        private static int ComputeTier(float points)
        {
            // Thresholds are inclusive: exactly 10, 25 or 50 points reach tiers 1, 2 and 3.
            if (points >= 50f) return 3;
            if (points >= 25f) return 2;
            if (points >= OverdriveShockwaveCooldown) return 1;
            return 0;
        }
    }
}
