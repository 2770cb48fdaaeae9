/*
 * Keeps the player's settings and run statistics in static memory, loads them lazily from
 * settings.json and stats.json, and pushes the settings into the engine. ApplyAndSave is the
 * central path: it clamps the data and stores it as the current settings. It then maps the data
 * onto quality level, textures, shadows, lights, the URP asset, cameras, volumes, shader globals,
 * frame rate, display, cursor and audio. Finally it writes settings.json outside batch mode and
 * raises OnSettingsApplied. ApplyDisplaySettings remembers the last requested resolution and mode
 * so it can skip repeat Screen.SetResolution calls. RecordRunAndSave adds a run to the statistics
 * but will not write stats.json while the last read of that file failed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Scripting;
using MellaLix.Core;
using MellaLix.Audio;
using MellaLix.VFX;

namespace MellaLix.Persistence
{
    /// <summary>
    /// 런타임 실제 적용 및 파일 영속성을 담당하는 래퍼입니다.
    /// </summary>
    public static class SettingsRuntime
    {
        /// <summary>
        /// Current settings instance; it stays null until LoadSettings or ApplyAndSave fills it,
        /// and the Settings getter loads it on demand.
        /// </summary>
        private static SettingsData _settings;
        private static PlayerStatsData _stats;
        /// <summary>
        /// Set only when reading stats.json throws, not when the file is missing. While it is set,
        /// RecordRunAndSave will not write, so statistics built after a failed read do not replace
        /// the file on disk.
        /// </summary>
        private static bool _statsLoadFailed;

        /// <summary>
        /// Both paths are resolved through GameSavePaths on every access rather than cached.
        /// </summary>
        public static string SettingsPath => GameSavePaths.GetSaveFilePath("settings.json");
        public static string StatsPath => GameSavePaths.GetSaveFilePath("stats.json");

        /// <summary>
        /// Domain Reload 비활성화 시 남아 있는 정적 필드를 초기화합니다.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clearing the last-requested display fields back to -1 means they can never match a
            // real target. The first ApplyDisplaySettings after a reset therefore always calls
            // SetResolution. Event subscribers are dropped too, so stale listeners from an earlier
            // session are not invoked.
            _settings = null;
            _stats = null;
            _statsLoadFailed = false;
            _cachedCursorTex = null;
            _lastRequestedResW = -1;
            _lastRequestedResH = -1;
            _lastRequestedMode = -1;
            OnSettingsApplied = null;
        }

        /// <summary>
        /// 설정 변경 완료 시 구독자에게 알립니다 (메뉴 시각 피드백 갱신용).
        /// </summary>
        public static event Action<SettingsData> OnSettingsApplied;

        /// <summary>
        /// The first read has side effects, because LoadSettings also sets touch controls and
        /// inking and loads skin progression.
        /// </summary>
        public static SettingsData Settings
        {
            get
            {
                if (_settings == null) LoadSettings();
                return _settings;
            }
        }

        public static PlayerStatsData Stats
        {
            get
            {
                if (_stats == null) LoadStats();
                return _stats;
            }
        }

        /// <summary>
        /// settings.json 에서 설정 로드. 파일이 없으면 기본값(플랫폼 프리셋) 적용·Clamp.
        /// </summary>
        public static void LoadSettings()
        {
            // Read errors are swallowed, so a missing file and an unreadable file both reach
            // FromJsonOrDefault with the same empty input.
            string json = "";
            try
            {
                if (File.Exists(SettingsPath)) json = File.ReadAllText(SettingsPath);
            }
            catch { }
            // Only touch controls and inking are applied here. Quality, display, audio and the
            // rest keep their current engine state until ApplyAndSave runs.
            _settings = SettingsData.FromJsonOrDefault(json, Application.isMobilePlatform);
            UiPlatformProfile.SetTouchControlsEnabled(_settings.ShowTouchControls);
            RiftToonInking.SetEnabled(_settings.CharacterInking);

            // Runs after _settings is assigned, so skin progression loading can already read
            // Settings without triggering a second load.
            SkinProgressionRuntime.EnsureLoaded();
        }

        /// <summary>
        /// stats.json 에서 통계 로드.
        /// </summary>
        public static void LoadStats()
        {
            string json = "";
            try
            {
                // The flag is cleared before each attempt, so a later successful read lifts an
                // earlier failure.
                _statsLoadFailed = false;
                if (File.Exists(StatsPath)) json = File.ReadAllText(StatsPath);
            }
            catch { _statsLoadFailed = true; }
            _stats = PlayerStatsData.FromJsonOrDefault(json);
        }

        /// <summary>
        /// 기본값(플랫폼 프리셋)으로 되돌린 후 저장·적용.
        /// (주의: "자동 감지" 가 아니라 PC/Mobile 프리셋이며, 재시작 시에도 같은 프리셋)
        /// </summary>
        public static SettingsData ResetToDefaults()
        {
            // Defaults go through the full ApplyAndSave path, so they are clamped, applied, saved
            // and announced. The returned object is the same instance now held as the current
            // settings.
            var defaults = SettingsData.CreateDefault(Application.isMobilePlatform);
            ApplyAndSave(defaults);
            return defaults;
        }

        public static void ApplyAndSave(SettingsData data)
        {
            // Convenience overload that applies display settings but only calls SetResolution when
            // something differs.
            ApplyAndSave(data, applyDisplay: true, forceDisplay: false);
        }

        public static void ApplyAndSave(SettingsData data, bool applyDisplay, bool forceDisplay = false)
        {
            // A null argument does nothing at all: no apply, no save and no event.
            if (data == null) return;
            // Clamp changes the caller's object in place, and that same instance becomes the
            // current settings.
            data.Clamp();
            _settings = data;
            UiPlatformProfile.SetTouchControlsEnabled(data.ShowTouchControls);
            
            // 1. 품질 레벨 적용
            // QP >= 5 는 VFX 품질(0~3)로 대체.
            int maxLevel = Mathf.Max(0, QualitySettings.names.Length - 1);
            int qpRaw = data.QualityPreset;
            // Presets 0 to 4 are used directly, while anything above 4 switches to VfxQuality
            // clamped to 0 to 3. For example, preset 5 with VfxQuality 2 gives qp 2, and this qp
            // also feeds the anisotropy and shadow choices below.
            int qp = qpRaw <= 4 ? qpRaw : Mathf.Clamp(data.VfxQuality, 0, 3);
            float normalizedQuality = qp / 4.0f;
            // qp is scaled across however many quality levels the project defines. With six levels
            // maxLevel is 5, so qp 3 gives 0.75 × 5 = 3.75, which rounds to level 4; the clamp
            // also catches negative presets.
            int targetLevel = Mathf.Clamp(Mathf.RoundToInt(normalizedQuality * maxLevel), 0, maxLevel);
            // The level is only switched when it differs, and the expensive changes are applied in
            // the same call.
            if (QualitySettings.GetQualityLevel() != targetLevel)
            {
                QualitySettings.SetQualityLevel(targetLevel, true);
            }

            // 텍스처 화질 (0=Full, 1=Half, 2=Quarter Resolution) — 캐릭터·월드 등
            QualitySettings.globalTextureMipmapLimit = Mathf.Clamp(2 - data.TextureQuality, 0, 2);

            QualitySettings.anisotropicFiltering = data.AnisotropicFiltering
                ? AnisotropicFiltering.Enable
                : AnisotropicFiltering.Disable;

            // The anisotropy level is derived from qp rather than the raw preset, so presets above
            // 4 follow VfxQuality here too.
            int anisoLevel = RiftTextureQualityRuntime.ResolveAnisoLevelForSettings(
                data.AnisotropicFiltering, qp, RiftTextureQualityRuntime.DefaultAnisoLevel);
            RiftTextureQualityRuntime.ApplyWorldTextureFiltering(
                data.AnisotropicFiltering, anisoLevel, FilterMode.Trilinear);

            // 2. 그림자 프로필 적용
            UniversalRenderPipelineAsset urpAsset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // One hardware probe is built and reused for both the shadow profile and the
            // anti-aliasing check, so both decisions see the same capabilities.
            GraphicsHardwareProbe probe = GetLiveHardwareProbe(urpAsset);
            ShadowQualityProfile shadowProfile = PlatformGraphicsCapabilities.ResolveShadowProfile(
                data.ShadowMode, qp, in probe);
            // Shadows disabled maps to Disable, soft shadows map to All, and anything else maps to
            // HardOnly; the light shadow mode below follows the same three-way split.
            QualitySettings.shadows = !shadowProfile.ShadowsEnabled ? UnityEngine.ShadowQuality.Disable :
                                      shadowProfile.SoftShadows ? UnityEngine.ShadowQuality.All : UnityEngine.ShadowQuality.HardOnly;

            LightShadows shadowMode = !shadowProfile.ShadowsEnabled ? LightShadows.None :
                                      shadowProfile.SoftShadows ? LightShadows.Soft : LightShadows.Hard;
            // Any softness tier other than High, Medium or Low falls back to the pipeline's own
            // setting.
            SoftShadowQuality urpSoftQuality = shadowProfile.SoftQuality switch
            {
                ShadowSoftnessTier.High => SoftShadowQuality.High,
                ShadowSoftnessTier.Medium => SoftShadowQuality.Medium,
                ShadowSoftnessTier.Low => SoftShadowQuality.Low,
                _ => SoftShadowQuality.UsePipelineSettings,
            };

            // Only lights loaded at call time are found, so directional lights spawned later keep
            // their own shadow settings until the next apply. Non-directional lights are never
            // changed.
            var lights = UnityEngine.Object.FindObjectsByType<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null || lights[i].type != LightType.Directional)
                    continue;
                lights[i].shadows = shadowMode;
                var lightData = lights[i].GetUniversalAdditionalLightData();
                if (lightData != null)
                    lightData.softShadowQuality = urpSoftQuality;
            }

            // 접촉 그림자 전역 게이트
            Shader.SetGlobalFloat(PropContactShadowScale, shadowProfile.ContactShadowsEnabled ? 1f : 0f);
            // The companion flag is written as 1 on every apply, alongside the scale value.
            Shader.SetGlobalFloat(PropContactShadowSet, 1f);

            // 환경(절벽) 그림자 토글
            foreach (var culler in UnityEngine.Object.FindObjectsByType<RiftChunkCuller>())
                culler?.SetEnvironmentShadowsEnabled(shadowProfile.EnvironmentCliffShadows);

            // 3. AntiAliasing 및 PostFX 적용
            AntiAliasingOption aa = PlatformGraphicsCapabilities.SanitizeAntiAliasingOption(
                data.GetAntiAliasingOption(), in probe);
            // Render scale, MSAA and all shadow asset values are only written when the active
            // pipeline is URP.
            if (urpAsset != null)
            {
                // Outside the Linux case below, render scale is the saved value unchanged.
                float effectiveRenderScale = data.ResolutionScale;
                // ApplyDisplaySettings keeps non-windowed Linux at native size. A lower requested
                // height is therefore approximated here by shrinking the render scale. This
                // happens only when an explicit resolution is set and the display is at least 480
                // pixels tall.
                if (Application.platform == RuntimePlatform.LinuxPlayer
                    && data.FullscreenMode != FullscreenMode_Windowed
                    && data.ResolutionWidth > 0
                    && data.ResolutionHeight > 0
                    && Display.main != null
                    && Display.main.systemHeight >= SystemMinResolutionHeight
                    && data.ResolutionHeight < Display.main.systemHeight)
                {
                    float resolutionSpan = Mathf.Clamp(
                        (float)data.ResolutionHeight / Display.main.systemHeight,
                        ManualResolutionMinSpan,
                        1f);
                    // For example, a 1440-pixel display with 720 requested and scale 1.0 gives a
                    // span of 0.5 and a scale of 0.5. With 480 requested the ratio 0.33 is lifted
                    // to 0.45, and with scale 0.8 that gives 0.36, which the floor raises to 0.4.
                    effectiveRenderScale = Mathf.Clamp(
                        data.ResolutionScale * resolutionSpan,
                        ManualResolutionRenderScaleFloor,
                        1f);
                }

                urpAsset.renderScale = effectiveRenderScale;
                // The MSAA count lives on the asset while other AA modes are set per camera.
                // MSAA-based options therefore depend on this line as well as on the camera
                // switch.
                urpAsset.msaaSampleCount = PlatformGraphicsCapabilities.ResolveUrpMsaaSampleCount(aa);
                urpAsset.mainLightShadowmapResolution = shadowProfile.ShadowmapResolution;
                urpAsset.shadowCascadeCount = shadowProfile.CascadeCount;
                urpAsset.cascade2Split = shadowProfile.Cascade2Split;
                urpAsset.cascadeBorder = shadowProfile.CascadeBorder;
                urpAsset.shadowDistance = shadowProfile.ShadowDistance;
                urpAsset.shadowDepthBias = shadowProfile.DepthBias;
                urpAsset.shadowNormalBias = shadowProfile.NormalBias;
            }

            // Cameras without URP additional camera data are skipped and keep their
            // post-processing and AA state.
            var urpCameras = UnityEngine.Object.FindObjectsByType<Camera>();
            for (int i = 0; i < urpCameras.Length; i++)
            {
                if (urpCameras[i] != null && urpCameras[i].TryGetComponent<UniversalAdditionalCameraData>(out var urpCam))
                {
                    urpCam.renderPostProcessing = data.PostProcessing;
                    ApplyCameraAntiAliasing(urpCam, aa);
                }
            }

            // 포스트 프로세싱 Volume 가중치
            var volumes = UnityEngine.Object.FindObjectsByType<UnityEngine.Rendering.Volume>();
            // Post-processing is all or nothing here: every loaded volume gets full weight or
            // zero.
            for (int i = 0; i < volumes.Length; i++)
            {
                if (volumes[i] != null)
                    volumes[i].weight = data.PostProcessing ? 1f : 0f;
            }

            // 전역 풀숲 바람: 0 = 정적 잎, 1 = 바람 ON
            Shader.SetGlobalFloat(PropFoliageSwayScale, data.EnvironmentFoliageAnim ? 1f : 0f);
            // Like the contact shadow flag, the companion flag is always written as 1.
            Shader.SetGlobalFloat(PropFoliageSwaySet, 1f);

            // 캐릭터 외곽선
            RiftToonInking.SetEnabled(data.CharacterInking);

            // 4. 프레임 레이트 및 해상도 설정 (모바일·배치 모드 제외)
            bool isInteractiveDesktop = !Application.isMobilePlatform && !Application.isBatchMode;
            // Only interactive desktop builds get VSync and display control; mobile and batch runs
            // take the else branch.
            if (isInteractiveDesktop)
            {
                // VSync 사용 시 targetFrameRate=-1 로 이중 제한을 두지 않는다.
                QualitySettings.vSyncCount = data.VSync ? 1 : 0;
                // With VSync on, the frame cap is -1, so only VSync limits the rate. With VSync
                // off, a TargetFps of 144 caps at 144, and zero or a negative value gives -1.
                Application.targetFrameRate = data.VSync ? -1 : (data.TargetFps <= 0 ? -1 : data.TargetFps);

                // Callers can pass applyDisplay false to change other settings without touching
                // the window or resolution.
                if (applyDisplay)
                {
                    ApplyDisplaySettings(data, forceDisplay);
                }
            }
            else
            {
                // VSync is forced off here, so targetFrameRate alone sets the pace.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = data.TargetFps <= 0 ? -1 : data.TargetFps;
            }

            // 5. 커서
            ApplyCursor(data.UseCustomCursor);

            // 6. 오디오 볼륨 갱신 (메인 메뉴 등 — GameManager 없이도 즉시 반영)
            if (AudioManager.Instance != null)
            {
                // Volumes are only pushed when an AudioManager exists at this moment; otherwise
                // nothing is applied to audio on this call.
                AudioManager.Instance.SetVolumes(
                    data.MasterVolume,
                    data.MusicVolume,
                    data.SfxVolume,
                    data.VoiceVolume,
                    data.ArenaMusicVolume);
                AudioManager.Instance.SetMuteWhenUnfocused(data.MuteWhenUnfocused);
            }

            // 7. 저장
            if (!Application.isBatchMode)
            {
                // Write failures are swallowed, so the in-memory settings and the event below
                // still go ahead even when the file is not updated.
                try
                {
                    GameSavePaths.EnsureDirectoryExists(SettingsPath);
                    // Pretty-printed JSON of the clamped data, which is also what the next
                    // LoadSettings will read.
                    File.WriteAllText(SettingsPath, JsonUtility.ToJson(data, true));
                }
                catch { }
            }

            // 8. 설정 변경 이벤트 알림 (메뉴 시각 피드백 갱신)
            OnSettingsApplied?.Invoke(data);
        }

        /// <summary>
        /// URP 에셋과 현재 디바이스로 하드웨어 프로브를 만듭니다.
        /// </summary>
        public static GraphicsHardwareProbe GetLiveHardwareProbe(UniversalRenderPipelineAsset urpAsset = null)
        {
            // With no argument, the currently active pipeline is used, and it is treated as URP if
            // it is one.
            UniversalRenderPipelineAsset asset = urpAsset ??
                GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            bool opaqueCopy = asset != null && asset.supportsCameraOpaqueTexture;
            // The opaque-texture flag is false when there is no URP asset; the second argument is
            // always passed as true.
            return GraphicsHardwareProbe.CaptureLive(opaqueCopy, true);
        }

        /// <summary>
        /// Maps the sanitized option onto this camera's post-process AA. MSAA sample counts are set
        /// separately on the asset, so the MSAA-plus-SMAA option only sets the SMAA half here.
        /// </summary>
        private static void ApplyCameraAntiAliasing(UniversalAdditionalCameraData urpCam, AntiAliasingOption option)
        {
            if (urpCam == null)
                return;

            switch (option)
            {
                case AntiAliasingOption.Fxaa:
                    urpCam.antialiasing = AntialiasingMode.FastApproximateAntialiasing;
                    return;
                case AntiAliasingOption.Msaa4xSmaaHigh:
                case AntiAliasingOption.SmaaHigh:
                    urpCam.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                    urpCam.antialiasingQuality = AntialiasingQuality.High;
                    return;
                case AntiAliasingOption.Taa:
                    urpCam.antialiasing = AntialiasingMode.TemporalAntiAliasing;
                    // taaSettings is taken by reference, so the writes below change the camera's
                    // own settings and not a copy.
                    ref var urpTaa = ref urpCam.taaSettings;
                    urpTaa.quality = TemporalAAQuality.High;
                    urpTaa.baseBlendFactor = TaaStrongBaseBlend;
                    urpTaa.jitterScale = TaaStrongJitterScale;
                    urpTaa.varianceClampScale = TaaStrongVarianceClamp;
                    urpTaa.contrastAdaptiveSharpening = TaaModerateSharpness;
                    return;
                // Any option not listed above leaves the camera without post-process AA.
                default:
                    urpCam.antialiasing = AntialiasingMode.None;
                    return;
            }
        }

        /// <summary>
        /// 표시 모드·해상도를 적용합니다. 창 모드=사용자 해상도(네이티브 상한), 전체 화면 창=네이티브.
        /// force: true 면 변경이 없어도 Screen.SetResolution 을 호출합니다.
        /// </summary>
        public static void ApplyDisplaySettings(SettingsData data, bool force = false)
        {
            // Mobile and batch runs never change the window, matching the desktop-only call in
            // ApplyAndSave.
            if (data == null || Application.isMobilePlatform || Application.isBatchMode) return;

            // Each native dimension is chosen on its own: the OS size if it is at least 640×480,
            // otherwise the current screen resolution.
            int nativeW = (Display.main != null && Display.main.systemWidth >= SystemMinResolutionWidth)
                ? Display.main.systemWidth : Screen.currentResolution.width;
            int nativeH = (Display.main != null && Display.main.systemHeight >= SystemMinResolutionHeight)
                ? Display.main.systemHeight : Screen.currentResolution.height;
            // If either dimension is still under 640×480, both fall back to 1920×1080.
            if (nativeW < SystemMinResolutionWidth || nativeH < SystemMinResolutionHeight)
            {
                nativeW = DesktopResolutionWidth;
                nativeH = DesktopResolutionHeight;
            }

            // A saved width or height of zero or less means "use native" for that dimension.
            int reqW = data.ResolutionWidth > 0 ? data.ResolutionWidth : nativeW;
            int reqH = data.ResolutionHeight > 0 ? data.ResolutionHeight : nativeH;

            bool isLinuxPlayer = Application.platform == RuntimePlatform.LinuxPlayer;
            FullScreenMode targetMode;
            int targetW;
            int targetH;

            if (data.FullscreenMode == FullscreenMode_Windowed)
            {
                targetMode = FullScreenMode.Windowed;
                // Windowed sizes are kept between 640×480 and native. On a 1920×1080 display, a
                // 2560×1440 request becomes 1920×1080.
                targetW = Mathf.Clamp(reqW, SystemMinResolutionWidth, nativeW);
                targetH = Mathf.Clamp(reqH, SystemMinResolutionHeight, nativeH);
            }
            else if (isLinuxPlayer)
            {
                // Linux 플레이어는 네이티브 해상도의 전체 화면 창
                targetMode = FullScreenMode.FullScreenWindow;
                targetW = nativeW;
                targetH = nativeH;
            }
            else
            {
                // Exclusive mode is only used when the request differs from native. Exclusive at
                // 1920×1080 on a 1920×1080 display becomes a fullscreen window, while Exclusive at
                // 1280×720 stays exclusive.
                bool isNativeRequest = reqW == nativeW && reqH == nativeH;
                targetMode = data.FullscreenMode == FullscreenMode_Exclusive && !isNativeRequest
                    ? FullScreenMode.ExclusiveFullScreen
                    : FullScreenMode.FullScreenWindow;
                // Borderless always uses native size. Exclusive, or any unrecognised non-windowed
                // value, uses the requested size, and an unrecognised value ends up as a
                // fullscreen window.
                targetW = data.FullscreenMode == FullscreenMode_Borderless ? nativeW : reqW;
                targetH = data.FullscreenMode == FullscreenMode_Borderless ? nativeH : reqH;
            }

            bool resChanged = Screen.width != targetW || Screen.height != targetH;
            bool modeChanged = Screen.fullScreenMode != targetMode;
            // Comparing against the last request as well as the live Screen values means a new
            // target is sent even if Screen already reports it. While Screen still differs from
            // the target, every call sends the request again.
            bool targetChanged = _lastRequestedResW != targetW || _lastRequestedResH != targetH || _lastRequestedMode != (int)targetMode;

            if (force || resChanged || modeChanged || targetChanged)
            {
                // The target is recorded before the call, so a repeat call with the same target is
                // skipped only once Screen also matches it.
                _lastRequestedResW = targetW;
                _lastRequestedResH = targetH;
                _lastRequestedMode = (int)targetMode;

                Debug.Log($"[SettingsRuntime] ApplyDisplay: {targetW}x{targetH} mode={targetMode} (req={reqW}x{reqH} fsMode={data.FullscreenMode}, current={Screen.width}x{Screen.height} {Screen.fullScreenMode}, force={force})");
                Screen.SetResolution(targetW, targetH, targetMode);
            }
        }

        /// <summary>
        /// 640×480 is both the lowest size the OS report is trusted at and the lowest windowed
        /// size. 800×600 is the lowest size offered in the resolution list.
        /// </summary>
        private const int SystemMinResolutionWidth = 640;
        private const int SystemMinResolutionHeight = 480;
        private const int DesktopResolutionWidth = 1920;
        private const int DesktopResolutionHeight = 1080;
        private const int MinGameResolutionWidth = 800;
        private const int MinGameResolutionHeight = 600;
        private const int HighResolutionWidth = 3840;
        private const int HighResolutionHeight = 2160;
        private const int QhdResolutionWidth = 2560;
        private const int QhdResolutionHeight = 1440;
        private const int QhdUwResolutionWidth = 2560;
        private const int QhdUwResolutionHeight = 1080;
        private const int Wuxga16x10ResolutionWidth = 1920;
        private const int Wuxga16x10ResolutionHeight = 1200;
        private const int Hd900ResolutionWidth = 1600;
        private const int Hd900ResolutionHeight = 900;
        private const int Hd768ResolutionWidth = 1366;
        private const int Hd768ResolutionHeight = 768;
        private const int Sxga4x3ResolutionWidth = 1280;
        private const int Sxga4x3ResolutionHeight = 960;
        private const int Hd720ResolutionWidth = 1280;
        private const int Hd720ResolutionHeight = 720;

        /// <summary>수동 저해상도 선택 시 RenderScale 추가 축소의 하한.</summary>
        private const float ManualResolutionRenderScaleFloor = 0.4f;
        /// <summary>
        /// Lower bound on the requested-to-native height ratio used in the Linux render-scale
        /// reduction.
        /// </summary>
        private const float ManualResolutionMinSpan = 0.45f;
        /// <summary>
        /// These four TAA values are used only when the TAA option is selected.
        /// </summary>
        private const float TaaStrongBaseBlend = 0.85f;
        private const float TaaStrongJitterScale = 0.85f;
        private const float TaaStrongVarianceClamp = 0.85f;
        private const float TaaModerateSharpness = 0.25f;

        // fullscreenMode (0=Exclusive Full Screen, 1=Full Screen Window(네이티브), 2=Windowed)
        private const int FullscreenMode_Exclusive = 0;
        private const int FullscreenMode_Borderless = 1;
        private const int FullscreenMode_Windowed = 2;

        // Resources 캐싱
        private static Texture2D _cachedCursorTex;

        /// <summary>
        /// 사용 가능한 해상도 목록(내림차순)을 반환합니다.
        /// 시스템 네이티브 해상도를 먼저 등록합니다.
        /// </summary>
        public static (int w, int h)[] GetAvailableResolutions()
        {
            // Builds a list of unique width and height pairs, skipping anything under 800×600.
            var resolutions = new List<(int, int)>(16);
            var set = new HashSet<long>();

            // In batch mode no display is queried, so the list always ends up as the fixed
            // fallback set.
            if (!Application.isBatchMode)
            {
                // 시스템(OS) 네이티브 해상도 우선 등록
                if (Display.main != null && Display.main.systemWidth >= MinGameResolutionWidth && Display.main.systemHeight >= MinGameResolutionHeight)
                {
                    int sw = Display.main.systemWidth;
                    int sh = Display.main.systemHeight;
                    // The width goes in the high 32 bits and the height in the low 32 bits, so
                    // each size gets one key. Engine entries that differ only in refresh rate
                    // collapse into one entry.
                    long k = ((long)sw << 32) | (uint)sh;
                    if (set.Add(k)) resolutions.Add((sw, sh));
                }

                // 엔진이 보고하는 해상도 중 최소 크기 이상만 수집
                var eng = Screen.resolutions;
                if (eng != null)
                {
                    for (int i = 0; i < eng.Length; i++)
                    {
                        int w = eng[i].width;
                        int h = eng[i].height;
                        if (w >= MinGameResolutionWidth && h >= MinGameResolutionHeight)
                        {
                            long k = ((long)w << 32) | (uint)h;
                            if (set.Add(k)) resolutions.Add((w, h));
                        }
                    }
                }
            }

            // 목록이 비면 대표 해상도로 대체
            if (resolutions.Count == 0)
            {
                // The fallback is used only when nothing qualifies, such as in batch mode or when
                // every reported size is too small.
                resolutions.Add((HighResolutionWidth, HighResolutionHeight)); // 4K UHD
                resolutions.Add((QhdResolutionWidth, QhdResolutionHeight)); // 2560x1440 QHD
                resolutions.Add((QhdUwResolutionWidth, QhdUwResolutionHeight)); // 2560x1080 21:9
                resolutions.Add((Wuxga16x10ResolutionWidth, Wuxga16x10ResolutionHeight)); // 1920x1200 16:10
                resolutions.Add((DesktopResolutionWidth, DesktopResolutionHeight)); // 1920x1080 FHD
                resolutions.Add((Hd900ResolutionWidth, Hd900ResolutionHeight)); // 1600x900
                resolutions.Add((Hd768ResolutionWidth, Hd768ResolutionHeight)); // 1366x768
                resolutions.Add((Sxga4x3ResolutionWidth, Sxga4x3ResolutionHeight)); // 1280x960 4:3
                resolutions.Add((Hd720ResolutionWidth, Hd720ResolutionHeight)); // 1280x720 HD
            }

            // Sorts by width descending, then height descending, so the native entry added first
            // does not necessarily stay first. For example, 2560×1080 sorts above 1920×1200.
            resolutions.Sort((a, b) =>
            {
                int r = b.Item1.CompareTo(a.Item1);
                if (r != 0) return r;
                return b.Item2.CompareTo(a.Item2);
            });
            
            return resolutions.ToArray();
        }

        public static void ApplyCursor(bool useCustom)
        {
            if (Application.isMobilePlatform || Application.isBatchMode) return; // mobile/batch cursor SetCursor 방지

            if (useCustom)
            {
                // 캐시 우선 사용. 파괴된 참조도 == null 이 true 이므로 다시 로드.
                if (_cachedCursorTex == null)
                {
                    // The loaded texture is cached; if the resource is missing, the result is null
                    // and the branch below resets the cursor.
                    _cachedCursorTex = Resources.Load<Texture2D>("UI/Cursor_BronzeNormal");
                }

                if (_cachedCursorTex != null)
                {
                    // The hotspot is the texture's top-left corner.
                    Cursor.SetCursor(_cachedCursorTex, Vector2.zero, CursorMode.Auto);
                }
                else
                {
                    // 로드 실패 시 명시적으로 Reset
                    Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                }
            }
            else
            {
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            }
        }

        /// <summary>
        /// Adds one run to the statistics and saves them. A previous read failure gets one retry
        /// before the run is recorded.
        /// </summary>
        public static void RecordRunAndSave(int waveReached, int kills, float duration)
        {
            if (_statsLoadFailed) LoadStats();
            // The run is recorded in memory even when the save below is skipped.
            Stats.RecordRun(waveReached, kills, duration);
            if (Application.isBatchMode) return; // 배치 CI 기본 실행은 stats.json 디스크 오염 방지
            // If the retry failed as well, the file on disk is left untouched.
            if (_statsLoadFailed) return;
            try
            {
                GameSavePaths.EnsureDirectoryExists(StatsPath);
                // _stats is the same object that Stats returned above, so the new run is included
                // in what is written.
                File.WriteAllText(StatsPath, JsonUtility.ToJson(_stats, true));
            }
            catch { }
        }

        // 셰이더 전역 프로퍼티 ID
        private static readonly int PropFoliageSwayScale = Shader.PropertyToID("_RiftFoliageSwayScale");
        /// <summary>
        /// Written as 1 together with the foliage sway scale on every apply.
        /// </summary>
        private static readonly int PropFoliageSwaySet = Shader.PropertyToID("_RiftFoliageSwaySet");
        // 접촉 그림자 게이트
        private static readonly int PropContactShadowScale = Shader.PropertyToID("_RiftContactShadowScale");
        private static readonly int PropContactShadowSet = Shader.PropertyToID("_RiftContactShadowSet");
        /// <summary>
        /// Last resolution and mode sent to SetResolution; -1 means nothing has been sent since the
        /// last reset.
        /// </summary>
        private static int _lastRequestedResW = -1;
        private static int _lastRequestedResH = -1;
        private static int _lastRequestedMode = -1;
    }
}
