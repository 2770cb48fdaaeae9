using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Per-run modifier flags applied to Vex by augments. Stateless container — augments set flags;
    /// <see cref="VexController"/> reads them when computing damage, cooldown, mana cost, etc.
    /// </summary>
    public class VexAugmentFlags
    {
        // ── Spell ranks (1 = base, 2 = level-2 upgrade, 3 = level-3 upgrade) ────
        // Indexed by spell slot (0=RMB, 1=Q, 2=E, 3=R). Augments bump entries.
        public int[] SpellRanks = new int[] { 1, 1, 1, 1 };

        // Dash rank: 1 = base Blink, 2 = upgraded (replaces baseline #1 "Aetherial Step")
        public int DashRank = 1;

        // RMB — Triple Mistral: adds 2 more shards, narrower spread
        public bool TripleMistral;

        // Q — Phantom Wake: stacking stars (max 3). Each kill grants one free Q cast until expiry.
        public int PhantomWakeStacks;
        /// <summary>
        /// Setting true keeps any existing stack count and only raises 0 to 1, so 2 stacks stay 2.
        /// Setting false clears all stacks. Reading it is true whenever stacks are above zero.
        /// </summary>
        public bool PhantomWake { get => PhantomWakeStacks > 0; set => PhantomWakeStacks = value ? Mathf.Max(1, PhantomWakeStacks) : 0; }

        // Q — Chain Dread: 20% chance on slow to root all slowed enemies for 0.5s
        public bool ChainDread;

        // E — Gravity Well: 1s suction phase then full damage at center
        public bool GravityWell;

        // R — Relentless Surge: charge resets on kill (soft-capped at +50% duration)
        public bool RelentlessSurge;

        // R — Overcharged Cleave: adds trailing waves after main path
        public bool OverchargedCleave;

        // #12 — Phantom Slash Damage ×(1 + 0.15*n).
        public int SoulSiphonStacks;
        /// <summary>
        /// Same rule as PhantomWake. Setting true never lowers the stack count, and setting false
        /// drops it to 0.
        /// </summary>
        public bool SoulSiphon { get => SoulSiphonStacks > 0; set => SoulSiphonStacks = value ? Mathf.Max(1, SoulSiphonStacks) : 0; }

        // #14 — Doom: below 15% HP, R range ×1.25, cast time halved.
        public bool DoomEngine;

        // Multi-spell augments — damage & area modifiers added at run start (stacking multiplicatively)
        public float BonusDamageMult = 1f;
        /// <summary>
        /// Both multipliers start at 1 because they scale other values. 0 would wipe out all damage
        /// or area.
        /// </summary>
        public float BonusAreaMult = 1f;

        // #15 — Echoing Hex: each RMB applies a debuff; fourth marks the target for 4s (+15% Vex damage). Stacks.
        public int EchoingHexStacks;

        // #16 — Abyssal Execution: +14% at 1 stack, +24% at 2+ stacks. Stacks.
        public int AbyssalExecutionStacks;
        /// <summary>
        /// Stacks beyond 2 add nothing: 5 stacks give the same 0.24 as 2. Zero or negative stacks
        /// give 0.
        /// </summary>
        public float AbyssalExecutionBonus =>
            AbyssalExecutionStacks <= 0 ? 0f :
            AbyssalExecutionStacks == 1 ? 0.14f : 0.24f;

        // #17 — First cast after full charge +20%. Stacks.
        public int TempoCadenceStacks;

        // #18 — +8 HP on RMB target present. Stacks.
        public int GloomHarvesterStacks;

        // #19 — Shadow Volley: 10% chance for a ×0.5 copy of RMB. Unique.
        public bool ShadowVolley;

        // #20 — Creeping Dread: +20% source duration to slows. Stacks.
        public int CreepingDreadStacks;

        // #21 — On-slow fear from Mistral: 1.5–2.2s accent + slow tail after fear. Stacks.
        //       New mechanic: applies fear *in addition* to whatever fear the shard already has.
        public int TerrorResonanceStacks;
        public float TerrorResonanceBonus =>
            TerrorResonanceStacks <= 0 ? 0f :
            TerrorResonanceStacks == 1 ? 0.15f : 0.26f;
        /// <summary>
        /// Seconds, not a fraction. It is 1.5 at one stack and 2.2 at two or more.
        /// </summary>
        public float TerrorPostFearSlowDuration =>
            TerrorResonanceStacks <= 0 ? 0f :
            TerrorResonanceStacks == 1 ? 1.5f : 2.2f;

        // #22 — Below 30% HP, 20% faster cadence. Unique.
        public int PanicHarvestStacks;

        // #23 — Blink +number of shadow-bind targets. Stacks.
        public int SlipstreamBlinkStacks;

        // #24 — Blink Phantom Slash damage ×(1 + 0.25*n). Stacks.
        public int ShadowStepStacks;

        // #25 — Reduce incoming damage by 3% per 10% missing HP. Stacks.
        public int IronResolveStacks;

        // #26 — Every 50 damage absorbed, free Blink. Unique.
        public bool UmbralAegis;

        // #28 — Forbidden Pact: mana cost on main actives +5%, but casts can't fail — if mana
        //       is insufficient, the cost drawdown becomes an HP cost instead (final safeguard).
        //       Mana regen is set to 0 while this is active.
        public bool ForbiddenPact;

        // #29 — Reckless Frenzy ×(1 + 0.09*n). Stacks.
        public int RecklessFrenzyStacks;

        // #30 — Gilded Harvest gold earned: +18% / +32% / +45% at 1 / 2 / 3+ stacks. Stacks.
        public int GildedHarvestStacks;
        /// <summary>
        /// Returns only the added fraction, not a full multiplier: 0 with no stacks, 0.32 at two.
        /// Stacks from 3 up all give 0.45.
        /// </summary>
        public float GoldBonusMult =>
            GildedHarvestStacks <= 0 ? 0f :
            GildedHarvestStacks == 1 ? 0.18f :
            GildedHarvestStacks == 2 ? 0.32f : 0.45f;

        // #31 — Discount at Shadow Broker, scaled by Gilded Harvest stacks.
        //       1 stack: 5%, 2 stacks: 9%, 3 stacks: 12%.
        public float ShopDiscountPercent =>
            GildedHarvestStacks <= 0 ? 0f :
            GildedHarvestStacks == 1 ? 0.05f :
            GildedHarvestStacks == 2 ? 0.09f : 0.12f;

        // #32 — Axion/Byte shards +35% dmg and +0.35s stun on wall hit (+65% / +0.6s at 2+ stacks). Stacks.
        public int ShatteringImpactStacks;
        /// <summary>
        /// Unlike the other helpers, this is a full multiplier, so no stacks gives 1 rather than 0.
        /// </summary>
        public float WallSlamDamageMult =>
            ShatteringImpactStacks <= 0 ? 1f :
            ShatteringImpactStacks == 1 ? 1.35f : 1.65f;
        /// <summary>
        /// Extra stun seconds, which stop growing after 2 stacks.
        /// </summary>
        public float WallSlamBonusStun =>
            ShatteringImpactStacks <= 0 ? 0f :
            ShatteringImpactStacks == 1 ? 0.35f : 0.6f;

        /// <summary>Reset all flags and spell ranks to baseline. Call at run start if VexAugmentFlags is shared/static.</summary>
        public void Reset()
        {
            // The array is overwritten in place, not reallocated, so any code holding a reference
            // to it sees the reset.
            for (int i = 0; i < SpellRanks.Length; i++) SpellRanks[i] = 1;
            DashRank = 1;
            TripleMistral = false;
            // PhantomWake and SoulSiphon have no storage of their own, so zeroing these counts
            // also resets them.
            PhantomWakeStacks = 0;
            ChainDread = false;
            GravityWell = false;
            RelentlessSurge = false;
            OverchargedCleave = false;
            SoulSiphonStacks = 0;
            DoomEngine = false;
            // These go back to 1, not 0, because they are multipliers.
            BonusDamageMult = 1f;
            BonusAreaMult = 1f;
            EchoingHexStacks = 0;
            AbyssalExecutionStacks = 0;
            TempoCadenceStacks = 0;
            GloomHarvesterStacks = 0;
            ShadowVolley = false;
            CreepingDreadStacks = 0;
            TerrorResonanceStacks = 0;
            PanicHarvestStacks = 0;
            SlipstreamBlinkStacks = 0;
            ShadowStepStacks = 0;
            IronResolveStacks = 0;
            UmbralAegis = false;
            ForbiddenPact = false;
            RecklessFrenzyStacks = 0;
            GildedHarvestStacks = 0;
            ShatteringImpactStacks = 0;
        }
    }
}
