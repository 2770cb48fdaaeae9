/*
 * Holds the fixed list of shop items as plain ItemDefinition records, created in code the first
 * time All is read and reused afterwards. Components have no recipe; boots and legendary items
 * name their components by id in RecipeComponentIds, which InventoryManager uses to credit owned
 * parts against BaseCost. GetById scans the list in order. The numeric stat fields feed
 * InventoryManager's stat rebuild, while Summary and DisplayName are only text and are not read by
 * any calculation here.
 */
using System;
using System.Collections.Generic;

namespace MellaLix.Core
{
    /// <summary>
    /// Plain data record for one item; its fields are public and writable, and the catalogue hands
    /// the same instances to every caller.
    /// </summary>
    public class ItemDefinition
    {
        public string Id;
        public string DisplayName;
        public string Summary;
        public ItemTier Tier;
        /// <summary>
        /// Full price before recipe credit and discount; also the basis of the 70% sell refund.
        /// </summary>
        public int BaseCost;
        public float FlatAp;
        /// <summary>
        /// A fraction of total ability power, e.g. 0.30 for 30%; applied as a percent modifier, and
        /// only one owned item's value counts.
        /// </summary>
        public float PercentAp;
        public float FlatMaxHp;
        public float FlatMoveSpeed;
        public float FlatAbilityHaste;
        public float FlatMagicPen;
        /// <summary>
        /// None marks an item with no passive; any other value is added to the inventory's active
        /// passive set while the item is owned.
        /// </summary>
        public ItemUniquePassive UniquePassive;
        /// <summary>
        /// Defaults to an empty array so items without a recipe need no value; an id listed twice
        /// requires two owned copies.
        /// </summary>
        public string[] RecipeComponentIds = System.Array.Empty<string>();
    }

    /// <summary>
    /// Lightweight in-game item catalogue, built in code on first access.
    /// </summary>
    public static class ItemCatalog
    {
        static List<ItemDefinition> _all;

        public static IReadOnlyList<ItemDefinition> All
        {
            get
            {
                // Build runs on first access only; later reads return the same list.
                if (_all == null) Build();
                return _all;
            }
        }

        public static ItemDefinition GetById(string id)
        {
            var list = All;
            for (int i = 0; i < list.Count; i++)
            {
                // The match is exact and case-sensitive; a null or unknown id falls through to
                // return null.
                if (list[i].Id == id) return list[i];
            }

            return null;
        }

        private static void Build()
        {
            var list = new List<ItemDefinition>();
            // Component prices are the credit given when a recipe consumes them, e.g. 450 off for
            // each Amplifying Tome owned.
            list.Add(new ItemDefinition { Id = "amp_tome", DisplayName = "Amplifying Tome", Summary = "+18 AP", Tier = ItemTier.Component, BaseCost = 450, FlatAp = 18f });
            list.Add(new ItemDefinition { Id = "boots", DisplayName = "Boots of Speed", Summary = "+0.8 Move Speed", Tier = ItemTier.Component, BaseCost = 350, FlatMoveSpeed = 0.8f });
            list.Add(new ItemDefinition { Id = "glowing_mote", DisplayName = "Glowing Mote", Summary = "+8 Ability Haste", Tier = ItemTier.Component, BaseCost = 350, FlatAbilityHaste = 8f });
            list.Add(new ItemDefinition { Id = "ruby_crystal", DisplayName = "Ruby Crystal", Summary = "+120 Max HP", Tier = ItemTier.Component, BaseCost = 450, FlatMaxHp = 120f });

            // Dark Seal has no recipe and carries the DarkSealGlory passive, which
            // InventoryManager turns into kill-based AP stacks.
            list.Add(new ItemDefinition { Id = "dark_seal", DisplayName = "Dark Seal", Summary = "+12 AP, +40 HP. Gains +2.5 AP per 5 kills (max 10 stacks).", Tier = ItemTier.Component, BaseCost = 450, FlatAp = 12f, FlatMaxHp = 40f, UniquePassive = ItemUniquePassive.DarkSealGlory });
            // Sorcerer's Shoes costs 1300 - 350 = 950 before discount when Boots of Speed are
            // owned.
            list.Add(new ItemDefinition { Id = "sorc_shoes", DisplayName = "Sorcerer's Shoes", Summary = "+1.5 Move Speed, +12 Magic Pen", Tier = ItemTier.Boots, BaseCost = 1300, RecipeComponentIds = new[] { "boots" }, FlatMoveSpeed = 1.5f, FlatMagicPen = 12f });
            list.Add(new ItemDefinition { Id = "ionian_boots", DisplayName = "Ionian Boots", Summary = "+1.4 Move Speed, +16 Ability Haste", Tier = ItemTier.Boots, BaseCost = 1250, RecipeComponentIds = new[] { "boots", "glowing_mote" }, FlatMoveSpeed = 1.4f, FlatAbilityHaste = 16f });
            list.Add(new ItemDefinition { Id = "ludens_companion", DisplayName = "Luden's Companion", Summary = "+70 AP, +18 Haste. Spells launch arcane echo bolts (3.5s CD).", Tier = ItemTier.Legendary, BaseCost = 2300, RecipeComponentIds = new[] { "amp_tome", "glowing_mote" }, FlatAp = 70f, FlatAbilityHaste = 18f, UniquePassive = ItemUniquePassive.LudensEcho });
            // Both components are Amplifying Tome, so with two tomes owned the price is 3100 - 900
            // = 2200 before discount; this is the only catalogue item with PercentAp.
            list.Add(new ItemDefinition { Id = "rabadon_deathcap", DisplayName = "Rabadon's Deathcap", Summary = "+98 AP, +30% Total Ability Power.", Tier = ItemTier.Legendary, BaseCost = 3100, RecipeComponentIds = new[] { "amp_tome", "amp_tome" }, FlatAp = 98f, PercentAp = 0.30f, UniquePassive = ItemUniquePassive.RabadonOpus });
            list.Add(new ItemDefinition { Id = "shadowflame", DisplayName = "Shadowflame", Summary = "+80 AP, +13 Magic Pen. Spells crit (+22%) under 35% HP.", Tier = ItemTier.Legendary, BaseCost = 2700, RecipeComponentIds = new[] { "amp_tome" }, FlatAp = 80f, FlatMagicPen = 13f, UniquePassive = ItemUniquePassive.ShadowflameCrit });
            list.Add(new ItemDefinition { Id = "lich_bane", DisplayName = "Lich Bane", Summary = "+72 AP, +15 Haste, +0.7 Speed. Spells empower next Basic (1.6s CD).", Tier = ItemTier.Legendary, BaseCost = 2350, RecipeComponentIds = new[] { "amp_tome", "glowing_mote" }, FlatAp = 72f, FlatAbilityHaste = 15f, FlatMoveSpeed = 0.7f, UniquePassive = ItemUniquePassive.LichBaneSpellblade });
            list.Add(new ItemDefinition { Id = "rylais_scepter", DisplayName = "Rylai's Crystal Scepter", Summary = "+60 AP, +250 HP. All spells chill & slow hordes by 28%.", Tier = ItemTier.Legendary, BaseCost = 2150, RecipeComponentIds = new[] { "amp_tome", "ruby_crystal" }, FlatAp = 60f, FlatMaxHp = 250f, UniquePassive = ItemUniquePassive.RylaiChill });
            list.Add(new ItemDefinition { Id = "cosmic_drive", DisplayName = "Cosmic Drive", Summary = "+60 AP, +190 HP, +20 Haste, +0.9 Speed. Spell hits boost speed.", Tier = ItemTier.Legendary, BaseCost = 2500, RecipeComponentIds = new[] { "ruby_crystal", "glowing_mote" }, FlatAp = 60f, FlatMaxHp = 190f, FlatAbilityHaste = 20f, FlatMoveSpeed = 0.9f, UniquePassive = ItemUniquePassive.CosmicDance });
            list.Add(new ItemDefinition { Id = "stormsurge", DisplayName = "Stormsurge", Summary = "+76 AP, +11 Pen, +0.8 Speed. Heavy bursts trigger lightning AoE (5s CD).", Tier = ItemTier.Legendary, BaseCost = 2600, RecipeComponentIds = new[] { "amp_tome", "boots" }, FlatAp = 76f, FlatMagicPen = 11f, FlatMoveSpeed = 0.8f, UniquePassive = ItemUniquePassive.StormsurgeSquall });
            list.Add(new ItemDefinition { Id = "banshees_veil", DisplayName = "Banshee's Veil", Summary = "+66 AP, +190 HP. Spell Shield blocking 1 hit every 26s.", Tier = ItemTier.Legendary, BaseCost = 2500, RecipeComponentIds = new[] { "amp_tome", "ruby_crystal" }, FlatAp = 66f, FlatMaxHp = 190f, UniquePassive = ItemUniquePassive.BansheeAnnul });

            // Assigned only after every entry is added.
            _all = list;
        }
    }
}
