/*
 * Builds two hidden full-screen modals under a caller-given parent: a pause menu and an end-of-run
 * summary. It also offers show and hide calls that lift a modal above its siblings and move
 * selection onto its first button. Build must run first, because it stores the roots, title, body
 * text and buttons that the later calls read. SetPauseVisible, ShowSummary and HideSummary return
 * early when their root was never built. The caller supplies every action, and both modals share
 * the restart and main-menu callbacks.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using MellaLix.Core;

namespace MellaLix.UI
{
    /// <summary>
    /// Pause + unified run-summary surfaces.
    /// Pause: Resume / Settings / Restart Run / Main Menu.
    /// Summary: Victory (Wave 20+) or run end — wave, kills, level/items, time + restart/menu CTAs.
    /// </summary>
    public class PauseAndSummaryUI : MonoBehaviour
    {
        private GameObject _pauseRoot;
        private GameObject _summaryRoot;
        private TextMeshProUGUI _summaryTitle;
        private TextMeshProUGUI _summaryBody;
        private Button _resumeBtn;
        /// <summary>
        /// Shown only for victory summaries; ShowSummary switches it on or off and leaves it out of
        /// navigation when hidden.
        /// </summary>
        private Button _continueEndlessBtn;
        private Button _playAgainBtn;
        private Button _summaryMenuBtn;

        /// <summary>
        /// False before Build because the root is still null; activeSelf reads the modal's own
        /// flag, not whether its parents are active.
        /// </summary>
        public bool IsPauseOpen => _pauseRoot != null && _pauseRoot.activeSelf;
        public bool IsSummaryOpen => _summaryRoot != null && _summaryRoot.activeSelf;

        public void Build(Transform parent, Action onResume, Action onOpenSettings,
            Action onRestart, Action onMainMenu, Action onContinueEndless)
        {
            // ---- Pause modal (ornate frame + engraved hierarchy) ----
            RectTransform pauseRt = UiFactory.CreatePanel("PauseModal", parent,
                UiTheme.ObsidianScrim, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, false);
            _pauseRoot = pauseRt.gameObject;

            var frame = UiTheme.FrameWindowOrnateSliced;
            // With the ornate frame sprite present this backing panel is fully transparent so only
            // the frame shows; otherwise it becomes a plum fill at 0.97 alpha. The offsets make a
            // 540 × 514 box around the parent's centre.
            var boxBgPause = UiFactory.CreatePanel("PauseBoxBg", pauseRt,
                frame != null ? new Color(0, 0, 0, 0f) : new Color(UiTheme.VexPlumDark.r, UiTheme.VexPlumDark.g, UiTheme.VexPlumDark.b, 0.97f),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-270, -262), new Vector2(270, 252), false);
            // Stretches to fill the backing box exactly (full anchors, zero offsets), so the box
            // size above governs the frame.
            RectTransform boxRt = UiFactory.CreateOrnatePanel("PauseBox", boxBgPause, frame,
                Color.white, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, true);
            var headerP = UiFactory.CreateBannerPlaque("PauseHeaderPlaque", boxRt,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(-170, -58), new Vector2(170, 22), 80f);
            var titlePause = UiFactory.CreateText("Title", headerP, "PAUSED", 34f, UiTheme.BronzeBright,
                TextAlignmentOptions.Center, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(titlePause, true, false);
            titlePause.characterSpacing = 6f;
            titlePause.textWrappingMode = TextWrappingModes.NoWrap;
            // Insets the unwrapped title 40 px from each side and 4 px from top and bottom of the
            // plaque.
            titlePause.rectTransform.offsetMin = new Vector2(40, 4);
            titlePause.rectTransform.offsetMax = new Vector2(-40, -4);
            UiFactory.CreateDiamondHairline("PauseDiv", boxRt,
                new Vector2(0.16f, 1f), new Vector2(0.84f, 1f),
                new Vector2(0, -88f), new Vector2(0, -86.5f), 0.5f);

            // Offsets are measured from the box centre, positive upward: 104, 26, -52 and -130 are
            // 78 px apart, so the 62 px tall buttons leave 16 px gaps.
            _resumeBtn = AddOrnateMenuBtn(boxRt, "RESUME", 104, true, onResume, 388f);
            var settingsBtn = AddOrnateMenuBtn(boxRt, "SETTINGS", 26, false, onOpenSettings, 388f);
            var restartBtnP = AddOrnateMenuBtn(boxRt, "RESTART RUN", -52, false, onRestart, 388f);
            var menuBtnP = AddOrnateMenuBtn(boxRt, "MAIN MENU", -130, false, onMainMenu, 388f);
            // Array order is top to bottom, matching the offsets, so up/down input moves between
            // neighbouring buttons.
            UiFactory.WireVerticalNavigation(new Selectable[] { _resumeBtn, settingsBtn, restartBtnP, menuBtnP }, true);
            _pauseRoot.SetActive(false);

            // ---- Run summary (victory or defeat) ----
            RectTransform summaryRt = UiFactory.CreatePanel("SummaryModal", parent,
                UiTheme.ObsidianScrim, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, false);
            _summaryRoot = summaryRt.gameObject;

            // Same transparent-or-plum rule as the pause box; this one is 720 × 590.
            var boxBgSum = UiFactory.CreatePanel("SummaryBoxBg", summaryRt,
                frame != null ? new Color(0, 0, 0, 0f) : new Color(UiTheme.VexPlumDark.r, UiTheme.VexPlumDark.g, UiTheme.VexPlumDark.b, 0.97f),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-360, -300), new Vector2(360, 290), false);
            RectTransform summaryBoxRt = UiFactory.CreateOrnatePanel("SummaryBox", boxBgSum, frame,
                Color.white, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, true);
            var headerS = UiFactory.CreateBannerPlaque("SummaryHeaderPlaque", summaryBoxRt,
                new Vector2(0.15f, 1f), new Vector2(0.85f, 1f),
                new Vector2(0, -62), new Vector2(0, 22), 84f);
            _summaryTitle = UiFactory.CreateText("Title", headerS, "RUN ENDED", 30f, ArtBible.DangerRed,
                TextAlignmentOptions.Center, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(_summaryTitle, false, false);
            _summaryTitle.characterSpacing = 2.6f;
            _summaryTitle.textWrappingMode = TextWrappingModes.NoWrap;
            // Auto-sizing between 18 and 30 lets the longer victory title shrink to fit the plaque
            // instead of wrapping, since wrapping is off.
            _summaryTitle.enableAutoSizing = true;
            _summaryTitle.fontSizeMin = 18f;
            _summaryTitle.fontSizeMax = 30f;
            _summaryTitle.rectTransform.offsetMin = new Vector2(52, 6);
            _summaryTitle.rectTransform.offsetMax = new Vector2(-52, -6);
            UiFactory.CreateDiamondHairline("SumDiv", summaryBoxRt,
                new Vector2(0.14f, 1f), new Vector2(0.86f, 1f),
                new Vector2(0, -94f), new Vector2(0, -92.5f), 0.5f);

            // Within the 590 px box the 0.44–0.80 anchors put the plaque from about -35 to +177
            // around the box centre, just above the first button's top edge at -53.
            var statsPlaque = UiFactory.CreateOrnatePanel("SummaryStatsPlaque", summaryBoxRt,
                UiTheme.DropdownPillFrame, new Color(1, 1, 1, 0.92f),
                new Vector2(0.1f, 0.44f), new Vector2(0.9f, 0.8f), Vector2.zero, Vector2.zero, true);
            // Inset ornate plaque must not block raycasts to buttons directly beneath.
            statsPlaque.GetComponent<Image>().raycastTarget = false;
            _summaryBody = UiFactory.CreateText("Body", statsPlaque, "", 22f, UiTheme.ParchmentIvory,
                TextAlignmentOptions.Center, FontStyles.Normal);
            _summaryBody.lineSpacing = 8f;
            _summaryBody.rectTransform.offsetMin = new Vector2(20, 10);
            _summaryBody.rectTransform.offsetMax = new Vector2(-20, -10);

            // Shared ornate column (y=-84 & descending) — no title overlap.
            _continueEndlessBtn = AddOrnateMenuBtn(summaryBoxRt, "CONTINUE ENDLESS (WAVE 21+)", -84f, true, onContinueEndless, 440f);
            _playAgainBtn = AddOrnateMenuBtn(summaryBoxRt, "PLAY AGAIN", -160f, true, onRestart, 440f);
            _summaryMenuBtn = AddOrnateMenuBtn(summaryBoxRt, "MAIN MENU", -232f, false, onMainMenu, 440f);

            _summaryRoot.SetActive(false);
        }

        /// <summary>
        /// Collapsing both anchors to the parent's centre makes yOffset a plain distance from that
        /// centre and makes sizeDelta the button's real size, width × 62.
        /// </summary>
        private static Button AddOrnateMenuBtn(Transform parent, string label, float yOffset, bool primary, Action onClick, float width = 388f)
        {
            Button b = UiFactory.CreateOrnateButton("Btn_" + label, parent, label, primary, 21f, onClick, primary);
            var rt = b.GetComponent<RectTransform>();
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, yOffset);
            rt.sizeDelta = new Vector2(width, 62f);
            return b;
        }

        /// <summary>
        /// Pause is re-raised to last sibling before activation so it draws over whatever else the
        /// parent holds, then RESUME takes focus for keyboard or gamepad. Hiding leaves the sibling
        /// order alone.
        /// </summary>
        public void SetPauseVisible(bool visible)
        {
            if (_pauseRoot == null) return;
            if (visible)
                _pauseRoot.transform.SetAsLastSibling();
            _pauseRoot.SetActive(visible);
            if (visible && _resumeBtn != null)
                UiFactory.SelectFirstInteractable(_resumeBtn.gameObject);
        }

        /// <summary>Unified end-of-run summary. Milestone wins reuse Victory framing; deaths reuse Defeat framing.</summary>
        public void ShowSummary(bool victoryMilestone, int wave, int kills, float durationSec, int level, int itemsCount)
        {
            // Returns silently when Build has not run.
            if (_summaryRoot == null) return;
            _summaryTitle.text = victoryMilestone ? "VICTORY — WAVE 20 CLEARED!" : "DEFEATED IN THE RIFT";
            if (victoryMilestone)
            {
                UiTheme.ApplyEngravedSerifStyle(_summaryTitle, true, false);
            }
            else
            {
                UiTheme.ApplyEngravedSerifStyle(_summaryTitle, false, false);
                _summaryTitle.color = ArtBible.DangerRed;
                _summaryTitle.characterSpacing = 2.6f;
            }

            // Minutes are not capped at 59: 125.7 s gives m = 2, s = 5, shown "02:05"; 3725 s
            // shows "62:05".
            int m = Mathf.FloorToInt(durationSec / 60f);
            int s = Mathf.FloorToInt(durationSec % 60f);
            // Item count is shown against a fixed 6; the colour and bold tags are TextMeshPro rich
            // text.
            _summaryBody.text =
                $"Wave Reached:  <color=#F0CE7A><b>{wave}</b></color>\n" +
                $"Enemies Slain:  <color=#F0CE7A><b>{kills}</b></color>\n" +
                $"Champion Level:  <color=#E5CB91><b>{level}</b></color>    •    Items:  <color=#F0CE7A><b>{itemsCount}/6</b></color>\n" +
                $"Run Duration:  <color=#F3E7CC><b>{m:00}:{s:00}</b></color>";

            // On defeat the continue button is hidden and left out of the list, so navigation
            // starts at PLAY AGAIN. The list is rebuilt on each call, so links follow the current
            // outcome.
            _continueEndlessBtn.gameObject.SetActive(victoryMilestone);
            var ordered = new System.Collections.Generic.List<Selectable>(3);
            if (victoryMilestone)
                ordered.Add(_continueEndlessBtn);
            ordered.Add(_playAgainBtn);
            ordered.Add(_summaryMenuBtn);
            UiFactory.WireVerticalNavigation(ordered, true);

            // Raised, then activated, then focused: CONTINUE ENDLESS on victory, PLAY AGAIN on
            // defeat.
            _summaryRoot.transform.SetAsLastSibling();
            _summaryRoot.SetActive(true);
            UiFactory.SelectFirstInteractable(victoryMilestone ? _continueEndlessBtn.gameObject : _playAgainBtn.gameObject);
        }

        public void HideSummary()
        {
            // Only deactivates; selection and navigation links stay as ShowSummary left them.
            if (_summaryRoot != null) _summaryRoot.SetActive(false);
        }
    }
}
