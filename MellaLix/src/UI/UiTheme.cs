using System.Collections.Generic;
using TMPro;
using UnityEngine;
using MellaLix.Core;

namespace MellaLix.UI
{
    /// <summary>
    /// The UI's art direction: gilded bronze on obsidian and Vex plum, parchment text. Colours
    /// shared with the rest of the game come from ArtBible. Sprites load once from Resources/UI
    /// and are null when the art is not there; every caller has its own fallback.
    /// </summary>
    public static class UiTheme
    {
        // ── Palette ──────────────────────────────────────────────────────
        public static Color BronzeBright => ArtBible.BronzeBright;
        public static Color BronzeMid => ArtBible.BronzeMid;
        public static Color BronzeDark => ArtBible.BronzeDark;
        public static Color VexPlumDark => ArtBible.VexPlumDark;
        public static Color VexPlumMid => ArtBible.VexPlumMid;
        public static Color VexPlumAccent => ArtBible.VexPlumAccent;
        public static Color ParchmentIvory => ArtBible.ParchmentIvory;
        public static Color ParchmentMuted => ArtBible.UiTextMuted;
        public static Color WarmCream => ArtBible.UiTextLight;
        public static Color ObsidianInlay => ArtBible.UiPanelDark;
        public static Color ObsidianScrim => ArtBible.UiScrim;
        public static Color BossCrimson => ArtBible.DangerRed;
        public static Color LiquidEmerald => ArtBible.HealthGreen;

        /// <summary>Pale gilt for secondary labels, key caps and rules (#E5CB91).</summary>
        public static readonly Color ChampagneGold = new Color(0.898f, 0.796f, 0.569f, 1f);
        /// <summary>Doom resource fill.</summary>
        public static readonly Color ArcaneDoomViolet = new Color(0.60f, 0.36f, 0.96f, 1f);
        /// <summary>Experience fill.</summary>
        public static readonly Color ArcaneXpBlue = new Color(0.31f, 0.66f, 0.95f, 1f);
        /// <summary>Cyan gaze on the keyboard / gamepad focused control.</summary>
        public static readonly Color FocusGlow = new Color(0.52f, 0.90f, 1f, 1f);

        /// <summary>
        /// Anchor rectangles inside the authored chrome, shared by the art and its fallbacks.
        /// </summary>
        public static class ChromeMetrics
        {
            // Overhead bar (158 x 39.5): level badge on the left, HP over Doom on the right.
            public static readonly Vector2 OverheadLevelMin = new Vector2(0f, 0f);
            public static readonly Vector2 OverheadLevelMax = new Vector2(0.25f, 1f);
            public static readonly Vector2 OverheadHpMin = new Vector2(0.27f, 0.44f);
            public static readonly Vector2 OverheadHpMax = new Vector2(0.975f, 0.9f);
            public static readonly Vector2 OverheadDoomMin = new Vector2(0.27f, 0.12f);
            public static readonly Vector2 OverheadDoomMax = new Vector2(0.975f, 0.34f);

            // Map window inside the minimap bezel.
            public static readonly Vector2 MinimapApertureMin = new Vector2(0.075f, 0.075f);
            public static readonly Vector2 MinimapApertureMax = new Vector2(0.925f, 0.925f);
        }

        // ── Sprites (Resources/UI/<name>) ────────────────────────────────
        public static Sprite ButtonDarkActionCancelSliced => Load(nameof(ButtonDarkActionCancelSliced));
        public static Sprite ButtonGoldActionApplySliced => Load(nameof(ButtonGoldActionApplySliced));
        public static Sprite ButtonHeroPlayRibbon => Load(nameof(ButtonHeroPlayRibbon));
        public static Sprite DropdownPillFrame => Load(nameof(DropdownPillFrame));

        public static Sprite FillBarGlossNeutral => Load(nameof(FillBarGlossNeutral));
        public static Sprite FillHpEmerald7C => Load(nameof(FillHpEmerald7C));
        public static Sprite FillLiquidGloss => Load(nameof(FillLiquidGloss));

        public static Sprite FrameAbilitySocket7C => Load(nameof(FrameAbilitySocket7C));
        public static Sprite FrameAbilitySocketDoomReady => Load(nameof(FrameAbilitySocketDoomReady));
        public static Sprite FrameBannerPlaque => Load(nameof(FrameBannerPlaque));
        public static Sprite FrameBarGauge => Load(nameof(FrameBarGauge));
        public static Sprite FrameButtonPrimary => Load(nameof(FrameButtonPrimary));
        public static Sprite FrameButtonSecondary => Load(nameof(FrameButtonSecondary));
        public static Sprite FrameCeremonialToast7C => Load(nameof(FrameCeremonialToast7C));
        public static Sprite FrameChampionHpBarSliced => Load(nameof(FrameChampionHpBarSliced));
        public static Sprite FrameCircleGearBtn => Load(nameof(FrameCircleGearBtn));
        public static Sprite FrameConsoleBottom => Load(nameof(FrameConsoleBottom));
        public static Sprite FrameDoomResourceBarSliced => Load(nameof(FrameDoomResourceBarSliced));
        public static Sprite FrameFountainPill7CSliced => Load(nameof(FrameFountainPill7CSliced));
        public static Sprite FrameHudCornerBadge => Load(nameof(FrameHudCornerBadge));
        public static Sprite FrameItemRackSlot => Load(nameof(FrameItemRackSlot));
        public static Sprite FrameKeycap7CSliced => Load(nameof(FrameKeycap7CSliced));
        public static Sprite FrameMinimapBezel => Load(nameof(FrameMinimapBezel));
        public static Sprite FrameMinimapBezel7C => Load(nameof(FrameMinimapBezel7C));
        public static Sprite FrameMinimapClassic => Load(nameof(FrameMinimapClassic));
        public static Sprite FrameSettingsGlassPaneSliced => Load(nameof(FrameSettingsGlassPaneSliced));
        public static Sprite FrameSocketItem => Load(nameof(FrameSocketItem));
        public static Sprite FrameSocketSpell => Load(nameof(FrameSocketSpell));
        public static Sprite FrameTopRightPill => Load(nameof(FrameTopRightPill));
        public static Sprite FrameVexOverheadBar => Load(nameof(FrameVexOverheadBar));
        public static Sprite FrameWaveCrest7C => Load(nameof(FrameWaveCrest7C));
        public static Sprite FrameWindowOrnateSliced => Load(nameof(FrameWindowOrnateSliced));

        public static Sprite HudConsoleUnified => Load(nameof(HudConsoleUnified));
        public static Sprite HudWaveBanner => Load(nameof(HudWaveBanner));

        public static Sprite IconHudCoin => Load(nameof(IconHudCoin));
        public static Sprite IconHudGear => Load(nameof(IconHudGear));
        public static Sprite IconHudShop => Load(nameof(IconHudShop));
        public static Sprite IconHudWaveCrest => Load(nameof(IconHudWaveCrest));
        public static Sprite IconMenuQuit => Load(nameof(IconMenuQuit));
        public static Sprite IconMenuSettings => Load(nameof(IconMenuSettings));
        public static Sprite IconMenuSkins => Load(nameof(IconMenuSkins));
        public static Sprite IconMenuTrophy => Load(nameof(IconMenuTrophy));
        public static Sprite IconMinimapDot => Load(nameof(IconMinimapDot));
        public static Sprite IconMinimapVexArrow => Load(nameof(IconMinimapVexArrow));
        public static Sprite IconMmBossCrest => Load(nameof(IconMmBossCrest));
        public static Sprite IconMmEliteCrest => Load(nameof(IconMmEliteCrest));
        public static Sprite IconMmFountain => Load(nameof(IconMmFountain));
        public static Sprite IconMmInhibitor => Load(nameof(IconMmInhibitor));
        public static Sprite IconMmNexus => Load(nameof(IconMmNexus));
        public static Sprite IconMmPitBaron => Load(nameof(IconMmPitBaron));
        public static Sprite IconMmPitDragon => Load(nameof(IconMmPitDragon));
        public static Sprite IconMmTurret => Load(nameof(IconMmTurret));
        public static Sprite IconMmVexChevron => Load(nameof(IconMmVexChevron));
        public static Sprite IconStatAP => Load(nameof(IconStatAP));
        public static Sprite IconStatArmor => Load(nameof(IconStatArmor));
        public static Sprite IconStatHaste => Load(nameof(IconStatHaste));
        public static Sprite IconStatSpeed => Load(nameof(IconStatSpeed));

        public static Sprite MainMenuArchOverlay => Load(nameof(MainMenuArchOverlay));
        public static Sprite MinimapRift => Load(nameof(MinimapRift));
        public static Sprite MinimapRiftPainted => Load(nameof(MinimapRiftPainted));
        public static Sprite PortraitVex => Load(nameof(PortraitVex));

        public static Sprite SkinsGalleryArchFrame => Load(nameof(SkinsGalleryArchFrame));
        public static Sprite SkinsGalleryBackdropSanctum => Load(nameof(SkinsGalleryBackdropSanctum));
        public static Sprite SkinsGalleryCardFrame => Load(nameof(SkinsGalleryCardFrame));
        public static Sprite SkinsGalleryCardFrameSliced => Load(nameof(SkinsGalleryCardFrameSliced));
        public static Sprite SkinsGalleryLockMedallion => Load(nameof(SkinsGalleryLockMedallion));

        /// <summary>
        /// The fallback disc for markers, rings and medallions. Made in code when its art is
        /// missing, so it is never null.
        /// </summary>
        public static Sprite CircleSprite
        {
            get
            {
                Sprite art = Load(nameof(CircleSprite));
                if (art != null)
                    return art;
                if (_circleFallback == null)
                    _circleFallback = CreateCircleSprite(64);
                return _circleFallback;
            }
        }

        // ── Materials ────────────────────────────────────────────────────
        /// <summary>Metallic sheen for the hero ribbon; null when the shader is missing.</summary>
        public static Material SheenMaterial
        {
            get
            {
                if (!_sheenTried)
                {
                    _sheenTried = true;
                    _sheenMaterial = CreateMaterial("MellaLix/OrnateMetallicUI", "UiSheen");
                }
                return _sheenMaterial;
            }
        }

        /// <summary>
        /// Shared fog overlay for the minimap. RiftMinimapUI copies it and sets _MapHalfExtent on
        /// its copy. Null when the shader is missing.
        /// </summary>
        public static Material MinimapFogMaterial
        {
            get
            {
                if (!_fogTried)
                {
                    _fogTried = true;
                    _fogMaterial = CreateMaterial("MellaLix/MinimapFogOverlay", "MinimapFogOverlay");
                }
                return _fogMaterial;
            }
        }

        // ── Text style ───────────────────────────────────────────────────
        /// <summary>
        /// Bold, widely tracked capitals in the manner of an engraved plate. Gold also sets the
        /// bronze highlight colour; otherwise the colour is left as it is. Small keeps the
        /// tracking tight for short labels. Callers may adjust spacing afterwards.
        /// </summary>
        public static void ApplyEngravedSerifStyle(TextMeshProUGUI text, bool gold = false, bool small = false)
        {
            if (text == null)
                return;
            text.fontStyle |= FontStyles.Bold;
            text.characterSpacing = small ? 1.2f : 2.4f;
            if (gold)
                text.color = BronzeBright;
        }

        // ── Icons ────────────────────────────────────────────────────────
        private static readonly string[] SpellIconNames =
        {
            "IconSpellQ", "IconSpellW", "IconSpellE", "IconSpellR", "IconSpellDash", "IconSpellPotion",
        };

        /// <summary>Slots 0-3 are Q W E R, 4 the dash and 5 the potion. Null without art.</summary>
        public static Sprite GetSpellIcon(int slot)
        {
            if (slot < 0 || slot >= SpellIconNames.Length)
                return null;
            return Load(SpellIconNames[slot]);
        }

        public static Sprite GetItemIcon(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
                return null;
            return Load("IconItem_" + itemId);
        }

        /// <summary>
        /// The rarity's own emblem if there is one, else the archetype's. Null without art.
        /// </summary>
        public static Sprite GetAugmentEmblem(AugmentArchetype archetype, AugmentRarity rarity)
        {
            Sprite emblem = Load("IconAugment_" + archetype + "_" + rarity);
            return emblem != null ? emblem : Load("IconAugment_" + archetype);
        }

        // ── Loading ──────────────────────────────────────────────────────
        // Misses are cached too, so each name is looked up once.
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>();
        private static Sprite _circleFallback;
        private static Material _sheenMaterial;
        private static Material _fogMaterial;
        private static bool _sheenTried;
        private static bool _fogTried;

        private static Sprite Load(string name)
        {
            if (!SpriteCache.TryGetValue(name, out Sprite sprite))
            {
                sprite = Resources.Load<Sprite>("UI/" + name);
                SpriteCache[name] = sprite;
            }
            return sprite;
        }

        private static Material CreateMaterial(string shaderName, string materialName)
        {
            Shader shader = Shader.Find(shaderName);
            if (shader == null)
                return null;
            return new Material(shader) { name = materialName };
        }

        private static Sprite CreateCircleSprite(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "UiCircle";
            float c = size * 0.5f;
            float radius = c - 1f;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance from the pixel centre; the last pixel of the rim is blended for a
                    // soft edge.
                    float dx = x + 0.5f - c;
                    float dy = y + 0.5f - c;
                    float a = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
