/*
 * Carries one hit's damage, penetration, effect flags, knockback data and item passive values as a
 * plain mutable struct.
 */
using UnityEngine;

namespace MellaLix.Core
{
    public struct DamagePayload
    {
        public float Damage;
        public float MagicPen;
        public bool AppliesGloom;
        public bool TriggersFear;
        public bool IsSpell;
        public bool IsBasicAttack;
        public bool IsTrueDamage;

        // Status effects
        public bool ApplySlow;
        public float SlowDuration;
        public bool Knockback;
        public bool HeavyKnockback;
        /// <summary>
        /// Knockback uses 2D Vector2 space; a default payload has zero damage, every flag false and
        /// its origin at the zero vector.
        /// </summary>
        public Vector2 KnockbackOrigin;
        public float KnockbackForce;

        // Crits
        public bool ShadowflameCrit;

        // Toon item passives
        public bool ChainDreadActive;
        public float ChainDreadMaxCap;
        public float BonusVsLowHpOrShield;
        public float BonusVsFeared;
        public float TerrorPostFearSlow;
    }
}
