/*
 * Builds and runs the main menu entirely in code. Start resets time scale and global shader state,
 * makes sure an AudioManager and a MenuCombatShowcase exist, loads settings and stats, builds the
 * menu canvas, then subscribes to settings changes and may play a logo splash once per session.
 * Menu elements are placed as fractions of the arch backdrop's content frame, and their font sizes
 * are rescaled through the fitter's layout callback. The Settings and Skins panels share the
 * canvas: opening one closes the other and hides the title stack, and their close callbacks
 * restore it and return focus. Update re-applies layout when the mobile/desktop profile flips,
 * routes Escape to Settings, orbits the camera and pulses the footer; PLAY fades out and loads the
 * arena scene.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using MellaLix.Core;
using MellaLix.Audio;
using MellaLix.Persistence;
using MellaLix.Game;
using MellaLix.Player;

namespace MellaLix.UI
{
    /// <summary>
    /// Owns every runtime-built menu object through the fields below, so BuildMenuUi must run
    /// before any open/close, layout or focus method has anything to act on; those methods
    /// null-check their fields and do nothing until then.
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// Static, so it survives scene reloads within a play session: returning to the menu from
        /// the arena does not replay the splash. It is set only once a splash actually starts.
        /// </summary>
        private static bool _splashShownThisSession;

        [SerializeField] private Transform _orbitPivot;
        [SerializeField] private Camera _menuCamera;
        private MenuCombatShowcase _showcase;
        private VexAnimationDriver _showcaseAnim;
        private SettingsUI _settingsUi;
        private SkinsGalleryUI _skinsGalleryUi;
        private Image _fadeOverlay;
        private TextMeshProUGUI _footerPlatformText;
        private TextMeshProUGUI _titleText;
        private RectTransform _bottomRecordRt;
        private Button _playBtn;
        private Button _skinsBtn;
        private Button _settingsBtn;
        private Button _quitBtn;
        private GameObject _menuChromeRoot;
        private UiArchBackdropFitter _archFitter;
        /// <summary>
        /// Set by StartGame and never cleared here, so repeated PLAY presses during the fade start
        /// only one load; loading the arena scene replaces this object.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Orbit position in degrees, advanced in Update and turned into a camera position by
        /// UpdateOrbitCamera.
        /// </summary>
        private float _orbitAngle;
        /// <summary>
        /// The layout profile last applied. Update and the panel close callbacks compare it with
        /// UiPlatformProfile.IsMobileLayout and re-apply layout only when the two differ.
        /// </summary>
        private bool _builtForMobile;
        /// <summary>
        /// Parent of the title, PLAY, menu rows and record bar inside the arch frame; toggled as
        /// one unit by SetMainContentVisible.
        /// </summary>
        private RectTransform _mainContentRoot;
        /// <summary>
        /// Parent of the top-right gear button and the platform footer. It has a SafeAreaFitter and
        /// sits beside the arch backdrop rather than inside it, so only these corner elements are
        /// inset.
        /// </summary>
        private RectTransform _safeContentRoot;

        /// <summary>Recreated each menu build; avoid serialized refs.</summary>
        private TextMeshProUGUI _playLabel;
        /// <summary>
        /// Kept so OnArchLayoutUpdated can rescale each row label after the arch backdrop resizes.
        /// </summary>
        private TextMeshProUGUI _skinsRowLabel;
        private TextMeshProUGUI _settingsRowLabel;
        private TextMeshProUGUI _quitRowLabel;
        private TextMeshProUGUI _recordText;

        // ── Normalized layout (% of visible ARCH) ──────────────────────────
        // Stone footprint: X 0.15–0.936, Y 0.18–0.818 (empty notch upper-right).
        private const float TitleMinX = 0.15f;
        /// <summary>
        /// Title box spans X 0.15–0.362 and Y 0.640–0.690 of the arch content frame, a band 0.05
        /// tall that auto-sized text fills.
        /// </summary>
        private const float TitleMaxX = 0.362f;
        private const float TitleMinY = 0.640f;
        private const float TitleMaxY = 0.690f;

        /// <summary>
        /// Sits 0.008 below TitleMinY, so the diamond hairline runs just under the title text.
        /// </summary>
        private const float TitleRuleY = 0.632f;

        /// <summary>
        /// PLAY spans slightly wider than the menu rows (0.135–0.405 against 0.185–0.378), so the
        /// ribbon reads as the main action.
        /// </summary>
        private const float PlayMinX = 0.135f;
        private const float PlayMaxX = 0.405f;
        private const float PlayCenterY = 0.54f;

        // Stone rim inset (~3.4% X at mid height) — keep controls off the gold ring.
        private const float RowMinX = 0.185f;
        private const float RowMaxX = 0.378f;

        /// <summary>
        /// Record bar spans Y 0.256–0.296, below the lowest row; on mobile the QUIT row bottom is
        /// 0.304, which still leaves a gap.
        /// </summary>
        private const float RecordMinX = 0.142f;
        private const float RecordMaxX = 0.372f;
        private const float RecordMinY = 0.256f;
        private const float RecordMaxY = 0.296f;

        /// <summary>
        /// SubsystemRegistration runs when the runtime starts, before the first scene loads, so the
        /// splash flag begins each play session false even when static state carries over between
        /// editor play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSplashSessionFlag()
        {
            _splashShownThisSession = false;
        }

        public SettingsUI SettingsUi => _settingsUi;

        public SkinsGalleryUI SkinsGalleryUi => _skinsGalleryUi;

        public MenuCombatShowcase Showcase => _showcase;

        /// <summary>
        /// True while the main title stone + menu list are visible (not the expanded Skins panel).
        /// Used so the GlobalInputBlocker can still suppress the first PLAY click after boot.
        /// </summary>
        public bool IsMainMenuChromeVisible =>
            _menuChromeRoot != null && _menuChromeRoot.activeSelf &&
            _mainContentRoot != null && _mainContentRoot.gameObject.activeSelf;

        private void Start()
        {
            // Restores normal speed whatever time scale the previous scene left behind. The splash
            // and the orbit use unscaled time regardless.
            Time.timeScale = 1f;
            Shader.SetGlobalVector("_RiftFowParams", Vector4.zero);
            RiftAtmosphereState.ResetGlobalShaderDefaults();

            // Other code reaches audio through AudioManager.Instance, so one is created here if
            // none exists when the menu opens directly.
            if (AudioManager.Instance == null)
            {
                GameObject audioGo = new GameObject("AudioManager");
                audioGo.AddComponent<AudioManager>();
            }

            // Settings are loaded before ApplyAndSave re-applies them, and stats are loaded before
            // BuildMenuUi reads SettingsRuntime.Stats for the record bar.
            SettingsRuntime.LoadSettings();
            SkinProgressionRuntime.NotifyRunEnded();
            SettingsRuntime.LoadStats();
            SettingsRuntime.ApplyAndSave(SettingsRuntime.Settings);

            if (_menuCamera == null)
                _menuCamera = Camera.main;

            // An existing showcase in the scene is reused; otherwise a new one is created on its
            // own GameObject.
            _showcase = FindAnyObjectByType<MenuCombatShowcase>();
            if (_showcase == null)
            {
                var showcaseGo = new GameObject("MenuCombatShowcase");
                _showcase = showcaseGo.AddComponent<MenuCombatShowcase>();
            }

            if (_showcase == null && _orbitPivot != null)
            {
                _showcaseAnim = _orbitPivot.GetComponentInChildren<VexAnimationDriver>(true);
                _showcaseAnim?.StartMenuIdle();
                UpdateOrbitCamera();
            }

            // The UI is built before subscribing to OnSettingsApplied, so the ApplyAndSave call
            // above cannot trigger a layout pass while the menu objects are still null.
            BuildMenuUi();
            // Unsubscribed in OnDestroy, because the event is static and would otherwise keep
            // calling into a destroyed menu after the scene unloads.
            SettingsRuntime.OnSettingsApplied += HandleSettingsApplied;
            TryStartCustomSplashOverlay();
        }

        private void OnDestroy()
        {
            SettingsRuntime.OnSettingsApplied -= HandleSettingsApplied;
        }

        private void HandleSettingsApplied(SettingsData _)
        {
            // Any settings apply re-runs the full responsive layout using the current profile,
            // even if nothing layout-related changed.
            ApplyResponsiveLayout(UiPlatformProfile.IsMobileLayout);
        }
        
        private void TryStartCustomSplashOverlay()
        {
            // Batch mode skips the splash. When the logo resource fails to load, the method
            // returns before the flag is set, so the next menu Start tries again.
            if (_splashShownThisSession || Application.isBatchMode)
                return;

            Sprite logoSprite = Resources.Load<Sprite>("UI/ZalvoFen_SplashLogo");
            if (logoSprite == null)
                return;

            _splashShownThisSession = true;
            // Nothing is selected under the splash, so Enter skips it instead of submitting PLAY.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            StartCoroutine(PlayStartupSplashRoutine(logoSprite));
        }
        
        private IEnumerator PlayStartupSplashRoutine(Sprite logoSprite)
        {
            // Sort order 200 places the splash above the menu canvas (10), so the fully built menu
            // sits hidden underneath and is revealed as the curtain lifts.
            var splashCanvas = UiFactory.CreateRootCanvas("ZalvoFenSplashCanvas", 200);

            var backdrop = UiFactory.CreatePanel("SplashBackdrop", splashCanvas.transform,
                new Color(0.032f, 0.024f, 0.062f, 1f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, false);
            var backdropImg = backdrop.GetComponent<Image>();
            // The opaque backdrop swallows clicks and taps until the logo has faded, so input
            // cannot reach the menu below.
            backdropImg.raycastTarget = true; // Blocks input until fade out begins

            var logoGo = new GameObject("SplashLogo");
            logoGo.transform.SetParent(backdrop, false);
            var logoRt = logoGo.AddComponent<RectTransform>();
            // Compact floating centerpiece
            logoRt.anchorMin = new Vector2(0.14f, 0.14f);
            logoRt.anchorMax = new Vector2(0.86f, 0.86f);
            logoRt.offsetMin = Vector2.zero;
            logoRt.offsetMax = Vector2.zero;

            var logoImg = logoGo.AddComponent<Image>();
            logoImg.sprite = logoSprite;
            logoImg.preserveAspect = true;
            logoImg.raycastTarget = false;
            logoImg.color = new Color(1f, 1f, 1f, 0f);

            // 1. Buffer delay so the logo does not pop abruptly on frame 1
            const float bufferDelay = 0.14f;
            float elapsed = 0f;
            while (elapsed < bufferDelay)
            {
                // Each frame advance is capped at 0.05 s, so a long first frame after scene load
                // cannot skip the animation. Very slow frames therefore stretch the timeline
                // instead of jumping ahead. The steps take about 3.06 s in total unskipped (0.14 +
                // 0.72 + 1.2 + 0.55 + 0.45).
                elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                yield return null;
            }

            // 2. Fade and subtle zoom in (0.72s)
            bool skipped = false;
            const float fadeInDur = 0.72f;
            elapsed = 0f;
            while (elapsed < fadeInDur)
            {
                elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                float t = Mathf.Clamp01(elapsed / fadeInDur);
                // Alpha follows an out-cubic curve while the scale rises from 0.93 to 1, so most
                // of the fade-in happens early.
                float smooth = Ease.OutCubic(t);
                logoImg.color = new Color(1f, 1f, 1f, smooth);

                float scale = Mathf.Lerp(0.93f, 1f, smooth);
                logoRt.localScale = new Vector3(scale, scale, 1f);

                // Skipping becomes possible only after 0.45 s of fade-in, so a press carried over
                // from loading is not taken as a skip. A skip here jumps straight to the fade-out
                // with the logo only partly visible.
                if (elapsed > 0.45f && IsSplashSkipPressed())
                {
                    skipped = true;
                    break;
                }
                yield return null;
            }

            // 3. Hold duration (1.2s total hold, allowing edge skip on click/key)
            const float totalHoldDur = 1.2f;
            elapsed = 0f;
            // The hold zooms from 1.0 to 1.035 over 1.2 s. It is skipped entirely when the fade-in
            // was skipped, and any frame with a skip press ends it.
            while (!skipped && elapsed < totalHoldDur)
            {
                elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                float t = Mathf.Clamp01(elapsed / totalHoldDur);
                float subtleZoom = Mathf.Lerp(1.0f, 1.035f, t);
                logoRt.localScale = new Vector3(subtleZoom, subtleZoom, 1f);

                if (IsSplashSkipPressed())
                {
                    skipped = true;
                    break;
                }
                yield return null;
            }

            // 4. Fade out logo quickly and smoothly
            float currentLogoAlpha = logoImg.color.a;
            float currentLogoScale = logoRt.localScale.x;
            // A skip shortens both the logo fade-out and the curtain lift to 0.25 s each.
            float fadeOutDur = skipped ? 0.25f : 0.55f;

            elapsed = 0f;
            while (elapsed < fadeOutDur)
            {
                elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                float t = Mathf.Clamp01(elapsed / fadeOutDur);
                float smooth = Mathf.SmoothStep(0f, 1f, t);

                logoImg.color = new Color(1f, 1f, 1f, Mathf.Lerp(currentLogoAlpha, 0f, smooth));

                float fadeOutScale = Mathf.Lerp(currentLogoScale, currentLogoScale + 0.025f, smooth);
                logoRt.localScale = new Vector3(fadeOutScale, fadeOutScale, 1f);
                yield return null;
            }

            logoImg.color = new Color(1f, 1f, 1f, 0f);
            // Input is released before the curtain lifts, so the menu can be used while the dark
            // backdrop is still fading away.
            backdropImg.raycastTarget = false; // Unblock UI interaction immediately when logo is gone

            // 5. Clean dark curtain lift (reveal home screen)
            float curtainDur = skipped ? 0.25f : 0.45f;
            elapsed = 0f;
            Color bgCol = backdropImg.color;
            while (elapsed < curtainDur)
            {
                elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                float t = Mathf.Clamp01(elapsed / curtainDur);
                // The backdrop's own colour is kept and only its alpha drops from 1 to 0 on an
                // out-cubic curve.
                bgCol.a = 1f - Ease.OutCubic(t);
                backdropImg.color = bgCol;
                yield return null;
            }

            // Destroying the canvas removes the backdrop and logo together. Focus then goes to
            // PLAY, because selection was cleared when the splash started.
            Destroy(splashCanvas.gameObject);
            FocusPlayButton();
        }

        /// <summary>
        /// Uses wasPressedThisFrame on each device, so only a fresh press counts; a key already
        /// held before the splash does not skip it repeatedly. The result is polled once per frame
        /// by the splash loops.
        /// </summary>
        private static bool IsSplashSkipPressed()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null && (keyboard.escapeKey.wasPressedThisFrame ||
                                     keyboard.spaceKey.wasPressedThisFrame ||
                                     keyboard.enterKey.wasPressedThisFrame))
                return true;

            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
                return true;

            var touchscreen = UnityEngine.InputSystem.Touchscreen.current;
            if (touchscreen != null && touchscreen.primaryTouch.press.wasPressedThisFrame)
                return true;

            var gamepad = UnityEngine.InputSystem.Gamepad.current;
            if (gamepad != null && (gamepad.buttonSouth.wasPressedThisFrame || gamepad.startButton.wasPressedThisFrame))
                return true;

            return false;
        }
        
        private void BuildMenuUi()
        {
            // The EventSystem is created with the Input System UI module, matching the Input
            // System devices polled elsewhere in this class.
            if (FindAnyObjectByType<EventSystem>() == null)
            {
                var es = new GameObject("EventSystem");
                es.AddComponent<EventSystem>();
                es.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            }

            bool isMobile = UiPlatformProfile.IsMobileLayout;
            _builtForMobile = isMobile;

            // All menu chrome, the Settings and Skins panels and the fade overlay share this one
            // canvas, so their draw order follows the order they are created below.
            var canvas = UiFactory.CreateRootCanvas("MainMenuCanvas", 10);

            var menuChromeGo = new GameObject("MainMenuChromeRoot");
            menuChromeGo.transform.SetParent(canvas.transform, false);
            var menuChromeRt = menuChromeGo.AddComponent<RectTransform>();
            menuChromeRt.anchorMin = Vector2.zero;
            menuChromeRt.anchorMax = Vector2.one;
            menuChromeRt.offsetMin = Vector2.zero;
            menuChromeRt.offsetMax = Vector2.zero;
            _menuChromeRoot = menuChromeGo;

            // The arch fitter supplies ContentFrame, the rect that every normalized X/Y constant
            // is relative to, and calls OnArchLayoutUpdated with its measured sizes.
            _archFitter = UiFactory.CreateResponsiveArchBackdrop("MainMenuArchOverlay", menuChromeRt, true, OnArchLayoutUpdated);

            RectTransform content = _archFitter.ContentFrame;
            // Pin masks are added only when the theme provides the bespoke arch overlay; their Y
            // spans (0.628–0.693 and 0.32–0.493) bracket the title band and the row area.
            bool bespokePins = UiTheme.MainMenuArchOverlay != null;

            _mainContentRoot = UiFactory.CreateAnchoredRect("MainMenuContent", content,
                Vector2.zero, Vector2.one);

            if (bespokePins)
            {
                UiFactory.CreateArchPinMask("PinMask_Title", _mainContentRoot, 0.628f, 0.693f);
                UiFactory.CreateArchPinMask("PinMask_Rows", _mainContentRoot, 0.32f, 0.493f);
            }

            _titleText = UiFactory.CreateText("GameTitle", _mainContentRoot, "SUMMONER'S SHADOW", 24,
                UiTheme.BronzeBright, TextAlignmentOptions.Center, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(_titleText, gold: true, small: false);
            _titleText.characterSpacing = 4.2f;
            _titleText.textWrappingMode = TextWrappingModes.NoWrap;
            // Auto-sizing runs between 14 and 26 at first; OnArchLayoutUpdated later rescales both
            // limits with the screen height.
            _titleText.enableAutoSizing = true;
            _titleText.fontSizeMin = 14f;
            _titleText.fontSizeMax = 26f;
            SetArchAnchors(_titleText.rectTransform, TitleMinX, TitleMinY, TitleMaxX, TitleMaxY);

            // The hairline runs from X 0.1701 to 0.3351 (0.2526 ± 0.0825), slightly inside the
            // title box's 0.15–0.362.
            const float titleRuleCenterX = 0.2526f;
            float titleHalfSpan = 0.0825f;
            UiFactory.CreateDiamondHairline(
                "GameTitleRule", _mainContentRoot,
                new Vector2(titleRuleCenterX - titleHalfSpan, TitleRuleY),
                new Vector2(titleRuleCenterX + titleHalfSpan, TitleRuleY),
                new Vector2(0, -0.75f), new Vector2(0, 0.75f),
                0.55f);

            _playBtn = BuildHeroPlayRibbonButton(_mainContentRoot, StartGame, out _playLabel);
            // These anchors replace the ones set inside BuildHeroPlayRibbonButton, giving Y
            // 0.4917–0.5883 around PlayCenterY 0.54.
            float playHalfH = 0.048315782f;
            SetArchAnchors(_playBtn.GetComponent<RectTransform>(),
                PlayMinX, PlayCenterY - playHalfH, PlayMaxX, PlayCenterY + playHalfH);

            // Falls back to the trophy icon when the theme has no skins icon. The row font size
            // here is the starting size, later overwritten by OnArchLayoutUpdated.
            _skinsBtn = UiFactory.CreateLuxuryMenuRow(
                "Menu_SKINS", _mainContentRoot,
                UiTheme.IconMenuSkins != null ? UiTheme.IconMenuSkins : UiTheme.IconMenuTrophy,
                "SKINS", isMobile ? 23f : 21f, OpenSkinsGallery,
                out UiLuxuryRowHighlight skinsHi, out Image skinsIcon, out _skinsRowLabel);
            ConfigureArchRow(skinsIcon, _skinsRowLabel);

            _settingsBtn = UiFactory.CreateLuxuryMenuRow(
                "Menu_SETTINGS", _mainContentRoot,
                UiTheme.IconMenuSettings, "SETTINGS", isMobile ? 23f : 21f, OpenSettings,
                out UiLuxuryRowHighlight settingsHi, out Image settingsIcon, out _settingsRowLabel);
            ConfigureArchRow(settingsIcon, _settingsRowLabel);

            _quitBtn = UiFactory.CreateLuxuryMenuRow(
                "Menu_QUIT", _mainContentRoot,
                UiTheme.IconMenuQuit, "QUIT", isMobile ? 23f : 21f, QuitGame,
                out UiLuxuryRowHighlight quitHi, out Image quitIcon, out _quitRowLabel);
            ConfigureArchRow(quitIcon, _quitRowLabel);

            // Sets the first row anchors using the profile detected at build time;
            // ApplyResponsiveLayout calls it again below and on every profile change.
            LayoutMenuRows(isMobile);

            // The record bar is created with zero anchors, so the SetArchAnchors call that follows
            // is what gives it its size.
            _bottomRecordRt = BuildBottomRecordBar(_mainContentRoot, out _recordText);
            SetArchAnchors(_bottomRecordRt, RecordMinX, RecordMinY, RecordMaxX, RecordMaxY);

            var safeGo = new GameObject("SafeArea");
            safeGo.transform.SetParent(menuChromeRt, false);
            _safeContentRoot = safeGo.AddComponent<RectTransform>();
            _safeContentRoot.anchorMin = Vector2.zero;
            _safeContentRoot.anchorMax = Vector2.one;
            _safeContentRoot.offsetMin = Vector2.zero;
            _safeContentRoot.offsetMax = Vector2.zero;
            safeGo.AddComponent<SafeAreaFitter>();

            // The gear button is parented to the safe-area root, so it clears notches and rounded
            // corners even though the arch content does not.
            BuildTopRightUtilityCorner(_safeContentRoot);

            const float edgeSideInsetPx = 34f;
            const float bottomInsetPx = 26f;
            // Text stays empty until ApplyResponsiveLayout fills it for the current profile. The
            // footer sits 34 px from the right and 26 px from the bottom of the safe area.
            _footerPlatformText = UiFactory.CreateText("PlatformFooter", _safeContentRoot, "",
                13.5f, UiTheme.ParchmentMuted, TextAlignmentOptions.BottomRight, FontStyles.Bold);
            _footerPlatformText.characterSpacing = 2.6f;
            _footerPlatformText.textWrappingMode = TextWrappingModes.NoWrap;
            var footerRt = _footerPlatformText.rectTransform;
            footerRt.anchorMin = new Vector2(1f, 0f);
            footerRt.anchorMax = new Vector2(1f, 0f);
            footerRt.pivot = new Vector2(1f, 0f);
            footerRt.anchoredPosition = new Vector2(-edgeSideInsetPx, bottomInsetPx);
            footerRt.sizeDelta = new Vector2(420f, 34f);

            // Hides QUIT where needed, positions the rows, fills the footer and wires keyboard and
            // gamepad navigation, which the row creation above did not do.
            ApplyResponsiveLayout(isMobile);
            _archFitter?.Apply();

            // Both panels are built after the chrome, so as later children of the canvas they draw
            // over the arch and menu.
            _settingsUi = canvas.gameObject.AddComponent<SettingsUI>();
            _settingsUi.Build(canvas.transform, OnSettingsClosed, allowFadeAnimation: true);

            _skinsGalleryUi = canvas.gameObject.AddComponent<SkinsGalleryUI>();
            _skinsGalleryUi.Build(canvas.transform, OnSkinsGalleryClosed);

            // Created last, so it draws above every panel. It starts fully transparent with
            // raycasts off, so it neither hides nor blocks anything until FadeAndLoadArena raises
            // its alpha.
            var fade = UiFactory.CreatePanel("FadeOverlay", canvas.transform,
                new Color(ArtBible.ShadowDeep.r, ArtBible.ShadowDeep.g, ArtBible.ShadowDeep.b, 0f),
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, false);
            _fadeOverlay = fade.GetComponent<Image>();
            _fadeOverlay.raycastTarget = false;

            FocusPlayButton();
        }

        /// <summary>Hides the empty-notch stack (title, PLAY, rows, record) for the expanded skins panel.</summary>
        public void SetMainContentVisible(bool visible)
        {
            // Calls SetActive only when the state actually changes, so repeated calls with the
            // same value do nothing.
            if (_mainContentRoot != null && _mainContentRoot.gameObject.activeSelf != visible)
                _mainContentRoot.gameObject.SetActive(visible);

            // Corner settings control belongs to the same “chrome” as the title stack; hide for fullscreen Skins.
            if (_safeContentRoot != null && _safeContentRoot.gameObject.activeSelf != visible)
                _safeContentRoot.gameObject.SetActive(visible);
        }

        // ── Layout helpers ──────────────────────────────────────────────────
        private static void SetArchAnchors(RectTransform rt, float xMin, float yMin, float xMax, float yMax)
        {
            // A null rect is ignored. Zeroed offsets make the rect fill exactly the anchor box, so
            // the four values are fractions of the parent's width and height.
            if (rt == null) return;
            rt.anchorMin = new Vector2(xMin, yMin);
            rt.anchorMax = new Vector2(xMax, yMax);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// The icon's anchors meet at the row's vertical middle with a zero sizeDelta, so its width
        /// is 7.8% of the row (0.015–0.093) and the AspectRatioFitter sets its height to match. The
        /// label fills from 15.5% to the right edge.
        /// </summary>
        private static void ConfigureArchRow(Image icon, TextMeshProUGUI label)
        {
            if (icon != null)
            {
                var iconRt = icon.rectTransform;
                iconRt.anchorMin = new Vector2(0.015f, 0.5f);
                iconRt.anchorMax = new Vector2(0.093f, 0.5f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.anchoredPosition = Vector2.zero;
                iconRt.sizeDelta = Vector2.zero;
                var fitter = icon.gameObject.AddComponent<AspectRatioFitter>();
                fitter.aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
                fitter.aspectRatio = 1f;
            }
            if (label != null)
            {
                var lblRt = label.rectTransform;
                lblRt.anchorMin = new Vector2(0.155f, 0f);
                lblRt.anchorMax = new Vector2(1f, 1f);
                lblRt.offsetMin = Vector2.zero;
                lblRt.offsetMax = Vector2.zero;
                label.characterSpacing = 3.2f;
            }
        }

        /// <summary>
        /// skinsCenterY is used as the top edge of the SKINS row, and each lower row steps down by
        /// one row height plus one gap. Desktop (0.044, 0.008): SKINS 0.436–0.48, SETTINGS
        /// 0.384–0.428, QUIT 0.332–0.376. Mobile (0.052, 0.010): SKINS 0.428–0.48, SETTINGS
        /// 0.366–0.418, QUIT 0.304–0.356.
        /// </summary>
        private void LayoutMenuRows(bool isMobile)
        {
            // Taller rows on mobile: still one continuous silver rail (Figma rule #4).
            float rowH = isMobile ? 0.052f : 0.044f;
            float rowGap = isMobile ? 0.010f : 0.008f;
            float skinsCenterY = 0.48f;

            // Rows are positioned even when QUIT is hidden, so hiding it leaves empty space below
            // SETTINGS rather than moving the other rows.
            if (_skinsBtn != null)
                SetArchAnchors(_skinsBtn.GetComponent<RectTransform>(),
                    RowMinX, skinsCenterY - rowH, RowMaxX, skinsCenterY);
            if (_settingsBtn != null)
                SetArchAnchors(_settingsBtn.GetComponent<RectTransform>(),
                    RowMinX, skinsCenterY - 2f * rowH - rowGap, RowMaxX, skinsCenterY - rowH - rowGap);
            if (_quitBtn != null)
                SetArchAnchors(_quitBtn.GetComponent<RectTransform>(),
                    RowMinX, skinsCenterY - 3f * rowH - 2f * rowGap, RowMaxX, skinsCenterY - 2f * rowH - 2f * rowGap);
        }

        /// <summary>
        /// Font sizes scale with the parent height against a 1080 reference, with a floor of 0.5.
        /// Example: at 720 high the scale is 0.667, giving a title max of 17.3 and min of 9.3, PLAY
        /// at 22.7 and desktop rows at 14. At 2160 high the scale is 2, giving a title max of 52
        /// (min stays 14), PLAY at 68, rows at 42 and a record max of 28.
        /// </summary>
        private void OnArchLayoutUpdated(float fullArchW, float parentW, float parentH)
        {
            float scale = Mathf.Max(0.5f, parentH / 1080f);
            if (_titleText != null)
            {
                _titleText.fontSizeMax = 26f * scale;
                // The title minimum only shrinks with the scale and never grows past 14, while the
                // record maximum only grows and never drops below 14.
                _titleText.fontSizeMin = 14f * Mathf.Min(1f, scale);
            }
            if (_playLabel != null)
                _playLabel.fontSize = 34f * scale;

            // Reads _builtForMobile, so the layout callback must reflect the profile applied by
            // the latest ApplyResponsiveLayout.
            float rowBaseSize = (_builtForMobile ? 23f : 21f) * scale;
            if (_skinsRowLabel != null) _skinsRowLabel.fontSize = rowBaseSize;
            if (_settingsRowLabel != null) _settingsRowLabel.fontSize = rowBaseSize;
            if (_quitRowLabel != null) _quitRowLabel.fontSize = rowBaseSize;

            if (_recordText != null)
            {
                _recordText.fontSizeMin = 10f;
                _recordText.fontSizeMax = 14f * Mathf.Max(1f, scale);
            }
        }

        /// <summary>
        /// Static builder returning the button and, through the out parameter, its label, so the
        /// caller can keep the label for font rescaling. The anchors set here are provisional.
        /// </summary>
        private static Button BuildHeroPlayRibbonButton(Transform parent, System.Action onClick, out TextMeshProUGUI label)
        {
            var playGo = new GameObject("Menu_PLAY");
            playGo.transform.SetParent(parent, false);
            var playRt = playGo.AddComponent<RectTransform>();
            playRt.anchorMin = new Vector2(PlayMinX, PlayCenterY - 0.048f);
            playRt.anchorMax = new Vector2(PlayMaxX, PlayCenterY + 0.048f);
            playRt.offsetMin = Vector2.zero;
            playRt.offsetMax = Vector2.zero;
            var playImg = playGo.AddComponent<Image>();
            var ribbonSprite = UiTheme.ButtonHeroPlayRibbon;
            // With the exported ribbon sprite, the image is drawn simple with its aspect
            // preserved, and the sheen material is applied only if the theme has one.
            if (ribbonSprite != null)
            {
                // One continuous exported ribbon — emboss/glow live in the PNG; no internal nesting.
                playImg.sprite = ribbonSprite;
                playImg.type = Image.Type.Simple;
                playImg.preserveAspect = true;
                playImg.color = Color.white;
                if (UiTheme.SheenMaterial != null)
                    playImg.material = UiTheme.SheenMaterial;
            }
            else
            {
                // Auto nine-slice for procedural matte ribbon.
                playImg.sprite = UiTheme.FrameButtonPrimary != null
                    ? UiTheme.FrameButtonPrimary
                    : UiFactory.WhiteSprite;
                // Nine-slicing is used only when the frame sprite has a non-zero border; otherwise
                // it is drawn simple. Without any frame sprite, the white sprite is tinted with
                // the plum accent colour.
                playImg.type = UiTheme.FrameButtonPrimary != null && UiTheme.FrameButtonPrimary.border.sqrMagnitude > 0.01f
                    ? Image.Type.Sliced
                    : Image.Type.Simple;
                playImg.color = UiTheme.FrameButtonPrimary != null ? Color.white : UiTheme.VexPlumAccent;
            }

            var playBtn = playGo.AddComponent<Button>();
            var playColors = ColorBlock.defaultColorBlock;
            playColors.normalColor = Color.white;
            // The highlighted and selected tints use channel values above 1, and the pressed tint
            // drops below 1, against a white normal tint; fading between them takes 0.08 s.
            playColors.highlightedColor = new Color(1.16f, 1.11f, 1.02f, 1f);
            playColors.selectedColor = new Color(1.20f, 1.15f, 1.04f, 1f);
            playColors.pressedColor = new Color(0.84f, 0.78f, 0.72f, 1f);
            playColors.fadeDuration = 0.08f;
            playBtn.colors = playColors;

            // Hero CTA: gentler zoom only — no particles (squished ribbon / crisp exports).
            var juice = playGo.AddComponent<UiButtonJuice>();
            // The first argument is null and the second sets a 1.036 zoom, gentler than the 1.12
            // used for the gear button.
            juice.Configure(null, 1.036f);

            label = UiFactory.CreateText("Label", playRt, "PLAY", 34,
                UiTheme.BronzeBright, TextAlignmentOptions.Center, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(label, gold: true, small: false);
            label.characterSpacing = 6.5f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // The label is inset to 16–82% of the width and 14–86% of the height so the text stays
            // inside the ribbon artwork.
            label.rectTransform.anchorMin = new Vector2(0.16f, 0.14f);
            label.rectTransform.anchorMax = new Vector2(0.82f, 0.86f);
            label.rectTransform.offsetMin = Vector2.zero;
            label.rectTransform.offsetMax = Vector2.zero;
            // The click sound plays before the handler runs, and the handler is skipped if it is
            // null.
            playBtn.onClick.AddListener(() =>
            {
                AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.85f, 0.04f);
                onClick?.Invoke();
            });
            return playBtn;
        }
        
        private static RectTransform BuildBottomRecordBar(Transform parent, out TextMeshProUGUI recordText)
        {
            // Stats are read once when the bar is built, so the line reflects the values loaded in
            // Start and is not refreshed by anything in this class.
            var stats = SettingsRuntime.Stats;
            RectTransform bar;
            if (UiTheme.DropdownPillFrame != null)
            {
                bar = UiFactory.CreateOrnatePanel("BottomRecordStrip", parent, UiTheme.DropdownPillFrame,
                    new Color(1f, 1f, 1f, 0.88f),
                    Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, raycast: true);
            }
            else
            {
                bar = UiFactory.CreatePanel("BottomRecordStrip", parent,
                    new Color(UiTheme.ObsidianInlay.r, UiTheme.ObsidianInlay.g, UiTheme.ObsidianInlay.b, 0.72f),
                    Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, false);
            }
            // Raycasts are turned off after creation in both branches, so the bar never intercepts
            // clicks, even though the ornate branch asks for raycast when it is created.
            bar.GetComponent<Image>().raycastTarget = false;

            var iconGo = new GameObject("TrophyIcon");
            iconGo.transform.SetParent(bar, false);
            var iconRt = iconGo.AddComponent<RectTransform>();
            // Same sizing technique as the row icons: the width comes from a 6% anchor span and
            // the height is made to match it.
            iconRt.anchorMin = new Vector2(0.035f, 0.5f);
            iconRt.anchorMax = new Vector2(0.095f, 0.5f);
            iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.anchoredPosition = Vector2.zero;
            iconRt.sizeDelta = Vector2.zero;
            var iconFit = iconGo.AddComponent<AspectRatioFitter>();
            iconFit.aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
            iconFit.aspectRatio = 1f;
            var iconImg = iconGo.AddComponent<Image>();
            if (UiTheme.IconMenuTrophy != null)
            {
                iconImg.sprite = UiTheme.IconMenuTrophy;
                iconImg.preserveAspect = true;
                iconImg.color = UiTheme.ChampagneGold;
            }
            else
            {
                iconImg.sprite = UiTheme.CircleSprite;
                iconImg.color = UiTheme.BronzeMid;
            }
            iconImg.raycastTarget = false;

            recordText = UiFactory.CreateText("RecordTxt", bar,
                $"BEST WAVE {stats.BestWave}  •  {stats.TotalKills} SLAIN  •  {stats.TotalRuns} RUNS",
                14, UiTheme.ParchmentIvory, TextAlignmentOptions.Left,
                FontStyles.Bold);
            recordText.characterSpacing = 1.4f;
            recordText.textWrappingMode = TextWrappingModes.NoWrap;
            recordText.overflowMode = TextOverflowModes.Ellipsis;
            recordText.enableAutoSizing = true;
            recordText.fontSizeMin = 10f;
            recordText.fontSizeMax = 14f;
            recordText.rectTransform.anchorMin = new Vector2(0.125f, 0.08f);
            recordText.rectTransform.anchorMax = new Vector2(0.965f, 0.92f);
            recordText.rectTransform.offsetMin = Vector2.zero;
            recordText.rectTransform.offsetMax = Vector2.zero;

            return bar;
        }

        private void BuildTopRightUtilityCorner(Transform parent)
        {
            // The button is a fixed 46 px circle in pixels, not arch fractions, inset 28 px from
            // the right and 22 px from the top of the safe area.
            const float edgeSideInsetPx = 28f;
            const float edgeTopInsetPx = 22f;
            const float circleButtonSizePx = 46f;
            var cornerContainerGo = new GameObject("TopRightSettingsIconBtn");
            cornerContainerGo.transform.SetParent(parent, false);
            var containerRt = cornerContainerGo.AddComponent<RectTransform>();
            containerRt.anchorMin = new Vector2(1f, 1f);
            containerRt.anchorMax = new Vector2(1f, 1f);
            containerRt.pivot = new Vector2(1f, 1f);
            containerRt.anchoredPosition = new Vector2(-edgeSideInsetPx, -edgeTopInsetPx);
            containerRt.sizeDelta = new Vector2(circleButtonSizePx, circleButtonSizePx);

            var circleImg = cornerContainerGo.AddComponent<Image>();
            if (UiTheme.FrameCircleGearBtn != null)
            {
                circleImg.sprite = UiTheme.FrameCircleGearBtn;
                circleImg.preserveAspect = true;
                circleImg.color = Color.white;
            }
            else
            {
                circleImg.sprite = UiTheme.CircleSprite;
                circleImg.color = new Color(0.06f, 0.04f, 0.11f, 0.45f);
            }

            var gearIconGo = new GameObject("GearIcon");
            gearIconGo.transform.SetParent(containerRt, false);
            var gearIconRt = gearIconGo.AddComponent<RectTransform>();
            gearIconRt.anchorMin = new Vector2(0.24f, 0.24f);
            gearIconRt.anchorMax = new Vector2(0.76f, 0.76f);
            gearIconRt.offsetMin = Vector2.zero;
            gearIconRt.offsetMax = Vector2.zero;
            
            var gearImg = gearIconGo.AddComponent<Image>();
            Sprite gearSp = UiTheme.IconHudGear != null ? UiTheme.IconHudGear : UiTheme.IconMenuSettings;
            // Falls back from the HUD gear to the settings icon and then to the plain circle
            // sprite, so the button always shows some graphic.
            gearImg.sprite = gearSp != null ? gearSp : UiTheme.CircleSprite;
            gearImg.preserveAspect = true;
            gearImg.color = UiTheme.ChampagneGold;
            gearImg.raycastTarget = false;
            
            var btn = cornerContainerGo.AddComponent<Button>();
            // Navigation is turned off so arrow keys and the gamepad cycle only through the
            // vertical menu list; the gear is reached by pointer or touch.
            btn.navigation = new Navigation { mode = Navigation.Mode.None };
            cornerContainerGo.AddComponent<UiButtonJuice>().Configure(null, 1.12f);
            btn.onClick.AddListener(() =>
            {
                AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.7f, 0.05f);
                OpenSettings();
            });
        }
        
        private void ApplyResponsiveLayout(bool isMobile)
        {
            _builtForMobile = isMobile;

            // QUIT is hidden when the mobile layout is active or on a real mobile platform, so a
            // desktop forced into mobile layout and a phone forced into desktop layout both lose
            // it.
            bool mobileRuntime = isMobile || Application.isMobilePlatform;
            if (_quitBtn != null) _quitBtn.gameObject.SetActive(!mobileRuntime);

            LayoutMenuRows(isMobile);
            if (_footerPlatformText != null)
                _footerPlatformText.text = isMobile ? "TOUCH EDITION  •  ANDROID" : "MOUSE / KEYBOARD  •  GAMEPAD";

            // Order sets navigation: PLAY, SKINS, SETTINGS, then QUIT only if active, with
            // wrap-around so moving down from the last item returns to PLAY.
            var menuSelectables = new System.Collections.Generic.List<Selectable>(4);
            if (_playBtn != null) menuSelectables.Add(_playBtn);
            if (_skinsBtn != null) menuSelectables.Add(_skinsBtn);
            if (_settingsBtn != null) menuSelectables.Add(_settingsBtn);
            if (_quitBtn != null && _quitBtn.gameObject.activeSelf) menuSelectables.Add(_quitBtn);
            UiFactory.WireVerticalNavigation(menuSelectables, wrapAround: true);
            _archFitter?.Apply();
        }
        
        /// <summary>
        /// Requires PLAY to be active in the hierarchy, so it does nothing while the chrome or
        /// content is hidden.
        /// </summary>
        private void FocusPlayButton()
        {
            if (_playBtn != null && _playBtn.gameObject.activeInHierarchy)
                UiFactory.SelectFirstInteractable(_playBtn.gameObject);
        }

        public void OpenSkinsGallery()
        {
            // Settings is closed first so the two panels are never open together.
            if (_skinsGalleryUi == null) return;
            if (_settingsUi != null && _settingsUi.IsOpen)
                _settingsUi.Close();

            // Full skins experience = only the gallery (no title stack / side rows / quit).
            SetMainContentVisible(false);

            // Hiding the chrome root also hides the arch backdrop, so only the gallery is visible;
            // the showcase is suspended while the gallery is open.
            if (_menuChromeRoot != null)
                _menuChromeRoot.SetActive(false);

            _showcase?.SetShowcaseSuspended(true);
            _skinsGalleryUi.Open();
        }

        /// <summary>
        /// Reverses OpenSkinsGallery. The layout is re-checked because the profile may have changed
        /// while the chrome was hidden. Focus returns to SKINS, or to PLAY if SKINS is not active.
        /// </summary>
        private void OnSkinsGalleryClosed()
        {
            if (_menuChromeRoot != null)
                _menuChromeRoot.SetActive(true);
            SetMainContentVisible(true);
            _showcase?.SetShowcaseSuspended(false);

            bool isMobile = UiPlatformProfile.IsMobileLayout;
            if (isMobile != _builtForMobile)
                ApplyResponsiveLayout(isMobile);

            if (_skinsBtn != null && _skinsBtn.gameObject.activeInHierarchy)
                UiFactory.SelectFirstInteractable(_skinsBtn.gameObject);
            else
                FocusPlayButton();
        }

        public void OpenSettings()
        {
            if (_settingsUi == null) return;
            // Closes the gallery first. The chrome is then made active again because the gallery
            // hides it, so the arch backdrop stays behind the Settings panel while the title stack
            // is hidden.
            if (_skinsGalleryUi != null && _skinsGalleryUi.IsOpen)
                _skinsGalleryUi.Close();

            if (_menuChromeRoot != null && !_menuChromeRoot.activeSelf)
                _menuChromeRoot.SetActive(true);

            SetMainContentVisible(false);
            
            _settingsUi.Open();
        }

        private void OnSettingsClosed()
        {
            // The showcase skin is refreshed after every Settings close, whether or not anything
            // changed. Focus returns to SETTINGS, or to PLAY if that row is not active.
            if (_menuChromeRoot != null && !_menuChromeRoot.activeSelf)
                _menuChromeRoot.SetActive(true);

            SetMainContentVisible(true);
            _showcase?.RefreshActiveSkin();
            bool isMobile = UiPlatformProfile.IsMobileLayout;
            
            if (isMobile != _builtForMobile) ApplyResponsiveLayout(isMobile);

            if (_settingsBtn != null && _settingsBtn.gameObject.activeInHierarchy)
                UiFactory.SelectFirstInteractable(_settingsBtn.gameObject);
            else
                FocusPlayButton();
        }

        private void Update()
        {
            // Checks the profile every frame, so a window resize or settings change that flips
            // mobile layout is applied on the next frame.
            bool curMobile = UiPlatformProfile.IsMobileLayout;
            if (curMobile != _builtForMobile)
                ApplyResponsiveLayout(curMobile);

            if (_settingsUi != null && _settingsUi.IsOpen &&
                UnityEngine.InputSystem.Keyboard.current != null &&
                UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                // Escape closes Settings except while a redeem code is being typed or a keybind is
                // being captured, so those inputs receive the key instead.
                if (!_settingsUi.IsTypingRedeemCode && !_settingsUi.IsListeningForKeybind)
                {
                    _settingsUi.Close();
                }
            }

            bool skinsGalleryOpen = _skinsGalleryUi != null && _skinsGalleryUi.IsOpen;
            // The camera orbit runs only when the gallery is closed and no active showcase is
            // present.
            bool showcaseIdle = _showcase == null || !_showcase.isActiveAndEnabled;
            if (!skinsGalleryOpen && showcaseIdle)
            {
                _showcaseAnim?.UpdateLocomotion(0f, false);
                if (_menuCamera != null)
                {
                    // Advances 4.5 degrees per unscaled second, so one full orbit takes 80 s.
                    _orbitAngle += Time.unscaledDeltaTime * 4.5f;
                    UpdateOrbitCamera();
                }
            }
            
            if (_footerPlatformText != null)
            {
                var col = UiTheme.ParchmentMuted;
                // Footer alpha oscillates between 0.26 and 0.86 with a period of about 2.6 s (2π /
                // 2.4).
                col.a = 0.56f + 0.30f * Mathf.Sin(Time.unscaledTime * 2.4f);
                _footerPlatformText.color = col;
            }
        }

        private void UpdateOrbitCamera()
        {
            if (_menuCamera == null) return;
            // The camera circles at a radius of 4.6 and sits 1.75 above the centre. At _orbitAngle
            // 22 the offset is (0, 1.75, -4.6), directly on the negative Z side. Without a pivot,
            // a fixed centre at (0.6, 0.95, 0) is used.
            float radians = (_orbitAngle - 22f) * Mathf.Deg2Rad;
            Vector3 center = _orbitPivot != null ? _orbitPivot.position + Vector3.up * 0.95f : new Vector3(0.6f, 0.95f, 0f);
            Vector3 offset = new Vector3(Mathf.Sin(radians) * 4.6f, 1.75f, -Mathf.Cos(radians) * 4.6f);
            _menuCamera.transform.position = center + offset;
            // The aim point is shifted 1.05 left and 0.05 down from the orbit centre, so the orbit
            // centre is not at the middle of the view.
            _menuCamera.transform.LookAt(center + new Vector3(-1.05f, -0.05f, 0f));
        }

        private void StartGame()
        {
            if (_loading) return;
            _loading = true;

            // Re-arm SFX for Arena gameplay when player takes over from menu SFX suppression.
            if (AudioManager.Instance != null)
                AudioManager.Instance.SuppressGameplaySfx = false;

            // Fresh Summoner SFX + Vex battle cue on VEX SELECT.
            AudioManager.Instance?.PlaySfx("sfx_vex_select", 0.9f);
            AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.Select);

            StartCoroutine(FadeAndLoadArena());
        }

        private IEnumerator FadeAndLoadArena()
        {
            // Raises the overlay from transparent to opaque ShadowDeep over 0.28 s, following the
            // value Ease.Tween supplies through the out-cubic curve, before the scene switch.
            yield return Ease.Tween(0.28f, t =>
            {
                var c = ArtBible.ShadowDeep;
                c.a = t;
                _fadeOverlay.color = c;
            }, Ease.OutCubic);
            
            // A single-mode load replaces the menu scene, destroying this controller and its
            // canvas.
            SceneManager.LoadScene("Arena_SummonersRift");
        }

        /// <summary>
        /// Application.Quit has no effect in the Unity Editor; it closes only a built player.
        /// </summary>
        private static void QuitGame() { Application.Quit(); }
    }
}
