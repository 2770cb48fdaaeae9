/*
 * Collects shared VFX identifiers and ink colors for the MellaLix VFX code. VexShaderProps holds
 * shader names for Shader.Find, Resources paths for Resources.Load, and shader property IDs.
 * VexInk supplies base colors and a helper that scales them for emissive use.
 */
using MellaLix.Core;
using TMPro;
using UnityEngine;

namespace MellaLix.VFX
{
    /// <summary>
    /// The string constants must match the shader names declared in the shader files and the asset
    /// paths under a Resources folder, with no file extension. A typo only surfaces at runtime, as
    /// a null load result.
    /// </summary>
    public static class VexShaderProps
    {
        public const string ShaderProjectile = "MellaLix/VexShadowProjectile";
        public const string ShaderShield = "MellaLix/VexShieldSphere";
        public const string ShaderVoid = "MellaLix/VexVoidGround";
        public const string ShaderInkTrail = "MellaLix/VexInkTrail";
        public const string ShaderEnemyUnitAura = "MellaLix/EnemyUnitAura";
        public const string ShaderAuraVolumetricRibbon = "MellaLix/AuraVolumetricRibbon";
        public const string ShaderCombatArcRibbon = "MellaLix/CombatArcRibbon";

        public const string MatProjectile = "VFX/Mat_VexShadowProj";
        public const string MatShield = "VFX/Mat_VexShieldDome";
        public const string MatVoid = "VFX/Mat_VexVoidGround";
        public const string MatInkTrail = "VFX/Mat_VexInkTrail";
        public const string MatAuraVolumetricRibbon = "VFX/Mat_AuraVolumetricRibbon";
        public const string MatCombatArcRibbon = "VFX/Mat_CombatArcRibbon";
         public const string TexShieldErosion = "VFX/Textures/Tex_VfxShieldErosion";
        public const string TexAuraFlow = "VFX/Textures/Tex_VfxAuraFlow";
        public const string TexCombatInkSplash = "VFX/Textures/Tex_VfxCombatInkSplash";
        public const string TexCombatSparkNeedle = "VFX/Textures/Tex_VfxCombatSparkNeedle";
        public const string TexChainArcRibbon = "VFX/Textures/Tex_VfxChainArcRibbon";
        public const string MeshAuraVolumetricRibbon = "VFX/Mesh_AuraVolumetricRibbon";
        public const string MeshGloomSigil = "VFX/Mesh_GloomSigil";
        /// <summary>
        /// Each ID is hashed once, when the class is first used, so Material and
        /// MaterialPropertyBlock setters can take an int instead of rehashing a string on every
        /// call.
        /// </summary>
        public static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        public static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        public static readonly int CoreColor = Shader.PropertyToID("_CoreColor");
        public static readonly int RimColor = Shader.PropertyToID("_RimColor");
        public static readonly int RimIntensity = Shader.PropertyToID("_RimIntensity");
        public static readonly int RimPower = Shader.PropertyToID("_RimPower");
        public static readonly int EdgeSharpness = Shader.PropertyToID("_EdgeSharpness");
        public static readonly int SecondaryColor = Shader.PropertyToID("_SecondaryColor");
        public static readonly int Pulse = Shader.PropertyToID("_Pulse");
        public static readonly int Alpha = Shader.PropertyToID("_Alpha");
        public static readonly int EdgeColor = Shader.PropertyToID("_EdgeColor");
        public static readonly int EdgeWidth = Shader.PropertyToID("_EdgeWidth");
        public static readonly int Intensity = Shader.PropertyToID("_Intensity");
        public static readonly int SwirlSpeed = Shader.PropertyToID("_SwirlSpeed");
        public static readonly int PullSpeed = Shader.PropertyToID("_PullSpeed");
        public static readonly int RingRadius = Shader.PropertyToID("_RingRadius");
        public static readonly int EdgeIntensity = Shader.PropertyToID("_EdgeIntensity");
        public static readonly int Flash = Shader.PropertyToID("_Flash");
        public static readonly int TailFade = Shader.PropertyToID("_TailFade");
        public static readonly int Dissolve = Shader.PropertyToID("_Dissolve");
        public static readonly int CenterGlow = Shader.PropertyToID("_CenterGlow");
        public static readonly int RuneIntensity = Shader.PropertyToID("_RuneIntensity");
        public static readonly int Breakup = Shader.PropertyToID("_Breakup");
        public static readonly int ShieldStyle = Shader.PropertyToID("_ShieldStyle");
        public static readonly int DissolveEdgeColor = Shader.PropertyToID("_DissolveEdgeColor");
        public static readonly int HitDir = Shader.PropertyToID("_HitDir");
        public static readonly int GroundColor = Shader.PropertyToID("_GroundColor");
        public static readonly int AuraStyle = Shader.PropertyToID("_AuraStyle");
        public static readonly int Fade = Shader.PropertyToID("_Fade");
        public static readonly int Progress = Shader.PropertyToID("_Progress");
        public static readonly int InkColor = Shader.PropertyToID("_InkColor");
        public static readonly int SecondaryMix = Shader.PropertyToID("_SecondaryMix");
        public static readonly int ScrollSpeed = Shader.PropertyToID("_ScrollSpeed");
        public static readonly int TileScale = Shader.PropertyToID("_TileScale");
        /// <summary>
        /// RingThickness and RingRadius are looked up by ID. A material whose shader lacks the
        /// property silently ignores the set.
        /// </summary>
        public static readonly int RingThickness = Shader.PropertyToID("_RingThickness");
 

    }

    public static class VexInk
    {
        /// <summary>
        /// These are fixed swatches. InkCore differs from InkBlack only slightly in its RGB and has
        /// alpha 0.95 instead of 1.
        /// </summary>
        public static readonly Color InkBlack = new Color(0.03529412f, 0.015686275f, 0.078431375f, 1f);
        public static readonly Color InkDeep = new Color(0.07058824f, 0.023529412f, 0.14117648f, 1f);
        public static readonly Color InkCore = new Color(0.035f, 0.016f, 0.078f, 0.95f);
        /// <summary>
        /// Multiplies RGB by intensity and leaves alpha unchanged, for example (0.05, 0.02, 0.1, 1)
        /// at intensity 4 becomes (0.2, 0.08, 0.4, 1). Channels above 1 only show as extra
        /// brightness in HDR or emission inputs. Intensity 0 gives black but keeps the alpha.
        /// </summary>
        public static Color Hdr(Color c, float intensity) => new Color(c.r * intensity, c.g * intensity, c.b * intensity, c.a);
    }

}
