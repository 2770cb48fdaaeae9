/*
 * Builds the pause and summary UI on a root canvas, then checks that its visible buttons carry the
 * expected labels and that clicking RESUME calls the resume callback passed to Build.
 */
using System.Linq;
using MellaLix.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace MellaLix.Tests.Game
{
    public class UiKitTests
    {
        [Fact]
        public void PausePanelIsBuiltWithLabelledButtonsAndResumeRuns()
        {
            TestHost.BootEmpty();
            Canvas canvas = UiFactory.CreateRootCanvas("Hud", 10);
            var ui = canvas.gameObject.AddComponent<PauseAndSummaryUI>();
            int resumed = 0;
            // Only the first callback, the resume action, counts its calls; the other four do
            // nothing.
            ui.Build(canvas.transform, () => resumed++, () => { }, () => { }, () => { }, () => { });
            ui.SetPauseVisible(true);

            // Buttons are keyed by the text of their child label, so two visible buttons with the
            // same label would make ToDictionary throw.
            var labels = canvas.GetComponentsInChildren<Button>(false)
                .ToDictionary(b => b.GetComponentInChildren<TextMeshProUGUI>().text, b => b);
            Assert.Contains("RESUME", labels.Keys);
            Assert.Contains("MAIN MENU", labels.Keys);
            // The root canvas rect is checked to be 1920 wide.
            Assert.Equal(1920f, ((RectTransform)canvas.transform).rect.width);

            PointerSimulator.Click(labels["RESUME"].gameObject);
            Assert.Equal(1, resumed);
        }
    }
}
