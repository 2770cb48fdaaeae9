/*
 * Tracks a champion's gold, up to six item slots, potion charges and Dark Seal stacks, and turns
 * owned items into stat modifiers on the ChampionStats passed in. CanBuy and TryBuy both price
 * items through GetEffectiveCost. They also call FindOwnedRecipeComponentIndices to find owned
 * recipe parts, which are consumed and credited against the price. Every change to slots or Dark
 * Seal stacks ends in RebuildStats, which removes and re-adds all "InventoryItems" modifiers and
 * recomputes the active unique passives. Reset, AddDarkSealKillCredit and the heavy-hit penalty
 * raise no event.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace MellaLix.Core
{
    /// <summary>
    /// Applies shop item stats onto <see cref="ChampionStats"/> (pickup → inventory path).
    /// </summary>
    public class InventoryManager
    {
        public const int MaxSlots = 6;
        public const int MaxPotionCharges = 2;
        public const float PotionUseCooldown = 6f;

        public int Gold { get; private set; }
        /// <summary>
        /// Starts full; only Reset and RefreshPotionForNewWave restore charges, and only
        /// TryUsePotion spends them.
        /// </summary>
        public int PotionCharges { get; private set; } = MaxPotionCharges;
        public float PotionCooldownRemaining { get; private set; }
        /// <summary>Mage Discount (0.10 = 10% off item costs in Shop).</summary>
        public float ShopDiscountPercent { get; set; }
        /// <summary>
        /// Ranges from 0 to 10; the value is kept when the Dark Seal is sold, but RebuildStats only
        /// turns it into AP while the DarkSealGlory passive is active.
        /// </summary>
        public int DarkSealStacks { get; private set; }

        public IReadOnlyList<ItemDefinition> Slots => _slots;

        private readonly List<ItemDefinition> _slots = new List<ItemDefinition>(MaxSlots);
        private readonly ChampionStats _stats;
        /// <summary>
        /// Refilled from the slots on every RebuildStats, so each passive is held at most once
        /// however many owned items carry it.
        /// </summary>
        private readonly HashSet<ItemUniquePassive> _activePassives = new HashSet<ItemUniquePassive>();

        public event Action OnInventoryChanged;
        public event Action<int> OnGoldChanged;

        public InventoryManager(ChampionStats stats)
        {
            // stats must not be null, because RebuildStats calls into it without a check and would
            // throw.
            _stats = stats;
        }

        public void Reset()
        {
            Gold = 0;
            PotionCharges = MaxPotionCharges;
            PotionCooldownRemaining = 0f;
            ShopDiscountPercent = 0f;
            DarkSealStacks = 0;
            _slots.Clear();
            // Clearing the slots alone would leave the old item modifiers on the stats; the
            // rebuild removes them and empties the passive set.
            RebuildStats();
        }

        public void Tick(float dt)
        {
            if (PotionCooldownRemaining > 0f)
                PotionCooldownRemaining = Mathf.Max(0f, PotionCooldownRemaining - dt);
        }

        public void AddGold(int amount)
        {
            // Zero or negative amounts are ignored, so this cannot be used to take gold away.
            if (amount <= 0) return;
            Gold += amount;
            OnGoldChanged?.Invoke(Gold);
        }

        public int GetEffectiveCost(ItemDefinition item)
        {
            if (item == null) return 0;
            // Owned recipe parts are credited at their full BaseCost before the discount, e.g.
            // Luden's Companion at 2300 with Amplifying Tome (450) and Glowing Mote (350) owned
            // gives 1500, and a 0.10 discount then gives 1350.
            var owned = FindOwnedRecipeComponentIndices(item);
            int refund = 0;
            for (int i = 0; i < owned.Count; i++)
                refund += _slots[owned[i]].BaseCost;
            int raw = Mathf.Max(0, item.BaseCost - refund);
            // The discount is capped at 25%, and a negative value counts as no discount.
            float d = 1f - Mathf.Clamp(ShopDiscountPercent, 0f, 0.25f);
            return Mathf.Max(0, Mathf.RoundToInt(raw * d));
        }

        public bool CanBuy(ItemDefinition item)
        {
            if (item == null) return false;
            int cost = GetEffectiveCost(item);
            if (Gold < cost) return false;
            var owned = FindOwnedRecipeComponentIndices(item);
            // Consumed components free their slots first, so a full inventory can still buy an
            // item built from one of its own items: 6 - 1 + 1 = 6.
            int newSlotCount = _slots.Count - owned.Count + 1;
            return newSlotCount <= MaxSlots;
        }

        public bool TryBuy(ItemDefinition item)
        {
            if (!CanBuy(item)) return false;
            int cost = GetEffectiveCost(item);
            var owned = FindOwnedRecipeComponentIndices(item);
            // The indices are unique and are removed highest first, so each RemoveAt leaves the
            // positions still waiting to be removed unchanged.
            owned.Sort((a, b) => b.CompareTo(a));
            for (int k = 0; k < owned.Count; k++) _slots.RemoveAt(owned[k]);

            Gold -= cost;
            _slots.Add(item);
            RebuildStats();
            OnGoldChanged?.Invoke(Gold);
            OnInventoryChanged?.Invoke();
            return true;
        }

        public bool TrySell(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= _slots.Count) return false;
            // The refund is 70% of BaseCost, not of what was paid, e.g. 2300 gives 1610;
            // components consumed to build the item are not returned.
            int refund = Mathf.RoundToInt(_slots[slotIndex].BaseCost * 0.7f);
            _slots.RemoveAt(slotIndex);
            Gold += refund;
            RebuildStats();
            OnGoldChanged?.Invoke(Gold);
            OnInventoryChanged?.Invoke();
            return true;
        }

        public bool TryUsePotion()
        {
            // Needs both a charge and an elapsed cooldown; each use starts a 6-second cooldown
            // that Tick counts down.
            if (PotionCharges <= 0 || PotionCooldownRemaining > 0f) return false;
            PotionCharges--;
            PotionCooldownRemaining = PotionUseCooldown;
            OnInventoryChanged?.Invoke();
            return true;
        }

        public void RefreshPotionForNewWave()
        {
            PotionCharges = MaxPotionCharges;
            PotionCooldownRemaining = 0f;
            OnInventoryChanged?.Invoke();
        }

        public void AddDarkSealKillCredit(int totalKills)
        {
            if (!HasUniquePassive(ItemUniquePassive.DarkSealGlory))
                return;
            // One stack per 5 total kills, capped at 10, e.g. 23 kills gives 4 stacks, worth +10
            // AP. Stacks only rise here, so a later call with the same kill total restores stacks
            // lost to the heavy-hit penalty.
            int maxS = Mathf.Min(10, totalKills / 5);
            if (maxS > DarkSealStacks)
            {
                DarkSealStacks = maxS;
                RebuildStats();
            }
        }

        /// <summary>Dark Seal loses 2 stacks when you take a heavy hit (reset trade-off).</summary>
        public void OnHeavyHitDarkSealPenalty()
        {
            if (DarkSealStacks <= 0) return;
            DarkSealStacks = Mathf.Max(0, DarkSealStacks - 2);
            RebuildStats();
        }

        /// <summary>
        /// None is always reported as absent.
        /// </summary>
        public bool HasUniquePassive(ItemUniquePassive passive) =>
            passive != ItemUniquePassive.None && _activePassives.Contains(passive);

        /// <summary>
        /// Passives are kept in a set, so this is 1 or 0 however many owned items share the
        /// passive.
        /// </summary>
        public int CountUniquePassiveInstances(ItemUniquePassive passive) =>
            HasUniquePassive(passive) ? 1 : 0;

        private List<int> FindOwnedRecipeComponentIndices(ItemDefinition item)
        {
            var result = new List<int>();
            // An item without a recipe returns an empty list. Otherwise each required id claims
            // the first slot with that id not already claimed, so a recipe listing an id twice
            // needs two separate copies; indices come back in recipe order.
            if (item.RecipeComponentIds == null || item.RecipeComponentIds.Length == 0)
                return result;

            var used = new HashSet<int>();
            for (int i = 0; i < item.RecipeComponentIds.Length; i++)
            {
                string req = item.RecipeComponentIds[i];
                for (int s = 0; s < _slots.Count; s++)
                {
                    if (used.Contains(s)) continue;
                    if (_slots[s].Id == req)
                    {
                        used.Add(s);
                        result.Add(s);
                        break;
                    }
                }
            }

            return result;
        }

        private void RebuildStats()
        {
            // Every item modifier shares this one source name, so removing it clears all earlier
            // item contributions before the slots are re-applied.
            _stats.RemoveSource("InventoryItems");
            _activePassives.Clear();

            bool appliedPercentAp = false;

            for (int i = 0; i < _slots.Count; i++)
            {
                var def = _slots[i];
                if (def.FlatAp != 0f)
                    _stats.AddModifier(new StatModifier("InventoryItems", StatType.AbilityPower, def.FlatAp, isPercent: false));
                if (def.FlatMaxHp != 0f)
                    _stats.AddModifier(new StatModifier("InventoryItems", StatType.MaxHp, def.FlatMaxHp, isPercent: false));
                if (def.FlatMoveSpeed != 0f)
                    _stats.AddModifier(new StatModifier("InventoryItems", StatType.MoveSpeed, def.FlatMoveSpeed, isPercent: false));
                if (def.FlatAbilityHaste != 0f)
                    _stats.AddModifier(new StatModifier("InventoryItems", StatType.AbilityHaste, def.FlatAbilityHaste, isPercent: false));
                if (def.FlatMagicPen != 0f)
                    _stats.AddModifier(new StatModifier("InventoryItems", StatType.MagicPen, def.FlatMagicPen, isPercent: false));
                if (def.UniquePassive != ItemUniquePassive.None)
                    _activePassives.Add(def.UniquePassive);

                // Only the first slot with a PercentAp bonus contributes it; a later such item
                // still adds its flat stats but not its percent.
                if (def.PercentAp > 0f && !appliedPercentAp)
                {
                    appliedPercentAp = true;
                    _stats.AddModifier(new StatModifier("InventoryItems", StatType.AbilityPower, def.PercentAp, isPercent: true));
                }
            }

            // Runs after the loop so the passive set is complete; each stack adds 2.5 flat AP.
            if (HasUniquePassive(ItemUniquePassive.DarkSealGlory) && DarkSealStacks > 0)
                _stats.AddModifier(new StatModifier("InventoryItems", StatType.AbilityPower, DarkSealStacks * 2.5f, isPercent: false));
        }
    }
}
