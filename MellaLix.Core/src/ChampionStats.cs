/*
 * Keeps each stat's base value in a dictionary and a flat list of modifiers, and recomputes a stat
 * on every query by scanning that list. Nothing is cached, so changes from SetBase, AddModifier,
 * RemoveSource or ClearModifiers show up at once in the property getters and in
 * ApplyCooldownHaste.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core
{
    public readonly struct StatModifier
    {
        /// <summary>
        /// Compared with Equals in RemoveSource, so every modifier added with the same source
        /// object can be withdrawn together.
        /// </summary>
        public readonly object Source;
        public readonly StatType Stat;
        public readonly float Value;
        /// <summary>
        /// Percent values are added together, not multiplied, so 0.1 means +10% of (base + flat).
        /// </summary>
        public readonly bool IsPercent;

        public StatModifier(object source, StatType stat, float value, bool isPercent = false)
        {
            Source = source;
            Stat = stat;
            Value = value;
            IsPercent = isPercent;
        }
    }

    /// <summary>
    /// Runtime stats: flat dictionary of base values + modifier list,
    /// query returns (base + sum(flat)) × (1 + sum(percent)).
    /// </summary>
    public class ChampionStats
    {
        /// <summary>
        /// Seeded with seven stats by the constructor; SetBase can overwrite them or add other
        /// stats.
        /// </summary>
        private readonly Dictionary<StatType, float> _baseValues;
        private readonly List<StatModifier> _modifiers = new List<StatModifier>();

        public float MaxHp => GetStat(StatType.MaxHp);
        public float AbilityPower => GetStat(StatType.AbilityPower);
        public float MoveSpeed => GetStat(StatType.MoveSpeed);
        public float AbilityHaste => GetStat(StatType.AbilityHaste);
        public float MagicPen => GetStat(StatType.MagicPen);
        public float Armor => GetStat(StatType.Armor);
        public float AttackSpeed => GetStat(StatType.AttackSpeed);

        public ChampionStats(float baseMaxHp = 540f, float baseAp = 25f, float baseMoveSpeed = 8f, float baseHaste = 0f, float baseMagicPen = 0f, float baseArmor = 14f, float baseAttackSpeed = 1.0f)
        {
            _baseValues = new Dictionary<StatType, float>
            {
                { StatType.MaxHp, baseMaxHp },
                { StatType.AbilityPower, baseAp },
                { StatType.MoveSpeed, baseMoveSpeed },
                { StatType.AbilityHaste, baseHaste },
                { StatType.MagicPen, baseMagicPen },
                { StatType.Armor, baseArmor },
                { StatType.AttackSpeed, baseAttackSpeed }
            };
        }

        public void SetBase(StatType stat, float value) => _baseValues[stat] = value;
        public void AddModifier(StatModifier mod) => _modifiers.Add(mod);

        public void RemoveSource(object source)
        {
            if (source == null) return;
            // Walks backwards so that RemoveAt does not shift an entry that has not yet been
            // checked.
            for (int i = _modifiers.Count - 1; i >= 0; i--)
            {
                if (Equals(_modifiers[i].Source, source)) _modifiers.RemoveAt(i);
            }
        }

        public void ClearModifiers() => _modifiers.Clear();

        public float GetStat(StatType stat)
        {
            // A stat with no base value counts as 0, so only its flat modifiers can make it
            // nonzero.
            float baseValue = _baseValues.TryGetValue(stat, out float v) ? v : 0f;
            float flatSum = 0f;
            float percentSum = 0f;
            for (int i = 0; i < _modifiers.Count; i++)
            {
                var m = _modifiers[i];
                if (m.Stat != stat) continue;
                if (m.IsPercent) percentSum += m.Value;
                else flatSum += m.Value;
            }
            // Example: base 25, flat +15, percents 0.2 and 0.1 give (25 + 15) × 1.3 = 52.
            return (baseValue + flatSum) * (1f + percentSum);
        }

        /// <summary>Apply ability haste as cooldown reduction: 100/(100+AH).</summary>
        public float ApplyCooldownHaste(float baseCooldown)
        {
            // Negative haste is treated as 0. With AH 25 the factor is 100/125 = 0.8, so a 10 s
            // cooldown becomes 8 s.
            float haste = Mathf.Max(0f, AbilityHaste);
            return baseCooldown * (100f / (100f + haste));
        }
    }
}
