/*
 * Builds, on first access, the fixed list of augment definitions offered as run upgrades, and lets
 * callers read the whole list or find one entry by Id. Each definition pairs display text with a
 * Rarity, an Archetype, a MaxStacks cap and an ApplyEffect delegate. AugmentManager.ApplyAugment
 * invokes that delegate with the combat logic object each time the augment is taken. Most effects
 * only raise a counter or multiplier, or set a flag, on l.Augments; boon_haste, iron_resolve and
 * forbidden_pact also add stat modifiers to l.Stats. The numbers in each Description are display
 * text, and the effects here apply only what their own lambdas write.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Static, with no instance state: every caller shares the one list held in _all.
    /// </summary>
    public static class AugmentCatalog
    {
        /// <summary>
        /// Stays null until All is first read; Build assigns it only after every entry has been
        /// added.
        /// </summary>
        private static List<AugmentDefinition> _all;

        /// <summary>
        /// Returned as IReadOnlyList so callers cannot add or remove entries, and every caller gets
        /// the same definition objects, so AugmentManager's history holds references into this
        /// list.
        /// </summary>
        public static IReadOnlyList<AugmentDefinition> All
        {
            get
            {
                // The first access anywhere builds the list, and later accesses reuse it without
                // rebuilding.
                if (_all == null) Build();
                return _all;
            }
        }

        /// <summary>
        /// Scans the list in order, comparing with C# string equality, which is ordinal and
        /// case-sensitive. It returns the first match, or null when no entry has that Id, so
        /// "Rank_Q" would not find rank_q.
        /// </summary>
        public static AugmentDefinition GetById(string id)
        {
            var list = All;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == id) return list[i];
            return null;
        }

        /// <summary>
        /// Called only from the All getter. Ids must stay unique: GetById returns the first match,
        /// and AugmentManager keys stack counts and in-offer de-duplication by Id, so two entries
        /// sharing an Id would share one stack count.
        /// </summary>
        private static void Build()
        {
            // Entry order sets GetById's search order and the order in which weighted picks walk
            // their candidates; it does not change any entry's odds.
            var list = new List<AugmentDefinition>();

            // ── SPELL RANK AUGMENTS (Common / Rare) ──
            list.Add(new AugmentDefinition
            {
                Id = "rank_q",
                Title = "Mistral Mastery",
                Description = "+1 Rank to Q (Mistral Bolt): +18 base damage & -7% cooldown.",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.Spellcraft,
                MaxStacks = 5,
                ApplyEffect = (l) => l.Augments.SpellRanks[0]++
            });

            // As with rank_q, each take only increments one SpellRanks slot, and the shield, blast
            // and cooldown figures in the text are not set here. The four rank entries use index 0
            // for Q, 1 for W, 2 for E and 3 for R.
            list.Add(new AugmentDefinition
            {
                Id = "rank_w",
                Title = "Personal Barrier",
                Description = "+1 Rank to W (Personal Space): +22 shield, +18 blast & -7% cooldown.",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.Bastion,
                MaxStacks = 5,
                ApplyEffect = (l) => l.Augments.SpellRanks[1]++
            });

            // Writes SpellRanks[2]; the eruption damage and cooldown figures come from whatever
            // code reads that rank.
            list.Add(new AugmentDefinition
            {
                Id = "rank_e",
                Title = "Abyssal Loom",
                Description = "+1 Rank to E (Looming Darkness): +16 eruption damage & -7% cooldown.",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.Spellcraft,
                MaxStacks = 5,
                ApplyEffect = (l) => l.Augments.SpellRanks[2]++
            });

            // The only Rare rank entry, capped at 3 instead of 5, so rolled offers can raise the R
            // slot by at most 3.
            list.Add(new AugmentDefinition
            {
                Id = "rank_r",
                Title = "Shadow Crescendo",
                Description = "+1 Rank to R (Shadow Surge): +34 dive damage & -7% cooldown.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.Spellcraft,
                MaxStacks = 3,
                ApplyEffect = (l) => l.Augments.SpellRanks[3]++
            });

            // Raises DashRank, a separate counter, rather than a SpellRanks slot.
            list.Add(new AugmentDefinition
            {
                Id = "rank_dash",
                Title = "Phantom Stride",
                Description = "+1 Rank to Shadow Dash: -0.11s base CD, faster dash & +12% Dash-Strike dmg.",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.Mobility,
                MaxStacks = 3,
                ApplyEffect = (l) => l.Augments.DashRank++
            });

            // ── PERMANENT STAT BOONS (Common / Rare) ──
            list.Add(new AugmentDefinition
            {
                Id = "boon_ap",
                Title = "Dark Resonance",
                Description = "+9% all spell and basic attack damage for the rest of the run.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.Spellcraft,
                MaxStacks = 3,
                ApplyEffect = (l) => l.Augments.BonusDamageMult += 0.09f
            });

            // Like boon_ap just above, which adds 0.09 to BonusDamageMult per take, this adds 0.09
            // per take to BonusAreaMult. Three takes give +0.27, added linearly rather than
            // compounded.
            list.Add(new AugmentDefinition
            {
                Id = "boon_area",
                Title = "Expanding Gloom",
                Description = "+9% AoE radius on all spells, Shadow Cleave and Dash-Strike.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.Spellcraft,
                MaxStacks = 3,
                ApplyEffect = (l) => l.Augments.BonusAreaMult += 0.09f
            });

            // Each take writes to l.Stats directly, adding two new modifiers rather than updating
            // existing ones. Three takes therefore leave six modifiers, totalling +30 Ability
            // Haste and +0.27 Attack Speed.
            list.Add(new AugmentDefinition
            {
                Id = "boon_haste",
                Title = "Shadow Flow",
                Description = "+10 Ability Haste and +9% Attack Speed.",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.BasicAttack,
                MaxStacks = 3,
                ApplyEffect = (l) =>
                {
                    // Every permanent augment modifier uses the same "AugmentPermanent" source
                    // string. The last argument is false here and in iron_resolve, and true only
                    // in forbidden_pact.
                    l.Stats.AddModifier(new StatModifier("AugmentPermanent", StatType.AbilityHaste, 10f, false));
                    // Attack Speed gets the raw amount 0.09 for the +9% shown in the description.
                    l.Stats.AddModifier(new StatModifier("AugmentPermanent", StatType.AttackSpeed, 0.09f, false));
                }
            });

            // ── PLAYSTYLE BOONS (Epic / Rare / Common) ──
            list.Add(new AugmentDefinition
            {
                Id = "triple_mistral",
                Title = "Triple Mistral",
                Description = $"Q splits into a 3-wave fan; flanking waves deal {Mathf.RoundToInt(58f)}% damage to clear hordes.",
                Rarity = AugmentRarity.Epic,
                Archetype = AugmentArchetype.Spellcraft,
                MaxStacks = 1,
                ApplyEffect = (l) => l.Augments.TripleMistral = true
            });

            // Entries with MaxStacks above 1 use a counter such as PhantomWakeStacks, so each take
            // can scale the effect. Single-take Epics such as the next ones set a bool instead.
            list.Add(new AugmentDefinition
            {
                Id = "phantom_wake",
                Title = "Phantom Wake",
                Description = "Shadow Dash leaves an exploding shadow decoy that damages & marks Gloom.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.Mobility,
                MaxStacks = 2,
                ApplyEffect = (l) => l.Augments.PhantomWakeStacks++
            });

            // Setting ChainDread true a second time would change nothing, and MaxStacks 1 keeps
            // RollChoices from offering this entry once it is taken.
            list.Add(new AugmentDefinition
            {
                Id = "chain_dread",
                Title = "Chain Dread",
                Description = "Feared enemies erupt on death (24% Max HP, capped by AP) spreading Gloom.",
                Rarity = AugmentRarity.Epic,
                Archetype = AugmentArchetype.DoomFear,
                MaxStacks = 1,
                ApplyEffect = (l) => l.Augments.ChainDread = true
            });

            // Only sets the flag; the 55% second eruption is stated in the text, not applied here.
            list.Add(new AugmentDefinition
            {
                Id = "gravity_well",
                Title = "Gravity Well",
                Description = "E pulls enemies harder and erupts a second time for 55% damage.",
                Rarity = AugmentRarity.Epic,
                Archetype = AugmentArchetype.Spellcraft,
                MaxStacks = 1,
                ApplyEffect = (l) => l.Augments.GravityWell = true
            });

            // Only sets RelentlessSurge; the reset count and growth in the text depend on code
            // that reads the flag.
            list.Add(new AugmentDefinition
            {
                Id = "relentless_surge",
                Title = "Relentless Surge",
                Description = "R allows up to 5 kill-resets and grows +12% larger per chained dive.",
                Rarity = AugmentRarity.Epic,
                Archetype = AugmentArchetype.Spellcraft,
                MaxStacks = 1,
                ApplyEffect = (l) => l.Augments.RelentlessSurge = true
            });

            // Flag entry in the BasicAttack archetype, which RollChoices' archetype weighting
            // groups with the other BasicAttack entries.
            list.Add(new AugmentDefinition
            {
                Id = "overcharged_cleave",
                Title = "Overcharged Cleave",
                Description = "Every 3rd Basic unleashes an empowered Shadow Cleave (+24% dmg, +20% area).",
                Rarity = AugmentRarity.Epic,
                Archetype = AugmentArchetype.BasicAttack,
                MaxStacks = 1,
                ApplyEffect = (l) => l.Augments.OverchargedCleave = true
            });

            // Capped at two stacks, but the text gives a single heal rate, so any per-stack
            // scaling depends on how SoulSiphonStacks is read.
            list.Add(new AugmentDefinition
            {
                Id = "soul_siphon",
                Title = "Soul Siphon",
                Description = "Detonating Gloom heals 1.0% Max HP per stack (0.25% on chains, cap 4.5% HP/s).",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.Bastion,
                MaxStacks = 2,
                ApplyEffect = (l) => l.Augments.SoulSiphonStacks++
            });

            list.Add(new AugmentDefinition
            {
                Id = "doom_engine",
                Title = "Doom Engine",
                Description = "Perfect Dash restores 70% Doom and refunds 60% Dash cooldown (8s CD).",
                Rarity = AugmentRarity.Epic,
                Archetype = AugmentArchetype.DoomFear,
                MaxStacks = 1,
                ApplyEffect = (l) => l.Augments.DoomEngine = true
            });

            // In this and later descriptions, the number of slash-separated figures in each list
            // equals the entry's MaxStacks; here there are two figures per list and two stacks.
            list.Add(new AugmentDefinition
            {
                Id = "echoing_hex",
                Title = "Echoing Hex",
                Description = "Alternating distinct spells boosts damage (+12%/+22%) & shaves 0.35s/0.60s off other CDs.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.Spellcraft,
                MaxStacks = 2,
                ApplyEffect = (l) => l.Augments.EchoingHexStacks++
            });

            list.Add(new AugmentDefinition
            {
                Id = "abyssal_execution",
                Title = "Abyssal Execution",
                Description = "Spells deal +14%/+24% bonus damage to enemies below 40% HP or holding Energy Shields.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.Spellcraft,
                MaxStacks = 2,
                ApplyEffect = (l) => l.Augments.AbyssalExecutionStacks++
            });

            // Tempo states ranges (3.5..8.5%) instead of slash lists; no per-stack curve is
            // computed in this entry.
            list.Add(new AugmentDefinition
            {
                Id = "tempo_cadence",
                Title = "Tempo Cadence",
                Description = "Consecutive basics build up to 6 Tempo stacks (+3.5..8.5% AS & +3..7% Basic dmg per stack).",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.BasicAttack,
                MaxStacks = 3,
                ApplyEffect = (l) => l.Augments.TempoCadenceStacks++
            });

            list.Add(new AugmentDefinition
            {
                Id = "gloom_harvester",
                Title = "Gloom Harvester",
                Description = "Basic attacks popping Gloom splash 55%/85% damage in 3.0m and charge +6%/+10% Doom.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.BasicAttack,
                MaxStacks = 2,
                ApplyEffect = (l) => l.Augments.GloomHarvesterStacks++
            });

            // The interpolated Mathf.RoundToInt(62f) evaluates to 62 when the list is built, so
            // the text reads 62% damage each. As with triple_mistral's 58, the value lives only in
            // the text.
            list.Add(new AugmentDefinition
            {
                Id = "shadow_volley",
                Title = "Shadow Volley",
                Description = $"Every 3rd Basic Attack fires 2 angled piercing shadow bolts ({Mathf.RoundToInt(62f)}% damage each).",
                Rarity = AugmentRarity.Epic,
                Archetype = AugmentArchetype.BasicAttack,
                MaxStacks = 1,
                ApplyEffect = (l) => l.Augments.ShadowVolley = true
            });

            // Three stacks, matching the three figures in each slash list; each take only
            // increments CreepingDreadStacks.
            list.Add(new AugmentDefinition
            {
                Id = "creeping_dread",
                Title = "Creeping Dread",
                Description = "+16%/+30%/+44% passive Doom charge; hitting 3+ foes with one spell grants +4%/+7%/+10% Doom.",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.DoomFear,
                MaxStacks = 3,
                ApplyEffect = (l) => l.Augments.CreepingDreadStacks++
            });

            list.Add(new AugmentDefinition
            {
                Id = "terror_resonance",
                Title = "Terror Resonance",
                Description = "Feared enemies take +15%/+26% bonus damage and remain slowed for 1.5s/2.2s after Fear ends.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.DoomFear,
                MaxStacks = 2,
                ApplyEffect = (l) => l.Augments.TerrorResonanceStacks++
            });

            list.Add(new AugmentDefinition
            {
                Id = "panic_harvest",
                Title = "Panic Harvest",
                Description = "Slaying Feared or Gloomed foes grants 3s of +6..14% Move Speed and +8..20 Ability Haste.",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.DoomFear,
                MaxStacks = 3,
                ApplyEffect = (l) => l.Augments.PanicHarvestStacks++
            });

            list.Add(new AugmentDefinition
            {
                Id = "slipstream_blink",
                Title = "Slipstream Blink",
                Description = "Dashing grants +12%/+20%/+28% Move Speed (1.8s) and +18%/+32%/+45% Dash-Strike damage.",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.Mobility,
                MaxStacks = 3,
                ApplyEffect = (l) => l.Augments.SlipstreamBlinkStacks++
            });

            list.Add(new AugmentDefinition
            {
                Id = "shadow_step",
                Title = "Shadow Step",
                Description = "Dashing near enemies marks them with Gloom and shaves 0.40s/0.70s off W cooldown.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.Mobility,
                MaxStacks = 2,
                ApplyEffect = (l) => l.Augments.ShadowStepStacks++
            });

            // Combines a counter with stat modifiers: each take increments IronResolveStacks and
            // adds fresh Armor and MaxHp modifiers. Three takes therefore give +30 Armor and +150
            // Max HP while the counter reads 3.
            list.Add(new AugmentDefinition
            {
                Id = "iron_resolve",
                Title = "Iron Resolve",
                Description = "+10 Armor & +50 Max HP per stack; below 45% HP take 10%/16%/22% reduced damage.",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.Bastion,
                MaxStacks = 3,
                ApplyEffect = (l) =>
                {
                    // The counter carries the low-HP damage reduction; the flat stat gains are
                    // added by the next two lines.
                    l.Augments.IronResolveStacks++;
                    l.Stats.AddModifier(new StatModifier("AugmentPermanent", StatType.Armor, 10f, false));
                    l.Stats.AddModifier(new StatModifier("AugmentPermanent", StatType.MaxHp, 50f, false));
                }
            });

            list.Add(new AugmentDefinition
            {
                Id = "umbral_aegis",
                Title = "Umbral Aegis",
                Description = "W shield is +28% stronger; absorbing hits triggers a 4.8m shadow counter-blast (4.5s CD).",
                Rarity = AugmentRarity.Epic,
                Archetype = AugmentArchetype.Bastion,
                MaxStacks = 1,
                ApplyEffect = (l) => l.Augments.UmbralAegis = true
            });

            // ── HIGH-RISK PACT BOONS (Epic / Rare) ──
            list.Add(new AugmentDefinition
            {
                Id = "forbidden_pact",
                Title = "Forbidden Pact",
                Description = "HIGH RISK: +22% Ability Power & +14% all damage, but -14% Maximum HP.",
                Rarity = AugmentRarity.Epic,
                Archetype = AugmentArchetype.Pact,
                MaxStacks = 1,
                ApplyEffect = (l) =>
                {
                    // A single take makes four changes: this flag, the shared damage multiplier,
                    // and two modifiers whose last argument is true.
                    l.Augments.ForbiddenPact = true;
                    // Adds to the same BonusDamageMult field as boon_ap, so with three boon_ap
                    // stacks the field ends up 0.27 + 0.14 = 0.41 higher.
                    l.Augments.BonusDamageMult += 0.14f;
                    // Passed with true, where the flat modifiers pass false, and paired with 0.22
                    // for the +22% Ability Power in the text.
                    l.Stats.AddModifier(new StatModifier("AugmentPermanent", StatType.AbilityPower, 0.22f, true));
                    // A negative amount, -0.14 with the same true flag, for the -14% Max HP in the
                    // text.
                    l.Stats.AddModifier(new StatModifier("AugmentPermanent", StatType.MaxHp, -0.14f, true));
                }
            });

            // Shares the Pact archetype with forbidden_pact but only raises a counter, with no
            // stat modifiers.
            list.Add(new AugmentDefinition
            {
                Id = "reckless_frenzy",
                Title = "Reckless Frenzy",
                Description = "Deal up to +18%/+30% damage as HP drops (85%->25%); heavy hits grant +15%/+24% Doom.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.Pact,
                MaxStacks = 2,
                ApplyEffect = (l) => l.Augments.RecklessFrenzyStacks++
            });

            // ── FORTUNE / ECONOMY ENGINES (Common / Rare) ──
            list.Add(new AugmentDefinition
            {
                Id = "gilded_harvest",
                Title = "Gilded Harvest",
                Description = "+18%/+32%/+45% Gold from Elites, Bosses & Wave Clears, plus 5%/9%/12% Shop Discount.",
                Rarity = AugmentRarity.Common,
                Archetype = AugmentArchetype.Fortune,
                MaxStacks = 3,
                ApplyEffect = (l) => l.Augments.GildedHarvestStacks++
            });

            // Tagged Fortune like gilded_harvest, though, like most entries, its effect is only a
            // counter.
            list.Add(new AugmentDefinition
            {
                Id = "shattering_impact",
                Title = "Shattering Impact",
                Description = "Wall-Slams deal +35%/+65% True Damage (+0.35s/+0.60s stun); breaking shields blasts 3.5m.",
                Rarity = AugmentRarity.Rare,
                Archetype = AugmentArchetype.Fortune,
                MaxStacks = 2,
                ApplyEffect = (l) => l.Augments.ShatteringImpactStacks++
            });

            // Assigned last so _all stays null until the list is complete; after this, All never
            // rebuilds it.
            _all = list;
        }
    }
}
