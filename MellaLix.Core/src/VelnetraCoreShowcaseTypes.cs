/*
 * Input and output pair for the menu showcase AI. The input gathers the character's position, the
 * arena bounds, nearby enemy data, readiness for each spell and elapsed time. The decision returns
 * move and aim directions, basic attack and dash wishes, and a spell slot as an int.
 */
using UnityEngine;

namespace MellaLix.Core
{
    public struct MenuShowcaseAiInput
    {
        public Vector2 VexPos;
        public Vector2 ArenaCenter;
        public float ArenaRadius;

        public Vector2 NearestEnemyPos;
        public bool HasNearestEnemy;
        public Vector2 DenseClusterCenter;
        public int EnemiesWithin5m;
        public int EnemiesWithin14m;

        public bool CanCastQ;
        public bool CanCastW;
        public bool CanCastE;
        public bool CanCastR;
        public bool CanRecastR;
        public bool CanDash;

        public float ElapsedTime;
    }

    public struct MenuShowcaseAiDecision
    {
        public Vector2 MoveDir;
        public Vector2 AimDir;
        public Vector2 SpellAimOffset; 

        public bool WantBasic;
        public bool WantDash;
        public int WantSpellSlot; 
    }
}
