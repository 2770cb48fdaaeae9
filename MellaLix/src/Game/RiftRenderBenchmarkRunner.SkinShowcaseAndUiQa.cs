/*
 * Runs two scripted QA passes for the benchmark runner and holds fixed camera and spawn presets.
 * The skin showcase coroutine freezes the arena and parks the player at the map origin. It then
 * applies each listed skin, captures stills from three framings, and switches skins twice more
 * with asset unloads and GC to sample loader and memory counts. The UI QA coroutine uses an
 * isolated skin-progression save to walk the main menu, skins gallery and redeem tab, then loads
 * the arena for HUD shots. Both write screenshots and a JSON report under _cfg.OutputDir through
 * CaptureFramebufferPng.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MellaLix.Core;
using MellaLix.Core.Skins;
using MellaLix.Core.Redemption;
using MellaLix.Player;
using MellaLix.VFX;
using MellaLix.UI;
using MellaLix.Persistence;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Six camera framings addressed by name. ShotA_MidLane and ShotHUD_MidLane share the same
        /// focus, angles, distance and FOV and differ only in ShowHud, so the pair isolates the
        /// HUD's cost or look at one framing.
        /// </summary>
        public static readonly CameraBookmark[] CanonicalBookmarks =
        {
            new CameraBookmark { Name = "ShotA_MidLane", FocusXZ = Vector2.zero, PitchDeg = 56f, YawDeg = 15f, Distance = 22f, FovDeg = 38f, ShowHud = false },
            new CameraBookmark { Name = "ShotHUD_MidLane", FocusXZ = Vector2.zero, PitchDeg = 56f, YawDeg = 15f, Distance = 22f, FovDeg = 38f, ShowHud = true },
            new CameraBookmark { Name = "ShotB_TurretCliffs", FocusXZ = new Vector2(15.5f, 12.5f), PitchDeg = 56f, YawDeg = 15f, Distance = 22f, FovDeg = 38f, ShowHud = false },
            new CameraBookmark { Name = "ShotB2_RiverBank", FocusXZ = new Vector2(-14f, 13.5f), PitchDeg = 56f, YawDeg = 15f, Distance = 22f, FovDeg = 38f, ShowHud = false },
            new CameraBookmark { Name = "ShotC_CloseUp", FocusXZ = new Vector2(0.4f, 0.4f), PitchDeg = 48f, YawDeg = 18f, Distance = 11.2f, FovDeg = 36f, ShowHud = false },
            new CameraBookmark { Name = "ShotD_ObliqueGround", FocusXZ = new Vector2(6f, 5.5f), PitchDeg = 28f, YawDeg = 38f, Distance = 14.5f, FovDeg = 38f, ShowHud = false },
        };

        private float _qaSavedTimeScale = 1f;

        /// <summary>
        /// Must start with the arena already loaded. The skin loop captures 15 stills, five skins
        /// by three views, and adds one report entry per skin. The two switch cycles then add 10
        /// samples to report.switchCycles.
        /// </summary>
        private IEnumerator RunVexSkinShowcaseCoroutine(ArenaGameDirector director, ArenaMapData mapData,
            RiftAtmosphereController atmo, RiftChunkCuller culler, RiftFogOfWarRenderer fow, Camera cam,
            CameraRigController camRig, GameObject hudCanvas)
        {
            string stillsDir = Path.Combine(_cfg.OutputDir, "stills");
            // CreateDirectory does nothing if the folder already exists, so reruns reuse it.
            Directory.CreateDirectory(stillsDir);

            // A negative configured freeze time falls back to 12 seconds. Zero or any positive
            // value is used as given: -1 gives 12, and 0 stays 0.
            float freeze = _cfg.QaFreezeTimeSec >= 0f ? _cfg.QaFreezeTimeSec : 12f;
            SuspendAmbientAndDynamicWorldForQa(director, atmo, true, RiftLocalLightEvalMode.FrozenPhase, freeze);
            EnableQa0TimeFreeze(freeze, true);
            // Director, horde and player are disabled after the freeze so their updates cannot
            // move the player or change the scene between captures. The camera rig is disabled so
            // that only ApplyFocusPointCamera places the camera.
            director.enabled = false;
            director.Horde.enabled = false;
            director.Player.enabled = false;
            if (camRig != null) camRig.enabled = false;
            if (hudCanvas != null) hudCanvas.SetActive(false);
            // The horde starts a fresh run and its health bars are hidden, so every still starts
            // from the same horde state.
            director.Horde.StartNewRun();
            director.Horde.HealthBars?.HideAll();
            // Fog of war is cleared, its renderer disabled and the global _RiftFowParams zeroed,
            // so no fog masks the character.
            ClearFowBrushFadeForQa(fow);
            if (fow != null) fow.enabled = false;
            Shader.SetGlobalVector("_RiftFowParams", Vector4.zero);
            if (atmo != null)
                atmo.ForcePreview(0.42f, RiftWeatherKind.Clear, 0f, 0f, true);
            // The player stands at the map origin at the sampled ground height, facing yaw 180.
            // The view look-at heights below are offsets from this gy.
            float gy = SampleY(mapData, Vector2.zero);
            director.Player.transform.position = new Vector3(0f, gy, 0f);
            director.Player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            director.Player.UpdateContactShadowGrounding();

            VexSkinBinding binding = director.Player.SkinBinding;
            RiftAmbientLifeSystem ambientLife = atmo != null ? ResolveAmbientLifeSystem(atmo) : null;
            // The order of skinIds and views fixes the still names: the first capture is
            // vex_classic_FullMoba.png, and ShadowClose uses a yaw of 158 to look from the other
            // side.
            string[] skinIds = { "vex_classic", "vex_dawnbringer", "vex_empyrean", "vex_stargazer",
                "vex_surprise_party" };
            (string Name, Vector3 LookAt, float Pitch, float Yaw, float Distance, float Fov)[] views =
            {
                ("FullMoba", new Vector3(0f, gy + 0.34f, 0.4f), 48f, 18f, 5.8f, 36f),
                ("FrontClose", new Vector3(0f, gy + 0.78f, 0.02f), 20f, 16f, 2.95f, 34f),
                ("ShadowClose", new Vector3(0f, gy + 0.32f, 0.68f), 46f, 158f, 3.55f, 34f),
            };

            // Screen size and the SRP batcher flag are read once, before any capture.
            SkinShowcaseReport report = new()
            {
                stageTag = _cfg.StageTag,
                freezeTimeSec = freeze,
                width = Screen.width,
                height = Screen.height,
                srpBatcherEnabled = GraphicsSettings.useScriptableRenderPipelineBatching,
            };
            for (int si = 0; si < skinIds.Length; si++)
            {
                string skinId = skinIds[si];
                // applied is false when there is no binding. The two empty frames let the new
                // skin's objects settle before the driver and renderer are read.
                bool applied = binding != null && binding.ApplySkinById(skinId, true, true);
                yield return null;
                yield return null;
                VexAnimationDriver driver = director.Player.AnimDriver;
                if (driver != null)
                {
                    // Ult, doom-ready and brush-stealth visuals are switched off so every skin is
                    // shot in the same plain state.
                    driver.SetUltVisualActive(false);
                    driver.SetDoomReadyVisual(false);
                    driver.SetBrushStealthVisual(false);
                }
                // The Idle_Loop clip is posed at a fixed 0.35, so each skin shows the same pose.
                PlayClipDeterministic(director.Player.gameObject, "Idle_Loop", 0.35f);
                director.Player.UpdateContactShadowGrounding();

                // Looks up the child named VexVisual, including inactive children, to find the
                // skinned mesh whose material count becomes submeshCount.
                Transform visual = director.Player.transform.Find("VexVisual");
                SkinnedMeshRenderer smr = visual != null ? visual.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
                // clipVal stays null without a driver. The report then stores -1 for
                // missingCriticalClips, which is kept apart from a real count of zero.
                SkinAnimationValidationReport clipVal = driver != null ? driver.ValidateGameplayClips(false) : null;
                SkinSubmeshBindingPlan subPlan = binding != null ? binding.LastAppliedSubmeshPlan : null;
                for (int vi = 0; vi < views.Length; vi++)
                {
                    (string Name, Vector3 LookAt, float Pitch, float Yaw, float Distance, float Fov) v = views[vi];
                    ApplyFocusPointCamera(cam, v.LookAt, v.Pitch, v.Yaw, v.Distance, v.Fov);
                    // Each view gets a culler refresh and a local-light evaluation centred on the
                    // look-at point's XZ. For FullMoba that is (0, 0.4).
                    if (culler != null) culler.ForceRefresh();
                    if (ambientLife != null && atmo != null)
                    {
                        Vector2 lf = new Vector2(v.LookAt.x, v.LookAt.z);
                        ambientLife.SetLocalLightFocusOverride(lf);
                        ambientLife.EvaluateLocalLightsNow(atmo.LastSample, lf);
                    }

                    // Five empty frames plus WaitForEndOfFrame give the new camera, culling and
                    // lights time to take effect before the framebuffer is read.
                    for (int hold = 0; hold < 5; hold++)
                        yield return null;
                    yield return new WaitForEndOfFrame();
                    string shotPath = Path.Combine(stillsDir, $"{skinId}_{v.Name}.png");
                    CaptureFramebufferPng(shotPath);
                }

                report.skins.Add(new SkinShowcaseEntryReport
                {
                    skinId = skinId,
                    appliedOk = applied,
                    mountedSkinId = binding != null ? binding.MountedSkinId : string.Empty,
                    submeshCount = smr != null && smr.sharedMaterials != null ? smr.sharedMaterials.Length : 0,
                    unknownSubmeshes = subPlan != null ? subPlan.UnknownEntries.Count : 0,
                    animationClipCount = clipVal != null ? clipVal.TotalSourceClips : 0,
                    missingCriticalClips = clipVal != null ? clipVal.MissingCriticalClips.Count : -1,
                    toonInkingTagged = smr != null && RiftToonInking.IsCharacterOutlineTagged(smr),
                    loadedLazyVisuals = SkinAssetLoader.LoadedLazyVisualCount,
                    trackedNormalRenderers = GlbGeometricNormalBuilder.TrackedRendererCount,
                    managedBytes = GC.GetTotalMemory(false),
                    unityAllocatedBytes = Profiler.GetTotalAllocatedMemoryLong(),
                });
            }

            // The sequence starts on a skin other than vex_surprise_party, the last one the
            // showcase applied, so the first step is a real switch. It ends on vex_classic, which
            // leaves Classic mounted after each cycle.
            string[] cycleSeq = {
                "vex_dawnbringer", "vex_empyrean", "vex_stargazer",
                "vex_surprise_party", "vex_classic",
            };
            for (int cycle = 1; cycle <= 2; cycle++)
            {
                for (int ci = 0; ci < cycleSeq.Length; ci++)
                {
                    string skinId = cycleSeq[ci];
                    // After each switch, unused assets are unloaded and awaited and then GC runs,
                    // so the sample reflects what the new skin still holds rather than garbage
                    // left from the old one.
                    binding?.ApplySkinById(skinId, true, true);
                    yield return Resources.UnloadUnusedAssets();
                    GC.Collect();
                    yield return null;
                    report.switchCycles.Add(new SkinSwitchCycleSample
                    {
                        cycle = cycle,
                        skinId = skinId,
                        loadedLazyVisuals = SkinAssetLoader.LoadedLazyVisualCount,
                        trackedNormalRenderers = GlbGeometricNormalBuilder.TrackedRendererCount,
                        cachedNormalMeshes = GlbGeometricNormalBuilder.CachedUniqueMeshCount,
                        managedBytes = GC.GetTotalMemory(false),
                        unityAllocatedBytes = Profiler.GetTotalAllocatedMemoryLong(),
                    });
                }
            }

            // Final counters are read after both cycles, with Classic mounted.
            report.finalLoadedLazyVisuals = SkinAssetLoader.LoadedLazyVisualCount;
            report.finalTrackedNormalRenderers = GlbGeometricNormalBuilder.TrackedRendererCount;
            report.finalCachedNormalMeshes = GlbGeometricNormalBuilder.CachedUniqueMeshCount;
            report.finalManagedBytes = GC.GetTotalMemory(false);
            report.finalUnityAllocatedBytes = Profiler.GetTotalAllocatedMemoryLong();
            string reportPath = Path.Combine(_cfg.OutputDir, "skin_showcase_report.json");
            // Overwrites any earlier report at the same path.
            File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
            Debug.Log($"[Step3SkinShowcase] COMPLETE -> {reportPath} (finalLazyLoaded={report.finalLoadedLazyVisuals}, trackedRenderers={report.finalTrackedNormalRenderers}, cachedMeshes={report.finalCachedNormalMeshes})");
        }

        private IEnumerator RunVexStep6UiQaCoroutine()
        {
            // Deletes any stale temp save before the isolated session begins on that path, so each
            // QA run starts from a fresh file.
            string tempSavePath = Path.Combine(_cfg.OutputDir, "_isolated_step6_uiqa_skins.json");
            if (File.Exists(tempSavePath)) File.Delete(tempSavePath);
            SkinProgressionRuntime.BeginIsolatedTestSession(tempSavePath, false);

            var report = new Step6UiQaReport();
            try
            {
                // Only in a standalone player that is not in batch mode: the window is set to the
                // target size, windowed. The loop waits at most 30 frames for Screen to report it
                // and carries on even if it never does.
                if (!Application.isEditor && !Application.isBatchMode)
                {
                    int qaW = _cfg.TargetWidth, qaH = _cfg.TargetHeight;
                    if (Screen.width != qaW || Screen.height != qaH || Screen.fullScreenMode != FullScreenMode.Windowed)
                    {
                        Screen.SetResolution(qaW, qaH, FullScreenMode.Windowed);
                        for (int resWait = 0; resWait < 30; resWait++)
                        {
                            yield return null;
                            if (Screen.width == qaW && Screen.height == qaH) break;
                        }
                    }
                }

                // 1) Start at main menu, with MenuCombatShowcase visible in the background.
                if (SceneManager.GetActiveScene().name != "MainMenu")
                {
                    // MainMenu is loaded only when it is not already the active scene.
                    AsyncOperation op0 = SceneManager.LoadSceneAsync("MainMenu", LoadSceneMode.Single);
                    while (op0 != null && !op0.isDone) yield return null;
                }

                MainMenuController menu = null;
                // Polls for up to 120 frames for a menu controller whose gallery and settings UIs
                // are both set. Only a missing controller ends the run.
                for (int i = 0; i < 120; i++)
                {
                    menu = FindAnyObjectByType<MainMenuController>();
                    if (menu != null && menu.SkinsGalleryUi != null && menu.SettingsUi != null) break;
                    yield return null;
                }
                if (menu == null)
                {
                    Debug.LogError("[Step6UiQa] MainMenuController not found.");
                    // yield break still runs the finally block, so the isolated session is ended
                    // and the temp save removed.
                    yield break;
                }

                // Finds and destroys the splash canvas once per frame over six frames, removing it
                // even if it appears after the first frame.
                for (int i = 0; i < 6; i++)
                {
                    var splash = GameObject.Find("ZalvoFenSplashCanvas");
                    if (splash != null) Destroy(splash);
                    yield return null;
                }

                MenuCombatShowcase showcase = FindAnyObjectByType<MenuCombatShowcase>();
                showcase?.RefreshActiveSkin();
                for (int i = 0; i < 18; i++) yield return null;
                yield return new WaitForEndOfFrame();
                CaptureStep6Shot("01_main_menu_with_skins_row.png", report);

                // 2-6) Open Skins gallery and focus each card for screenshots.
                menu.OpenSkinsGallery();
                for (int i = 0; i < 10; i++) yield return null;

                SkinsGalleryUI gallery = menu.SkinsGalleryUi;
                // The showcase is looked up again after the gallery opens. A missing showcase
                // counts as suspended.
                showcase = FindAnyObjectByType<MenuCombatShowcase>();
                report.cardCount = gallery.CardCount;
                report.mainMenuHiddenWhenSkinsOpen = !menu.IsMainMenuChromeVisible;
                report.showcaseSuspendedWhenSkinsOpen = showcase == null || showcase.IsSuspended;

                yield return new WaitForEndOfFrame();
                CaptureStep6Shot("02_skins_classic_equipped.png", report);

                gallery.FocusSkinById("vex_empyrean");
                bool empEquip = gallery.TryEquipFocusedSkin();
                report.empyreanRequirement = gallery.DisplayedRequirementText;
                report.empyreanProgress = gallery.DisplayedProgressText;
                for (int i = 0; i < 10; i++) yield return null;
                yield return new WaitForEndOfFrame();
                CaptureStep6Shot("03_skins_empyrean_locked_25waves.png", report);

                gallery.FocusSkinById("vex_surprise_party");
                bool spEquip = gallery.TryEquipFocusedSkin();
                report.surpriseLockedRequirement = gallery.DisplayedRequirementText;
                for (int i = 0; i < 10; i++) yield return null;
                yield return new WaitForEndOfFrame();
                CaptureStep6Shot("04_skins_surprise_party_locked_code.png", report);

                gallery.FocusSkinById("vex_dawnbringer");
                bool dbEquip = gallery.TryEquipFocusedSkin();
                report.dawnbringerRequirement = gallery.DisplayedRequirementText;
                for (int i = 0; i < 10; i++) yield return null;
                yield return new WaitForEndOfFrame();
                CaptureStep6Shot("05_skins_dawnbringer_future_mp.png", report);

                gallery.FocusSkinById("vex_stargazer");
                bool sgEquip = gallery.TryEquipFocusedSkin();
                report.stargazerRequirement = gallery.DisplayedRequirementText;
                for (int i = 0; i < 10; i++) yield return null;
                yield return new WaitForEndOfFrame();
                CaptureStep6Shot("06_skins_stargazer_future_mp.png", report);

                report.lockedEquipBlockedForAllFour = !empEquip && !spEquip && !dbEquip && !sgEquip;

                gallery.Close();
                for (int i = 0; i < 6; i++) yield return null;

                // 7) Options > Redeem, type ZalvoFenBirth via real submit path.
                menu.OpenSettings();
                menu.SettingsUi.SelectRedeemTab();
                for (int i = 0; i < 6; i++) yield return null;
                // The redeem code goes through the settings UI's submit path, not straight into
                // the progression data.
                RedeemResult rr = menu.SettingsUi.SubmitRedeemCodeForTest("ZalvoFenBirth");
                report.redeemSuccess = rr.Succeeded;
                for (int i = 0; i < 8; i++) yield return null;
                yield return new WaitForEndOfFrame();
                CaptureStep6Shot("07_options_redeem_tab.png", report);

                menu.SettingsUi.Close();
                for (int i = 0; i < 6; i++) yield return null;

                // 8) Reopen Skins gallery and equip Surprise Party (after real redeem).
                menu.OpenSkinsGallery();
                // The gallery reopens on the same gallery object. Equipping Surprise Party should
                // now succeed because of the redeem above.
                gallery.FocusSkinById("vex_surprise_party");
                report.surpriseEquippedAfterRedeem = gallery.TryEquipFocusedSkin();
                for (int i = 0; i < 12; i++) yield return null;
                yield return new WaitForEndOfFrame();
                CaptureStep6Shot("08_skins_surprise_party_unlocked_equipped.png", report);

                // Restore Classic equipped before the arena run.
                gallery.FocusSkinById("vex_classic");
                gallery.TryEquipFocusedSkin();
                gallery.Close();
                for (int i = 0; i < 4; i++) yield return null;

                // Forces an unload of skin assets. The three lazy counts read after it must all be
                // zero for the pass to hold.
                AsyncOperation unloadOp = SkinAssetLoader.UnloadUnusedSkinAssetsIfNeeded(force: true);
                if (unloadOp != null) yield return unloadOp;
                report.finalLazyVisuals = SkinAssetLoader.LoadedLazyVisualCount;
                report.finalLazyVfx = SkinAssetLoader.LoadedLazyVfxCount;
                report.finalLazyAudio = SkinAssetLoader.LoadedLazyAudioCount;

                // 9) Start a quick Arena run (default Classic) for HUD level checks.
                AsyncOperation op = SceneManager.LoadSceneAsync("Arena_SummonersRift", LoadSceneMode.Single);
                while (op != null && !op.isDone) yield return null;

                // Waits up to 120 frames for a director with player and horde set. If none
                // appears, both HUD shots are skipped, yet the report is still written, and the
                // pass does not depend on them.
                ArenaGameDirector arenaDir = null;
                for (int i = 0; i < 120; i++)
                {
                    arenaDir = FindAnyObjectByType<ArenaGameDirector>();
                    if (arenaDir != null && arenaDir.Player != null && arenaDir.Horde != null) break;
                    yield return null;
                }
                if (arenaDir != null)
                {
                    for (int i = 0; i < 8; i++) yield return null;
                    yield return new WaitForEndOfFrame();
                    CaptureStep6Shot("09_hud_level_1.png", report);

                    // Skip combat for this QA pass; override the level label directly.
                    var gameplayHud = FindAnyObjectByType<GameplayHUD>();
                    if (gameplayHud != null)
                    {
                        // No combat runs, so the level label is set to 15 directly. This happens
                        // only when a GameplayHUD exists and the ChampionConsole/LevelTxt path
                        // resolves to a TextMeshProUGUI.
                        var lvlTxtObj = GameObject.Find("ChampionConsole")?.transform.Find("LevelTxt");
                        var lvlTxt = lvlTxtObj != null ? lvlTxtObj.GetComponent<TextMeshProUGUI>() : null;
                        if (lvlTxt != null) lvlTxt.text = "15";
                    }
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    CaptureStep6Shot("10_hud_level_15.png", report);
                }

                // Passing needs exactly five gallery cards, every UI and redeem check true, and no
                // lazily loaded visuals, VFX or audio left after the forced unload.
                report.passed = report.cardCount == 5
                    && report.mainMenuHiddenWhenSkinsOpen
                    && report.showcaseSuspendedWhenSkinsOpen
                    && report.lockedEquipBlockedForAllFour
                    && report.redeemSuccess
                    && report.surpriseEquippedAfterRedeem
                    && report.finalLazyVisuals == 0
                    && report.finalLazyVfx == 0
                    && report.finalLazyAudio == 0;

                string reportPath = Path.Combine(_cfg.OutputDir, "step6_ui_qa_report.json");
                File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
                Debug.Log($"[Step6UiQa] COMPLETE passed={report.passed} shots={report.capturedFiles.Count} lazy=({report.finalLazyVisuals},{report.finalLazyVfx},{report.finalLazyAudio}) -> {reportPath}");
            }
            finally
            {
                // Runs on completion and on the early exit, ending the isolated session and
                // removing its temp save.
                SkinProgressionRuntime.EndIsolatedTestSession();
                if (File.Exists(tempSavePath)) File.Delete(tempSavePath);
            }
        }

        /// <summary>
        /// Shots go to the root of OutputDir, not the stills folder. Only the file name is added to
        /// capturedFiles, so the report lists names relative to that folder.
        /// </summary>
        private void CaptureStep6Shot(string filename, Step6UiQaReport report)
        {
            string path = Path.Combine(_cfg.OutputDir, filename);
            CaptureFramebufferPng(path);
            report.capturedFiles.Add(filename);
            Debug.Log($"[Step6UiQa] Captured {path}");
        }

        /// <summary>
        /// Six fixed spawns: three melee minions, two caster minions and one super minion, each
        /// paired with a 2D position.
        /// </summary>
        private static readonly (EnemyArchetypeId unit, Vector2 position)[] DeterministicCast =
        {
            (EnemyArchetypeId.MeleeMinion, new Vector2(-3.6f, 2.2f)),
            (EnemyArchetypeId.MeleeMinion, new Vector2(3.4f, -1.8f)),
            (EnemyArchetypeId.MeleeMinion, new Vector2(-1.8f, -3.5f)),
            (EnemyArchetypeId.CasterMinion, new Vector2(5.2f, 3.0f)),
            (EnemyArchetypeId.CasterMinion, new Vector2(-5f, -1.6f)),
            (EnemyArchetypeId.SuperMinionMecha, new Vector2(2.6f, 4.6f)),
        };
    }
}
