/*
 * Builds and runs a full-screen skin gallery at runtime, with a bottom carousel of cards, a
 * rotatable 3D preview and a details pane. Build loads the visible skins from the "vex" registry
 * sorted by SortOrder, creates the preview stage once, builds the whole hierarchy with one card
 * per skin, and leaves the screen hidden. Open shows the screen and stage and focuses the
 * currently selected skin. Every focus change goes through FocusSkinAtIndex, which wraps the index
 * and repaints the cards, details pane and stage from SkinProgressionRuntime status. _skins and
 * _cards share one index space, so card i always shows _skins[i].
 */
using System;
using System.Collections.Generic;
using MellaLix.Audio;
using MellaLix.Core.Skins;
using MellaLix.Persistence;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MellaLix.UI
{
    /// <summary>
    /// Full-screen Skins shrine — sanctum backdrop with horizontal bottom carousel,
    /// live 3D stage preview, and right details pane.
    /// </summary>
    public class SkinsGalleryUI : MonoBehaviour
    {
        /// <summary>
        /// Canvas parent kept so that Open can call Build again when no root exists yet.
        /// </summary>
        private Transform _parent;
        /// <summary>
        /// Invoked by Close after hiding, and only when the screen was actually open, so it fires
        /// at most once per open.
        /// </summary>
        private Action _onClose;
        /// <summary>
        /// Root of the whole screen. Its activeSelf flag is the open state, and BuildUiHierarchy
        /// destroys and replaces it on every Build.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Created once by BuildStageIfNeeded as a child of this object. Rebuilding the UI reuses
        /// it and its preview texture.
        /// </summary>
        private SkinsGalleryStage _stage;
        private RawImage _stagePreviewRawImage;
        /// <summary>
        /// Visible skins in carousel order. Indices here match _cards and _focusedIndex; the
        /// constructor argument is only an initial capacity, not a limit.
        /// </summary>
        private readonly List<CharacterSkinDefinitionSO> _skins = new List<CharacterSkinDefinitionSO>(5);
        /// <summary>
        /// One view per entry of _skins, in the same order, filled by BuildBottomCarousel and
        /// cleared at the start of each rebuild.
        /// </summary>
        private readonly List<CarouselCardView> _cards = new List<CarouselCardView>(5);
        /// <summary>
        /// Index into _skins. FocusSkinAtIndex keeps it inside [0, Count) whenever the list is
        /// non-empty; it is 0 before any focus call.
        /// </summary>
        private int _focusedIndex;

        /// <summary>
        /// Details-pane widgets stay null until BuildRightDetailsPane runs, so every refresh helper
        /// null-checks them before writing.
        /// </summary>
        private TextMeshProUGUI _skinTitleText;
        private TextMeshProUGUI _statusBadgeText;
        private Image _statusBadgeBg;
        private TextMeshProUGUI _flavorText;
        private TextMeshProUGUI _requirementText;
        private TextMeshProUGUI _progressText;
        private Image _detailsLockIcon;
        private Button _equipBtn;
        private TextMeshProUGUI _equipBtnLabel;
        private Image _equipBtnImg;
        private Button _recallPreviewBtn;
        private TextMeshProUGUI _recallPreviewLabel;
        private Button _backBtn;
        private Button _prevArrowBtn;
        private Button _nextArrowBtn;

        /// <summary>
        /// True only after a build and while the root itself is active. activeSelf ignores parents,
        /// so this stays true even when the canvas parent is inactive.
        /// </summary>
        public bool IsOpen
        {
            get { return _root != null && _root.activeSelf; }
        }

        public int FocusedSkinIndex
        {
            get { return _focusedIndex; }
        }

        public int CardCount
        {
            get { return _cards.Count; }
        }

        /// <summary>
        /// Returns null when the list is empty or the index is out of range, which callers use as
        /// their "nothing to show" signal.
        /// </summary>
        public CharacterSkinDefinitionSO FocusedSkin
        {
            get
            {
                if (_focusedIndex < 0 || _focusedIndex >= _skins.Count)
                    return null;

                return _skins[_focusedIndex];
            }
        }

        public SkinsGalleryStage Stage
        {
            get { return _stage; }
        }

        /// <summary>
        /// This and the next two getters expose the currently shown strings, returning an empty
        /// string before the pane has been built.
        /// </summary>
        public string DisplayedStatusText
        {
            get { return _statusBadgeText != null ? _statusBadgeText.text : string.Empty; }
        }

        public string DisplayedRequirementText
        {
            get { return _requirementText != null ? _requirementText.text : string.Empty; }
        }

        public string DisplayedProgressText
        {
            get { return _progressText != null ? _progressText.text : string.Empty; }
        }

        /// <summary>
        /// False both before the pane exists and while ConfigureEquipButton has disabled the
        /// button.
        /// </summary>
        public bool IsEquipButtonInteractable
        {
            get { return _equipBtn != null && _equipBtn.interactable; }
        }

        /// <summary>
        /// Order matters here. The skin list must be loaded first because BuildBottomCarousel makes
        /// one card per entry. The stage must exist before the hierarchy because the preview
        /// RawImage reads _stage.PreviewTexture when it is created. A repeated call rebuilds the
        /// list and UI but reuses the stage.
        /// </summary>
        public void Build(Transform canvasParent, Action onClose)
        {
            _parent = canvasParent;
            _onClose = onClose;
            LoadOrderedSkinList();
            BuildStageIfNeeded();
            BuildUiHierarchy();

            // The freshly built screen starts hidden; only Open makes it visible.
            if (_root != null)
                _root.SetActive(false);
        }

        private void LoadOrderedSkinList()
        {
            // Clearing first means a rebuild reflects the registry's current contents instead of
            // appending duplicates.
            _skins.Clear();
            // A null registry or a null Skins array leaves the list empty. The carousel then has
            // no cards, and every focus method returns early.
            CharacterSkinRegistrySO registry = CharacterSkinCatalog.GetRegistry("vex");
            if (registry != null && registry.Skins != null)
            {
                for (int i = 0; i < registry.Skins.Length; i++)
                {
                    CharacterSkinDefinitionSO skin = registry.Skins[i];
                    // Null registry slots and skins whose release availability is
                    // Hidden never reach the carousel. Every later index into
                    // _skins can therefore assume a non-null skin.
                    if (skin == null || skin.ReleaseAvailability == SkinReleaseAvailability.Hidden)
                        continue;
                    _skins.Add(skin);
                }
            }

            // Sorted ascending by SortOrder, e.g. orders 2, 0, 1 become 0, 1, 2. List.Sort is not
            // stable, so skins with equal SortOrder may come out in either order.
            _skins.Sort(delegate(CharacterSkinDefinitionSO a, CharacterSkinDefinitionSO b)
            {
                return a.SortOrder.CompareTo(b.SortOrder);
            });
        }

        /// <summary>
        /// Creates the stage GameObject and component once, parented under this object rather than
        /// the canvas.
        /// </summary>
        private void BuildStageIfNeeded()
        {
            // This guard keeps a single stage across repeated Build calls.
            if (_stage != null)
                return;

            GameObject stageObject = new GameObject("SkinsGalleryStage");
            stageObject.transform.SetParent(transform, false);
            _stage = stageObject.AddComponent<SkinsGalleryStage>();
            // Initialize runs right after AddComponent, so the stage is ready before any Show or
            // PreviewSkin call reaches it.
            _stage.Initialize();
        }

        private void BuildUiHierarchy()
        {
            // Unity's Destroy is deferred to the end of the frame, so the old root can linger for
            // that frame. The card list is cleared so that stale views are never refreshed.
            if (_root != null)
                Destroy(_root);
            _cards.Clear();

            // Anchors 0..1 with zero offsets stretch the root over the whole parent. The panel
            // color shows only where no layer covers it.
            RectTransform screenRt = UiFactory.CreatePanel(
                "SkinsGalleryScreen",
                _parent,
                new Color(0.055f, 0.032f, 0.092f, 1f),
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero,
                false);
            // Children are added in drawing order below: backdrop, preview, scrim, arch overlay,
            // then the safe-area content on top.
            _root = screenRt.gameObject;

            GameObject backdropObject = new GameObject("SanctumBackdrop");
            backdropObject.transform.SetParent(screenRt, false);
            RectTransform backdropRt = backdropObject.AddComponent<RectTransform>();
            backdropRt.anchorMin = Vector2.zero;
            backdropRt.anchorMax = Vector2.one;
            backdropRt.offsetMin = Vector2.zero;
            backdropRt.offsetMax = Vector2.zero;
            Image backdropImg = backdropObject.AddComponent<Image>();
            backdropImg.sprite = UiTheme.SkinsGalleryBackdropSanctum;
            // With a sprite, white leaves the art untinted. Without one, the image falls back to a
            // flat dark color over the default white sprite.
            backdropImg.color = UiTheme.SkinsGalleryBackdropSanctum != null
                ? Color.white
                : new Color(0.08f, 0.045f, 0.14f, 1f);
            backdropImg.preserveAspect = false;
            // Decorative layers do not take raycasts, so clicks and drags fall through to the
            // buttons and the drag zone.
            backdropImg.raycastTarget = false;

            // ─── Live 3D preview center surface ───
            GameObject previewObject = new GameObject("Live3DStagePreview");
            previewObject.transform.SetParent(screenRt, false);
            RectTransform previewRt = previewObject.AddComponent<RectTransform>();
            // The preview spans 4%–60% of the width and 28.5%–94.5% of the height, starting just
            // above the bottom scrim, which ends at 27.8%.
            previewRt.anchorMin = new Vector2(0.04f, 0.285f);
            previewRt.anchorMax = new Vector2(0.60f, 0.945f);
            previewRt.offsetMin = Vector2.zero;
            previewRt.offsetMax = Vector2.zero;

            _stagePreviewRawImage = previewObject.AddComponent<RawImage>();
            // The stage's render texture is assigned once here. If the stage ever produced a new
            // texture, this image would not pick it up without a rebuild.
            _stagePreviewRawImage.texture = _stage != null ? _stage.PreviewTexture : null;
            _stagePreviewRawImage.color = Color.white;
            _stagePreviewRawImage.raycastTarget = false;

            // FitInParent keeps a 4:3 shape inside the anchored area. For example, a 1000×600 area
            // yields an 800×600 image centered horizontally.
            AspectRatioFitter previewFitter = previewObject.AddComponent<AspectRatioFitter>();
            previewFitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            previewFitter.aspectRatio = 4f / 3f;

            // Bottom carousel scrim to blend showcase with shrine floor
            RectTransform bottomScrimRt = UiFactory.CreatePanel(
                "BottomCarouselScrim",
                screenRt,
                new Color(0.045f, 0.025f, 0.075f, 0.65f),
                new Vector2(0f, 0f),
                new Vector2(1f, 0.278f),
                Vector2.zero,
                Vector2.zero,
                false);
            // The scrim is purely visual, so it must not block the carousel cards beneath the
            // pointer.
            Image bottomScrimImg = bottomScrimRt.GetComponent<Image>();
            bottomScrimImg.raycastTarget = false;

            // The arch overlay is created after the preview and scrim, so it draws over them.
            // Without a sprite it becomes fully transparent rather than a white sheet.
            GameObject archOverlayObject = new GameObject("SkinsArchFrameOverlay");
            archOverlayObject.transform.SetParent(screenRt, false);
            RectTransform archRt = archOverlayObject.AddComponent<RectTransform>();
            archRt.anchorMin = Vector2.zero;
            archRt.anchorMax = Vector2.one;
            archRt.offsetMin = Vector2.zero;
            archRt.offsetMax = Vector2.zero;
            Image archImg = archOverlayObject.AddComponent<Image>();
            archImg.sprite = UiTheme.SkinsGalleryArchFrame;
            archImg.color = UiTheme.SkinsGalleryArchFrame != null ? Color.white : new Color(0f, 0f, 0f, 0f);
            archImg.preserveAspect = false;
            archImg.raycastTarget = false;

            // Header, pane, carousel and drag zone all live under this container, so
            // SafeAreaFitter can inset them while the backdrop layers stay full-screen.
            GameObject safeAreaObject = new GameObject("SkinsSafeArea");
            safeAreaObject.transform.SetParent(screenRt, false);
            RectTransform safeRt = safeAreaObject.AddComponent<RectTransform>();
            safeRt.anchorMin = Vector2.zero;
            safeRt.anchorMax = Vector2.one;
            safeRt.offsetMin = Vector2.zero;
            safeRt.offsetMax = Vector2.zero;
            safeAreaObject.AddComponent<SafeAreaFitter>();

            // Drag zone locked to LEFT turntable only
            GameObject dragZoneObject = new GameObject("TurntableDragZone");
            dragZoneObject.transform.SetParent(safeRt, false);
            RectTransform dragZoneRt = dragZoneObject.AddComponent<RectTransform>();
            // These anchors are relative to the safe area and cover only part of the preview, so
            // drags elsewhere do not rotate the model.
            dragZoneRt.anchorMin = new Vector2(0.14f, 0.31f);
            dragZoneRt.anchorMax = new Vector2(0.56f, 0.85f);
            dragZoneRt.offsetMin = Vector2.zero;
            dragZoneRt.offsetMax = Vector2.zero;
            // The image is fully transparent but keeps raycastTarget on. Without a graphic to hit,
            // the EventSystem would never deliver drag events to this object.
            Image dragZoneImg = dragZoneObject.AddComponent<Image>();
            dragZoneImg.color = new Color(0f, 0f, 0f, 0f);
            dragZoneImg.raycastTarget = true;
            TurntableDragZone dragHandler = dragZoneObject.AddComponent<TurntableDragZone>();
            // Receives the already scaled and inverted delta from TurntableDragZone and adds it to
            // the stage yaw. The null check covers a missing stage.
            dragHandler.OnHorizontalDrag = delegate(float dx)
            {
                if (_stage != null)
                    _stage.AddYawDelta(dx);
            };

            // Built in this order, so the carousel is the last sibling and draws above the pane
            // and header where they overlap.
            BuildTopHeaderBar(safeRt);
            BuildRightDetailsPane(safeRt);
            BuildBottomCarousel(safeRt);
        }

        /// <summary>
        /// Creates the back button, the title and the input hint directly under the safe area. Only
        /// the back button is interactive.
        /// </summary>
        private void BuildTopHeaderBar(RectTransform safeRt)
        {
            GameObject backBtnObject = new GameObject("SkinsBackBtn");
            backBtnObject.transform.SetParent(safeRt, false);
            RectTransform backBtnRt = backBtnObject.AddComponent<RectTransform>();
            backBtnRt.anchorMin = new Vector2(0.032f, 0.905f);
            backBtnRt.anchorMax = new Vector2(0.142f, 0.962f);
            backBtnRt.offsetMin = Vector2.zero;
            backBtnRt.offsetMax = Vector2.zero;
            
            Image backBg = backBtnObject.AddComponent<Image>();
            Sprite backSliced = UiTheme.ButtonDarkActionCancelSliced;
            // Falls back to the factory's white sprite when the theme lacks the cancel button art.
            backBg.sprite = backSliced != null ? backSliced : UiFactory.WhiteSprite;
            // Slicing is used only when the sprite defines a border; the sqrMagnitude check treats
            // a near-zero border as none. Otherwise the image is drawn Simple. Every themed button
            // here repeats this rule.
            backBg.type = backSliced != null && backSliced.border.sqrMagnitude > 0.01f
                ? Image.Type.Sliced
                : Image.Type.Simple;
            // White keeps the themed art untinted; the dark inlay color applies only when the
            // fallback white sprite is used.
            backBg.color = backSliced != null ? Color.white : UiTheme.ObsidianInlay;
            
            _backBtn = backBtnObject.AddComponent<Button>();
            // Shared tint block, so this button reacts to hover, press and disable like the others
            // on this screen.
            ConfigureButtonColors(_backBtn);
            backBtnObject.AddComponent<UiButtonJuice>().Configure(null, 1.04f);
            
            TextMeshProUGUI backLabel = UiFactory.CreateText(
                "BackLbl",
                backBtnRt,
                "←  BACK",
                18f,
                UiTheme.ParchmentIvory,
                TextAlignmentOptions.Center,
                FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(backLabel, false, false);
            backLabel.characterSpacing = 3.2f;
            // Auto sizing keeps the label between 12 and 19 points as the button rect changes with
            // screen size.
            backLabel.enableAutoSizing = true;
            backLabel.fontSizeMin = 12f;
            backLabel.fontSizeMax = 19f;
            // Plays a click sound, then runs the same Close path as Escape and the gamepad east
            // button.
            _backBtn.onClick.AddListener(delegate
            {
                AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.75f, 0.04f, 0f);
                Close();
            });

            // Floating chamber title, anchored between the back button and controls hint.
            TextMeshProUGUI titleTxt = UiFactory.CreateText(
                "SkinsScreenTitle",
                safeRt,
                "SKINS",
                34f,
                UiTheme.BronzeBright,
                TextAlignmentOptions.Center,
                FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(titleTxt, true, false);
            titleTxt.characterSpacing = 9f;
            // Occupies the middle 36% of the width near the top edge, between the back button and
            // the hint text.
            titleTxt.rectTransform.anchorMin = new Vector2(0.32f, 0.922f);
            titleTxt.rectTransform.anchorMax = new Vector2(0.68f, 0.988f);
            titleTxt.rectTransform.offsetMin = Vector2.zero;
            titleTxt.rectTransform.offsetMax = Vector2.zero;
            titleTxt.enableAutoSizing = true;
            titleTxt.fontSizeMin = 20f;
            titleTxt.fontSizeMax = 36f;

            // The hint lists the inputs that Update and the drag zone actually handle; changing
            // the bindings there should change this text too.
            TextMeshProUGUI hintTxt = UiFactory.CreateText(
                "StageHint",
                safeRt,
                "DRAG TO ROTATE  •  [← / →] BROWSE  •  [ESC] BACK",
                12f,
                new Color(UiTheme.ParchmentMuted.r, UiTheme.ParchmentMuted.g, UiTheme.ParchmentMuted.b, 0.8f),
                TextAlignmentOptions.Right,
                FontStyles.Bold);
            hintTxt.characterSpacing = 1.4f;
            hintTxt.enableAutoSizing = true;
            hintTxt.fontSizeMin = 9.5f;
            hintTxt.fontSizeMax = 12.5f;
            // Without wrapping, auto sizing shrinks the single line down to 9.5 points before it
            // would overflow the anchored strip.
            hintTxt.textWrappingMode = TextWrappingModes.NoWrap;
            hintTxt.rectTransform.anchorMin = new Vector2(0.62f, 0.916f);
            hintTxt.rectTransform.anchorMax = new Vector2(0.968f, 0.954f);
            hintTxt.rectTransform.offsetMin = Vector2.zero;
            hintTxt.rectTransform.offsetMax = Vector2.zero;
            // The hint is read-only and must not intercept clicks aimed at the elements around it.
            hintTxt.raycastTarget = false;
        }

        /// <summary>
        /// Creates the details pane and stores every widget that RefreshDetailsAndStage,
        /// SetStatusBadge, SetRequirementText and ConfigureEquipButton later update.
        /// </summary>
        private void BuildRightDetailsPane(RectTransform safeRt)
        {
            // Right details pane beside the live stage preview.
            Sprite paneSprite = UiTheme.FrameSettingsGlassPaneSliced;
            RectTransform paneRt = UiFactory.CreateOrnatePanel(
                "SkinDetailsPane",
                safeRt,
                paneSprite,
                new Color(1f, 1f, 1f, 0.94f),
                new Vector2(0.585f, 0.335f),
                new Vector2(0.895f, 0.845f),
                Vector2.zero,
                Vector2.zero,
                true);
            // Without a themed pane sprite, the panel image is recolored to a plum tint at 0.9
            // alpha instead of showing plain white.
            if (paneSprite == null)
            {
                Image paneImg = paneRt.GetComponent<Image>();
                paneImg.color = new Color(UiTheme.VexPlumDark.r, UiTheme.VexPlumDark.g, UiTheme.VexPlumDark.b, 0.9f);
            }

            // The placeholder title is overwritten by RefreshDetailsAndStage on the first focus
            // after Open.
            _skinTitleText = UiFactory.CreateText(
                "SkinTitle",
                paneRt,
                "CLASSIC VEX",
                30f,
                UiTheme.BronzeBright,
                TextAlignmentOptions.Left,
                FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(_skinTitleText, true, false);
            _skinTitleText.characterSpacing = 3.2f;
            _skinTitleText.enableAutoSizing = true;
            _skinTitleText.fontSizeMin = 18f;
            _skinTitleText.fontSizeMax = 32f;
            _skinTitleText.rectTransform.anchorMin = new Vector2(0.07f, 0.80f);
            _skinTitleText.rectTransform.anchorMax = new Vector2(0.93f, 0.93f);
            _skinTitleText.rectTransform.offsetMin = Vector2.zero;
            _skinTitleText.rectTransform.offsetMax = Vector2.zero;

            // Status badge
            RectTransform badgeRt = UiFactory.CreatePanel(
                "StatusBadge",
                paneRt,
                new Color(0.18f, 0.14f, 0.08f, 0.9f),
                new Vector2(0.07f, 0.715f),
                new Vector2(0.68f, 0.785f),
                Vector2.zero,
                Vector2.zero,
                true);
            // The badge background is cached so that SetStatusBadge can recolor it per status.
            _statusBadgeBg = badgeRt.GetComponent<Image>();
            // The initial badge text and color are placeholders that SetStatusBadge replaces.
            _statusBadgeText = UiFactory.CreateText(
                "StatusBadgeTxt",
                badgeRt,
                "EQUIPPED",
                14f,
                UiTheme.BronzeBright,
                TextAlignmentOptions.Center,
                FontStyles.Bold);
            _statusBadgeText.characterSpacing = 2.6f;

            UiFactory.CreateDiamondHairline(
                "DetailsDivider",
                paneRt,
                new Vector2(0.07f, 0.675f),
                new Vector2(0.93f, 0.675f),
                new Vector2(0f, -0.75f),
                new Vector2(0f, 0.75f),
                0.5f);

            // Starts empty and is filled with GetSkinFlavorDescription for the focused skin.
            _flavorText = UiFactory.CreateText(
                "FlavorText",
                paneRt,
                string.Empty,
                16f,
                UiTheme.ParchmentIvory,
                TextAlignmentOptions.TopLeft,
                FontStyles.Normal);
            _flavorText.lineSpacing = 4.5f;
            _flavorText.enableAutoSizing = true;
            _flavorText.fontSizeMin = 12.5f;
            _flavorText.fontSizeMax = 16.5f;
            // The flavor text sits between the divider at 67.5% and the requirement box, which
            // begins at 45.5%.
            _flavorText.rectTransform.anchorMin = new Vector2(0.07f, 0.485f);
            _flavorText.rectTransform.anchorMax = new Vector2(0.93f, 0.650f);
            _flavorText.rectTransform.offsetMin = Vector2.zero;
            _flavorText.rectTransform.offsetMax = Vector2.zero;

            // Requirement box
            RectTransform requirementBoxRt = UiFactory.CreatePanel(
                "RequirementBox",
                paneRt,
                new Color(0.045f, 0.025f, 0.078f, 0.84f),
                new Vector2(0.07f, 0.255f),
                new Vector2(0.93f, 0.455f),
                Vector2.zero,
                Vector2.zero,
                true);
            // The lock icon fills the left 4%–20% of the requirement box, and both texts start at
            // 22% to clear it. For unlocked skins the icon is hidden and the texts are shifted
            // left to 6%.
            GameObject detailsLockObject = new GameObject("DetailsLockMedallion");
            detailsLockObject.transform.SetParent(requirementBoxRt, false);
            RectTransform detailsLockRt = detailsLockObject.AddComponent<RectTransform>();
            detailsLockRt.anchorMin = new Vector2(0.04f, 0.18f);
            detailsLockRt.anchorMax = new Vector2(0.20f, 0.82f);
            detailsLockRt.offsetMin = Vector2.zero;
            detailsLockRt.offsetMax = Vector2.zero;
            _detailsLockIcon = detailsLockObject.AddComponent<Image>();
            _detailsLockIcon.sprite = UiTheme.SkinsGalleryLockMedallion;
            _detailsLockIcon.preserveAspect = true;
            _detailsLockIcon.raycastTarget = false;

            // In the locked layout the requirement line takes the upper part of the box
            // (0.46–0.90) and the progress line the lower part (0.10–0.46).
            _requirementText = UiFactory.CreateText(
                "RequirementText",
                requirementBoxRt,
                string.Empty,
                16f,
                UiTheme.ChampagneGold,
                TextAlignmentOptions.MidlineLeft,
                FontStyles.Bold);
            _requirementText.enableAutoSizing = true;
            _requirementText.fontSizeMin = 12f;
            _requirementText.fontSizeMax = 16.5f;
            _requirementText.rectTransform.anchorMin = new Vector2(0.22f, 0.46f);
            _requirementText.rectTransform.anchorMax = new Vector2(0.95f, 0.90f);
            _requirementText.rectTransform.offsetMin = Vector2.zero;
            _requirementText.rectTransform.offsetMax = Vector2.zero;

            _progressText = UiFactory.CreateText(
                "ProgressText",
                requirementBoxRt,
                string.Empty,
                14f,
                UiTheme.ParchmentMuted,
                TextAlignmentOptions.MidlineLeft,
                FontStyles.Normal);
            _progressText.enableAutoSizing = true;
            _progressText.fontSizeMin = 11.5f;
            _progressText.fontSizeMax = 14.5f;
            _progressText.rectTransform.anchorMin = new Vector2(0.22f, 0.10f);
            _progressText.rectTransform.anchorMax = new Vector2(0.95f, 0.46f);
            _progressText.rectTransform.offsetMin = Vector2.zero;
            _progressText.rectTransform.offsetMax = Vector2.zero;

            // Bottom action controls inside right pane
            GameObject equipBtnObject = new GameObject("SkinEquipBtn");
            equipBtnObject.transform.SetParent(paneRt, false);
            RectTransform equipRt = equipBtnObject.AddComponent<RectTransform>();
            equipRt.anchorMin = new Vector2(0.07f, 0.065f);
            equipRt.anchorMax = new Vector2(0.600f, 0.195f);
            equipRt.offsetMin = Vector2.zero;
            equipRt.offsetMax = Vector2.zero;
            
            // This starting gold sprite is provisional; ConfigureEquipButton swaps the sprite,
            // tint and label on every refresh.
            _equipBtnImg = equipBtnObject.AddComponent<Image>();
            Sprite equipSliced = UiTheme.ButtonGoldActionApplySliced;
            _equipBtnImg.sprite = equipSliced != null ? equipSliced : UiFactory.WhiteSprite;
            _equipBtnImg.type = equipSliced != null && equipSliced.border.sqrMagnitude > 0.01f
                ? Image.Type.Sliced
                : Image.Type.Simple;
            
            _equipBtn = equipBtnObject.AddComponent<Button>();
            ConfigureButtonColors(_equipBtn);
            equipBtnObject.AddComponent<UiButtonJuice>().Configure(null, 1.035f);
            
            _equipBtnLabel = UiFactory.CreateText(
                "EquipLbl",
                equipRt,
                "EQUIP",
                20f,
                UiTheme.ObsidianInlay,
                TextAlignmentOptions.Center,
                FontStyles.Bold);
            _equipBtnLabel.characterSpacing = 3.5f;
            _equipBtnLabel.enableAutoSizing = true;
            _equipBtnLabel.fontSizeMin = 13f;
            _equipBtnLabel.fontSizeMax = 21f;
            // The click leads to TryEquipFocusedSkin via OnEquipButtonClicked, which adds a
            // fallback sound on failure.
            _equipBtn.onClick.AddListener(OnEquipButtonClicked);

            GameObject recallBtnObject = new GameObject("SkinRecallPreviewBtn");
            recallBtnObject.transform.SetParent(paneRt, false);
            RectTransform recallRt = recallBtnObject.AddComponent<RectTransform>();
            recallRt.anchorMin = new Vector2(0.63f, 0.065f);
            recallRt.anchorMax = new Vector2(0.93f, 0.195f);
            recallRt.offsetMin = Vector2.zero;
            recallRt.offsetMax = Vector2.zero;
            
            Image recallBg = recallBtnObject.AddComponent<Image>();
            Sprite recallSliced = UiTheme.ButtonDarkActionCancelSliced;
            recallBg.sprite = recallSliced != null ? recallSliced : UiFactory.WhiteSprite;
            recallBg.type = recallSliced != null && recallSliced.border.sqrMagnitude > 0.01f
                ? Image.Type.Sliced
                : Image.Type.Simple;
            // Uses the same fallback coloring as the back button when the dark button sprite is
            // missing.
            recallBg.color = recallSliced != null ? Color.white : UiTheme.ObsidianInlay;
            
            _recallPreviewBtn = recallBtnObject.AddComponent<Button>();
            ConfigureButtonColors(_recallPreviewBtn);
            recallBtnObject.AddComponent<UiButtonJuice>().Configure(null, 1.035f);
            
            _recallPreviewLabel = UiFactory.CreateText(
                "RecallLbl",
                recallRt,
                "RECALL",
                15f,
                UiTheme.ChampagneGold,
                TextAlignmentOptions.Center,
                FontStyles.Bold);
            _recallPreviewLabel.characterSpacing = 2.4f;
            _recallPreviewLabel.enableAutoSizing = true;
            _recallPreviewLabel.fontSizeMin = 11f;
            _recallPreviewLabel.fontSizeMax = 16f;
            // Asks the stage to play its recall preview. The button is only active for unlocked
            // skins, because RefreshDetailsAndStage toggles it.
            _recallPreviewBtn.onClick.AddListener(delegate
            {
                AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.7f, 0.04f, 0f);
                if (_stage != null)
                    _stage.TryPreviewRecall();
            });
        }

        /// <summary>
        /// Builds the carousel rail with the two arrow buttons and a layout-driven row holding one
        /// card per loaded skin.
        /// </summary>
        private void BuildBottomCarousel(RectTransform safeRt)
        {
            GameObject railObject = new GameObject("SkinsCarouselRail");
            railObject.transform.SetParent(safeRt, false);
            RectTransform railRt = railObject.AddComponent<RectTransform>();
            // The rail spans 11%–89% of the safe-area width along the bottom, overlapping the
            // scrim drawn behind it.
            railRt.anchorMin = new Vector2(0.110f, 0.036f);
            railRt.anchorMax = new Vector2(0.890f, 0.292f);
            railRt.offsetMin = Vector2.zero;
            railRt.offsetMax = Vector2.zero;

            // Carousel arrows
            _prevArrowBtn = CreateCarouselArrowBtn(
                "CarouselPrevBtn",
                railRt,
                "‹",
                new Vector2(0f, 0.24f),
                new Vector2(0.055f, 0.76f),
                delegate { FocusPrevious(); });

            // The arrows sit at the rail's ends (0–5.5% and 94.5–100%), and the card row uses
            // 6.5%–93.5%, so they never overlap.
            _nextArrowBtn = CreateCarouselArrowBtn(
                "CarouselNextBtn",
                railRt,
                "›",
                new Vector2(0.945f, 0.24f),
                new Vector2(1f, 0.76f),
                delegate { FocusNext(); });

            // Horizontal card container
            GameObject cardsContainer = new GameObject("CarouselCards");
            cardsContainer.transform.SetParent(railRt, false);
            RectTransform cardsRt = cardsContainer.AddComponent<RectTransform>();
            cardsRt.anchorMin = new Vector2(0.065f, 0.02f);
            cardsRt.anchorMax = new Vector2(0.935f, 0.98f);
            cardsRt.offsetMin = Vector2.zero;
            cardsRt.offsetMax = Vector2.zero;

            // The group controls and force-expands its children, and each card has flexibleWidth
            // 1, so cards share the width equally. For example, five cards in width W get (W − 16
            // padding − 72 spacing) / 5 each.
            HorizontalLayoutGroup layout = cardsContainer.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 18f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;
            layout.padding = new RectOffset(8, 8, 8, 8);

            // Build one card per skin
            for (int i = 0; i < _skins.Count; i++)
            {
                // Each card's click handler closes over the index passed here, so clicking a card
                // always refocuses its own position in _skins.
                int capturedIndex = i;
                CharacterSkinDefinitionSO skin = _skins[i];
                CarouselCardView card = CreateSkinCard(cardsRt, skin, capturedIndex);
                _cards.Add(card);
            }
        }

        /// <summary>
        /// Builds one themed arrow button. The click plays a sound and then calls onClick, which
        /// may be null.
        /// </summary>
        private Button CreateCarouselArrowBtn(
            string name,
            RectTransform parent,
            string glyph,
            Vector2 anchorMin,
            Vector2 anchorMax,
            Action onClick)
        {
            GameObject btnObject = new GameObject(name);
            btnObject.transform.SetParent(parent, false);
            RectTransform rt = btnObject.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            Image img = btnObject.AddComponent<Image>();
            Sprite sliced = UiTheme.ButtonDarkActionCancelSliced;
            img.sprite = sliced != null ? sliced : UiFactory.WhiteSprite;
            img.type = sliced != null && sliced.border.sqrMagnitude > 0.01f
                ? Image.Type.Sliced
                : Image.Type.Simple;
            img.color = sliced != null ? Color.white : UiTheme.ObsidianInlay;

            Button btn = btnObject.AddComponent<Button>();
            ConfigureButtonColors(btn);
            // The arrows get a larger scale value in their UiButtonJuice configuration than the
            // other buttons here.
            btnObject.AddComponent<UiButtonJuice>().Configure(null, 1.08f);

            TextMeshProUGUI glyphTxt = UiFactory.CreateText(
                "Glyph",
                rt,
                glyph,
                38f,
                UiTheme.BronzeBright,
                TextAlignmentOptions.Center,
                FontStyles.Bold);
            // The glyph text is stretched to fill the whole button rect, so the character is
            // centered within it.
            glyphTxt.rectTransform.offsetMin = Vector2.zero;
            glyphTxt.rectTransform.offsetMax = Vector2.zero;

            btn.onClick.AddListener(delegate
            {
                AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.68f, 0.05f, 0f);
                if (onClick != null)
                    onClick();
            });

            return btn;
        }

        /// <summary>
        /// Builds one card. The skin must be non-null because its SkinId and DisplayName are read
        /// directly; LoadOrderedSkinList guarantees this. Layers from back to front: background,
        /// masked portrait, locked veil, nameplate with badge, lock medallion, ornate frame.
        /// </summary>
        private CarouselCardView CreateSkinCard(
            RectTransform parent,
            CharacterSkinDefinitionSO skin,
            int index)
        {
            // Naming each card by SkinId makes individual cards identifiable in the hierarchy.
            GameObject cardObject = new GameObject("SkinCard_" + skin.SkinId);
            cardObject.transform.SetParent(parent, false);
            RectTransform cardRt = cardObject.AddComponent<RectTransform>();

            // Flexible width and height let the HorizontalLayoutGroup size the card, since the
            // card sets no size of its own.
            LayoutElement layoutElem = cardObject.AddComponent<LayoutElement>();
            layoutElem.flexibleWidth = 1f;
            layoutElem.flexibleHeight = 1f;

            // The card background is the only card layer left as a raycast target, so it receives
            // the clicks for the Button added below.
            Image cardBg = cardObject.AddComponent<Image>();
            cardBg.sprite = UiFactory.WhiteSprite;
            cardBg.color = new Color(0.065f, 0.04f, 0.11f, 0.96f);

            // Skin portrait within an inner mask, preserving artwork ratio and safe margins.
            GameObject portraitMask = new GameObject("PortraitMask");
            portraitMask.transform.SetParent(cardRt, false);
            RectTransform maskRt = portraitMask.AddComponent<RectTransform>();
            maskRt.anchorMin = new Vector2(0.045f, 0.045f);
            maskRt.anchorMax = new Vector2(0.955f, 0.955f);
            maskRt.offsetMin = Vector2.zero;
            maskRt.offsetMax = Vector2.zero;
            // RectMask2D clips the portrait, veil, nameplate and medallion to the inner 91% of the
            // card, leaving a border for the frame.
            portraitMask.AddComponent<RectMask2D>();

            GameObject portraitObject = new GameObject("Portrait");
            portraitObject.transform.SetParent(maskRt, false);
            RectTransform portraitRt = portraitObject.AddComponent<RectTransform>();
            portraitRt.anchorMin = Vector2.zero;
            portraitRt.anchorMax = Vector2.one;
            portraitRt.offsetMin = Vector2.zero;
            portraitRt.offsetMax = Vector2.zero;

            Image portraitImg = portraitObject.AddComponent<Image>();
            Sprite cardSprite = ResolveSkinCardSprite(skin);
            // ResolveSkinCardSprite already falls back to the theme portrait, so this check
            // matters only when that default itself is missing.
            portraitImg.sprite = cardSprite != null ? cardSprite : UiTheme.PortraitVex;
            portraitImg.preserveAspect = true;
            portraitImg.raycastTarget = false;

            // EnvelopeParent with the sprite's own aspect makes the portrait cover the mask fully,
            // and the mask crops the overflow. A 300×400 sprite gives 0.75; without a sprite, or
            // at height ≤ 1, the ratio stays 0.75.
            AspectRatioFitter portraitFitter = portraitObject.AddComponent<AspectRatioFitter>();
            portraitFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            portraitFitter.aspectRatio = cardSprite != null && cardSprite.rect.height > 1f
                ? cardSprite.rect.width / cardSprite.rect.height
                : 0.75f;

            // The veil is enabled only for locked skins, and RefreshAllCards toggles it.
            GameObject lockedDarkVeilObject = new GameObject("LockedDarkVeil");
            lockedDarkVeilObject.transform.SetParent(maskRt, false);
            RectTransform lockedDarkVeilRt = lockedDarkVeilObject.AddComponent<RectTransform>();
            lockedDarkVeilRt.anchorMin = Vector2.zero;
            lockedDarkVeilRt.anchorMax = Vector2.one;
            lockedDarkVeilRt.offsetMin = Vector2.zero;
            lockedDarkVeilRt.offsetMax = Vector2.zero;
            Image darkTint = lockedDarkVeilObject.AddComponent<Image>();
            darkTint.sprite = UiFactory.WhiteSprite;
            darkTint.color = new Color(0.05f, 0.03f, 0.09f, 0.62f);
            darkTint.raycastTarget = false;

            // Nameplate
            RectTransform namePlateRt = UiFactory.CreatePanel(
                "NamePlate",
                maskRt,
                new Color(0.045f, 0.024f, 0.082f, 0.92f),
                new Vector2(0.040f, 0.115f),
                new Vector2(0.960f, 0.365f),
                Vector2.zero,
                Vector2.zero,
                false);
            Image namePlateImg = namePlateRt.GetComponent<Image>();
            namePlateImg.raycastTarget = false;

            // The name is uppercased with the invariant culture, so casing does not depend on the
            // device locale. A long name is auto-sized down to 8 points and then truncated.
            TextMeshProUGUI nameTxt = UiFactory.CreateText(
                "NameTxt",
                namePlateRt,
                skin.DisplayName.ToUpperInvariant(),
                12.5f,
                UiTheme.ParchmentIvory,
                TextAlignmentOptions.Center,
                FontStyles.Bold);
            nameTxt.characterSpacing = 0.5f;
            nameTxt.enableAutoSizing = true;
            nameTxt.fontSizeMin = 8f;
            nameTxt.fontSizeMax = 13f;
            nameTxt.textWrappingMode = TextWrappingModes.NoWrap;
            nameTxt.overflowMode = TextOverflowModes.Truncate;
            nameTxt.rectTransform.anchorMin = new Vector2(0.08f, 0.48f);
            nameTxt.rectTransform.anchorMax = new Vector2(0.92f, 0.96f);
            nameTxt.rectTransform.offsetMin = Vector2.zero;
            nameTxt.rectTransform.offsetMax = Vector2.zero;
            nameTxt.raycastTarget = false;

            // Footer badge pill
            RectTransform badgePillRt = UiFactory.CreatePanel(
                "BadgePill",
                namePlateRt,
                new Color(0.18f, 0.14f, 0.07f, 0.92f),
                new Vector2(0.16f, 0.08f),
                new Vector2(0.84f, 0.44f),
                Vector2.zero,
                Vector2.zero,
                false);
            Image badgeBg = badgePillRt.GetComponent<Image>();
            badgeBg.raycastTarget = false;

            // The "UNLOCKED" text is only the initial state; RefreshAllCards rewrites the text and
            // colors from the skin's status.
            TextMeshProUGUI badgeTxt = UiFactory.CreateText(
                "BadgeTxt",
                badgePillRt,
                "UNLOCKED",
                10f,
                UiTheme.BronzeBright,
                TextAlignmentOptions.Center,
                FontStyles.Bold);
            badgeTxt.characterSpacing = 1f;
            badgeTxt.enableAutoSizing = true;
            badgeTxt.fontSizeMin = 7.5f;
            badgeTxt.fontSizeMax = 10.5f;
            badgeTxt.textWrappingMode = TextWrappingModes.NoWrap;
            badgeTxt.raycastTarget = false;

            // The medallion is centered over the portrait's upper area and, like the veil, is
            // shown only while the skin is locked.
            GameObject lockMedallionObject = new GameObject("LockMedallion");
            lockMedallionObject.transform.SetParent(maskRt, false);
            RectTransform lockRt = lockMedallionObject.AddComponent<RectTransform>();
            lockRt.anchorMin = new Vector2(0.26f, 0.41f);
            lockRt.anchorMax = new Vector2(0.74f, 0.87f);
            lockRt.offsetMin = Vector2.zero;
            lockRt.offsetMax = Vector2.zero;
            Image lockMedallionImg = lockMedallionObject.AddComponent<Image>();
            lockMedallionImg.sprite = UiTheme.SkinsGalleryLockMedallion;
            lockMedallionImg.preserveAspect = true;
            lockMedallionImg.raycastTarget = false;

            // Bronze ornate card frame on top of portrait and nameplate
            GameObject frameObject = new GameObject("OrnateCardFrame");
            frameObject.transform.SetParent(cardRt, false);
            RectTransform frameRt = frameObject.AddComponent<RectTransform>();
            frameRt.anchorMin = Vector2.zero;
            frameRt.anchorMax = Vector2.one;
            frameRt.offsetMin = Vector2.zero;
            frameRt.offsetMax = Vector2.zero;
            Image frameImg = frameObject.AddComponent<Image>();
            Sprite cardFrameSliced = UiTheme.SkinsGalleryCardFrameSliced;
            // Prefers the sliced frame, then the plain frame, then the white sprite. Slicing is
            // applied only if the chosen sprite has a border.
            Sprite cardFrame = cardFrameSliced != null ? cardFrameSliced : UiTheme.SkinsGalleryCardFrame;
            frameImg.sprite = cardFrame != null ? cardFrame : UiFactory.WhiteSprite;
            frameImg.type = cardFrame != null && cardFrame.border.sqrMagnitude > 0.01f
                ? Image.Type.Sliced
                : Image.Type.Simple;
            frameImg.preserveAspect = false;
            frameImg.color = Color.white;
            frameImg.raycastTarget = false;

            Button btn = cardObject.AddComponent<Button>();
            // No automatic transition is used. RefreshAllCards drives the card's scale and tints,
            // and a Selectable tint would fight those colors.
            btn.transition = Selectable.Transition.None;
            
            // The click plays a sound and focuses this card's index, which repaints every card and
            // the details pane.
            btn.onClick.AddListener(delegate
            {
                AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.65f, 0.05f, 0f);
                FocusSkinAtIndex(index);
            });

            // Holds the references that RefreshAllCards recolors, so cards are never searched for
            // again after building.
            return new CarouselCardView
            {
                Skin = skin,
                RootRt = cardRt,
                Button = btn,
                PortraitImg = portraitImg,
                DarkTintImg = darkTint,
                FrameImg = frameImg,
                LockMedallionImg = lockMedallionImg,
                NameText = nameTxt,
                BadgeText = badgeTxt,
                BadgeBg = badgeBg,
            };
        }

        /// <summary>
        /// Picks the card art: the skin's thumbnail first, then its portrait, then the theme's
        /// default portrait. A null skin or a null UiProfile goes straight to the default.
        /// </summary>
        private static Sprite ResolveSkinCardSprite(CharacterSkinDefinitionSO skin)
        {
            if (skin == null)
                return UiTheme.PortraitVex;
            if (skin.UiProfile != null)
            {
                if (skin.UiProfile.SkinThumbnailSprite != null)
                    return skin.UiProfile.SkinThumbnailSprite;
                if (skin.UiProfile.PortraitSprite != null)
                    return skin.UiProfile.PortraitSprite;
            }
            return UiTheme.PortraitVex;
        }

        /// <summary>
        /// Loads progression before any status query. It builds on demand when no root exists,
        /// moves the screen to the last sibling so it draws above its siblings, starts the stage,
        /// and focuses the effective selected skin. It falls back to index 0 when that id is not in
        /// the list, and does nothing further when the list is empty.
        /// </summary>
        public void Open()
        {
            SkinProgressionRuntime.EnsureLoaded();

            if (_root == null)
                Build(_parent, _onClose);

            // Moving the root to the last sibling draws the screen above other children of the
            // same canvas parent.
            _root.transform.SetAsLastSibling();
            _root.SetActive(true);

            if (_stage != null)
                _stage.Show();

            // Lookup uses FindSkinIndex, so hidden skins or unknown ids return -1 and focus falls
            // back to the first card.
            string equippedId = SkinProgressionRuntime.GetEffectiveSelectedSkinId("vex");
            int equippedIndex = FindSkinIndex(equippedId);
            FocusSkinAtIndex(equippedIndex >= 0 ? equippedIndex : 0);
        }

        /// <summary>
        /// Returns early when the screen is not built or not open, so repeated Close calls, e.g.
        /// Escape followed by the back button, release the stage and notify the owner only once.
        /// </summary>
        public void Close()
        {
            if (_root == null || !_root.activeSelf)
                return;

            // The stage is released before the root is hidden and before the owner's callback
            // runs.
            if (_stage != null)
                _stage.HideAndRelease();

            _root.SetActive(false);

            if (_onClose != null)
                _onClose();
        }

        /// <summary>
        /// Returns false for a blank or unknown id and leaves the focus unchanged; otherwise it
        /// focuses the skin and returns true.
        /// </summary>
        public bool FocusSkinById(string skinId)
        {
            int index = FindSkinIndex(skinId);
            if (index < 0)
                return false;

            FocusSkinAtIndex(index);
            return true;
        }

        /// <summary>
        /// Wraps at the end; with 5 skins, index 4 moves to 0.
        /// </summary>
        public void FocusNext()
        {
            if (_skins.Count == 0)
                return;

            FocusSkinAtIndex((_focusedIndex + 1) % _skins.Count);
        }

        public void FocusPrevious()
        {
            if (_skins.Count == 0)
                return;

            // Adding Count before the modulo keeps the value non-negative: from index 0 with 5
            // skins, (0 − 1 + 5) % 5 = 4, the last card.
            FocusSkinAtIndex((_focusedIndex - 1 + _skins.Count) % _skins.Count);
        }

        /// <summary>
        /// The single entry point for focus changes. Arrows, card clicks, keys, the gamepad, Open
        /// and FocusSkinById all end up here.
        /// </summary>
        public void FocusSkinAtIndex(int index)
        {
            if (_skins.Count == 0)
                return;

            // The double modulo maps any int into range, including negatives. For example, -7 with
            // 5 skins gives -7 % 5 = -2, then (-2 + 5) % 5 = 3. The first remainder lies strictly
            // between -Count and Count, so adding Count cannot overflow.
            _focusedIndex = ((index % _skins.Count) + _skins.Count) % _skins.Count;
            // The cards are repainted first, then the details pane and stage. Both query the
            // status anew rather than caching it.
            RefreshAllCards();
            RefreshDetailsAndStage();
        }

        /// <summary>
        /// Selects the focused skin for its own ChampionId through SkinProgressionRuntime. On
        /// failure nothing is repainted and the method returns false. On success both views
        /// refresh, because the "equipped" status has moved to this skin.
        /// </summary>
        public bool TryEquipFocusedSkin()
        {
            CharacterSkinDefinitionSO skin = FocusedSkin;
            if (skin == null)
                return false;

            bool success = SkinProgressionRuntime.TrySelectSkin(skin.SkinId, skin.ChampionId);
            if (success)
            {
                AudioManager.Instance?.PlaySfx("sfx_level_up", 0.78f, -1f, 0f);
                RefreshAllCards();
                RefreshDetailsAndStage();
            }
            return success;
        }

        /// <summary>
        /// The equip button is interactable only for the Unlocked status, but TryEquipFocusedSkin
        /// can still fail. The failure plays a quieter click as feedback.
        /// </summary>
        private void OnEquipButtonClicked()
        {
            if (!TryEquipFocusedSkin())
            {
                AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.55f, 0.04f, 0f);
            }
        }

        /// <summary>
        /// For each card it queries the access status and treats Equipped and Unlocked as unlocked.
        /// The focused card is scaled to 1.07, and the frame, portrait, veil, medallion, name and
        /// badge are restyled. Cards and _skins share indices, so the card at i == _focusedIndex is
        /// the focused skin.
        /// </summary>
        public void RefreshAllCards()
        {
            for (int i = 0; i < _cards.Count; i++)
            {
                CarouselCardView card = _cards[i];
                SkinAccessStatus status = SkinProgressionRuntime.GetSkinAccessStatus(card.Skin);
                bool isFocused = i == _focusedIndex;
                bool unlocked = status == SkinAccessStatus.Equipped || status == SkinAccessStatus.Unlocked;

                // Scale & glow highlight
                card.RootRt.localScale = isFocused ? new Vector3(1.070f, 1.070f, 1f) : Vector3.one;

                if (card.FrameImg != null)
                {
                    // The focused card gets the brightest frame tint, unlocked cards a warm mid
                    // tint, and locked cards the dimmest, most transparent one.
                    card.FrameImg.color = isFocused
                        ? new Color(1.18f, 1.12f, 0.98f, 1f)
                        : unlocked
                            ? new Color(0.82f, 0.76f, 0.68f, 0.94f)
                            : new Color(0.55f, 0.50f, 0.50f, 0.85f);
                }

                // Lock veil
                if (card.PortraitImg != null)
                    card.PortraitImg.color = unlocked ? Color.white : new Color(0.42f, 0.39f, 0.48f, 1f);

                if (card.DarkTintImg != null)
                    card.DarkTintImg.enabled = !unlocked;

                if (card.LockMedallionImg != null)
                    card.LockMedallionImg.enabled = !unlocked;

                // Name & Badge text
                if (card.NameText != null)
                {
                    card.NameText.color = isFocused
                        ? UiTheme.BronzeBright
                        : unlocked ? UiTheme.ParchmentIvory : UiTheme.ParchmentMuted;
                }

                if (card.BadgeText != null && card.BadgeBg != null)
                {
                    switch (status)
                    {
                        case SkinAccessStatus.Equipped:
                            card.BadgeText.text = "EQUIPPED";
                            card.BadgeText.color = UiTheme.ObsidianInlay;
                            card.BadgeBg.color = UiTheme.BronzeBright;
                            break;

                        case SkinAccessStatus.Unlocked:
                            card.BadgeText.text = "UNLOCKED";
                            card.BadgeText.color = UiTheme.BronzeBright;
                            card.BadgeBg.color = new Color(0.18f, 0.14f, 0.08f, 0.92f);
                            break;

                        case SkinAccessStatus.LockedMilestone:
                            // A RequiredThreshold of 0 or less falls back to 25, so that skin's
                            // badge reads "25 WAVES". RefreshDetailsAndStage uses the same
                            // fallback.
                            int threshold = card.Skin.Unlock.RequiredThreshold > 0
                                ? card.Skin.Unlock.RequiredThreshold
                                : 25;
                            card.BadgeText.text = $"{threshold} WAVES";
                            card.BadgeText.color = UiTheme.ChampagneGold;
                            card.BadgeBg.color = new Color(0.20f, 0.09f, 0.28f, 0.92f);
                            break;

                        case SkinAccessStatus.LockedRedeemCode:
                            card.BadgeText.text = "SPECIAL CODE";
                            card.BadgeText.color = UiTheme.ChampagneGold;
                            card.BadgeBg.color = new Color(0.24f, 0.12f, 0.14f, 0.92f);
                            break;

                        // The default branch shares this case, so any status not listed above also
                        // shows the multiplayer badge.
                        case SkinAccessStatus.UnavailableFutureMultiplayer:
                        default:
                            card.BadgeText.text = "MULTIPLAYER";
                            card.BadgeText.color = UiTheme.ParchmentMuted;
                            card.BadgeBg.color = new Color(0.11f, 0.10f, 0.16f, 0.92f);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Repaints the details pane and stage for the focused skin, doing nothing when no skin is
        /// focused. The status decides the badge, the requirement lines, the equip button, whether
        /// recall is shown, and whether the stage previews the skin as locked.
        /// </summary>
        private void RefreshDetailsAndStage()
        {
            CharacterSkinDefinitionSO skin = FocusedSkin;
            if (skin == null)
                return;

            SkinAccessStatus status = SkinProgressionRuntime.GetSkinAccessStatus(skin);
            bool unlocked = status == SkinAccessStatus.Equipped || status == SkinAccessStatus.Unlocked;

            if (_skinTitleText != null)
                _skinTitleText.text = skin.DisplayName.ToUpperInvariant();

            if (_flavorText != null)
                _flavorText.text = GetSkinFlavorDescription(skin);

            if (_detailsLockIcon != null)
                _detailsLockIcon.enabled = !unlocked;

            if (_requirementText != null)
            {
                // For unlocked skins the lock icon is hidden, so the requirement text moves left
                // to 6% and grows down to 15% of the box, since no progress line is shown. Locked
                // skins get back the 22%/46% layout beside the icon.
                _requirementText.rectTransform.anchorMin = new Vector2(unlocked ? 0.06f : 0.22f, unlocked ? 0.15f : 0.46f);
                _requirementText.rectTransform.anchorMax = new Vector2(0.95f, 0.88f);
            }

            if (_progressText != null)
            {
                // The progress line follows the same left edge so the two texts stay aligned in
                // both layouts.
                _progressText.rectTransform.anchorMin = new Vector2(unlocked ? 0.06f : 0.22f, 0.10f);
                _progressText.rectTransform.anchorMax = new Vector2(0.95f, 0.46f);
            }

            // Only the Unlocked status makes the equip button interactable and gold. Every other
            // status shows a disabled dark button with a status label.
            switch (status)
            {
                case SkinAccessStatus.Equipped:
                    SetStatusBadge("EQUIPPED", UiTheme.ObsidianInlay, UiTheme.BronzeBright);
                    // Equipped and Unlocked pass an empty second line, which makes
                    // SetRequirementText hide the progress text.
                    SetRequirementText(
                        skin.IsVanillaBaseline ? "Unlocked by default  •  Always available" : "Currently equipped for Vex",
                        string.Empty,
                        UiTheme.BronzeBright);
                    ConfigureEquipButton("EQUIPPED", false, false);
                    break;

                case SkinAccessStatus.Unlocked:
                    SetStatusBadge("UNLOCKED", UiTheme.BronzeBright, new Color(0.18f, 0.14f, 0.08f, 0.92f));
                    SetRequirementText(
                        "Unlocked  •  Ready to equip for Summoner's Rift",
                        string.Empty,
                        UiTheme.LiquidEmerald);
                    ConfigureEquipButton("EQUIP", true, true);
                    break;

                case SkinAccessStatus.LockedMilestone:
                    SetStatusBadge("LOCKED  •  CHALLENGE", UiTheme.ChampagneGold, new Color(0.22f, 0.10f, 0.30f, 0.92f));
                    // The same 25-wave fallback as the card badge applies. A non-blank DisplayHint
                    // replaces the generated sentence entirely.
                    int threshold = skin.Unlock.RequiredThreshold > 0 ? skin.Unlock.RequiredThreshold : 25;
                    string mText = string.IsNullOrWhiteSpace(skin.Unlock.DisplayHint)
                        ? $"Clear {threshold} waves in a single run"
                        : skin.Unlock.DisplayHint;
                    // The progress string is formatted by SkinProgressionRuntime, so its wording
                    // and numbers come from the saved progression.
                    string pText = SkinProgressionRuntime.FormatMilestoneProgressLabel(skin);
                    SetRequirementText(mText, pText, UiTheme.ChampagneGold);
                    ConfigureEquipButton("LOCKED", false, false);
                    break;

                case SkinAccessStatus.LockedRedeemCode:
                    SetStatusBadge("LOCKED  •  CODE", UiTheme.ChampagneGold, new Color(0.28f, 0.12f, 0.16f, 0.92f));
                    string cheatDesc = string.IsNullOrWhiteSpace(skin.Unlock.DisplayHint)
                        ? "Redeem a special code in Options to unlock"
                        : skin.Unlock.DisplayHint;
                    SetRequirementText(cheatDesc, "Open SETTINGS  →  REDEEM", UiTheme.ChampagneGold);
                    ConfigureEquipButton("LOCKED", false, false);
                    break;

                // Covers UnavailableFutureMultiplayer and any other status, mirroring the card
                // badge's default branch.
                default:
                    SetStatusBadge("FUTURE MULTIPLAYER", UiTheme.ParchmentMuted, new Color(0.11f, 0.10f, 0.16f, 0.94f));
                    string futureDesc = string.IsNullOrWhiteSpace(skin.Unlock.DisplayHint)
                        ? "Available in a future multiplayer update"
                        : skin.Unlock.DisplayHint;
                    SetRequirementText(futureDesc, "Not playable in version 1.0", UiTheme.ParchmentMuted);
                    ConfigureEquipButton("UNAVAILABLE", false, false);
                    break;
            }

            if (_recallPreviewBtn != null)
            {
                // The recall preview is offered only for skins the player can use.
                _recallPreviewBtn.gameObject.SetActive(unlocked);
            }

            if (_stage != null)
            {
                // The second argument is true for locked skins, so the stage learns whether to
                // present the preview as locked.
                _stage.PreviewSkin(skin, !unlocked);
            }
        }

        /// <summary>
        /// Sets the badge text, text color and background in one place; either part is skipped if
        /// its widget is missing.
        /// </summary>
        private void SetStatusBadge(string text, Color fg, Color bg)
        {
            if (_statusBadgeText != null)
            {
                _statusBadgeText.text = text;
                _statusBadgeText.color = fg;
            }
            if (_statusBadgeBg != null)
            {
                _statusBadgeBg.color = bg;
            }
        }

        /// <summary>
        /// An empty or null secondary both clears the progress text and deactivates its object, so
        /// the line takes no visible space.
        /// </summary>
        private void SetRequirementText(string primary, string secondary, Color primaryColor)
        {
            if (_requirementText != null)
            {
                _requirementText.text = primary;
                _requirementText.color = primaryColor;
            }
            if (_progressText != null)
            {
                _progressText.text = secondary ?? string.Empty;
                _progressText.gameObject.SetActive(!string.IsNullOrEmpty(secondary));
            }
        }

        /// <summary>
        /// The gold variant uses the apply sprite with a dark label; otherwise the cancel sprite
        /// with a muted label. A non-interactable button also gets a dim tint on the image itself,
        /// in addition to the Button's disabled color.
        /// </summary>
        private void ConfigureEquipButton(string label, bool interactable, bool isGold)
        {
            if (_equipBtn != null)
            {
                _equipBtn.interactable = interactable;
            }

            if (_equipBtnImg != null)
            {
                Sprite sliced = isGold ? UiTheme.ButtonGoldActionApplySliced : UiTheme.ButtonDarkActionCancelSliced;
                _equipBtnImg.sprite = sliced != null ? sliced : UiFactory.WhiteSprite;
                _equipBtnImg.type = sliced != null && sliced.border.sqrMagnitude > 0.01f
                    ? Image.Type.Sliced
                    : Image.Type.Simple;
                _equipBtnImg.color = interactable ? Color.white : new Color(0.65f, 0.62f, 0.68f, 0.85f);
            }

            if (_equipBtnLabel != null)
            {
                _equipBtnLabel.text = label;
                _equipBtnLabel.color = isGold ? UiTheme.ObsidianInlay : UiTheme.ParchmentMuted;
            }
        }

        /// <summary>
        /// Chooses the flavor text in priority order: the vanilla baseline first, then the unlock
        /// mode, then the release availability for any other mode.
        /// </summary>
        private static string GetSkinFlavorDescription(CharacterSkinDefinitionSO skin)
        {
            if (skin == null)
                return string.Empty;

            if (skin.IsVanillaBaseline)
            {
                return "Vex's signature Shadow Isles silhouette — brooding indigo mist, Gloom sigils, and classic Shadow companion.";
            }

            switch (skin.Unlock.Mode)
            {
                case SkinUnlockMode.GameplayMilestone:
                    return "Fractured dimensional flame, prismatic neon-void ability VFX, custom Shadow choreography, and full Empyrean processed voice & SFX.";

                case SkinUnlockMode.RedeemCode:
                    return "Reluctant anniversary party attire with festive confetti spell accents and authentic Recall Needle choreography.";

                default:
                    if (skin.ReleaseAvailability == SkinReleaseAvailability.DeferredOptional)
                    {
                        return "Alternate Shadow-Hextech wardrobe crafted for Summoner's Shadow's upcoming multiplayer milestone.";
                    }
                    return "Alternate Vex wardrobe appearance.";
            }
        }

        /// <summary>
        /// Case-insensitive ordinal match that returns the first matching index. A null or
        /// whitespace id returns -1 without scanning.
        /// </summary>
        private int FindSkinIndex(string skinId)
        {
            if (string.IsNullOrWhiteSpace(skinId))
                return -1;

            for (int i = 0; i < _skins.Count; i++)
            {
                if (string.Equals(_skins[i].SkinId, skinId, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Starts from Unity's default ColorBlock, so unset fields such as colorMultiplier keep
        /// their defaults. It replaces the state tints and sets a fast 0.08-second fade.
        /// </summary>
        internal static void ConfigureButtonColors(Button btn)
        {
            ColorBlock colors = ColorBlock.defaultColorBlock;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.14f, 1.09f, 1.01f, 1f);
            colors.selectedColor = new Color(1.18f, 1.12f, 1.03f, 1f);
            colors.pressedColor = new Color(0.84f, 0.78f, 0.72f, 1f);
            colors.disabledColor = new Color(0.70f, 0.66f, 0.72f, 0.85f);
            colors.fadeDuration = 0.08f;
            btn.colors = colors;
        }

        /// <summary>
        /// Polls input only while the screen is open. Escape or the east button closes the screen
        /// and returns before any browsing input that frame. On the keyboard, left takes precedence
        /// over right. The gamepad is checked after the keyboard, so a key and a shoulder press in
        /// the same frame move the focus twice.
        /// </summary>
        private void Update()
        {
            if (!IsOpen)
                return;

            // Keyboard.current is null when no keyboard is present, so the keyboard block is
            // skipped entirely.
            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.escapeKey.wasPressedThisFrame)
                {
                    Close();
                    return;
                }
                if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame)
                {
                    AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.65f, 0.05f, 0f);
                    FocusPrevious();
                }
                else if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame)
                {
                    AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.65f, 0.05f, 0f);
                    FocusNext();
                }
            }

            Gamepad gp = Gamepad.current;
            if (gp != null)
            {
                if (gp.buttonEast.wasPressedThisFrame)
                {
                    Close();
                    return;
                }
                // The dpad controls are null-checked before reading them; the left shoulder and
                // the dpad left both browse backward.
                if (gp.leftShoulder.wasPressedThisFrame || (gp.dpad.left != null && gp.dpad.left.wasPressedThisFrame))
                {
                    AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.65f, 0.05f, 0f);
                    FocusPrevious();
                    return;
                }
                if (gp.rightShoulder.wasPressedThisFrame || (gp.dpad.right != null && gp.dpad.right.wasPressedThisFrame))
                {
                    AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.65f, 0.05f, 0f);
                    FocusNext();
                    return;
                }
            }
        }

        /// <summary>
        /// A plain holder for one card's widgets and skin, written once in CreateSkinCard and read
        /// by RefreshAllCards.
        /// </summary>
        private sealed class CarouselCardView
        {
            public CharacterSkinDefinitionSO Skin;
            public RectTransform RootRt;
            public Button Button;
            public Image PortraitImg;
            public Image DarkTintImg;
            public Image FrameImg;
            public Image LockMedallionImg;
            public TextMeshProUGUI NameText;
            public TextMeshProUGUI BadgeText;
            public Image BadgeBg;
        }

        /// <summary>
        /// Transparent drag surface detecting pointer drags to rotate the skins stage.
        /// </summary>
        private sealed class TurntableDragZone : MonoBehaviour, IDragHandler, IBeginDragHandler
        {
            /// <summary>
            /// Set by BuildUiHierarchy to add the received value to the stage yaw. A null value
            /// makes drags do nothing.
            /// </summary>
            public Action<float> OnHorizontalDrag;

            /// <summary>
            /// Does nothing; rotation comes only from the per-event deltas handled in OnDrag.
            /// </summary>
            public void OnBeginDrag(PointerEventData eventData)
            {
            }

            /// <summary>
            /// Only the horizontal pointer movement is used, negated and scaled by 0.42. A 10-pixel
            /// drag to the right sends -4.2 to the callback; vertical movement is ignored.
            /// </summary>
            public void OnDrag(PointerEventData eventData)
            {
                if (OnHorizontalDrag != null)
                {
                    // Invert: dragging cursor right rotates skin to the left and vice versa.
                    OnHorizontalDrag(-eventData.delta.x * 0.42f);
                }
            }
        }
    }
}
