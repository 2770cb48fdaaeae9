/*
 * Carries one player hit as a value struct: where it lands and points, its reach and damage, which
 * side effects it applies, and which spell slot produced it.
 */
using UnityEngine;

namespace MellaLix.Player
{
    /// <summary>Payload describing a single player spell or attack hit.</summary>
    public struct PlayerSpellHitArgs
    {
        public Vector3 Position;
        public Vector3 Direction;
        public float Radius;
        public float Damage;
        public bool AppliesGloom;
        public bool TriggersFear;
        public bool IsSpell;
        public bool IsEmpoweredBasic;
        /// <summary>
        /// IsSpell, IsEmpoweredBasic and IsDashStrike are separate bools, so nothing here stops
        /// more than one being set.
        /// </summary>
        public bool IsDashStrike;
        public bool Knockback;
        public bool HeavyKnockback;
        public float KnockbackForce;
        public int SpellSlot;
    }
}
