/*
 * Plain structs that each carry one combat event: a blast-cone detonation with its position and
 * radii, a basic attack request with combo index, direction, damage and behavior flags, and a
 * spell cast request. Positions and directions are Vector2 values, and SpellSlot is a plain int.
 */
using UnityEngine;

namespace MellaLix.Core
{
    public struct BlastConeDetonation
    {
        public int ConeIndex;
        public Vector2 Position;
        public float BlastRadius;
        public float PlayerLeapRadius;
    }

    public struct BasicAttackRequest
    {
        public int ComboIndex;
        public Vector2 Direction;
        public bool AppliesGloom;
        public bool IsEmpoweredPassiveCleave;
        public bool IsDashStrike;
        public bool IsOverdriveCrescent;
        public bool TriggersShadowVolley;
        public float ShadowVolleyBoltDamage;
        public float Damage;
        public float Radius;
    }

    public struct SpellCastRequest
    {
        public int SpellSlot;
        public Vector2 TargetPoint;
        public Vector2 Direction;
        public bool TriggersFear;
        public bool IsRecastDive;
        public float Damage;
        public float Radius;
    }
}
