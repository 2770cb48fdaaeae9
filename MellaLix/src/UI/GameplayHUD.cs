/*
 * Builds the in-game HUD from code on a Unity UI canvas and keeps it in step with combat,
 * inventory, wave, recall and boss state each frame. Build creates two complete widget sets (a
 * bottom-centre console for desktop and corner plates for mobile), overlays shared by both, a
 * minimap host and an overhead health bar. Only one set is active at a time, and UpdateHud writes
 * to that set and to the shared overlays, easing gauges with its own timers and rewriting text
 * only when a cached snapshot changes. LateUpdate refits the desktop console around the minimap
 * when the safe-area size changes, while ApplyUiSettings and SetKeyLabels adjust scale, minimap
 * visibility and key captions.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MellaLix.Player;
using MellaLix.Core;
using MellaLix.Audio;

namespace MellaLix.UI
{
    public class GameplayHUD : MonoBehaviour
    {
        // ── Anchor / layout geometry ─────────────────────────────────────
        private const float ConsoleRefWidth = 1220f;
        /// <summary>
        /// Reference plate size of the desktop console in canvas units, together with
        /// ConsoleRefWidth. BuildDesktopConsole sizes the plate to exactly this, and
        /// RefreshResponsiveLayout scales the height by the same ratio as the fitted width when it
        /// stacks the fountain and recall plaques above the console.
        /// </summary>
        private const float ConsoleRefHeight = 223.36765f;
        /// <summary>
        /// Console width used at 4:3 and narrower. RefreshResponsiveLayout interpolates from this
        /// to ConsoleRefWidth as the aspect goes from 4:3 to 16:9, so an aspect of about 1.556
        /// gives 960 + 0.5 × 260 = 1090 before HUD scale.
        /// </summary>
        private const float ConsoleCompactWidth = 960f;
        private const float ConsoleBottomMargin = 10f;
        /// <summary>
        /// Horizontal budget for the desktop console: it may start ConsoleEdgeMargin from the left
        /// edge and must end ConsoleMinimapGap short of the minimap. The minimap itself is assumed
        /// to sit MinimapEdgeMargin in from the right edge.
        /// </summary>
        private const float ConsoleEdgeMargin = 12f;
        private const float ConsoleMinimapGap = 18f;
        private const float MinimapEdgeMargin = 18f;
        /// <summary>
        /// Below this width/height ratio the minimap is told to use its compact desktop form. For
        /// example, 1440×1080 (1.33) is compact and 1920×1080 (1.78) is not.
        /// </summary>
        private const float CompactAspectThreshold = 1.5f;
        /// <summary>
        /// Lets other UI code reach the minimap and overhead bar. Both stay null until Build has
        /// run.
        /// </summary>
        public RiftMinimapUI Minimap => _minimap;
        public VexOverheadHealthBar OverheadBar => _overheadBar;

        /// <summary>
        /// Two parallel widget sets with the same field shape. ApplyLayoutMode toggles their roots,
        /// and UpdateHud picks the one that matches _isMobileLayout.
        /// </summary>
        private LayoutWidgetSet _desktop;
        private LayoutWidgetSet _mobile;
        private RiftMinimapUI _minimap;
        private VexOverheadHealthBar _overheadBar;
        /// <summary>
        /// The SafeRoot handed to Build. Its rect size is polled every LateUpdate and is the
        /// reference width and height for responsive layout.
        /// </summary>
        private RectTransform _safeRt;

        // Shared transient overlays (built once, layout-anchored per mode)
        private GameObject _bossBarRoot;
        /// <summary>
        /// Boss bar widgets are parented straight under the safe root rather than under either
        /// layout root, so they persist across layout switches. _bossDrainHold counts down the
        /// pause before the boss drain slab starts sliding.
        /// </summary>
        private Image _bossHpFill;
        private Image _bossDrainFill;
        private Image _bossShieldFill;
        private HpSegmentTicksGraphic _bossTicks;
        private TextMeshProUGUI _bossNameText;
        private float _bossDrainHold;
        /// <summary>
        /// Intermission plaque with the countdown text and the skip button; UpdateHud toggles it
        /// from the wave phase.
        /// </summary>
        private GameObject _intermissionBar;
        private TextMeshProUGUI _intermissionText;
        /// <summary>
        /// The fountain hint's RectTransform is kept because ApplyLayoutMode (mobile) and
        /// RefreshResponsiveLayout (desktop) both reposition it after it is built.
        /// </summary>
        private GameObject _fountainHintRoot;
        private RectTransform _fountainHintRt;
        private TextMeshProUGUI _fountainHintText;
        /// <summary>
        /// Recall channel plaque. Its rect is repositioned per layout, its fill and timer are
        /// driven from the recall controller in UpdateHud, and the cancel button is exposed through
        /// RecallCancelButton.
        /// </summary>
        private GameObject _recallBarRoot;
        private RectTransform _recallBarRt;
        private Image _recallBarFill;
        private TextMeshProUGUI _recallTitleText;
        private TextMeshProUGUI _recallTimerText;
        private TextMeshProUGUI _recallHintText;
        private Button _recallCancelButton;
        /// <summary>
        /// The milestone banner fades through its CanvasGroup alpha. _milestoneFlash is a separate
        /// full-screen tint whose alpha UpdateHud animates only during the banner's first 0.14 s.
        /// </summary>
        private GameObject _milestoneBanner;
        private CanvasGroup _milestoneGroup;
        private TextMeshProUGUI _milestoneText;
        private Image _milestoneFlash;

        /// <summary>
        /// Mode currently applied by ApplyLayoutMode. UpdateHud and ApplyUiSettings compare it with
        /// UiPlatformProfile.IsMobileLayout to detect a switch.
        /// </summary>
        private bool _isMobileLayout;
        /// <summary>
        /// Clamped to 0.85–1.15 by ApplyHudScale. It multiplies the localScale of the scaled groups
        /// and is also passed to the minimap and overhead bar.
        /// </summary>
        private float _hudScale = 1f;
        /// <summary>
        /// Extra shrink factor for the desktop console, recomputed per layout pass. It cannot
        /// exceed 1, because the fitted width is capped at the unshrunk console width.
        /// </summary>
        private float _desktopConsoleFit = 1f;
        /// <summary>
        /// Starts at (-1, -1) so that the first unforced refresh with a real safe-area rect sees a
        /// change.
        /// </summary>
        private Vector2 _lastSafeSize = new Vector2(-1f, -1f);

        // ── Smoothed / transient state ───────────────────────────────────
        private float _displayedHp = 1f;
        /// <summary>
        /// Gauge fractions from 0 to 1. _drainHp trails _displayedHp to draw the lost-health slab,
        /// and _bossDrainHp does the same for the boss bar. _lastTrackedBossId and
        /// _lastTrackedBossHpFrac let the boss trail reset when a different boss appears and detect
        /// new damage.
        /// </summary>
        private float _drainHp = 1f;
        private float _bossDrainHp = 1f;
        private int _lastTrackedBossId = -1;
        private float _lastTrackedBossHpFrac = 1f;
        /// <summary>
        /// Seconds the champion drain slab holds still after a hit before it starts sliding toward
        /// the displayed HP.
        /// </summary>
        private float _drainHoldTimer;
        /// <summary>
        /// Heal flash opacity from 0 to 1. It is raised by heals over 1 HP and decays at 1.25 per
        /// second.
        /// </summary>
        private float _healFlashAlpha;
        /// <summary>
        /// Eased XP bar fill. It chases ProgressNormalized at a rate of 10 × dt per frame.
        /// </summary>
        private float _displayedXp;
        /// <summary>
        /// Counts down from 1.45 s while the milestone banner is showing; the fade, flash and scale
        /// curves are all derived from it.
        /// </summary>
        private float _milestoneTimer;
        /// <summary>
        /// Enemy total at the start of the current wave and the denominator of the wave progress
        /// bar. It is never below 1, so the division stays defined.
        /// </summary>
        private int _waveInitialTotal = 1;
        /// <summary>
        /// Set to 0.55 s by PulseWaveBanner; while it runs, UpdateHud swells the desktop wave badge
        /// along a half sine.
        /// </summary>
        private float _wavePulseTimer;

        // ── Combat log / massacre ────────────────────────────────────────
        private int _lastMassacreCount;
        /// <summary>
        /// Combo count from the previous frame, so that only a rise triggers the 0.22 s pop.
        /// _massacrePopTimer runs that pop.
        /// </summary>
        private float _massacrePopTimer;

        // ── Regen readout ────────────────────────────────────────────────
        private float _regenAccum;
        /// <summary>
        /// _regenAccum sums positive HP changes until _regenWindow reaches one second, then
        /// _regenRate becomes their per-second average. _lastHpSample is -1 before the first
        /// UpdateHud, so that frame records a baseline instead of a delta.
        /// </summary>
        private float _regenWindow;
        private float _regenRate;
        private float _lastHpSample = -1f;

        // ── Cached value snapshots (change-gate every TMP write) ─────────
        private int _lastHpInt = -1;
        /// <summary>
        /// Each snapshot starts at a value its live counterpart cannot take: -1 for counts,
        /// int.MinValue for stats and gold, -999 for regen tenths. The first UpdateHud after Build
        /// or InvalidateTextCaches therefore rewrites those gated texts.
        /// </summary>
        private int _lastMaxHpInt = -1;
        private int _lastShieldInt = -1;
        private int _lastRegenTenth = -999;
        private int _lastXpInt = -1;
        private int _lastXpNextInt = -1;
        private int _lastLevel = -1;
        private int _lastAp = int.MinValue;
        private int _lastAr = int.MinValue;
        private int _lastAh = int.MinValue;
        private int _lastMsTenth = int.MinValue;
        private int _lastGold = int.MinValue;
        private int _lastPotCharges = -1;
        private int _lastWave = -1;
        private int _lastRemaining = -1;
        /// <summary>
        /// Casting -1 to WavePhase gives a value no real phase matches, which forces the first
        /// remaining-count write.
        /// </summary>
        private WavePhase _lastWavePhase = (WavePhase)(-1);
        private int _lastIntermissionTenth = -1;
        private int _lastFountainPromptState = -1;
        private int _lastRecallTenth = -1;
        /// <summary>
        /// Plain flags gating the DOOM READY caption, the endless wave title and the R-slot recast
        /// label. InvalidateTextCaches does not reset these three.
        /// </summary>
        private bool _lastDoomReady;
        private bool _lastEndless;
        private bool _lastRRecast;

        // ── Cached keybind labels ────────────────────────────────────────
        private readonly string[] _cachedKeyLabels = { "Q", "RMB", "E", "R", "SPC" };
        /// <summary>
        /// _cachedKeyLabels indexes 0–3 are the spell sockets and 4 is the dash socket.
        /// BuildDesktopSpellSocket reads them at build time, so SetKeyLabels called before Build
        /// still reaches the keycaps. These two strings feed the recall cancel hint and the
        /// fountain shop prompt, and keep their defaults when the router returns a blank label.
        /// </summary>
        private string _recallKeyLabel = "V";
        private string _shopKeyLabel = "B";

        // Boss cache
        private string _lastBossName = string.Empty;
        /// <summary>
        /// Boss text snapshot. The name is compared ordinally, so a boss with the same HP but a
        /// different display name still rewrites the text.
        /// </summary>
        private int _lastBossHpInt = -1;
        private int _lastBossShdInt = -1;

        // Spell cache
        private readonly int[] _lastSpellCdTenth = { -99, -99, -99, -99, -99 };

        // Combo cache
        private int _lastMassacreDisplayedCount = -1;
        /// <summary>
        /// Last combo tier caption written. It starts empty, which guarantees the first write
        /// because the caption shown is never empty.
        /// </summary>
        private string _lastMassacreTierName = string.Empty;

        // Item cache signature
        private int _lastItemSig = int.MinValue;

        // ══════════════════════════════════════════════════════════════════
        // Construction
        // ══════════════════════════════════════════════════════════════════

        /// <param name="safeParent">
        /// Full-canvas SafeRoot RectTransform. All panels anchor inside the
        /// safe rect via stretch anchors computed here.
        /// </param>
        public void Build(Transform safeParent, System.Action onShopClick, System.Action onPauseClick, System.Action onSkipIntermission,
            System.Action onCancelRecall = null)
        {
            // The `as` cast yields null for a plain Transform. In that case unforced LateUpdate
            // refreshes return at once, and forced ones fall back to a 1920×1080 reference.
            _safeRt = safeParent as RectTransform;

            // Both sets are built up front, so a later mode change only toggles which root is
            // active instead of rebuilding widgets.
            _desktop = BuildDesktopLayout(safeParent, onShopClick, onPauseClick);
            _mobile = BuildMobileLayout(safeParent, onShopClick, onPauseClick);

            // Minimap — always visible, repositioned per layout
            var minimapGo = new GameObject("RiftMinimapHost");
            // The minimap host is stretched over the whole safe area; RiftMinimapUI places its own
            // content inside it.
            minimapGo.transform.SetParent(safeParent, false);
            var minimapRt = minimapGo.AddComponent<RectTransform>();
            minimapRt.anchorMin = Vector2.zero;
            minimapRt.anchorMax = Vector2.one;
            minimapRt.offsetMin = Vector2.zero;
            minimapRt.offsetMax = Vector2.zero;
            _minimap = minimapGo.AddComponent<RiftMinimapUI>();
            _minimap.Build(minimapRt, UiPlatformProfile.IsMobileLayout);

            // Health bar
            var barGo = new GameObject("VexOverheadBarHost");
            barGo.transform.SetParent(safeParent, false);
            // First sibling under the safe root, so the overhead bar draws before, and therefore
            // behind, every other HUD element created here.
            barGo.transform.SetAsFirstSibling();
            _overheadBar = barGo.AddComponent<VexOverheadHealthBar>();
            _overheadBar.Build(_safeRt, UiPlatformProfile.IsMobileLayout);

            // Built after both layout roots and the minimap. Later siblings draw on top, so the
            // boss bar, plaques and milestone flash render over the layout widgets.
            BuildSharedOverlays(safeParent, onSkipIntermission, onCancelRecall);

            // Must run last: it toggles the two set roots, calls into the minimap and overhead
            // bar, moves the overlay rects and, through ApplyHudScale, performs the first forced
            // layout pass.
            ApplyLayoutMode(UiPlatformProfile.IsMobileLayout);
        }

        /// <summary>
        /// Runs every frame but is cheap. The unforced refresh returns unless the safe-area size
        /// moved by more than half a canvas unit.
        /// </summary>
        private void LateUpdate() => RefreshResponsiveLayout(false);

        /// <summary>
        /// Called on every layout switch, because the newly active set's texts still hold their
        /// build-time placeholders. Resetting the snapshots makes the next UpdateHud rewrite them.
        /// </summary>
        private void InvalidateTextCaches()
        {
            _lastHpInt = _lastMaxHpInt = _lastShieldInt = -1;
            _lastRegenTenth = -999;
            _lastXpInt = _lastXpNextInt = _lastLevel = -1;
            _lastAp = _lastAr = _lastAh = _lastMsTenth = _lastGold = int.MinValue;
            _lastPotCharges = _lastWave = _lastRemaining = _lastIntermissionTenth = _lastFountainPromptState = _lastRecallTenth = -1;
            _lastWavePhase = (WavePhase)(-1);
            _lastBossName = string.Empty;
            _lastBossHpInt = _lastBossShdInt = -1;
            // -99 differs from both spell sentinels UpdateHud produces, -1 for recast-ready and 0
            // for off cooldown, so each of the five labels is rewritten.
            for (int i = 0; i < 5; i++)
            {
                _lastSpellCdTenth[i] = -99;
            }

            _lastMassacreDisplayedCount = -1;
            _lastMassacreTierName = string.Empty;
            _lastItemSig = int.MinValue;
        }

        // ══════════════════════════════════════════════════════════════════
        // DESKTOP LAYOUT
        // ══════════════════════════════════════════════════════════════════

        // Portrait socket, level gem text and stat wing anchors within the console plate.
        private static readonly Vector2 PortraitMin = new Vector2(0.246f, 0.168f);
        private static readonly Vector2 PortraitMax = new Vector2(0.368f, 0.832f);
        private static readonly Vector2 GemTextMin = new Vector2(0.345f, 0.088f);
        private static readonly Vector2 GemTextMax = new Vector2(0.380f, 0.2806f);
        private static readonly Vector2 StatWingMin = new Vector2(0.098f, 0.322f);
        private static readonly Vector2 StatWingMax = new Vector2(0.238f, 0.695f);

        // Gauge colors
        private static readonly Color DrainBarColor = new Color(1f, 0.84f, 0.54f, 0.94f);
        /// <summary>
        /// Gauge tints. DrainBarColor is shared by the champion and boss drain slabs, and
        /// ShieldOverlayColor by both shield overlays; DoomReadyCyan also tints the tier-2 combo.
        /// </summary>
        private static readonly Color HealFlashColor = new Color(0.72f, 1f, 0.78f, 1f);
        private static readonly Color ShieldOverlayColor = new Color(0.78f, 0.96f, 1f, 0.92f);
        private static readonly Color LowHpShiftColor = new Color(0.9f, 0.22f, 0.26f, 1f);
        private static readonly Color DoomReadyCyan = new Color(0.48f, 0.94f, 1f, 1f);

        /// <summary>
        /// Desktop set: wave banner pinned top-left, gold/shop/pause cluster and combo widget
        /// top-right, champion console bottom-centre. Only this set allocates the spell, keycap and
        /// stat arrays; the mobile set leaves them null, and UpdateHud skips those sections on
        /// mobile.
        /// </summary>
        private LayoutWidgetSet BuildDesktopLayout(Transform safeParent, System.Action onShopClick, System.Action onPauseClick)
        {
            var set = new LayoutWidgetSet
            {
                SpellKeyLabels = new TextMeshProUGUI[5],
                SpellCdMasks = new Image[5],
                SpellCdLabels = new TextMeshProUGUI[5],
                SpellDoomRims = new Image[5],
                StatValueTexts = new TextMeshProUGUI[4],
            };

            RectTransform root = CreateStretchRoot("DesktopHUD", safeParent);
            set.Root = root.gameObject;

            RectTransform wave = BuildWaveBanner("WaveBanner", root, 19.5f, 13f,
                out set.WaveText, out set.RemainingText, out set.WaveProgressFill);
            wave.anchorMin = new Vector2(0f, 1f);
            wave.anchorMax = new Vector2(0f, 1f);
            wave.pivot = new Vector2(0f, 1f);
            wave.anchoredPosition = new Vector2(16f, -12f);
            // Aspect of the wave plate art: 4 with the 7C crest frame, otherwise 3.6. That gives a
            // 364×91 or 364×101.1 banner.
            float waveAr = UiTheme.FrameWaveCrest7C != null ? 4f : 3.6f;
            wave.sizeDelta = new Vector2(364f, 364f / waveAr);
            // Only the desktop set records a wave badge, so the wave pulse in UpdateHud has an
            // effect on desktop alone.
            set.ScaledWaveBadge = wave;

            // A 304×152 container hung from the top-right corner. It is scaled as one unit by
            // ApplySetScale, so the gold pill and combo widget scale about that corner.
            var group = CreateTopRightGroup("TopRightGroup", root, new Vector2(-18f, -16f), new Vector2(304f, 152f));
            set.ScaledTopRight = group;
            BuildGoldShopCluster(group, set, prefix: string.Empty,
                pillW: 248f, pillH: 46f, gearSize: 46f, gap: 10f, goldFont: 20f, shopFont: 15f, onShopClick, onPauseClick);
            // Anchored to the group's top-right corner and offset 0 to -248 in x and -58 to -124
            // in y. That gives a 248×66 box right-aligned under the 46-tall gold pill row.
            BuildMassacreWidget(group, set,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-248f, -124f), new Vector2(0f, -58f));

            // The console is the element ApplySetScale shrinks by _desktopConsoleFit, on top of
            // the HUD scale.
            set.ScaledConsoleOrTopLeft = BuildDesktopConsole(root, set);
            return set;
        }

        /// <summary>
        /// Lays out the console at its 1220×223.37 reference size. The bottom-centre anchor and
        /// bottom-edge pivot keep it ConsoleBottomMargin above the safe-area bottom at any scale.
        /// Every child uses anchors relative to the plate, so scaling the plate's localScale scales
        /// the whole unit.
        /// </summary>
        private RectTransform BuildDesktopConsole(RectTransform rootRt, LayoutWidgetSet set)
        {
            var consoleGo = new GameObject("ChampionConsole");
            var consoleRoot = consoleGo.AddComponent<RectTransform>();
            consoleRoot.SetParent(rootRt, false);
            consoleRoot.anchorMin = new Vector2(0.5f, 0f);
            consoleRoot.anchorMax = new Vector2(0.5f, 0f);
            consoleRoot.pivot = new Vector2(0.5f, 0f);
            consoleRoot.anchoredPosition = new Vector2(0f, ConsoleBottomMargin);
            consoleRoot.sizeDelta = new Vector2(ConsoleRefWidth, ConsoleRefHeight);

            // Created before the console art, so in the art path the engraved frame draws over the
            // portrait's edge.
            RectTransform portrait = BuildCircularPortrait("VexPortrait", consoleRoot, PortraitMin, PortraitMax);

            // ── Engraved console unit (frame image, or fallback rings)
            Sprite console = UiTheme.HudConsoleUnified;
            // With the unified console sprite, a single stretched image provides the frame.
            // Otherwise an ornate panel plus bronze rings imitate it, and the portrait is moved to
            // last sibling so it sits above the fallback ring.
            if (console != null)
            {
                var consoleArt = CreateImage("ConsoleArt", consoleRoot, console, Color.white,
                    Vector2.zero, Vector2.one);
                consoleArt.raycastTarget = false;
                consoleArt.preserveAspect = true;
            }
            else
            {
                var fallback = UiFactory.CreateOrnatePanel("ConsoleArtFallback", consoleRoot, UiTheme.FrameConsoleBottom,
                    Color.white, new Vector2(0.13f, 0.20f), new Vector2(0.89f, 0.80f), Vector2.zero, Vector2.zero, true);
                fallback.GetComponent<Image>().raycastTarget = false;
                var miniRing = CreateImage("PortraitRingFallback", consoleRoot, UiTheme.CircleSprite, UiTheme.BronzeMid,
                    new Vector2(0.238f, 0.12f), new Vector2(0.376f, 0.88f));
                miniRing.preserveAspect = true;
                portrait.SetAsLastSibling();
                var gemRing = CreateImage("LevelGemFallback", consoleRoot, UiTheme.CircleSprite, UiTheme.BronzeMid,
                    new Vector2(0.3477f, 0.1045f), new Vector2(0.3773f, 0.2641f));
                CreateImage("Core", gemRing.rectTransform, UiTheme.CircleSprite, UiTheme.VexPlumDark,
                    new Vector2(0.12f, 0.12f), new Vector2(0.88f, 0.88f));
            }

            // Level numeral sits over the gem recess in the frame.
            set.LevelText = UiFactory.CreateText("LevelTxt", consoleRoot, "1", 21f, UiTheme.BronzeBright,
                TextAlignmentOptions.CenterGeoAligned, FontStyles.Bold);
            // Engraved gold styling is applied first; the spacing, margin and wrapping overrides
            // after it replace whatever the style set for those properties.
            UiTheme.ApplyEngravedSerifStyle(set.LevelText, gold: true, small: false);
            set.LevelText.characterSpacing = 0f;
            set.LevelText.margin = Vector4.zero;
            set.LevelText.textWrappingMode = TextWrappingModes.NoWrap;
            SetAnchors(set.LevelText.rectTransform, GemTextMin, GemTextMax);
            // The level numeral shrinks from 21 down to 10 points to stay inside the small gem
            // area, so multi-digit levels still fit.
            ConfigureAutoSize(set.LevelText, 10f, 21f);

            // ── Stat wing (left rectangular cartouche)
            RectTransform statWing = CreateZone("StatWing", consoleRoot, StatWingMin, StatWingMax);
            // Order matches StatValueTexts and UpdateHud: 0 AP, 1 Armor, 2 Haste, 3 Move Speed. A
            // missing icon falls back to the matching abbreviation text.
            Sprite[] statIcons =
            {
                UiTheme.IconStatAP, UiTheme.IconStatArmor, UiTheme.IconStatHaste, UiTheme.IconStatSpeed,
            };
            string[] abbr = { "AP", "AR", "AH", "MS" };
            // Placeholder values shown until the first UpdateHud writes the real stats.
            string[] statInit = { "40", "20", "0", "6.4" };
            for (int i = 0; i < 4; i++)
            {
                // Two-by-two grid. Index 0 (AP) is top-left, 1 (AR) top-right, 2 (AH) bottom-left
                // and 3 (MS) bottom-right; row 0 spans y 0.50–0.94 and row 1 spans 0.04–0.47.
                int col = i % 2;
                int row = i / 2;
                float xMin = col == 0 ? 0.02f : 0.52f;
                float xMax = col == 0 ? 0.49f : 0.99f;
                float yTop = row == 0 ? 0.94f : 0.47f;
                float yBot = row == 0 ? 0.50f : 0.04f;
                var cell = CreateZone($"StatCell_{i}", statWing, new Vector2(xMin, yBot), new Vector2(xMax, yTop));
                if (statIcons[i] != null)
                {
                    var icon = CreateImage("StatIcon", cell, statIcons[i], UiTheme.ChampagneGold,
                        new Vector2(0.00f, 0.14f), new Vector2(0.32f, 0.86f));
                    icon.preserveAspect = true;
                }
                else
                {
                    var abbrText = UiFactory.CreateText("StatAbbr", cell, abbr[i], 10f, UiTheme.ChampagneGold,
                        TextAlignmentOptions.Center, FontStyles.Bold);
                    SetAnchors(abbrText.rectTransform, new Vector2(0f, 0f), new Vector2(0.34f, 1f));
                    ConfigureAutoSize(abbrText, 7f, 10f);
                }

                var val = UiFactory.CreateText("StatValue", cell, statInit[i], 14.5f, UiTheme.WarmCream,
                    TextAlignmentOptions.Left, FontStyles.Bold);
                SetAnchors(val.rectTransform, new Vector2(0.35f, 0f), new Vector2(0.98f, 1f));
                ConfigureAutoSize(val, 9f, 14.5f);
                set.StatValueTexts[i] = val;
            }

            // ── Ability deck (wide octagonal recess) — sockets overlay the deck plates
            RectTransform deck = CreateZone("AbilityDeck", consoleRoot,
                new Vector2(DeckMinX, DeckMinY), new Vector2(DeckMaxX, DeckMaxY));
            // Socket positions are in deck reference units (DeckRefW × DeckRefH). Spell i starts
            // at 19.26 + 61 i, giving 19.26, 80.26, 141.26 and 202.26, each 53 wide.
            float slotSize = 53f;
            const float gap = 8f;
            float dashSize = 45f;
            float startX = 19.259995f;
            float potionSize = 45f;
            float yOff = 59.08589f;
            // Width of the four spell sockets plus the three gaps between them: 4 × 53 + 3 × 8 =
            // 236.
            float totalW = 4 * slotSize + 3 * gap;

            for (int i = 0; i < 4; i++)
            {
                float x = startX + i * (slotSize + gap);
                BuildDesktopSpellSocket(deck, set, i, x, yOff, slotSize);
            }

            // The dash socket starts 13 units after the spell row at x = 268.26. Because it is 8
            // units smaller, it is raised by 4 (dashY = 63.09) to centre it vertically on the
            // spell row.
            float dashX = startX + totalW + 13f;
            float dashY = yOff + (slotSize - dashSize) * 0.5f;
            BuildDesktopSpellSocket(deck, set, 4, dashX, dashY, dashSize);

            // The potion socket follows the dash at 268.26 + 45 + 8 = 321.26 and ends at 366.26,
            // inside the 385.52-wide deck.
            float potX = dashX + dashSize + gap;
            BuildDesktopPotionSocket(deck, set, potX, dashY, potionSize);

            // Champion gauges along the bottom of the ability deck.
            var bars = CreateZone("BarsZone", deck,
                new Vector2(0.02f, 0.01f), new Vector2(0.98f, 0.43f));
            // The HP gauge takes the top 54% of the bars zone and the doom/XP gauge the bottom
            // 41%, leaving a 5% gap between them.
            BuildChampionBars(bars, set, hpBottom: 0.46f, lowTop: 0.41f, hpFont: 14.5f, lowFont: 11.5f);

            // ── Item wing (right rectangular cartouche) — 2x3 socket racks
            RectTransform itemWing = CreateZone("ItemWing", consoleRoot,
                new Vector2(ItemMinX, ItemMinY), new Vector2(ItemMaxX, ItemMaxY));
            // Item sockets are 48 wide with a 56 pitch, so columns start at 8.45, 64.45 and 120.45
            // in item reference units. The last column ends at 168.45, inside the 176.9 width.
            float itemSocket = 48f;
            float itemGap = 8f;
            float itemX0 = 8.450027f;
            float row0Y = Mathf.Max(0f, 0.49139786f);
            for (int i = 0; i < 6; i++)
            {
                int col = i % 3;
                int row = i / 3; // 0 = bottom, 1 = top
                float x = itemX0 + col * (itemSocket + itemGap);
                // Row 0 (indices 0–2) gets y = 56.49 and row 1 (indices 3–5) gets y = 0.49. Anchor
                // y grows upward, so the first three items sit in the upper rack and end at
                // 104.49, under the 104.98 height.
                float y = row0Y + (1 - row) * (itemSocket + itemGap);
                // Converting to fractions of the item reference size keeps sockets glued to the
                // item wing. For example, socket 0 spans x 0.048–0.319.
                BuildItemSocket(itemWing, set, i,
                    new Vector2(x / ItemRefW, y / ItemRefH),
                    new Vector2((x + itemSocket) / ItemRefW, (y + itemSocket) / ItemRefH),
                    Vector2.zero, Vector2.zero);
            }

            return consoleRoot;
        }

        /// <summary>
        /// Deck rectangle as fractions of the console. DeckRefW and DeckRefH are that rectangle's
        /// size in console units: 0.316 × 1220 = 385.52 and 0.52 × 223.37 = 116.15.
        /// </summary>
        private const float DeckMinX = 0.402f;
        private const float DeckMinY = 0.228f;
        private const float DeckMaxX = 0.718f;
        private const float DeckMaxY = 0.748f;

        private const float DeckRefW = 385.52f;
        private const float DeckRefH = 116.151184f;

        /// <summary>
        /// Item wing as fractions of the console. ItemRefW and ItemRefH follow the same way: 0.145
        /// × 1220 = 176.9 and 0.47 × 223.37 = 104.98.
        /// </summary>
        private const float ItemMinX = 0.733f;
        private const float ItemMinY = 0.252f;
        private const float ItemMaxX = 0.878f;
        private const float ItemMaxY = 0.722f;

        private const float ItemRefW = 176.90005f;
        private const float ItemRefH = 104.982796f;

        /// <summary>
        /// Builds one ability socket from the bottom up: dark backing, icon, radial cooldown mask,
        /// socket frame, doom rim, cooldown text, keycap. Later children draw on top, so the mask
        /// darkens the icon and the text stays readable over both. The mask, rim, cooldown label
        /// and keycap text are stored at idx in the set's arrays.
        /// </summary>
        private void BuildDesktopSpellSocket(RectTransform deck, LayoutWidgetSet set, int idx,
            float x, float y, float size)
        {
            var slot = CreateZone($"SpellSlot_{idx}", deck, Vector2.zero, Vector2.zero);
            AnchorRef(slot, x, y, size, size, DeckRefW, DeckRefH);

            CreateImage("SocketBg", slot, UiFactory.WhiteSprite, UiTheme.ObsidianInlay,
                new Vector2(0.06f, 0.06f), new Vector2(0.94f, 0.94f));

            Sprite icon = UiTheme.GetSpellIcon(idx);
            // Without an icon, slot 3 gets a darker placeholder tint than the other slots.
            var iconImg = CreateImage("SpellIcon", slot, icon != null ? icon : UiFactory.WhiteSprite,
                icon != null ? Color.white : (idx == 3 ? ArtBible.ShadowDeep : UiTheme.VexPlumMid),
                new Vector2(0.08f, 0.08f), new Vector2(0.92f, 0.92f));

            // The radial mask sweeps counter-clockwise from the top. UpdateHud sets its fill to
            // the remaining-cooldown fraction, so a fresh cooldown covers the icon completely.
            var cdMask = CreateImage("CdMask", slot, UiFactory.WhiteSprite,
                new Color(0.020f, 0.015f, 0.06f, 0.80f),
                new Vector2(0.08f, 0.08f), new Vector2(0.92f, 0.92f));
            cdMask.type = Image.Type.Filled;
            cdMask.fillMethod = Image.FillMethod.Radial360;
            cdMask.fillOrigin = (int)Image.Origin360.Top;
            cdMask.fillClockwise = false;
            cdMask.fillAmount = 0f;
            set.SpellCdMasks[idx] = cdMask;

            Sprite socketFrame = UiTheme.FrameAbilitySocket7C != null ? UiTheme.FrameAbilitySocket7C : UiTheme.FrameSocketSpell;
            AddSocketFrame(slot, socketFrame, idx == 3 ? new Color(1f, 0.94f, 1f, 1f) : Color.white);

            Sprite doomFrame = UiTheme.FrameAbilitySocketDoomReady;
            // The rim extends past the socket by 5.5 units with the doom-ready art or by 3 units
            // with the flat fallback. It starts disabled; UpdateHud enables it when the doom or
            // recast conditions hold.
            var doomRim = CreateImage("DoomRim", slot, doomFrame != null ? doomFrame : UiFactory.WhiteSprite,
                doomFrame != null ? Color.white : UiTheme.ArcaneDoomViolet,
                Vector2.zero, Vector2.one);
            float rimPad = doomFrame != null ? 5.5f : 3f;
            doomRim.rectTransform.offsetMin = new Vector2(-rimPad, -rimPad);
            doomRim.rectTransform.offsetMax = new Vector2(rimPad, rimPad);
            doomRim.enabled = false;
            set.SpellDoomRims[idx] = doomRim;

            // Font size is 38% of the socket, rounded: 20 for the 53-unit spells and 17 for the
            // 45-unit dash.
            set.SpellCdLabels[idx] = UiFactory.CreateText("CdTxt", slot, "", Mathf.Round(size * 0.38f),
                UiTheme.ParchmentIvory, TextAlignmentOptions.Center, FontStyles.Bold);

            BuildKeycap(slot, _cachedKeyLabels[idx], out set.SpellKeyLabels[idx]);
        }

        /// <summary>
        /// Same backing, icon and frame as a spell socket but with no cooldown mask or rim. It adds
        /// a charge-count badge on the top-right corner and a keycap whose label SetKeyLabels can
        /// later replace.
        /// </summary>
        private static void BuildDesktopPotionSocket(RectTransform deck, LayoutWidgetSet set, float x, float y, float size)
        {
            var slot = CreateZone("PotionSlot", deck, Vector2.zero, Vector2.zero);
            AnchorRef(slot, x, y, size, size, DeckRefW, DeckRefH);

            CreateImage("SocketBg", slot, UiFactory.WhiteSprite, UiTheme.ObsidianInlay,
                new Vector2(0.06f, 0.06f), new Vector2(0.94f, 0.94f));
            // Icon index 5 is used for the potion, after the five spell and dash indexes.
            Sprite potIcon = UiTheme.GetSpellIcon(5);
            var potIconImg = CreateImage("PotIcon", slot, potIcon != null ? potIcon : UiTheme.CircleSprite,
                potIcon != null ? Color.white : ArtBible.HealthGreen, new Vector2(0.10f, 0.10f), new Vector2(0.90f, 0.90f));
            potIconImg.preserveAspect = true;

            Sprite socketFrame = UiTheme.FrameAbilitySocket7C != null ? UiTheme.FrameAbilitySocket7C : UiTheme.FrameSocketSpell;
            AddSocketFrame(slot, socketFrame, Color.white);

            BuildKeycap(slot, "F", out set.PotionKeyText);

            Sprite pillFrame = UiTheme.FrameKeycap7CSliced != null ? UiTheme.FrameKeycap7CSliced : UiTheme.FrameTopRightPill;
            var countPlate = CreateSlicedChrome("PotCountBadge", slot, pillFrame, 15f);
            countPlate.anchorMin = new Vector2(1f, 1f);
            countPlate.anchorMax = new Vector2(1f, 1f);
            countPlate.pivot = new Vector2(0.5f, 0.5f);
            countPlate.anchoredPosition = new Vector2(-6f, -4f);
            countPlate.sizeDelta = new Vector2(28f, 15f);
            // Placeholder in the same "charges/2" format that UpdateHud writes.
            set.PotionText = UiFactory.CreateText("PotCount", countPlate, "2/2", 10f,
                ArtBible.HealthGreen, TextAlignmentOptions.Center, FontStyles.Bold);
            set.PotionText.rectTransform.offsetMin = new Vector2(2f, 0f);
            set.PotionText.rectTransform.offsetMax = new Vector2(-2f, 0f);
            ConfigureAutoSize(set.PotionText, 7f, 10f);
        }

        /// <summary>
        /// Keycap centred on the slot's bottom edge with a centre pivot, so about half of the
        /// 16.5-tall cap hangs below the socket.
        /// </summary>
        private static void BuildKeycap(RectTransform slot, string label, out TextMeshProUGUI keyText)
        {
            Sprite capFrame = UiTheme.FrameKeycap7CSliced != null ? UiTheme.FrameKeycap7CSliced : UiTheme.FrameTopRightPill;
            var cap = CreateSlicedChrome("KeyCap", slot, capFrame, 16.5f);
            cap.anchorMin = new Vector2(0.5f, 0f);
            cap.anchorMax = new Vector2(0.5f, 0f);
            cap.pivot = new Vector2(0.5f, 0.5f);
            cap.anchoredPosition = new Vector2(0f, -1f);
            cap.sizeDelta = new Vector2(30f, 16.5f);
            keyText = UiFactory.CreateText("Key", cap, label, 10.5f, UiTheme.ChampagneGold,
                TextAlignmentOptions.Center, FontStyles.Bold);
            keyText.rectTransform.offsetMin = new Vector2(3f, 0f);
            keyText.rectTransform.offsetMax = new Vector2(-3f, 0f);
            ConfigureAutoSize(keyText, 7f, 10.5f);
        }

        // ══════════════════════════════════════════════════════════════════
        // MOBILE LAYOUT
        // ══════════════════════════════════════════════════════════════════

        private LayoutWidgetSet BuildMobileLayout(Transform safeParent, System.Action onShopClick, System.Action onPauseClick)
        {
            // The mobile set creates no spell, keycap, stat or potion widgets, and it leaves
            // ScaledWaveBadge null. UpdateHud null-checks each of these before use.
            var set = new LayoutWidgetSet();

            RectTransform root = CreateStretchRoot("MobileHUD", safeParent);
            set.Root = root.gameObject;

            var waveGo = new GameObject("MobileTopLeft");
            waveGo.transform.SetParent(root, false);
            RectTransform mobileTopLeft = waveGo.AddComponent<RectTransform>();
            mobileTopLeft.anchorMin = new Vector2(0f, 1f);
            mobileTopLeft.anchorMax = new Vector2(0f, 1f);
            mobileTopLeft.pivot = new Vector2(0f, 1f);
            mobileTopLeft.anchoredPosition = new Vector2(16f, -14f);
            // Top-left container, 490×174. It is the mobile "ScaledConsoleOrTopLeft", which
            // ApplySetScale scales with a fit of 1.
            mobileTopLeft.sizeDelta = new Vector2(490f, 174f);
            set.ScaledConsoleOrTopLeft = mobileTopLeft;

            // Champion bars plate sits to the right of the portrait medallion.
            RectTransform barsPlate = CreateSlicedChrome("MobBarsPlate", mobileTopLeft,
                UiTheme.FrameTopRightPill, 72f);
            barsPlate.anchorMin = new Vector2(0f, 1f);
            barsPlate.anchorMax = new Vector2(0f, 1f);
            barsPlate.pivot = new Vector2(0f, 1f);
            // The plate starts 82 units in. The medallion below is centred at x 62 with a 124
            // width, so it overlaps the plate's left end by 42 units.
            barsPlate.anchoredPosition = new Vector2(82f, -22f);
            barsPlate.sizeDelta = new Vector2(404f, 72f);
            RectTransform barsZone = CreateZone("MobBarsZone", barsPlate, Vector2.zero, Vector2.one);
            // The 50-unit left inset puts the bars at x 132, just right of the medallion's edge at
            // 124. The other insets keep them inside the plate's rim.
            barsZone.offsetMin = new Vector2(50f, 10f);
            barsZone.offsetMax = new Vector2(-20f, -10f);
            BuildChampionBars(barsZone, set, hpBottom: 0.43f, lowTop: 0.37f, hpFont: 16.5f, lowFont: 11.5f);

            var medallion = UiFactory.CreatePortraitMedallion("MobileVexPortrait", mobileTopLeft,
                124f, showLevelGem: true, out set.LevelText);
            medallion.anchorMin = new Vector2(0f, 1f);
            medallion.anchorMax = new Vector2(0f, 1f);
            medallion.pivot = new Vector2(0.5f, 0.5f);
            // Placed after the bars plate in sibling order, so the medallion draws over the
            // plate's overlapped end.
            medallion.anchoredPosition = new Vector2(62f, -60f);

            var wave = BuildWaveBanner("MobWaveBanner", mobileTopLeft, 17.5f, 12.5f,
                out set.WaveText, out set.RemainingText, out set.WaveProgressFill);
            wave.anchorMin = new Vector2(0f, 1f);
            wave.anchorMax = new Vector2(0f, 1f);
            wave.pivot = new Vector2(0f, 1f);
            // The wave banner sits under the bars plate, starting at the medallion's right edge (x
            // 124), 286 wide.
            wave.anchoredPosition = new Vector2(124f, -98f);
            float mobWaveAr = UiTheme.FrameWaveCrest7C != null ? 4f : 3.6f;
            wave.sizeDelta = new Vector2(286f, 286f / mobWaveAr);

            var group = CreateTopRightGroup("MobileTopRightGroup", root, new Vector2(-16f, -14f), new Vector2(452f, 240f));
            set.ScaledTopRight = group;
            BuildGoldShopCluster(group, set, prefix: "Mob",
                pillW: 276f, pillH: 58f, gearSize: 58f, gap: 10f, goldFont: 24f, shopFont: 19f, onShopClick, onPauseClick);

            // Compact item-rack plate under the gold cluster
            RectTransform mobItemStrip = CreateSlicedChrome("MobItemStrip", group, UiTheme.FrameTopRightPill, 44f);
            mobItemStrip.anchorMin = new Vector2(1f, 1f);
            mobItemStrip.anchorMax = new Vector2(1f, 1f);
            mobItemStrip.pivot = new Vector2(1f, 1f);
            // The strip is right-aligned 178 units in from the group's right edge, under the
            // 58-tall gold pill.
            mobItemStrip.anchoredPosition = new Vector2(-178f, -70f);
            mobItemStrip.sizeDelta = new Vector2(260f, 44f);
            const float mobSocketSize = 36f;
            const float mobGap = 4f;
            // Vertically centres the 36-unit sockets in the 44-tall strip, giving y = 4.
            float mobItemY = (44f - mobSocketSize) * 0.5f;
            for (int i = 0; i < 6; i++)
            {
                // With zero anchors the offsets are absolute from the strip's bottom-left corner.
                // Sockets start at 12, 52, 92, …, 212, and the last ends at 248, inside the 260
                // width.
                float xPx = 12f + i * (mobSocketSize + mobGap);
                BuildItemSocket(mobItemStrip, set, i,
                    Vector2.zero, Vector2.zero,
                    new Vector2(xPx, mobItemY),
                    new Vector2(xPx + mobSocketSize, mobItemY + mobSocketSize));
            }

            // A 260×68 box left of the item strip's right end and below it, in group coordinates.
            BuildMassacreWidget(group, set,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-438f, -190f), new Vector2(-178f, -122f));

            return set;
        }

        // ══════════════════════════════════════════════════════════════════
        // SHARED WIDGET BUILDERS
        // ══════════════════════════════════════════════════════════════════

        private static RectTransform BuildWaveBanner(string name, Transform parent,
            float waveFontMax, float remFontMax,
            out TextMeshProUGUI waveText, out TextMeshProUGUI remainingText,
            out Image progressFill)
        {
            // Prefers the 7C crest frame and then the older banner sprite; with neither it uses an
            // ornate panel. crest7c picks between two sets of hand-placed anchors that match each
            // art's inner layout.
            RectTransform plate;
            Sprite crestPlate = UiTheme.FrameWaveCrest7C != null ? UiTheme.FrameWaveCrest7C : UiTheme.HudWaveBanner;
            bool crest7c = UiTheme.FrameWaveCrest7C != null;
            if (crestPlate != null)
            {
                // Zero anchors with no size, so the caller must set anchors, pivot and sizeDelta
                // afterwards, as both layouts do.
                var plateImg = CreateImage(name, parent, crestPlate, Color.white,
                    Vector2.zero, Vector2.zero);
                plateImg.preserveAspect = true;
                plate = plateImg.rectTransform;
            }
            else
            {
                plate = UiFactory.CreateOrnatePanel(name, parent, UiTheme.FrameHudCornerBadge,
                    Color.white, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, true);
                plate.GetComponent<Image>().raycastTarget = false;
            }

            Sprite crest = UiTheme.IconHudWaveCrest;
            if (crest != null)
            {
                if (crest7c)
                {
                    var crestImg = CreateImage("WaveCrest", plate, crest, Color.white,
                        new Vector2(0.068f, 0.3f), new Vector2(0.165f, 0.7f));
                    crestImg.preserveAspect = true;
                }
                else
                {
                    // Compress the crest's horizontal footprint by the frame aspect.
                    float crestFrameAspect = 3.6f;
                    float crestDesiredW = 0.235f;
                    float crestXUv = crestDesiredW / crestFrameAspect;
                    var crestImg = CreateImage("WaveCrest", plate, crest, Color.white,
                        new Vector2(0.115f - crestXUv, 0.265f),
                        new Vector2(0.115f + crestXUv, 0.735f));
                    crestImg.preserveAspect = true;
                }
            }

            waveText = UiFactory.CreateText("WaveTxt", plate, "WAVE 1", waveFontMax,
                UiTheme.ParchmentIvory, TextAlignmentOptions.BottomLeft, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(waveText, gold: true, small: false);
            // The vertical gradient runs from ivory at the top to champagne gold at the bottom,
            // overriding the flat colour passed at creation.
            waveText.colorGradient = new VertexGradient(UiTheme.ParchmentIvory, UiTheme.ParchmentIvory,
                UiTheme.ChampagneGold, UiTheme.ChampagneGold);
            waveText.characterSpacing = 1.6f;
            SetAnchors(waveText.rectTransform,
                crest7c ? new Vector2(0.232f, 0.545f) : new Vector2(0.245f, 0.515f),
                crest7c ? new Vector2(0.755f, 0.762f) : new Vector2(0.730f, 0.745f));
            // The autosize floor is 55% of the maximum, for example 10.7 points for the 19.5-point
            // desktop wave title.
            ConfigureAutoSize(waveText, waveFontMax * 0.55f, waveFontMax);

            remainingText = UiFactory.CreateText("RemTxt", plate, "Remaining: 38", remFontMax,
                UiTheme.WarmCream, TextAlignmentOptions.TopLeft, FontStyles.Bold);
            SetAnchors(remainingText.rectTransform,
                crest7c ? new Vector2(0.232f, 0.368f) : new Vector2(0.245f, 0.315f),
                crest7c ? new Vector2(0.755f, 0.538f) : new Vector2(0.730f, 0.505f));
            ConfigureAutoSize(remainingText, remFontMax * 0.55f, remFontMax);

            // The progress background and fill share identical anchors, so the fill reads as a bar
            // inside its track.
            var progBg = CreateImage("WaveProgBg", plate, UiFactory.WhiteSprite,
                new Color(0.05f, 0.03f, 0.09f, 0.85f),
                crest7c ? new Vector2(0.229f, 0.256f) : new Vector2(0.245f, 0.225f),
                crest7c ? new Vector2(0.771f, 0.322f) : new Vector2(0.725f, 0.280f));
            progressFill = CreateImage("WaveProgFill", plate,
                UiTheme.FillBarGlossNeutral != null ? UiTheme.FillBarGlossNeutral : UiFactory.WhiteSprite,
                UiTheme.ChampagneGold,
                crest7c ? new Vector2(0.229f, 0.256f) : new Vector2(0.245f, 0.225f),
                crest7c ? new Vector2(0.771f, 0.322f) : new Vector2(0.725f, 0.280f));
            progressFill.type = Image.Type.Filled;
            progressFill.fillMethod = Image.FillMethod.Horizontal;
            progressFill.fillAmount = 0f;
            // Returns the plate rect so the caller can position and size it; the three texts and
            // the fill are handed back through the out parameters.
            return plate;
        }

        /// <summary>
        /// Lays out a square pause/gear button in the group's top-right corner and a gold pill
        /// directly to its left. The pill holds a coin, the gold amount, a divider and a clickable
        /// SHOP area. prefix only changes object names between the desktop and mobile copies.
        /// </summary>
        private static void BuildGoldShopCluster(RectTransform group, LayoutWidgetSet set, string prefix,
            float pillW, float pillH, float gearSize, float gap, float goldFont, float shopFont,
            System.Action onShopClick, System.Action onPauseClick)
        {
            RectTransform gear = CreateGearButton(prefix + "PauseBtn", group, onPauseClick);
            gear.anchorMin = new Vector2(1f, 1f);
            gear.anchorMax = new Vector2(1f, 1f);
            gear.pivot = new Vector2(1f, 1f);
            gear.anchoredPosition = Vector2.zero;
            gear.sizeDelta = new Vector2(gearSize, gearSize);

            RectTransform pill = CreateSlicedChrome(prefix + "GoldPill", group, UiTheme.FrameTopRightPill, pillH);
            pill.anchorMin = new Vector2(1f, 1f);
            pill.anchorMax = new Vector2(1f, 1f);
            pill.pivot = new Vector2(1f, 1f);
            // Shifts the pill left by the gear's width plus the gap, and vertically centres it
            // against the gear. Both are 46 on desktop and 58 on mobile, so the y offset is 0.
            pill.anchoredPosition = new Vector2(-(gearSize + gap), -((gearSize - pillH) * 0.5f));
            pill.sizeDelta = new Vector2(pillW, pillH);

            // The coin is 52% of the pill height and inset 34%: 23.9 and 15.6 units on desktop,
            // 30.2 and 19.7 on mobile.
            float coinSize = pillH * 0.52f;
            float coinInset = pillH * 0.34f;
            Sprite coinIcon = UiTheme.IconHudCoin;
            var coin = CreateImage("CoinIcon", pill, coinIcon != null ? coinIcon : UiTheme.CircleSprite,
                coinIcon != null ? Color.white : ArtBible.GoldCoin,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            coin.preserveAspect = true;
            coin.rectTransform.pivot = new Vector2(0f, 0.5f);
            coin.rectTransform.anchoredPosition = new Vector2(coinInset, 0f);
            coin.rectTransform.sizeDelta = new Vector2(coinSize, coinSize);

            set.GoldText = UiFactory.CreateText(prefix + "GoldTxt", pill, "0 G", goldFont,
                UiTheme.WarmCream, TextAlignmentOptions.Left, FontStyles.Bold);
            SetAnchors(set.GoldText.rectTransform, Vector2.zero, new Vector2(0.53f, 1f));
            // Gold text starts after the coin plus 7 units, at about 46.6 on desktop, and is
            // limited to the left 53% of the pill.
            set.GoldText.rectTransform.offsetMin = new Vector2(coinInset + coinSize + 7f, 0f);
            set.GoldText.rectTransform.offsetMax = new Vector2(-4f, 0f);
            ConfigureAutoSize(set.GoldText, goldFont * 0.7f, goldFont);

            var divider = CreateImage("Divider", pill, UiFactory.WhiteSprite,
                new Color(UiTheme.ChampagneGold.r, UiTheme.ChampagneGold.g, UiTheme.ChampagneGold.b, 0.55f),
                new Vector2(0.545f, 0.24f), new Vector2(0.545f, 0.76f));
            divider.rectTransform.offsetMin = new Vector2(-0.75f, 0f);
            divider.rectTransform.offsetMax = new Vector2(0.75f, 0f);

            var shopGo = new GameObject(prefix + "ShopBtn");
            shopGo.transform.SetParent(pill, false);
            RectTransform shopRt = shopGo.AddComponent<RectTransform>();
            SetAnchors(shopRt, new Vector2(0.56f, 0.06f), new Vector2(1f, 0.94f));
            shopRt.offsetMax = new Vector2(-pillH * 0.28f, 0f);
            // A fully transparent image gives the SHOP area a raycast target, so the whole region
            // responds to clicks, not only its glyphs.
            Image hit = shopGo.AddComponent<Image>();
            hit.sprite = UiFactory.WhiteSprite;
            hit.color = new Color(1f, 1f, 1f, 0f);
            hit.raycastTarget = true;

            // Stays 0 without a shop icon, in which case the label is centred instead of
            // left-aligned after the icon.
            float shopIconInset = 0f;
            Sprite shopIcon = UiTheme.IconHudShop;
            if (shopIcon != null)
            {
                float shopIconSize = coinSize * 0.92f;
                var icon = CreateImage("ShopIcon", shopRt, shopIcon, Color.white,
                    new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
                icon.preserveAspect = true;
                icon.rectTransform.pivot = new Vector2(0f, 0.5f);
                icon.rectTransform.anchoredPosition = new Vector2(2f, 0f);
                icon.rectTransform.sizeDelta = new Vector2(shopIconSize, shopIconSize);
                // Text inset = 2 lead + icon size + 5 gap. On desktop the icon is 22 units, so the
                // label starts about 29 units in.
                shopIconInset = 2f + shopIconSize + 5f;
            }

            var shop = UiFactory.CreateText("Label", shopRt, "SHOP", shopFont,
                UiTheme.ChampagneGold, shopIcon != null ? TextAlignmentOptions.Left : TextAlignmentOptions.Center,
                FontStyles.Bold);
            shop.characterSpacing = 1.5f;
            shop.rectTransform.offsetMin = new Vector2(shopIconInset, 0f);
            ConfigureAutoSize(shop, shopFont * 0.70f, shopFont);

            WireHudButton(shopGo, shop, onShopClick);
        }

        /// <summary>
        /// Round pause button. The gear frame art is used when present; otherwise a plum circle
        /// with a bronze outline. A gear glyph is added when available, otherwise a text "II"
        /// glyph, and the button is wired through WireHudButton.
        /// </summary>
        private static RectTransform CreateGearButton(string name, Transform parent, System.Action onClick)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            Image img = go.AddComponent<Image>();
            Sprite gear = UiTheme.FrameCircleGearBtn;
            img.sprite = gear != null ? gear : UiTheme.CircleSprite;
            img.color = gear != null ? Color.white : UiTheme.VexPlumDark;
            img.preserveAspect = true;
            img.raycastTarget = true;
            if (gear == null)
            {
                Outline ring = go.AddComponent<Outline>();
                ring.effectColor = UiTheme.BronzeMid;
                ring.effectDistance = new Vector2(2f, -2f);
            }

            Sprite icon = UiTheme.IconHudGear;
            if (icon != null)
            {
                var glyph = CreateImage("GearIcon", rt, icon, Color.white,
                    new Vector2(0.25f, 0.25f), new Vector2(0.75f, 0.75f));
                glyph.preserveAspect = true;
            }
            else
            {
                var glyph = UiFactory.CreateText("PauseGlyph", rt, "II", 18f, UiTheme.ChampagneGold,
                    TextAlignmentOptions.Center, FontStyles.Bold);
                ConfigureAutoSize(glyph, 10f, 22f);
            }

            WireHudButton(go, img, onClick);
            return rt;
        }

        /// <summary>
        /// Adds a Button tinted slightly below white at rest and darker when pressed, plus the
        /// juice component. A click plays the UI click sound, if an AudioManager instance exists,
        /// before invoking onClick; a null onClick only plays the sound.
        /// </summary>
        private static void WireHudButton(GameObject go, Graphic target, System.Action onClick)
        {
            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = target;
            ColorBlock cb = ColorBlock.defaultColorBlock;
            cb.normalColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            cb.highlightedColor = Color.white;
            cb.selectedColor = Color.white;
            cb.pressedColor = new Color(0.72f, 0.70f, 0.66f, 1f);
            cb.disabledColor = new Color(0.5f, 0.48f, 0.52f, 0.72f);
            cb.fadeDuration = 0.07f;
            btn.colors = cb;
            go.AddComponent<UiButtonJuice>().Configure(null, 1.05f);
            btn.onClick.AddListener(() =>
            {
                AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.72f, 0.05f, 0f);
                onClick?.Invoke();
            });
        }

        /// <summary>
        /// Stacks a dark backing, a circle mask that hides its own graphic, and the portrait sprite
        /// inside the mask. The image's anchors may reach past 0–1 so the mask crops the overflow.
        /// </summary>
        internal static RectTransform BuildCircularPortrait(string name, Transform parent, Vector2 aMin, Vector2 aMax)
        {
            RectTransform root = CreateZone(name, parent, aMin, aMax);
            CreateImage("PortraitBacking", root, UiTheme.CircleSprite, UiTheme.ObsidianInlay,
                Vector2.zero, Vector2.one);
            var mask = CreateImage("PortraitMask", root, UiTheme.CircleSprite, Color.white,
                Vector2.zero, Vector2.one);
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            Sprite vex = UiTheme.PortraitVex;
            if (vex != null)
            {
                // Center-crop UVs into the 1:1 circle mask so no aspect distortion.
                float aspect = vex.rect.width / Mathf.Max(1f, vex.rect.height);
                Vector2 uvMin;
                Vector2 uvMax;
                // For a wider sprite the image extends sideways past the circle. A 2:1 sprite gets
                // x anchors from -0.5 to 1.5, twice the circle's width at full height. On the
                // desktop console the socket is about 149×148 units, so the crop keeps the
                // sprite's proportions.
                if (aspect >= 1f)
                {
                    uvMin = new Vector2(0.5f - 0.5f * aspect, 0f);
                    uvMax = new Vector2(0.5f + 0.5f * aspect, 1f);
                }
                else
                {
                    // A taller sprite overflows vertically instead; a 1:2 sprite gets y anchors
                    // from -0.5 to 1.5. The 0.01 floor avoids dividing by zero for a zero-width
                    // rect, and the earlier Max(1, height) guards a zero height.
                    float inv = 1f / Mathf.Max(0.01f, aspect);
                    uvMin = new Vector2(0f, 0.5f - 0.5f * inv);
                    uvMax = new Vector2(1f, 0.5f + 0.5f * inv);
                }

                CreateImage("PortraitVex", mask.rectTransform, vex, Color.white, uvMin, uvMax);
            }
            else
            {
                CreateImage("PortraitFallback", mask.rectTransform, UiTheme.CircleSprite,
                    UiTheme.VexPlumAccent, Vector2.zero, Vector2.one);
            }

            return root;
        }

        /// <param name="hpBottom">Normalized bottom edge of the HP gauge zone.</param>
        /// <param name="lowTop">Normalized top edge of the DOOM/XP gauge zone.</param>
        private static void BuildChampionBars(RectTransform zone, LayoutWidgetSet set,
            float hpBottom, float lowTop, float hpFont, float lowFont)
        {
            // Fill sprites fall back from the themed art to the liquid gloss and finally the white
            // sprite. The HP bar children are layered bottom to top: trough, drain slab, HP fill,
            // heal flash, shield overlay, segment ticks, bezel, text. The drain slab therefore
            // only shows where it extends beyond the HP fill.
            Sprite hpFillSprite = UiTheme.FillHpEmerald7C != null ? UiTheme.FillHpEmerald7C
                : (UiTheme.FillLiquidGloss != null ? UiTheme.FillLiquidGloss : UiFactory.WhiteSprite);
            Sprite barSprite = UiTheme.FillBarGlossNeutral != null ? UiTheme.FillBarGlossNeutral
                : (UiTheme.FillLiquidGloss != null ? UiTheme.FillLiquidGloss : UiFactory.WhiteSprite);

            RectTransform hpBar = CreateZone("HpBar", zone, new Vector2(0f, hpBottom), Vector2.one);
            CreateImage("HpTrough", hpBar, UiFactory.WhiteSprite, new Color(0.045f, 0.028f, 0.082f, 0.96f),
                new Vector2(0.013f, 0.11f), new Vector2(0.987f, 0.89f));

            RectTransform innerHp = CreateZone("HpInner", hpBar, new Vector2(0.016f, 0.14f), new Vector2(0.984f, 0.86f));
            set.HpInnerRect = innerHp;
            // The drain fill starts full and sits under HpFill. UpdateHud keeps its amount at
            // least equal to the displayed HP, so the lagging part shows as a strip to the right.
            set.HpDrainFill = CreateFilledImage("HpDrainFill", innerHp, barSprite, DrainBarColor,
                Vector2.zero, Vector2.one);
            set.HpDrainFill.fillAmount = 1f;
            set.HpFill = CreateFilledImage("HpFill", innerHp,
                hpFillSprite, UiTheme.FillHpEmerald7C != null ? Color.white : UiTheme.LiquidEmerald,
                Vector2.zero, Vector2.one);
            set.HpFill.fillAmount = 1f;
            // Plain (unfilled) image. UpdateHud stretches its right anchor to the displayed HP
            // fraction and fades its alpha, so the flash covers only the current health.
            set.HpHealFlash = CreateImage("HpHealFlash", innerHp, barSprite,
                new Color(HealFlashColor.r, HealFlashColor.g, HealFlashColor.b, 0f),
                Vector2.zero, Vector2.one);
            set.HpHealFlash.enabled = false;
            // Filled to 1 and hidden. UpdateHud enables it when shield exceeds 1 and moves its
            // anchors to span from the displayed HP fraction to the HP-plus-shield fraction.
            set.ShieldFill = CreateFilledImage("ShieldOverlay", innerHp, barSprite, ShieldOverlayColor,
                Vector2.zero, Vector2.one);
            set.ShieldFill.fillAmount = 1f;
            set.ShieldFill.enabled = false;

            // Segment ticks overlay (drawn above all fills, below frame + text)
            var ticksGo = new GameObject("HpTicks");
            ticksGo.transform.SetParent(innerHp, false);
            SetAnchors(ticksGo.AddComponent<RectTransform>(), Vector2.zero, Vector2.one);
            set.HpTicks = ticksGo.AddComponent<HpSegmentTicksGraphic>();
            // UpdateHud later passes the current bar maximum through SetMaxHp, so the tick spacing
            // follows the scale that includes shield overflow.
            set.HpTicks.Configure(100f, 10, 1.3f, 2.4f);

            Sprite hpFrame = UiTheme.FrameChampionHpBarSliced != null ? UiTheme.FrameChampionHpBarSliced : UiTheme.FrameBarGauge;
            if (hpFrame != null)
            {
                var bezel = CreateSlicedChrome("HpFrameBezel", hpBar, hpFrame, 28f);
                SetAnchors(bezel, Vector2.zero, Vector2.one);
            }
            else
            {
                var fb = UiFactory.CreatePanel("HpFrameFallback", hpBar,
                    new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, true);
                fb.GetComponent<Image>().raycastTarget = false;
            }

            set.HpText = UiFactory.CreateText("HpTxt", hpBar, "580 / 580", hpFont,
                UiTheme.ParchmentIvory, TextAlignmentOptions.Center, FontStyles.Bold);
            SetAnchors(set.HpText.rectTransform, new Vector2(0.06f, 0.04f), new Vector2(0.94f, 0.96f));
            ConfigureAutoSize(set.HpText, hpFont * 0.68f, hpFont);

            // The regen readout shares the HP bar's row, right-aligned over its last quarter, and
            // is empty until a regen rate is measured.
            set.HpRegenText = UiFactory.CreateText("HpRegenTxt", hpBar, "", hpFont * 0.8f,
                new Color(0.76f, 1f, 0.78f, 1f), TextAlignmentOptions.Right, FontStyles.Bold);
            SetAnchors(set.HpRegenText.rectTransform, new Vector2(0.74f, 0.04f), new Vector2(0.975f, 0.96f));
            ConfigureAutoSize(set.HpRegenText, hpFont * 0.56f, hpFont * 0.8f);

            RectTransform lowBar = CreateZone("DoomXpBar", zone, Vector2.zero, new Vector2(1f, lowTop));
            CreateImage("LowTrough", lowBar, UiFactory.WhiteSprite, new Color(0.04f, 0.025f, 0.075f, 0.96f),
                new Vector2(0.013f, 0.12f), new Vector2(0.987f, 0.88f));
            RectTransform innerLow = CreateZone("LowInner", lowBar, new Vector2(0.016f, 0.16f), new Vector2(0.984f, 0.84f));
            // In the lower gauge, doom fills the upper 66% strip and XP the bottom 30% strip, with
            // a small gap between them.
            set.DoomFill = CreateFilledImage("DoomFill", innerLow, barSprite,
                UiTheme.ArcaneDoomViolet, new Vector2(0f, 0.34f), Vector2.one);
            set.DoomFill.fillAmount = 0f;
            set.XpFill = CreateFilledImage("XpFill", innerLow, barSprite,
                UiTheme.ArcaneXpBlue, Vector2.zero, new Vector2(1f, 0.30f));
            set.XpFill.fillAmount = 0f;

            Sprite lowFrame = UiTheme.FrameDoomResourceBarSliced != null ? UiTheme.FrameDoomResourceBarSliced : UiTheme.FrameBarGauge;
            if (lowFrame != null)
            {
                var bezel = CreateSlicedChrome("LowFrameBezel", lowBar, lowFrame, 19f);
                SetAnchors(bezel, Vector2.zero, Vector2.one);
            }

            set.DoomXpText = UiFactory.CreateText("DoomXpTxt", lowBar, "", lowFont,
                UiTheme.WarmCream, TextAlignmentOptions.Center, FontStyles.Bold);
            SetAnchors(set.DoomXpText.rectTransform, new Vector2(0.06f, 0.04f), new Vector2(0.94f, 0.96f));
            ConfigureAutoSize(set.DoomXpText, lowFont * 0.65f, lowFont);
        }

        /// <summary>
        /// Builds one item socket at idx, which must be 0–5 to fit the set's six-entry arrays.
        /// Desktop passes fractional anchors with zero offsets; mobile passes zero anchors with
        /// pixel offsets. The frame, icon, stack background and stack text are stored for
        /// UpdateItemSockets.
        /// </summary>
        private static void BuildItemSocket(Transform parent, LayoutWidgetSet set, int idx,
            Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            var slot = new GameObject($"ItemSlot_{idx}");
            slot.transform.SetParent(parent, false);
            RectTransform rt = slot.AddComponent<RectTransform>();
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = oMin;
            rt.offsetMax = oMax;

            // Prefers the item-rack frame and then the older item socket frame. With neither, a
            // plain dark square plus a transparent panel border is used.
            Sprite frame = UiTheme.FrameItemRackSlot != null ? UiTheme.FrameItemRackSlot : UiTheme.FrameSocketItem;
            Image socket = slot.AddComponent<Image>();
            socket.sprite = frame != null ? frame : UiFactory.WhiteSprite;
            socket.type = Image.Type.Simple;
            socket.color = frame != null ? new Color(0.92f, 0.88f, 0.96f, 0.95f) : UiTheme.ObsidianInlay;
            socket.raycastTarget = false;
            set.ItemFrames[idx] = socket;

            if (frame == null)
            {
                var borderPanel = UiFactory.CreatePanel("SocketBorder", rt,
                    new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, true);
                borderPanel.GetComponent<Image>().raycastTarget = false;
            }

            var iconImg = CreateImage("ItemIcon", rt, UiFactory.WhiteSprite, Color.white,
                new Vector2(0.11f, 0.11f), new Vector2(0.89f, 0.89f));
            // The icon stays hidden until UpdateItemSockets finds an item for this index.
            iconImg.enabled = false;
            set.ItemIcons[idx] = iconImg;

            // A 20×16 badge tucked into the bottom-right corner, hidden until an item with the
            // dark seal passive has stacks.
            var stack = UiFactory.CreatePanel("StackBadge", rt, new Color(0.14f, 0.05f, 0.22f, 0.95f),
                new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-22f, 2f), new Vector2(-2f, 18f), true);
            stack.GetComponent<Image>().raycastTarget = false;
            var badge = UiFactory.CreateText("StackTxt", stack, "", 11f, UiTheme.BronzeBright,
                TextAlignmentOptions.Center, FontStyles.Bold);
            stack.gameObject.SetActive(false);
            set.ItemStackBgs[idx] = stack.gameObject;
            set.ItemStackBadges[idx] = badge;
        }

        /// <summary>
        /// Combo readout: tier name on the left, count on the right, decay bar beneath. It starts
        /// inactive, and UpdateMassacreWidget shows it once the combo reaches three.
        /// </summary>
        private static void BuildMassacreWidget(Transform parent, LayoutWidgetSet set,
            Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            Sprite mound = UiTheme.FrameFountainPill7CSliced != null ? UiTheme.FrameFountainPill7CSliced : UiTheme.FrameTopRightPill;
            var root = CreateSlicedChrome("MassacreWidget", parent, mound, 64f);
            root.anchorMin = aMin;
            root.anchorMax = aMax;
            root.offsetMin = oMin;
            root.offsetMax = oMax;

            // "SHADOW" and "x0" are placeholders; UpdateMassacreWidget overwrites both, with
            // colour, when the widget first appears.
            set.MassacreTierText = UiFactory.CreateText("ComboTier", root, "SHADOW", 14.5f,
                ArtBible.GloomMagenta, TextAlignmentOptions.Left, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(set.MassacreTierText, gold: false, small: false);
            SetAnchors(set.MassacreTierText.rectTransform, new Vector2(0.13f, 0.34f), new Vector2(0.58f, 0.84f));
            ConfigureAutoSize(set.MassacreTierText, 9.5f, 14.5f);

            set.MassacreCountText = UiFactory.CreateText("ComboCount", root, "x0", 22f,
                UiTheme.BronzeBright, TextAlignmentOptions.Right, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(set.MassacreCountText, gold: true, small: false);
            set.MassacreCountText.characterSpacing = 0.4f;
            SetAnchors(set.MassacreCountText.rectTransform, new Vector2(0.56f, 0.30f), new Vector2(0.87f, 0.86f));
            ConfigureAutoSize(set.MassacreCountText, 13f, 22f);

            CreateImage("ComboDecayBg", root, UiFactory.WhiteSprite,
                new Color(0.05f, 0.03f, 0.09f, 0.90f), new Vector2(0.13f, 0.15f), new Vector2(0.87f, 0.25f));
            set.MassacreDecayFill = CreateFilledImage("ComboDecay", root,
                UiTheme.FillBarGlossNeutral != null ? UiTheme.FillBarGlossNeutral : UiFactory.WhiteSprite,
                UiTheme.ArcaneDoomViolet, new Vector2(0.13f, 0.15f), new Vector2(0.87f, 0.25f));

            set.MassacreRoot = root.gameObject;
            set.MassacreRoot.SetActive(false);
        }

        // ══════════════════════════════════════════════════════════════════
        // SHARED OVERLAYS
        // ══════════════════════════════════════════════════════════════════

        private void BuildSharedOverlays(Transform safeParent, System.Action onSkipIntermission, System.Action onCancelRecall)
        {
            // The overlays below are parented to the safe root, not to a layout root, so they
            // remain in place when ApplyLayoutMode swaps sets.
            Sprite barSprite = UiTheme.FillBarGlossNeutral != null ? UiTheme.FillBarGlossNeutral
                : (UiTheme.FillLiquidGloss != null ? UiTheme.FillLiquidGloss : UiFactory.WhiteSprite);

            // Boss bar plate
            RectTransform bossRt = CreateSlicedChrome("BossBar", safeParent, UiTheme.FrameBannerPlaque, 82f);
            bossRt.anchorMin = new Vector2(0.5f, 1f);
            bossRt.anchorMax = new Vector2(0.5f, 1f);
            bossRt.pivot = new Vector2(0.5f, 1f);
            bossRt.anchoredPosition = new Vector2(0f, -16f);
            // The boss plaque hangs 16 units below the top centre and is 526×82. Its gauge
            // occupies the middle band (19%–45%) and the name and HP text sit above it.
            bossRt.sizeDelta = new Vector2(526f, 82f);

            RectTransform bossInner = CreateZone("BossHpZone", bossRt,
                new Vector2(0.09f, 0.19f), new Vector2(0.91f, 0.45f));
            CreateImage("BossTrough", bossInner, UiFactory.WhiteSprite,
                new Color(0.045f, 0.025f, 0.075f, 0.96f), Vector2.zero, Vector2.one);
            RectTransform innerBoss = CreateZone("BossInner", bossInner,
                new Vector2(0.008f, 0.12f), new Vector2(0.992f, 0.88f));
            // Creation order makes drain, fill and shield draw in that order, with the same
            // stacking as the champion HP bar.
            _bossDrainFill = CreateFilledImage("BossDrain", innerBoss, barSprite, DrainBarColor, Vector2.zero, Vector2.one);
            _bossHpFill = CreateFilledImage("BossFill", innerBoss, barSprite,
                UiTheme.BossCrimson, Vector2.zero, Vector2.one);
            _bossShieldFill = CreateFilledImage("BossShield", innerBoss, barSprite, ShieldOverlayColor,
                Vector2.zero, Vector2.one);
            _bossShieldFill.enabled = false;

            var bossTicksGo = new GameObject("BossTicks");
            bossTicksGo.transform.SetParent(innerBoss, false);
            SetAnchors(bossTicksGo.AddComponent<RectTransform>(), Vector2.zero, Vector2.one);
            _bossTicks = bossTicksGo.AddComponent<HpSegmentTicksGraphic>();
            _bossTicks.Configure(250f, 4, 1.25f, 2.35f);

            Sprite bossFrame = UiTheme.FrameChampionHpBarSliced != null ? UiTheme.FrameChampionHpBarSliced : UiTheme.FrameBarGauge;
            if (bossFrame != null)
            {
                var bezel = CreateSlicedChrome("BossGaugeBezel", bossInner, bossFrame, 22f);
                SetAnchors(bezel, Vector2.zero, Vector2.one);
            }

            // This text carries the boss name plus its HP and shield numbers, written together by
            // UpdateHud.
            _bossNameText = UiFactory.CreateText("BossName", bossRt, "RIFT HERALD", 18.5f,
                UiTheme.BronzeBright, TextAlignmentOptions.Center, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(_bossNameText, gold: true, small: false);
            _bossNameText.characterSpacing = 1.6f;
            SetAnchors(_bossNameText.rectTransform, new Vector2(0.09f, 0.48f), new Vector2(0.91f, 0.86f));
            ConfigureAutoSize(_bossNameText, 11f, 18.5f);
            // Stays hidden until UpdateHud sees a live boss.
            _bossBarRoot = bossRt.gameObject;
            _bossBarRoot.SetActive(false);

            // Intermission plaque
            Sprite interFrame = UiTheme.FrameFountainPill7CSliced != null ? UiTheme.FrameFountainPill7CSliced : UiTheme.FrameTopRightPill;
            RectTransform interRt = CreateSlicedChrome("IntermissionBar", safeParent, interFrame, 54f);
            interRt.anchorMin = new Vector2(0.5f, 1f);
            interRt.anchorMax = new Vector2(0.5f, 1f);
            interRt.pivot = new Vector2(0.5f, 1f);
            // The intermission plaque sits 108 below the top, about 10 units under the 82-tall
            // boss bar at 16, so both can show together.
            interRt.anchoredPosition = new Vector2(0f, -108f);
            interRt.sizeDelta = new Vector2(490f, 54f);
            _intermissionText = UiFactory.CreateText("InterTxt", interRt, "NEXT WAVE IN 12.5s", 17.5f,
                UiTheme.ChampagneGold, TextAlignmentOptions.Left, FontStyles.Bold);
            // Text leaves 176 units on the right for the skip button, which spans -164 to -14 from
            // the right edge.
            _intermissionText.rectTransform.offsetMin = new Vector2(26f, 0f);
            _intermissionText.rectTransform.offsetMax = new Vector2(-176f, 0f);
            ConfigureAutoSize(_intermissionText, 12f, 17.5f);

            // The skip button invokes onSkipIntermission directly; the plaque is only visible
            // during the intermission phase.
            RectTransform skipBtn = UiFactory.CreateOrnateButton("SkipBtn", interRt, "START NOW", true, 15.5f,
                onSkipIntermission, true).GetComponent<RectTransform>();
            skipBtn.anchorMin = new Vector2(1f, 0.14f);
            skipBtn.anchorMax = new Vector2(1f, 0.86f);
            skipBtn.offsetMin = new Vector2(-164f, 0f);
            skipBtn.offsetMax = new Vector2(-14f, 0f);
            _intermissionBar = interRt.gameObject;
            _intermissionBar.SetActive(false);

            // Fountain hint plaque
            Sprite hintFrame = UiTheme.FrameFountainPill7CSliced != null ? UiTheme.FrameFountainPill7CSliced : UiTheme.FrameTopRightPill;
            // Created without a position. ApplyLayoutMode places it for mobile and
            // RefreshResponsiveLayout places it above the desktop console.
            _fountainHintRt = CreateSlicedChrome("FountainHintPill", safeParent, hintFrame, 38f);
            _fountainHintText = UiFactory.CreateText("FountainHint", _fountainHintRt, "", 15.5f,
                UiTheme.ChampagneGold, TextAlignmentOptions.Center, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(_fountainHintText, gold: false, small: false);
            SetAnchors(_fountainHintText.rectTransform, new Vector2(0.06f, 0.08f), new Vector2(0.94f, 0.92f));
            ConfigureAutoSize(_fountainHintText, 11f, 15.5f);
            _fountainHintRoot = _fountainHintRt.gameObject;
            _fountainHintRoot.SetActive(false);

            // Recall progress plaque
            Sprite recallFrame = UiTheme.FrameFountainPill7CSliced != null ? UiTheme.FrameFountainPill7CSliced : UiTheme.FrameTopRightPill;
            _recallBarRt = CreateSlicedChrome("RecallProgressBar", safeParent, recallFrame, 58f);
            _recallBarRt.anchorMin = new Vector2(0.5f, 0f);
            _recallBarRt.anchorMax = new Vector2(0.5f, 0f);
            _recallBarRt.pivot = new Vector2(0.5f, 0f);
            // Desktop default, 198 above the bottom. RefreshResponsiveLayout replaces it on
            // desktop with a height derived from the fitted console, and ApplyLayoutMode moves it
            // on mobile.
            _recallBarRt.anchoredPosition = new Vector2(0f, 198f);
            _recallBarRt.sizeDelta = new Vector2(390f, 58f);

            _recallTitleText = UiFactory.CreateText("RecallTitle", _recallBarRt, "RECALLING", 13.5f,
                UiTheme.ChampagneGold, TextAlignmentOptions.Left, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(_recallTitleText, gold: true, small: false);
            _recallTitleText.characterSpacing = 1.6f;
            SetAnchors(_recallTitleText.rectTransform, new Vector2(0.055f, 0.54f), new Vector2(0.45f, 0.9f));
            ConfigureAutoSize(_recallTitleText, 10f, 13.5f);

            _recallTimerText = UiFactory.CreateText("RecallTimer", _recallBarRt, "4.0s", 14f,
                UiTheme.ParchmentIvory, TextAlignmentOptions.Right, FontStyles.Bold);
            SetAnchors(_recallTimerText.rectTransform, new Vector2(0.46f, 0.54f), new Vector2(0.84f, 0.9f));
            ConfigureAutoSize(_recallTimerText, 10f, 14f);

            RectTransform recallTrackHost = UiFactory.CreatePanel("RecallBarTrack", _recallBarRt,
                UiTheme.ObsidianInlay, new Vector2(0.055f, 0.30f), new Vector2(0.84f, 0.52f), Vector2.zero, Vector2.zero, false);
            // The fill runs left to right inside the track. UpdateHud sets it from the channel
            // progress and tints it with the recall's beam colour.
            var recallFillGo = new GameObject("RecallBarFill");
            recallFillGo.transform.SetParent(recallTrackHost, false);
            SetAnchors(recallFillGo.AddComponent<RectTransform>(), new Vector2(0.008f, 0.12f), new Vector2(0.992f, 0.88f));
            _recallBarFill = recallFillGo.AddComponent<Image>();
            _recallBarFill.sprite = UiTheme.FillHpEmerald7C != null ? UiTheme.FillHpEmerald7C : UiFactory.WhiteSprite;
            _recallBarFill.type = Image.Type.Filled;
            _recallBarFill.fillMethod = Image.FillMethod.Horizontal;
            _recallBarFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            _recallBarFill.fillAmount = 0f;
            _recallBarFill.color = ArtBible.FountainCyan;
            _recallBarFill.raycastTarget = false;

            Sprite recallTrackFrame = UiTheme.FrameChampionHpBarSliced != null ? UiTheme.FrameChampionHpBarSliced : UiTheme.FrameBarGauge;
            if (recallTrackFrame != null)
            {
                var bezel = CreateSlicedChrome("RecallBarBezel", recallTrackHost, recallTrackFrame, 12f);
                SetAnchors(bezel, Vector2.zero, Vector2.one);
            }

            // Initial desktop wording. ApplyLayoutMode and SetKeyLabels rewrite it with the bound
            // recall key or the mobile tap wording.
            _recallHintText = UiFactory.CreateText("RecallCancelHint", _recallBarRt,
                "[V] / MOVE TO CANCEL", 10.5f, new Color(UiTheme.ParchmentIvory.r,
                    UiTheme.ParchmentIvory.g, UiTheme.ParchmentIvory.b, 0.78f),
                TextAlignmentOptions.Center, FontStyles.Normal);
            SetAnchors(_recallHintText.rectTransform, new Vector2(0.055f, 0.05f), new Vector2(0.84f, 0.28f));
            ConfigureAutoSize(_recallHintText, 8.5f, 10.5f);

            // A null onCancelRecall is passed straight to the factory; the button is exposed
            // through RecallCancelButton.
            Button cancelBtn = UiFactory.CreateOrnateButton("RecallCancelBtn", _recallBarRt, "X", false, 14f,
                onCancelRecall, false);
            SetAnchors(cancelBtn.GetComponent<RectTransform>(), new Vector2(0.865f, 0.18f), new Vector2(0.96f, 0.82f));
            _recallCancelButton = cancelBtn;

            _recallBarRoot = _recallBarRt.gameObject;
            _recallBarRoot.SetActive(false);

            // Milestone full-screen flash
            RectTransform flashRt = UiFactory.CreatePanel("MilestoneFlash", safeParent,
                new Color(UiTheme.ChampagneGold.r, UiTheme.ChampagneGold.g, UiTheme.ChampagneGold.b, 0f),
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, false);
            // Full-screen gold tint at zero alpha with raycasts off, so it never blocks clicks
            // even while flashing.
            _milestoneFlash = flashRt.GetComponent<Image>();
            _milestoneFlash.raycastTarget = false;

            // Milestone / level-up banner
            Sprite mileFrame = UiTheme.FrameCeremonialToast7C;
            RectTransform mileRt;
            // With the ceremonial toast art, a preserve-aspect image is used; otherwise a sliced
            // plaque. Both share the pivot and 540×81 size set below, at 87.8% of the safe height.
            if (mileFrame != null)
            {
                var mile = CreateImage("MilestoneBanner", safeParent, mileFrame, Color.white,
                    new Vector2(0.5f, 0.878f), new Vector2(0.5f, 0.878f));
                mile.preserveAspect = true;
                mileRt = mile.rectTransform;
            }
            else
            {
                mileRt = CreateSlicedChrome("MilestoneBanner", safeParent, UiTheme.FrameBannerPlaque, 76f);
                mileRt.anchorMin = new Vector2(0.5f, 0.878f);
                mileRt.anchorMax = new Vector2(0.5f, 0.878f);
            }
            mileRt.pivot = new Vector2(0.5f, 0.5f);
            mileRt.anchoredPosition = Vector2.zero;
            mileRt.sizeDelta = new Vector2(540f, 81f);

            // The CanvasGroup drives the banner fade and does not block or capture input.
            _milestoneGroup = mileRt.gameObject.AddComponent<CanvasGroup>();
            _milestoneGroup.blocksRaycasts = false;
            _milestoneGroup.interactable = false;
            _milestoneText = UiFactory.CreateText("BanTxt", mileRt, "LEVEL UP!", 25f,
                UiTheme.BronzeBright, TextAlignmentOptions.Center, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(_milestoneText, gold: true, small: false);
            SetAnchors(_milestoneText.rectTransform, new Vector2(0.20f, 0.222f), new Vector2(0.80f, 0.778f));
            ConfigureAutoSize(_milestoneText, 14f, 25f);
            _milestoneBanner = mileRt.gameObject;
            _milestoneBanner.SetActive(false);
        }

        // ══════════════════════════════════════════════════════════════════
        // SMALL UI HELPERS
        // ══════════════════════════════════════════════════════════════════

        private static RectTransform CreateStretchRoot(string name, Transform parent)
        {
            // Full-stretch child with zero offsets, used as the root that ApplyLayoutMode toggles
            // for each layout.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            SetAnchors(rt, Vector2.zero, Vector2.one);
            return rt;
        }

        /// <summary>
        /// Top-right anchored box with a top-right pivot, so localScale grows and shrinks it about
        /// that corner.
        /// </summary>
        private static RectTransform CreateTopRightGroup(string name, Transform parent,
            Vector2 anchoredPos, Vector2 size)
        {
            var go = new GameObject(name);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = size;
            return rt;
        }

        private static RectTransform CreateZone(string name, Transform parent, Vector2 aMin, Vector2 aMax)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            SetAnchors(rt, aMin, aMax);
            return rt;
        }

        /// <summary>
        /// A null sprite falls back to the white sprite. Raycasts are switched off, so only the
        /// explicitly wired button graphics in this class receive clicks.
        /// </summary>
        private static Image CreateImage(string name, Transform parent, Sprite sprite, Color color,
            Vector2 aMin, Vector2 aMax)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            SetAnchors(rt, aMin, aMax);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite != null ? sprite : UiFactory.WhiteSprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Horizontal fill from the left. Fill amount keeps Unity's default until callers set it.
        /// </summary>
        private static Image CreateFilledImage(string name, Transform parent, Sprite sprite, Color color,
            Vector2 aMin, Vector2 aMax)
        {
            Image img = CreateImage(name, parent, sprite, color, aMin, aMax);
            img.type = Image.Type.Filled;
            img.fillMethod = Image.FillMethod.Horizontal;
            img.fillOrigin = (int)Image.OriginHorizontal.Left;
            return img;
        }

        /// <summary>
        /// Creates a 9-slice-authored painted chrome element sized for true
        /// to-scale rendering inside a custom-art visual unit. targetHeight is
        /// the desired on-screen height in reference pixels; the sliced border
        /// regions keep their authored proportions while the center stretches
        /// between them.
        /// </summary>
        private static RectTransform CreateSlicedChrome(string name, Transform parent, Sprite sprite, float targetHeight)
        {
            // Without a sprite, returns an ornate panel at zero anchors and size that the caller
            // must position.
            if (sprite == null)
            {
                RectTransform frame = UiFactory.CreateOrnatePanel(name, parent, null,
                    Color.white, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, true);
                frame.GetComponent<Image>().raycastTarget = false;
                return frame;
            }

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = Color.white;
            img.raycastTarget = false;

            // Only sprites authored with 9-slice borders are switched to Sliced; borderless
            // sprites stay as simple stretched images.
            if (sprite.border.sqrMagnitude > 0.01f)
            {
                img.type = Image.Type.Sliced;
                // Preserve the authored border thickness when stretched.
                float spriteH = sprite.rect.height * 100f / Mathf.Max(1f, sprite.pixelsPerUnit);
                // Scales the border so it looks as it would if the whole sprite were drawn at
                // targetHeight. A 200-pixel-tall sprite at 100 pixels per unit on a 46-tall
                // element gives 200 / 46 ≈ 4.35, shrinking the borders by that factor. The 0.05
                // floor keeps the multiplier positive.
                img.pixelsPerUnitMultiplier = Mathf.Max(0.05f, spriteH / Mathf.Max(1f, targetHeight));
            }

            return rt;
        }

        /// <summary>
        /// With frame art the frame is tinted; without it, a transparent panel at the same stretch
        /// anchors is used.
        /// </summary>
        private static void AddSocketFrame(RectTransform slot, Sprite frame, Color tint)
        {
            if (frame != null)
            {
                CreateImage("SocketFrame", slot, frame, tint, Vector2.zero, Vector2.one);
            }
            else
            {
                var fallback = UiFactory.CreatePanel("SocketFrame", slot,
                    new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, true);
                fallback.GetComponent<Image>().raycastTarget = false;
            }
        }

        /// <summary>
        /// Zero offsets make the rect fill its anchor box exactly. Callers that need insets set
        /// offsets after this call.
        /// </summary>
        private static void SetAnchors(RectTransform rt, Vector2 aMin, Vector2 aMax)
        {
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Turns a pixel rect measured in a reference-sized parent into fractional anchors. For
        /// example, x 19.26, width 53 in a 385.52-wide deck spans about 0.050–0.187.
        /// </summary>
        private static void AnchorRef(RectTransform rt, float x, float y, float w, float h,
            float refW, float refH)
        {
            SetAnchors(rt, new Vector2(x / refW, y / refH), new Vector2((x + w) / refW, (y + h) / refH));
        }

        /// <summary>
        /// Single-line text that auto-sizes between the two point sizes, so long values shrink
        /// instead of wrapping.
        /// </summary>
        private static void ConfigureAutoSize(TextMeshProUGUI tmp, float minSize, float maxSize)
        {
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = minSize;
            tmp.fontSizeMax = maxSize;
        }

        // ══════════════════════════════════════════════════════════════════
        // LAYOUT MODE + SCALE
        // ══════════════════════════════════════════════════════════════════

        private void ApplyLayoutMode(bool isMobile)
        {
            // Sets the mode flag first, because RefreshResponsiveLayout, reached through
            // ApplyHudScale at the end, checks it before moving the desktop hint and recall
            // plaques.
            _isMobileLayout = isMobile;

            if (_desktop?.Root != null) _desktop.Root.SetActive(!isMobile);
            if (_mobile?.Root != null) _mobile.Root.SetActive(isMobile);
            _minimap?.ApplyLayout(isMobile);
            _overheadBar?.ApplyLayout(isMobile);
            InvalidateTextCaches();

            // Mobile positions for the hint and recall plaques are fixed here. On desktop they are
            // recomputed on every layout pass, so switching back to desktop restores them on the
            // forced refresh below.
            if (_fountainHintRt != null && isMobile)
            {
                // Compact mobile: sit just under the slim wave pill.
                _fountainHintRt.anchorMin = new Vector2(0.5f, 1f);
                _fountainHintRt.anchorMax = new Vector2(0.5f, 1f);
                _fountainHintRt.pivot = new Vector2(0.5f, 1f);
                _fountainHintRt.anchoredPosition = new Vector2(0f, -104f);
                _fountainHintRt.sizeDelta = new Vector2(420f, 38f);
            }

            if (_recallBarRt != null && isMobile)
            {
                _recallBarRt.anchorMin = new Vector2(0.5f, 0f);
                _recallBarRt.anchorMax = new Vector2(0.5f, 0f);
                _recallBarRt.pivot = new Vector2(0.5f, 0f);
                _recallBarRt.anchoredPosition = new Vector2(0f, 174f);
                _recallBarRt.sizeDelta = new Vector2(350f, 58f);
            }

            if (_recallHintText != null)
            {
                // Mobile players cancel with the X button, so the key label is shown only on
                // desktop.
                _recallHintText.text = isMobile ? "TAP X / MOVE TO CANCEL" : $"[{_recallKeyLabel}] / MOVE TO CANCEL";
            }

            // Re-applies the current scale to force a layout pass, so the newly active set gets
            // its scale and the desktop console its fit.
            ApplyHudScale(_hudScale);
        }

        private void ApplyHudScale(float scale)
        {
            // Out-of-range settings are clamped; for example, 1.3 becomes 1.15 and 0.5 becomes
            // 0.85.
            _hudScale = Mathf.Clamp(scale, 0.85f, 1.15f);
            _minimap?.SetHudScale(_hudScale);
            _overheadBar?.SetHudScale(_hudScale);
            RefreshResponsiveLayout(true);
        }

        /// <summary>
        /// Fits the desktop console between the left margin and the minimap, centres it where room
        /// allows, places the desktop fountain and recall plaques above it, and applies scale to
        /// both sets. Unforced calls come from LateUpdate and bail out early when nothing changed.
        /// </summary>
        private void RefreshResponsiveLayout(bool force)
        {
            float referenceWidth = 1920f;
            float referenceHeight = 1080f;
            if (_safeRt != null)
            {
                Vector2 size = _safeRt.rect.size;
                // A change under half a unit (squared length 0.25) is treated as no change, so the
                // layout is not redone every frame.
                if (!force && (size - _lastSafeSize).sqrMagnitude < 0.25f) return;
                _lastSafeSize = size;
                // A degenerate rect under 10 units keeps the 1920×1080 fallback but is still
                // stored, so it is not re-examined until the size changes.
                if (size.x >= 10f && size.y >= 10f)
                {
                    referenceWidth = size.x;
                    referenceHeight = size.y;
                }
            }
            else if (!force)
            {
                return;
            }

            float refW = referenceWidth;
            float refH = referenceHeight;

            float aspect = refW / Mathf.Max(1f, refH);
            _minimap?.SetCompactDesktop(aspect < CompactAspectThreshold);
            _desktopConsoleFit = 1f;

            RectTransform desktopConsole = _desktop?.ScaledConsoleOrTopLeft;
            if (desktopConsole != null)
            {
                // 0 at 4:3 or narrower and 1 at 16:9 or wider; InverseLerp clamps outside that
                // range.
                float desktopTransition = Mathf.InverseLerp(4f / 3f, 16f / 9f, aspect);
                float consoleWidth = Mathf.Lerp(ConsoleCompactWidth, ConsoleRefWidth, desktopTransition) * _hudScale;
                // Uses the minimap's reported footprint when the minimap exists, otherwise its
                // wide desktop size times the HUD scale.
                float minimapFootprint = _minimap != null
                    ? _minimap.DesktopFootprint
                    : RiftMinimapUI.DesktopSizeWide * _hudScale;
                float leftEdge = ConsoleEdgeMargin;
                float rightLimit = refW - ConsoleMinimapGap - minimapFootprint - MinimapEdgeMargin;
                // Example at 1440×1080 with HUD scale 1 and a 300-unit minimap footprint: the
                // console width is 960 and rightLimit = 1440 − 18 − 300 − 18 = 1104. The room is
                // 1092, so the fitted width stays 960. The 240 floor keeps a minimum width on tiny
                // screens.
                float fittedWidth = Mathf.Min(consoleWidth, Mathf.Max(240f, rightLimit - leftEdge));
                // Continuing the example, fit = 960 / 1220 ≈ 0.787. ApplySetScale multiplies the
                // HUD scale by this, so the 1220-wide plate renders 960 wide.
                _desktopConsoleFit = fittedWidth / (ConsoleRefWidth * _hudScale);
                float halfFitted = fittedWidth * 0.5f;
                // The console prefers the screen centre but is pushed left so its right half
                // clears rightLimit. In the example, the centre of 720 is clamped to at most 1104
                // − 480 = 624. The outer Max keeps the range valid when the room is narrower than
                // the console.
                float centerX = Mathf.Clamp(refW * 0.5f, leftEdge + halfFitted,
                    Mathf.Max(leftEdge + halfFitted, rightLimit - halfFitted));
                // The anchor is bottom-centre, so x is the offset from the middle: 624 − 720 = −96
                // in the example.
                desktopConsole.anchoredPosition = new Vector2(centerX - refW * 0.5f, ConsoleBottomMargin);
                if (_fountainHintRt != null && !_isMobileLayout)
                {
                    // Top of the scaled console: 10 + 223.37 × fitted / 1220. At a fitted width of
                    // 1220 it is about 233.4, so the hint sits at about 243.4 and the recall
                    // plaque at about 287.4.
                    float recallZoneTop = ConsoleBottomMargin + ConsoleRefHeight * fittedWidth / ConsoleRefWidth;
                    _fountainHintRt.anchorMin = new Vector2(0.5f, 0f);
                    _fountainHintRt.anchorMax = new Vector2(0.5f, 0f);
                    _fountainHintRt.pivot = new Vector2(0.5f, 0f);
                    _fountainHintRt.anchoredPosition = new Vector2(centerX - refW * 0.5f, recallZoneTop + ConsoleBottomMargin);
                    _fountainHintRt.sizeDelta = new Vector2(460f, 38f);

                    if (_recallBarRt != null)
                    {
                        _recallBarRt.anchorMin = new Vector2(0.5f, 0f);
                        _recallBarRt.anchorMax = new Vector2(0.5f, 0f);
                        _recallBarRt.pivot = new Vector2(0.5f, 0f);
                        _recallBarRt.anchoredPosition = new Vector2(centerX - refW * 0.5f, recallZoneTop + 54f);
                        _recallBarRt.sizeDelta = new Vector2(390f, 58f);
                    }
                }
            }

            // Top-right groups and the wave badge get the plain HUD scale. The desktop console
            // also gets its fit, and the mobile top-left block gets a fit of 1.
            var sv = new Vector3(_hudScale, _hudScale, 1f);
            ApplySetScale(_desktop, sv, _desktopConsoleFit);
            ApplySetScale(_mobile, sv, 1f);
        }

        /// <summary>
        /// A null set is skipped. The console (or mobile top-left) scale is the HUD scale times
        /// consoleFit, so at HUD 1.1 and fit 0.787 it becomes about 0.866.
        /// </summary>
        private static void ApplySetScale(LayoutWidgetSet set, Vector3 sv, float consoleFit)
        {
            if (set == null) return;
            if (set.ScaledConsoleOrTopLeft != null)
            {
                set.ScaledConsoleOrTopLeft.localScale = new Vector3(sv.x * consoleFit, sv.y * consoleFit, 1f);
            }

            if (set.ScaledTopRight != null) set.ScaledTopRight.localScale = sv;
            if (set.ScaledWaveBadge != null) set.ScaledWaveBadge.localScale = sv;
        }

        /// <summary>
        /// Null settings change nothing. A platform mode change is applied before the scale, and
        /// ApplyHudScale then forces a layout pass that reflects both.
        /// </summary>
        public void ApplyUiSettings(SettingsData settings)
        {
            if (settings == null) return;

            bool mobileMode = UiPlatformProfile.IsMobileLayout;
            if (mobileMode != _isMobileLayout)
            {
                ApplyLayoutMode(mobileMode);
            }

            _minimap?.SetVisible(settings.ShowMinimap);
            ApplyHudScale(settings.HudScale);
        }

        // ══════════════════════════════════════════════════════════════════
        // KEYBIND LABEL CONFIG
        // ══════════════════════════════════════════════════════════════════

        public void SetKeyLabels(PlayerInputRouter input)
        {
            // Labels come from the router per slot; the desktop keycaps are updated in place when
            // they exist, while the cache also serves any later Build.
            if (input == null) return;

            for (int i = 0; i < 5; i++)
            {
                _cachedKeyLabels[i] = input.GetSlotKeyDisplayLabel(i);
                if (_desktop != null && _desktop.SpellKeyLabels != null && _desktop.SpellKeyLabels[i] != null)
                {
                    _desktop.SpellKeyLabels[i].text = _cachedKeyLabels[i];
                }
            }

            if (_desktop?.PotionKeyText != null)
            {
                string potLabel = input.GetActionDisplayLabel(GameActionId.Potion, true);
                // A blank potion label keeps "F" on the keycap.
                _desktop.PotionKeyText.text = string.IsNullOrWhiteSpace(potLabel) ? "F" : potLabel;
            }

            string recallLabel = input.GetActionDisplayLabel(GameActionId.Recall, true);
            // Blank recall and shop labels leave the previously cached ones in place.
            if (!string.IsNullOrWhiteSpace(recallLabel)) _recallKeyLabel = recallLabel;
            // Desktop hint shows the bound recall key; keep it in sync with
            // rebinding. Refreshed immediately, not waiting for fountain state.
            if (_recallHintText != null && !_isMobileLayout)
            {
                _recallHintText.text = $"[{_recallKeyLabel}] / MOVE TO CANCEL";
            }

            string shopLabel = input.GetActionDisplayLabel(GameActionId.Shop, true);
            if (!string.IsNullOrWhiteSpace(shopLabel)) _shopKeyLabel = shopLabel;

            // Forces UpdateHud to rewrite the fountain hint, so the new shop key appears without
            // waiting for the prompt state to change.
            _lastFountainPromptState = -1;
        }

        // ══════════════════════════════════════════════════════════════════
        // EVENTS
        // ══════════════════════════════════════════════════════════════════

        public void PulseWaveBanner()
        {
            // UpdateHud scales the desktop wave badge up to 6.5% larger along a half sine over
            // 0.55 s.
            _wavePulseTimer = 0.55f;
        }

        /// <summary>
        /// Null or empty titles are ignored. Plain wave-start titles pulse the wave banner instead
        /// of showing the toast. Otherwise the banner shows the title at full alpha for 1.45 s, and
        /// its fade depends on UpdateHud being called each frame.
        /// </summary>
        public void ShowMilestone(string title)
        {
            if (string.IsNullOrEmpty(title)) return;

            if (IsPlainWaveStartTitle(title))
            {
                PulseWaveBanner();
                return;
            }

            if (_milestoneBanner == null) return;
            _milestoneText.text = title;
            _milestoneBanner.SetActive(true);
            if (_milestoneGroup != null)
            {
                _milestoneGroup.alpha = 1f;
            }
            _milestoneTimer = 1.45f;
        }

        /// <summary>
        /// Read-only views of overlay state for outside code; they report false or 0 before Build.
        /// </summary>
        public bool IsMilestoneBannerActive => _milestoneBanner != null && _milestoneBanner.activeSelf;
        public bool IsRecallBarActive => _recallBarRoot != null && _recallBarRoot.activeSelf;
        public float RecallBarFillAmount => _recallBarFill != null ? _recallBarFill.fillAmount : 0f;
        public Button RecallCancelButton => _recallCancelButton;

        /// <summary>
        /// True for plain "WAVE n" / "ENDLESS WAVE n" titles, which pulse the
        /// wave banner instead of showing a center toast.
        /// </summary>
        public static bool IsPlainWaveStartTitle(string title)
        {
            // Leading and trailing spaces are trimmed first, and the prefix check ignores case.
            // "wave 12" and "ENDLESS WAVE 7" pass. "WAVE 3!" fails on the '!', "WAVE  5" fails on
            // the second space, and a bare "WAVE" fails because trimming removes the prefix's
            // space.
            if (string.IsNullOrEmpty(title)) return false;
            string t = title.Trim();
            int digitsStart;
            if (t.StartsWith("WAVE ", System.StringComparison.OrdinalIgnoreCase))
            {
                digitsStart = 5;
            }
            else if (t.StartsWith("ENDLESS WAVE ", System.StringComparison.OrdinalIgnoreCase))
            {
                digitsStart = 13;
            }
            else
            {
                return false;
            }

            // A prefix with no digits after it, such as "ENDLESS WAVE" with a trailing space that
            // trimming removes, is rejected.
            if (t.Length <= digitsStart) return false;
            for (int i = digitsStart; i < t.Length; i++)
            {
                char c = t[i];
                if (c < '0' || c > '9') return false;
            }
            return true;
        }

        // ══════════════════════════════════════════════════════════════════
        // UPDATE / REFRESH
        // ══════════════════════════════════════════════════════════════════

        public void UpdateHud(VexCombatLogic logic, ExperienceSystem xp, InventoryManager inv,
            WaveDirectorLogic waves, int activeEnemies, EnemySimAgent boss, bool inFountain,
            System.Collections.Generic.IReadOnlyList<EnemySimAgent> allEnemies = null,
            RiftFogOfWar fow = null, UnityEngine.Vector2 playerPosXZ = default, UnityEngine.Vector2 playerFacingXZ = default,
            ArenaMapData mapData = null, VexRecallController recall = null)
        {
            // Per-frame HUD refresh. It returns at once without combat logic. The boss bar and
            // intermission plaque are used without null checks, so Build must have run first; the
            // other sources are optional and their sections are skipped when null.
            if (logic == null) return;

            // A platform mode change is picked up here too, before the active set is chosen, so
            // the frame writes into the right widgets.
            if (UiPlatformProfile.IsMobileLayout != _isMobileLayout)
            {
                ApplyLayoutMode(UiPlatformProfile.IsMobileLayout);
            }

            LayoutWidgetSet set = _isMobileLayout ? _mobile : _desktop;
            if (set == null) return;

            // Unscaled time keeps gauges, pulses and banners animating while the game's time scale
            // is 0.
            float dt = Time.unscaledDeltaTime;
            // Shared glow factor oscillating between 0.3 and 1.0, used by the low-HP tint, doom
            // colours, rims, recall fill and overhead bar.
            float pulse = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 6.2f);

            // ── HP / shield gaugework ───────────────────────────────────
            float maxHp = Mathf.Max(1f, logic.Stats.MaxHp);
            // Max HP is floored at 1 to avoid division by zero, and current HP is clamped into
            // 0..max.
            float clampedHp = Mathf.Clamp(logic.CurrentHp, 0f, maxHp);
            float shield = Mathf.Max(0f, logic.CurrentShield);

            // HP accounting: _drainHp lags _displayedHp so the lost
            // span renders as a drain slab that holds briefly before draining.
            if (_lastHpSample >= 0f)
            {
                float delta = clampedHp - _lastHpSample;
                // Only a drop of more than 2 HP in one frame starts a drain slab, so small chip
                // damage follows the eased bar without a held slab.
                if (delta < -2f)
                {
                    // The slab top jumps to the previous HP fraction. If it is already higher from
                    // an earlier hit, it stays there. For example, 580 → 464 of 580 puts the slab
                    // at 1.0 while the bar eases toward 0.8.
                    _drainHp = Mathf.Max(_drainHp, Mathf.Clamp01(_lastHpSample / maxHp));
                    _drainHoldTimer = 0.14f;
                }
                else if (delta > 0.01f)
                {
                    _regenAccum += delta;
                    if (delta > 1f)
                    {
                        // The flash grows with heal size relative to 8% of max HP. A 23.2 heal at
                        // 580 max adds 0.5 × 0.85 = 0.425, and the total is capped at 1.
                        _healFlashAlpha = Mathf.Clamp01(_healFlashAlpha + Mathf.Clamp01(delta / (maxHp * 0.08f)) * 0.85f);
                    }
                }
            }
            _lastHpSample = clampedHp;

            // Shield beyond max HP widens the scale instead of overflowing. At 400 HP, 200 shield
            // and 500 max, scaleMax is 600, HP shows 0.667 and the shield reaches 1.0. At 300 HP
            // and 100 shield, the scale stays at 500 and the shield ends at 0.8.
            float scaleMax = Mathf.Max(maxHp, clampedHp + shield);
            float hpTarget = Mathf.Clamp01(clampedHp / scaleMax);
            float shieldTarget = Mathf.Clamp01((clampedHp + shield) / scaleMax);

            // Frame-rate-scaled ease toward the target, snapped once within 0.002 so the bar
            // settles exactly.
            _displayedHp = Mathf.Lerp(_displayedHp, hpTarget, Mathf.Clamp01(dt * 14f));
            if (Mathf.Abs(_displayedHp - hpTarget) < 0.002f) _displayedHp = hpTarget;

            if (_drainHp > _displayedHp)
            {
                if (_drainHoldTimer > 0f)
                {
                    _drainHoldTimer = Mathf.Max(0f, _drainHoldTimer - dt);
                }
                else
                {
                    // After the hold, the slab slides down at 0.56 of the bar per second. A 0.2
                    // slab takes about 0.36 s to close after its 0.14 s pause.
                    _drainHp = Mathf.MoveTowards(_drainHp, _displayedHp, dt * 0.56f);
                }
            }
            else
            {
                // With no slab above the displayed HP, the drain follows it, so healing never
                // leaves a stale slab behind.
                _drainHp = _displayedHp;
            }

            if (_healFlashAlpha > 0.002f)
            {
                _healFlashAlpha = Mathf.Max(0f, _healFlashAlpha - dt * 1.25f);
            }
            else
            {
                _healFlashAlpha = 0f;
            }

            set.HpFill.fillAmount = _displayedHp;
            if (set.HpDrainFill != null)
            {
                // The Max keeps the drain fill from ever ending left of the HP fill.
                set.HpDrainFill.fillAmount = Mathf.Max(_drainHp, _displayedHp);
            }

            float hpFrac = clampedHp / maxHp;
            Color emerald = UiTheme.FillHpEmerald7C != null ? Color.white : UiTheme.LiquidEmerald;
            // Below 26% HP the fill shifts toward red, more the lower the HP and pulsing with the
            // glow. At 13% HP the blend is 0.5 × (0.455 to 0.8).
            set.HpFill.color = hpFrac < 0.26f
                ? Color.Lerp(emerald, LowHpShiftColor, (1f - hpFrac / 0.26f) * (0.45f + 0.35f * pulse))
                : emerald;

            if (set.HpHealFlash != null)
            {
                bool flashing = _healFlashAlpha > 0.002f;
                if (set.HpHealFlash.enabled != flashing) set.HpHealFlash.enabled = flashing;
                if (flashing)
                {
                    var fr = set.HpHealFlash.rectTransform;
                    fr.anchorMin = Vector2.zero;
                    // The flash rect covers only the displayed health, from the left edge to the
                    // current HP fraction.
                    fr.anchorMax = new Vector2(_displayedHp, 1f);
                    set.HpHealFlash.color = new Color(HealFlashColor.r, HealFlashColor.g, HealFlashColor.b,
                        _healFlashAlpha * 0.72f);
                }
            }

            if (set.ShieldFill != null)
            {
                bool hasShield = shield > 1f;
                if (set.ShieldFill.enabled != hasShield) set.ShieldFill.enabled = hasShield;
                if (hasShield)
                {
                    var sr = set.ShieldFill.rectTransform;
                    // The shield band starts at the eased HP edge rather than the target, so it
                    // stays flush with the visible fill while the HP bar animates.
                    sr.anchorMin = new Vector2(_displayedHp, 0f);
                    sr.anchorMax = new Vector2(shieldTarget, 1f);
                }
            }

            // The tick marks are spaced against the same maximum the fills use, so they stay
            // aligned when shield widens the scale.
            set.HpTicks?.SetMaxHp(scaleMax);

            // HP rounds up, so 0.2 HP still reads 1. A shield of 1 or less is shown as 0 and
            // omitted, producing for example "464 / 580" or "464 / 580 (+120)".
            int curHp = Mathf.CeilToInt(clampedHp);
            int maxHpInt = Mathf.CeilToInt(maxHp);
            int shieldInt = shield > 1f ? Mathf.CeilToInt(shield) : 0;
            if (curHp != _lastHpInt || maxHpInt != _lastMaxHpInt || shieldInt != _lastShieldInt)
            {
                _lastHpInt = curHp;
                _lastMaxHpInt = maxHpInt;
                _lastShieldInt = shieldInt;
                set.HpText.text = shieldInt > 0 ? $"{curHp} / {maxHpInt} (+{shieldInt})" : $"{curHp} / {maxHpInt}";
            }

            // Regen readout — rolling 1s window of positive HP gain
            _regenWindow += dt;
            // Heals add to the same accumulator as regeneration. Once a second has passed, for
            // example 7.5 HP over 1.02 s, the rate becomes 7.35 per second.
            if (_regenWindow >= 1f)
            {
                _regenRate = _regenAccum / _regenWindow;
                _regenAccum = 0f;
                _regenWindow = 0f;
            }
            if (set.HpRegenText != null)
            {
                // The rate is shown in tenths only when it exceeds 0.05 and HP is more than half a
                // point below max. 7.35 becomes 74 and displays "+7.4"; at full HP it reads empty.
                int regenTenth = (_regenRate > 0.05f && clampedHp < maxHp - 0.5f)
                    ? Mathf.RoundToInt(_regenRate * 10f)
                    : 0;
                if (regenTenth != _lastRegenTenth)
                {
                    _lastRegenTenth = regenTenth;
                    set.HpRegenText.text = regenTenth > 0 ? $"+{regenTenth * 0.1f:0.0}" : string.Empty;
                }
            }

            // ── DOOM / XP bar ───────────────────────────────────────────
            bool doomReady = logic.Doom != null && logic.Doom.IsDoomReady;
            float doomNorm = logic.Doom != null ? logic.Doom.DoomNormalized : 0f;
            set.DoomFill.fillAmount = doomNorm;
            // When doom is ready the fill pulses between violet and cyan; otherwise it stays
            // violet.
            set.DoomFill.color = doomReady
                ? Color.Lerp(UiTheme.ArcaneDoomViolet, DoomReadyCyan, 0.45f + 0.45f * pulse)
                : UiTheme.ArcaneDoomViolet;

            if (xp != null)
            {
                // XP eases at 10 × dt toward progress. A level-up that wraps progress back near 0
                // eases the bar down rather than snapping.
                _displayedXp = Mathf.Lerp(_displayedXp, xp.ProgressNormalized, Mathf.Clamp01(dt * 10f));
                set.XpFill.fillAmount = _displayedXp;

                if (set.LevelText != null && xp.Level != _lastLevel)
                {
                    _lastLevel = xp.Level;
                    set.LevelText.text = xp.Level.ToString();
                }
            }

            if (set.DoomXpText != null)
            {
                if (doomReady)
                {
                    // The "DOOM READY" text is written once when doom becomes ready; the colour
                    // still pulses every frame while it holds.
                    if (!_lastDoomReady)
                    {
                        _lastDoomReady = true;
                        set.DoomXpText.text = "DOOM READY";
                    }
                    set.DoomXpText.color = Color.Lerp(DoomReadyCyan, Color.white, 0.35f + 0.35f * pulse);
                }
                else if (xp != null)
                {
                    int curXpInt = Mathf.FloorToInt(xp.CurrentXp);
                    int nextXpInt = Mathf.CeilToInt(xp.XpToNextLevel);
                    // A drop out of doom-ready forces the XP caption back even if the XP numbers
                    // did not change. Current XP rounds down and the requirement rounds up.
                    if (_lastDoomReady || curXpInt != _lastXpInt || nextXpInt != _lastXpNextInt)
                    {
                        _lastDoomReady = false;
                        _lastXpInt = curXpInt;
                        _lastXpNextInt = nextXpInt;
                        set.DoomXpText.text = $"XP {curXpInt} / {nextXpInt}";
                        set.DoomXpText.color = UiTheme.WarmCream;
                    }
                }
                else if (_lastDoomReady)
                {
                    // With no XP source the caption is only cleared on leaving doom-ready.
                    _lastDoomReady = false;
                    set.DoomXpText.text = string.Empty;
                }
            }

            // ── Stat wing ───────────────────────────────────────────────
            if (set.StatValueTexts != null)
            {
                // The stat block runs only for the desktop set, which has StatValueTexts. AP,
                // armor and haste are shown rounded to whole numbers.
                ChampionStats stats = logic.Stats;
                int ap = Mathf.RoundToInt(stats.AbilityPower);
                if (ap != _lastAp && set.StatValueTexts[0] != null)
                {
                    _lastAp = ap;
                    set.StatValueTexts[0].text = ap.ToString();
                }
                int ar = Mathf.RoundToInt(stats.Armor);
                if (ar != _lastAr && set.StatValueTexts[1] != null)
                {
                    _lastAr = ar;
                    set.StatValueTexts[1].text = ar.ToString();
                }
                int ah = Mathf.RoundToInt(stats.AbilityHaste);
                if (ah != _lastAh && set.StatValueTexts[2] != null)
                {
                    _lastAh = ah;
                    set.StatValueTexts[2].text = ah.ToString();
                }
                // Move speed is cached in tenths, so 6.43 becomes 64 and shows "6.4"; changes
                // below a tenth do not rewrite the text.
                int msTenth = Mathf.RoundToInt(stats.MoveSpeed * 10f);
                if (msTenth != _lastMsTenth && set.StatValueTexts[3] != null)
                {
                    _lastMsTenth = msTenth;
                    set.StatValueTexts[3].text = (msTenth * 0.1f).ToString("0.0");
                }
            }

            // ── Inventory / gold ────────────────────────────────────────
            if (inv != null)
            {
                if (set.GoldText != null && inv.Gold != _lastGold)
                {
                    _lastGold = inv.Gold;
                    set.GoldText.text = $"{inv.Gold} G";
                }
                if (set.PotionText != null && inv.PotionCharges != _lastPotCharges)
                {
                    _lastPotCharges = inv.PotionCharges;
                    // The denominator is fixed at 2 in the text. At 0 charges the count turns
                    // muted instead of green.
                    set.PotionText.text = $"{inv.PotionCharges}/{2}";
                    set.PotionText.color = inv.PotionCharges > 0 ? ArtBible.HealthGreen : UiTheme.ParchmentMuted;
                }

                // Item sockets have their own change signature, so this call returns early when
                // nothing in the inventory changed.
                UpdateItemSockets(set, inv);
            }

            // ── Spell cooldown grid (desktop) ───────────────────────────
            if (!_isMobileLayout && set.SpellCdMasks != null)
            {
                // Desktop only, since the mobile set has no spell widgets. Slots 0–3 are the
                // spells, slot 3 can show a recast state, and the dash is handled after the loop
                // in index 4.
                for (int i = 0; i < 4; i++)
                {
                    float cdRem = logic.GetSpellCooldownRemaining(i);
                    float cdTotal = Mathf.Max(0.01f, logic.GetSpellCooldownTotal(i));
                    bool canRecast = i == 3 && logic.CanRecastR;
                    // When the R recast is available the mask is cleared, so the icon shows fully.
                    // Otherwise the mask covers the remaining fraction, with the total floored at
                    // 0.01 to avoid dividing by zero.
                    set.SpellCdMasks[i].fillAmount = canRecast ? 0f : Mathf.Clamp01(cdRem / cdTotal);

                    // Cached label value: -1 for recast, 0 when off cooldown, otherwise tenths. At
                    // 10 s or more whole seconds are used, so 12.3 becomes 130 and shows "13", and
                    // the label changes once per second. Below 10 s, 4.26 becomes 43 and shows
                    // "4.3".
                    int labelTenth = canRecast ? -1 : (cdRem > 0.05f
                        ? (cdRem >= 10f ? Mathf.CeilToInt(cdRem) * 10 : Mathf.RoundToInt(cdRem * 10f))
                        : 0);
                    // Slot 3 also rewrites when the recast flag flips, so "DIVE!" appears and
                    // clears even if the tenths value happens to match.
                    if (labelTenth != _lastSpellCdTenth[i] || (i == 3 && canRecast != _lastRRecast))
                    {
                        _lastSpellCdTenth[i] = labelTenth;
                        if (i == 3) _lastRRecast = canRecast;
                        if (canRecast)
                        {
                            set.SpellCdLabels[i].text = "DIVE!";
                            set.SpellCdLabels[i].color = ArtBible.GloomMagenta;
                        }
                        else if (labelTenth > 0)
                        {
                            set.SpellCdLabels[i].text = cdRem >= 10f
                                ? Mathf.CeilToInt(cdRem).ToString()
                                : (labelTenth * 0.1f).ToString("0.0");
                            set.SpellCdLabels[i].color = UiTheme.ParchmentIvory;
                        }
                        else
                        {
                            set.SpellCdLabels[i].text = string.Empty;
                        }
                    }

                    if (set.SpellDoomRims[i] != null)
                    {
                        // A rim appears on spells 0–2 when doom is ready and the spell is off
                        // cooldown, and on slot 3 while a recast is open. The dash rim built at
                        // index 4 is not touched here and stays hidden.
                        bool showRim = (i < 3 && doomReady && cdRem <= 0.05f) || canRecast;
                        if (set.SpellDoomRims[i].enabled != showRim) set.SpellDoomRims[i].enabled = showRim;
                        if (showRim)
                        {
                            Color rimColor = canRecast
                                ? ArtBible.GloomMagenta
                                : (UiTheme.FrameAbilitySocketDoomReady != null
                                    ? Color.Lerp(new Color(0.92f, 0.88f, 1f, 1f), Color.white, 0.5f * pulse)
                                    : Color.Lerp(new Color(0.8f, 0.56f, 1f, 1f), DoomReadyCyan, 0.48f * pulse));
                            // Rim alpha pulses between 0.874 and 1.0 with the glow.
                            rimColor.a = 0.82f + 0.18f * pulse;
                            set.SpellDoomRims[i].color = rimColor;
                        }
                    }
                }

                float dCd = logic.GetDashCooldownRemaining();
                float dTotal = Mathf.Max(0.01f, logic.GetDashCooldownTotal());
                set.SpellCdMasks[4].fillAmount = Mathf.Clamp01(dCd / dTotal);
                // Dash tenths have no whole-second branch, so a 12.3 s dash cooldown reads "12.3".
                int dashTenth = dCd > 0.05f ? Mathf.RoundToInt(dCd * 10f) : 0;
                if (dashTenth != _lastSpellCdTenth[4])
                {
                    _lastSpellCdTenth[4] = dashTenth;
                    set.SpellCdLabels[4].text = dashTenth > 0 ? (dashTenth * 0.1f).ToString("0.0") : string.Empty;
                }
            }

            // ── Massacre / combo escalation ─────────────────────────────
            UpdateMassacreWidget(set, logic.Massacre, dt);

            // ── Wave panel ──────────────────────────────────────────────
            if (waves != null)
            {
                // A new wave number or the endless flag flipping retitles the banner and resets
                // the progress baseline to the current enemy total.
                if (waves.CurrentWave != _lastWave || waves.EndlessUnlocked != _lastEndless)
                {
                    _lastWave = waves.CurrentWave;
                    _lastEndless = waves.EndlessUnlocked;
                    // Baseline = alive + still to spawn, floored at 1. A wave starting with 12
                    // alive and 28 queued gives 40.
                    _waveInitialTotal = Mathf.Max(1, activeEnemies + waves.RemainingToSpawn);
                    set.WaveText.text = waves.EndlessUnlocked
                        ? $"ENDLESS {waves.CurrentWave}"
                        : $"WAVE {waves.CurrentWave}";
                }

                int total = activeEnemies + waves.RemainingToSpawn;
                // If more enemies appear than the baseline counted, the baseline grows, so
                // progress never goes negative.
                if (total > _waveInitialTotal) _waveInitialTotal = total;

                if (total != _lastRemaining || waves.Phase != _lastWavePhase)
                {
                    _lastRemaining = total;
                    _lastWavePhase = waves.Phase;
                    set.RemainingText.text = waves.Phase == WavePhase.Intermission
                        ? "Wave Cleared!"
                        : (_isMobileLayout ? $"{total} LEFT" : $"Remaining: {total}");
                }

                if (set.WaveProgressFill != null)
                {
                    float denom = Mathf.Max(1, _waveInitialTotal);
                    // Progress is 1 − remaining/baseline, full during intermission. With 30 of 40
                    // left it is 0.25.
                    float progTarget = waves.Phase == WavePhase.Intermission
                        ? 1f
                        : Mathf.Clamp01(1f - (float)total / denom);
                    // In combat the bar never shows below 6%, so a fresh wave still shows a sliver
                    // of fill.
                    set.WaveProgressFill.fillAmount = waves.Phase == WavePhase.Intermission
                        ? progTarget
                        : Mathf.Max(0.06f, progTarget);
                }

                bool intermission = waves.Phase == WavePhase.Intermission;
                if (_intermissionBar.activeSelf != intermission) _intermissionBar.SetActive(intermission);
                if (intermission)
                {
                    // The countdown is cached in tenths, so 12.46 s becomes 125 and shows "NEXT
                    // WAVE IN 12.5s"; negative time shows 0.0.
                    int rem = Mathf.Max(0, Mathf.RoundToInt(waves.IntermissionRemaining * 10f));
                    if (rem != _lastIntermissionTenth)
                    {
                        _lastIntermissionTenth = rem;
                        _intermissionText.text = $"NEXT WAVE IN {rem * 0.1f:0.0}s";
                    }
                }

                // Prompt state: 0 hidden, 1 desktop text with the shop key, 2 mobile tap text. The
                // intermission phase also shows the prompt, even outside the fountain.
                int desiredFountainPrompt = (inFountain || intermission) ? (_isMobileLayout ? 2 : 1) : 0;
                if (desiredFountainPrompt != _lastFountainPromptState)
                {
                    _lastFountainPromptState = desiredFountainPrompt;
                    if (_fountainHintRoot != null) _fountainHintRoot.SetActive(desiredFountainPrompt > 0);
                    if (desiredFountainPrompt == 1)
                    {
                        _fountainHintText.text = $"FOUNTAIN SANCTUARY  •  PRESS [{_shopKeyLabel}] FOR SHOP";
                    }
                    else if (desiredFountainPrompt == 2)
                    {
                        _fountainHintText.text = "FOUNTAIN SANCTUARY  •  TAP SHOP";
                    }
                }
            }

            // ── Recall progress bar ─────────────────────────────────────
            if (_recallBarRoot != null)
            {
                // Without a recall controller the plaque stays hidden. Hiding it resets the timer
                // cache, so the next channel rewrites its countdown.
                bool recalling = recall != null && recall.IsRecalling;
                if (_recallBarRoot.activeSelf != recalling)
                {
                    _recallBarRoot.SetActive(recalling);
                    if (!recalling) _lastRecallTenth = -1;
                }

                if (recalling)
                {
                    float ch = recall.ChannelNormalized;
                    if (_recallBarFill != null)
                    {
                        _recallBarFill.fillAmount = ch;
                        // Tint matches the active recall's beam color.
                        Color fillColor = recall.ActiveRecallConfig.BeamColor;
                        // A beam colour that is nearly transparent or nearly black (r+g+b under
                        // 0.15) falls back to fountain cyan; otherwise it is made opaque before a
                        // light white pulse.
                        if (fillColor.a <= 0.05f || (fillColor.r + fillColor.g + fillColor.b) < 0.15f)
                        {
                            fillColor = ArtBible.FountainCyan;
                        }
                        else
                        {
                            fillColor.a = 1f;
                        }
                        _recallBarFill.color = Color.Lerp(fillColor, Color.white, 0.12f * pulse);
                    }
                    // The time left is rounded up to tenths, so 3.41 s shows "3.5s" and the
                    // display reaches 0.0 only when the channel completes.
                    int rtTenth = Mathf.CeilToInt(Mathf.Max(0f, recall.ChannelDuration - recall.ChannelElapsed) * 10f);
                    if (rtTenth != _lastRecallTenth && _recallTimerText != null)
                    {
                        _lastRecallTenth = rtTenth;
                        _recallTimerText.text = $"{rtTenth * 0.1f:0.0}s";
                    }
                }
            }

            // Wave-cycle gold pulse
            if (_wavePulseTimer > 0f && set.ScaledWaveBadge != null)
            {
                // The half-sine scale peaks at 1.065 mid-pulse and is exactly 1 when the timer
                // reaches 0, leaving the badge at the plain HUD scale.
                _wavePulseTimer = Mathf.Max(0f, _wavePulseTimer - dt);
                float wt = _wavePulseTimer / 0.55f;
                float s = 1f + 0.065f * Mathf.Sin(wt * Mathf.PI);
                set.ScaledWaveBadge.localScale = new Vector3(_hudScale * s, _hudScale * s, 1f);
            }

            // ── Boss bar ────────────────────────────────────────────────
            bool showBoss = boss != null && boss.Alive;
            if (_bossBarRoot.activeSelf != showBoss) _bossBarRoot.SetActive(showBoss);
            if (showBoss)
            {
                // Boss fractions use the same widened scale as the champion bar when shield pushes
                // HP plus shield past max HP.
                float bMax = Mathf.Max(1f, boss.MaxHp);
                float bHp = Mathf.Clamp(boss.Hp, 0f, bMax);
                float bShield = Mathf.Max(0f, boss.Shield);
                float bScaleMax = Mathf.Max(bMax, bHp + bShield);
                float bHpFrac = Mathf.Clamp01(bHp / bScaleMax);
                float bShieldFrac = Mathf.Clamp01((bHp + bShield) / bScaleMax);

                // A different boss id resets the drain trail to its current HP, so no slab carries
                // over from a previous boss.
                if (boss.Id != _lastTrackedBossId)
                {
                    _lastTrackedBossId = boss.Id;
                    _bossDrainHp = bHpFrac;
                    _bossDrainHold = 0f;
                    _lastTrackedBossHpFrac = bHpFrac;
                }
                else
                {
                    // A drop of more than half a percent of the bar lifts the slab to the previous
                    // fraction and starts a 0.14 s hold; on that frame the hold is not counted
                    // down.
                    if (bHpFrac < _lastTrackedBossHpFrac - 0.005f)
                    {
                        _bossDrainHp = Mathf.Max(_bossDrainHp, _lastTrackedBossHpFrac);
                        _bossDrainHold = 0.14f;
                    }
                    else if (_bossDrainHp > bHpFrac)
                    {
                        if (_bossDrainHold > 0f)
                        {
                            _bossDrainHold = Mathf.Max(0f, _bossDrainHold - dt);
                        }
                        else
                        {
                            // After the hold the slab slides at 0.55 of the bar per second toward
                            // the current fraction.
                            _bossDrainHp = Mathf.MoveTowards(_bossDrainHp, bHpFrac, dt * 0.55f);
                        }
                    }
                    else
                    {
                        _bossDrainHp = bHpFrac;
                    }
                    _lastTrackedBossHpFrac = bHpFrac;
                }

                _bossHpFill.fillAmount = bHpFrac;
                // The drain fill is never drawn left of the HP fill.
                if (_bossDrainFill != null) _bossDrainFill.fillAmount = Mathf.Max(_bossDrainHp, bHpFrac);
                if (_bossShieldFill != null)
                {
                    bool hasBossShield = bShield > 1f;
                    if (_bossShieldFill.enabled != hasBossShield) _bossShieldFill.enabled = hasBossShield;
                    if (hasBossShield)
                    {
                        var sr = _bossShieldFill.rectTransform;
                        sr.anchorMin = new Vector2(bHpFrac, 0f);
                        sr.anchorMax = new Vector2(bShieldFrac, 1f);
                    }
                }

                _bossTicks?.SetMaxHp(bScaleMax);

                int bhp = Mathf.CeilToInt(bHp);
                int bshd = bShield > 1f ? Mathf.CeilToInt(bShield) : 0;
                string bname = boss.Def.DisplayName;
                // HP rounds up, and a shield of 1 or less is omitted, giving for example "NAME  •
                // 4200 HP (+300)" with the name upper-cased.
                if (bhp != _lastBossHpInt || bshd != _lastBossShdInt || !string.Equals(bname, _lastBossName, System.StringComparison.Ordinal))
                {
                    _lastBossHpInt = bhp;
                    _lastBossShdInt = bshd;
                    _lastBossName = bname;
                    _bossNameText.text = bshd > 0
                        ? $"{bname.ToUpperInvariant()}  •  {bhp} HP (+{bshd})"
                        : $"{bname.ToUpperInvariant()}  •  {bhp} HP";
                }
            }

            // The minimap and overhead bar are refreshed on every call that reaches this point,
            // with the same dt and pulse as the rest of the HUD.
            _minimap?.UpdateMinimap(playerPosXZ, playerFacingXZ, allEnemies, fow, mapData);
            _overheadBar?.Sync(logic, xp, playerPosXZ, mapData, dt, pulse);

            // ── Milestone banner / level-up flash ───────────────────────
            if (_milestoneTimer > 0f)
            {
                _milestoneTimer -= dt;
                // Time since ShowMilestone. For example, at 0.07 s in, the full-screen flash is
                // 0.5 × 0.22 = 0.11 alpha and the banner alpha is 0.4375.
                float elapsed = 1.45f - _milestoneTimer;

                // Full-screen flash: bright pulse fading over the first 0.14s
                float flashNorm = elapsed < 0.14f ? (1f - elapsed / 0.14f) * 0.22f : 0f;
                Color flashCol = UiTheme.ChampagneGold;
                flashCol.a = flashNorm;
                _milestoneFlash.color = flashCol;

                // The banner fades in over the first 0.16 s and fades out over the last 0.25 s,
                // staying fully opaque in between.
                float alpha = elapsed < 0.16f
                    ? elapsed / 0.16f
                    : (_milestoneTimer < 0.25f ? _milestoneTimer / 0.25f : 1f);
                if (_milestoneGroup != null) _milestoneGroup.alpha = Mathf.Clamp01(alpha);

                // The banner grows from 88% to full size over the first 0.22 s through
                // Ease.OutBack. The 0.01 floor keeps the scale from reaching 0.
                float bScale = elapsed < 0.22f
                    ? Mathf.Lerp(0.88f, 1f, Ease.OutBack(elapsed / 0.22f))
                    : 1f;
                _milestoneBanner.transform.localScale = Vector3.one * Mathf.Max(0.01f, bScale);

                // On expiry the banner is hidden and the flash tint cleared, so a late frame never
                // leaves residual gold on screen.
                if (_milestoneTimer <= 0f)
                {
                    _milestoneBanner.SetActive(false);
                    flashCol.a = 0f;
                    _milestoneFlash.color = flashCol;
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // INVENTORY HELPERS
        // ══════════════════════════════════════════════════════════════════

        private void UpdateItemSockets(LayoutWidgetSet set, InventoryManager inv)
        {
            // Change signature over slot count, dark seal stacks and each slot's item id hash (or
            // its index when the id is null). Multiplication binds before XOR here, so the seed is
            // (count × 397) ^ (stacks × 17).
            int sig = inv.Slots.Count * 397 ^ inv.DarkSealStacks * 17;
            for (int i = 0; i < inv.Slots.Count; i++)
            {
                sig = sig * 31 ^ (inv.Slots[i].Id?.GetHashCode() ?? i);
            }

            // When the signature matches the last one nothing is rewritten, so unchanged
            // inventories cost only the hash loop.
            if (sig == _lastItemSig) return;
            _lastItemSig = sig;

            // Covers the six sockets. Indexes under the slot count show items; the rest get a
            // dimmed empty frame, no icon and no badge.
            for (int i = 0; i < 6; i++)
            {
                Image iconImg = set.ItemIcons[i];
                Image frameImg = set.ItemFrames[i];
                GameObject stackBg = set.ItemStackBgs[i];
                TextMeshProUGUI stackText = set.ItemStackBadges[i];

                if (i < inv.Slots.Count)
                {
                    ItemDefinition def = inv.Slots[i];
                    Sprite itemSprite = UiTheme.GetItemIcon(def.Id);
                    if (iconImg != null)
                    {
                        iconImg.enabled = true;
                        iconImg.sprite = itemSprite != null ? itemSprite : UiFactory.WhiteSprite;
                        // Items without an icon get a placeholder square whose tint marks
                        // legendary tier.
                        iconImg.color = itemSprite != null
                            ? Color.white
                            : (def.Tier == ItemTier.Legendary ? UiTheme.VexPlumAccent : UiTheme.VexPlumMid);
                    }

                    if (frameImg != null)
                    {
                        frameImg.color = def.Tier == ItemTier.Legendary
                            ? new Color(1.18f, 1.06f, 0.78f, 1f)
                            : Color.white;
                    }

                    // The stack badge shows only on an item with the dark seal passive and only
                    // while it has at least one stack.
                    bool showStack = def.UniquePassive == ItemUniquePassive.DarkSealGlory
                                     && inv.DarkSealStacks > 0;
                    if (stackBg != null) stackBg.SetActive(showStack);
                    if (showStack && stackText != null)
                    {
                        stackText.text = inv.DarkSealStacks.ToString();
                    }
                }
                else
                {
                    if (iconImg != null) iconImg.enabled = false;
                    if (frameImg != null) frameImg.color = new Color(0.76f, 0.72f, 0.78f, 0.9f);
                    if (stackBg != null) stackBg.SetActive(false);
                }
            }
        }

        private void UpdateMassacreWidget(LayoutWidgetSet set, MassacreComboSystem massacre, float dt)
        {
            // The widget shows from a combo of three upward. Hiding it resets _lastMassacreCount,
            // so the next combo counts as a rise and pops.
            bool showCombo = massacre != null && massacre.ComboCount >= 3;
            if (set.MassacreRoot == null) return;
            if (set.MassacreRoot.activeSelf != showCombo) set.MassacreRoot.SetActive(showCombo);
            if (!showCombo)
            {
                _lastMassacreCount = 0;
                return;
            }

            // Only an increase in the combo triggers the 0.22 s pop.
            if (massacre.ComboCount > _lastMassacreCount)
            {
                _massacrePopTimer = 0.22f;
            }
            _lastMassacreCount = massacre.ComboCount;

            // Tier colour: 3 bronze, 2 cyan, 1 magenta, any other tier ivory. It tints the count,
            // tier name and decay bar.
            Color tierColor = massacre.CurrentTier switch
            {
                3 => UiTheme.BronzeBright,
                2 => DoomReadyCyan,
                1 => ArtBible.GloomMagenta,
                _ => UiTheme.ParchmentIvory,
            };

            // The count text and its colour are rewritten only when the count changes, so a tier
            // change at the same count leaves the count's old colour until the next hit.
            if (massacre.ComboCount != _lastMassacreDisplayedCount)
            {
                _lastMassacreDisplayedCount = massacre.ComboCount;
                set.MassacreCountText.text = $"x{massacre.ComboCount}";
                set.MassacreCountText.color = tierColor;
            }

            // An empty tier name shows "COMBO".
            string tier = string.IsNullOrEmpty(massacre.TierName) ? "COMBO" : massacre.TierName;
            if (!string.Equals(tier, _lastMassacreTierName, System.StringComparison.Ordinal))
            {
                _lastMassacreTierName = tier;
                set.MassacreTierText.text = tier;
                set.MassacreTierText.color = tierColor;
            }

            // The decay bar is written every frame, since it drains continuously.
            set.MassacreDecayFill.fillAmount = massacre.DecayNormalized;
            set.MassacreDecayFill.color = tierColor;

            if (_massacrePopTimer > 0f)
            {
                _massacrePopTimer = Mathf.Max(0f, _massacrePopTimer - dt);
                // u falls from 1 to 0 over the pop, and the scale is 1 + 0.12 × Ease.OutBack(u).
                float u = _massacrePopTimer / 0.22f;
                float pop = 1f + 0.12f * Ease.OutBack(u);
                set.MassacreRoot.transform.localScale = Vector3.one * pop;
            }
            else if (set.MassacreRoot.transform.localScale != Vector3.one)
            {
                // Once the pop ends the scale is reset to exactly one, and only if it differs, so
                // idle frames do not touch the transform.
                set.MassacreRoot.transform.localScale = Vector3.one;
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // LAYOUT WIDGET SET
        // ══════════════════════════════════════════════════════════════════

        private sealed class LayoutWidgetSet
        {
            /// <summary>
            /// Root is toggled by ApplyLayoutMode. The three scaled transforms receive localScale
            /// from ApplySetScale, and any of them may be null (the mobile set has no wave badge).
            /// </summary>
            public GameObject Root;
            public RectTransform ScaledConsoleOrTopLeft;
            public RectTransform ScaledTopRight;
            public RectTransform ScaledWaveBadge;

            // Champion zone
            public Image HpFill;
            public Image HpDrainFill;
            public Image HpHealFlash;
            public Image ShieldFill;
            public RectTransform HpInnerRect;
            public HpSegmentTicksGraphic HpTicks;
            public Image DoomFill;
            public Image XpFill;
            public TextMeshProUGUI HpText;
            public TextMeshProUGUI HpRegenText;
            public TextMeshProUGUI DoomXpText;
            public TextMeshProUGUI LevelText;
            /// <summary>
            /// Written only by the desktop console in AP, AR, AH, MS order; null in the mobile set.
            /// </summary>
            public TextMeshProUGUI[] StatValueTexts; // AP, AR, AH, MS
            public TextMeshProUGUI GoldText;
            public TextMeshProUGUI WaveText;
            public TextMeshProUGUI RemainingText;
            public Image WaveProgressFill;
            public TextMeshProUGUI PotionText;
            public TextMeshProUGUI PotionKeyText;
            public GameObject MassacreRoot;
            public TextMeshProUGUI MassacreCountText;
            public TextMeshProUGUI MassacreTierText;
            public Image MassacreDecayFill;

            // Ability deck
            public TextMeshProUGUI[] SpellKeyLabels;
            /// <summary>
            /// These ability arrays hold five entries on desktop (four spells plus dash) and are
            /// null on mobile, which is why UpdateHud skips the cooldown block there.
            /// </summary>
            public Image[] SpellCdMasks;
            public TextMeshProUGUI[] SpellCdLabels;
            public Image[] SpellDoomRims;

            // Item sockets
            public Image[] ItemIcons = new Image[6];
            /// <summary>
            /// Fixed at six entries in both sets, matching the six sockets each layout builds and
            /// the loop in UpdateItemSockets.
            /// </summary>
            public Image[] ItemFrames = new Image[6];
            public TextMeshProUGUI[] ItemStackBadges = new TextMeshProUGUI[6];
            public GameObject[] ItemStackBgs = new GameObject[6];
        }
    }
}
