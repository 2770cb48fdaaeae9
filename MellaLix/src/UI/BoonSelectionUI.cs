/*
 * Builds a three-card modal for choosing one augment, fills it for each offer, and reports the
 * pick through a callback. Build must run once first: it creates the whole hierarchy under a
 * full-screen backdrop and leaves it hidden. Show stores the choice list and callback, hides
 * unused cards, tints each shown card from its rarity, fills its text, wires navigation between
 * the shown cards and activates the modal. A pick comes from a card click or, while the modal is
 * open, from the digit keys 1–3 polled in Update. Both paths end in Pick, which checks the index,
 * hides the modal and then invokes the stored callback.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using MellaLix.Core;

namespace MellaLix.UI
{
    public class BoonSelectionUI : MonoBehaviour
    {
        private GameObject _root;
        /// <summary>
        /// These arrays run in parallel, each with one entry per card slot 0–2. Build fills every
        /// entry and Show reads them by the same slot number as the choice list, so their length
        /// must stay equal to the loop bounds and the three digit keys. Until Build runs the
        /// entries are null, so calling Show first throws on _cardGlows[i].
        /// </summary>
        private readonly Button[] _cards = new Button[3];
        private readonly Image[] _cardGlows = new Image[3];
        private readonly Image[] _crestBanners = new Image[3];
        private readonly Image[] _emblemFrames = new Image[3];
        private readonly Image[] _emblemIcons = new Image[3];
        private readonly TextMeshProUGUI[] _titles = new TextMeshProUGUI[3];
        private readonly TextMeshProUGUI[] _archetypeTags = new TextMeshProUGUI[3];
        private readonly TextMeshProUGUI[] _rarities = new TextMeshProUGUI[3];
        private readonly TextMeshProUGUI[] _descs = new TextMeshProUGUI[3];
        private readonly TextMeshProUGUI[] _hints = new TextMeshProUGUI[3];
        private TextMeshProUGUI _subtitle;

        /// <summary>
        /// Show stores the caller's list by reference and Pick reads it later, so changes the
        /// caller makes to the list after Show affect which augment a pick returns.
        /// </summary>
        private List<AugmentDefinition> _currentChoices;
        private Action<AugmentDefinition> _onChosen;

        /// <summary>
        /// False before Build has created _root and after Hide; Update uses it to ignore digit keys
        /// while the modal is closed.
        /// </summary>
        public bool IsOpen => _root != null && _root.activeSelf;

        public void Build(Transform parent)
        {
            // Each card spans 408 units across and runs from 310 below the centre up to 232 above
            // it, so the cards sit lower than the screen centre.
            const float panelWidth = 408f;
            const float panelHalfHeight = 310f;
            var backdrop = UiFactory.CreatePanel("BoonModal", parent, UiTheme.ObsidianScrim,
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, raycast: false);
            _root = backdrop.gameObject;

            // Declarative illuminated plaque behind the header; the title
            // sits on this single authored backplate.
            var boonHeaderPlaque = UiFactory.CreateBannerPlaque(
                "HeaderPlaque", backdrop,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(-330f, -124f),
                new Vector2(330f, -34f),
                bandThickness: 90f);

            var header = UiFactory.CreateText("Header", boonHeaderPlaque, "SHADOW AUGMENT", 38f, UiTheme.BronzeBright, TextAlignmentOptions.Center, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(header, gold: true);
            header.textWrappingMode = TextWrappingModes.NoWrap;
            header.rectTransform.offsetMin = new Vector2(56f, 6f);
            header.rectTransform.offsetMax = new Vector2(-56f, -6);
            UiFactory.CreateDiamondHairline("BoonHeaderDiv", backdrop,
                new Vector2(0.32f, 1f), new Vector2(0.68f, 1f),
                new Vector2(0f, -138f), new Vector2(0f, -136.5f), size: 0.5f);

            _subtitle = UiFactory.CreateText("Sub", backdrop, "CHOOSE YOUR RELIC  •  [1]  [2]  [3]", 18.5f, UiTheme.ParchmentIvory, TextAlignmentOptions.Top, FontStyles.Bold);
            _subtitle.characterSpacing = 2f;
            _subtitle.textWrappingMode = TextWrappingModes.NoWrap;
            _subtitle.rectTransform.offsetMax = new Vector2(0f, -148f);

            var gateFrame = UiTheme.FrameWindowOrnateSliced;
            for (int i = 0; i < 3; i++)
            {
                // C# shares a single for-loop variable across all iterations, so the click lambda
                // needs this per-iteration copy. Capturing i directly would make every card call
                // Pick(3), which Pick rejects.
                int idx = i;
                // Card centres sit 448 apart, which leaves a 40-unit gap between 408-wide cards:
                // i=0 gives -448, i=1 gives 0 and i=2 gives 448.
                float xPos = (i - 1) * (panelWidth + 40f);
                // Rarity-authoritative glow. The card is a close-up of the
                // relic: this aura reads at card scale behind the authored
                // ornate frame.
                var glowPanel = UiFactory.CreatePanel($"CardGlow_{i}", backdrop, ArtBible.RarityEpic,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(xPos - panelWidth / 2, -panelHalfHeight), new Vector2(xPos + panelWidth / 2, 232f),
                    raycast: false);
                _cardGlows[i] = glowPanel.GetComponent<Image>();
                // When the ornate frame sprite exists, the glow uses it as a sliced image so the
                // border keeps its size at card scale. Otherwise the glow stays a plain tinted
                // panel.
                if (gateFrame != null)
                {
                    _cardGlows[i].sprite = gateFrame;
                    _cardGlows[i].type = Image.Type.Sliced;
                }

                // Declarative authored card — the relic's own frame. Hover /
                // press / disabled states swap among authored variants; no
                // programmatic recoloring of a relic relicario.
                var btn = UiFactory.CreateOrnateButton($"CardBtn_{i}", glowPanel, "",
                    isPrimary: false, fontSize: 20f, onClick: () => Pick(idx), presentation: false);
                var btnRect = btn.GetComponent<RectTransform>();
                btnRect.anchorMin = Vector2.zero;
                btnRect.anchorMax = Vector2.one;
                btnRect.offsetMin = new Vector2(5f, 5f);
                btnRect.offsetMax = new Vector2(-5f, -5f);
                var boonCardImage = btn.GetComponent<Image>();
                if (boonCardImage != null && gateFrame != null)
                {
                    boonCardImage.sprite = gateFrame;
                    // Sliced mode is used only when the sprite has a border. A sprite without one
                    // falls back to Simple, which stretches the whole image.
                    boonCardImage.type = gateFrame.border.sqrMagnitude > 0.01f
                        ? Image.Type.Sliced
                        : Image.Type.Simple;
                    boonCardImage.color = Color.white;
                }
                _cards[i] = btn;

                // Illuminated vellum work surface inside the frame.
                var artSurface = UiFactory.CreatePanel("CardInlay", btnRect,
                    new Color(UiTheme.VexPlumDark.r, UiTheme.VexPlumDark.g, UiTheme.VexPlumDark.b,
                        gateFrame != null ? 0f : 0.88f),
                    Vector2.zero, Vector2.one, new Vector2(26f, 26f), new Vector2(-26f, -26f), raycast: false);
                artSurface.GetComponent<Image>().raycastTarget = false;

                // Top crest plaque carrying the rarity word.
                var crestBanner = UiFactory.CreateBannerPlaque("RarityBanner", artSurface,
                    new Vector2(0.16f, 1f), new Vector2(0.84f, 1f),
                    new Vector2(0f, -52f), new Vector2(0f, -8f), bandThickness: 44f);
                _crestBanners[i] = crestBanner.GetComponent<Image>();
                _rarities[i] = UiFactory.CreateText("Rarity", crestBanner, "EPIC", 15f, ArtBible.RarityEpic,
                    TextAlignmentOptions.Center, FontStyles.Bold);
                _rarities[i].characterSpacing = 3f;
                _rarities[i].textWrappingMode = TextWrappingModes.NoWrap;
                // Auto-sizing between 11 and 15 lets longer crest words such as "EPIC KEYSTONE"
                // fit on one line, since wrapping is turned off.
                _rarities[i].enableAutoSizing = true;
                _rarities[i].fontSizeMin = 11f;
                _rarities[i].fontSizeMax = 15f;
                _rarities[i].rectTransform.offsetMin = new Vector2(28f, 2f);
                _rarities[i].rectTransform.offsetMax = new Vector2(-28f, -2f);

                // Reliquary socket holding the relic's authored role emblem.
                var socketRect = UiFactory.CreateOrnatePanel("EmblemSocket", artSurface,
                    UiTheme.FrameSocketItem, Color.white, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(-46f, -154f), new Vector2(46f, -62f), raycast: true);
                // Show tints this socket Image per rarity; its raycast is turned off after
                // creation.
                _emblemFrames[i] = socketRect.GetComponent<Image>();
                _emblemFrames[i].raycastTarget = false;
                var emblemGo = new GameObject("EmblemIcon");
                emblemGo.transform.SetParent(socketRect, false);
                var emblemRect = emblemGo.AddComponent<RectTransform>();
                // The emblem is inset to 10–90% of the socket, and preserveAspect keeps glyphs
                // from stretching. Show assigns its sprite.
                emblemRect.anchorMin = new Vector2(0.1f, 0.1f);
                emblemRect.anchorMax = new Vector2(0.9f, 0.9f);
                emblemRect.offsetMin = Vector2.zero;
                emblemRect.offsetMax = Vector2.zero;
                var emblemImage = emblemGo.AddComponent<Image>();
                emblemImage.raycastTarget = false;
                emblemImage.preserveAspect = true;
                _emblemIcons[i] = emblemImage;

                _titles[i] = UiFactory.CreateText("Title", artSurface, "Augment", 25f, UiTheme.BronzeBright, TextAlignmentOptions.Center, FontStyles.Bold);
                UiTheme.ApplyEngravedSerifStyle(_titles[i], gold: true);
                _titles[i].enableAutoSizing = true;
                _titles[i].fontSizeMin = 18f;
                _titles[i].fontSizeMax = 25f;
                // The card's text rows stack downward from the top edge without overlap: title
                // from -158 to -200, archetype tag from -200 to -224, divider at -231 to -234, and
                // description from -244. The description's lower edge stays 74 above the bottom,
                // clearing the hint plaque at 14–56. Moving one row means shifting its neighbours.
                _titles[i].rectTransform.anchorMin = new Vector2(0f, 1f);
                _titles[i].rectTransform.anchorMax = new Vector2(1f, 1f);
                _titles[i].rectTransform.offsetMin = new Vector2(16f, -200f);
                _titles[i].rectTransform.offsetMax = new Vector2(-16f, -158f);

                // Pre-pick naming: the player should know what a relic is
                // and which archetype it belongs to BEFORE committing to it.
                _archetypeTags[i] = UiFactory.CreateText("ArchetypeTag", artSurface, "SPELLCRAFT • RANK 1/3", 13.5f, UiTheme.ChampagneGold,
                    TextAlignmentOptions.Center, FontStyles.Bold);
                _archetypeTags[i].characterSpacing = 1.6f;
                _archetypeTags[i].textWrappingMode = TextWrappingModes.NoWrap;
                _archetypeTags[i].rectTransform.anchorMin = new Vector2(0f, 1f);
                _archetypeTags[i].rectTransform.anchorMax = new Vector2(1f, 1f);
                _archetypeTags[i].rectTransform.offsetMin = new Vector2(16f, -224f);
                _archetypeTags[i].rectTransform.offsetMax = new Vector2(-16f, -200f);

                UiFactory.CreateDivider("CardDiv", artSurface,
                    new Vector2(0.16f, 1f), new Vector2(0.84f, 1f),
                    new Vector2(0f, -234f), new Vector2(0f, -231f));

                _descs[i] = UiFactory.CreateText("Desc", artSurface, "Description", 19f, UiTheme.ParchmentIvory, TextAlignmentOptions.Center, FontStyles.Normal);
                _descs[i].lineSpacing = 4.5f;
                _descs[i].enableAutoSizing = true;
                _descs[i].fontSizeMin = 14f;
                _descs[i].fontSizeMax = 19.5f;
                _descs[i].rectTransform.offsetMin = new Vector2(20f, 74f);
                _descs[i].rectTransform.offsetMax = new Vector2(-20f, -244f);

                // Pick-action plaque — a declarative hint panel, not a
                // free-floating "PRESS [1]" label stranded over empty frame.
                var hintRect = UiFactory.CreateOrnatePanel("HintPlaque", artSurface,
                    UiTheme.FrameButtonSecondary, Color.white, new Vector2(0.16f, 0f), new Vector2(0.84f, 0f),
                    new Vector2(0f, 14f), new Vector2(0f, 56f), raycast: true);
                hintRect.GetComponent<Image>().raycastTarget = false;
                // The key numbers are 1-based to match Update, where Digit1 picks slot 0.
                _hints[i] = UiFactory.CreateText("Hint", hintRect, $"PRESS [{i + 1}]", 17f, UiTheme.ChampagneGold,
                    TextAlignmentOptions.Center, FontStyles.Bold);
                _hints[i].characterSpacing = 2.4f;
            }

            // The modal starts hidden, so IsOpen stays false and Update ignores keys until Show
            // runs.
            _root.SetActive(false);
        }

        /// <summary>
        /// With no getCurrentStacks, every card shows rank 1. Choices past the third are never
        /// displayed, and a null or shorter list hides the remaining slots.
        /// </summary>
        public void Show(List<AugmentDefinition> choices, Action<AugmentDefinition> onChosen, Func<string, int> getCurrentStacks = null)
        {
            _currentChoices = choices;
            _onChosen = onChosen;

            // On the mobile layout the subtitle and hints ask for a tap and leave out the key
            // numbers.
            bool mobile = UiPlatformProfile.IsMobileLayout;
            if (_subtitle != null)
            {
                _subtitle.text = mobile
                    ? "TAP A RELIC TO CLAIM ITS SHADOW POWER"
                    : "CHOOSE YOUR RELIC  •  CLICK, GAMEPAD, OR PRESS [1]  [2]  [3]";
            }

            var navController = new List<Selectable>(3);

            for (int i = 0; i < 3; i++)
            {
                // A slot without a choice has its glow panel hidden. The button and all card
                // content are children of that panel, so the whole card disappears and is left out
                // of navigation.
                bool hasAug = choices != null && i < choices.Count;
                _cardGlows[i].gameObject.SetActive(hasAug);
                if (!hasAug)
                {
                    continue;
                }

                var aug = choices[i];

                // ---- Rarity authority ---------------------------------------
                // Rarity is the ONLY color axis in this modal. The glow aura
                // (full-strength under an authored ornate frame), the crest
                // banner wash, the crest word, and the emblem socket ring all
                // read the SAME resolved rarity color, so no card can flip
                // hue by risk (cursed), gate color (epic gate), or archetype.
                Color rarityColor = aug.Rarity switch
                {
                    AugmentRarity.Rare => ArtBible.RarityRare,
                    AugmentRarity.Epic => ArtBible.RarityEpic,
                    _ => ArtBible.RarityCommon
                };

                bool framedDisplay = UiTheme.FrameWindowOrnateSliced != null;
                // Glow alpha: with the frame sprite Epic gets 0.8 and other rarities 0.62; without
                // it every rarity gets 0.88. The check reads UiTheme again, not the sprite Build
                // stored.
                _cardGlows[i].color = new Color(rarityColor.r, rarityColor.g, rarityColor.b,
                    framedDisplay ? (aug.Rarity == AugmentRarity.Epic ? 0.8f : 0.62f) : 0.88f);
                // With the plaque sprite, white is lerped toward the rarity colour by 34% for Epic
                // and 20% otherwise. Without it the channels are darkened into a wash: a colour
                // (1, 0.5, 0) becomes (0.30, 0.125, 0, 0.94).
                _crestBanners[i].color = UiTheme.FrameBannerPlaque != null
                    ? Color.Lerp(Color.white, rarityColor, aug.Rarity == AugmentRarity.Epic ? 0.34f : 0.20f)
                    : new Color(rarityColor.r * 0.30f, rarityColor.g * 0.25f, rarityColor.b * 0.36f, 0.94f);

                _rarities[i].color = Color.Lerp(rarityColor, UiTheme.ParchmentIvory, 0.35f);
                // Non-epic rarities use their enum name in capitals, so Rare reads "RARE RELIC".
                _rarities[i].text = aug.Rarity == AugmentRarity.Epic
                    ? "EPIC KEYSTONE"
                    : aug.Rarity.ToString().ToUpper() + " RELIC";

                // Emblem socket: authored role glyph cast in the rarity hue.
                if (_emblemFrames[i] != null)
                {
                    _emblemFrames[i].color = Color.Lerp(Color.white, rarityColor,
                        aug.Rarity == AugmentRarity.Epic ? 0.35f : 0.16f);
                }
                if (_emblemIcons[i] != null)
                {
                    // With no authored emblem, the white sprite is tinted with the rarity colour,
                    // so the socket still shows a swatch.
                    var role = UiTheme.GetAugmentEmblem(aug.Archetype, aug.Rarity);
                    _emblemIcons[i].sprite = role != null ? role : UiFactory.WhiteSprite;
                    _emblemIcons[i].color = role != null ? Color.white : rarityColor;
                }

                // The rank shown is the one the pick would reach. With 1 stack and MaxStacks 3 the
                // label is "RANK 2/3". A MaxStacks of 1 or less shows "KEYSTONE" whatever the
                // stack count.
                int currentStacks = getCurrentStacks != null ? getCurrentStacks(aug.Id) : 0;
                int nextRank = currentStacks + 1;
                string rankLabel = aug.MaxStacks <= 1
                    ? "KEYSTONE"
                    : $"RANK {nextRank}/{aug.MaxStacks}";
                _archetypeTags[i].text = aug.ArchetypeLabel + "  •  " + rankLabel;
                _archetypeTags[i].color = Color.Lerp(UiTheme.ChampagneGold, rarityColor, 0.28f);

                _titles[i].text = aug.Title;
                _descs[i].text = aug.Description;
                _hints[i].text = mobile ? "TAP TO SELECT" : $"PRESS [{i + 1}]";

                // Only shown cards are added, in slot order, so navigation skips hidden slots.
                navController.Add(_cards[i]);
            }

            UiFactory.WireHorizontalNavigation(navController, wrap: true);

            // Move this modal's panel to the top of its parent's draw order
            // (inside the canvas). Sibling order preserves all script
            // references while guaranteeing visibility.
            _root.transform.SetAsLastSibling();
            // Activation comes after every card is filled and the modal has moved to the end of
            // its siblings, so it opens already populated.
            _root.SetActive(true);
            // With three cards the centre card gets focus first; with two it is the right-hand
            // card (slot 1).
            if (navController.Count >= 2)
            {
                UiFactory.SelectFirstInteractable(navController[1].gameObject);
            }
            else if (navController.Count == 1)
            {
                UiFactory.SelectFirstInteractable(navController[0].gameObject);
            }
        }

        /// <summary>
        /// Does nothing before Build. The stored choices and callback are kept.
        /// </summary>
        public void Hide()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        /// <summary>
        /// Handles at most one digit key per frame and stops at the first one pressed. A key for a
        /// slot the current list does not fill is rejected in Pick.
        /// </summary>
        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }

            // Keyboard.current is null when no keyboard is present; clicks and navigation still
            // reach Pick through the buttons.
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            if (keyboard[Key.Digit1].wasPressedThisFrame) { Pick(0); return; }
            if (keyboard[Key.Digit2].wasPressedThisFrame) { Pick(1); return; }
            if (keyboard[Key.Digit3].wasPressedThisFrame) { Pick(2); return; }
        }

        private void Pick(int idx)
        {
            // Out-of-range indices reach this point from digit keys when fewer than three choices
            // were offered, or before any Show call.
            if (_currentChoices == null || idx < 0 || idx >= _currentChoices.Count)
            {
                return;
            }
            var chosen = _currentChoices[idx];
            // Hiding happens before the callback, so a callback that calls Show again for a new
            // offer leaves the reopened modal visible. In the other order the new offer would be
            // hidden at once.
            Hide();
            _onChosen?.Invoke(chosen);
        }
    }
}
