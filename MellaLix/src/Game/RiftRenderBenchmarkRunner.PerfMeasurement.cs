/*
 * Runs repeated timed measurement windows inside a coroutine and fills a PerfReport with per-run
 * and aggregated frame-time statistics, plus a snapshot of render-pipeline, quality, light and
 * camera settings. Each frame it samples unscaled delta time, FrameTimingManager CPU/GPU timings
 * and Render profiler counters, then reduces them with the shared Average, StdDev and Percentile
 * helpers; Percentile expects sorted input. Static helpers place the camera at a bookmark, capture
 * screenshots and pose animations deterministically. A QA time freeze enqueues a render pass on
 * each camera through beginCameraRendering, and FinishAndExit undoes it and restores
 * Time.timeScale before quitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Profiling;
using MellaLix.Core;
using MellaLix.Horde;
using MellaLix.Persistence;
using MellaLix.VFX;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Must be driven by StartCoroutine because it yields once per frame. It runs
        /// _cfg.Repetitions windows of _cfg.MeasureSeconds each and then writes every result into
        /// r. With zero repetitions no frames are sampled and the averages fall back to 0.
        /// </summary>
        private IEnumerator MeasurePerformanceMultiRunCoroutine(PerfReport r, Camera cam, RiftChunkCuller culler)
        {
            // One slot per run, filled at the index of that run, so the report lists runs in the
            // order they were measured.
            var runResults = new RunMetrics[_cfg.Repetitions];
            var allRunFps = new List<float>(_cfg.Repetitions);
            var allRunAvgMs = new List<float>(_cfg.Repetitions);
            var allRunP99Ms = new List<float>(_cfg.Repetitions);
            var allRunMedianMs = new List<float>(_cfg.Repetitions);
            var allRunP95Ms = new List<float>(_cfg.Repetitions);
            // Unlike frameTimesMs, these timing lists are created once for all runs, so the
            // GPU/CPU statistics pool samples from every run.
            var gpuTimesMs = new List<float>(4096);
            var cpuTimesMs = new List<float>(4096);
            var cpuMainTimesMs = new List<float>(4096);
            var cpuRenderTimesMs = new List<float>(4096);
            // Only index 0, the latest frame, is ever read; the other slots just give
            // GetLatestTimings room to write.
            var timingBuf = new FrameTiming[4];
            // The recorders start before the first run and stay alive until after the last, so
            // LastValue can be read on each measured frame.
            var recSetPass   = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count");
            var recDrawCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
            var recBatches   = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count");
            var recTris      = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
            var recShadowCasters = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Shadow Casters Count");

            // Sums are kept in double so adding thousands of per-frame triangle counts does not
            // lose precision before dividing by totalCounterSamples.
            double sumSetPass = 0, sumDrawCalls = 0, sumBatches = 0, sumTris = 0, sumShadowCasters = 0;
            long totalCounterSamples = 0;
            int totalFramesAllRuns = 0;
            // Starting at MaxValue lets the first positive run minimum replace it; if it is never
            // replaced, the report later writes 0 instead.
            float globalMinMs = float.MaxValue;
            float globalMaxMs = 0f;

            for (int run = 0; run < _cfg.Repetitions; run++)
            {
                // Brief settle gap between runs (500 ms).
                if (run > 0)
                {
                    // Realtime is used so the gap still ends when Time.timeScale is 0 under the QA
                    // freeze.
                    float gapStart = Time.realtimeSinceStartup;
                    while (Time.realtimeSinceStartup - gapStart < 0.5f)
                        yield return null;
                }

                var frameTimesMs = new List<float>(4096);
                float runStart = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - runStart < _cfg.MeasureSeconds)
                {
                    // Yielding first means each sample below describes the frame that just
                    // finished.
                    yield return null;

                    // unscaledDeltaTime ignores timeScale. Only values strictly between 0.01 and
                    // 500 ms are kept, so a 600 ms hitch or a zero delta never enters the run
                    // statistics.
                    float dtMs = Time.unscaledDeltaTime * 1000f;
                    if (dtMs > 0.01f && dtMs < 500f) frameTimesMs.Add(dtMs);

                    // The capture call refreshes the data that GetLatestTimings reads. Values of
                    // 0.0001 ms or less are treated as unavailable and skipped, so each list can
                    // end up shorter than the frame count.
                    FrameTimingManager.CaptureFrameTimings();
                    uint got = FrameTimingManager.GetLatestTimings((uint)timingBuf.Length, timingBuf);
                    if (got > 0)
                    {
                        if (timingBuf[0].gpuFrameTime > 0.0001)
                            gpuTimesMs.Add((float)timingBuf[0].gpuFrameTime);
                        if (timingBuf[0].cpuFrameTime > 0.0001)
                            cpuTimesMs.Add((float)timingBuf[0].cpuFrameTime);
                        if (timingBuf[0].cpuMainThreadFrameTime > 0.0001)
                            cpuMainTimesMs.Add((float)timingBuf[0].cpuMainThreadFrameTime);
                        if (timingBuf[0].cpuRenderThreadFrameTime > 0.0001)
                            cpuRenderTimesMs.Add((float)timingBuf[0].cpuRenderThreadFrameTime);
                    }

                    // A frame counts as one counter sample when any of the four recorders is
                    // valid; every sum is later divided by that same count.
                    if (recSetPass.Valid || recDrawCalls.Valid || recBatches.Valid || recTris.Valid)
                    {
                        if (recSetPass.Valid)   sumSetPass   += recSetPass.LastValue;
                        if (recDrawCalls.Valid) sumDrawCalls += recDrawCalls.LastValue;
                        if (recBatches.Valid)   sumBatches   += recBatches.LastValue;
                        if (recTris.Valid)      sumTris      += recTris.LastValue;
                        if (recShadowCasters.Valid) sumShadowCasters += recShadowCasters.LastValue;
                        totalCounterSamples++;
                    }
                }

                // The actual duration can exceed MeasureSeconds by up to one frame, because the
                // time check runs before the yield.
                float runDurationActual = Time.realtimeSinceStartup - runStart;
                // Sorting is required because Percentile and the min/max reads below index into an
                // ordered list.
                frameTimesMs.Sort();
                float runAvgMs = Average(frameTimesMs);
                // FPS is taken from the mean frame time, not averaged per frame. For example, a
                // 16.667 ms average gives 60 FPS.
                float runAvgFps = runAvgMs > 1e-3f ? 1000f / runAvgMs : 0f;
                float runMedianMs = Percentile(frameTimesMs, 0.5f);
                float runP95Ms = Percentile(frameTimesMs, 0.95f);
                float runP99Ms = Percentile(frameTimesMs, 0.99f);
                float runMinMs = frameTimesMs.Count > 0 ? frameTimesMs[0] : 0f;
                float runMaxMs = frameTimesMs.Count > 0 ? frameTimesMs[frameTimesMs.Count - 1] : 0f;
                // An empty run reports a minimum of 0, and the positive check keeps that 0 out of
                // the global minimum.
                if (runMinMs > 0f && runMinMs < globalMinMs) globalMinMs = runMinMs;
                if (runMaxMs > globalMaxMs) globalMaxMs = runMaxMs;

                // runIndex is 1-based to match the log line below.
                runResults[run] = new RunMetrics
                {
                    runIndex = run + 1,
                    durationSeconds = runDurationActual,
                    frameCount = frameTimesMs.Count,
                    avgFps = runAvgFps,
                    avgFrameMs = runAvgMs,
                    medianFrameMs = runMedianMs,
                    p95FrameMs = runP95Ms,
                    p99FrameMs = runP99Ms,
                    minFrameMs = runMinMs,
                    maxFrameMs = runMaxMs,
                };
                // These per-run summaries feed the cross-run means and standard deviations in the
                // report.
                allRunFps.Add(runAvgFps);
                allRunAvgMs.Add(runAvgMs);
                allRunMedianMs.Add(runMedianMs);
                allRunP95Ms.Add(runP95Ms);
                allRunP99Ms.Add(runP99Ms);
                totalFramesAllRuns += frameTimesMs.Count;

                Debug.Log($"[RiftBenchmark] Run {run+1}/{_cfg.Repetitions} ({runDurationActual:F2}s, {frameTimesMs.Count} frames): " +
                          $"AvgFPS={runAvgFps:F1}, AvgMs={runAvgMs:F3}, P99Ms={runP99Ms:F3}");
            }

            // The recorders are released only after the final run, since every run reads them.
            recSetPass.Dispose();
            recDrawCalls.Dispose();
            recBatches.Dispose();
            recTris.Dispose();
            recShadowCasters.Dispose();

            // Aggregate metrics across the multi-run series.
            r.stageTag = _cfg.StageTag;
            // The label only separates the editor from every other runtime.
            r.environment = Application.isEditor ? "UnityEditor" : "StandaloneLinux64";
            r.unityVersion = Application.unityVersion;
            r.graphicsDeviceName = SystemInfo.graphicsDeviceName;
            r.graphicsDeviceType = SystemInfo.graphicsDeviceType.ToString();
            r.screenWidth = Screen.width;
            r.screenHeight = Screen.height;
            r.measuredFrames = totalFramesAllRuns;

            // With a single repetition the cross-run standard deviations come out as 0, because
            // StdDev needs at least two values.
            r.avgFps = Average(allRunFps);
            r.stddevFps = StdDev(allRunFps, r.avgFps);
            r.avgFrameMs = Average(allRunAvgMs);
            r.stddevFrameMs = StdDev(allRunAvgMs, r.avgFrameMs);
            // The reported median, P95 and P99 are means of the per-run percentiles, not
            // percentiles of all frames pooled together.
            r.medianFrameMs = Average(allRunMedianMs);
            r.p95FrameMs = Average(allRunP95Ms);
            r.p99FrameMs = Average(allRunP99Ms);
            r.minFrameMs = globalMinMs < float.MaxValue ? globalMinMs : 0f;
            r.maxFrameMs = globalMaxMs;

            // Only the GPU and total-CPU lists are sorted, because only they go through
            // Percentile; the thread lists are just averaged.
            gpuTimesMs.Sort();
            cpuTimesMs.Sort();
            r.avgGpuFrameMs = Average(gpuTimesMs);
            r.stddevGpuFrameMs = StdDev(gpuTimesMs, r.avgGpuFrameMs);
            r.p95GpuFrameMs = Percentile(gpuTimesMs, 0.95f);
            r.p99GpuFrameMs = Percentile(gpuTimesMs, 0.99f);
            r.avgCpuFrameMs = Average(cpuTimesMs);
            r.stddevCpuFrameMs = StdDev(cpuTimesMs, r.avgCpuFrameMs);
            r.p95CpuFrameMs = Percentile(cpuTimesMs, 0.95f);
            r.p99CpuFrameMs = Percentile(cpuTimesMs, 0.99f);
            r.avgCpuMainThreadMs = Average(cpuMainTimesMs);
            r.avgCpuRenderThreadMs = Average(cpuRenderTimesMs);
            // Derived from the averaged P99 frame time. For example, a P99 of 25 ms gives 40 FPS.
            r.onePercentLowFps = r.p99FrameMs > 1e-3f ? 1000f / r.p99FrameMs : 0f;
            // GPU support is inferred from whether any GPU sample above the threshold arrived.
            r.gpuTimingSupported = gpuTimesMs.Count > 0;
            r.gpuTimingNote = r.gpuTimingSupported
                ? $"Unity FrameTimingManager GPU/CPU timestamps active ({gpuTimesMs.Count} GPU samples)."
                : "FrameTimingManager returned 0 (PlayerSettings.enableFrameTimingStats not enabled — external nvidia-smi telemetry collected alongside).";
            r.runs = runResults;
            // This guard avoids dividing by zero; without samples the counter averages keep
            // whatever values r already held.
            if (totalCounterSamples > 0)
            {
                r.avgSetPassCalls    = (float)(sumSetPass    / totalCounterSamples);
                r.avgDrawCalls       = (float)(sumDrawCalls  / totalCounterSamples);
                r.avgBatches         = (float)(sumBatches    / totalCounterSamples);
                r.avgTriangles       = (float)(sumTris       / totalCounterSamples);
                r.avgShadowCasters   = (float)(sumShadowCasters / totalCounterSamples);
            }

            // This also rewrites the environment fields set above, and it reads settings after
            // measuring, so they reflect the end state.
            PopulateStaticRenderMetadata(r, cam, culler);
        }

        /// <summary>
        /// Reads the current global, quality, URP, light and camera settings into r without
        /// measuring anything. visibleRiftChunks is -1 when there is no culler.
        /// </summary>
        private void PopulateStaticRenderMetadata(PerfReport r, Camera cam, RiftChunkCuller culler)
        {
            r.stageTag = _cfg.StageTag;
            r.environment = Application.isEditor ? "UnityEditor" : "StandaloneLinux64";
            r.unityVersion = Application.unityVersion;
            r.graphicsDeviceName = SystemInfo.graphicsDeviceName;
            r.graphicsDeviceType = SystemInfo.graphicsDeviceType.ToString();
            r.screenWidth = Screen.width;
            r.screenHeight = Screen.height;
            r.srpBatcherEnabled = UnityEngine.Rendering.GraphicsSettings.useScriptableRenderPipelineBatching;
            r.anisotropicFilteringMode = QualitySettings.anisotropicFiltering.ToString();
            r.globalTextureMipmapLimit = QualitySettings.globalTextureMipmapLimit;
            r.visibleRiftChunks = culler != null ? culler.VisibleChunks : -1;

            // URP fields are filled only when the active pipeline asset is a
            // UniversalRenderPipelineAsset; otherwise they keep their previous values.
            var urpAsset = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urpAsset != null)
            {
                r.urpAssetName = urpAsset.name;
                r.renderScale = urpAsset.renderScale;
                r.msaaSampleCount = urpAsset.msaaSampleCount;
                r.supportsHDR = urpAsset.supportsHDR;
                r.shadowDistance = urpAsset.shadowDistance;
                r.shadowCascadeCount = urpAsset.shadowCascadeCount;
                r.mainLightShadowmapResolution = urpAsset.mainLightShadowmapResolution;
                r.shadowDepthBias = urpAsset.shadowDepthBias;
                r.shadowNormalBias = urpAsset.shadowNormalBias;
                r.cascadeBorder = urpAsset.cascadeBorder;
                // Formats only the split values that the cascade count uses. For example, three
                // cascades with splits (0.25, 0.6) give "0.25,0.60", and any other count, such as
                // 1, gives "1.00".
                r.cascadeSplits = urpAsset.shadowCascadeCount switch
                {
                    2 => $"{urpAsset.cascade2Split:F2}",
                    3 => $"{urpAsset.cascade3Split.x:F2},{urpAsset.cascade3Split.y:F2}",
                    4 => $"{urpAsset.cascade4Split.x:F2},{urpAsset.cascade4Split.y:F2},{urpAsset.cascade4Split.z:F2}",
                    _ => "1.00",
                };
                r.upscalingFilter = urpAsset.upscalingFilter.ToString();
            }

            // Unsorted search: when there are several directional lights, the one whose shadow
            // settings are reported is whichever comes first in the array.
            var lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null) continue;
                if (lights[i].type == LightType.Directional)
                {
                    var lightData = lights[i].GetUniversalAdditionalLightData();
                    r.sunShadowType = lights[i].shadows.ToString();
                    r.softShadowQuality = lightData != null ? lightData.softShadowQuality.ToString() : "none";
                    break;
                }
            }

            if (cam != null)
            {
                r.allowDynamicResolution = cam.allowDynamicResolution;
                // Antialiasing, post-processing and stack fields are written only when the camera
                // has URP additional data.
                if (cam.TryGetComponent<UniversalAdditionalCameraData>(out var cd))
                {
                    r.cameraAntialiasing = cd.antialiasing.ToString();
                    r.cameraAntialiasingQuality = cd.antialiasingQuality.ToString();
                    r.renderPostProcessing = cd.renderPostProcessing;
                    r.cameraStackCount = cd.cameraStack != null ? cd.cameraStack.Count : 0;
                }
            }
        }

        private static string FormatCategoryStats(RiftTextureQualityRuntime.CategoryTextureStats s)
        {
            // Builds a single-line summary, with the anisotropy range shown as min..max.
            return $"total={s.Total}, trilinear={s.Trilinear}, bilinear={s.Bilinear}, mipmaps={s.WithMipmaps}, aniso=[{s.MinAniso}..{s.MaxAniso}]";
        }

        /// <summary>
        /// Places the camera at the bookmark focus on the terrain plus an orbit offset, then
        /// applies pitch and yaw with no roll. The height is 0 when mapData is null.
        /// </summary>
        private static void ApplyBookmarkCamera(Camera cam, CameraBookmark bm, ArenaMapData mapData)
        {
            if (cam == null) return;
            float focusY = SampleY(mapData, bm.FocusXZ);
            Vector3 offset = CameraRigMath.ComputeCameraOffset(bm.Distance, bm.PitchDeg, bm.YawDeg);
            Vector3 pos = new Vector3(bm.FocusXZ.x, focusY, bm.FocusXZ.y) + offset;
            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.Euler(bm.PitchDeg, bm.YawDeg, 0f);
            cam.fieldOfView = bm.FovDeg;
        }

        private static float SampleY(ArenaMapData mapData, Vector2 xz)
        {
            if (mapData == null) return 0f;
            return mapData.SampleHeight(xz);
        }

        /// <summary>
        /// Returns without writing anything when no texture is captured. The texture is destroyed
        /// once encoded, and WriteAllBytes replaces any existing file at fullPath.
        /// </summary>
        private static void CaptureFramebufferPng(string fullPath)
        {
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            if (tex == null) return;
            byte[] png = tex.EncodeToPNG();
            UnityEngine.Object.Destroy(tex);
            File.WriteAllBytes(fullPath, png);
        }

        /// <summary>
        /// Stops everything, gives this one clip full weight, sets its time to normalizedTime times
        /// its length, and calls Sample so the pose applies immediately. Speed 0 then keeps the
        /// clip from advancing. For example, 0.5 on a 2 s clip poses it at 1 s. Missing objects or
        /// clips are silently ignored.
        /// </summary>
        private static void PlayClipDeterministic(GameObject go, string clipName, float normalizedTime)
        {
            if (go == null) return;
            var anim = go.GetComponentInChildren<Animation>(true);
            if (anim == null || anim[clipName] == null) return;
            anim.Stop();
            var state = anim[clipName];
            state.enabled = true;
            state.weight = 1f;
            state.time = state.length * normalizedTime;
            anim.Sample();
            state.speed = 0f;
        }

        /// <summary>
        /// Forces looping at normal speed before Play, so the clip keeps cycling rather than
        /// stopping after one pass.
        /// </summary>
        private static void PlayClipLoop(GameObject go, string clipName)
        {
            if (go == null) return;
            var anim = go.GetComponentInChildren<Animation>(true);
            if (anim == null || anim[clipName] == null) return;
            var state = anim[clipName];
            state.wrapMode = WrapMode.Loop;
            state.speed = 1f;
            anim.Play(clipName);
        }

        /// <summary>
        /// Deterministic idle pose sample (no looping state left playing).
        /// Briar and Dragon rigs use <see cref="EnemyAnimationDriver.ClipIdle"/> when present; others use the first idle clip.
        /// </summary>
        private static void SampleIdlePose(Animation anim, float normalizedTime)
        {
            if (anim == null) return;
            AnimationState chosen = null;
            var driver = anim.GetComponentInParent<EnemyAnimationDriver>();
            if (driver != null && !string.IsNullOrEmpty(driver.ClipIdle) && anim[driver.ClipIdle] != null)
            {
                var gn = driver.gameObject.name;
                if (gn.IndexOf("Briar", StringComparison.OrdinalIgnoreCase) >= 0
                    || gn.IndexOf("Dragon", StringComparison.OrdinalIgnoreCase) >= 0)
                    chosen = anim[driver.ClipIdle];
            }
            if (chosen == null)
            {
                // Fallback scan: the first clip named with "idle" and longer than 0.02 s wins
                // immediately. Otherwise the first non-death clip of usable length is kept. For
                // example, [walk, death, idle_a] picks idle_a, and [death, walk] picks walk.
                foreach (AnimationState state in anim)
                {
                    if (state == null || state.clip == null) continue;
                    string n = state.name.ToLowerInvariant();
                    if (n.Contains("idle") && state.length > 0.02f) { chosen = state; break; }
                    if (chosen == null && !n.Contains("death") && state.length > 0.02f)
                        chosen = state;
                }
            }
            if (chosen == null) return;
            anim.Stop();
            chosen.enabled = true;
            chosen.weight = 1f;
            // The modulo wraps the phase, so 1.25 poses the clip a quarter of the way through.
            chosen.time = chosen.length * (normalizedTime % 1f);
            anim.Sample();
            chosen.speed = 0f;
        }

        /// <summary>Plays a looping run clip, falling back to an idle clip.</summary>
        private static void PlayRunLoop(Animation anim)
        {
            if (anim == null) return;
            AnimationState chosen = null;
            // The first clip whose name contains "run" wins. Until one is found, the first "idle"
            // clip is held as the fallback.
            foreach (AnimationState state in anim)
            {
                if (state == null || state.clip == null) continue;
                string n = state.name.ToLowerInvariant();
                if (n.Contains("run")) { chosen = state; break; }
                if (chosen == null && n.Contains("idle")) chosen = state;
            }
            if (chosen == null) return;
            chosen.wrapMode = WrapMode.Loop;
            chosen.speed = 1f;
            anim.Play(chosen.name);
        }

        /// <summary>
        /// Accumulates in double and returns 0 for a null or empty list, so callers need no count
        /// checks.
        /// </summary>
        private static float Average(List<float> list)
        {
            if (list == null || list.Count == 0) return 0f;
            double sum = 0;
            for (int i = 0; i < list.Count; i++) sum += list[i];
            return (float)(sum / list.Count);
        }

        /// <summary>
        /// This is a population standard deviation, dividing by N, and it returns 0 for fewer than
        /// two values. For example, [10, 14] with mean 12 gives sqrt((4 + 4) / 2) = 2.
        /// </summary>
        private static float StdDev(List<float> list, float mean)
        {
            if (list == null || list.Count < 2) return 0f;
            double sq = 0;
            for (int i = 0; i < list.Count; i++)
            {
                double d = list[i] - mean;
                sq += d * d;
            }
            return (float)System.Math.Sqrt(sq / list.Count);
        }

        /// <summary>
        /// Nearest-rank with the index rounded down, so no interpolation. For 100 samples, p = 0.99
        /// gives floor(98.01) = 98. For 4 samples, p = 0.5 picks index 1, the lower middle value.
        /// </summary>
        private static float Percentile(List<float> sorted, float p)
        {
            if (sorted == null || sorted.Count == 0) return 0f;
            int idx = Mathf.Clamp(Mathf.FloorToInt(p * (sorted.Count - 1)), 0, sorted.Count - 1);
            return sorted[idx];
        }

        private void FinishAndExit(int exitCode)
        {
            // Always restore the QA-0 time freeze before exiting.
            bool freezeWasActive = _qaTimeFreezeActive || _qaTimeScaleOverridden;
            DisableQa0TimeFreeze();

            if (freezeWasActive || _cfg.QaFreezeTimeSec >= 0f || _cfg.Qa0ReproMode)
            {
                Debug.Log($"[QA-0] Post-exit restoration check (exitCode={exitCode}, quitOnComplete={_cfg.QuitOnComplete}): " +
                    $"freezeActive={_qaTimeFreezeActive}, timeScale={Time.timeScale:F2}.");
            }
            // When QuitOnComplete is off, the freeze is still undone but the application keeps
            // running.
            if (!_cfg.QuitOnComplete) return;
            Application.Quit(exitCode);
        }

        /// <summary>
        /// Subscribed only while the freeze is active. It enqueues the frozen-time pass on each
        /// camera that renders, and cameras without URP data or a renderer are skipped.
        /// </summary>
        private void OnQaBeginCameraRendering(ScriptableRenderContext context, Camera cam)
        {
            if (!_qaTimeFreezeActive || _qaFrozenTimePass == null || cam == null)
                return;

            if (cam.TryGetComponent<UniversalAdditionalCameraData>(out var addlData) && addlData.scriptableRenderer != null)
            {
                addlData.scriptableRenderer.EnqueuePass(_qaFrozenTimePass);
            }
        }

        /// <summary>
        /// Reuses one pass instance and only updates its time. The flag guards stop a second
        /// subscription and stop a repeat call from replacing the saved timeScale with the 0
        /// already set.
        /// </summary>
        private void EnableQa0TimeFreeze(float frozenTimeSec, bool freezeTimeScale)
        {
            if (_qaFrozenTimePass == null)
                _qaFrozenTimePass = new QaFrozenShaderTimePass(frozenTimeSec);
            else
                _qaFrozenTimePass.SetFrozenTime(frozenTimeSec);

            if (!_qaTimeFreezeActive)
            {
                _qaTimeFreezeActive = true;
                RenderPipelineManager.beginCameraRendering += OnQaBeginCameraRendering;
            }

            if (freezeTimeScale && !_qaTimeScaleOverridden)
            {
                _qaSavedTimeScale = Time.timeScale;
                _qaTimeScaleOverridden = true;
                Time.timeScale = 0f;
            }

            Debug.Log($"[QA-0] Shader _Time frozen at t={frozenTimeSec:F3}s via URP RenderGraph pass " +
                $"(timeScaleFrozen={freezeTimeScale}, Time.timeScale={Time.timeScale:F2}).");
        }

        /// <summary>
        /// Undoes only what was enabled, so calling it again does nothing. The flags are captured
        /// first so the log can report what was restored.
        /// </summary>
        private void DisableQa0TimeFreeze()
        {
            bool wasFreezeActive = _qaTimeFreezeActive;
            bool wasTimeScaleOverridden = _qaTimeScaleOverridden;
            if (_qaTimeFreezeActive)
            {
                RenderPipelineManager.beginCameraRendering -= OnQaBeginCameraRendering;
                _qaTimeFreezeActive = false;
            }
            if (_qaTimeScaleOverridden)
            {
                Time.timeScale = _qaSavedTimeScale;
                _qaTimeScaleOverridden = false;
            }
            if (wasFreezeActive || wasTimeScaleOverridden)
            {
                Debug.Log($"[QA-0] TimeFreeze restored (wasFreezeActive={wasFreezeActive}, " +
                    $"wasTimeScaleOverridden={wasTimeScaleOverridden}, Time.timeScale={Time.timeScale:F2}).");
            }
        }

        /// <summary>
        /// Prefers the atmosphere's own reference. Otherwise it searches the scene, including
        /// inactive objects, and may still return null.
        /// </summary>
        private static RiftAmbientLifeSystem ResolveAmbientLifeSystem(RiftAtmosphereController atmo)
        {
            if (atmo != null && atmo.AmbientLife != null)
                return atmo.AmbientLife;
            return FindAnyObjectByType<RiftAmbientLifeSystem>(FindObjectsInactive.Include);
        }

        private static RiftLocalLightEvalMode ResolveQaLocalLightMode(BenchmarkConfig cfg, bool qaActive)
        {
            string raw = cfg.QaLocalLightsMode;
            if (!string.IsNullOrEmpty(raw))
            {
                // Matching is exact and case-sensitive, so "Frozen" or an unknown word falls
                // through to the default below.
                switch (raw)
                {
                    case "off":
                    case "none":
                    case "disabled":
                    case "zero":
                        return RiftLocalLightEvalMode.Disabled;
                    case "live":
                    case "dynamic":
                        return RiftLocalLightEvalMode.Live;
                    case "frozen":
                    case "deterministic":
                    case "phase":
                        return RiftLocalLightEvalMode.FrozenPhase;
                }
            }
            // The default depends on QA mode: FrozenPhase when qaActive, Live otherwise.
            return qaActive ? RiftLocalLightEvalMode.FrozenPhase : RiftLocalLightEvalMode.Live;
        }

        /// <summary>
        /// A negative value means unset. The explicit phase wins, then the freeze time, and 12 s is
        /// used when neither is set.
        /// </summary>
        private static float ResolveQaLocalLightPhase(BenchmarkConfig cfg)
        {
            if (cfg.QaLocalLightsPhaseSec >= 0f)
                return cfg.QaLocalLightsPhaseSec;
            if (cfg.QaFreezeTimeSec >= 0f)
                return cfg.QaFreezeTimeSec;
            return 12f;
        }
    }
}
