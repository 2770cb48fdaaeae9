/*
 * Draws the player's overhead HP bar, Doom bar and level number as UI images on a canvas. The
 * hierarchy is built once in Build and refreshed by one Sync call per frame. Sync projects a point
 * WorldHeadOffsetY above the sampled terrain height into screen space and hides the bar when that
 * point is behind the camera or more than 80 pixels off screen; otherwise it moves the root there
 * in the parent's local space. HP is shown in layers: a smoothed fill, a lagging drain fill that
 * trails damage, a fading heal flash and a shield segment after the fill, all scaled against max
 * HP or HP plus shield, whichever is larger. Build must precede Sync; until then Sync only keeps
 * the bar hidden.
 */
using System;
using MellaLix.Core;
using MellaLix.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MellaLix.UI
{
    /// <summary>
    /// HP + Doom bars and level badge placed above Vex's head on the UI canvas.
    /// Updates sizing, screen position, and state each frame.
    /// </summary>
    public class VexOverheadHealthBar : MonoBehaviour
    {
        /// <summary>
        /// Root size in canvas units before _hudScale is applied; ApplyLayout picks the desktop or
        /// mobile pair.
        /// </summary>
        private const float RefWidthDesktop = 158f;
        private const float RefHeightDesktop = 39.5f;
        private const float RefWidthMobile = 136f;
        private const float RefHeightMobile = 34f;
        /// <summary>
        /// Height above the terrain at the player's XZ where the bar's bottom edge is projected.
        /// </summary>
        private const float WorldHeadOffsetY = 2.16f;

        private static readonly Color DrainBarColor = new Color(1f, 0.86f, 0.56f, 0.94f);
        private static readonly Color HealFlashColor = new Color(0.76f, 1f, 0.72f, 1f);
        private static readonly Color ShieldBarColor = new Color(0.8f, 0.96f, 1f, 0.92f);
        private static readonly Color DoomChargeColor = new Color(0.54f, 0.3f, 0.92f, 0.96f);
        private static readonly Color DoomReadyColor = new Color(0.45f, 0.94f, 1f, 1f);
        private static readonly Color LowHpEmeraldShift = new Color(0.88f, 0.24f, 0.28f, 1f);

        private RectTransform _rootRt;
        private RectTransform _parentRt;
        private Canvas _rootCanvas;
        private Camera _cam;

        private Image _frameImg;
        private Image _drainFill;
        private Image _hpFill;
        private Image _healFlash;
        private Image _shieldFill;
        private HpSegmentTicksGraphic _hpTicks;
        private Image _doomFill;
        private Image _doomReadyGlow;
        private TextMeshProUGUI _levelText;

        /// <summary>
        /// Fill fractions in 0..1 of overhealMax. _displayedHp eases toward the target, and
        /// _drainHp lags behind it after damage.
        /// </summary>
        private float _displayedHp = 1f;
        private float _drainHp = 1f;
        private float _drainHoldTimer;
        private float _healFlashAlpha;
        /// <summary>
        /// -1 marks that no previous sample exists, so the first Sync after Build or
        /// ResetVisualState records HP without triggering a drain or a flash.
        /// </summary>
        private float _lastRawHp = -1f;
        /// <summary>
        /// -1 forces the level text to be written on the first Sync.
        /// </summary>
        private int _lastLevel = -1;
        private bool _isMobile;
        private bool _isVisible;
        /// <summary>
        /// Clamped to 0.85..1.15 by SetHudScale.
        /// </summary>
        private float _hudScale = 1f;

        public RectTransform RootRect => _rootRt;
        public float DisplayedHpNormalized => _displayedHp;
        public float DrainHpNormalized => _drainHp;
        public float HealFlashAlpha => _healFlashAlpha;

        /// <summary>
        /// Children are added in draw order: troughs sit under the fills, the heal flash and shield
        /// sit over the HP fill, and the frame and level text are on top.
        /// </summary>
        public void Build(RectTransform safeParent, bool isMobileLayout)
        {
            _parentRt = safeParent;
            _rootCanvas = safeParent != null ? safeParent.GetComponentInParent<Canvas>() : null;

            GameObject rootGo = new GameObject("VexOverheadHealthBar");
            rootGo.transform.SetParent(safeParent, false);
            // Made the first sibling so that other UI under the same parent draws over the bar.
            rootGo.transform.SetAsFirstSibling();
            _rootRt = rootGo.AddComponent<RectTransform>();
            _rootRt.anchorMin = new Vector2(0.5f, 0.5f);
            _rootRt.anchorMax = new Vector2(0.5f, 0.5f);
            // A bottom-center pivot makes the anchored position the bar's bottom edge, so the bar
            // rises above the head point.
            _rootRt.pivot = new Vector2(0.5f, 0f);
            _rootRt.sizeDelta = new Vector2(RefWidthDesktop, RefHeightDesktop);

            // Each pair is a normalized anchor rectangle inside the root, and every layer of a bar
            // shares its rectangle.
            Vector2 hpMin = UiTheme.ChromeMetrics.OverheadHpMin;
            Vector2 hpMax = UiTheme.ChromeMetrics.OverheadHpMax;
            Vector2 doomMin = UiTheme.ChromeMetrics.OverheadDoomMin;
            Vector2 doomMax = UiTheme.ChromeMetrics.OverheadDoomMax;
            Vector2 lvlMin = UiTheme.ChromeMetrics.OverheadLevelMin;
            Vector2 lvlMax = UiTheme.ChromeMetrics.OverheadLevelMax;

            CreateRectImage("HpTroughBg", _rootRt, UiFactory.WhiteSprite, new Color(0.05f, 0.03f, 0.09f, 0.92f), hpMin, hpMax);
            CreateRectImage("DoomTroughBg", _rootRt, UiFactory.WhiteSprite, new Color(0.04f, 0.02f, 0.08f, 0.92f), doomMin, doomMax);

            // Sprite fallback order is the themed sprite, then the gloss sprite, then plain white;
            // CreateRectImage also substitutes white for null.
            Sprite hpSpr = UiTheme.FillHpEmerald7C != null ? UiTheme.FillHpEmerald7C
                : (UiTheme.FillLiquidGloss != null ? UiTheme.FillLiquidGloss : UiFactory.WhiteSprite);
            Sprite baseSpr = UiTheme.FillBarGlossNeutral != null ? UiTheme.FillBarGlossNeutral
                : (UiTheme.FillLiquidGloss != null ? UiTheme.FillLiquidGloss : UiFactory.WhiteSprite);

            _drainFill = CreateFilledImage("DrainFill", _rootRt, baseSpr, DrainBarColor, hpMin, hpMax);
            _drainFill.fillAmount = 1f;
            // Tinted white when the emerald sprite exists, so its own colors show; only the plain
            // fallback is tinted LiquidEmerald, and Sync repeats this choice each frame.
            _hpFill = CreateFilledImage("HpFill", _rootRt, hpSpr, UiTheme.FillHpEmerald7C != null ? Color.white : UiTheme.LiquidEmerald, hpMin, hpMax);
            _hpFill.fillAmount = 1f;

            // Starts fully transparent; Sync enables it and sets its alpha only while a flash is
            // fading.
            _healFlash = CreateRectImage("HealFlash", _rootRt, baseSpr, new Color(HealFlashColor.r, HealFlashColor.g, HealFlashColor.b, 0f), hpMin, hpMax);
            // Shares the HP rectangle at first; Sync rewrites its anchors to span from the end of
            // the HP fill to HP plus shield.
            _shieldFill = CreateFilledImage("ShieldFill", _rootRt, baseSpr, ShieldBarColor, new Vector2(hpMin.x, hpMin.y), new Vector2(hpMax.x, hpMax.y));
            _shieldFill.fillAmount = 0f;

            GameObject ticksGo = new GameObject("HpTicks");
            ticksGo.transform.SetParent(_rootRt, false);
            SetAnchors(ticksGo.AddComponent<RectTransform>(), hpMin, hpMax);
            _hpTicks = ticksGo.AddComponent<HpSegmentTicksGraphic>();
            _hpTicks.Configure(100f, 10, 1.15f, 2.2f);

            _doomFill = CreateFilledImage("DoomFill", _rootRt, baseSpr, DoomChargeColor, doomMin, doomMax);
            _doomFill.fillAmount = 0f;
            // Extends 0.01 past the Doom bar horizontally and 0.04 vertically so the glow shows
            // around it.
            _doomReadyGlow = CreateRectImage("DoomReadyGlow", _rootRt, UiFactory.WhiteSprite, new Color(0.55f, 0.9f, 1f, 0f),
                new Vector2(doomMin.x - 0.01f, doomMin.y - 0.04f), new Vector2(doomMax.x + 0.01f, doomMax.y + 0.04f));

            Sprite bezelSpr = UiTheme.FrameVexOverheadBar;
            if (bezelSpr != null)
            {
                _frameImg = CreateRectImage("BezelFrame", _rootRt, bezelSpr, Color.white, Vector2.zero, Vector2.one);
                _frameImg.preserveAspect = false;
            }
            else
            {
                // Without a bezel sprite, a transparent panel and a circle behind the level number
                // are used instead, and the panel is set non-raycast after creation.
                GameObject bezel = UiFactory.CreatePanel("BezelFallback", _rootRt, new Color(0f, 0f, 0f, 0f), hpMin, hpMax, new Vector2(-2f, -2f), new Vector2(2f, 2f), raycast: true).gameObject;
                bezel.GetComponent<Image>().raycastTarget = false;
                Image lvlBg = CreateRectImage("LvlBgFallback", _rootRt, UiTheme.CircleSprite, UiTheme.VexPlumDark, lvlMin, lvlMax);
                lvlBg.preserveAspect = true;
            }

            _levelText = UiFactory.CreateText("LevelNum", _rootRt, "1", 15f, UiTheme.BronzeBright, TextAlignmentOptions.CenterGeoAligned, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(_levelText, true, false);
            _levelText.characterSpacing = 0f;
            _levelText.margin = Vector4.zero;
            SetAnchors(_levelText.rectTransform, lvlMin, lvlMax);
            _levelText.textWrappingMode = TextWrappingModes.NoWrap;
            // Auto sizing between 9 and 15.5 keeps longer level numbers inside the badge without
            // wrapping.
            _levelText.enableAutoSizing = true;
            _levelText.fontSizeMin = 9f;
            _levelText.fontSizeMax = 15.5f;

            ApplyLayout(isMobileLayout);
            // Starts hidden; the first Sync that finds the head on screen shows it.
            _rootRt.gameObject.SetActive(false);
            _isVisible = false;
        }

        /// <summary>
        /// Before Build this only stores the flag, and Build applies its own argument.
        /// </summary>
        public void ApplyLayout(bool isMobileLayout)
        {
            _isMobile = isMobileLayout;
            if (_rootRt == null) return;
            _rootRt.sizeDelta = isMobileLayout ? new Vector2(RefWidthMobile, RefHeightMobile) : new Vector2(RefWidthDesktop, RefHeightDesktop);
            ApplyScale();
        }

        public void SetHudScale(float scale)
        {
            // Out-of-range values are clamped, so 1.3 becomes 1.15.
            _hudScale = Mathf.Clamp(scale, 0.85f, 1.15f);
            ApplyScale();
        }

        private void ApplyScale()
        {
            if (_rootRt != null)
                _rootRt.localScale = new Vector3(_hudScale, _hudScale, 1f);
        }

        public void SetVisible(bool visible)
        {
            // Skips SetActive when the flag and the object's active state already both match the
            // request.
            if (_isVisible == visible && _rootRt != null && _rootRt.gameObject.activeSelf == visible) return;
            _isVisible = visible;
            if (_rootRt != null) _rootRt.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Returns the bar to full with no pending drain or flash. It also clears the HP sample, so
        /// the next Sync does not read the jump as damage or healing.
        /// </summary>
        public void ResetVisualState()
        {
            _displayedHp = 1f;
            _drainHp = 1f;
            _drainHoldTimer = 0f;
            _healFlashAlpha = 0f;
            _lastRawHp = -1f;
        }

        public void Sync(VexCombatLogic logic, ExperienceSystem xp, Vector2 playerPosXZ, ArenaMapData mapData, float dt, float pulse)
        {
            // Hidden when the bar is not built or the player is missing or dead, and nothing else
            // is updated in that case.
            if (_rootRt == null || logic == null || logic.IsDead)
            {
                SetVisible(false);
                return;
            }

            // Camera.main is cached once found and looked up again only while it is null.
            if (_cam == null) _cam = Camera.main;
            if (_cam == null)
            {
                SetVisible(false);
                return;
            }

            float y = mapData != null ? mapData.SampleHeight(playerPosXZ) : 0f;
            Vector3 worldPos = new Vector3(playerPosXZ.x, y + WorldHeadOffsetY, playerPosXZ.y);
            Vector3 screenPos = _cam.WorldToScreenPoint(worldPos);
            // z at or below 0.1 means the point is behind or nearly at the camera. The 80-pixel
            // margin lets the bar slide partly off screen before it hides.
            if (screenPos.z <= 0.1f || screenPos.x < -80f || screenPos.x > Screen.width + 80f || screenPos.y < -80f || screenPos.y > Screen.height + 80f)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            // ScreenPointToLocalPointInRectangle takes null for overlay canvases and the canvas
            // camera otherwise.
            Camera uiCam = (_rootCanvas != null && _rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) ? _rootCanvas.worldCamera : null;
            if (_parentRt != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _parentRt, new Vector2(screenPos.x, screenPos.y), uiCam, out Vector2 localPoint))
            {
                // Rounded to whole local units; if the conversion fails, the previous position is
                // kept.
                _rootRt.anchoredPosition = new Vector2(Mathf.Round(localPoint.x), Mathf.Round(localPoint.y));
            }

            // MaxHp is floored at 1, so the later divisions by maxHp, overhealMax and maxHp * 0.08
            // never divide by zero.
            float maxHp = Mathf.Max(1f, logic.Stats.MaxHp);
            float rawHp = Mathf.Clamp(logic.CurrentHp, 0f, maxHp);
            float vexShield = Mathf.Max(0f, logic.CurrentShield);

            // A drop of more than 2 HP since the last frame pins the drain bar at the previous
            // level for 0.14 s. A gain of more than 1 HP brightens the flash by the heal's share
            // of 8% of max HP times 0.88: with max 100, a 4 HP heal adds 0.5 × 0.88 = 0.44 alpha.
            if (_lastRawHp >= 0f)
            {
                float dhp = rawHp - _lastRawHp;
                if (dhp < -2f)
                {
                    // Max keeps an earlier, higher drain level when hits land in quick succession.
                    _drainHp = Mathf.Max(_drainHp, Mathf.Clamp01(_lastRawHp / maxHp));
                    _drainHoldTimer = 0.14f;
                }
                else if (dhp > 1f)
                {
                    _healFlashAlpha = Mathf.Clamp01(_healFlashAlpha + Mathf.Clamp01(dhp / (maxHp * 0.08f)) * 0.88f);
                }
            }
            _lastRawHp = rawHp;

            // Shield stretches the scale past max HP. Max 100, HP 80 and shield 40 give
            // overhealMax 120, an HP fill of 0.667 and HP plus shield of 1.0; with no shield,
            // overhealMax is just max HP.
            float overhealMax = Mathf.Max(maxHp, rawHp + vexShield);
            float targetHp = Mathf.Clamp01(rawHp / overhealMax);
            float totalShieldNorm = Mathf.Clamp01((rawHp + vexShield) / overhealMax);

            // Eases at rate 16 per second and snaps once within 0.002 so that it settles exactly.
            _displayedHp = Mathf.Lerp(_displayedHp, targetHp, Mathf.Clamp01(dt * 16f));
            if (Mathf.Abs(_displayedHp - targetHp) < 0.002f) _displayedHp = targetHp;

            // After the hold, the drain fill slides down at 0.58 of the bar per second. When the
            // HP fill is at or above it, the drain fill follows the HP fill directly, so healing
            // leaves no drain gap.
            if (_drainHp > _displayedHp)
            {
                if (_drainHoldTimer > 0f) _drainHoldTimer = Mathf.Max(0f, _drainHoldTimer - dt);
                else _drainHp = Mathf.MoveTowards(_drainHp, _displayedHp, dt * 0.58f);
            }
            else _drainHp = _displayedHp;

            // The flash fades at 1.25 alpha per second and is zeroed below 0.002.
            if (_healFlashAlpha > 0.002f) _healFlashAlpha = Mathf.Max(0f, _healFlashAlpha - dt * 1.25f);
            else _healFlashAlpha = 0f;

            _drainFill.fillAmount = Mathf.Max(_drainHp, _displayedHp);
            _hpFill.fillAmount = _displayedHp;
            // The low-HP tint uses raw HP over max HP, not the overheal scale. Below 26% it blends
            // toward red with weight (1 - frac/0.26) × (0.45 + 0.35 × pulse), so 13% HP at pulse 1
            // gives 0.5 × 0.8 = 0.4.
            float frac = rawHp / maxHp;
            Color fillBase = UiTheme.FillHpEmerald7C != null ? Color.white : UiTheme.LiquidEmerald;
            if (frac < 0.26f)
            {
                float emergency = (1f - frac / 0.26f) * (0.45f + 0.35f * pulse);
                _hpFill.color = Color.Lerp(fillBase, LowHpEmeraldShift, emergency);
            }
            else
            {
                _hpFill.color = fillBase;
            }

            Vector2 hpMin = UiTheme.ChromeMetrics.OverheadHpMin;
            Vector2 hpMax = UiTheme.ChromeMetrics.OverheadHpMax;
            // Fill fractions are mapped into the HP anchor span so that the shield and flash
            // rectangles line up with the filled part of the bar.
            float availW = (hpMax.x - hpMin.x);
            // The shield is drawn only above 1 point, as its own fully filled rectangle from the
            // end of the HP fill to the HP-plus-shield fraction.
            if (vexShield > 1f)
            {
                if (!_shieldFill.enabled) _shieldFill.enabled = true;
                RectTransform srt = _shieldFill.rectTransform;
                srt.anchorMin = new Vector2(hpMin.x + availW * _displayedHp, hpMin.y);
                srt.anchorMax = new Vector2(hpMin.x + availW * totalShieldNorm, hpMax.y);
                _shieldFill.fillAmount = 1f;
            }
            else if (_shieldFill.enabled) _shieldFill.enabled = false;

            if (_healFlashAlpha > 0.002f)
            {
                if (!_healFlash.enabled) _healFlash.enabled = true;
                RectTransform hrt = _healFlash.rectTransform;
                hrt.anchorMin = hpMin;
                // The flash covers only the filled HP portion, at 78% of the decaying alpha.
                hrt.anchorMax = new Vector2(hpMin.x + availW * _displayedHp, hpMax.y);
                _healFlash.color = new Color(HealFlashColor.r, HealFlashColor.g, HealFlashColor.b, _healFlashAlpha * 0.78f);
            }
            else if (_healFlash.enabled) _healFlash.enabled = false;

            // The ticks get the same overhealMax that serves as the denominator for the fills.
            _hpTicks?.SetMaxHp(overhealMax);

            bool doomReady = logic.Doom != null && logic.Doom.IsDoomReady;
            float doomTarget = logic.Doom != null ? logic.Doom.DoomNormalized : 0f;
            _doomFill.fillAmount = doomTarget;
            // When Doom is ready, the fill pulses between violet and cyan and the outer glow is
            // shown; otherwise the fill uses a fixed charge color and the glow is off.
            _doomFill.color = doomReady ? Color.Lerp(UiTheme.ArcaneDoomViolet, DoomReadyColor, 0.45f + 0.45f * pulse) : DoomChargeColor;

            if (doomReady)
            {
                if (!_doomReadyGlow.enabled) _doomReadyGlow.enabled = true;
                _doomReadyGlow.color = new Color(0.55f, 0.9f, 1f, 0.22f + 0.24f * pulse);
            }
            else if (_doomReadyGlow.enabled) _doomReadyGlow.enabled = false;

            // A missing XP system reads as level 1, and the text is rewritten only when the level
            // changes.
            int lv = xp != null ? xp.Level : 1;
            if (lv != _lastLevel)
            {
                _lastLevel = lv;
                _levelText.text = lv.ToString();
            }
        }

        /// <summary>
        /// Creates a non-raycast image stretched over the anchor rectangle, substituting white for
        /// a null sprite.
        /// </summary>
        private static Image CreateRectImage(string name, Transform parent, Sprite spr, Color col, Vector2 aMin, Vector2 aMax)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            SetAnchors(go.AddComponent<RectTransform>(), aMin, aMax);
            Image img = go.AddComponent<Image>();
            img.sprite = spr != null ? spr : UiFactory.WhiteSprite;
            img.color = col;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Fills horizontally from the left edge, so fillAmount 0.5 shows the left half.
        /// </summary>
        private static Image CreateFilledImage(string name, Transform parent, Sprite spr, Color col, Vector2 aMin, Vector2 aMax)
        {
            Image img = CreateRectImage(name, parent, spr, col, aMin, aMax);
            img.type = Image.Type.Filled;
            img.fillMethod = Image.FillMethod.Horizontal;
            img.fillOrigin = 0;
            return img;
        }

        /// <summary>
        /// Zero offsets make the rect exactly match its anchor rectangle within the parent.
        /// </summary>
        private static void SetAnchors(RectTransform rt, Vector2 aMin, Vector2 aMax)
        {
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
