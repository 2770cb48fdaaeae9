using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// ScriptableObject representing a custom skin's User Interface presentation profile.
    /// Contains alternative screen portraits, loading-screen thumbnails, custom spell icons,
    /// and custom minimap chevron markers. Null fields seamlessly fall back to bound vanilla champion assets.
    /// </summary>
    [CreateAssetMenu(fileName = "Skin_UiProfile", menuName = "MellaLix/Skins/UI Profile")]
    public class SkinUiProfileSO : ScriptableObject
    {
        [Header("Portraits & Selector Card")]
        public Sprite PortraitSprite;
        public Sprite SkinThumbnailSprite;

        [Header("Optional HUD & Minimap Overrides")]
        public Sprite MinimapChevronSprite;
        public Color UiAccentColor = ArtBible.ShadowPurple;

        /// <summary>
        /// Resolves the champion's selection screen portrait, defaulting to the vanilla profile if not defined.
        /// </summary>
        public Sprite ResolvePortrait(SkinUiProfileSO vanillaFallback)
        {
            if (PortraitSprite != null)
            {
                return PortraitSprite;
            }

            return vanillaFallback != null ? vanillaFallback.PortraitSprite : null;
        }

        /// <summary>
        /// Resolves the loading screen skin thumbnail, with fallback options.
        /// </summary>
        public Sprite ResolveThumbnail(SkinUiProfileSO vanillaFallback)
        {
            if (SkinThumbnailSprite != null)
            {
                return SkinThumbnailSprite;
            }

            if (PortraitSprite != null)
            {
                return PortraitSprite;
            }

            if (vanillaFallback != null)
            {
                return vanillaFallback.SkinThumbnailSprite != null
                    ? vanillaFallback.SkinThumbnailSprite
                    : vanillaFallback.PortraitSprite;
            }

            return null;
        }

        /// <summary>
        /// Resolves the minimap player chevron sprite, falling back to vanilla chevron.
        /// </summary>
        public Sprite ResolveMinimapChevron(SkinUiProfileSO vanillaFallback)
        {
            if (MinimapChevronSprite != null)
            {
                return MinimapChevronSprite;
            }

            return vanillaFallback != null ? vanillaFallback.MinimapChevronSprite : null;
        }

        /// <summary>
        /// Resolves an explicit spell ability icon override.
        /// </summary>
        public Sprite ResolveSpellIcon(int slotIndex, SkinUiProfileSO vanillaFallback)
        {
            // A negative or out-of-range index, or a null entry, falls through to the fallback.
            if (slotIndex >= 0 && SpellIconOverrides != null && slotIndex < SpellIconOverrides.Length &&
                SpellIconOverrides[slotIndex] != null)
            {
                return SpellIconOverrides[slotIndex];
            }

            // A null entry in the fallback array is returned as is. A fallback that is this same
            // profile is skipped.
            if (vanillaFallback != null && vanillaFallback != this && slotIndex >= 0 &&
                vanillaFallback.SpellIconOverrides != null && slotIndex < vanillaFallback.SpellIconOverrides.Length)
            {
                return vanillaFallback.SpellIconOverrides[slotIndex];
            }

            return null;
        }

        /// <summary>
        /// Indexed by spell slot. It is empty by default, so every lookup goes to the fallback.
        /// </summary>
        public Sprite[] SpellIconOverrides = System.Array.Empty<Sprite>();
    }
}
