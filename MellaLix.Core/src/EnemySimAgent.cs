/*
 * Mutable simulation record for one enemy, kept free of Transform: position is a plain 2D vector,
 * and alongside it sit every timer, scale and action field that the enemy logic reads and writes.
 * Def is a struct, so each agent holds its own copy of the archetype numbers. Most fields start at
 * their C# defaults, except HpScale, DamageScale and FlankSign, which start at 1, and Facing and
 * LastHitDir, which start as unit vectors.
 */
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>Pure sim state for one enemy (no Unity Transform).</summary>
    public class EnemySimAgent
    {
        public int Id;
        public bool Alive;
        public EnemyArchetypeDefinition Def;
        public EliteModifier Elite;
        public Vector2 Position;
        public Vector2 KnockbackVel;
        public float Hp;
        public float MaxHp;
        public float Shield;
        public float AttackCdRemaining;
        public float WindupRemaining;
        public Vector2 WindupTarget;
        public EnemyAttackKind PendingAttack;
        public float FearRemaining;
        public float StunRemaining;
        public float WallSlamCooldown;
        public float HpScale = 1f;
        public float DamageScale = 1f;
        public float FlankSign = 1f;
        public float SurroundSlotAngle;
        public EnemyMacroMode MacroMode;
        public Vector2 PatrolTarget;
        public float RoamElapsed;
        public bool IsStealthPatrolling;
        public float StealthPatrolPauseRemaining;
        public float RevealRemaining;
        public Vector2 StuckCheckPos;
        public float StuckTimer;
        public Vector2 Facing = Vector2.down;
        public float SlowRemaining;
        public float PostFearSlowDuration;
        public float GloomRemaining;
        public float HitFlashRemaining;
        public int BossPatternIndex;
        /// <summary>
        /// Starts as a unit vector so it has a usable direction even before the agent is first hit.
        /// </summary>
        public Vector2 LastHitDir = Vector2.right;
        public bool MarkedForDeath;
        public EnemyActionState ActionState;
        public EnemyAttackKind ActiveActionKind;
        public float ActionRemaining;
        public float ActionDuration;
        public float ActionTickTimer;
        public Vector2 ActionStartPos;
        public Vector2 ActionTargetPos;
        public Vector2 ActionDir;
        public float ActionParam;
        public float ActionWidth;
        public int ActionSubStep;
        public bool ActionHitPlayer;
        public bool IsBurrowed;
        public float BurrowFleeTimer;
        public float LeapProgress;
        public float MoveSpeedCurrent;
    }
}
