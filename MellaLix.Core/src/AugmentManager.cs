/*
 * Tracks which augments a run has taken and rolls the next offer of choices from AugmentCatalog.
 * RollChoices drops entries already at MaxStacks, then picks a target rarity for each slot from
 * wave or level progress, the roll kind and an Epic pity counter. It draws each entry through
 * PickWeightedFromPool, which weights by novelty, archetype spread and existing stacks.
 * ApplyAugment records the taken augment and runs its effect on the shared combat logic object.
 * The last offer and the pity counter carry over from roll to roll, and Reset clears everything
 * for a new run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core
{
    public class AugmentManager
    {
        /// <summary>
        /// After 6 Standard rolls in a row with no Epic in the offer, the next Standard roll forces
        /// slot 0 to Epic if any Epic is still eligible.
        /// </summary>
        public const int EpicPityThreshold = 6;

        private readonly VexCombatLogic _logic;
        /// <summary>
        /// Stack count per augment Id; a missing key means zero.
        /// </summary>
        private readonly Dictionary<string, int> _stacks = new();
        /// <summary>
        /// Every applied augment in order, repeats included.
        /// </summary>
        private readonly List<AugmentDefinition> _history = new();
        /// <summary>
        /// Ids from the most recent offer; their weight drops to 0.2 in the next roll.
        /// </summary>
        private readonly HashSet<string> _lastOfferedIds = new();
        private int _rollsSinceLastEpic;

        public IReadOnlyList<AugmentDefinition> History => _history;

        public AugmentManager(VexCombatLogic logic)
        {
            _logic = logic;
        }

        public int GetStacks(string id)
        {
            return _stacks.TryGetValue(id, out var s) ? s : 0;
        }

        public void Reset()
        {
            _stacks.Clear();
            _history.Clear();
            _lastOfferedIds.Clear();
            _rollsSinceLastEpic = 0;
        }

        /// <summary>
        /// forceEpic maps to an EpicBoss roll, and wave and level 1 place it in the earliest chance
        /// band.
        /// </summary>
        public List<AugmentDefinition> RollChoices(int count, System.Random rng, bool forceEpic = false)
        {
            return RollChoices(count, rng, forceEpic
                ? BoonRollKind.EpicBoss
                : BoonRollKind.Standard, 1, 1);
        }

        public List<AugmentDefinition> RollChoices(int count, System.Random rng, BoonRollKind kind, int currentWave, int currentLevel)
        {
            var eligible = new List<AugmentDefinition>(AugmentCatalog.All.Count);
            var all = AugmentCatalog.All;
            for (int i = 0; i < all.Count; i++)
            {
                // An entry with MaxStacks 5 stays eligible while its stacks are 0 to 4.
                if (GetStacks(all[i].Id) < all[i].MaxStacks)
                    eligible.Add(all[i]);
            }

            // If every entry is maxed, needed is 0 and the method returns an empty list without
            // touching _lastOfferedIds or the pity counter.
            int needed = Mathf.Min(count, eligible.Count);
            var choices = new List<AugmentDefinition>(needed);
            if (needed == 0) return choices;

            // Tier-tier seviye kademeleri (Dengeleme Revizyonu):
            // Erken dalgalar (1-5)   : %68 Common, %26 Rare, %6 Epic
            // Orta dalgalar (6-15)    : %58 Common, %32 Rare, %10 Epic
            // Geç dalgalar (16+)      : %48 Common, %37 Rare, %15 Epic
            int progressTier = Mathf.Max(currentWave, currentLevel);
            // Example: wave 3 at level 12 gives progressTier 12, which falls in the middle band.
            float commonChance, rareChance, epicChance;
            if (progressTier <= 5) { commonChance = 0.68f; rareChance = 0.26f; epicChance = 0.06f; }
            else if (progressTier <= 15) { commonChance = 0.58f; rareChance = 0.32f; epicChance = 0.10f; }
            else { commonChance = 0.48f; rareChance = 0.37f; epicChance = 0.15f; }

            bool hasEpic = HasRarity(eligible, AugmentRarity.Epic);
            bool hasRare = HasRarity(eligible, AugmentRarity.Rare);

            // Pity applies only to Standard rolls; boss kinds neither trigger it here nor advance
            // it below.
            bool pity = kind == BoonRollKind.Standard
                        && _rollsSinceLastEpic >= EpicPityThreshold
                        && hasEpic;

            int maxEpic = kind == BoonRollKind.EpicBoss ? 2 : 1;
            int epicCount = 0;

            var chosenIds = new HashSet<string>();
            var chosenArchetypes = new HashSet<AugmentArchetype>();

            for (int n = 0; n < needed; n++)
            {
                AugmentRarity target;
                // Slot 0 of an EpicBoss or pity roll targets Epic when any Epic is eligible;
                // otherwise slot 0 falls through to the normal weighted roll.
                bool forceEpicSlot =
                    (n == 0 && kind == BoonRollKind.EpicBoss) ||
                    (n == 0 && pity);

                if (forceEpicSlot && hasEpic)
                    target = AugmentRarity.Epic;
                else if (n == 0 && kind == BoonRollKind.MiniBoss)
                    target = rng.NextDouble() < 0.25 && hasEpic ? AugmentRarity.Epic : (hasRare ? AugmentRarity.Rare : AugmentRarity.Common);
                else if (n == 1 && kind == BoonRollKind.EpicBoss)
                    target = rng.NextDouble() < 0.3 && epicCount < maxEpic && hasEpic ? AugmentRarity.Epic : (hasRare ? AugmentRarity.Rare : AugmentRarity.Common);
                else if (n == 1 && kind == BoonRollKind.MiniBoss)
                    target = rng.NextDouble() < 0.6 && hasRare ? AugmentRarity.Rare : AugmentRarity.Common;
                else
                {
                    // Once the Epic cap is reached, Epic weight drops to zero and the other two
                    // chances are rescaled. In the early band, a slot is then Rare with
                    // probability 0.26 / 0.94, about 28%.
                    float localEpicChance = epicCount >= maxEpic ? 0f : epicChance;
                    float totalP = commonChance + rareChance + localEpicChance;
                    double rv = rng.NextDouble() * totalP;
                    if (rv < localEpicChance) target = AugmentRarity.Epic;
                    else if (rv < localEpicChance + rareChance) target = AugmentRarity.Rare;
                    else target = AugmentRarity.Common;
                }

                var picked = PickWeightedFromPool(eligible, chosenIds, chosenArchetypes, target, rng);
                if (picked == null)
                {
                    // If the target rarity has no candidate left, the fallbacks try Rare, then
                    // Common, then Epic; the Epic fallback does not check maxEpic.
                    picked = PickWeightedFromPool(eligible, chosenIds, chosenArchetypes, AugmentRarity.Rare, rng)
                        ?? PickWeightedFromPool(eligible, chosenIds, chosenArchetypes, AugmentRarity.Common, rng)
                        ?? PickWeightedFromPool(eligible, chosenIds, chosenArchetypes, AugmentRarity.Epic, rng);
                }

                if (picked == null) break;

                choices.Add(picked);
                chosenIds.Add(picked.Id);
                chosenArchetypes.Add(picked.Archetype);
                // Counts Epics actually picked, fallback picks included, so both the cap and the
                // pity reset follow the final offer.
                if (picked.Rarity == AugmentRarity.Epic) epicCount++;
            }

            // Replaced only when a roll reaches this point, so an early empty return keeps the
            // previous offer's ids.
            _lastOfferedIds.Clear();
            for (int j = 0; j < choices.Count; j++)
                _lastOfferedIds.Add(choices[j].Id);

            // Any Epic in the offer resets pity, whether or not it is taken; only Standard rolls
            // without one advance the counter.
            if (epicCount > 0) _rollsSinceLastEpic = 0;
            else if (kind == BoonRollKind.Standard) _rollsSinceLastEpic++;

            return choices;
        }

        private bool HasRarity(List<AugmentDefinition> pool, AugmentRarity rarity)
        {
            for (int i = 0; i < pool.Count; i++)
                if (pool[i].Rarity == rarity) return true;
            return false;
        }

        /// <summary>
        /// Returns null when no unchosen entry of the requested rarity remains.
        /// </summary>
        private AugmentDefinition PickWeightedFromPool(
            List<AugmentDefinition> eligible,
            HashSet<string> chosenIds,
            HashSet<AugmentArchetype> chosenArchetypes,
            AugmentRarity rarity,
            System.Random rng)
        {
            float totalW = 0f;
            var weighted = new List<(AugmentDefinition def, float w)>(16);
            for (int i = 0; i < eligible.Count; i++)
            {
                var d = eligible[i];
                if (d.Rarity != rarity || chosenIds.Contains(d.Id)) continue;

                float w = 1f;
                if (_lastOfferedIds.Contains(d.Id)) w *= 0.2f;
                // The archetype bonus applies only after the first slot is filled, favouring
                // offers that span different archetypes.
                if (chosenArchetypes.Count > 0 && !chosenArchetypes.Contains(d.Archetype)) w *= 1.5f;
                int stacks = GetStacks(d.Id);
                // The weight factors multiply. Stacks of 1, 2 and 3 give 0.86, 0.72 and 0.58, and
                // 4 or more floor at 0.45. Example: an entry that was last offered, has two stacks
                // and brings a new archetype weighs 0.2 × 1.5 × 0.72 = 0.216.
                if (stacks > 0) w *= Mathf.Max(0.45f, 1f - stacks * 0.14f);

                weighted.Add((d, w));
                totalW += w;
            }

            if (weighted.Count == 0 || totalW <= 0f) return null;
            // The roll falls in [0, totalW), and walking the running sum picks each entry with
            // probability w / totalW.
            float roll = (float)(rng.NextDouble() * totalW);
            float acc = 0f;
            for (int i = 0; i < weighted.Count; i++)
            {
                acc += weighted[i].w;
                if (roll <= acc) return weighted[i].def;
            }

            // Reached only if float rounding leaves the roll above the final running sum.
            return weighted[weighted.Count - 1].def;
        }

        public void ApplyAugment(AugmentDefinition aug)
        {
            if (aug == null) return;
            // MaxStacks is not checked here; only RollChoices' eligibility filter enforces it.
            _stacks[aug.Id] = GetStacks(aug.Id) + 1;
            _history.Add(aug);
            // The effect runs after the bookkeeping, so a null ApplyEffect still counts a stack
            // and a history entry.
            aug.ApplyEffect?.Invoke(_logic);
        }
    }
}
