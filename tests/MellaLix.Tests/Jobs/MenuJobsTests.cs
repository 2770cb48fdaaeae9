/*
 * Drives the main menu end to end by passing scripted command strings to GameSession.Do: clicking
 * named buttons, pressing or holding keys, moving the mouse, typing, and stepping frames. Each
 * test then asserts on the text GameSession.Screen returns, on live scene objects, or on the JSON
 * save files read through TestHost.SaveFile. Most tests start with "-batchmode", which lands
 * directly on the title buttons. StartPastSplash starts without it, so the splash is shown and
 * must be stepped past first. The save and rebind tests write state in one session and check it
 * after GameSession.Restart, so they depend on that call order.
 */
using System.Collections.Generic;
using System.IO;
using MellaLix.Core;
using MellaLix.Core.Redemption;
using MellaLix.Game;
using MellaLix.PlayerHost;
using MellaLix.Persistence;
using MellaLix.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MellaLix.Tests.Jobs
{
    public class MenuJobsTests
    {
        /// <summary>
        /// These are the settings tabs in the order S1 visits them; each string is also the label
        /// its tab button is clicked by.
        /// </summary>
        private static readonly string[] TabNames = { "GAMEPLAY", "GRAPHICS", "AUDIO", "CONTROLS", "TOUCH", "REDEEM" };

        /// <summary>A start outside batch mode (saves are written there), past the splash.</summary>
        private static void StartPastSplash(bool restart = false)
        {
            // S2 and P pass restart: true after saving, so the second session shows whether the
            // saves are read back.
            if (restart) GameSession.Restart(); else GameSession.Start();
            // Escape is pressed only after 40 frames. M1 shows that an earlier press falls inside
            // the splash lock-out and leaves the splash up; the 35 frames after let the title
            // buttons appear.
            GameSession.Do("frames 40", "press Escape", "frames 35");
        }

        /// <summary>
        /// Returns the whole file text, which tests search for substrings or parse back with
        /// JsonUtility.
        /// </summary>
        private static string Save(string name) => File.ReadAllText(TestHost.SaveFile(name));

        [Fact]
        public void M0_BootShowsTitleButtonsAndRecordBar()
        {
            GameSession.Start("-batchmode");
            string screen = GameSession.Screen();
            // On a fresh home the record bar reads all zeros. P checks the same bar after one
            // recorded run.
            foreach (string s in new[] { "SUMMONER'S SHADOW", "[PLAY]", "[SKINS]", "[SETTINGS]", "[QUIT]", "BEST WAVE 0  •  0 SLAIN  •  0 RUNS" })
                Assert.Contains(s, screen);
            // The showcase runs a small fight behind the title: after 120 frames its horde must
            // have active units and its player must have moved.
            MenuCombatShowcase showcase = Object.FindAnyObjectByType<MenuCombatShowcase>();
            Vector3 start = showcase.Player.transform.position;
            GameSession.Do("frames 120");
            Assert.True(showcase.Horde.Sim.ActiveCount > 0);
            Assert.NotEqual(start, showcase.Player.transform.position);
        }

        [Fact]
        public void M1_SplashIsSkippedByEnterAfterItsLockOutWithoutStartingTheGame()
        {
            GameSession.Start();
            Assert.Contains("canvas ZalvoFenSplashCanvas", GameSession.Screen());
            // This Enter lands inside the lock-out, so the splash is still up 40 frames later;
            // only the second Enter dismisses it and leaves PLAY selected.
            GameSession.Do("press Enter", "frames 40");
            Assert.Contains("canvas ZalvoFenSplashCanvas", GameSession.Screen());
            GameSession.Do("press Enter", "frames 35");
            Assert.DoesNotContain("ZalvoFenSplashCanvas", GameSession.Screen());
            Assert.Contains("[PLAY] (selected)", GameSession.Screen());
        }

        [Fact]
        public void M2_PlayLoadsTheArena()
        {
            GameSession.StartArena();
            Assert.Equal("Arena_SummonersRift", SceneManager.GetActiveScene().name);
            Assert.Contains("WAVE 1", GameSession.Screen());
        }

        [Fact]
        public void M3_SkinsGalleryBrowsesTurnsPreviewsAndEquips()
        {
            GameSession.Start("-batchmode");
            // The code is redeemed before browsing so that the third skin reached shows as
            // unlocked; in the locked-skin test the same step shows the REDEEM hint instead.
            SkinProgressionRuntime.RedeemCode(LocalRewardCodeBackend.AuthorizedSurprisePartyCode);
            GameSession.Do("click SKINS", "frames 2");
            Assert.Contains("CLASSIC VEX", GameSession.Screen());
            // RightArrow and D both step forward one skin: classic, then Empyrean, then the
            // redeemed skin.
            GameSession.Do("press RightArrow", "frames 1");
            Assert.Contains("EMPYREAN VEX", GameSession.Screen());
            GameSession.Do("press D", "frames 1");
            Assert.Contains("Unlocked  •  Ready to equip", GameSession.Screen());

            SkinsGalleryStage stage = Object.FindAnyObjectByType<MainMenuController>().SkinsGalleryUi.Stage;
            Transform turntable = GameObject.Find("VexGalleryPreviewActor").transform.parent;
            Quaternion before = turntable.localRotation;
            // A left-button drag of 200 pixels to the right over the preview must turn its parent
            // turntable by more than 30 degrees once 30 frames have passed.
            GameSession.Do("mouse 670 620", "mousedown left", "frames 1", "mouse 870 620", "frames 1", "mouseup left", "frames 30");
            Assert.True(Quaternion.Angle(before, turntable.localRotation) > 30f);
            GameSession.Do("click RECALL", "frames 2");
            Assert.True(stage.IsRecallPreviewActive);

            GameSession.Do("click EQUIP", "frames 1");
            Assert.Contains("Currently equipped for Vex", GameSession.Screen());
            // Equipping writes the chosen skin id to skins_progression.json at once, before the
            // menu is left.
            Assert.Contains("\"SelectedVexSkinId\": \"vex_surprise_party\"", Save("skins_progression.json"));
            // Leaving the gallery with Escape returns to the title with SKINS still selected.
            GameSession.Do("press Escape", "frames 2");
            Assert.Contains("[SKINS] (selected)", GameSession.Screen());
        }

        [Fact]
        public void M4_SettingsOpensFromTheRowAndTheGearAndEscapeClosesIt()
        {
            GameSession.Start("-batchmode");
            GameSession.Do("click SETTINGS", "frames 2");
            Assert.Contains("[GAMEPLAY]", GameSession.Screen());
            GameSession.Do("press Escape", "frames 1");
            Assert.DoesNotContain("[GAMEPLAY]", GameSession.Screen());
            // The gear icon opens the same settings panel, and the title buttons are hidden while
            // it is open.
            GameSession.Do("click TopRightSettingsIconBtn", "frames 2");
            Assert.Contains("[GAMEPLAY]", GameSession.Screen());
            Assert.DoesNotContain("[PLAY]", GameSession.Screen());
        }

        [Fact]
        public void M5_QuitEndsTheGame()
        {
            GameSession.Start("-batchmode");
            GameSession.Do("click QUIT");
            Assert.True(EngineHost.QuitRequested);
        }

        [Fact]
        public void M6_RedeemedCodeUnlocksSurprisePartyAndIsSaved()
        {
            GameSession.Start("-batchmode");
            // Typing the code into the focused field is enough to redeem it; no redeem button is
            // clicked before the message is checked.
            GameSession.Do("click SETTINGS", "frames 2", "click REDEEM", "frames 12", "click RedeemCodeField", "type ZalvoFenBirth", "frames 1");
            Assert.Contains("Code redeemed! Surprise Party Vex unlocked.", GameSession.Screen());
            Assert.Contains("vex_surprise_party", Save("skins_progression.json"));
        }

        [Fact]
        public void S1_EverySettingIsChangedAppliedSavedResetAndTakenInARun()
        {
            StartPastSplash();
            GameSession.Do("click SETTINGS", "frames 2");
            // The settings are serialized before any change, so the RESET check below can compare
            // whole JSON strings.
            string defaults = JsonUtility.ToJson(SettingsRuntime.Settings);
            var unchanged = new List<string>();
            int clicked = 0;
            foreach (string tab in TabNames)
            {
                GameSession.Do("click " + tab);
                var controls = new List<string>();
                // Only Dec_ and Toggle_ buttons on the open tab are gathered. Each is clicked once
                // and applied, and it is flagged if the serialized settings stay the same; across
                // the six tabs there must be exactly 34.
                foreach (UnityEngine.UI.Button b in Object.FindObjectsByType<UnityEngine.UI.Button>())
                    if (b.name.StartsWith("Dec_") || b.name.StartsWith("Toggle_")) controls.Add(b.name);
                foreach (string control in controls)
                {
                    string before = JsonUtility.ToJson(SettingsRuntime.Settings);
                    GameSession.Do("click " + control, "click APPLY");
                    clicked++;
                    if (JsonUtility.ToJson(SettingsRuntime.Settings) == before) unchanged.Add(control);
                }
            }
            Assert.Equal(34, clicked);
            Assert.Empty(unchanged);
            Assert.Contains("Settings applied.", GameSession.Screen());
            // The single click on the perf-HUD toggle leaves it on in the saved file.
            Assert.True(JsonUtility.FromJson<SettingsData>(Save("settings.json")).ShowPerfHud);

            GameSession.Do("click RESET");
            Assert.Contains("Defaults restored.", GameSession.Screen());
            // The saved file is parsed and serialized again, so only values are compared and the
            // file's formatting does not matter.
            Assert.Equal(defaults, JsonUtility.ToJson(JsonUtility.FromJson<SettingsData>(Save("settings.json"))));

            // After the reset the HUD is off. Escape in the arena opens a menu with SETTINGS, and
            // turning the HUD on there must show the FPS readout during the run.
            GameSession.Do("press Escape", "click PLAY", "frames 90", "press Escape", "click SETTINGS", "click GAMEPLAY",
                "click Toggle_ShowPerfHud", "click APPLY", "frames 2");
            Assert.Contains("FPS:", GameSession.Screen());
        }

        [Fact]
        public void S2_ReboundKeyMovesThePlayerAfterRestart()
        {
            StartPastSplash();
            // Clicking a binding starts a capture, and the next key pressed becomes the new
            // primary key.
            GameSession.Do("click SETTINGS", "frames 2", "click CONTROLS", "frames 12", "click Primary_MoveUp", "frames 1", "press I", "frames 1");
            Assert.Contains("Move Up: I", GameSession.Screen());
            GameSession.Do("click APPLY");

            // The restart shows that the applied binding was saved and is loaded again.
            StartPastSplash(restart: true);
            GameSession.Do("click PLAY", "frames 90");
            Transform player = Object.FindAnyObjectByType<ArenaGameDirector>().Player.transform;
            Vector3 start = player.position;
            GameSession.Do("hold W 20");
            Assert.True(Vector3.Distance(start, player.position) < 0.01f);
            GameSession.Do("hold I 20");
            Assert.True(player.position.z - start.z > 1f);
        }

        [Fact]
        public void S3_KeyLabelsFollowTheChosenKeyboardLayout()
        {
            GameSession.Start("-batchmode");
            // Two steps up the layout setting reach AZERTY, and the key labels follow it: Move Up
            // shows Z and Move Left shows Q.
            GameSession.Do("click SETTINGS", "frames 2", "click CONTROLS", "frames 12", "click Inc_KeyboardLayoutMode", "click Inc_KeyboardLayoutMode");
            string screen = GameSession.Screen();
            Assert.Contains("AZERTY (FR / BE)", screen);
            // Carriage returns are removed so the multi-line label matches on any line-ending
            // style.
            Assert.Contains("Move Up\n  [Z]", screen.Replace("\r", ""));
            Assert.Contains("Move Left\n  [Q]", screen.Replace("\r", ""));
        }

        [Fact]
        public void P_SavesAreReadBackAtTheNextStart()
        {
            StartPastSplash();
            GameSession.Do("click SETTINGS", "frames 2", "click GAMEPLAY", "frames 12", "click Toggle_ShowDamageNumbers", "click APPLY", "click BACK");
            SkinProgressionRuntime.RedeemCode(LocalRewardCodeBackend.AuthorizedSurprisePartyCode);
            SkinProgressionRuntime.TrySelectSkin("vex_surprise_party");
            // The run reaches wave 7 with 12 slain. The restart then shows these values and a run
            // count of 1, while the third argument is not shown on the title.
            SettingsRuntime.RecordRunAndSave(7, 12, 60f);
            foreach (string f in new[] { "settings.json", "stats.json", "skins_progression.json" })
                Assert.True(File.Exists(TestHost.SaveFile(f)), f);

            StartPastSplash(restart: true);
            Assert.Contains("BEST WAVE 7  •  12 SLAIN  •  1 RUNS", GameSession.Screen());
            GameSession.Do("click SETTINGS", "frames 2", "click GAMEPLAY", "frames 12");
            Assert.Contains("Damage Numbers\n  [OFF]", GameSession.Screen().Replace("\r", ""));
            GameSession.Do("click BACK", "click SKINS", "frames 2");
            Assert.Contains("[SURPRISE PARTY VEX EQUIPPED]", GameSession.Screen());
        }

        // ── Error paths ─────────────────────────────────────────────────

        [Fact]
        public void Settings_EscapeCancelsACaptureOrLeavesTheCodeFieldBeforeItCloses()
        {
            GameSession.Start("-batchmode");
            // Escape during a capture only cancels it, and Move Up keeps W.
            GameSession.Do("click SETTINGS", "frames 2", "click CONTROLS", "frames 12", "click Primary_MoveUp", "frames 1", "press Escape", "frames 1");
            Assert.Contains("Rebind cancelled.", GameSession.Screen());
            Assert.Contains("Move Up\n  [W]", GameSession.Screen().Replace("\r", ""));

            // The first Escape only takes the focus from the code field, so the REDEEM tab stays
            // open and typing reports no focused field. The second Escape closes settings.
            GameSession.Do("click REDEEM", "frames 12", "click RedeemCodeField", "frames 1", "press Escape", "frames 1");
            Assert.Contains("[REDEEM]", GameSession.Screen());
            Assert.Contains("no input field has the focus", GameSession.Do("type ZalvoFenBirth"));
            GameSession.Do("press Escape", "frames 1");
            Assert.Contains("[PLAY]", GameSession.Screen());
        }

        [Fact]
        public void Redeem_EmptyInvalidAndRepeatedCodesShowTheirMessages()
        {
            GameSession.Start("-batchmode");
            // Submitting with an empty field gives the empty-code message instead of an
            // invalid-code one.
            GameSession.Do("click SETTINGS", "frames 2", "click REDEEM", "frames 12", "click RedeemButton");
            Assert.Contains("Please enter a reward code.", GameSession.Screen());
            GameSession.Do("click RedeemCodeField", "type NotACode");
            Assert.Contains("Invalid code. Please check the code and try again.", GameSession.Screen());
            // A rejected code stays in the field.
            Assert.Contains("NotACode", GameSession.Screen());

            MainMenuController menu = Object.FindAnyObjectByType<MainMenuController>();
            Assert.True(menu.SettingsUi.SubmitRedeemCodeForTest("ZalvoFenBirth").Succeeded);
            // The code with surrounding spaces and in lower case is matched as the code already
            // redeemed, so input is compared after trimming and regardless of case.
            Assert.Equal(RedeemStatus.AlreadyRedeemed, menu.SettingsUi.SubmitRedeemCodeForTest(" zalvofenbirth ").Status);
            Assert.Contains("Code already redeemed — Surprise Party Vex is already unlocked.", GameSession.Screen());
        }

        [Fact]
        public void Skins_LockedSkinShowsWhyAndRefusesToEquip()
        {
            GameSession.Start("-batchmode");
            GameSession.Do("click SKINS", "frames 2", "press D", "frames 1");
            // The Empyrean skin stays locked until 25 waves are cleared in one run, and its equip
            // button is disabled.
            Assert.Contains("Clear 25 waves in a single run", GameSession.Screen());
            Assert.Contains("[LOCKED] (disabled)", GameSession.Screen());
            GameSession.Do("press D", "frames 1");
            Assert.Contains("Open SETTINGS  →  REDEEM", GameSession.Screen());
            // The locked redeem-only skin refuses to equip even when called directly, and the
            // effective selection stays on the classic skin.
            Assert.False(Object.FindAnyObjectByType<MainMenuController>().SkinsGalleryUi.TryEquipFocusedSkin());
            Assert.Equal("vex_classic", SkinProgressionRuntime.GetEffectiveSelectedSkinId());
        }

        [Fact]
        public void Rebind_PrimaryConflictSwapsAndASecondaryOnAnotherPrimaryIsRefused()
        {
            GameSession.Start("-batchmode");
            GameSession.Do("click SETTINGS", "frames 2", "click CONTROLS", "frames 12", "click Primary_MoveUp", "frames 1", "press S", "frames 1");
            string screen = GameSession.Screen().Replace("\r", "");
            // Taking a key already bound as another action's primary swaps the two: Move Down gets
            // W.
            Assert.Contains("Move Up: S (swapped with Move Down)", screen);
            Assert.Contains("Move Down\n  [W]", screen);
            GameSession.Do("click Secondary_Dash", "frames 1", "press Q", "frames 1");
            // A secondary key that is another action's primary is refused with a message naming
            // that action.
            Assert.Contains("Q is the primary key of Spell Q", GameSession.Screen());
        }

        [Fact]
        public void Quit_IsHiddenOnTheMobileLayout()
        {
            GameSession.Start("-batchmode");
            // Turning on touch controls switches to the mobile layout, where QUIT is not shown,
            // and Do reports nothing to click for it.
            GameSession.Do("click SETTINGS", "frames 2", "click TOUCH", "frames 12", "click Toggle_ShowTouchControls", "click APPLY", "click BACK", "frames 1");
            Assert.DoesNotContain("[QUIT]", GameSession.Screen());
            Assert.Contains("nothing to click", GameSession.Do("click QUIT"));
        }
    }
}
