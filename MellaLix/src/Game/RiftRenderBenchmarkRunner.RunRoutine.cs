/*
 * Runs one complete render-benchmark session as a coroutine on this component: it logs the
 * configuration and either hands off to one of many QA or showcase coroutines or loads the arena
 * and stages a fixed scene of player and enemy cast. The benchmark path then pins settings,
 * measures frame timing after a warmup, audits textures and shadow casters, and captures PNGs from
 * fixed camera bookmarks, optional close-ups and an optional animated sequence. Results collect in
 * a PerfReport that is written to json in _cfg.OutputDir. Every path ends in FinishAndExit, with
 * the QA time-freeze and world-suspension cleanup run first on the benchmark path and several mode
 * paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MellaLix.Core;
using MellaLix.Horde;
using MellaLix.Persistence;
using MellaLix.Player;
using MellaLix.VFX;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Each yield return null gives up exactly one frame, so the loop counts below are frame
        /// counts; FinishAndExit is passed 1 only when no director is found and 0 on every other
        /// path.
        /// </summary>
        System.Collections.IEnumerator RunRoutine()
        {
            // Created first so every later capture and the perf json have a folder to write into;
            // CreateDirectory does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(_cfg.OutputDir);
            // Logging the GPU name and graphics API with the run shape ties a log to its report
            // even when the run later aborts.
            Debug.Log(string.Format(
                "[RiftBenchmark] Starting '{0}' -> {1} (runs={2} x {3:F1}s, warmup={4:F1}s, texFilter='{5}', gpu={6}, api={7})",
                _cfg.StageTag, _cfg.OutputDir, _cfg.Repetitions, _cfg.MeasureSeconds, _cfg.WarmupSeconds,
                _cfg.TexFilterOverride, SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceType));
            // Tested before the arena load and the director lookup, so this mode runs in whatever
            // scene is active at start and is the only mode branch that needs no director.
            if (_cfg.VexStep6UiQaMode)
            {
                yield return RunVexStep6UiQaCoroutine();
                FinishAndExit(0);
                yield break;
            }
            // Load the arena scene unless it is already the active one.
            var active = SceneManager.GetActiveScene();
            if (active.name != "Arena_SummonersRift")
            {
                // The load handle lives in a field, and the wait polls isDone once per frame; the
                // null check also ends the wait if the field is cleared.
                _sceneLoadOp = SceneManager.LoadSceneAsync("Arena_SummonersRift", LoadSceneMode.Single);
                while (_sceneLoadOp != null && !_sceneLoadOp.isDone) yield return null;
                // Cleared so the field holds a handle only while a load is in flight.
                _sceneLoadOp = null;
            }
            ArenaGameDirector director = null;
            // Polls for up to 120 frames until the director and its player, horde and sim all
            // exist; if the limit runs out, director can still be non-null with one of those parts
            // missing, and only a null director aborts.
            for (int i = 0; i < 120; i++)
            {
                director = UnityEngine.Object.FindAnyObjectByType<ArenaGameDirector>();
                if (director != null && director.Player != null && director.Horde != null && director.Horde.Sim != null) break;
                yield return null;
            }
            // Aborting here is the only path that passes 1 instead of 0.
            if (director == null) { Debug.LogError("[RiftBenchmark] ArenaGameDirector not found — aborting."); FinishAndExit(1); yield break; }
            // Four more frames pass after the director is found before settings are read and
            // overridden.
            for (int i = 0; i < 4; i++) yield return null;

            // Snapshot the loaded settings + current render-pipeline asset shadow distance BEFORE
            // anything below overrides them, so the exported perf json can report them.
            int loadedSettingsQualityPreset = SettingsRuntime.Settings.QualityPreset;
            int loadedSettingsShadowMode = SettingsRuntime.Settings.ShadowMode;
            // -1 is recorded when the current pipeline is not a URP asset or none is set, which
            // keeps it apart from any real shadow distance in the json.
            float shadowDistanceBeforeBenchmarkOverride = (GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset)?.shadowDistance ?? -1f;

            // Pin the quality settings to a fixed baseline for the whole run.
            ApplyDeterministicHighBaselineInMemory();

            // Force a windowed target resolution so the benchmark target is deterministic.
            if (!Application.isEditor && !Application.isBatchMode
                && (Screen.width != _cfg.TargetWidth || Screen.height != _cfg.TargetHeight
                    || Screen.fullScreenMode != FullScreenMode.Windowed))
            {
                // Skipped in the editor and in batch mode; the loop waits at most 30 frames for
                // Screen to report the target size and carries on even if it never does, so the
                // capture logs show the size actually used.
                Screen.SetResolution(_cfg.TargetWidth, _cfg.TargetHeight, FullScreenMode.Windowed);
                for (int i = 0; i < 30; i++)
                {
                    yield return null;
                    if (Screen.width == _cfg.TargetWidth && Screen.height == _cfg.TargetHeight) break;
                }
            }

            // The resource asset takes precedence; the director's map data is used only when the
            // load returns null, and every SampleY height below comes from whichever was chosen.
            var mapData = Resources.Load<ArenaMapData>("DefaultArenaMapData") ?? director.MapData;
            // atmo, culler, fow, camRig and hud may each be null, and this method null-checks each
            // of them wherever it uses them directly.
            var atmo = UnityEngine.Object.FindAnyObjectByType<RiftAtmosphereController>();
            var culler = UnityEngine.Object.FindAnyObjectByType<RiftChunkCuller>();
            var fow = director.FogOfWar;
            var cam = Camera.main;
            var camRig = cam != null ? cam.GetComponent<CameraRigController>() : null;
            var hud = GameObject.Find("GameHudCanvas");

            // The mode flags are tested in this fixed order and the first one set wins; each hands
            // its coroutine the objects gathered above and ends the routine without running the
            // benchmark.
            if (_cfg.GameplayQaMode)
            {
                yield return RunStage4GameplayQaCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                FinishAndExit(0);
                yield break;
            }

            if (_cfg.Stage5aQaMode)
            {
                yield return RunStage5aPrototypeQaCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                FinishAndExit(0);
                yield break;
            }

            if (_cfg.Stage5aAll28QaMode)
            {
                yield return RunStage5aAll28QaCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                FinishAndExit(0);
                yield break;
            }

            // This branch, the Phase7d, Phase8b4 and Phase8b5 branches and the Vex skin and Step4
            // branches call DisableQa0TimeFreeze and RestoreQaDynamicWorldIfNeeded before exiting,
            // the same cleanup used at the end of the benchmark path; the other mode branches exit
            // without it.
            if (_cfg.Qa0ReproMode)
            {
                yield return RunQa0ReproCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                DisableQa0TimeFreeze();
                RestoreQaDynamicWorldIfNeeded(atmo);
                FinishAndExit(0);
                yield break;
            }

            if (_cfg.Phase7bShowcaseMode)
            {
                yield return RunPhase7bShowcaseCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                FinishAndExit(0);
                yield break;
            }

            if (_cfg.Phase7cShowcaseMode)
            {
                yield return RunPhase7cShowcaseCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                FinishAndExit(0);
                yield break;
            }

            if (_cfg.Phase7dShowcaseMode)
            {
                yield return RunPhase7dShowcaseCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                DisableQa0TimeFreeze();
                RestoreQaDynamicWorldIfNeeded(atmo);
                FinishAndExit(0);
                yield break;
            }

            if (_cfg.Phase8b4ShowcaseMode)
            {
                yield return RunPhase8b4ShowcaseCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                DisableQa0TimeFreeze();
                RestoreQaDynamicWorldIfNeeded(atmo);
                FinishAndExit(0);
                yield break;
            }

            if (_cfg.Phase8b5ShowcaseMode)
            {
                yield return RunPhase8b5ShowcaseCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                DisableQa0TimeFreeze();
                RestoreQaDynamicWorldIfNeeded(atmo);
                FinishAndExit(0);
                yield break;
            }

            if (_cfg.VexSkinShowcaseMode)
            {
                yield return RunVexSkinShowcaseCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                DisableQa0TimeFreeze();
                RestoreQaDynamicWorldIfNeeded(atmo);
                FinishAndExit(0);
                yield break;
            }

            if (_cfg.VexStep4ShowcaseMode)
            {
                // This coroutine takes the same objects as its neighbours but in a different
                // argument order.
                yield return RunVexStep4ShowcaseCoroutine(culler, atmo, director, camRig, hud, fow, mapData, cam);
                DisableQa0TimeFreeze();
                RestoreQaDynamicWorldIfNeeded(atmo);
                FinishAndExit(0);
                yield break;
            }

            if (_cfg.Phase7BalanceVisualQaMode)
            {
                yield return RunPhase7BalanceVisualQaCoroutine(director, mapData, atmo, culler, fow, cam, camRig, hud);
                FinishAndExit(0);
                yield break;
            }

            // A negative QaFreezeTimeSec means no freeze, so the flag passed here is true when
            // ambient suspension is requested or the freeze time is zero or more; for example
            // QaFreezeTimeSec = -1 with QaSuspendAmbient false gives false, and 0 gives true.
            RiftLocalLightEvalMode qaLocalLightMode = ResolveQaLocalLightMode(_cfg, _cfg.QaSuspendAmbient || _cfg.QaFreezeTimeSec >= 0f);
            float qaLocalLightPhase = ResolveQaLocalLightPhase(_cfg);
            // A non-empty QaLocalLightsMode on its own also triggers the suspension call below,
            // but then the suspend argument it receives is false.
            bool usesQaFreezeOverrides = _cfg.QaSuspendAmbient || _cfg.QaFreezeTimeSec >= 0f || !string.IsNullOrEmpty(_cfg.QaLocalLightsMode);
            if (usesQaFreezeOverrides)
            {
                SuspendAmbientAndDynamicWorldForQa(director, atmo,
                    _cfg.QaSuspendAmbient || _cfg.QaFreezeTimeSec >= 0f,
                    qaLocalLightMode, qaLocalLightPhase);
            }
            if (_cfg.QaFreezeTimeSec >= 0f)
                EnableQa0TimeFreeze(_cfg.QaFreezeTimeSec, true);
            if (atmo != null)
            {
                // Preview a neutral daytime world.
                atmo.ForcePreview(0.42f, RiftWeatherKind.Clear);
            }

            // Disabling these components stops their Update calls, so nothing they drive moves the
            // hand-posed player, cast or camera during measurement and capture.
            director.enabled = false;
            director.Horde.enabled = false;
            director.Player.enabled = false;
            if (camRig != null) camRig.enabled = false;
            // Starts the horde run only after the components are disabled; health bars are hidden
            // when a HealthBars object exists.
            director.Horde.StartNewRun();
            director.Horde.HealthBars?.HideAll();

            // Deterministic composition: player + a small central cast at fixed XZ; sample true terrain Y.
            Vector2 playerXZ = Vector2.zero;
            // The player stands at the world origin at the sampled terrain height, with a fixed 35
            // degree yaw set just below.
            float playerY = SampleY(mapData, playerXZ);
            director.Player.transform.position = new Vector3(0f, playerY, 0f);
            director.Player.transform.rotation = Quaternion.Euler(0f, 35f, 0f);

            // Only an explicit debug skin request changes Vex's outfit.
            if (!string.IsNullOrEmpty(_cfg.VexSkinOverride) && director.Player.SkinBinding != null)
            {
                // The bool result is logged as ok, and one frame is yielded after the swap before
                // the contact shadow is re-pinned.
                bool applied = director.Player.SkinBinding.ApplySkinById(_cfg.VexSkinOverride, true, true);
                Debug.Log($"[RiftBenchmark] Applied debug skin override '{_cfg.VexSkinOverride}' -> ok={applied}, mounted='{director.Player.SkinBinding.MountedSkinId}'");
                yield return null;
            }

            // Re-pin the contact shadow on the position just assigned above.
            director.Player.UpdateContactShadowGrounding();

            // Turn off the ult visual and the Doom-ready visual.
            director.Player.AnimDriver?.SetUltVisualActive(false);
            director.Player.AnimDriver?.SetDoomReadyVisual(false);

            // Idle pose.
            PlayClipDeterministic(director.Player.gameObject, "Idle_Loop", 0.35f);

            // Per-enemy cast transforms, spawn positions and Animation components, reused by the motion shots.
            var castTransforms = new List<Transform>(DeterministicCast.Length);
            var castXZ = new List<Vector2>(DeterministicCast.Length);
            var castAnimations = new List<Animation>(DeterministicCast.Length);
            // Each preset archetype is spawned at its fixed offset through the sim; the resulting
            // views are collected afterwards by a scene-wide search rather than from the spawn
            // calls.
            for (int i = 0; i < DeterministicCast.Length; i++)
            {
                var (arch, offset) = DeterministicCast[i];
                var def = EnemyArchetypeDefinition.CreatePreset(arch);
                // Spawn at the fixed offset; snapped to terrain below.
                director.Horde.Sim.SpawnEnemy(def, offset, EliteModifier.None, 1f, 1f, false);
            }
            // Snap enemies to their true terrain heights and pose them.
            var cast = UnityEngine.Object.FindObjectsByType<EnemyVisualView>(FindObjectsSortMode.None);
            // FindObjectsByType with SortMode.None gives no particular order, so views are sorted
            // by ordinal hierarchy path and, on equal paths, by distance to the player's ground
            // point; that keeps the index i, and the idle-pose times that depend on it, the same
            // from run to run.
            Array.Sort(cast, (a, b) =>
            {
                string left = a != null ? RiftTextureQualityRuntime.GetHierarchyPath(a.transform) : string.Empty;
                string right = b != null ? RiftTextureQualityRuntime.GetHierarchyPath(b.transform) : string.Empty;
                int nameOrder = string.CompareOrdinal(left, right);
                if (nameOrder != 0) return nameOrder;
                return Vector3.Distance(a.transform.position, playerXZ3(playerXZ)).CompareTo(
                    Vector3.Distance(b.transform.position, playerXZ3(playerXZ)));
                Vector3 playerXZ3(Vector2 v) => new Vector3(v.x, 0f, v.y);
            });
            // Null or inactive views are skipped, so the three cast lists stay aligned with each
            // other but can be shorter than cast; the idle-pose time still uses the cast index,
            // for example i = 2 gives 0.25 + 2 * 0.11 = 0.47.
            for (int i = 0; i < cast.Length; i++)
            {
                var v = cast[i];
                if (v == null || !v.gameObject.activeInHierarchy) { continue; }
                Vector2 xz = new Vector2(v.transform.position.x, v.transform.position.z);
                float y = SampleY(mapData, xz);
                v.transform.position = new Vector3(xz.x, y, xz.y);
                // Face the player.
                Vector3 toPlayer = new Vector3(-xz.x, 0f, -xz.y);
                if (toPlayer.sqrMagnitude > 1e-3f)
                    v.transform.rotation = Quaternion.LookRotation(toPlayer.normalized, Vector3.up);

                castTransforms.Add(v.transform);
                castXZ.Add(xz);
                // Searches inactive children too, and the result is added even when null so
                // castAnimations stays index-aligned with castTransforms and castXZ.
                var anim = v.GetComponentInChildren<Animation>(true);
                castAnimations.Add(anim);
                SampleIdlePose(anim, 0.25f + i * 0.11f);
            }

            // Apply a global texture-filter override if requested.
            ApplyTexFilterOverrideIfRequested();
            // Explicit AA mode override, independent of the texture filter.
            ApplyAaModeOverrideIfRequested(cam);

            // Holds the values snapshotted before the baseline overrides; empty override strings
            // are recorded as "default".
            var report = new PerfReport
            {
                loadedSettingsQualityPreset = loadedSettingsQualityPreset,
                loadedSettingsShadowMode = loadedSettingsShadowMode,
                shadowDistanceBeforeBenchmarkOverride = shadowDistanceBeforeBenchmarkOverride,
                texFilterMode = string.IsNullOrEmpty(_cfg.TexFilterOverride) ? "default" : _cfg.TexFilterOverride,
                aaMode = string.IsNullOrEmpty(_cfg.AaModeOverride) ? "default" : _cfg.AaModeOverride,
                measureSecondsPerRun = _cfg.MeasureSeconds,
                repetitions = _cfg.Repetitions,
            };
            // Both override steps receive the report and run before warmup and measurement start.
            ApplyStage4OverridesIfRequested(director, castTransforms, report);

            ApplyStage5aPrototypeIfRequested(director, report);

            // The reflection-probe test gets three extra frames before the forced fog and culling
            // updates.
            if (_cfg.ReflectionProbeTest)
            {
                for (int i = 0; i < 3; i++) yield return null;
            }
            // The first bookmark camera, fog update and culling refresh are applied before warmup,
            // so warmup and measurement render that same view.
            if (fow != null) fow.ForceUpdateNow(Vector2.zero);
            if (culler != null) culler.ForceRefresh();
            ApplyBookmarkCamera(cam, CanonicalBookmarks[0], mapData);
            // Audit the shadow casters of the exact composition being measured.
            if (hud != null) hud.SetActive(false);
            AuditActiveShadowCasters(report);

            // Warmup ends only when both the frame minimum and the seconds minimum are met,
            // measured on the real-time clock; with MinWarmupFrames 60 and WarmupSeconds 2, a 100
            // fps run stops near 200 frames and a 20 fps run near 60 frames after about 3 seconds.
            if (!_cfg.SkipPerf)
            {
                float warmupStart = Time.realtimeSinceStartup;
                int warmupFrames = 0;
                while (warmupFrames < _cfg.MinWarmupFrames || (Time.realtimeSinceStartup - warmupStart) < _cfg.WarmupSeconds)
                {
                    yield return null;
                    warmupFrames++;
                }
                report.warmupFrames = warmupFrames;
                report.warmupSeconds = Time.realtimeSinceStartup - warmupStart;
                yield return MeasurePerformanceMultiRunCoroutine(report, cam, culler);
            }
            else
            {
                // On this path the warmup fields of the report are left unset.
                PopulateStaticRenderMetadata(report, cam, culler);
            }

            // Audit loaded texture states (formats, sizes, mips).
            var audit = RiftTextureQualityRuntime.AuditLoadedSceneTextures();
            report.texTerrain     = FormatCategoryStats(audit.Terrain);
            report.texCharacterVex = FormatCategoryStats(audit.CharacterVex);
            report.texEnemies     = FormatCategoryStats(audit.Enemies);
            report.texLandmarks   = FormatCategoryStats(audit.Landmarks);
            report.texUi          = FormatCategoryStats(audit.Ui);

            // Capture canonical camera bookmarks.
            for (int i = 0; i < CanonicalBookmarks.Length; i++)
            {
                var bm = CanonicalBookmarks[i];
                // HUD visibility is set per bookmark, since the audit above left it hidden.
                if (hud != null) hud.SetActive(bm.ShowHud);
                ApplyBookmarkCamera(cam, bm, mapData);
                if (fow != null)
                {
                    // In QA freeze or suspend runs the fog viewer is moved to the point
                    // ResolveNonBrushFowViewerXZ returns for the bookmark focus instead of the
                    // focus itself.
                    Vector2 viewer = (_cfg.QaFreezeTimeSec >= 0f || _cfg.QaSuspendAmbient)
                        ? ResolveNonBrushFowViewerXZ(mapData, bm.FocusXZ)
                        : bm.FocusXZ;
                    fow.ForceUpdateNow(viewer);
                }
                // Local lights are re-centred and re-evaluated per bookmark only in FrozenPhase
                // mode; lastSample is copied into a local because an explicit in argument must be
                // a variable, not a property.
                var ambientAtBookmark = atmo != null && qaLocalLightMode == RiftLocalLightEvalMode.FrozenPhase
                    ? ResolveAmbientLifeSystem(atmo) : null;
                if (ambientAtBookmark != null)
                {
                    ambientAtBookmark.SetLocalLightFocusOverride(bm.FocusXZ);
                    var lastSample = atmo.LastSample;
                    ambientAtBookmark.EvaluateLocalLightsNow(in lastSample, bm.FocusXZ);
                }
                if (culler != null) culler.ForceRefresh();
                // Wait a few frames for terrain/FOW repaint to settle, then capture framebuffer.
                for (int f = 0; f < 6; f++) yield return null;
                yield return new WaitForEndOfFrame();
                string pngPath = Path.Combine(_cfg.OutputDir, bm.Name + ".png");
                CaptureFramebufferPng(pngPath);
                Debug.Log($"[RiftBenchmark] Captured {bm.Name} ({Screen.width}x{Screen.height}) -> {pngPath}");
            }

            // Close-up diagnostic shots, only when a normals mode is requested.
            if (!string.IsNullOrEmpty(_cfg.Stage5aNormalsMode))
            {
                if (hud != null) hud.SetActive(false);
                // Looked up by object name; when it is not found, the turret close-up falls back
                // to the fixed XZ below.
                var turret = GameObject.Find("Turret_Blue_T1_Mid");
                Vector2 turretXZ = turret != null
                    ? new Vector2(turret.transform.position.x, turret.transform.position.z)
                    : new Vector2(-25.4f, -14.2f);
                // Each tuple gives a focus point, pitch, yaw, distance and field of view; the Vex
                // focus is lifted 1.05 above the player's ground height and the other two sample
                // terrain at their own XZ.
                var normalShots = new (string name, Vector3 focus, float pitch, float yaw, float distance, float fov)[]
                {
                    ("Shot5A_VexClose",
                        new Vector3(0f, playerY + 1.05f, 0f),
                        28f, 28f, 5.0f, 32f),
                    ("Shot5A_MinionClose",
                        new Vector3(-3.6f, SampleY(mapData, new Vector2(-3.6f, 2.2f)) + 0.95f, 2.2f),
                        28f, 24f, 4.5f, 32f),
                    ("Shot5A_TurretBlueClose",
                        new Vector3(turretXZ.x, SampleY(mapData, turretXZ) + 3.2f, turretXZ.y),
                        24f, 36f, 9.8f, 34f),
                };
                foreach (var shot in normalShots)
                {
                    // Each close-up uses the same settle-and-capture sequence as the bookmarks,
                    // with the fog viewer on the shot's focus.
                    ApplyFocusPointCamera(cam, shot.focus, shot.pitch, shot.yaw, shot.distance, shot.fov);
                    if (fow != null) fow.ForceUpdateNow(new Vector2(shot.focus.x, shot.focus.z));
                    if (culler != null) culler.ForceRefresh();
                    for (int f = 0; f < 6; f++) yield return null;
                    yield return new WaitForEndOfFrame();
                    string shotPath = Path.Combine(_cfg.OutputDir, shot.name + ".png");
                    CaptureFramebufferPng(shotPath);
                    Debug.Log($"[RiftBenchmark] Captured {shot.name} ({Screen.width}x{Screen.height}) -> {shotPath}");
                }
            }

            // Animated motion shots: optional video frames + 3 stills.
            if (!_cfg.SkipMotionShots)
            {
                // The QA freeze and world suspension are lifted before the motion sequence; the
                // same two calls run again at the end of the routine, which also covers runs that
                // skip this block.
                DisableQa0TimeFreeze();
                RestoreQaDynamicWorldIfNeeded(atmo);
                if (hud != null) hud.SetActive(false);
                if (fow != null) fow.ForceUpdateNow(Vector2.zero);
                if (culler != null) culler.ForceRefresh();

                // Video frames are written only when VideoSeconds exceeds 0.1; then frameCount is
                // round(VideoSeconds * VideoFps), for example 6 s at 30 fps gives 180 frames,
                // otherwise 20 frames with a 1/30 s step are rendered just for the stills.
                bool writeFrames = _cfg.VideoSeconds > 0.1f;
                int frameCount = writeFrames ? Mathf.RoundToInt(_cfg.VideoSeconds * _cfg.VideoFps) : 20;
                float dt = writeFrames ? (1f / _cfg.VideoFps) : (1f / 30f);
                string framesDir = Path.Combine(_cfg.OutputDir, "video_frames");
                if (writeFrames)
                {
                    Directory.CreateDirectory(framesDir);
                    // captureFramerate makes Unity advance game time by 1/VideoFps per frame
                    // regardless of real time, so animations and effects step evenly between saved
                    // frames.
                    Time.captureFramerate = _cfg.VideoFps;
                }

                var vfxPool = UnityEngine.Object.FindAnyObjectByType<VfxPoolManager>();
                PlayClipLoop(director.Player.gameObject, "Run_Haste");
                for (int i = 0; i < castAnimations.Count; i++) PlayRunLoop(castAnimations[i]);
                // With 180 video frames the stills start at min(90, 175) = 90 and are frames 90 to
                // 92; without video they start at 20 - 10 = 10; below 5 video frames the start is
                // negative, so some or all of the three stills fall outside the loop.
                int stillCaptureFrm = writeFrames ? Mathf.Min(90, frameCount - 5) : frameCount - 10;

                for (int frm = 0; frm < frameCount; frm++)
                {
                    // Motion time comes from the frame index times dt, not from Time, so the route
                    // is the same on every run.
                    float t = frm * dt;
                    // Animated route with varying speed and heading.
                    float sprintPulse = Mathf.Sin(t * 2.4f) > 0.72f ? 1.85f : 1f;
                    float playerOX = Mathf.Sin(t * 1.45f) * 6.8f + Mathf.Sin(t * 3.1f) * 1.4f * sprintPulse;
                    float playerOZ = Mathf.Sin(t * 2.15f) * 4.4f + Mathf.Cos(t * 1.1f) * 2.2f;
                    Vector2 pXZ = new Vector2(playerOX, playerOZ);
                    float py = SampleY(mapData, pXZ);
                    Vector3 beforePlayer = director.Player.transform.position;
                    Vector3 newPlayer = new Vector3(pXZ.x, py, pXZ.y);
                    director.Player.transform.position = newPlayer;
                    Vector3 pu = newPlayer - beforePlayer;
                    pu.y = 0f;
                    // Facing follows the movement since the previous frame; moves under 0.01 units
                    // fall back to world forward.
                    Vector3 playerFacing = pu.sqrMagnitude > 1e-4f ? pu.normalized : Vector3.forward;
                    director.Player.transform.rotation = Quaternion.LookRotation(playerFacing, Vector3.up);
                    // Effects fire only when video frames are written and a pool exists, at fixed
                    // frame indices; bursts past the last frame never fire, and the slash-arc flag
                    // is true on even frames such as 88 and 150 and false on 25.
                    if (vfxPool && writeFrames)
                    {
                        // Deterministic bursts: same frames every run.
                        if (frm == 25 || frm == 88 || frm == 150)
                        {
                            vfxPool.PlayVfx(VfxKind.DashPuff, newPlayer, 1.15f);
                            vfxPool.PlaySlashArc(newPlayer + Vector3.up * 0.75f, playerFacing, 1.35f, ArtBible.DoomCyan, frm % 2 == 0, 3);
                        }

                        if (frm == 52 || frm == 115 || frm == 175)
                        {
                            vfxPool.PlayVfx(VfxKind.ShadowBurst, newPlayer + playerFacing * 1.8f, 1.85f);
                            vfxPool.SpawnDualShockwave(newPlayer + Vector3.up * 0.14f, 4.4f, ArtBible.GloomMagenta);
                            vfxPool.PlayInkImpact(newPlayer + playerFacing * 2.1f + Vector3.up * 0.55f, playerFacing, ArtBible.ShadowPurple, 1.45f);
                        }

                        if (frm == 75 || frm == 138)
                        {
                            vfxPool.PlayVfx(VfxKind.FearNova, newPlayer, 2.0f);
                        }
                    }

                    // Animated cast orbiting around their spawn points and the player.
                    for (int i = 0; i < castTransforms.Count; i++)
                    {
                        Vector2 baseXZ = castXZ[i];
                        // Each enemy gets its own speed and phase offset; for i = 1 at t = 1 the
                        // phase is 1.69 + 1.05 = 2.74.
                        float phase = t * (1.55f + i * 0.14f) + i * 1.05f;
                        Vector2 ofs = new Vector2(Mathf.Sin(phase) * 3.1f, Mathf.Cos(phase * 0.92f) * 2.6f);
                        // The orbit point is pulled 45 percent of the way toward the player, with
                        // the offset shrunk to 65 percent on the player side, so the cast follows
                        // the player while still weaving.
                        Vector2 outXZ = Vector2.Lerp(baseXZ + ofs, pXZ + ofs * 0.65f, 0.45f);
                        float oy = SampleY(mapData, outXZ);
                        Vector3 before = castTransforms[i].position;
                        castTransforms[i].position = new Vector3(outXZ.x, oy, outXZ.y);
                        Vector3 mu = castTransforms[i].position - before;
                        mu.y = 0f;
                        // As with the player, an enemy keeps its rotation when it moved less than
                        // 0.01 units.
                        if (mu.sqrMagnitude > 1e-4f)
                            castTransforms[i].rotation = Quaternion.LookRotation(mu.normalized, Vector3.up);
                    }

                    // The camera focus sits 55 percent of the way from a slow wander toward the
                    // player, while pitch, yaw, distance and field of view stay fixed.
                    Vector2 camFocus = Vector2.Lerp(
                        new Vector2(Mathf.Sin(t * 0.9f) * 7.5f, Mathf.Cos(t * 0.72f) * 5.2f), pXZ, 0.55f);
                    var mbm = new CameraBookmark
                    {
                        FocusXZ = camFocus, PitchDeg = 56f, YawDeg = 15f,
                        Distance = 22f, FovDeg = 38f,
                    };
                    ApplyBookmarkCamera(cam, mbm, mapData);

                    // Fog updates every third frame and culling every tenth, both starting on
                    // frame 0.
                    if (fow != null && (frm % 3 == 0)) fow.ForceUpdateNow(pXZ);
                    if (culler != null && (frm % 10 == 0)) culler.ForceRefresh();

                    yield return new WaitForEndOfFrame();
                    // The stills and the video frame are read from the same finished frame; si is
                    // 0, 1 or 2, and video names are zero-padded to four digits, as in
                    // frame_0042.png.
                    if (frm == stillCaptureFrm || frm == stillCaptureFrm + 1 || frm == stillCaptureFrm + 2)
                    {
                        int si = frm - stillCaptureFrm;
                        CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, $"ShotM_Motion_{si}.png"));
                    }
                    if (writeFrames)
                        CaptureFramebufferPng(Path.Combine(framesDir, $"frame_{frm:D4}.png"));
                }

                // Zero returns game time to real-time stepping after the motion sequence.
                Time.captureFramerate = 0;
            }

            // The blast-cone pose check is logged only in QA freeze or ambient-suspend runs.
            if (_cfg.QaFreezeTimeSec >= 0f || _cfg.QaSuspendAmbient)
                LogBlastConePoseIntegrityForQa();
            // Editor and standalone runs each get their own perf json so neither overwrites the other.
            var perfPath = Path.Combine(_cfg.OutputDir, Application.isEditor
                ? $"perf_{_cfg.StageTag}_editor.json"
                : $"perf_{_cfg.StageTag}_standalone.json");
            // WriteAllText replaces any earlier report with the same stage tag and run kind.
            File.WriteAllText(perfPath, JsonUtility.ToJson(report, prettyPrint: true));
            Debug.Log($"[RiftBenchmark] COMPLETE '{_cfg.StageTag}': MeanFPS={report.avgFps:F1} (±{report.stddevFps:F1}), MeanMs={report.avgFrameMs:F3} (±{report.stddevFrameMs:F3}), P99Ms={report.p99FrameMs:F2}, GPUms={report.avgGpuFrameMs:F2} (supported={report.gpuTimingSupported}), Batches={report.avgBatches:F1}, SetPass={report.avgSetPassCalls:F1}, DrawCalls={report.avgDrawCalls:F1}, Tris={report.avgTriangles:F0} -> {perfPath}");

            // Restore every global QA time-freeze value before quitting.
            DisableQa0TimeFreeze();
            RestoreQaDynamicWorldIfNeeded(atmo);
            // Reached with 0 after the report is written, whether or not measurement, close-ups or
            // motion shots ran.
            FinishAndExit(0);
        }
    }
}
