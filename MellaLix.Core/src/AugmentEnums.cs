using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>Augment rarity tiers.</summary>
    public enum AugmentRarity
    {
        /// <summary>
        /// Unity serializes enums by underlying value (0, 1, 2 here). Inserting a tier shifts the
        /// later values in stored data.
        /// </summary>
        Common,
        Rare,
        Epic
    }

    /// <summary>Augment families players can stack across a run.</summary>
    public enum AugmentArchetype
    {
        Spellcraft,   // ability power, cooldowns, spell modifiers
        BasicAttack,  // bonus attack damage, basic attack scaling
        DoomFear,     // Doom / Fear synergies
        Mobility,     // move speed, dash upgrades
        Bastion,      // survivability, shield, HP
        Pact,         // cursed tempo for higher ceilings
        Fortune       // gold, XP, utility edge cases
    }
}
