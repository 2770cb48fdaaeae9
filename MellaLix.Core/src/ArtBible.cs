using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Shared color palette for the arena, combat effects, HUD and menus.
    /// </summary>
    public static class ArtBible
    {
        // -- Rift environment palette -------------------------------------------
        public static readonly Color RiftGrass = Hex(0x3D7A4E);         // arena grass
        public static readonly Color RiftStone = Hex(0xC6B694);         // weathered sandstone
        public static readonly Color RiftRiver = Hex(0x2EA6B8);         // shallow teal river
        public static readonly Color RiftShadowBounce = Hex(0x283854);  // cool bounce between trees
        public static readonly Color RiftSunKey = Hex(0xFFF0D4);        // warm sun key light

        // Procedural sky gradient.
        public static readonly Color RiftSkyTop = Hex(0x2A4D6E);        // sky gradient top
        public static readonly Color RiftSkyHorizon = Hex(0x7DA8B5);    // sky gradient horizon

        public static readonly Color RiftGroundAmbient = Hex(0x2A2334); // ground ambient

        public static readonly Color FountainCyan   = Hex(0x52E0F8);   // healing fountain
        public static readonly Color ShadowPurple   = Hex(0x7B3FE4);   // obelisk glow
        public static readonly Color ShadowDeep     = Hex(0x2E1454);   // ritual ring
        public static readonly Color DoomCyan       = Hex(0x38E8FF);   // healing pulse
        public static readonly Color GloomMagenta   = Hex(0xE044B8);
        public static readonly Color DangerRed      = Hex(0xE83B48);   // incoming hits
        public static readonly Color TelegraphOrange= Hex(0xF57C36);   // spell windup
        public static readonly Color GoldCoin       = Hex(0xF6C945);   // gold / bounty
        public static readonly Color XpOrb          = Hex(0x5CE698);   // XP crystal
        public static readonly Color ShieldCyan     = Hex(0x7EE8FA);   // ward/shield
        public static readonly Color HealthGreen    = Hex(0x42D66A);   // healing only

        // -- HUD & Menus ---------------------------------------------------------
        public static readonly Color UiPanelDark  = new Color(0.06f, 0.08f, 0.13f, 0.92f);
        public static readonly Color UiPanelMid   = new Color(0.11f, 0.14f, 0.22f, 0.95f);
        public static readonly Color UiScrim      = new Color(0.04f, 0.05f, 0.10f, 0.72f);
        public static readonly Color UiGoldTrim   = Hex(0xC89B3C);
        public static readonly Color UiTextLight  = Hex(0xF0E6D2);
        public static readonly Color UiTextMuted  = Hex(0xA09B8C);

        // Gilded bronze unit frames & sigil medallions.
        public static readonly Color BronzeBright = Hex(0xF0CE7A);     // raised highlights
        /// <summary>
        /// BronzeMid matches UiGoldTrim and BronzeShadow matches BronzeDark, but they are separate
        /// fields. Changing one does not change its twin.
        /// </summary>
        public static readonly Color BronzeMid    = Hex(0xC89B3C);
        public static readonly Color BronzeDark   = Hex(0x7A5820);
        public static readonly Color BronzeDeep   = Hex(0x3E2B0E);
        public static readonly Color BronzeShadow = Hex(0x7A5820);     // engraved shadow line

        // Vex plum tones.
        public static readonly Color VexPlumDark   = Hex(0x170B24);
        public static readonly Color VexPlumMid    = Hex(0x2B1440);
        public static readonly Color VexPlumAccent = Hex(0x5A2D82);
        /// <summary>
        /// Same value as VexPlumAccent, set separately.
        /// </summary>
        public static readonly Color VexPlumGlow   = Hex(0x5A2D82);

        // -- Parchment / Stone ------------------------------------------------
        public static readonly Color ParchmentIvory = Hex(0xF3E7CC);
        // -- Augment rarity frames ----------------------------------------------
        public static readonly Color RarityCommon = Hex(0x8FA8BE);
        public static readonly Color RarityRare   = Hex(0x3E9CF5);
        public static readonly Color RarityEpic   = Hex(0xB852F5);

        /// <summary>
        /// Reads 0xRRGGBB, ignores any higher bits and always sets alpha to 1. Example: 0xFF8000
        /// gives (1, 0.502, 0, 1).
        /// </summary>
        private static Color Hex(int rgb)
        {
            float r = ((rgb >> 16) & 0xFF) / 255f;
            float g = ((rgb >> 8) & 0xFF) / 255f;
            float b = ((rgb) & 0xFF) / 255f;
            return new Color(r, g, b, 1f);
        }
    }
}
