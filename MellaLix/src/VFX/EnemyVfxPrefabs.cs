/*
 * Defines the four-color set that tints enemy effects, and a lookup from EnemyVfxTheme to one of
 * six fixed sets. The beam and hazard pools call Get each time they set shader colors, reading
 * Core, Rim and Secondary.
 */
using UnityEngine;
using MellaLix.Core;

namespace MellaLix.VFX
{
    /// <summary>
    /// A readonly struct, so each Get returns an independent, unchangeable copy.
    /// </summary>
    public readonly struct EnemyThemeColors
    {
        public readonly Color Core;
        public readonly Color Rim;
        public readonly Color Secondary;
        public readonly Color GroundTint;

        public EnemyThemeColors(Color core, Color rim, Color secondary, Color groundTint)
        {
            Core = core;
            Rim = rim;
            Secondary = secondary;
            GroundTint = groundTint;
        }
    }

    public static class EnemyVfxThemePalette
    {
        /// <summary>
        /// In every set the core is a dark, slightly transparent fill, while rim, secondary and
        /// ground tint are bright; this set is also the fallback in Get.
        /// </summary>
        private static readonly EnemyThemeColors ChaosFire = new EnemyThemeColors(
            core: new Color(0.08f, 0.02f, 0.02f, 0.94f),
            rim: new Color(1.00f, 0.35f, 0.12f, 1.00f),
            secondary: new Color(1.00f, 0.14f, 0.24f, 1.00f),
            groundTint: new Color(1.00f, 0.32f, 0.14f, 1.00f)
        );

        private static readonly EnemyThemeColors VoidPurple = new EnemyThemeColors(
            core: new Color(0.045f, 0.015f, 0.10f, 0.95f),
            rim: new Color(0.74f, 0.22f, 1.00f, 1.00f),
            secondary: new Color(1.00f, 0.18f, 0.88f, 1.00f),
            groundTint: new Color(0.84f, 0.24f, 1.00f, 1.00f)
        );

        private static readonly EnemyThemeColors HextechMecha = new EnemyThemeColors(
            core: new Color(0.030f, 0.070f, 0.110f, 0.92f),
            rim: new Color(0.18f, 0.90f, 1.00f, 1.00f),
            secondary: new Color(1.00f, 0.78f, 0.26f, 1.00f),
            groundTint: new Color(0.24f, 0.88f, 1.00f, 1.00f)
        );

        private static readonly EnemyThemeColors ToxicAcid = new EnemyThemeColors(
            core: new Color(0.025f, 0.090f, 0.030f, 0.92f),
            rim: new Color(0.390f, 1.00f, 0.210f, 1.00f),
            secondary: new Color(0.830f, 1.00f, 0.220f, 1.00f),
            groundTint: new Color(0.420f, 1.00f, 0.220f, 1.00f)
        );

        private static readonly EnemyThemeColors CrimsonBlood = new EnemyThemeColors(
            core: new Color(0.100f, 0.012f, 0.030f, 0.95f),
            rim: new Color(1.00f, 0.100f, 0.240f, 1.00f),
            secondary: new Color(1.00f, 0.360f, 0.460f, 1.00f),
            groundTint: new Color(1.00f, 0.140f, 0.260f, 1.00f)
        );

        private static readonly EnemyThemeColors EarthTempest = new EnemyThemeColors(
            core: new Color(0.055f, 0.080f, 0.070f, 0.92f),
            rim: new Color(0.92f, 0.68f, 0.24f, 1.00f),
            secondary: new Color(0.34f, 1.00f, 0.85f, 1.00f),
            groundTint: new Color(0.92f, 0.72f, 0.28f, 1.00f)
        );

        /// <summary>
        /// Any value not listed maps to ChaosFire, including ChaosFire itself and out-of-range
        /// numbers cast to the enum.
        /// </summary>
        public static EnemyThemeColors Get(EnemyVfxTheme theme)
        {
            return theme switch
            {
                EnemyVfxTheme.VoidPurple  => VoidPurple,
                EnemyVfxTheme.HextechMecha => HextechMecha,
                EnemyVfxTheme.ToxicAcid   => ToxicAcid,
                EnemyVfxTheme.CrimsonBlood=> CrimsonBlood,
                EnemyVfxTheme.EarthTempest => EarthTempest,
                _ => ChaosFire
            };
        }
    }
}
