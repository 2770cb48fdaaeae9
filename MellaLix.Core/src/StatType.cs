/*
 * Lists the eight stats, from MaxHp to VisionRange, numbered from zero.
 */
using UnityEngine;

namespace MellaLix.Core
{
    public enum StatType
    {
        MaxHp,
        AbilityPower,
        MoveSpeed,
        AbilityHaste,
        MagicPen,
        Armor,
        AttackSpeed,
        VisionRange
    }
}
