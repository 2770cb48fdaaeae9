/*
 * Builds an immutable skin theme snapshot from a resolved skin and its VFX profile assets. It
 * publishes that snapshot as a static active theme with a rising revision number and uses it to
 * recolor the particle systems of a fixed set of curated effects. BuildSnapshot picks the palette
 * and recall config from an override, the skin's own profile or the vanilla profile, and falls
 * back to built-in defaults when none is present. CuratedParticleColorCache snapshots the authored
 * colors once, when it is constructed; ApplyTheme then remaps from that snapshot whenever the
 * revision changes, so repeated themes never compound. Each authored color is classified by HSV as
 * ink, highlight or one of three hue bands, then moved toward the slot colors
 * ResolveCuratedEffectColors assigns to the effect id.
 */
using System;
using MellaLix.Core.Skins;
using UnityEngine;

/// <summary>
/// Runtime bridge between SkinVfxProfileSO and curated/procedural VFX.
/// Vanilla VexClassic stays byte-identical; non-vanilla overrides tint cached prefabs.
/// </summary>
namespace MellaLix.VFX
{
    /// <summary>Immutable snapshot passed to VFX/recall entry points.</summary>
    public readonly struct SkinVfxThemeSnapshot
    {
        /// <summary>
        /// True for CreateVanillaDefault, for the vanilla branch of BuildSnapshot, and for a
        /// non-vanilla skin whose active profile is missing or is the vanilla asset itself. When
        /// set, TryResolvePrefabOverride returns null and ApplyTheme restores authored colors.
        /// </summary>
        public readonly bool IsVanilla;
        /// <summary>
        /// Compared against CuratedParticleColorCache.AppliedRevision to skip work. Published
        /// snapshots take it from a pre-incremented static counter, so each one differs from the
        /// last.
        /// </summary>
        public readonly int Revision;
        /// <summary>
        /// Never null once constructed, because the constructor replaces null with an empty string.
        /// </summary>
        public readonly string SkinId;

        /// <summary>Active profile asset (may be vanilla when <see cref="IsVanilla"/>).</summary>
        public readonly SkinVfxProfileSO ActiveProfile;

        /// <summary>Vex vanilla profile asset; null before loader wires it.</summary>
        public readonly SkinVfxProfileSO VanillaProfile;

        /// <summary>
        /// Already resolved when the snapshot is built, so readers use this value rather than
        /// asking the profile assets again.
        /// </summary>
        public readonly SkinVfxPalette Palette;
        public readonly SkinRecallVfxConfig Recall;

        /// <summary>
        /// Stores every argument as given, except skinId, which is null-coalesced.
        /// </summary>
        public SkinVfxThemeSnapshot(
            bool isVanilla,
            int revision,
            string skinId,
            SkinVfxProfileSO activeProfile,
            SkinVfxProfileSO vanillaProfile,
            SkinVfxPalette palette,
            SkinRecallVfxConfig recall)
        {
            IsVanilla = isVanilla;
            Revision = revision;
            SkinId = skinId ?? string.Empty;
            ActiveProfile = activeProfile;
            VanillaProfile = vanillaProfile;
            Palette = palette;
            Recall = recall;
        }

        /// <summary>
        /// Has no profile assets and uses the built-in palette and recall defaults. The default
        /// revision 0 is used by the static initial theme and ResetStatics; counter-driven
        /// revisions start at 2, so they always differ from it.
        /// </summary>
        public static SkinVfxThemeSnapshot CreateVanillaDefault(int revision = 0)
        {
            return new SkinVfxThemeSnapshot(
                isVanilla: true,
                revision: revision,
                skinId: "vex_classic",
                activeProfile: null,
                vanillaProfile: null,
                palette: SkinVfxPalette.CreateVanillaVexDefault(),
                recall: SkinRecallVfxConfig.CreateVanillaVexDefault());
        }

        /// <summary>
        /// Pass-through shortcuts into Palette, so callers do not have to reach into the nested
        /// struct.
        /// </summary>
        public Color InkDark => Palette.InkDark;
        public Color InkCore => Palette.InkCore;
        public Color PrimaryMagic => Palette.PrimaryMagic;
        public Color DoomHighlight => Palette.DoomHighlight;
        public Color GloomAccent => Palette.GloomAccent;
        public bool EnableConfettiAccents => Palette.EnableConfettiAccents;

        /// <summary>
        /// Returns baseColor unchanged when confetti is off. Otherwise it takes the palette's
        /// confetti pick for index and blends toward it. For example, a blend of 0.5 gives the
        /// midpoint between base and accent.
        /// </summary>
        public Color PickConfettiOrBase(int index, Color baseColor, float confettiBlend = 1.0f)
        {
            if (!Palette.EnableConfettiAccents)
            {
                return baseColor;
            }

            Color accent = Palette.PickConfettiColor(index, baseColor);
            // Blends at or above 0.999 return the accent exactly. Color.Lerp clamps its factor, so
            // a negative blend yields baseColor.
            return confettiBlend >= 0.999f ? accent : Color.Lerp(baseColor, accent, confettiBlend);
        }

        /// <summary>
        /// Finite prefab overrides supplied by the active skin. Runtime code still falls back to
        /// its vanilla reference for ids the skin omits.
        /// </summary>
        public GameObject TryResolvePrefabOverride(CuratedVfxId id)
        {
            // A null result tells callers to keep their own vanilla prefab.
            if (IsVanilla || ActiveProfile == null)
            {
                return null;
            }

            // The enum member's name is the lookup key. Even if a prefab comes back, the method
            // returns null whenever the out flag is set.
            GameObject resolved = ActiveProfile.ResolvePrefab(id.ToString(), null, out bool suppressed);
            return suppressed ? null : resolved;
        }
    }

    /// <summary>
    /// Caches original particle colors so non-vanilla palettes can restore or remap without
    /// re-instantiating pooled prefabs.
    /// </summary>
    public sealed class CuratedParticleColorCache
    {
        /// <summary>
        /// Per-system record of the colors that were authored when the cache was constructed.
        /// </summary>
        private struct SystemSnapshot
        {
            public ParticleSystem System;
            public ParticleSystem.MinMaxGradient OrigStartColor;
            public bool HadColorOverLifetime;
            public ParticleSystem.MinMaxGradient OrigColorOverLifetime;
            /// <summary>
            /// Forces the strong highlight tint for this system in ApplyTheme, whatever the effect
            /// id.
            /// </summary>
            public bool IsSlashMaterial;
        }

        /// <summary>
        /// One entry per slot of the input array, at the same index. Null slots stay default, with
        /// a null System, and are skipped. The index also feeds the confetti picks.
        /// </summary>
        private readonly SystemSnapshot[] _snapshots;
        /// <summary>
        /// Starts at -1, so the first ApplyTheme always runs, since no revision is negative.
        /// Setting it back to -1 forces a reapply.
        /// </summary>
        public int AppliedRevision = -1;

        /// <summary>
        /// Must run while the systems still hold their authored colors, because whatever they hold
        /// now becomes the "original". A null or empty array makes ApplyTheme and RestoreVanilla
        /// no-ops.
        /// </summary>
        public CuratedParticleColorCache(ParticleSystem[] systems)
        {
            if (systems == null || systems.Length == 0)
            {
                _snapshots = Array.Empty<SystemSnapshot>();
                return;
            }

            _snapshots = new SystemSnapshot[systems.Length];
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i];
                if (ps == null)
                {
                    continue;
                }

                ParticleSystem.MainModule main = ps.main;
                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                // Matches "slash" case-insensitively in either the shared material name or the
                // ParticleSystem's object name.
                bool isSlash =
                    (renderer != null && renderer.sharedMaterial != null &&
                     renderer.sharedMaterial.name.IndexOf("Slash", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    ps.name.IndexOf("slash", StringComparison.OrdinalIgnoreCase) >= 0;

                // Gradients are cloned so later edits to the live systems cannot reach the stored
                // originals. Color over lifetime is captured only if the module was enabled here;
                // otherwise it is never touched later.
                _snapshots[i] = new SystemSnapshot
                {
                    System = ps,
                    OrigStartColor = CloneMinMaxGradient(main.startColor),
                    HadColorOverLifetime = colorOverLifetime.enabled,
                    OrigColorOverLifetime = colorOverLifetime.enabled
                        ? CloneMinMaxGradient(colorOverLifetime.color)
                        : default,
                    IsSlashMaterial = isSlash
                };
            }
        }

        /// <summary>
        /// The id only decides whether remapping happens and which palette slots are used. The same
        /// theme applied with an unchanged revision costs one comparison.
        /// </summary>
        public void ApplyTheme(CuratedVfxId id, in SkinVfxThemeSnapshot theme)
        {
            if (AppliedRevision == theme.Revision)
            {
                return;
            }

            // Recorded before the id check, so a non-curated cache also skips on later calls with
            // the same revision.
            AppliedRevision = theme.Revision;
            // Effects outside the curated set keep their authored colors even under a non-vanilla
            // theme.
            if (!SkinVfxThemeRuntime.IsVexCuratedEffect(id))
            {
                return;
            }

            // Restoring from the snapshots undoes any earlier remap on this cache.
            if (theme.IsVanilla)
            {
                RestoreVanilla();
                return;
            }

            SkinVfxThemeRuntime.ResolveCuratedEffectColors(
                id,
                in theme.Palette,
                out Color primary,
                out Color secondary,
                out Color accent,
                out bool strongHighlightTint);

            // Near-black and dark authored colors map onto this ink color rather than onto a slot.
            Color inkCore = theme.Palette.InkCore;

            for (int i = 0; i < _snapshots.Length; i++)
            {
                SystemSnapshot snap = _snapshots[i];
                if (snap.System == null)
                {
                    continue;
                }

                Color sysPrimary = primary;
                Color sysSecondary = secondary;
                Color sysAccent = accent;
                // System 0 always keeps the effect's slot colors. Later systems draw secondary and
                // accent from the confetti picks at indices i and i+2; for example, i = 2 uses
                // picks 2 and 4.
                if (theme.Palette.EnableConfettiAccents && i > 0)
                {
                    sysSecondary = theme.Palette.PickConfettiColor(i, secondary);
                    sysAccent = theme.Palette.PickConfettiColor(i + 2, accent);
                }

                // A system tinted strongly for its effect or for its slash naming pushes
                // near-white highlights harder, toward primary.
                bool materialTint = strongHighlightTint || snap.IsSlashMaterial;

                ParticleSystem.MainModule main = snap.System.main;
                // Remaps from the stored original, not from the current color, so applying themes
                // A then B gives the same result as applying B alone.
                main.startColor = RemapMinMaxGradient(
                    snap.OrigStartColor,
                    sysPrimary,
                    sysSecondary,
                    sysAccent,
                    inkCore,
                    materialTint);

                // Systems whose module was disabled at capture keep whatever color-over-lifetime
                // they have.
                if (snap.HadColorOverLifetime)
                {
                    ParticleSystem.ColorOverLifetimeModule colorOverLifetime = snap.System.colorOverLifetime;
                    colorOverLifetime.color = RemapMinMaxGradient(
                        snap.OrigColorOverLifetime,
                        sysPrimary,
                        sysSecondary,
                        sysAccent,
                        inkCore,
                        materialTint);
                }
            }
        }

        /// <summary>
        /// Writes fresh copies rather than the stored objects, so the snapshots remain reusable for
        /// any later remap or restore.
        /// </summary>
        public void RestoreVanilla()
        {
            for (int i = 0; i < _snapshots.Length; i++)
            {
                SystemSnapshot snap = _snapshots[i];
                if (snap.System == null)
                {
                    continue;
                }

                ParticleSystem.MainModule main = snap.System.main;
                main.startColor = CloneMinMaxGradient(snap.OrigStartColor);

                if (snap.HadColorOverLifetime)
                {
                    ParticleSystem.ColorOverLifetimeModule colorOverLifetime = snap.System.colorOverLifetime;
                    colorOverLifetime.color = CloneMinMaxGradient(snap.OrigColorOverLifetime);
                }
            }
        }

        /// <summary>
        /// Rebuilds each mode from its parts, with new Gradient objects for gradient modes.
        /// RandomColor is built through the single-gradient constructor, which yields Gradient
        /// mode, so the mode is set back afterwards. Any other mode returns the source unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxGradient CloneMinMaxGradient(ParticleSystem.MinMaxGradient src)
        {
            switch (src.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(src.color);
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(src.colorMin, src.colorMax);
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(CloneGradient(src.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(
                        CloneGradient(src.gradientMin),
                        CloneGradient(src.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    ParticleSystem.MinMaxGradient clone = new ParticleSystem.MinMaxGradient(CloneGradient(src.gradient));
                    clone.mode = ParticleSystemGradientMode.RandomColor;
                    return clone;
                default:
                    return src;
            }
        }

        /// <summary>
        /// Copies color and alpha keys into a new Gradient; a null source yields a default
        /// gradient.
        /// </summary>
        private static Gradient CloneGradient(Gradient src)
        {
            Gradient clone = new Gradient();
            if (src != null)
            {
                clone.SetKeys(src.colorKeys, src.alphaKeys);
            }

            return clone;
        }

        /// <summary>
        /// Mirrors CloneMinMaxGradient's handling of each mode but passes every color through
        /// RemapVanillaColor. RandomColor gets the same mode reset after construction.
        /// </summary>
        private static ParticleSystem.MinMaxGradient RemapMinMaxGradient(
            ParticleSystem.MinMaxGradient src,
            Color primary,
            Color secondary,
            Color accent,
            Color inkCore,
            bool strongHighlightTint)
        {
            switch (src.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(
                        RemapVanillaColor(src.color, primary, secondary, accent, inkCore, strongHighlightTint));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(
                        RemapVanillaColor(src.colorMin, primary, secondary, accent, inkCore, strongHighlightTint),
                        RemapVanillaColor(src.colorMax, primary, secondary, accent, inkCore, strongHighlightTint));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(
                        RemapGradient(src.gradient, primary, secondary, accent, inkCore, strongHighlightTint));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(
                        RemapGradient(src.gradientMin, primary, secondary, accent, inkCore, strongHighlightTint),
                        RemapGradient(src.gradientMax, primary, secondary, accent, inkCore, strongHighlightTint));
                case ParticleSystemGradientMode.RandomColor:
                    ParticleSystem.MinMaxGradient remappedRandom = new ParticleSystem.MinMaxGradient(
                        RemapGradient(src.gradient, primary, secondary, accent, inkCore, strongHighlightTint));
                    remappedRandom.mode = ParticleSystemGradientMode.RandomColor;
                    return remappedRandom;
                default:
                    return src;
            }
        }

        /// <summary>
        /// Keeps key times and the source alpha keys and remaps only the color keys, so
        /// transparency over time is unchanged. A null source yields a default gradient.
        /// </summary>
        private static Gradient RemapGradient(
            Gradient src,
            Color primary,
            Color secondary,
            Color accent,
            Color inkCore,
            bool strongHighlightTint)
        {
            Gradient remapped = new Gradient();
            if (src == null)
            {
                return remapped;
            }

            GradientColorKey[] keys = src.colorKeys;
            GradientColorKey[] newKeys = new GradientColorKey[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                Color mapped = RemapVanillaColor(keys[i].color, primary, secondary, accent, inkCore, strongHighlightTint);
                // Color-key alpha is fixed at 1; opacity comes from the copied alpha keys.
                newKeys[i] = new GradientColorKey(new Color(mapped.r, mapped.g, mapped.b, 1f), keys[i].time);
            }

            remapped.SetKeys(newKeys, src.alphaKeys);
            return remapped;
        }

        /// <summary>
        /// Remaps vanilla Vex RGB authorings toward a skin palette while preserving glyph alpha.
        /// </summary>
        public static Color RemapVanillaColor(
            Color orig,
            Color primary,
            Color secondary,
            Color accent,
            Color inkCore,
            bool strongHighlightTint)
        {
            // Every branch returns this original alpha untouched.
            float alpha = orig.a;
            float maxComponent = Mathf.Max(orig.r, Mathf.Max(orig.g, orig.b));
            // Colors with every channel below 0.001 become the ink core color outright.
            if (maxComponent < 0.001f)
            {
                return new Color(inkCore.r, inkCore.g, inkCore.b, alpha);
            }

            // HDR colors are divided by their largest channel to fit the 0..1 HSV range and
            // multiplied back on return. For example, (2, 1, 0.5) gives a scale of 2 and
            // normalizes to (1, 0.5, 0.25).
            float hdrScale = maxComponent > 1.0f ? maxComponent : 1.0f;
            Color normalized = new Color(
                orig.r / hdrScale,
                orig.g / hdrScale,
                orig.b / hdrScale,
                1f);

            Color.RGBToHSV(normalized, out float hue, out float saturation, out float brightness);

            // Dark colors map to ink, scaled by brightness/0.14 clamped to 0.45..1.35. For
            // example, V 0.07 gives 0.5, and V 0.2 gives 1.43, clamped to 1.35. Each channel is
            // clamped to 0..1 before the HDR scale is applied.
            if (brightness < 0.22f)
            {
                float inkIntensity = Mathf.Clamp(brightness / 0.14f, 0.45f, 1.35f);
                return new Color(
                    Mathf.Clamp01(inkCore.r * inkIntensity) * hdrScale,
                    Mathf.Clamp01(inkCore.g * inkIntensity) * hdrScale,
                    Mathf.Clamp01(inkCore.b * inkIntensity) * hdrScale,
                    alpha);
            }

            // Near-white colors keep their brightness but get a tint.
            if (saturation < 0.22f && brightness > 0.72f)
            {
                Color highlightTarget = strongHighlightTint ? primary : secondary;
                // Without a strong tint, the target defaults to secondary. It switches to primary
                // only when red exceeds green by more than 0.02 and the green test did not match
                // first.
                if (!strongHighlightTint && normalized.g > normalized.r + 0.04f)
                {
                    highlightTarget = secondary;
                }
                else if (!strongHighlightTint && normalized.r > normalized.g + 0.02f)
                {
                    highlightTarget = primary;
                }

                float tintStrength = strongHighlightTint ? 0.72f : 0.48f;
                // For example, pure white with a strong tint lands 72% of the way to primary, then
                // is scaled by brightness 1.
                Color tinted = Color.Lerp(Color.white, highlightTarget, tintStrength) * brightness;
                return new Color(
                    tinted.r * hdrScale,
                    tinted.g * hdrScale,
                    tinted.b * hdrScale,
                    alpha);
            }

            Color targetHue;
            // Hue bands: 0.43..0.62 goes to secondary, and 0.79 and above or 0.09 and below,
            // wrapping through zero, goes to accent. Anything else goes to primary; for example,
            // hue 0.5 maps to secondary, 0.85 to accent and 0.3 to primary.
            if (hue >= 0.43f && hue <= 0.62f)
            {
                targetHue = secondary;
            }
            else if (hue >= 0.79f || hue <= 0.09f)
            {
                targetHue = accent;
            }
            else
            {
                targetHue = primary;
            }

            // The target's hue replaces the original outright, saturation moves 85% and brightness
            // 45% toward the target. For example, S 0.5 toward 0.9 gives 0.84, and V 0.6 toward
            // 0.8 gives 0.69.
            Color.RGBToHSV(targetHue, out float targetH, out float targetS, out float targetV);
            float remappedSaturation = Mathf.Lerp(saturation, targetS, 0.85f);
            float remappedBrightness = Mathf.Lerp(brightness, targetV, 0.45f);
            Color remapped = Color.HSVToRGB(targetH, Mathf.Clamp01(remappedSaturation), Mathf.Clamp01(remappedBrightness));
            return new Color(
                remapped.r * hdrScale,
                remapped.g * hdrScale,
                remapped.b * hdrScale,
                alpha);
        }
    }

    /// <summary>
    /// Optional bridge for curated VFX. Hot-path lookup stays zero-allocation:
    /// <see cref="ActiveVexTheme"/> is a static struct refreshed on selection apply.
    /// </summary>
    public static class SkinVfxThemeRuntime
    {
        /// <summary>
        /// Pre-incremented by every BuildSnapshot and ResetToVanilla, so the first counter revision
        /// is 2.
        /// </summary>
        private static int _revisionCounter = 1;
        /// <summary>
        /// Holds revision 0 until something is published.
        /// </summary>
        private static SkinVfxThemeSnapshot _activeVexTheme = SkinVfxThemeSnapshot.CreateVanillaDefault();

        /// <summary>
        /// Returns a copy of the struct; holding it does not track later publishes.
        /// </summary>
        public static SkinVfxThemeSnapshot ActiveVexTheme => _activeVexTheme;

        /// <summary>
        /// Raised only after the new snapshot is stored, so handlers reading ActiveVexTheme see the
        /// new value.
        /// </summary>
        public static event Action<SkinVfxThemeSnapshot> OnActiveVexThemeChanged;

        /// <summary>
        /// SubsystemRegistration runs at play start even when domain reload is off. It clears the
        /// counter, the theme and every subscriber from a previous session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _revisionCounter = 1;
            _activeVexTheme = SkinVfxThemeSnapshot.CreateVanillaDefault();
            OnActiveVexThemeChanged = null;
        }

        /// <summary>
        /// Consumes a revision even if the result is never published.
        /// </summary>
        public static SkinVfxThemeSnapshot BuildSnapshot(
            ResolvedCharacterSkin resolvedSkin,
            SkinVfxProfileSO activeVfxOverride = null)
        {
            int revision = ++_revisionCounter;

            // The override, when given, beats the skin's vanilla profile and serves as both the
            // active and the vanilla asset. With no profile at all, the built-in defaults are
            // used. An invalid skin reports the default id.
            if (!resolvedSkin.IsValid || resolvedSkin.IsVanilla)
            {
                SkinVfxProfileSO vanillaProfile = activeVfxOverride ?? resolvedSkin.VanillaVfx;

                SkinVfxPalette vanillaPalette = vanillaProfile != null
                    ? vanillaProfile.ResolvePalette(null)
                    : SkinVfxPalette.CreateVanillaVexDefault();

                SkinRecallVfxConfig vanillaRecall = vanillaProfile != null
                    ? vanillaProfile.ResolveRecallVfx(null)
                    : SkinRecallVfxConfig.CreateVanillaVexDefault();

                return new SkinVfxThemeSnapshot(
                    isVanilla: true,
                    revision: revision,
                    skinId: resolvedSkin.IsValid ? resolvedSkin.SkinId : "vex_classic",
                    activeProfile: vanillaProfile,
                    vanillaProfile: vanillaProfile,
                    palette: vanillaPalette,
                    recall: vanillaRecall);
            }

            // The active profile resolves against the vanilla asset as its base. Without an active
            // profile the vanilla asset resolves alone, and with neither the built-in defaults
            // apply.
            SkinVfxProfileSO active = activeVfxOverride ?? resolvedSkin.Vfx;
            SkinVfxProfileSO vanilla = resolvedSkin.VanillaVfx;
            SkinVfxPalette palette = active != null
                ? active.ResolvePalette(vanilla)
                : vanilla != null
                    ? vanilla.ResolvePalette(null)
                    : SkinVfxPalette.CreateVanillaVexDefault();

            SkinRecallVfxConfig recall = active != null
                ? active.ResolveRecallVfx(vanilla)
                : vanilla != null
                    ? vanilla.ResolveRecallVfx(null)
                    : SkinRecallVfxConfig.CreateVanillaVexDefault();

            // A non-vanilla skin still yields a vanilla snapshot when it has no distinct profile
            // asset, so it gets authored colors and no prefab overrides.
            bool profileAssetIsVanilla = active == null || active == vanilla;
            return new SkinVfxThemeSnapshot(
                isVanilla: profileAssetIsVanilla,
                revision: revision,
                skinId: resolvedSkin.SkinId,
                activeProfile: active,
                vanillaProfile: vanilla,
                palette: palette,
                recall: recall);
        }

        /// <summary>
        /// Builds, stores and announces the snapshot, then returns the stored value.
        /// </summary>
        public static SkinVfxThemeSnapshot PublishActiveVexTheme(
            ResolvedCharacterSkin resolvedSkin,
            SkinVfxProfileSO activeVfxOverride = null)
        {
            _activeVexTheme = BuildSnapshot(resolvedSkin, activeVfxOverride);
            OnActiveVexThemeChanged?.Invoke(_activeVexTheme);
            return _activeVexTheme;
        }

        /// <summary>
        /// Drops any profile assets and announces a fresh-revision built-in default.
        /// </summary>
        public static void ResetToVanilla()
        {
            _activeVexTheme = SkinVfxThemeSnapshot.CreateVanillaDefault(++_revisionCounter);
            OnActiveVexThemeChanged?.Invoke(_activeVexTheme);
        }

        /// <summary>
        /// The 18 ids whose particle colors ApplyTheme may change. Every other id returns false and
        /// is left untouched.
        /// </summary>
        public static bool IsVexCuratedEffect(CuratedVfxId id)
        {
            switch (id)
            {
                case CuratedVfxId.Slash_Basic1:
                case CuratedVfxId.Slash_Basic2:
                case CuratedVfxId.Slash_Basic3:
                case CuratedVfxId.Slash_DashStrike:
                case CuratedVfxId.Slash_HeavyAlt:
                case CuratedVfxId.Slash_Empowered:
                case CuratedVfxId.SpellQ_Cast:
                case CuratedVfxId.SpellQ_ProjTrail:
                case CuratedVfxId.SpellW_Blast:
                case CuratedVfxId.SpellW_ShieldLoop:
                case CuratedVfxId.SpellE_VortexLoop:
                case CuratedVfxId.SpellE_Erupt:
                case CuratedVfxId.SpellR_Impact:
                case CuratedVfxId.FearNova:
                case CuratedVfxId.GloomPop:
                case CuratedVfxId.Aura_DoomReady:
                case CuratedVfxId.Aura_Overdrive:
                case CuratedVfxId.DashPuff:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps Vex-only curated effect ids to profile palette slots (lavender/rose/plum remapping).
        /// </summary>
        public static void ResolveCuratedEffectColors(
            CuratedVfxId id,
            in SkinVfxPalette p,
            out Color primary,
            out Color secondary,
            out Color accent,
            out bool strongHighlightTint)
        {
            // Only the slash ids, SpellW_Blast and FearNova set the strong tint; every other case
            // leaves it false.
            strongHighlightTint = false;
            switch (id)
            {
                case CuratedVfxId.Slash_Basic1:
                case CuratedVfxId.Slash_Basic2:
                    primary = p.BasicBoltColor;
                    secondary = p.SpellQPrimary;
                    accent = p.GloomAccent;
                    strongHighlightTint = true;
                    break;
                // Basic3 and HeavyAlt share one slot set.
                case CuratedVfxId.Slash_Basic3:
                case CuratedVfxId.Slash_HeavyAlt:
                    primary = p.EmpoweredColor;
                    secondary = p.SpellQIgnite;
                    accent = p.PrimaryMagic;
                    strongHighlightTint = true;
                    break;
                case CuratedVfxId.Slash_DashStrike:
                    primary = p.GloomAccent;
                    secondary = p.EmpoweredColor;
                    accent = p.PrimaryMagic;
                    strongHighlightTint = true;
                    break;
                case CuratedVfxId.Slash_Empowered:
                    primary = p.EmpoweredColor;
                    secondary = p.FearColor;
                    accent = p.PrimaryMagic;
                    strongHighlightTint = true;
                    break;
                case CuratedVfxId.SpellQ_Cast:
                case CuratedVfxId.SpellQ_ProjTrail:
                    primary = p.SpellQPrimary;
                    secondary = p.SpellQIgnite;
                    accent = p.GloomAccent;
                    break;
                case CuratedVfxId.SpellW_Blast:
                    primary = p.SpellWBlastColor;
                    secondary = p.SpellWShieldSecondary;
                    accent = p.SpellWShieldRim;
                    strongHighlightTint = true;
                    break;
                // The shield loop uses the blast's colors in a different order and without the
                // strong tint.
                case CuratedVfxId.SpellW_ShieldLoop:
                    primary = p.SpellWShieldRim;
                    secondary = p.SpellWShieldSecondary;
                    accent = p.SpellWBlastColor;
                    break;
                case CuratedVfxId.SpellE_VortexLoop:
                    primary = p.SpellEZoneColor;
                    secondary = p.DoomHighlight;
                    accent = p.SpellEEruptColor;
                    break;
                case CuratedVfxId.SpellE_Erupt:
                    primary = p.SpellEEruptColor;
                    secondary = p.SpellEZoneColor;
                    accent = p.DoomHighlight;
                    break;
                case CuratedVfxId.SpellR_Impact:
                    primary = p.SpellRImpactColor;
                    secondary = p.SpellRCometColor;
                    accent = p.DoomHighlight;
                    break;
                case CuratedVfxId.FearNova:
                    primary = p.FearColor;
                    secondary = p.PrimaryMagic;
                    accent = p.GloomAccent;
                    strongHighlightTint = true;
                    break;
                case CuratedVfxId.GloomPop:
                    primary = p.GloomSigilColor;
                    secondary = p.DoomHighlight;
                    accent = p.PrimaryMagic;
                    break;
                case CuratedVfxId.Aura_DoomReady:
                    primary = p.DoomHighlight;
                    secondary = p.PrimaryMagic;
                    accent = p.GloomAccent;
                    break;
                case CuratedVfxId.Aura_Overdrive:
                    primary = p.OverdrivePrimary;
                    secondary = p.OverdriveSecondary;
                    accent = p.PrimaryMagic;
                    break;
                // DashPuff shares its slots with any id outside the listed cases that reaches this
                // method.
                case CuratedVfxId.DashPuff:
                default:
                    primary = p.BasicBoltColor;
                    secondary = p.DoomHighlight;
                    accent = p.GloomAccent;
                    break;
            }
        }
    }
}
