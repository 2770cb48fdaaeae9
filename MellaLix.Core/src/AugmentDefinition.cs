/*
 * Holds the data for one augment offer: id and text, a rarity, an archetype, a MaxStacks count,
 * and an ApplyEffect delegate that acts on a VexCombatLogic instance. ArchetypeLabel turns the
 * archetype into an upper-case display caption.
 */
using System;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>Definition of a permanent run augment offered for picking.</summary>
    public class AugmentDefinition
    {
        public string Id;
        public string Title;
        public string Description;
        public AugmentRarity Rarity;
        public AugmentArchetype Archetype;
        public int MaxStacks;
        public Action<VexCombatLogic> ApplyEffect;

        /// <summary>
        /// Any archetype without its own case gets "SHADOW". BasicAttack is shown as "SPELLBLADE",
        /// not by its enum name.
        /// </summary>
        public string ArchetypeLabel
        {
            get
            {
                switch (Archetype)
                {
                    case AugmentArchetype.Spellcraft: return "SPELLCRAFT";
                    case AugmentArchetype.BasicAttack: return "SPELLBLADE";
                    case AugmentArchetype.DoomFear: return "DOOM & FEAR";
                    case AugmentArchetype.Mobility: return "MOBILITY";
                    case AugmentArchetype.Bastion: return "BASTION";
                    case AugmentArchetype.Pact: return "DARK PACT";
                    case AugmentArchetype.Fortune: return "FORTUNE";
                    default: return "SHADOW";
                }
            }
        }
    }
}
