/*
 * Numbers player actions from zero; the trailing Count equals 13, the number of actions before it.
 */
using UnityEngine;

namespace MellaLix.Core
{
    public enum GameActionId
    {
        MoveUp,
        MoveDown,
        MoveLeft,
        MoveRight,
        BasicAttack,
        Dash,
        SpellQ,
        SpellW,
        SpellE,
        SpellR,
        Potion,
        Recall,
        Shop,
        Count
    }
}
