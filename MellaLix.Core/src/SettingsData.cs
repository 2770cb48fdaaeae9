/*
 * Stores the player's persisted settings, serialized with Unity's JsonUtility. Quality presets 0
 * to 4 write a fixed bundle of graphics fields through ApplyQualityPreset, and DetectQualityPreset
 * compares the current fields with the same bundles, reporting 5 when none match.
 * FromJsonOrDefault loads saved JSON, patches fields absent from older saves by checking whether
 * their names occur in the raw text, then runs Clamp to force every ranged field into bounds;
 * blank input, a null parse or any exception yields CreateDefault. Anti-aliasing is held in two
 * fields, and SetAntiAliasingOption keeps the legacy MSAA one in step with AntiAliasingMode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core {
    [Serializable]
    public class SettingsData {
        public int QualityPreset = 3;
        public float ResolutionScale = 1f;
        public int ShadowMode = 3;
        public int TargetFps = 60;
        public float ScreenShake = 1f;
        public bool ShowDamageNumbers = true;
        public int TextureQuality = 2;
        public bool AnisotropicFiltering = true;
        public int VfxQuality = 3;
        public bool PostProcessing = true;
        public int AntiAliasingMsaa = 2;
        /// <summary>Authoritative screen AA (<see cref="AntiAliasingOption"/>). Old saves use <see cref="AntiAliasingMsaa"/> when missing from JSON.</summary>
        public int AntiAliasingMode = 3;
        public bool EnvironmentFoliageAnim = true;
        public bool CharacterInking = true;
        public int FullscreenMode;
        public int ResolutionWidth;
        public int ResolutionHeight;
        public bool VSync;
        public bool UseCustomCursor = true;
        public float MasterVolume = 0.85f;
        public float MusicVolume = 0.65f;
        /// <summary>Arena menu/battle BGM; volume is independent from MusicVolume.</summary>
        public const float DefaultArenaMusicVolume = 0.25f;
        public float ArenaMusicVolume = DefaultArenaMusicVolume;
        public float SfxVolume = 0.88f;
        public float VoiceVolume = 0.92f;
        public bool MuteWhenUnfocused;
        public float CameraLookAhead = 1f;
        public bool CameraZoomEnabled = true;
        /// <summary>
        /// Each new instance starts with a default keybind list; Clamp later passes it through
        /// KeybindProfile.EnsureComplete.
        /// </summary>
        public List<KeybindEntry> Keybinds = KeybindProfile.CreateDefaults();
        /// <summary>0 = Auto, 1 = QWERTY, 2 = AZERTY, 3 = QWERTZ, 4 = Dvorak, 5 = Colemak.</summary>
        public int KeyboardLayoutMode;
        /// <summary>Two-stick touch controls.</summary>
        public bool ShowTouchControls;
        public bool FloatingJoystick = true;
        public float TouchHudScale = 1f;
        public float TouchButtonOpacity = 0.88f;
        /// <summary>Snap cast direction toward the nearest enemy when touch aim deviates.</summary>
        public bool TouchAutoAimAssist = true;
        /// <summary>Show the overlay minimap.</summary>
        public bool ShowMinimap = true;
        public bool ShowPerfHud;
        /// <summary>In-run HUD scale multiplier.</summary>
        public float HudScale = 1f;

        /// <summary>
        /// Stored values outside 0 to 6 are pulled to the nearest end before the cast.
        /// </summary>
        public AntiAliasingOption GetAntiAliasingOption() {
            return (AntiAliasingOption)Mathf.Clamp(AntiAliasingMode, 0, 6);
        }

        /// <summary>
        /// Clamps to 0 to 6 and rewrites the legacy MSAA field from the clamped option, so the two
        /// fields agree; the presets and the load migration both go through here.
        /// </summary>
        public void SetAntiAliasingOption(AntiAliasingOption option) {
            AntiAliasingMode = Mathf.Clamp((int)option, 0, 6);
            AntiAliasingMsaa = PlatformGraphicsCapabilities.OptionToLegacyMsaa((AntiAliasingOption)AntiAliasingMode);
        }

        /// <summary>
        /// Preset 5 (and anything clamped to it) only records the number and leaves every graphics
        /// field unchanged; presets 0 to 4 overwrite the texture, anisotropy, shadow, VFX,
        /// post-processing, anti-aliasing, resolution scale, foliage and inking fields.
        /// </summary>
        public void ApplyQualityPreset(int preset) {
            int p = Mathf.Clamp(preset, 0, 5);
            QualityPreset = p;
            // Potato=0, Low=1, Medium=2, High=3, Ultra=4 (MSAA+SMAA), Custom=5.
            switch (p) {
                case 0:
                    TextureQuality = 0;
                    AnisotropicFiltering = false;
                    ShadowMode = 0;
                    VfxQuality = 0;
                    PostProcessing = false;
                    SetAntiAliasingOption(AntiAliasingOption.Off);
                    ResolutionScale = 0.65f;
                    EnvironmentFoliageAnim = false;
                    CharacterInking = false;
                    break;
                case 1:
                    TextureQuality = 1;
                    AnisotropicFiltering = false;
                    ShadowMode = 1;
                    VfxQuality = 1;
                    PostProcessing = false;
                    SetAntiAliasingOption(AntiAliasingOption.Fxaa);
                    ResolutionScale = 0.85f;
                    EnvironmentFoliageAnim = true;
                    CharacterInking = true;
                    break;
                case 2:
                    TextureQuality = 1;
                    AnisotropicFiltering = true;
                    ShadowMode = 2;
                    VfxQuality = 2;
                    PostProcessing = true;
                    SetAntiAliasingOption(AntiAliasingOption.SmaaHigh);
                    ResolutionScale = 0.9f;
                    EnvironmentFoliageAnim = true;
                    CharacterInking = true;
                    break;
                case 3:
                    TextureQuality = 2;
                    AnisotropicFiltering = true;
                    ShadowMode = 3;
                    VfxQuality = 3;
                    PostProcessing = true;
                    SetAntiAliasingOption(AntiAliasingOption.Msaa4x);
                    ResolutionScale = 1f;
                    EnvironmentFoliageAnim = true;
                    CharacterInking = true;
                    break;
                case 4:
                    TextureQuality = 2;
                    AnisotropicFiltering = true;
                    ShadowMode = 3;
                    VfxQuality = 3;
                    PostProcessing = true;
                    SetAntiAliasingOption(AntiAliasingOption.Msaa4xSmaaHigh);
                    ResolutionScale = 1f;
                    EnvironmentFoliageAnim = true;
                    CharacterInking = true;
                    break;
            }
        }

        /// <summary>
        /// Tries presets 0 to 4 in order and returns the first whose bundle equals the current
        /// fields, else 5. It reads the graphics fields, not QualityPreset, so settings edited by
        /// hand to equal a preset are reported as that preset.
        /// </summary>
        public int DetectQualityPreset() {
            if (MatchesPreset(0, false, 0, 0, false,
                    AntiAliasingOption.Off, 0.65f, false, false))
                return 0;
            if (MatchesPreset(1, false, 1, 1, false,
                    AntiAliasingOption.Fxaa, 0.85f, true, true))
                return 1;
            if (MatchesPreset(1, true, 2, 2, true,
                    AntiAliasingOption.SmaaHigh, 0.9f, true, true))
                return 2;
            if (MatchesPreset(2, true, 3, 3, true,
                    AntiAliasingOption.Msaa4x, 1f, true, true))
                return 3;
            if (MatchesPreset(2, true, 3, 3, true,
                    AntiAliasingOption.Msaa4xSmaaHigh, 1f, true, true))
                return 4;
            return 5;
        }

        /// <summary>
        /// Both anti-aliasing fields must match, the legacy one through the platform mapping, and
        /// resolution scale tolerates a difference of 0.015, so 0.91 still matches preset 2's 0.9.
        /// </summary>
        private bool MatchesPreset(int tex, bool aniso, int shadow, int vfx, bool post, AntiAliasingOption aa, float resScale,
            bool foliage, bool inking) {
            return TextureQuality == tex
                && AnisotropicFiltering == aniso
                && ShadowMode == shadow
                && VfxQuality == vfx
                && PostProcessing == post
                && AntiAliasingMode == (int)aa
                && AntiAliasingMsaa == PlatformGraphicsCapabilities.OptionToLegacyMsaa(aa)
                && Mathf.Abs(ResolutionScale - resScale) <= 0.015f
                && EnvironmentFoliageAnim == foliage
                && CharacterInking == inking;
        }

        /// <summary>
        /// Fills the non-graphics fields explicitly, then applies preset 1 on mobile or preset 3
        /// otherwise for the graphics ones; mobile also turns off the custom cursor and turns on
        /// touch controls.
        /// </summary>
        public static SettingsData CreateDefault(bool isMobile) {
            SettingsData settings = new SettingsData {
                TargetFps = 60,
                ScreenShake = 1f,
                ShowDamageNumbers = true,
                FullscreenMode = 0,
                ResolutionWidth = 0,
                ResolutionHeight = 0,
                VSync = false,
                UseCustomCursor = !isMobile,
                MasterVolume = 0.85f,
                MusicVolume = 0.65f,
                ArenaMusicVolume = DefaultArenaMusicVolume,
                SfxVolume = 0.88f,
                VoiceVolume = 0.92f,
                MuteWhenUnfocused = false,
                CameraLookAhead = 1f,
                CameraZoomEnabled = true,
                KeyboardLayoutMode = 0,
                Keybinds = KeybindProfile.CreateDefaults(),
                ShowTouchControls = isMobile,
                FloatingJoystick = true,
                TouchHudScale = 1f,
                TouchButtonOpacity = 0.88f,
                TouchAutoAimAssist = true,
                ShowMinimap = true,
                ShowPerfHud = false,
                HudScale = 1f
            };
            settings.ApplyQualityPreset(isMobile ? 1 : 3);
            return settings;
        }

        /// <summary>
        /// A field counts as missing only if its name appears nowhere in the raw JSON, so the name
        /// occurring anywhere in the text, even inside a string value, counts as present.
        /// </summary>
        public static SettingsData FromJsonOrDefault(string json, bool isMobile) {
            if (string.IsNullOrWhiteSpace(json)) {
                return CreateDefault(isMobile);
            }

            try {
                SettingsData settings = JsonUtility.FromJson<SettingsData>(json);
                if (settings == null) {
                    return CreateDefault(isMobile);
                }
                // Mobile saves without the cursor field get the cursor turned off, the same as
                // CreateDefault for mobile.
                if (isMobile && json.IndexOf("UseCustomCursor", StringComparison.Ordinal) < 0) {
                    settings.UseCustomCursor = false;
                }
                // Saves without AntiAliasingMode derive it from the stored legacy MSAA value, and
                // the setter then rewrites that legacy value through the mapping.
                if (json.IndexOf("AntiAliasingMode", StringComparison.Ordinal) < 0) {
                    settings.SetAntiAliasingOption(
                        PlatformGraphicsCapabilities.LegacyMsaaToOption(settings.AntiAliasingMsaa));
                }
                // Saves without the inking field get inking turned on.
                if (json.IndexOf("CharacterInking", StringComparison.Ordinal) < 0) {
                    settings.CharacterInking = true;
                }
                // Saves without ArenaMusicVolume get the 0.25 default.
                if (json.IndexOf("ArenaMusicVolume", StringComparison.Ordinal) < 0) {
                    settings.ArenaMusicVolume = DefaultArenaMusicVolume;
                }
                // Clamp runs after the migration steps, so migrated values are range-checked as
                // well.
                settings.Clamp();
                return settings;
            } catch {
                return CreateDefault(isMobile);
            }
        }

        /// <summary>
        /// Pulls every ranged field into bounds. QualityPreset is only range-checked here and not
        /// recomputed from the graphics fields, and TargetFps has only a lower bound of 0.
        /// </summary>
        public void Clamp() {
            QualityPreset = Mathf.Clamp(QualityPreset, 0, 5);
            // The floor of 0.5 is below the lowest preset scale of 0.65, so hand-set scales down
            // to 0.5 survive.
            ResolutionScale = Mathf.Clamp(ResolutionScale, 0.5f, 1f);
            ShadowMode = Mathf.Clamp(ShadowMode, 0, 3);
            TextureQuality = Mathf.Clamp(TextureQuality, 0, 2);
            VfxQuality = Mathf.Clamp(VfxQuality, 0, 3);
            AntiAliasingMode = Mathf.Clamp(AntiAliasingMode, 0, 6);
            // The legacy MSAA field is held to 0 to 2 on its own, without being rederived from
            // AntiAliasingMode.
            AntiAliasingMsaa = Mathf.Clamp(AntiAliasingMsaa, 0, 2);
            FullscreenMode = Mathf.Clamp(FullscreenMode, 0, 2);
            ResolutionWidth = Mathf.Max(0, ResolutionWidth);
            ResolutionHeight = Mathf.Max(0, ResolutionHeight);
            if (TargetFps < 0) {
                TargetFps = 0;
            }

            ScreenShake = Mathf.Clamp01(ScreenShake);
            MasterVolume = Mathf.Clamp01(MasterVolume);
            MusicVolume = Mathf.Clamp01(MusicVolume);
            ArenaMusicVolume = Mathf.Clamp01(ArenaMusicVolume);
            SfxVolume = Mathf.Clamp01(SfxVolume);
            VoiceVolume = Mathf.Clamp01(VoiceVolume);
            CameraLookAhead = Mathf.Clamp01(CameraLookAhead);
            KeyboardLayoutMode = Mathf.Clamp(KeyboardLayoutMode, 0, 5);
            // Keybinds is replaced with whatever EnsureComplete returns.
            Keybinds = KeybindProfile.EnsureComplete(Keybinds);
            TouchHudScale = Mathf.Clamp(TouchHudScale, 0.75f, 1.35f);
            TouchButtonOpacity = Mathf.Clamp(TouchButtonOpacity, 0.5f, 1f);
            // Touch HUD scale stays within 0.75 to 1.35, button opacity within 0.5 to 1, and the
            // in-run HUD scale within 0.85 to 1.15.
            HudScale = Mathf.Clamp(HudScale, 0.85f, 1.15f);
        }
    }
}
