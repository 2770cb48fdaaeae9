/*
 * Tests for the settings, stats and skin-progression runtimes and for the input router, run
 * against a booted engine host. Each test starts with TestHost.BootEmpty(); calling it again with
 * freshHome: false acts as a restart over the same save folder, so anything read afterwards must
 * have come back from the files written before. The skin tests depend on call order: a run is
 * bracketed by NotifyNewRunStarted and NotifyRunEnded, and waves cleared in between count toward
 * an unlock. The input tests set key and mouse state through InputHost, then step frames through
 * EngineHost so the router can read that state.
 */
using System.IO;
using MellaLix.Core;
using MellaLix.Core.Redemption;
using MellaLix.Persistence;
using MellaLix.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MellaLix.Tests.Game
{
    public class SavesRuntimeTests
    {
        [Fact]
        public void SettingsApplySaveAndLoadBackAfterARestart()
        {
            TestHost.BootEmpty();
            SettingsData applied = null;
            // The handler keeps the object the event passes, so the next assert can compare
            // identity.
            SettingsRuntime.OnSettingsApplied += s => applied = s;
            var edit = SettingsRuntime.Settings;
            edit.MasterVolume = 0.3f;
            edit.ShowMinimap = false;
            SettingsRuntime.ApplyAndSave(edit);
            // Assert.Same checks that the event delivers the very object passed to ApplyAndSave,
            // not a copy of it.
            Assert.Same(edit, applied);
            Assert.True(File.Exists(TestHost.SaveFile("settings.json")));

            TestHost.BootEmpty(freshHome: false);
            Assert.Equal(0.3f, SettingsRuntime.Settings.MasterVolume);
            Assert.False(SettingsRuntime.Settings.ShowMinimap);
            // The reset returns ShowMinimap true while the saved value is false, so a reset cannot
            // have simply re-read the saved file.
            Assert.True(SettingsRuntime.ResetToDefaults().ShowMinimap);
        }

        [Fact]
        public void RunsAreCountedInStatsJson()
        {
            TestHost.BootEmpty();
            // Two runs with waves 7 and 4 and kills 40 and 10 must come back as 2 runs, best wave
            // max(7, 4) = 7 and total kills 40 + 10 = 50.
            SettingsRuntime.RecordRunAndSave(7, 40, 300f);
            SettingsRuntime.RecordRunAndSave(4, 10, 100f);
            TestHost.BootEmpty(freshHome: false);
            Assert.Equal(2, SettingsRuntime.Stats.TotalRuns);
            Assert.Equal(7, SettingsRuntime.Stats.BestWave);
            Assert.Equal(50, SettingsRuntime.Stats.TotalKills);

            // A stats file that can't be read once (here locked by another writer) is read again
            // before the next run is saved, so the saved totals are kept.
            TestHost.BootEmpty(freshHome: false);
            // FileShare.None keeps the file locked for the whole block, so the read inside it
            // fails and the stats show zero runs.
            using (new FileStream(SettingsRuntime.StatsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal(0, SettingsRuntime.Stats.TotalRuns);
            }
            SettingsRuntime.RecordRunAndSave(3, 5, 50f);
            TestHost.BootEmpty(freshHome: false);
            // Three runs means the two saved runs plus this one, so the earlier totals were not
            // replaced by the zeroed values read under the lock.
            Assert.Equal(3, SettingsRuntime.Stats.TotalRuns);
        }

        [Fact]
        public void RedeemUnlocksAndEquipIsSavedButLockedSkinsAreRefused()
        {
            TestHost.BootEmpty();
            // Before any code is redeemed, the skin is locked, so selecting it is refused.
            Assert.False(SkinProgressionRuntime.TrySelectSkin("vex_surprise_party"));
            Assert.Equal(RedeemStatus.EmptyCode, SkinProgressionRuntime.RedeemCode("").Status);
            Assert.True(SkinProgressionRuntime.RedeemCode(LocalRewardCodeBackend.AuthorizedSurprisePartyCode).Succeeded);
            // Redeeming the same code a second time reports AlreadyRedeemed rather than a second
            // success.
            Assert.Equal(RedeemStatus.AlreadyRedeemed, SkinProgressionRuntime.RedeemCode(LocalRewardCodeBackend.AuthorizedSurprisePartyCode).Status);
            Assert.True(SkinProgressionRuntime.TrySelectSkin("vex_surprise_party"));
            // Unlocking one skin leaves the others locked.
            Assert.False(SkinProgressionRuntime.TrySelectSkin("vex_dawnbringer"));

            TestHost.BootEmpty(freshHome: false);
            // The selection written by TrySelectSkin is the one still in effect after the restart.
            Assert.Equal("vex_surprise_party", SkinProgressionRuntime.GetEffectiveSelectedSkinId());
        }

        [Fact]
        public void ClearingTwentyFiveWavesInOneRunUnlocksEmpyrean()
        {
            TestHost.BootEmpty();
            SkinProgressionRuntime.NotifyNewRunStarted();
            // Clearing waves 1 to 24 returns null for every wave, so no unlock happens before the
            // 25th.
            for (int w = 1; w <= 24; w++) Assert.Null(SkinProgressionRuntime.NotifyWaveCleared(w));
            // The count is per run: 24 waves here plus 24 in the next run would pass 25 if it
            // carried over, yet the unlock only comes on wave 25 of the second run.
            SkinProgressionRuntime.NotifyRunEnded();
            SkinProgressionRuntime.NotifyNewRunStarted();
            for (int w = 1; w < 25; w++) SkinProgressionRuntime.NotifyWaveCleared(w);
            var unlocked = SkinProgressionRuntime.NotifyWaveCleared(25);
            Assert.Equal("vex_empyrean", unlocked.SkinId);

            TestHost.BootEmpty(freshHome: false);
            // The unlock is persisted, so it is still present after the restart.
            Assert.True(SkinProgressionRuntime.Data.HasUnlockedSkin("vex_empyrean"));
        }
    }

    public class InputRouterTests
    {
        [Fact]
        public void ReboundKeysDriveMovementAndSpells()
        {
            TestHost.BootEmpty();
            var settings = SettingsData.CreateDefault(false);
            Assert.True(KeybindProfile.RebindPrimary(settings.Keybinds, GameActionId.MoveUp, "Key:I", out _));
            var router = new GameObject("Router").AddComponent<PlayerInputRouter>();
            router.ApplySettings(settings);
            int spell = -1;
            // The handler records the slot index of the last spell pressed; -1 means no spell
            // press was seen.
            router.OnSpellPressed += (slot, _) => spell = slot;

            InputHost.SetKey(Key.I, true);
            // Two frames are stepped so the router has read the held key before MoveInput is
            // checked.
            EngineHost.RunFrames(2);
            Assert.True(router.MoveInput.y > 0.5f);
            InputHost.SetKey(Key.I, false);
            InputHost.SetKey(Key.W, true);
            EngineHost.RunFrames(2);
            Assert.Equal(Vector2.zero, router.MoveInput);
            InputHost.SetKey(Key.W, false);

            InputHost.SetKey(Key.E, true);
            EngineHost.RunFrame();
            InputHost.SetKey(Key.E, false);
            // E is reported as spell slot 2.
            Assert.Equal(2, spell);
        }

        [Fact]
        public void CaptureTakesTheNextKeyOrMouseButtonAndEscapeCancels()
        {
            TestHost.BootEmpty();
            InputHost.SetKey(Key.G, true);
            EngineHost.RunFrame();
            // G was pressed on the frame just run, so capture returns it as the token "Key:G".
            Assert.True(PlayerInputRouter.TryCaptureNextBindableToken(out string token, out _));
            Assert.Equal("Key:G", token);
            EngineHost.RunFrame();
            // G is still held on this frame, but it is no longer a new press, so nothing is
            // captured and nothing is cancelled either.
            Assert.False(PlayerInputRouter.TryCaptureNextBindableToken(out _, out bool cancelled));
            Assert.False(cancelled);

            InputHost.SetMouseButton(1, true);
            EngineHost.RunFrame();
            Assert.True(PlayerInputRouter.TryCaptureNextBindableToken(out token, out _));
            // Mouse button 1 is captured as "Mouse:Right".
            Assert.Equal("Mouse:Right", token);

            InputHost.SetKey(Key.Escape, true);
            EngineHost.RunFrame();
            Assert.False(PlayerInputRouter.TryCaptureNextBindableToken(out token, out cancelled));
            // Escape does not become a token; it reports cancelled instead.
            Assert.True(cancelled);
        }
    }
}
