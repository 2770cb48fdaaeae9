using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>Component / Boots / Legendary tiers for the shop and save rules.</summary>
    public enum ItemTier
    {
        Component,
        Boots,
        Legendary,
        Mythic
    }

    /// <summary>
    /// None is 0, so an unset passive means the item has none.
    /// </summary>
    public enum ItemUniquePassive
    {
        None,
        DarkSealGlory,
        LudensEcho,
        RabadonOpus,
        ShadowflameCrit,
        LichBaneSpellblade,
        RylaiChill,
        CosmicDance,
        StormsurgeSquall,
        BansheeAnnul
    }
}
