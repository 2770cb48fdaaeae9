using UnityEngine;
using MellaLix.Core;

namespace MellaLix.VFX
{
    /// <summary>
    /// Shared contact-shadow placement evaluator. Keeps gameplay distance and terrain
    /// height sampling outside procedural VFX while allowing clean visual overrides.
    /// </summary>
    public static class UnitContactShadowUtility
    {
        public static readonly int PropInstanceAlpha = Shader.PropertyToID("_InstanceAlpha");

        /// <summary>
        /// Evaluates where to place a ground contact shadow for a unit or summon.
        /// </summary>
        public static ContactShadowPlacement Evaluate(
            ArenaMapData mapData,
            Vector3 unitWorldPos,
            float baseDiameter,
            bool forceHidden = false,
            bool isBurrowed = false,
            float baseGroundOffset = 0.022f)
        {
            // Forced-hidden or tiny discs return at once with alpha 0 and a flat rotation, and
            // altitude, slope and planarity stay 0.
            if (forceHidden || baseDiameter <= 0.05f)
            {
                return new ContactShadowPlacement
                {
                    Visible = false,
                    WorldPosition = unitWorldPos,
                    WorldRotation = Quaternion.Euler(90f, 0f, 0f),
                    WorldDiameter = baseDiameter,
                    Alpha = 0f
                };
            }

            Vector2 planar = new Vector2(unitWorldPos.x, unitWorldPos.z);

            // 1. Sample ground geometry (height and normal)
            // We sample slightly outside the unit's base to find local slopes
            float sampleRadius = Mathf.Clamp(baseDiameter * 0.42f, 0.45f, 1.85f);
            // The sample radius is 0.42 of the diameter, clamped to 0.45–1.85. Diameter 1 samples
            // at 0.45, 3 at 1.26 and 5 at 1.85.
            float groundY = 0f;
            Vector3 normal = default;
            float planarity = 0f;
            bool ledgeMargin = false;
            if (mapData != null)
            {
                mapData.SampleGroundGeometry(
                    planar,
                    sampleRadius,
                    out groundY,
                    out normal,
                    out planarity,
                    out ledgeMargin);
            }
            else
            {
                // Without map data the ground is taken at the unit's height, flat and with ledge
                // margin. Altitude is then 0, so only forceHidden or a tiny diameter can hide the
                // disc.
                groundY = unitWorldPos.y;
                normal = Vector3.up;
                planarity = 0f;
                ledgeMargin = true;
            }

            // Altitude is the unit's height above the sampled ground. Below -0.06 visibility
            // fades: -0.2 gives about 0.53, and at -0.35 and below it is 0.
            float altitude = unitWorldPos.y - groundY;
            float slope = Vector3.Angle(Vector3.up, normal);

            // 2. Evaluate Visibility conditions
            float visibility = 1f;

            // Burrow states completely hide the contact shadow
            if (isBurrowed)
            {
                visibility = 0f;
            }
            else if (altitude < -0.06f)
            {
                // Fully visible down to -0.06, fades to 0 at -0.35
                visibility = 1f - SmoothStep(-0.06f, -0.35f, altitude);
            }

            // Fade out when jumping onto ledges
            float dynamicAlpha = 1f;
            // Alpha fades over altitudes 0.08–2.35, while size shrinks linearly to 68% by 2.26; at
            // 1.16 the size multiplier is 0.84. Between 0.06 and 0.08 the disc shrinks without
            // fading.
            float dynamicScaleMultiplier = 1f;
            
            if (altitude > 0.06f)
            {
                // Fade out shadow as unit rises above ground
                dynamicAlpha = 1f - SmoothStep(0.08f, 2.35f, altitude);
                
                // Shrink shadow slightly as unit rises
                float scaleT = Mathf.Clamp01((altitude - 0.06f) / 2.2f);
                dynamicScaleMultiplier = Mathf.Lerp(1f, 0.68f, scaleT);
                
                // Ledge Margin Invariant: if off a ledge, hide when rising above ground
                if (!ledgeMargin && altitude > 0.3f)
                {
                    // Without ledge margin, any rise above 0.3 hides the shadow outright instead
                    // of fading it.
                    dynamicAlpha = 0f;
                }
            }

            // 3. Slope, Ridge, and Irregular Terrain Masking
            // Normal-based slope fade (hide when standing on slopes or low walls)
            bool isLargeFootprint = baseDiameter >= 2.1f;
            // Footprints of 2.1 or more use tighter thresholds, fading over 11.5°–18.5° instead of
            // 18°–27°. A small unit on a 22.5° slope keeps alpha 0.5.
            float slopeStart = isLargeFootprint ? 11.5f : 18f;
            float slopeFull = isLargeFootprint ? 18.5f : 27f;
            float slopeAlpha = 1f - SmoothStep(slopeStart, slopeFull, slope);

            // Planarity-based fade (using SampleGroundGeometry's planarity error)
            float planarityStart = isLargeFootprint ? 0.055f : 0.095f;
            float planarityFull = isLargeFootprint ? 0.13f : 0.21f;
            float flatnessAlpha = 1f - SmoothStep(planarityStart, planarityFull, planarity);

            // Irregular terrain mask: suppress larger footprints on non-ledge-margin steep areas
            float irregularTerrainMask = (isLargeFootprint && !ledgeMargin && slope > 7.5f) ? 0f : 1f;

            // The factors multiply, so any one at zero hides the disc. Large footprints without
            // ledge margin vanish above 7.5°, before their slope fade even begins.
            float finalAlpha = visibility * dynamicAlpha * slopeAlpha * flatnessAlpha * irregularTerrainMask;
            finalAlpha = Mathf.Clamp01(finalAlpha);

            // Below 0.02 the disc is treated as hidden, though Alpha keeps the computed value.
            bool visible = finalAlpha > 0.02f;

            // 4. Calculate final World Rotation and Position
            // Align with the surface normal using Unity's quad plane convention (+Z)
            Quaternion worldRot = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(90f, 0f, 0f);

            // Lift contact shadow based on terrain planarity so it doesn't slice into the ground
            float pitchLift = Mathf.Min(0.045f, planarity * 0.35f);
            // The disc takes the unit's XZ but the ground's Y, so it stays down while the unit is
            // airborne. Planarity lifts it by 0.35 times its value, capped at 0.045, so 0.1 adds
            // 0.035.
            Vector3 worldPos = new Vector3(planar.x, groundY + baseGroundOffset + pitchLift, planar.y);

            return new ContactShadowPlacement
            {
                Visible = visible,
                WorldPosition = worldPos,
                WorldRotation = worldRot,
                WorldDiameter = baseDiameter * dynamicScaleMultiplier,
                Alpha = finalAlpha,
                AltitudeAboveGround = altitude,
                SlopeDegrees = slope,
                PlanarityError = planarity
            };
        }

        /// <summary>
        /// Applies computed placement directly to the Unity Transform and Renderer.
        /// </summary>
        public static void ApplyToDisc(
            Transform discTransform,
            Renderer discRenderer,
            in ContactShadowPlacement p,
            ref MaterialPropertyBlock mpb,
            ref bool hasMpbOverride)
        {
            if (discTransform == null) return;
            
            var go = discTransform.gameObject;
            // Active state is written only when it changes.
            if (go.activeSelf != p.Visible)
            {
                go.SetActive(p.Visible);
            }

            if (!p.Visible)
            {
                if (hasMpbOverride && discRenderer != null)
                {
                    // Clearing the block returns the renderer to material defaults, so the
                    // override flag stays accurate for the next call.
                    discRenderer.SetPropertyBlock(null);
                    hasMpbOverride = false;
                }
                return;
            }

            // Apply World Position and Rotation
            discTransform.SetPositionAndRotation(p.WorldPosition, p.WorldRotation);

            // Unity world-scale compensation: since we want a world-space scale target (e.g. 1.5m diameter)
            // but the shadow is parented to a wrapper which might be scaled (e.g. 0.8 or 1.2), we must
            // compensate for parent scale to achieve the exact target WorldDiameter.
            Transform parent = discTransform.parent;
            if (parent != null)
            {
                Vector3 pScale = parent.lossyScale;
                float targetLocalX = Mathf.Abs(pScale.x) > 0.001f ? (p.WorldDiameter / pScale.x) : p.WorldDiameter;
                // Local Y is divided by the parent's Z scale because the disc lies flat. A parent
                // scale near zero falls back to the uncompensated diameter.
                float targetLocalY = Mathf.Abs(pScale.z) > 0.001f ? (p.WorldDiameter / pScale.z) : p.WorldDiameter;
                discTransform.localScale = new Vector3(targetLocalX, targetLocalY, 1f);
            }
            else
            {
                discTransform.localScale = new Vector3(p.WorldDiameter, p.WorldDiameter, 1f);
            }

            // Apply custom material alpha override or restore material default
            if (discRenderer != null)
            {
                // Alpha of 0.995 or more counts as opaque and uses the material default. The block
                // is cleared before use so it carries only the alpha.
                if (p.Alpha < 0.995f)
                {
                    if (mpb == null) mpb = new MaterialPropertyBlock();
                    mpb.Clear();
                    mpb.SetFloat(PropInstanceAlpha, p.Alpha);
                    discRenderer.SetPropertyBlock(mpb);
                    hasMpbOverride = true;
                }
                else if (hasMpbOverride)
                {
                    discRenderer.SetPropertyBlock(null);
                    hasMpbOverride = false;
                }
            }
        }

        /// <summary>
        /// Unlike Mathf.SmoothStep, this steps x between two edges, which may be given in
        /// descending order. Equal edges give a hard step at edge1.
        /// </summary>
        private static float SmoothStep(float edge0, float edge1, float x)
        {
            if (Mathf.Abs(edge1 - edge0) < 0.00001f)
            {
                return x >= edge1 ? 1f : 0f;
            }
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }
    }
}
