/*
 * Launched with a -riftBenchmark= argument, this runner creates itself after scene load, parses
 * every -rift… option into a BenchmarkConfig and starts RunRoutine as a coroutine. It can then
 * push render settings in memory, never to disk. A fixed high-quality baseline goes to quality
 * settings, the active URP asset, directional lights, cameras and volumes. Optional overrides then
 * change texture filtering, antialiasing, and the Stage 4 shadow, reflection-probe and
 * contact-shadow experiments, and record the chosen values in a PerfReport. The baseline and the
 * overrides write the same URP fields and shader globals, so whichever runs last wins. The runner
 * also tracks QA time-freeze state, which OnDestroy hands to DisableQa0TimeFreeze.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MellaLix.Audio;
using MellaLix.Core;
using MellaLix.Horde;
using MellaLix.Persistence;
using MellaLix.UI;
using MellaLix.VFX;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MellaLix.Game
{
    /// <summary>
    /// Benchmark de renderização temporário para comparação objetiva.
    /// Executado automaticamente via CommandLine -riftBenchmark=<tag> e sai do Unity ao final.
    /// </summary>
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Assigned by AutoBootstrapFromCli between AddComponent and StartCoroutine, so it is set
        /// before RunRoutine reads it. The Apply methods read it without any check of their own.
        /// </summary>
        private BenchmarkConfig _cfg;

        /// <summary>
        /// Exposed read-only through IsQaTimeFreezeActive; the fields below it hold the matching
        /// shader-time pass and whether time scale was overridden.
        /// </summary>
        private bool _qaTimeFreezeActive;
        private QaFrozenShaderTimePass _qaFrozenTimePass;
        private bool _qaTimeScaleOverridden;

        /// <summary>Indica se o relógio visual do Rift está congelado via runner QA.</summary>
        public bool IsQaTimeFreezeActive => _qaTimeFreezeActive;

        private void OnDestroy()
        {
            // Called on every destroy, whether or not a freeze was ever started.
            DisableQa0TimeFreeze();
        }

        // Tracked system references for time/ambient suspension.
        private RiftAmbientLifeSystem _qaTrackedAmbientLife;
        private RiftAtmosphereController _qaTrackedAtmo;
        private RiftWaterRippleSystem _qaTrackedRipples;
        private Horde.BlastConeManager _qaTrackedBlastCones;
        private bool _qaDynamicWorldModified;

        // --- CLI / bootstrap ---
        private static bool _bootstrapped;
        /// <summary>
        /// SubsystemRegistration runs before AfterSceneLoad, so the flag is cleared before the
        /// bootstrap checks it. When the editor skips domain reload, a new play session can then
        /// create a runner again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _bootstrapped = false;
        }

        /// <summary>Inicia o runner automaticamente quando o processo recebe <c>-riftBenchmark=…</c>.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoBootstrapFromCli()
        {
            // Stops a second runner being created if this entry point is reached again in the same
            // session.
            if (_bootstrapped) return;
            // The whole command line goes to ParseArgs, including the executable path at index 0,
            // which matches no prefix and is skipped.
            BenchmarkConfig cfg = ParseArgs(Environment.GetCommandLineArgs());
            // Only a non-empty -riftBenchmark= value turns Enabled on; any other -rift options on
            // their own do nothing here.
            if (!cfg.Enabled)
                return;
            // The flag is set only after the config is known to be enabled, so a run without the
            // argument leaves later calls free to bootstrap.
            _bootstrapped = true;

            var go = new GameObject("RiftRenderBenchmarkRunner");
            // Keeps the runner object, and with it the running coroutine, alive across scene
            // loads.
            DontDestroyOnLoad(go);
            var runner = go.AddComponent<RiftRenderBenchmarkRunner>();
            // Must happen before StartCoroutine, because RunRoutine reads the config.
            runner._cfg = cfg;
            runner.StartCoroutine(runner.RunRoutine());
        }

        /// <summary>Lê os argumentos <c>-rift…</c> da linha de comando e monta a configuração do benchmark.</summary>
        public static BenchmarkConfig ParseArgs(string[] args)
        {
            // Defaults double as "no override" sentinels that the Apply methods test. Zero shadow
            // resolution or cascades, negative distance or bias, -1 contact shadows or toon
            // inking, and empty strings all keep the baseline. Fields not listed here, such as
            // VexVisualScaleTest and the showcase flags, start at their type defaults.
            var cfg = new BenchmarkConfig
            {
                Enabled = false,
                StageTag = "stage1_baseline",
                OutputDir = Path.Combine(Application.persistentDataPath, "render_benchmark"),
                WarmupSeconds = 2.5f,
                MinWarmupFrames = 120,
                MeasureSeconds = 10.0f,
                Repetitions = 3,
                TargetWidth = 1920,
                TargetHeight = 1080,
                TexFilterOverride = "",
                AaModeOverride = "",
                ShadowResolution = 0,
                ShadowCascades = 0,
                ShadowDistance = -1f,
                ShadowDepthBias = -1f,
                ShadowNormalBias = -1f,
                SoftShadowOverride = "",
                ShadowCastMode = "",
                ReflectionProbeTest = false,
                ContactShadowsOverride = -1, // -1 = default, 0 = off, 1 = on
                GameplayQaMode = false,
                Stage5aNormalsMode = "",
                Stage5aQaMode = false,
                Stage5aAll28QaMode = false,
                Stage5aOnlyModels = "",
                VideoSeconds = 0.0f,
                VideoFps = 30,
                SkipMotionShots = false,
                SkipPerf = false,
                QuitOnComplete = true,
                QaFreezeTimeSec = -1f,
                QaSuspendAmbient = false,
                QaLocalLightsMode = "",
                QaLocalLightsPhaseSec = -1f,
                Qa0ReproMode = false,
                QaReproPasses = 2,
                QaReproDelaySec = 1.5f,
                QaNoPostProcess = false,
                QaWeathers = "",
                QaViews = "",
                QaVerifyStealth = false,
                ToonInkingOverride = -1 // -1 = default (ligado), 0 = forçar desligado, 1 = forçar ligado
            };

            // A null array returns the defaults, so the benchmark stays disabled.
            if (args == null) return cfg;
            // Each argument is tested against the options in order and stops at the first match. A
            // repeated option overwrites the earlier one, so "-riftRuns=2 -riftRuns=5" gives 5.
            // Every value prefix ends in '=', so -riftBenchmark= does not catch
            // -riftBenchmarkOut=.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.IsNullOrEmpty(arg)) continue;

                // Enabling and naming the stage happen together. A bare "-riftBenchmark=" yields
                // an empty value, so TryParseValue fails and the run stays disabled.
                if (TryParseValue(arg, "-riftBenchmark=", out string v)) { cfg.Enabled = true; cfg.StageTag = v; continue; }
                if (TryParseValue(arg, "-riftBenchmarkOut=", out string o)) { cfg.OutputDir = o; continue; }
                // Floats parse with the invariant culture, so "2.5" reads the same on any locale.
                // If the number fails to parse, the argument falls through, matches nothing else
                // and the default stays. Values are clamped, so -riftWarmupSec=45 gives 30 and 0.1
                // gives 0.5.
                if (TryParseValue(arg, "-riftWarmupSec=", out string wsStr) && float.TryParse(wsStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float ws)) { cfg.WarmupSeconds = Mathf.Clamp(ws, 0.5f, 30f); continue; }
                // Integer options parse with the current culture and are clamped. For example,
                // -riftWarmupFrames=5 becomes 10 and 1000 becomes 600.
                if (TryParseValue(arg, "-riftWarmupFrames=", out string wfStr) && int.TryParse(wfStr, out int wf)) { cfg.MinWarmupFrames = Mathf.Clamp(wf, 10, 600); continue; }
                if (TryParseValue(arg, "-riftMeasureSec=", out string msStr) && float.TryParse(msStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float ms)) { cfg.MeasureSeconds = Mathf.Clamp(ms, 1f, 60f); continue; }
                if (TryParseValue(arg, "-riftRuns=", out string rStr) && int.TryParse(rStr, out int r)) { cfg.Repetitions = Mathf.Clamp(r, 1, 10); continue; }
                // String modes are lower-cased here so the switch statements in the Apply methods
                // match regardless of the case typed.
                if (TryParseValue(arg, "-riftTexFilter=", out string tf)) { cfg.TexFilterOverride = tf.ToLowerInvariant(); continue; }
                if (TryParseValue(arg, "-riftAaMode=", out string am)) { cfg.AaModeOverride = am.ToLowerInvariant(); continue; }
                if (TryParseValue(arg, "-riftShadowRes=", out string sr) && int.TryParse(sr, out int shr)) { cfg.ShadowResolution = Mathf.Clamp(shr, 256, 4096); continue; }
                if (TryParseValue(arg, "-riftCascades=", out string cc) && int.TryParse(cc, out int cas)) { cfg.ShadowCascades = Mathf.Clamp(cas, 1, 4); continue; }
                if (TryParseValue(arg, "-riftShadowDist=", out string sd) && float.TryParse(sd, NumberStyles.Float, CultureInfo.InvariantCulture, out float dist)) { cfg.ShadowDistance = Mathf.Clamp(dist, 0f, 150f); continue; }
                if (TryParseValue(arg, "-riftShadowDepthBias=", out string sdb) && float.TryParse(sdb, NumberStyles.Float, CultureInfo.InvariantCulture, out float db)) { cfg.ShadowDepthBias = Mathf.Clamp(db, 0f, 4f); continue; }
                if (TryParseValue(arg, "-riftShadowNormalBias=", out string snb) && float.TryParse(snb, NumberStyles.Float, CultureInfo.InvariantCulture, out float nb)) { cfg.ShadowNormalBias = Mathf.Clamp(nb, 0f, 4f); continue; }
                if (TryParseValue(arg, "-riftSoftShadow=", out string ss)) { cfg.SoftShadowOverride = ss.ToLowerInvariant(); continue; }
                if (TryParseValue(arg, "-riftShadowCastMode=", out string scm)) { cfg.ShadowCastMode = scm.ToLowerInvariant(); continue; }
                // Only "1" or "true" in any case turns the probe test on; any other value, such as
                // "yes", leaves it off.
                if (TryParseValue(arg, "-riftReflProbe=", out string rp)) { cfg.ReflectionProbeTest = (rp == "1" || rp.Equals("true", StringComparison.OrdinalIgnoreCase)); continue; }
                // Giving this option always chooses explicitly. "1" or "true" maps to 1, and
                // anything else maps to 0 (force off), never back to the -1 default.
                if (TryParseValue(arg, "-riftContactShadows=", out string css)) { cfg.ContactShadowsOverride = (css == "1" || css.Equals("true", StringComparison.OrdinalIgnoreCase)) ? 1 : 0; continue; }
                // Bare flags are compared as whole strings with Equals, so a form such as
                // "-riftStage4GameplayQa=1" matches nothing and is ignored.
                if (arg.Equals("-riftStage4GameplayQa", StringComparison.OrdinalIgnoreCase)) { cfg.GameplayQaMode = true; continue; }
                if (TryParseValue(arg, "-riftStage5aNormals=", out string s5n)) { cfg.Stage5aNormalsMode = s5n.ToLowerInvariant(); continue; }
                if (arg.Equals("-riftStage5aQa", StringComparison.OrdinalIgnoreCase)) { cfg.Stage5aQaMode = true; continue; }
                if (arg.Equals("-riftStage5aAll28Qa", StringComparison.OrdinalIgnoreCase)) { cfg.Stage5aAll28QaMode = true; continue; }
                // The model list is stored as given, without lower-casing or splitting.
                if (TryParseValue(arg, "-riftStage5aModels=", out string s5m)) { cfg.Stage5aOnlyModels = s5m; continue; }
                // Resolution is clamped per axis, so -riftWidth=5000 gives 3840 and
                // -riftHeight=300 gives 480.
                if (TryParseValue(arg, "-riftWidth=", out string wStr) && int.TryParse(wStr, out int w)) { cfg.TargetWidth = Mathf.Clamp(w, 640, 3840); continue; }
                if (TryParseValue(arg, "-riftHeight=", out string hStr) && int.TryParse(hStr, out int h)) { cfg.TargetHeight = Mathf.Clamp(h, 480, 2160); continue; }
                if (TryParseValue(arg, "-riftVideoSec=", out string vsStr) && float.TryParse(vsStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float vs)) { cfg.VideoSeconds = Mathf.Clamp(vs, 0f, 15f); continue; }
                if (TryParseValue(arg, "-riftVideoFps=", out string vfStr) && int.TryParse(vfStr, out int vf)) { cfg.VideoFps = Mathf.Clamp(vf, 15, 60); continue; }
                if (arg.Equals("-riftSkipMotion", StringComparison.OrdinalIgnoreCase)) { cfg.SkipMotionShots = true; continue; }
                if (arg.Equals("-riftSkipPerf", StringComparison.OrdinalIgnoreCase)) { cfg.SkipPerf = true; continue; }
                if (arg.Equals("-riftNoQuit", StringComparison.OrdinalIgnoreCase)) { cfg.QuitOnComplete = false; continue; }
                // Unlike most numeric options, the freeze time is stored without clamping, so a
                // negative value keeps the same sign as the -1 default.
                if (TryParseValue(arg, "-riftQaFreezeTime=", out string qtStr) && float.TryParse(qtStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float qt)) { cfg.QaFreezeTimeSec = qt; continue; }
                if (arg.Equals("-riftQaSuspendAmbient", StringComparison.OrdinalIgnoreCase)) { cfg.QaSuspendAmbient = true; continue; }
                if (TryParseValue(arg, "-riftQaLocalLights=", out string qll)) { cfg.QaLocalLightsMode = qll.ToLowerInvariant(); continue; }
                // The local-lights phase is also stored unclamped.
                if (TryParseValue(arg, "-riftQaLocalLightsPhase=", out string qlp) && float.TryParse(qlp, NumberStyles.Float, CultureInfo.InvariantCulture, out float qlphps)) { cfg.QaLocalLightsPhaseSec = qlphps; continue; }
                if (arg.Equals("-riftQa0Repro", StringComparison.OrdinalIgnoreCase)) { cfg.Qa0ReproMode = true; continue; }
                if (TryParseValue(arg, "-riftQaReproPasses=", out string qrp) && int.TryParse(qrp, out int qrps)) { cfg.QaReproPasses = Mathf.Clamp(qrps, 1, 10); continue; }
                if (TryParseValue(arg, "-riftQaReproDelaySec=", out string qrd) && float.TryParse(qrd, NumberStyles.Float, CultureInfo.InvariantCulture, out float qrdc)) { cfg.QaReproDelaySec = Mathf.Clamp(qrdc, 0f, 15f); continue; }
                if (arg.Equals("-riftQaNoPostProcess", StringComparison.OrdinalIgnoreCase)) { cfg.QaNoPostProcess = true; continue; }
                if (TryParseValue(arg, "-riftQaWeathers=", out string qw)) { cfg.QaWeathers = qw; continue; }
                if (TryParseValue(arg, "-riftQaViews=", out string qv)) { cfg.QaViews = qv; continue; }
                if (arg.Equals("-riftQaVerifyStealth", StringComparison.OrdinalIgnoreCase)) { cfg.QaVerifyStealth = true; continue; }
                // Clamped to 0.5–1.5. When the option is absent, the field keeps its type default
                // because the initializer does not set it.
                if (TryParseValue(arg, "-riftVexVisualScale=", out string vxvs) && float.TryParse(vxvs, NumberStyles.Float, CultureInfo.InvariantCulture, out float vxvsf)) { cfg.VexVisualScaleTest = Mathf.Clamp(vxvsf, 0.5f, 1.5f); continue; }
                if (arg.Equals("-riftPhase7bShowcase", StringComparison.OrdinalIgnoreCase)) { cfg.Phase7bShowcaseMode = true; continue; }
                if (arg.Equals("-riftPhase7cShowcase", StringComparison.OrdinalIgnoreCase)) { cfg.Phase7cShowcaseMode = true; continue; }
                if (TryParseValue(arg, "-riftPhase7cSingleShot=", out string ps7)) { cfg.Phase7cSingleShot = ps7; continue; }
                if (arg.Equals("-riftPhase7cMobileLayout", StringComparison.OrdinalIgnoreCase)) { cfg.Phase7cMobileLayout = true; continue; }
                if (arg.Equals("-riftPhase7dShowcase", StringComparison.OrdinalIgnoreCase)) { cfg.Phase7dShowcaseMode = true; continue; }
                // Accepts "on" besides "1" and "true" to force inking on; any other value forces
                // it off (0) rather than returning to the -1 default.
                if (TryParseValue(arg, "-riftToonInking=", out string tinx)) { cfg.ToonInkingOverride = (tinx == "1" || tinx.Equals("on", StringComparison.OrdinalIgnoreCase) || tinx.Equals("true", StringComparison.OrdinalIgnoreCase)) ? 1 : 0; continue; }
                if (arg.Equals("-riftPhase8b4Showcase", StringComparison.OrdinalIgnoreCase)) { cfg.Phase8b4ShowcaseMode = true; continue; }
                if (arg.Equals("-riftPhase8b5Showcase", StringComparison.OrdinalIgnoreCase)) { cfg.Phase8b5ShowcaseMode = true; continue; }
                if (TryParseValue(arg, "-riftVexSkin=", out string vxsk)) { cfg.VexSkinOverride = vxsk; continue; }
                if (arg.Equals("-riftVexSkinShowcase", StringComparison.OrdinalIgnoreCase)) { cfg.VexSkinShowcaseMode = true; continue; }
                if (arg.Equals("-riftVexStep4Showcase", StringComparison.OrdinalIgnoreCase)) { cfg.VexStep4ShowcaseMode = true; continue; }
                if (arg.Equals("-riftVexStep6UiQa", StringComparison.OrdinalIgnoreCase)) { cfg.VexStep6UiQaMode = true; continue; }
                if (arg.Equals("-riftPhase7VisualQa", StringComparison.OrdinalIgnoreCase)) { cfg.Phase7BalanceVisualQaMode = true; continue; }
            }
            return cfg;
        }

        /// <summary>
        /// Matches the prefix case-insensitively and strips double quotes from both ends, so
        /// -riftBenchmarkOut="D:\bench" yields D:\bench. It returns false when nothing is left, as
        /// with -riftRuns="". The caller skips null and empty arguments, so arg is never null here.
        /// </summary>
        private static bool TryParseValue(string arg, string prefix, out string value)
        {
            if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                value = arg.Substring(prefix.Length).Trim('\"');
                return !string.IsNullOrEmpty(value);
            }
            value = null;
            return false;
        }

        // =====================================================================
        // Settings determinísticos
        // =====================================================================
        private void ApplyDeterministicHighBaselineInMemory()
        {
            // With vSync off and no target rate, frame time follows the workload rather than the
            // display refresh.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // Zero forces the full-resolution top mip level of every texture.
            QualitySettings.globalTextureMipmapLimit = 0;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
            QualitySettings.shadows = UnityEngine.ShadowQuality.All;

            // The pipeline fields are written only when URP is the active pipeline; otherwise they
            // are skipped and the rest of the baseline still applies.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
            {
                urp.renderScale = 1f;
                urp.msaaSampleCount = 4;
                urp.mainLightShadowmapResolution = 2048;
                urp.shadowCascadeCount = 2;
                // With two cascades, the first cascade covers 48% of the shadow distance: 0.48 ×
                // 56 m ≈ 26.9 m. The second covers the rest.
                urp.cascade2Split = 0.48f;
                urp.cascadeBorder = 0.14f;
                urp.shadowDistance = 56f;
                urp.shadowDepthBias = 0.25f;
                urp.shadowNormalBias = 0.4f;
            }

            // The Stage 4 contact-shadow override writes this same pair of globals, so whichever
            // call runs later sets the final values.
            Shader.SetGlobalFloat("_RiftContactShadowScale", 1f);
            Shader.SetGlobalFloat("_RiftContactShadowSet", 1f);
            // Inking is on for -1 (default) and 1, and off only for 0.
            RiftToonInking.SetEnabled(_cfg.ToonInkingOverride < 0 || _cfg.ToonInkingOverride > 0);

            // FindObjectsByType with no inactive option returns only active objects, unordered, so
            // lights in inactive objects keep their own settings.
            Light[] lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null && lights[i].type == LightType.Directional)
                {
                    lights[i].shadows = LightShadows.Soft;
                    // Soft shadows at low quality are part of the baseline, and the Stage 4
                    // soft-shadow override can replace them later.
                    UniversalAdditionalLightData lightData = lights[i].GetUniversalAdditionalLightData();
                    if (lightData != null)
                        lightData.softShadowQuality = SoftShadowQuality.Low;
                }
            }

            Camera[] cameras = FindObjectsByType<Camera>(FindObjectsSortMode.None);
            for (int i = 0; i < cameras.Length; i++)
            {
                // Cameras without URP's additional camera data are left as they are.
                if (cameras[i] != null && cameras[i].TryGetComponent(out UniversalAdditionalCameraData cameraData))
                    cameraData.renderPostProcessing = true;
            }

            Volume[] volumes = FindObjectsByType<Volume>(FindObjectsSortMode.None);
            for (int i = 0; i < volumes.Length; i++)
            {
                // A weight of 1 makes every active volume blend in fully, whatever its configured
                // weight was.
                if (volumes[i] != null)
                    volumes[i].weight = 1f;
            }
        }

        private void ApplyTexFilterOverrideIfRequested()
        {
            // The mode arrives lower-cased from ParseArgs. Any value other than the three named
            // cases, including the empty default, takes the default branch. That branch applies
            // the same filtering as trilinear_aniso8 but leaves anisotropicFiltering as the
            // baseline set it. So calling this method always changes world texture filtering.
            switch (_cfg.TexFilterOverride)
            {
                case "baseline":
                    QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
                    RiftTextureQualityRuntime.ApplyWorldTextureFiltering(false, 1, FilterMode.Bilinear);
                    break;
                case "trilinear_aniso8":
                    QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
                    RiftTextureQualityRuntime.ApplyWorldTextureFiltering(true, 8, FilterMode.Trilinear);
                    break;
                case "trilinear_aniso16":
                    QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
                    RiftTextureQualityRuntime.ApplyWorldTextureFiltering(true, 16, FilterMode.Trilinear);
                    break;
                default:
                    RiftTextureQualityRuntime.ApplyWorldTextureFiltering(true, 8, FilterMode.Trilinear);
                    break;
            }
        }

        private void ApplyAaModeOverrideIfRequested(Camera cam)
        {
            // With no mode given, nothing changes and the baseline MSAA of 4 stays.
            if (string.IsNullOrEmpty(_cfg.AaModeOverride)) return;

            // Both the URP asset and the camera data may be missing, so every case guards each one
            // separately.
            var urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            UniversalAdditionalCameraData cameraData = null;
            if (cam != null)
                cam.TryGetComponent(out cameraData);

            // An unrecognised mode matches no case, so the baseline antialiasing stays in place.
            switch (_cfg.AaModeOverride)
            {
                case "off":
                    // A sample count of 1 is how URP expresses MSAA off.
                    if (urp != null) urp.msaaSampleCount = 1;
                    if (cameraData != null) cameraData.antialiasing = AntialiasingMode.None;
                    break;
                case "fxaa":
                    if (urp != null) urp.msaaSampleCount = 1;
                    if (cameraData != null) cameraData.antialiasing = AntialiasingMode.FastApproximateAntialiasing;
                    break;
                case "msaa2":
                    if (urp != null) urp.msaaSampleCount = 2;
                    if (cameraData != null) cameraData.antialiasing = AntialiasingMode.None;
                    break;
                case "msaa4":
                    if (urp != null) urp.msaaSampleCount = 4;
                    if (cameraData != null) cameraData.antialiasing = AntialiasingMode.None;
                    break;
                case "smaa_high":
                    if (urp != null) urp.msaaSampleCount = 1;
                    if (cameraData != null)
                    {
                        cameraData.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                        cameraData.antialiasingQuality = AntialiasingQuality.High;
                    }
                    break;
                // This mode stacks 4x MSAA with high-quality SMAA on the same camera.
                case "msaa4_smaa_high":
                    if (urp != null) urp.msaaSampleCount = 4;
                    if (cameraData != null)
                    {
                        cameraData.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                        cameraData.antialiasingQuality = AntialiasingQuality.High;
                    }
                    break;
                case "taa":
                    // As in the other non-MSAA modes, the sample count goes back to 1 here.
                    if (urp != null) urp.msaaSampleCount = 1;
                    if (cameraData != null)
                    {
                        cameraData.antialiasing = AntialiasingMode.TemporalAntiAliasing;
                        // A ref local is used so the edits below go into the camera's stored TAA
                        // settings rather than into a copy of the struct.
                        ref TemporalAA.Settings taa = ref cameraData.taaSettings;
                        taa.quality = TemporalAAQuality.High;
                        taa.baseBlendFactor = 0.85f;
                        taa.jitterScale = 0.85f;
                        taa.varianceClampScale = 0.85f;
                        taa.contrastAdaptiveSharpening = 0.25f;
                    }
                    break;
            }
        }

        private void ApplyStage4OverridesIfRequested(ArenaGameDirector director, List<Transform> castViews, PerfReport r)
        {
            // The report records the requested modes before they are applied. An empty cast mode
            // is recorded as "default_stage4".
            r.shadowCastMode = string.IsNullOrEmpty(_cfg.ShadowCastMode) ? "default_stage4" : _cfg.ShadowCastMode;
            r.reflProbeEnabled = _cfg.ReflectionProbeTest;
            // Contact shadows count as enabled for both -1 (default) and 1.
            r.contactShadowsEnabled = _cfg.ContactShadowsOverride != 0;

            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
            {
                // Each field is written only when its sentinel was replaced on the command line.
                // For example, ShadowResolution 0 keeps the baseline's 2048.
                if (_cfg.ShadowResolution > 0)
                    urp.mainLightShadowmapResolution = _cfg.ShadowResolution;
                if (_cfg.ShadowDistance >= 0f)
                    urp.shadowDistance = _cfg.ShadowDistance;
                // Split points are reset for every cascade count, so whichever count is chosen has
                // defined splits. With three cascades and 56 m of distance, the borders fall at
                // about 17.9 m and 34.7 m.
                if (_cfg.ShadowCascades > 0)
                {
                    urp.shadowCascadeCount = Mathf.Clamp(_cfg.ShadowCascades, 1, 4);
                    urp.cascade2Split = 0.48f;
                    urp.cascade3Split = new Vector2(0.32f, 0.62f);
                    urp.cascade4Split = new Vector3(0.28f, 0.48f, 0.72f);
                    urp.cascadeBorder = 0.14f;
                }
                if (_cfg.ShadowDepthBias >= 0f)
                    urp.shadowDepthBias = _cfg.ShadowDepthBias;
                if (_cfg.ShadowNormalBias >= 0f)
                    urp.shadowNormalBias = _cfg.ShadowNormalBias;
            }

            // Only directional lights are changed. An unrecognised value such as "ultra" matches
            // no case and leaves each light as the baseline set it.
            if (!string.IsNullOrEmpty(_cfg.SoftShadowOverride))
            {
                foreach (Light light in FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (light == null || light.type != LightType.Directional) continue;
                    UniversalAdditionalLightData lightData = light.GetUniversalAdditionalLightData();
                    switch (_cfg.SoftShadowOverride)
                    {
                        case "off":
                            // "off" makes shadows hard and hands soft-shadow quality back to the
                            // pipeline setting.
                            light.shadows = LightShadows.Hard;
                            lightData.softShadowQuality = SoftShadowQuality.UsePipelineSettings;
                            break;
                        case "low":
                            light.shadows = LightShadows.Soft;
                            lightData.softShadowQuality = SoftShadowQuality.Low;
                            break;
                        case "medium":
                            light.shadows = LightShadows.Soft;
                            lightData.softShadowQuality = SoftShadowQuality.Medium;
                            break;
                        case "high":
                            light.shadows = LightShadows.Soft;
                            lightData.softShadowQuality = SoftShadowQuality.High;
                            break;
                    }
                }
            }

            // Both an empty mode and "current" skip the shadow-casting experiment.
            if (!string.IsNullOrEmpty(_cfg.ShadowCastMode) && _cfg.ShadowCastMode != "current")
                ApplyShadowCastingExperiment(_cfg.ShadowCastMode);

            if (_cfg.ReflectionProbeTest)
            {
                // A new probe object is created on every call in which the probe test is on.
                var probeGo = new GameObject("Stage4_StaticReflectionProbe");
                probeGo.transform.position = new Vector3(0f, 4.5f, 0f);
                ReflectionProbe probe = probeGo.AddComponent<ReflectionProbe>();
                probe.mode = ReflectionProbeMode.Realtime;
                // Because refresh happens only through scripts, the single RenderProbe call below
                // captures the scene once, and the probe stays static afterwards.
                probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
                probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.NoTimeSlicing;
                probe.resolution = 256;
                probe.hdr = true;
                probe.boxProjection = true;
                // The box is 88 × 32 × 88 units, centred on the probe position at 4.5 units high,
                // and box projection uses these bounds.
                probe.size = new Vector3(88f, 32f, 88f);
                probe.farClipPlane = 120f;
                // A mask of -1 means every layer is drawn into the probe.
                probe.cullingMask = -1;
                probe.intensity = 1f;
                probe.RenderProbe();
            }

            // 0 sets the scale to zero, and 1 sets it to one and spawns the benchmark contact
            // shadows. -1 writes nothing and keeps the values the baseline set.
            if (_cfg.ContactShadowsOverride == 0)
            {
                Shader.SetGlobalFloat("_RiftContactShadowScale", 0f);
                Shader.SetGlobalFloat("_RiftContactShadowSet", 1f);
            }
            else if (_cfg.ContactShadowsOverride == 1)
            {
                Shader.SetGlobalFloat("_RiftContactShadowScale", 1f);
                Shader.SetGlobalFloat("_RiftContactShadowSet", 1f);
                SpawnBenchmarkContactShadows(director, castViews);
            }
        }
    }
}
