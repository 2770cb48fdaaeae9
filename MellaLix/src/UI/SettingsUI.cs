/*
 * Shows an editor over a private copy of the live settings, split into six tabs that are all built
 * once, up front, by Build. Each tab is laid out by hand: BeginTab, AddRow and EndTab share
 * _buildContent and _buildY as a cursor that moves down the tab. Every control adds a closure to
 * _refreshers, and RefreshValues runs them all after any change, so each label is always read back
 * from _edit. Key capture is driven from Update: StartListening records a start frame, Update
 * polls the input router on later frames, and StopListening records an end frame that both
 * IsListeningForKeybind and ClicksBlocked check. Build must run before Open, SelectTab or
 * SubmitRedeemCodeForTest do anything useful.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using MellaLix.Core;
using MellaLix.Core.Redemption;
using MellaLix.Persistence;
using MellaLix.Player;

namespace MellaLix.UI
{
    /// <summary>
    /// The settings panel. It edits a copy of SettingsRuntime.Settings, one tab per group of
    /// fields; APPLY hands the copy to SettingsRuntime.ApplyAndSave, RESET goes through
    /// ResetToDefaults and BACK closes without applying. Values change through "&lt;" / "&gt;"
    /// steppers and ON / OFF toggle buttons. Escape is left to the callers, which keep the panel
    /// open while IsListeningForKeybind or IsTypingRedeemCode is true.
    /// </summary>
    public class SettingsUI : MonoBehaviour
    {
        /// <summary>
        /// Each row moves the build cursor down by RowHeight + RowGap = 70. The audio tab's six
        /// rows start at 8, so its content ends 8 + 6 * 70 = 428 high.
        /// </summary>
        private const float RowHeight = 62f;
        private const float RowGap = 8f;
        /// <summary>
        /// The fade runs on unscaled time, so it still plays while Time.timeScale is zero; alpha
        /// climbs from 0 to 1 over this span.
        /// </summary>
        private const float FadeSeconds = 0.18f;
        /// <summary>
        /// Applied as the code field's characterLimit, so longer text is cut off while it is typed.
        /// </summary>
        private const int MaxCodeLength = 32;

        /// <summary>
        /// The order here fixes every tab index: BeginTab(0..5), the tab buttons and the two
        /// per-tab arrays all follow it. RedeemTabIndex must match the position of "REDEEM".
        /// </summary>
        private static readonly string[] TabNames = { "GAMEPLAY", "GRAPHICS", "AUDIO", "CONTROLS", "TOUCH", "REDEEM" };
        private const int RedeemTabIndex = 5;

        /// <summary>
        /// These arrays are indexed by stored integers after Mathf.Clamp, so an out-of-range stored
        /// value shows the nearest end label. Each length is also the wrap count passed to Cycle.
        /// </summary>
        private static readonly string[] QualityLabels = { "Potato", "Low", "Medium", "High", "Ultra", "Custom" };
        private static readonly string[] ShadowLabels = { "Off", "Low", "Medium", "High" };
        private static readonly string[] TextureLabels = { "Quarter", "Half", "Full" };
        private static readonly string[] VfxLabels = { "Low", "Medium", "High", "Ultra" };
        private static readonly string[] DisplayModeLabels = { "Fullscreen", "Borderless", "Windowed" };
        // 0 means no cap.
        private static readonly int[] FpsChoices = { 30, 60, 90, 120, 144, 240, 0 };

        /// <summary>
        /// False before Build has run, because _root is still null then.
        /// </summary>
        public bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>
        /// Stays true through the frame in which the capture ended, so an Escape that cancelled it
        /// does not also close the panel, whichever Update runs first.
        /// </summary>
        public bool IsListeningForKeybind => IsOpen && (_listening || _listenEndFrame == Time.frameCount);

        /// <summary>True while the code field has focus, and through the frame it lost it.</summary>
        public bool IsTypingRedeemCode => IsOpen && (CodeFieldFocused || _typingEndFrame == Time.frameCount);

        private Action _onClose;
        /// <summary>
        /// Set once in Build; it gates both the window fade in Open and the content fade in
        /// SelectTab.
        /// </summary>
        private bool _allowFade;
        private GameObject _root;
        private CanvasGroup _windowGroup;
        private CanvasGroup _scrollGroup;
        /// <summary>
        /// The one CanvasGroup fading at the moment. StartFade snaps any earlier one to full alpha,
        /// so only one fade runs at a time.
        /// </summary>
        private CanvasGroup _fading;
        private float _fadeAge;
        private ScrollRect _scroll;
        private TextMeshProUGUI _status;

        /// <summary>
        /// Both arrays are filled during Build, by BeginTab and by the tab-button loop. SelectTab
        /// reads every entry, so all six tab builders must run first.
        /// </summary>
        private readonly RectTransform[] _tabContents = new RectTransform[TabNames.Length];
        private readonly TextMeshProUGUI[] _tabLabels = new TextMeshProUGUI[TabNames.Length];
        /// <summary>
        /// One closure per control, each copying a value from _edit into its label; RefreshValues
        /// runs them in the order they were added.
        /// </summary>
        private readonly List<Action> _refreshers = new List<Action>(64);
        private int _currentTab;
        /// <summary>
        /// Builder cursor, valid only between BeginTab and EndTab. _buildY is the distance from the
        /// content's top edge to the next row's top.
        /// </summary>
        private RectTransform _buildContent;
        private float _buildY;

        /// <summary>
        /// The working copy that every control reads and writes. It is always a JSON copy and never
        /// the live settings object, so edits stay off the live settings until Apply.
        /// </summary>
        private SettingsData _edit;
        /// <summary>
        /// Read once in Build; StepResolution steps through this list with Native put in front of
        /// it.
        /// </summary>
        private (int w, int h)[] _resolutions;
        /// <summary>
        /// Passed to the layout label so the keyboard layout row can name the layout that was
        /// detected.
        /// </summary>
        private KeyboardLayoutPreset _detectedLayout;

        // Keybind capture.
        private bool _listening;
        private GameActionId _listenAction;
        private bool _listenSecondary;
        private Button _listenButton;
        /// <summary>
        /// Update skips polling on this frame, because the key or click that pressed the binding
        /// button belongs to it.
        /// </summary>
        private int _listenStartFrame = -1;
        /// <summary>
        /// Starts at -1, which no frame count matches. It is stamped only when a capture really
        /// ends.
        /// </summary>
        private int _listenEndFrame = -1;
        /// <summary>
        /// Set after Mouse:Left is captured; Update clears it once the left button is neither held
        /// nor released this frame.
        /// </summary>
        private bool _ignoreClicksUntilMouseUp;

        // Redeem code field.
        private TMP_InputField _codeField;
        private TextMeshProUGUI _redeemMessage;
        /// <summary>
        /// Stamped by onEndEdit, so IsTypingRedeemCode stays true through the frame in which typing
        /// ended.
        /// </summary>
        private int _typingEndFrame = -1;

        private bool CodeFieldFocused => _codeField != null && _codeField.isFocused;

        /// <summary>
        /// While a key is being captured (and for the click that was captured) the panel's
        /// buttons ignore clicks, so the captured mouse button does not also press one.
        /// </summary>
        private bool ClicksBlocked => _listening || _listenEndFrame == Time.frameCount || _ignoreClicksUntilMouseUp;

        /// <summary>
        /// Builds the panel hidden under parent. With allowFadeAnimation the window fades in on
        /// Open and the tab content on animated tab switches.
        /// </summary>
        public void Build(Transform parent, Action onClose, bool allowFadeAnimation = false)
        {
            _onClose = onClose;
            _allowFade = allowFadeAnimation;
            // Build takes its own copy so the refreshers have data to show before the first Open.
            _edit = CopyOf(SettingsRuntime.Settings);
            _resolutions = SettingsRuntime.GetAvailableResolutions();
            _detectedLayout = PlayerInputRouter.DetectNativeKeyboardLayout();

            // The scrim panel is the root, so turning _root on or off shows or hides the whole
            // panel.
            RectTransform modal = UiFactory.CreatePanel("SettingsModal", parent, UiTheme.ObsidianScrim);
            _root = modal.gameObject;

            Sprite frame = UiTheme.FrameSettingsGlassPaneSliced;
            // Uses the ornate window frame when the glass pane sprite is null. The window fills
            // 10–90% of the width and 6–94% of the height.
            RectTransform window = UiFactory.CreateOrnatePanel("SettingsWindow", modal,
                frame != null ? frame : UiTheme.FrameWindowOrnateSliced, Color.white,
                new Vector2(0.1f, 0.06f), new Vector2(0.9f, 0.94f), Vector2.zero, Vector2.zero);
            // Lets StartFade fade the whole window as one.
            _windowGroup = window.gameObject.AddComponent<CanvasGroup>();

            // A 600-wide plaque that sits 16 to 88 px below the window's top, centred.
            RectTransform header = UiFactory.CreateBannerPlaque("Header", window,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-300f, -88f), new Vector2(300f, -16f), 72f);
            TextMeshProUGUI title = UiFactory.CreateText("Title", header, "SETTINGS", 32f, UiTheme.BronzeBright,
                TextAlignmentOptions.Center, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(title, true);
            title.textWrappingMode = TextWrappingModes.NoWrap;

            // Tab row: six equal buttons under the header.
            for (int i = 0; i < TabNames.Length; i++)
            {
                // The for-loop variable i is shared by every iteration. Capturing it directly
                // would make every tab button see 6 when clicked, which SelectTab would clamp to
                // 5.
                int tab = i;
                Button tabBtn = UiFactory.CreateOrnateButton("Tab_" + TabNames[i], window, TabNames[i], false, 19f,
                    Act(() => SelectTab(tab, true)));
                RectTransform rt = tabBtn.GetComponent<RectTransform>();
                // Splits the width into sixths; tab 2 spans 2/6 to 3/6. The outer tabs are inset
                // 40 px from the window edge, and neighbours are 8 px apart (4 on each side),
                // between 102 and 158 px below the top.
                rt.anchorMin = new Vector2(i / (float)TabNames.Length, 1f);
                rt.anchorMax = new Vector2((i + 1) / (float)TabNames.Length, 1f);
                rt.offsetMin = new Vector2(i == 0 ? 40f : 4f, -158f);
                rt.offsetMax = new Vector2(i == TabNames.Length - 1 ? -40f : -4f, -102f);
                // Kept so SelectTab can recolour the active tab's label.
                _tabLabels[i] = tabBtn.GetComponentInChildren<TextMeshProUGUI>();
            }

            // Scroll area: one content rect per tab, swapped in by SelectTab.
            RectTransform scrollArea = UiFactory.CreatePanel("ScrollArea", window,
                new Color(UiTheme.ObsidianInlay.r, UiTheme.ObsidianInlay.g, UiTheme.ObsidianInlay.b, 0.6f),
                Vector2.zero, Vector2.one, new Vector2(40f, 112f), new Vector2(-40f, -170f));
            // The scroll area runs from 112 px above the bottom to 170 px below the top, clear of
            // the tab row (158) and the footer buttons (94). Its CanvasGroup is what tab switches
            // fade.
            _scrollGroup = scrollArea.gameObject.AddComponent<CanvasGroup>();
            RectTransform viewport = UiFactory.CreateAnchoredRect("Viewport", scrollArea, Vector2.zero, Vector2.one);
            // Clips rows that fall outside the viewport while scrolling.
            viewport.gameObject.AddComponent<RectMask2D>();
            _scroll = scrollArea.gameObject.AddComponent<ScrollRect>();
            _scroll.viewport = viewport;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            // Vertical-only scrolling that stops at the content's ends, without elastic overshoot.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 40f;

            // Each BeginTab replaces the builder state, so every tab's rows land in its own
            // content rect.
            BuildGameplayTab(viewport);
            BuildGraphicsTab(viewport);
            BuildAudioTab(viewport);
            BuildControlsTab(viewport);
            BuildTouchTab(viewport);
            BuildRedeemTab(viewport);

            // Footer: status line on the left, the three actions on the right.
            _status = UiFactory.CreateText("Status", window, "", 18f, UiTheme.ParchmentMuted,
                TextAlignmentOptions.Left, FontStyles.Normal);
            // The status text takes the left half of the footer, from 48 px in and 30 to 96 px
            // above the bottom.
            _status.rectTransform.anchorMin = new Vector2(0f, 0f);
            _status.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            _status.rectTransform.offsetMin = new Vector2(48f, 30f);
            _status.rectTransform.offsetMax = new Vector2(0f, 96f);
            // Slots count from the right edge: BACK is 0, APPLY is 1 and RESET is 2.
            AddFooterButton(window, "RESET", false, 2, ResetToDefaults);
            AddFooterButton(window, "APPLY", true, 1, Apply);
            AddFooterButton(window, "BACK", false, 0, Close);

            // Tab 0 is shown without a fade, and RefreshValues fills every label while the panel
            // is still hidden.
            SelectTab(0, false);
            RefreshValues();
            _root.SetActive(false);
        }

        /// <summary>Takes a fresh copy of the live settings and shows the panel on its last tab.</summary>
        public void Open()
        {
            // Does nothing if Build never ran.
            if (_root == null)
                return;
            // A new copy drops any edits left unapplied when the panel was last closed, since
            // Close does not apply them.
            _edit = CopyOf(SettingsRuntime.Settings);
            SetStatus("", UiTheme.ParchmentMuted);
            // Moves the panel last among its siblings so it draws over them.
            _root.transform.SetAsLastSibling();
            _root.SetActive(true);
            // Re-selects the remembered tab without a fade, which also scrolls back to the top.
            SelectTab(_currentTab, false);
            RefreshValues();
            if (_allowFade)
                StartFade(_windowGroup);
            UiFactory.SelectFirstInteractable(_root);
        }

        /// <summary>Hides the panel, dropping unapplied edits, then calls onClose.</summary>
        public void Close()
        {
            // A second Close does nothing and does not call onClose again.
            if (!IsOpen)
                return;
            // Ends a capture with no status message and ends typing before the panel hides.
            StopListening(null);
            LeaveCodeField();
            _root.SetActive(false);
            _onClose?.Invoke();
        }

        public void SelectRedeemTab()
        {
            // The content fades in when fades are allowed.
            SelectTab(RedeemTabIndex, true);
        }

        /// <summary>Types code into the field and submits it the way the REDEEM button does.</summary>
        public RedeemResult SubmitRedeemCodeForTest(string code)
        {
            // A null code is typed as an empty string. This needs Build to have run, because
            // _codeField is created there.
            _codeField.text = code ?? string.Empty;
            return SubmitRedeemCode();
        }

        private void SelectTab(int index, bool animate)
        {
            // Does nothing before Build.
            if (_scroll == null)
                return;
            // An out-of-range index picks the nearest tab.
            index = Mathf.Clamp(index, 0, TabNames.Length - 1);
            // Switching tabs ends a capture and ends typing, so neither carries on over a hidden
            // row.
            StopListening(null);
            LeaveCodeField();
            _currentTab = index;
            for (int i = 0; i < _tabContents.Length; i++)
            {
                _tabContents[i].gameObject.SetActive(i == index);
                _tabLabels[i].color = i == index ? UiTheme.BronzeBright : UiTheme.ParchmentMuted;
            }
            _scroll.content = _tabContents[index];
            // Each visit starts scrolled to the top.
            _tabContents[index].anchoredPosition = Vector2.zero;
            if (animate && _allowFade)
                StartFade(_scrollGroup);
        }

        private void Update()
        {
            if (_fading != null)
            {
                // alpha = age / 0.18, clamped. After 0.09 s it is 0.5; once age reaches 0.18 the
                // fade ends at full alpha.
                _fadeAge += Time.unscaledDeltaTime;
                _fading.alpha = Mathf.Clamp01(_fadeAge / FadeSeconds);
                if (_fadeAge >= FadeSeconds)
                    _fading = null;
            }

            // Runs even while the panel is closed, so the flag still clears if the panel closes
            // before the mouse button comes up.
            if (_ignoreClicksUntilMouseUp)
            {
                Mouse mouse = Mouse.current;
                // The flag stays set while the left button is held and through the frame it is
                // released, so the click that ends on that release is dropped by Act.
                if (mouse == null || (!mouse.leftButton.isPressed && !mouse.leftButton.wasReleasedThisFrame))
                    _ignoreClicksUntilMouseUp = false;
            }

            // Captures are polled only while the panel is open.
            if (!IsOpen)
                return;

            // The frame that started listening is skipped: its key or click is what pressed the
            // binding button.
            if (_listening && Time.frameCount != _listenStartFrame)
            {
                // When nothing was pressed and Escape was not used, both branches are skipped and
                // the capture goes on to the next frame.
                if (PlayerInputRouter.TryCaptureNextBindableToken(out string token, out bool cancelledByEscape))
                    ApplyCapturedToken(token);
                else if (cancelledByEscape)
                    StopListening("Rebind cancelled.");
            }
        }

        /// <summary>The panel lives under the parent given to Build, so it goes with this component.</summary>
        private void OnDestroy()
        {
            if (_root != null)
                Destroy(_root);
        }

        // ── Tabs ─────────────────────────────────────────────────────────

        private void BuildGameplayTab(RectTransform viewport)
        {
            BeginTab(0, viewport);
            // Steps of 0.1 between 0 and 1, shown as 0–100%.
            AddPercentStepper("ScreenShake", "Screen Shake", () => _edit.ScreenShake,
                v => _edit.ScreenShake = v, 0.1f, 0f, 1f);
            AddToggle("ShowDamageNumbers", "Damage Numbers", () => _edit.ShowDamageNumbers, v => _edit.ShowDamageNumbers = v);
            AddPercentStepper("CameraLookAhead", "Camera Look-Ahead", () => _edit.CameraLookAhead,
                v => _edit.CameraLookAhead = v, 0.1f, 0f, 1f);
            AddToggle("CameraZoomEnabled", "Camera Zoom", () => _edit.CameraZoomEnabled, v => _edit.CameraZoomEnabled = v);
            AddToggle("ShowMinimap", "Minimap", () => _edit.ShowMinimap, v => _edit.ShowMinimap = v);
            AddToggle("ShowPerfHud", "Performance Overlay", () => _edit.ShowPerfHud, v => _edit.ShowPerfHud = v);
            // With a step of 0.05, 1.00 goes up to 1.05; at 1.15 a further step gives 1.20, which
            // is clamped back to 1.15.
            AddPercentStepper("HudScale", "HUD Scale", () => _edit.HudScale, v => _edit.HudScale = v, 0.05f, 0.85f, 1.15f);
            EndTab();
        }

        private void BuildGraphicsTab(RectTransform viewport)
        {
            BeginTab(1, viewport);
            // Stepping applies the whole preset through ApplyQualityPreset, not just the index. It
            // wraps over six labels: Ultra (4) goes to Custom (5), and Custom goes to Potato (0).
            AddStepper("QualityPreset", "Quality Preset", () => QualityLabels[Mathf.Clamp(_edit.QualityPreset, 0, 5)],
                d => _edit.ApplyQualityPreset(Cycle(_edit.QualityPreset, d, QualityLabels.Length)));
            AddStepper("FullscreenMode", "Display Mode", () => DisplayModeLabels[Mathf.Clamp(_edit.FullscreenMode, 0, 2)],
                d => _edit.FullscreenMode = Cycle(_edit.FullscreenMode, d, DisplayModeLabels.Length));
            AddStepper("Resolution", "Resolution", ResolutionLabel, StepResolution);
            AddToggle("VSync", "VSync", () => _edit.VSync, v => _edit.VSync = v);
            // 0 or below reads as Unlimited. Stepping goes through FpsIndex: 144 (index 4) goes to
            // 240, 240 goes to 0 (Unlimited), and Unlimited goes to 30.
            AddStepper("TargetFps", "Frame Rate Limit", () => _edit.TargetFps <= 0 ? "Unlimited" : _edit.TargetFps + " FPS",
                d => _edit.TargetFps = FpsChoices[Cycle(FpsIndex(), d, FpsChoices.Length)]);
            // This field and the graphics rows after it call DetectPreset after each change, so
            // the preset label follows edits made by hand. Display mode, resolution, VSync, frame
            // cap and cursor do not.
            AddPercentStepper("ResolutionScale", "Resolution Scale", () => _edit.ResolutionScale,
                v => { _edit.ResolutionScale = v; DetectPreset(); }, 0.05f, 0.5f, 1f);
            AddStepper("ShadowMode", "Shadows", () => ShadowLabels[Mathf.Clamp(_edit.ShadowMode, 0, 3)],
                d => { _edit.ShadowMode = Cycle(_edit.ShadowMode, d, ShadowLabels.Length); DetectPreset(); });
            AddStepper("TextureQuality", "Texture Quality", () => TextureLabels[Mathf.Clamp(_edit.TextureQuality, 0, 2)],
                d => { _edit.TextureQuality = Cycle(_edit.TextureQuality, d, TextureLabels.Length); DetectPreset(); });
            AddToggle("AnisotropicFiltering", "Anisotropic Filtering", () => _edit.AnisotropicFiltering,
                v => { _edit.AnisotropicFiltering = v; DetectPreset(); });
            AddStepper("VfxQuality", "Effects Quality", () => VfxLabels[Mathf.Clamp(_edit.VfxQuality, 0, 3)],
                d => { _edit.VfxQuality = Cycle(_edit.VfxQuality, d, VfxLabels.Length); DetectPreset(); });
            AddToggle("PostProcessing", "Post-Processing", () => _edit.PostProcessing,
                v => { _edit.PostProcessing = v; DetectPreset(); });
            AddStepper("AntiAliasingMode", "Anti-Aliasing",
                () => PlatformGraphicsCapabilities.GetDisplayLabel(_edit.GetAntiAliasingOption()),
                d =>
                {
                    // Steps through the option's integer values 0 to 6, wrapping at both ends.
                    _edit.SetAntiAliasingOption((AntiAliasingOption)Cycle((int)_edit.GetAntiAliasingOption(), d, 7));
                    DetectPreset();
                });
            AddToggle("EnvironmentFoliageAnim", "Foliage Animation", () => _edit.EnvironmentFoliageAnim,
                v => { _edit.EnvironmentFoliageAnim = v; DetectPreset(); });
            AddToggle("CharacterInking", "Character Outlines", () => _edit.CharacterInking,
                v => { _edit.CharacterInking = v; DetectPreset(); });
            AddToggle("UseCustomCursor", "Custom Cursor", () => _edit.UseCustomCursor, v => _edit.UseCustomCursor = v);
            EndTab();
        }

        private void BuildAudioTab(RectTransform viewport)
        {
            BeginTab(2, viewport);
            AddPercentStepper("MasterVolume", "Master Volume", () => _edit.MasterVolume, v => _edit.MasterVolume = v, 0.05f, 0f, 1f);
            AddPercentStepper("MusicVolume", "Music Volume", () => _edit.MusicVolume, v => _edit.MusicVolume = v, 0.05f, 0f, 1f);
            AddPercentStepper("ArenaMusicVolume", "Arena Music Volume", () => _edit.ArenaMusicVolume,
                v => _edit.ArenaMusicVolume = v, 0.05f, 0f, 1f);
            AddPercentStepper("SfxVolume", "Effects Volume", () => _edit.SfxVolume, v => _edit.SfxVolume = v, 0.05f, 0f, 1f);
            AddPercentStepper("VoiceVolume", "Voice Volume", () => _edit.VoiceVolume, v => _edit.VoiceVolume = v, 0.05f, 0f, 1f);
            AddToggle("MuteWhenUnfocused", "Mute When Unfocused", () => _edit.MuteWhenUnfocused, v => _edit.MuteWhenUnfocused = v);
            EndTab();
        }

        private void BuildControlsTab(RectTransform viewport)
        {
            BeginTab(3, viewport);
            // Six layout modes, 0 to 5; the label clamps to the same range the stepper wraps over.
            AddStepper("KeyboardLayoutMode", "Keyboard Layout",
                () => KeyboardLayoutResolver.GetDropdownOptionLabel((KeyboardLayoutPreset)Mathf.Clamp(_edit.KeyboardLayoutMode, 0, 5), _detectedLayout),
                d => _edit.KeyboardLayoutMode = Cycle(_edit.KeyboardLayoutMode, d, 6));

            // One row per action: primary binding, then secondary.
            foreach (GameActionId action in KeybindProfile.OrderedActions)
            {
                GameActionId a = action;
                RectTransform row = AddRow(a.ToString(), KeybindProfile.GetActionDisplayName(a));
                // Both are declared before they are assigned so each click closure can pass its
                // own button to StartListening, which reselects that button when the capture ends.
                Button primary = null;
                Button secondary = null;
                primary = UiFactory.CreateOrnateButton("Primary_" + a, row, "", false, 19f,
                    Act(() => StartListening(a, false, primary)));
                // Primary takes 48–71% of the row and secondary takes 73–96%; the row label ends
                // at 46%.
                Place(primary, 0.48f, 0.71f);
                secondary = UiFactory.CreateOrnateButton("Secondary_" + a, row, "", false, 19f,
                    Act(() => StartListening(a, true, secondary)));
                Place(secondary, 0.73f, 0.96f);
                TextMeshProUGUI pLabel = primary.GetComponentInChildren<TextMeshProUGUI>();
                TextMeshProUGUI sLabel = secondary.GetComponentInChildren<TextMeshProUGUI>();
                // One refresher updates both labels; BindingLabel shows "PRESS A KEY..." on the
                // slot being captured.
                _refreshers.Add(() =>
                {
                    pLabel.text = BindingLabel(a, false);
                    sLabel.text = BindingLabel(a, true);
                });
            }
            EndTab();
        }

        private void BuildTouchTab(RectTransform viewport)
        {
            BeginTab(4, viewport);
            AddToggle("ShowTouchControls", "Touch Controls", () => _edit.ShowTouchControls, v => _edit.ShowTouchControls = v);
            AddToggle("FloatingJoystick", "Floating Joystick", () => _edit.FloatingJoystick, v => _edit.FloatingJoystick = v);
            AddPercentStepper("TouchHudScale", "Touch Button Size", () => _edit.TouchHudScale,
                v => _edit.TouchHudScale = v, 0.05f, 0.75f, 1.35f);
            AddPercentStepper("TouchButtonOpacity", "Touch Button Opacity", () => _edit.TouchButtonOpacity,
                v => _edit.TouchButtonOpacity = v, 0.05f, 0.5f, 1f);
            AddToggle("TouchAutoAimAssist", "Auto-Aim Assist", () => _edit.TouchAutoAimAssist, v => _edit.TouchAutoAimAssist = v);
            EndTab();
        }

        private void BuildRedeemTab(RectTransform viewport)
        {
            BeginTab(RedeemTabIndex, viewport);
            RectTransform codeRow = AddRow("RedeemCode", "Reward Code");
            // The field's panel sits in the same column as other rows' controls, 48–96% of the
            // width with a 7 px inset top and bottom.
            RectTransform fieldRt = UiFactory.CreatePanel("RedeemCodeField", codeRow, UiTheme.VexPlumMid);
            fieldRt.anchorMin = new Vector2(0.48f, 0f);
            fieldRt.anchorMax = new Vector2(0.96f, 1f);
            fieldRt.offsetMin = new Vector2(0f, 7f);
            fieldRt.offsetMax = new Vector2(0f, -7f);
            // The input field is added to the panel; its placeholder and text are children of the
            // same rect.
            _codeField = fieldRt.gameObject.AddComponent<TMP_InputField>();
            // Without navigation the arrow / WASD keys typed into the field do not move the
            // selection away; a click selects it instead.
            _codeField.navigation = new Navigation { mode = Navigation.Mode.None };
            _codeField.characterLimit = MaxCodeLength;
            _codeField.placeholder = UiFactory.CreateText("Placeholder", fieldRt, "CLICK TO ENTER A CODE", 20f,
                UiTheme.ParchmentMuted, TextAlignmentOptions.Center, FontStyles.Bold);
            _codeField.textComponent = UiFactory.CreateText("Text", fieldRt, "", 20f, UiTheme.ParchmentIvory,
                TextAlignmentOptions.Center, FontStyles.Bold);
            // Enter submits through the same path as the REDEEM button. Any end of editing stamps
            // _typingEndFrame, which IsTypingRedeemCode checks.
            _codeField.onSubmit.AddListener(_ => SubmitRedeemCode());
            _codeField.onEndEdit.AddListener(_ => _typingEndFrame = Time.frameCount);

            RectTransform submitRow = AddRow("RedeemSubmit", "");
            Button redeem = UiFactory.CreateOrnateButton("RedeemButton", submitRow, "REDEEM", true, 20f,
                Act(() => SubmitRedeemCode()));
            Place(redeem, 0.48f, 0.96f);

            RectTransform messageRow = AddRow("RedeemMessage", "");
            _redeemMessage = UiFactory.CreateText("Message", messageRow, "", 19f, UiTheme.ParchmentIvory,
                TextAlignmentOptions.Center, FontStyles.Normal);
            // Keeps the message text 20 px in from each side of its row.
            _redeemMessage.rectTransform.offsetMin = new Vector2(20f, 0f);
            _redeemMessage.rectTransform.offsetMax = new Vector2(-20f, 0f);
            EndTab();
        }

        // ── Row builders ─────────────────────────────────────────────────

        private void BeginTab(int index, RectTransform viewport)
        {
            // Stretched across the viewport's width and pinned to its top, with the pivot at the
            // top. The height set in EndTab then grows downward, and anchoredPosition zero means
            // scrolled to the top.
            RectTransform content = UiFactory.CreateAnchoredRect("Content_" + TabNames[index], viewport,
                new Vector2(0f, 1f), new Vector2(1f, 1f));
            content.pivot = new Vector2(0.5f, 1f);
            _tabContents[index] = content;
            _buildContent = content;
            // The first row starts one RowGap below the top.
            _buildY = RowGap;
        }

        private void EndTab()
        {
            // Rows are placed by hand, so the content height is their sum.
            _buildContent.sizeDelta = new Vector2(0f, _buildY);
            _buildContent.anchoredPosition = Vector2.zero;
        }

        /// <summary>A row with its name on the left; the caller adds the controls on the right.</summary>
        private RectTransform AddRow(string id, string label)
        {
            // The row spans the width minus 10 px on each side. For the second row, _buildY is 78,
            // so the row runs from -78 down to -140.
            RectTransform row = UiFactory.CreatePanel("Row_" + id, _buildContent,
                new Color(UiTheme.VexPlumDark.r, UiTheme.VexPlumDark.g, UiTheme.VexPlumDark.b, 0.55f),
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(10f, -_buildY - RowHeight), new Vector2(-10f, -_buildY), false);
            _buildY += RowHeight + RowGap;
            TextMeshProUGUI text = UiFactory.CreateText("Label", row, label, 21f, UiTheme.ParchmentIvory,
                TextAlignmentOptions.Left, FontStyles.Bold);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // The label takes the left 46% with a 22 px inset; the controls start at 48%.
            text.rectTransform.anchorMax = new Vector2(0.46f, 1f);
            text.rectTransform.offsetMin = new Vector2(22f, 0f);
            return row;
        }

        /// <summary>"&lt;" and "&gt;" around the current value; step gets -1 or +1.</summary>
        private void AddStepper(string id, string label, Func<string> read, Action<int> step)
        {
            RectTransform row = AddRow(id, label);
            // The "<" button sits at 48–55%, the value at 56–88% and ">" at 89–96%. Each click
            // refreshes every label, since one step can change other fields such as the preset.
            Button dec = UiFactory.CreateOrnateButton("Dec_" + id, row, "<", false, 22f, Act(() => { step(-1); RefreshValues(); }));
            Place(dec, 0.48f, 0.55f);
            TextMeshProUGUI value = UiFactory.CreateText("Value", row, "", 20f, UiTheme.ChampagneGold,
                TextAlignmentOptions.Center, FontStyles.Bold);
            value.textWrappingMode = TextWrappingModes.NoWrap;
            // Auto-sizing between 14 and 20 lets long values, such as resolutions, fit without
            // wrapping.
            value.enableAutoSizing = true;
            value.fontSizeMin = 14f;
            value.fontSizeMax = 20f;
            value.rectTransform.anchorMin = new Vector2(0.56f, 0f);
            value.rectTransform.anchorMax = new Vector2(0.88f, 1f);
            Button inc = UiFactory.CreateOrnateButton("Inc_" + id, row, ">", false, 22f, Act(() => { step(1); RefreshValues(); }));
            Place(inc, 0.89f, 0.96f);
            _refreshers.Add(() => value.text = read());
        }

        private void AddPercentStepper(string id, string label, Func<float> get, Action<float> set, float step, float min, float max)
        {
            // The label rounds to a whole percent. A step snaps to a multiple of step and then
            // clamps, which also absorbs float drift. With step 0.05, a stored 0.33 plus one step
            // is 0.38, which rounds to 8 steps and gives 0.40.
            AddStepper(id, label, () => Mathf.RoundToInt(get() * 100f) + "%",
                d => set(Mathf.Clamp(Mathf.Round((get() + d * step) / step) * step, min, max)));
        }

        /// <summary>One button whose label is the value, ON or OFF; a click flips it.</summary>
        private void AddToggle(string id, string label, Func<bool> get, Action<bool> set)
        {
            RectTransform row = AddRow(id, label);
            // Flips the value, then refreshes every label.
            Button toggle = UiFactory.CreateOrnateButton("Toggle_" + id, row, "", false, 20f, Act(() => { set(!get()); RefreshValues(); }));
            Place(toggle, 0.48f, 0.96f);
            TextMeshProUGUI text = toggle.GetComponentInChildren<TextMeshProUGUI>();
            _refreshers.Add(() => text.text = get() ? "ON" : "OFF");
        }

        /// <summary>
        /// Stretches the button to the full row height minus 7 px top and bottom; xMin and xMax are
        /// fractions of the row width.
        /// </summary>
        private static void Place(Button button, float xMin, float xMax)
        {
            RectTransform rt = button.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(xMin, 0f);
            rt.anchorMax = new Vector2(xMax, 1f);
            rt.offsetMin = new Vector2(0f, 7f);
            rt.offsetMax = new Vector2(0f, -7f);
        }

        private void AddFooterButton(RectTransform window, string label, bool primary, int slotFromRight, Action onClick)
        {
            Button b = UiFactory.CreateOrnateButton("Btn_" + label, window, label, primary, 21f, Act(onClick), primary);
            RectTransform rt = b.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            // Slot 0 spans -264 to -48 from the right edge, slot 1 spans -496 to -280 and slot 2
            // spans -728 to -512, all 34 to 94 px above the bottom.
            float right = -48f - slotFromRight * 232f;
            rt.offsetMin = new Vector2(right - 216f, 34f);
            rt.offsetMax = new Vector2(right, 94f);
        }

        // ── Actions ──────────────────────────────────────────────────────

        private Action Act(Action action)
        {
            // Every button on the panel goes through this. A click is dropped while ClicksBlocked
            // holds, for example on the frame a capture ended, or until the mouse is released
            // after Mouse:Left was bound.
            return () =>
            {
                if (!ClicksBlocked)
                    action();
            };
        }

        private void Apply()
        {
            SettingsRuntime.ApplyAndSave(_edit);
            // ApplyAndSave keeps the object it was given as the live settings, so editing goes on
            // in a new copy.
            _edit = CopyOf(SettingsRuntime.Settings);
            RefreshValues();
            SetStatus("Settings applied.", UiTheme.LiquidEmerald);
        }

        private void ResetToDefaults()
        {
            // The live settings are replaced by defaults, and the panel then recopies them, so
            // unapplied edits are lost.
            SettingsRuntime.ResetToDefaults();
            _edit = CopyOf(SettingsRuntime.Settings);
            RefreshValues();
            SetStatus("Defaults restored.", UiTheme.LiquidEmerald);
        }

        private RedeemResult SubmitRedeemCode()
        {
            // Submitting ends typing first, which also stamps the typing-end frame.
            LeaveCodeField();
            // The text is passed exactly as typed; no trimming or case change happens here.
            RedeemResult result = SkinProgressionRuntime.RedeemCode(_codeField.text);
            if (_redeemMessage != null)
            {
                _redeemMessage.text = result.Message;
                _redeemMessage.color = result.Succeeded ? UiTheme.LiquidEmerald : UiTheme.BossCrimson;
            }
            // The field is cleared only on success, so a rejected code stays in place to be
            // corrected.
            if (result.Succeeded)
                _codeField.text = string.Empty;
            return result;
        }

        // ── Keybind capture ──────────────────────────────────────────────

        private void StartListening(GameActionId action, bool secondary, Button source)
        {
            LeaveCodeField();
            _listening = true;
            _listenAction = action;
            _listenSecondary = secondary;
            _listenButton = source;
            // Update uses this to skip the frame whose key or click pressed the binding button.
            _listenStartFrame = Time.frameCount;
            // Nothing stays selected while listening, so the pressed key neither navigates nor
            // submits.
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);
            SetStatus("Press a key or mouse button for " + KeybindProfile.GetActionDisplayName(action) + " (Esc cancels).",
                UiTheme.ParchmentIvory);
            // Shows "PRESS A KEY..." on the slot being captured.
            RefreshValues();
        }

        private void ApplyCapturedToken(string token)
        {
            // The binding text is formatted against _edit, so it follows the keyboard layout being
            // edited.
            string key = PlayerInputRouter.FormatBindingToken(token, _edit);
            string actionName = KeybindProfile.GetActionDisplayName(_listenAction);
            string message;
            bool ok;
            if (_listenSecondary)
            {
                // A secondary rebind can fail with a conflict when the token is another action's
                // primary key; the message names that action.
                ok = KeybindProfile.RebindSecondary(_edit.Keybinds, _listenAction, token, out GameActionId? conflict);
                message = ok
                    ? actionName + " (secondary): " + key
                    : conflict.HasValue
                        ? key + " is the primary key of " + KeybindProfile.GetActionDisplayName(conflict.Value) + "."
                        : key + " cannot be bound.";
            }
            else
            {
                // A primary rebind can succeed by swapping keys with another action, which the
                // message names.
                ok = KeybindProfile.RebindPrimary(_edit.Keybinds, _listenAction, token, out GameActionId? swapped);
                message = !ok
                    ? key + " cannot be a primary key."
                    : swapped.HasValue
                        ? actionName + ": " + key + " (swapped with " + KeybindProfile.GetActionDisplayName(swapped.Value) + ")"
                        : actionName + ": " + key;
            }

            // The press of the left button was captured, but its release could still click a
            // button under the cursor; the flag keeps Act blocking until the button is up.
            if (PcKeybindTokens.TokensEqual(token, "Mouse:Left"))
                _ignoreClicksUntilMouseUp = true;
            // Ends the capture, reselects the binding button and refreshes the labels; the outcome
            // message is then set so it stays on the status line.
            StopListening(null);
            SetStatus(message, ok ? UiTheme.ParchmentIvory : UiTheme.BossCrimson);
        }

        private void StopListening(string message)
        {
            // Does nothing when no capture is running, so Close and SelectTab can call it freely.
            if (!_listening)
                return;
            _listening = false;
            _listenEndFrame = Time.frameCount;
            if (message != null)
                SetStatus(message, UiTheme.ParchmentMuted);
            // Gives the selection back to the binding button, but only while it is still active in
            // the hierarchy.
            if (_listenButton != null && _listenButton.gameObject.activeInHierarchy && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(_listenButton.gameObject);
            _listenButton = null;
            RefreshValues();
        }

        private string BindingLabel(GameActionId action, bool secondary)
        {
            // Only the slot being captured shows the prompt; every other slot shows its formatted
            // binding.
            if (_listening && _listenAction == action && _listenSecondary == secondary)
                return "PRESS A KEY...";
            KeybindEntry entry = KeybindProfile.GetEntry(_edit.Keybinds, action);
            return PlayerInputRouter.FormatBindingToken(secondary ? entry.Secondary : entry.Primary, _edit);
        }

        // ── Redeem code field ────────────────────────────────────────────

        /// <summary>Ends typing in the code field (onEndEdit marks the frame) and drops its selection.</summary>
        private void LeaveCodeField()
        {
            if (_codeField == null)
                return;
            // Clears the selection only when the field holds it, so other selections are left
            // alone.
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == _codeField.gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            _codeField.DeactivateInputField();
        }

        // ── Values ───────────────────────────────────────────────────────

        private void RefreshValues()
        {
            // Does nothing until Build has made the first copy.
            if (_edit == null)
                return;
            for (int i = 0; i < _refreshers.Count; i++)
                _refreshers[i]();
        }

        private void SetStatus(string text, Color color)
        {
            if (_status == null)
                return;
            _status.text = text;
            _status.color = color;
        }

        private void StartFade(CanvasGroup group)
        {
            // Any fade still running is snapped to full alpha before the new one starts.
            if (_fading != null)
                _fading.alpha = 1f;
            _fading = group;
            _fadeAge = 0f;
            // The group starts invisible; Update raises its alpha.
            group.alpha = 0f;
        }

        /// <summary>A graphics field changed by hand: the preset becomes whichever one now matches, or Custom.</summary>
        private void DetectPreset()
        {
            // Sets the preset to whichever one the current fields match, or Custom when none does.
            _edit.QualityPreset = _edit.DetectQualityPreset();
        }

        private string ResolutionLabel()
        {
            // A width or height of 0 or less reads as Native.
            if (_edit.ResolutionWidth <= 0 || _edit.ResolutionHeight <= 0)
                return "Native";
            return _edit.ResolutionWidth + " x " + _edit.ResolutionHeight;
        }

        /// <summary>Cycles Native (0 x 0) and the available resolutions.</summary>
        private void StepResolution(int dir)
        {
            // 0 stands for Native and list entry i for i + 1. A stored size that is not in the
            // list leaves current at 0, so it steps as if it were Native.
            int current = 0;
            for (int i = 0; i < _resolutions.Length; i++)
            {
                if (_resolutions[i].w == _edit.ResolutionWidth && _resolutions[i].h == _edit.ResolutionHeight)
                    current = i + 1;
            }
            // With three entries the cycle has four positions. From the second entry (2), +1 gives
            // entry 3, and one more gives Cycle(3, 1, 4) = 0, Native.
            int next = Cycle(current, dir, _resolutions.Length + 1);
            _edit.ResolutionWidth = next == 0 ? 0 : _resolutions[next - 1].w;
            _edit.ResolutionHeight = next == 0 ? 0 : _resolutions[next - 1].h;
        }

        /// <summary>Index of the current cap in FpsChoices; an unlisted value counts as 60.</summary>
        private int FpsIndex()
        {
            // A negative cap is treated as 0, which is Unlimited.
            int fps = Mathf.Max(0, _edit.TargetFps);
            int index = Array.IndexOf(FpsChoices, fps);
            // An unlisted cap such as 75 counts as index 1 (60), so ">" gives 90 and "<" gives 30.
            return index >= 0 ? index : 1;
        }

        private static int Cycle(int value, int dir, int count)
        {
            // The double modulo makes negative steps wrap: Cycle(0, -1, 6) = ((-1 % 6) + 6) % 6 =
            // 5. count must be above zero.
            return ((value + dir) % count + count) % count;
        }

        private static SettingsData CopyOf(SettingsData source)
        {
            // A JSON round trip gives a separate object, so edits never touch the source. Only
            // fields that JsonUtility serializes are carried over.
            return JsonUtility.FromJson<SettingsData>(JsonUtility.ToJson(source));
        }
    }
}
