/*
 * Runs a scripted visual QA pass that freezes the arena, steps through five Vex skins and captures
 * six framebuffer stills for each, then switches skins repeatedly while starting and finishing
 * recalls, and writes a JSON report. The coroutine first suspends ambient systems and disables the
 * director, horde, player, camera rig, HUD and fog, then drives the player, enemies, VFX and
 * camera by hand. It fills a RecallShowcaseContext and passes it by ref to the reset and focus
 * helpers so they all work on the same scene objects. Time.captureFramerate is held at 30 for the
 * whole run and set back to 0 only after the report is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using MellaLix.Core;
using MellaLix.Core.Skins;
using MellaLix.VFX;
using MellaLix.Player;
using MellaLix.UI;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Named camera placement: a ground focus point on the XZ plane, with pitch, yaw, distance
        /// and field of view in degrees, plus whether the HUD is shown.
        /// </summary>
        public struct CameraBookmark
        {
            public string Name;
            public Vector2 FocusXZ;
            public float PitchDeg;
            public float YawDeg;
            public float Distance;
            public float FovDeg;
            public bool ShowHud;
        }

        /// <summary>
        /// Run settings read through _cfg. Of these fields, the coroutine below uses only
        /// OutputDir, as the root for the stills folder and the report, and StageTag, which is
        /// copied into the report header.
        /// </summary>
        public struct BenchmarkConfig
        {
            public bool Enabled;
            public string StageTag;
            public string OutputDir;
            public float WarmupSeconds;
            public int MinWarmupFrames;
            public float MeasureSeconds;
            public int Repetitions;
            public int TargetWidth;
            public int TargetHeight;
            public string TexFilterOverride;
            public string AaModeOverride;
            public int ShadowResolution;
            public int ShadowCascades;
            public float ShadowDistance;
            public float ShadowDepthBias;
            public float ShadowNormalBias;
            public string SoftShadowOverride;
            public string ShadowCastMode;
            public bool ReflectionProbeTest;
            public int ContactShadowsOverride;
            public bool GameplayQaMode;
            public string Stage5aNormalsMode;
            public bool Stage5aQaMode;
            public bool Stage5aAll28QaMode;
            public string Stage5aOnlyModels;
            public float VideoSeconds;
            public int VideoFps;
            public bool SkipMotionShots;
            public bool SkipPerf;
            public bool QuitOnComplete;
            public float QaFreezeTimeSec;
            public bool QaSuspendAmbient;
            public string QaLocalLightsMode;
            public float QaLocalLightsPhaseSec;
            public bool Qa0ReproMode;
            public int QaReproPasses;
            public float QaReproDelaySec;
            public bool QaNoPostProcess;
            public string QaWeathers;
            public string QaViews;
            public bool QaVerifyStealth;
            public float VexVisualScaleTest;
            public bool Phase7bShowcaseMode;
            public bool Phase7cShowcaseMode;
            public string Phase7cSingleShot;
            public bool Phase7cMobileLayout;
            public bool Phase7dShowcaseMode;
            public int ToonInkingOverride;
            public bool Phase8b4ShowcaseMode;
            public bool Phase8b5ShowcaseMode;
            public string VexSkinOverride;
            public bool VexSkinShowcaseMode;
            public bool VexStep4ShowcaseMode;
            public bool VexStep6UiQaMode;
            public bool Phase7BalanceVisualQaMode;
        }

        /// <summary>
        /// Records what the QA suspension turned off: counts of stopped or frozen items, and the
        /// local-light mode and phase that were kept.
        /// </summary>
        private struct Qa0SuspensionReport
        {
            public bool AmbientLifeSuspended;
            public int AmbientParticleSystemsStopped;
            public RiftLocalLightEvalMode LocalLightsMode;
            public float LocalLightsPhaseSec;
            public int MaxShaderLightsPreserved;
            public bool WaterRipplesSuspended;
            public bool BlastConesSuspended;
            public int BlastConesScaleNormalized;
            public int BlastConesAnimFrozen;
            public int BlastConesAnimatorFrozen;
            public bool AtmosphereUpdateSuspended;
        }

        /// <summary>
        /// Scene references shared by the skin VFX/recall showcase and its
        /// pose and settle helpers.
        /// </summary>
        private struct RecallShowcaseContext
        {
            public RiftChunkCuller culler;
            public RiftAmbientLifeSystem ambientLife;
            public RiftAtmosphereController atmo;
            public VexRecallController recall;
            public VfxPoolManager vfx;
            public ArenaGameDirector director;
            /// <summary>
            /// Ground point at the map origin, with its height taken from SampleY at (0,0). Spell
            /// effects, the recall pose and most focus refreshes are placed relative to it.
            /// </summary>
            public Vector3 centerPos;
            public VexStatusVfxRig statusRig;
        }

        /// <summary>
        /// Captures each skin's passive and spell stills plus the recall pose,
        /// then cycles skin switches with recall start/complete/cancel and writes
        /// a JSON report of lazy-load counts and memory.
        /// </summary>
        private IEnumerator RunVexStep4ShowcaseCoroutine(
            RiftChunkCuller culler,
            RiftAtmosphereController atmo,
            ArenaGameDirector director,
            CameraRigController camRig,
            GameObject hudCanvas,
            RiftFogOfWarRenderer fow,
            ArenaMapData mapData,
            Camera cam)
        {
            // Only the passed-in references are stored here. The VFX, status rig, recall and
            // ambient-life fields are filled in after the world has been frozen.
            var ctx = new RecallShowcaseContext();
            ctx.culler = culler;
            ctx.atmo = atmo;
            ctx.director = director;

            // Stills go under OutputDir/stills. Directory.CreateDirectory does nothing if the
            // folder already exists, so reruns do not fail here.
            string stillsDir = Path.Combine(_cfg.OutputDir, "stills");
            Directory.CreateDirectory(stillsDir);

            // Freezes ambient and dynamic world motion, with local lights held in FrozenPhase mode
            // at phase 12f. This keeps the lighting identical across skins and shots.
            SuspendAmbientAndDynamicWorldForQa(ctx.director, ctx.atmo, true, RiftLocalLightEvalMode.FrozenPhase, 12f);
            // The director, horde and player stop updating themselves. From here on the coroutine
            // moves them only through explicit Sync calls and invoked visual events.
            ctx.director.enabled = false;
            ctx.director.Horde.enabled = false;
            ctx.director.Player.enabled = false;
            // The rig is disabled so its own update cannot move the camera after
            // ApplyFocusPointCamera has placed it for a shot.
            if (camRig != null) camRig.enabled = false;
            if (hudCanvas != null) hudCanvas.SetActive(false);

            // Resets the horde before any enemies are spawned, and hides health bars so only the
            // skin VFX show in the stills.
            ctx.director.Horde.StartNewRun();
            ctx.director.Horde.HealthBars?.HideAll();
            // Fog is cleared, its renderer is disabled and the global shader vector is zeroed, so
            // materials do not keep the last fog values the renderer set.
            ClearFowBrushFadeForQa(fow);
            if (fow != null) fow.enabled = false;
            Shader.SetGlobalVector("_RiftFowParams", Vector4.zero);
            // Forces a fixed atmosphere preview with the default weather kind, giving every skin
            // the same lighting.
            if (ctx.atmo != null)
                ctx.atmo.ForcePreview(0.42f, default(RiftWeatherKind), 0f, 0f, true);

            ctx.vfx = FindAnyObjectByType<VfxPoolManager>();
            ctx.statusRig = ctx.director.Player.GetComponent<VexStatusVfxRig>();
            ctx.recall = ctx.director.Player.RecallController;
            VexSkinBinding skinBinding = ctx.director.Player.SkinBinding;
            ctx.ambientLife = ctx.atmo != null ? ResolveAmbientLifeSystem(ctx.atmo) : null;
            // Pins one VFX quality level so effects from different skins are rendered under the
            // same settings.
            if (ctx.vfx != null) ctx.vfx.ApplyVfxQuality(3);

            // With captureFramerate at 30, Time.deltaTime is fixed at 1/30 s per rendered frame,
            // whatever the real frame time. Four yielded frames therefore always advance
            // animations by about 0.133 s.
            Time.captureFramerate = 30;
            Time.timeScale = 1f;

            float centerY = SampleY(mapData, Vector2.zero);
            ctx.centerPos = new Vector3(0f, centerY, 0f);

            // Capture order for the still shots. Five skins at six stills each gives 30 PNGs per
            // run.
            string[] skinIds =
            {
                "vex_classic", "vex_dawnbringer", "vex_empyrean", "vex_stargazer", "vex_surprise_party"
            };
            // Report header: the stage tag, the actual screen size and whether the SRP batcher is
            // on for this run.
            var report = new Step4ShowcaseReport
            {
                stageTag = _cfg.StageTag,
                width = Screen.width,
                height = Screen.height,
                srpBatcherEnabled = GraphicsSettings.useScriptableRenderPipelineBatching
            };

            for (int s = 0; s < skinIds.Length; s++)
            {
                string skinId = skinIds[s];
                // applied is false when there is no skin binding or ApplySkinById returns false.
                // The run still captures that skin's stills. The two yielded frames let the swap
                // take effect before the theme is read.
                bool applied = skinBinding != null && skinBinding.ApplySkinById(skinId, true, false);
                yield return null;
                yield return null;

                // Without a binding, the theme falls back to the global active Vex theme, so the
                // shots below still get a palette.
                SkinVfxThemeSnapshot theme = skinBinding != null
                    ? skinBinding.ActiveVfxTheme
                    : SkinVfxThemeRuntime.ActiveVexTheme;

                // Passive gloom on two feared/gloomed enemies.
                UnityEngine.Random.InitState(4101);
                ResetShowcasePlayer(180f, false, true, false, ref ctx);
                PlayClipDeterministic(ctx.director.Player.gameObject, "Idle_Loop", 0.35f);
                // Two default-archetype enemies are spawned mirrored at x = ±2.1, z = -1.6. Both
                // get 5 s of gloom, but only the left one is feared, so both states appear in one
                // frame. FindAgent can return null, hence the guards.
                var archetype = EnemyArchetypeDefinition.CreatePreset(default(EnemyArchetypeId));
                int leftId = ctx.director.Horde.Sim.SpawnEnemy(archetype, new Vector2(-2.1f, -1.6f), EliteModifier.None, 1f, 1f, true);
                int rightId = ctx.director.Horde.Sim.SpawnEnemy(archetype, new Vector2(2.1f, -1.6f), EliteModifier.None, 1f, 1f, true);
                EnemySimAgent left = FindAgent(ctx.director.Horde.Sim.ActiveAgents, leftId);
                EnemySimAgent right = FindAgent(ctx.director.Horde.Sim.ActiveAgents, rightId);
                if (left != null)
                {
                    left.GloomRemaining = 5f;
                    left.FearRemaining = 2f;
                    left.Facing = Vector2.up;
                }
                if (right != null)
                {
                    right.GloomRemaining = 5f;
                    right.FearRemaining = 0f;
                    right.Facing = Vector2.up;
                }
                // Syncs the views so the new agents and their status timers are drawn before the
                // camera is set.
                SyncAllActiveEnemyViews(ctx.director, mapData, fow, Vector2.zero);
                if (ctx.vfx != null)
                {
                    // The arc ends are lifted to the terrain height at each enemy's spawn point,
                    // so the chain arc runs between them rather than through the ground.
                    Vector3 arcFrom = new Vector3(-2.1f, SampleY(mapData, new Vector2(-2.1f, -1.6f)), -1.6f);
                    Vector3 arcTo = new Vector3(2.1f, SampleY(mapData, new Vector2(2.1f, -1.6f)), -1.6f);
                    // Vanilla themes use the ArtBible base colors and other skins use their
                    // palette. The Q shot below follows the same pattern.
                    Color gloomColor = theme.IsVanilla ? ArtBible.GloomMagenta : theme.Palette.GloomSigilColor;
                    ctx.vfx.PlayChainArc(arcFrom, arcTo, gloomColor);
                    ctx.vfx.PlayVfx(VfxKind.GloomPop, arcTo, 1.15f);
                }
                ApplyFocusPointCamera(cam, new Vector3(0f, centerY + 0.65f, -0.55f), 42f, 16f, 8.6f, 36f);
                RefreshShowcaseFocus(ctx.centerPos, ref ctx);
                // Each frame re-syncs the player status rig and enemy views so the gloom and fear
                // visuals follow the agents during the four frames before capture.
                for (int i = 0; i < 4; i++)
                {
                    ctx.statusRig?.Sync(ctx.director.Player.Logic);
                    SyncAllActiveEnemyViews(ctx.director, mapData, fow, Vector2.zero);
                    yield return null;
                }
                // Waiting for end of frame makes the framebuffer read happen after this frame has
                // finished rendering.
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(stillsDir, skinId + "_01_PassiveGloom.png"));

                // Q bolt.
                UnityEngine.Random.InitState(4102);
                ResetShowcasePlayer(180f, false, false, false, ref ctx);
                PlayClipDeterministic(ctx.director.Player.gameObject, "Spell1_Base", 0.35f);
                // Vector3.back casts along -Z. The effects sit at 0.6, 1.1, 2.8 and 3.8 units
                // along it, and the muzzle, flash and impact are raised by 0.9 so the bolt reads
                // as travelling away from the player.
                Vector3 castDir = Vector3.back;
                Color qPrimary = theme.IsVanilla ? ArtBible.ShadowPurple : theme.Palette.SpellQPrimary;
                Color qIgnite = theme.IsVanilla ? ArtBible.DoomCyan : theme.Palette.SpellQIgnite;
                ctx.director.Player.OnSlashArcVisual?.Invoke(ctx.centerPos + castDir * 0.6f, castDir, 1.45f, 2);
                ctx.director.Player.OnSpellVisual?.Invoke(0, ctx.centerPos + castDir * 1.1f, false);
                ctx.vfx?.PlayCastMuzzle(ctx.centerPos + Vector3.up * 0.9f + castDir * 0.9f, castDir, qPrimary, 1.35f);
                ctx.vfx?.PlayIgnitionFlash(ctx.centerPos + Vector3.up * 0.9f + castDir * 2.8f, castDir, qIgnite);
                ctx.vfx?.PlayInkImpact(ctx.centerPos + Vector3.up * 0.9f + castDir * 3.8f, castDir, qIgnite, 1.35f);
                ApplyFocusPointCamera(cam, new Vector3(0f, centerY + 0.65f, -1.45f), 40f, 22f, 8.8f, 36f);
                RefreshShowcaseFocus(ctx.centerPos, ref ctx);
                for (int i = 0; i < 4; i++)
                {
                    ctx.statusRig?.Sync(ctx.director.Player.Logic);
                    yield return null;
                }
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(stillsDir, skinId + "_02_Q_MistralBolt.png"));

                // W personal space.
                UnityEngine.Random.InitState(4103);
                // The W shot resets with the second flag set and lets ten frames pass before the
                // spell visual fires. It then waits three more frames before capture.
                ResetShowcasePlayer(180f, true, false, false, ref ctx);
                PlayClipDeterministic(ctx.director.Player.gameObject, "Spell2_BASE", 0.32f);
                for (int i = 0; i < 10; i++)
                {
                    ctx.statusRig?.Sync(ctx.director.Player.Logic);
                    yield return null;
                }
                ctx.director.Player.OnSpellVisual?.Invoke(1, ctx.centerPos, true);
                ApplyFocusPointCamera(cam, new Vector3(0f, centerY + 0.85f, 0f), 36f, 18f, 7.6f, 36f);
                RefreshShowcaseFocus(ctx.centerPos, ref ctx);
                for (int i = 0; i < 3; i++)
                {
                    ctx.statusRig?.Sync(ctx.director.Player.Logic);
                    yield return null;
                }
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(stillsDir, skinId + "_03_W_PersonalSpace.png"));

                // E looming darkness.
                UnityEngine.Random.InitState(4104);
                ResetShowcasePlayer(180f, false, false, false, ref ctx);
                PlayClipDeterministic(ctx.director.Player.gameObject, "Spell3_0", 0.42f);
                // The E zone is centered 2.1 units along -Z at the sampled ground height. The
                // delayed zone is raised with 3.4, and three frames later spell visual 2 fires on
                // the same point, which the focus is refreshed on.
                Vector3 zoneCenter = new Vector3(0f, SampleY(mapData, new Vector2(0f, -2.1f)), -2.1f);
                ctx.director.Player.OnDelayedEZone?.Invoke(zoneCenter, 3.4f);
                for (int i = 0; i < 3; i++)
                    yield return null;
                ctx.director.Player.OnSpellVisual?.Invoke(2, zoneCenter, false);
                ApplyFocusPointCamera(cam, new Vector3(0f, centerY + 0.6f, -1.35f), 44f, 16f, 9.2f, 36f);
                RefreshShowcaseFocus(zoneCenter, ref ctx);
                for (int i = 0; i < 4; i++)
                    yield return null;
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(stillsDir, skinId + "_04_E_LoomingDarkness.png"));

                // R shadow surge.
                UnityEngine.Random.InitState(4105);
                // Only the R shot resets with the fourth flag set, right before spell visual 3 is
                // invoked at the center.
                ResetShowcasePlayer(180f, false, false, true, ref ctx);
                PlayClipDeterministic(ctx.director.Player.gameObject, "Spell4_Attack", 0.35f);
                ctx.director.Player.OnSpellVisual?.Invoke(3, ctx.centerPos, true);
                ApplyFocusPointCamera(cam, new Vector3(0f, centerY + 0.7f, 0f), 42f, 18f, 9.2f, 36f);
                RefreshShowcaseFocus(ctx.centerPos, ref ctx);
                for (int i = 0; i < 4; i++)
                    yield return null;
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(stillsDir, skinId + "_05_R_ShadowSurge.png"));

                // Recall channel.
                UnityEngine.Random.InitState(4106);
                ResetShowcasePlayer(180f, false, false, false, ref ctx);
                // Holds a recall preview at 0.84 and records whether it started and whether the
                // recall prop was visible while channelling.
                bool recallStarted = ctx.recall != null && ctx.recall.SetPreviewStateForShowcase(0.84f);
                bool recallPropActive = ctx.recall != null && ctx.recall.IsRecallPropCurrentlyShown;
                ApplyFocusPointCamera(cam, new Vector3(0f, centerY + 0.95f, 0.05f), 26f, 18f, 5.1f, 35f);
                RefreshShowcaseFocus(ctx.centerPos, ref ctx);
                for (int i = 0; i < 3; i++)
                    yield return null;
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(stillsDir, skinId + "_06_Recall.png"));
                // After the preview is stopped the prop should be gone. The report stores the
                // inverse of recallPropStillShown, so true means it was hidden.
                ctx.recall?.StopPreviewAndCleanup();
                bool recallPropStillShown = ctx.recall != null && ctx.recall.IsRecallPropCurrentlyShown;

                // The lazy-load counts and memory figures are read after each skin's shots, so the
                // report shows how they change from one skin to the next. GC.GetTotalMemory(false)
                // does not force a collection.
                report.skins.Add(new Step4SkinShowcaseEntry
                {
                    skinId = skinId,
                    appliedOk = applied,
                    isVanillaTheme = theme.IsVanilla,
                    recallStartedOk = recallStarted,
                    recallPropActiveDuringChannel = recallPropActive,
                    recallPropHiddenAfterStop = !recallPropStillShown,
                    loadedLazyVisuals = SkinAssetLoader.LoadedLazyVisualCount,
                    loadedLazyVfx = SkinAssetLoader.LoadedLazyVfxCount,
                    managedBytes = GC.GetTotalMemory(false),
                    unityAllocatedBytes = Profiler.GetTotalAllocatedMemoryLong()
                });
            }

            // Each cycle ends its switches on vex_classic, and the final theme check after the
            // loop reads the state this leaves behind.
            string[] switchOrder =
            {
                "vex_dawnbringer", "vex_empyrean", "vex_stargazer", "vex_surprise_party", "vex_classic"
            };
            // Two cycles of five switches give ten samples in switchRecallCycles.
            for (int cycle = 1; cycle <= 2; cycle++)
            {
                for (int i = 0; i < switchOrder.Length; i++)
                {
                    string skinId = switchOrder[i];
                    skinBinding?.ApplySkinById(skinId, true, false);
                    yield return null;

                    // Each switch starts a recall, ticks it 0.2 and ends it. Even indices
                    // (dawnbringer, stargazer, classic) complete it and odd indices (empyrean,
                    // surprise_party) cancel it, so both end paths are tested every cycle.
                    ctx.recall?.TryStartRecall(0.4f);
                    bool propActive = ctx.recall != null && ctx.recall.IsRecallPropCurrentlyShown;
                    ctx.recall?.TickRecall(0.2f);
                    if ((i & 1) == 0)
                        ctx.recall?.CompleteRecallNow();
                    else
                        ctx.recall?.CancelRecall("cycle_test");
                    // propRestored is true when there is no recall controller or when the prop is
                    // hidden after the recall ends.
                    bool propRestored = ctx.recall == null || !ctx.recall.IsRecallPropCurrentlyShown;
                    // Pooled VFX are cleared before the children are counted, so the next switch
                    // starts from an empty pool.
                    ctx.vfx?.ClearAll();

                    // Counts the player's direct children named VexRecallVfxRoot. The count is
                    // recorded per sample and again at the end, so roots left over across switches
                    // show up in the report.
                    int recallRoots = 0;
                    Transform playerTransform = ctx.director.Player.transform;
                    for (int c = 0; c < playerTransform.childCount; c++)
                    {
                        if (playerTransform.GetChild(c).name == "VexRecallVfxRoot")
                            recallRoots++;
                    }
                    yield return null;

                    report.switchRecallCycles.Add(new Step4SwitchRecallSample
                    {
                        cycle = cycle,
                        skinId = skinId,
                        recallPropActive = propActive,
                        recallPropRestored = propRestored,
                        recallVfxRootCount = recallRoots,
                        loadedLazyVisuals = SkinAssetLoader.LoadedLazyVisualCount,
                        loadedLazyVfx = SkinAssetLoader.LoadedLazyVfxCount,
                        managedBytes = GC.GetTotalMemory(false),
                        unityAllocatedBytes = Profiler.GetTotalAllocatedMemoryLong()
                    });
                }
            }

            // Unloading may return null when nothing needs unloading. Otherwise yielding the
            // AsyncOperation waits until it finishes, and the collection plus one frame come
            // before the final readings.
            AsyncOperation unload = SkinAssetLoader.UnloadUnusedSkinAssetsIfNeeded(true);
            if (unload != null)
                yield return unload;
            GC.Collect();
            yield return null;

            int finalRecallRoots = 0;
            Transform finalPlayerTransform = ctx.director.Player.transform;
            for (int c = 0; c < finalPlayerTransform.childCount; c++)
            {
                if (finalPlayerTransform.GetChild(c).name == "VexRecallVfxRoot")
                    finalRecallRoots++;
            }
            // The final values are taken after the unload and collection, so they can be compared
            // with the last cycle sample.
            report.finalLoadedLazyVisuals = SkinAssetLoader.LoadedLazyVisualCount;
            report.finalLoadedLazyVfx = SkinAssetLoader.LoadedLazyVfxCount;
            report.finalRecallVfxRootCount = finalRecallRoots;
            report.finalVanillaParityTheme = skinBinding != null && skinBinding.ActiveVfxTheme.IsVanilla;
            report.finalManagedBytes = GC.GetTotalMemory(false);
            report.finalUnityAllocatedBytes = Profiler.GetTotalAllocatedMemoryLong();

            // Restores real-time stepping. The report is pretty-printed by JsonUtility, and
            // WriteAllText overwrites any report from an earlier run.
            Time.captureFramerate = 0;
            string reportPath = Path.Combine(_cfg.OutputDir, "step4_vfx_recall_report.json");
            File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
            // A single log line with the report path and the final counts marks the end of the
            // run.
            Debug.Log(string.Format(
                "[Step4VfxRecallShowcase] COMPLETE -> {0} (finalLazyVisuals={1}, finalLazyVfx={2}, recallRoots={3}, vanillaParity={4})",
                reportPath,
                report.finalLoadedLazyVisuals,
                report.finalLoadedLazyVfx,
                report.finalRecallVfxRootCount,
                report.finalVanillaParityTheme));
        }
    }
}
