/*
 * Puts the scene into a frozen, repeatable state for QA-0 benchmark runs and later puts it back.
 * SuspendAmbientAndDynamicWorldForQa pins local light evaluation and, when asked, stops ambient
 * particles, water ripples, blast cones and atmosphere updates. It stores each object it touches
 * in a tracked field and sets _qaDynamicWorldModified, and RestoreQaDynamicWorldIfNeeded reads
 * those fields to re-enable the same objects, so it must run after suspension.
 * LogBlastConePoseIntegrityForQa checks after a run that the cones kept the pose set here. The
 * static helpers pick a fog viewer point outside any brush, reset fog fade, probe brush renderers
 * for property blocks and match names against a comma list.
 */
using System;
using MellaLix.Core;
using MellaLix.Horde;
using MellaLix.Player;
using MellaLix.VFX;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Fills the returned report with each step it performed. When an ambient life system is
        /// found, the light mode is applied whatever suspendAmbientParticlesAndWorld says, so
        /// passing false changes only local light evaluation.
        /// </summary>
        private Qa0SuspensionReport SuspendAmbientAndDynamicWorldForQa(ArenaGameDirector director, MellaLix.VFX.RiftAtmosphereController atmo, bool suspendAmbientParticlesAndWorld, MellaLix.VFX.RiftLocalLightEvalMode localLightsMode, float localLightsPhaseSec)
        {
            var r = new Qa0SuspensionReport { LocalLightsMode = localLightsMode, LocalLightsPhaseSec = localLightsPhaseSec };
            var life = ResolveAmbientLifeSystem(atmo);
            if (life != null)
            {
                // Stored before any change so that restore reaches this exact instance rather than
                // resolving a new one.
                _qaTrackedAmbientLife = life;
                _qaDynamicWorldModified = true;
                if (suspendAmbientParticlesAndWorld)
                {
                    life.ClearAll();
                    r.AmbientParticleSystemsStopped = life.SetAmbientParticlesSuspended(true);
                    r.AmbientLifeSuspended = true;
                }

                // The phase lets a fixed light state be chosen, so repeated runs can evaluate
                // lights at the same point.
                life.SetLocalLightEvaluationMode(localLightsMode, localLightsPhaseSec);
                r.MaxShaderLightsPreserved = life.MaxShaderLights;
                if (atmo != null)
                {
                    // Evaluates right away from the atmosphere's last sample with a zero offset,
                    // so the new mode is already in effect for the next rendered frame. This needs
                    // atmo, which is disabled further down.
                    life.EvaluateLocalLightsNow(atmo.LastSample, Vector2.zero);
                }
            }
            else
            {
                // With no life system, only the Disabled mode is honoured: both global light
                // arrays are overwritten with four zero vectors. Other modes leave the shader
                // globals as they were.
                if (localLightsMode == RiftLocalLightEvalMode.Disabled)
                {
                    var empty4 = new Vector4[4];
                    Shader.SetGlobalVectorArray(RiftAtmosphereState.PropLocalLightPos, empty4);
                    Shader.SetGlobalVectorArray(RiftAtmosphereState.PropLocalLightColor, empty4);
                }
            }

            if (suspendAmbientParticlesAndWorld)
            {
                // The search includes inactive objects, so a disabled ripple system is still
                // tracked and is re-enabled on restore.
                var water = FindAnyObjectByType<MellaLix.VFX.RiftWaterRippleSystem>(FindObjectsInactive.Include);
                if (water != null)
                {
                    _qaTrackedRipples = water;
                    _qaDynamicWorldModified = true;
                    // Quality drops to 0 before clearing and disabling. Restore sets quality 3,
                    // not the value that was in effect before.
                    water.ApplyVfxQuality(0);
                    water.ClearAll();
                    water.enabled = false;
                    r.WaterRipplesSuspended = true;
                }

                if (director != null && director.BlastCones != null)
                {
                    _qaTrackedBlastCones = director.BlastCones;
                    _qaDynamicWorldModified = true;
                    director.BlastCones.enabled = false;
                    r.BlastConesSuspended = true;
                }

                // Scans every Transform, including inactive ones, for a case-insensitive
                // "BlastCone_" prefix, so cones not reachable from director.BlastCones are frozen
                // too.
                var runtimeCones = FindObjectsByType<Transform>(FindObjectsInactive.Include);
                foreach (var t in runtimeCones)
                {
                    if (t == null || !t.name.StartsWith("BlastCone_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Scale is forced to one because LogBlastConePoseIntegrityForQa counts a cone
                    // as frozen only when its scale is within 1e-6 squared distance of one.
                    t.localScale = Vector3.one;
                    r.BlastConesScaleNormalized++;

                    var animation = t.GetComponentInChildren<Animation>(true);
                    if (animation != null && animation["Idle1"] != null)
                    {
                        // Poses the legacy Idle1 clip at a quarter of its length. For a 2 s clip
                        // that is 0.5 s, the time the integrity check compares against.
                        SampleNamedClipNormalized(animation, "Idle1", 0.25f);
                        r.BlastConesAnimFrozen++;
                    }

                    var animator = t.GetComponentInChildren<Animator>(true);
                    if (animator != null)
                    {
                        // Speed zero holds a Mecanim animator on its current pose. Restore does
                        // not revert this speed or the scale set above.
                        animator.speed = 0f;
                        r.BlastConesAnimatorFrozen++;
                    }
                }

                var vex = FindAnyObjectByType<MellaLix.Player.VexStatusVfxRig>(FindObjectsInactive.Include);
                if (vex != null)
                {
                    // The Vex rig is reset but not tracked, so restore does nothing to it.
                    vex.ResetVisuals();
                }

                if (atmo != null)
                {
                    _qaTrackedAtmo = atmo;
                    _qaDynamicWorldModified = true;
                    // Disabled after its LastSample was used above, so the light evaluation still
                    // had a current sample.
                    atmo.enabled = false;
                    r.AtmosphereUpdateSuspended = true;
                }
            }

            Debug.Log(
                $"[QA-0] Suspended dynamic world systems: ambientParticles={r.AmbientLifeSuspended} (psStopped={r.AmbientParticleSystemsStopped}), localLights={r.LocalLightsMode} (phase={r.LocalLightsPhaseSec:F2}s, maxLights={r.MaxShaderLightsPreserved}), waterRipples={r.WaterRipplesSuspended}, blastCones={r.BlastConesSuspended} (scaleNorm={r.BlastConesScaleNormalized}, legacyIdle1Frozen={r.BlastConesAnimFrozen}, mecAnimatorFrozen={r.BlastConesAnimatorFrozen}), atmoUpdateOff={r.AtmosphereUpdateSuspended}.");
            return r;
        }


        /// <summary>
        /// The flag is cleared first, so a second call returns at once. If the tracked life system
        /// is gone, one is resolved again from atmo.
        /// </summary>
        private void RestoreQaDynamicWorldIfNeeded(MellaLix.VFX.RiftAtmosphereController atmo)
        {
            if (!_qaDynamicWorldModified)
            {
                return;
            }

            _qaDynamicWorldModified = false;
            var life = _qaTrackedAmbientLife != null ? _qaTrackedAmbientLife : ResolveAmbientLifeSystem(atmo);
            if (life != null)
            {
                // Expected to undo both the particle suspension and the light mode set during
                // suspension.
                life.RestoreDefaultQaOverrides();
                if (atmo != null)
                {
                    life.EvaluateLocalLightsNow(atmo.LastSample, Vector2.zero);
                }
            }

            if (_qaTrackedRipples != null)
            {
                _qaTrackedRipples.ApplyVfxQuality(3);
                _qaTrackedRipples.enabled = true;
            }

            if (_qaTrackedBlastCones != null)
            {
                _qaTrackedBlastCones.enabled = true;
            }

            // Falls back to the passed controller when none was tracked.
            var trackedAtmo = _qaTrackedAtmo != null ? _qaTrackedAtmo : atmo;
            if (trackedAtmo != null)
            {
                trackedAtmo.enabled = true;
            }

            Debug.Log($"[QA-0] Dynamic world restored (particlesSuspended={life != null && life.AmbientParticlesSuspended}, localLightMode={(life != null ? life.LocalLightMode.ToString() : "None")}, maxLights={(life != null ? life.MaxShaderLights : 0)}).");
        }


        /// <summary>
        /// Counts "BlastCone_" objects and checks their pose. A legacy cone counts as frozen only
        /// if its Idle1 time is within 1e-4 s of 25% of the clip length, its clip speed is below
        /// 1e-6 and its scale is unit. Animators count as frozen when their speed is near zero.
        /// </summary>
        private static void LogBlastConePoseIntegrityForQa()
        {
            var total = 0;
            var scaleUnit = 0;
            var idleClipPresent = 0;
            var idleFrozen = 0;
            var mecCones = 0;
            var mecWithController = 0;
            var mecSpeedZero = 0;
            var maxIdleTimeErr = 0f;
            var maxAbsClipSpeed = 0f;
            foreach (var t in FindObjectsByType<Transform>(FindObjectsInactive.Include))
            {
                if (t == null || !t.name.StartsWith("BlastCone_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                total++;
                var s = t.localScale;
                var unit = (s - Vector3.one).sqrMagnitude < 1e-6f;
                if (unit)
                {
                    scaleUnit++;
                }

                var animation = t.GetComponentInChildren<Animation>(true);
                if (animation != null && animation["Idle1"] != null)
                {
                    idleClipPresent++;
                    var st = animation["Idle1"];
                    var targetT = st.length * 0.25f;
                    var err = Mathf.Abs(st.time - targetT);
                    if (err > maxIdleTimeErr)
                    {
                        maxIdleTimeErr = err;
                    }

                    var acs = Mathf.Abs(st.speed);
                    if (acs > maxAbsClipSpeed)
                    {
                        maxAbsClipSpeed = acs;
                    }

                    if (err < 1e-4f && acs < 1e-6f && unit)
                    {
                        idleFrozen++;
                    }
                }

                var animator = t.GetComponentInChildren<Animator>(true);
                if (animator != null)
                {
                    mecCones++;
                    if (animator.runtimeAnimatorController != null)
                    {
                        mecWithController++;
                    }

                    if (Mathf.Abs(animator.speed) < 1e-6f)
                    {
                        mecSpeedZero++;
                    }
                }
            }

            // Time.timeScale is logged because a zero scale could also make cones look frozen.
            Debug.Log(
                $"[QA-0] BlastCone post-run pose check (Time.timeScale={Time.timeScale:F2}): totalCones={total}, scaleUnit={scaleUnit}/{total}, legacyIdle1={idleFrozen}/{idleClipPresent} (maxTimeDrift={maxIdleTimeErr:F6}s, maxSpeed={maxAbsClipSpeed:F4}), mecAnimators={mecCones} (withController={mecWithController}, speedZero={mecSpeedZero}/{mecCones}).");
        }

        /// <summary>
        /// Returns preferredXZ unchanged when the nav grid is unusable or the point lies on no
        /// brush (id 0). Otherwise it searches rings of walkable, brush-free points around it.
        /// </summary>
        private static Vector2 ResolveNonBrushFowViewerXZ(ArenaMapData mapData, Vector2 preferredXZ)
        {
            if (mapData == null || mapData.NavGrid == null || !mapData.NavGrid.IsValid)
            {
                return preferredXZ;
            }

            if (mapData.NavGrid.GetBrushId(preferredXZ) == 0)
            {
                return preferredXZ;
            }

            // Despite its name, this vector points from preferredXZ toward the world origin. It
            // becomes +X when the point is within 0.1 units of the origin.
            var awayFromOrigin = (-preferredXZ).sqrMagnitude > 0.01f ? (-preferredXZ).normalized : Vector2.right;
            // Radii run 1.5, 2.5 … 11.5, with eight directions 45° apart, rotated
            // counter-clockwise from the start vector. For (10,0), the first candidate is (8.5,0).
            for (var radius = 1.5f; radius <= 12f; radius += 1f)
            {
                for (var degrees = 0; degrees < 360; degrees += 45)
                {
                    var rad = degrees * Mathf.Deg2Rad;
                    var cos = Mathf.Cos(rad);
                    var sin = Mathf.Sin(rad);
                    var dir = new Vector2(awayFromOrigin.x * cos - awayFromOrigin.y * sin, awayFromOrigin.x * sin + awayFromOrigin.y * cos);
                    var candidate = preferredXZ + (dir * radius);
                    if (!mapData.NavGrid.WorldToCell(candidate, out var cx, out var cz) || !mapData.NavGrid.IsCellWalkable(cx, cz))
                    {
                        continue;
                    }

                    if (mapData.NavGrid.GetBrushId(candidate) == 0)
                    {
                        return candidate;
                    }
                }
            }

            // When nothing qualifies, the origin is returned without checking it against the grid
            // or brushes.
            return Vector2.zero;
        }

        /// <summary>
        /// Enables the renderer only for the fog reset and forced update at a zero viewer position,
        /// then restores its earlier enabled state.
        /// </summary>
        private static void ClearFowBrushFadeForQa(MellaLix.VFX.RiftFogOfWarRenderer fow)
        {
            if (fow == null || fow.Fog == null)
            {
                return;
            }

            var wasEnabled = fow.enabled;
            fow.enabled = true;
            fow.Fog.ResetAll();
            fow.ForceUpdateNow(Vector2.zero);
            fow.enabled = wasEnabled;
        }

        private static bool BrushHasAnyPropertyBlockForQa(string brushGoName)
        {
            // GameObject.Find matches by name and returns only active objects. The child renderer
            // search that follows includes inactive ones.
            var brush = GameObject.Find(brushGoName);
            if (brush == null)
            {
                return false;
            }

            var rends = brush.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < rends.Length; i++)
            {
                if (rends[i] != null && rends[i].HasPropertyBlock())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null or empty filter matches everything. Entries are trimmed and blank ones skipped.
        /// An item matches an entry exactly or as a prefix followed by "_", ignoring case, so "fog"
        /// matches "Fog_High" but not "Foggy".
        /// </summary>
        private static bool MatchesCsvFilter(string csv, string item)
        {
            if (string.IsNullOrEmpty(csv))
            {
                return true;
            }

            var parts = csv.Split(',');
            for (var i = 0; i < parts.Length; i++)
            {
                var p = parts[i].Trim();
                if (p.Length == 0)
                {
                    continue;
                }

                if (item.Equals(p, StringComparison.OrdinalIgnoreCase) || item.StartsWith(p + "_", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
