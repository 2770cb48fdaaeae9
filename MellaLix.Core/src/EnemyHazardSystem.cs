using UnityEngine;

namespace MellaLix.Core
{
    public struct PlayerHitEffect
    {
        public float Damage;
        public bool CanTriggerPerfectDash;
        public bool IsHazardDot;
        public PlayerCcKind CcKind;
        public float CcDuration;
        public float SlowFactor;
        public Vector2 KnockbackDir;
        public float KnockbackSpeed;
        public Vector2 FearSourcePos;

        /// <summary>
        /// All other fields keep their defaults: zero CC duration, slow factor, knockback and fear
        /// source.
        /// </summary>
        public static PlayerHitEffect SimpleDamage(float damage, bool canPerfectDash = true)
        {
            return new PlayerHitEffect
            {
                Damage = damage,
                CanTriggerPerfectDash = canPerfectDash,
                IsHazardDot = false,
                CcKind = PlayerCcKind.None
            };
        }
    }

    /// <summary>
    /// ActiveHazardZone lives in Core (UnityEngine.Vector2 only, no MonoBehaviours) so the same
    /// data can be used by both runtime code and EditMode NUnit tests.
    /// </summary>
    public class ActiveHazardZone
    {
        /// <summary>
        /// Every field is public and has no validation, so every value is set by the caller.
        /// </summary>
        public int Id;
        public Vector2 Position;
        public float Radius;
        public float DamagePerTick;
        public float TickInterval;
        public float TickAccum;
        public float SlowFactor;
        public float Remaining;
        public float Duration;
        public EnemyVfxTheme Theme;
    }
}
