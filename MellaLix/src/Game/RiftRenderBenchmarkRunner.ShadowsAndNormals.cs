/*
 * Runs the shadow and normal-reconstruction experiments of the Rift render benchmark and collects
 * its shadow-caster numbers. The shadow-cast mode decides which decal and environment renderers
 * cast shadows, using a height, position and material gate for the selective mode. Contact-shadow
 * discs go under the player and the unit views, and an audit sums the shadow casters and their
 * triangles into a PerfReport. Other helpers place sim agents and the camera for a shot. The
 * normals experiment resets all reconstruction, audits the meshes that need it, rebuilds them in
 * the requested mode and writes the build stats to JSON in the output directory.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using MellaLix.Core;
using MellaLix.VFX;
using MellaLix.Horde;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Applies shadow casting mode overrides to Rift env and dynamic renderers
        /// for the shadow caster experiment modes (pruned/selective_env/all_env).
        /// </summary>
        private static void ApplyShadowCastingExperiment(string mode)
        {
            // Always suppress the 3 presentation decals in pruned and selective_env modes
            if (mode == "pruned" || mode == "selective_env")
            {
                // Renderers on inactive objects are included, so they stay non-casting if they are
                // activated later in the run.
                var allDynamic = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (var r in allDynamic)
                {
                    // Unity's overloaded null check also skips renderers whose objects were
                    // destroyed but are still referenced.
                    if (r == null)
                    {
                        continue;
                    }

                    string goName = r.gameObject.name;
                    // These two names must match exactly and are case-sensitive, while the
                    // BlastCone check below is a case-insensitive substring match.
                    bool isDecal = goName == "GroundIndicator" || goName == "BlueFountain_ShopRing";
                    // Also match BlastCone renderers by own, parent or root name
                    bool isDecalParent = goName.IndexOf("BlastCone", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || (r.transform.parent != null && r.transform.parent.name.IndexOf("BlastCone", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        || (r.transform.root != null && r.transform.root.name.IndexOf("BlastCone", System.StringComparison.OrdinalIgnoreCase) >= 0);
                    // Only shadow casting is changed; the decal renderers stay enabled and still
                    // draw.
                    if (isDecal || isDecalParent)
                    {
                        r.shadowCastingMode = ShadowCastingMode.Off;
                    }
                }
            }

            // GameObject.Find only finds active objects; if the map is missing or inactive, only
            // the decal pass above has any effect.
            var map = GameObject.Find("SummonersRiftMap");
            if (map != null)
            {
                // Any mode outside these three leaves environment meshes unchanged; modes outside
                // all four strings change nothing at all.
                if (mode == "pruned" || mode == "selective_env" || mode == "all_env")
                {
                    // Includes inactive children, so the log's denominator counts every
                    // MeshRenderer under the map, hidden ones too.
                    var renderers = map.GetComponentsInChildren<MeshRenderer>(true);
                    // Counts renderers switched On; in pruned mode it stays 0, so the log reads
                    // 0/N.
                    int enabled = 0;
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        var mr = renderers[i];
                        if (mr == null)
                        {
                            continue;
                        }

                        if (mode == "pruned")
                        {
                            mr.shadowCastingMode = ShadowCastingMode.Off;
                        }
                        else if (mode == "all_env")
                        {
                            mr.shadowCastingMode = ShadowCastingMode.On;
                            enabled++;
                        }
                        else
                        {
                            // selective_env defers to the gate below, which turns casting On for
                            // each mesh it accepts and Off for every other one.
                            bool allow = ShouldRiftEnvironmentMeshCastShadow(mr);
                            mr.shadowCastingMode = allow ? ShadowCastingMode.On : ShadowCastingMode.Off;
                            if (allow)
                            {
                                enabled++;
                            }
                        }
                    }

                    // Logged once per call, only when the map exists and the mode is one of the
                    // three.
                    Debug.Log($"[RiftBenchmark] ShadowCastMode='{mode}': enabled {enabled}/{renderers.Length} Rift environment meshes.");
                }
            }
        }

        /// <summary>
        /// Gate for selective_env: only tall meshes near the map center cast.
        /// Height alone does not qualify; floor/grass/terrain materials are rejected.
        /// </summary>
        public static bool ShouldRiftEnvironmentMeshCastShadow(MeshRenderer mr)
        {
            if (mr == null)
            {
                return false;
            }

            // The renderer's original enabled state is restored right after the bounds are read,
            // so the gate has no lasting side effect on visibility.
            bool wasEnabled = mr.enabled;
            if (!wasEnabled)
            {
                mr.enabled = true; // ensure bounds are valid (disabled renderers can have zero bounds)
            }

            // World-space axis-aligned bounds, so the height and centre tests below include the
            // object's transform and scale.
            var b = mr.bounds;
            if (!wasEnabled)
            {
                mr.enabled = false;
            }

            // Height floor: a mesh 2.4 units tall is rejected, and one 2.5 units tall passes on to
            // the next test.
            if (b.size.y < 2.5f)
            {
                return false;
            }

            // The centre must lie inside a 250 by 250 square around the world origin in XZ; a
            // centre at x = 130 is rejected even if the mesh is tall.
            if (Mathf.Abs(b.center.x) > 125f || Mathf.Abs(b.center.z) > 125f)
            {
                return false;
            }

            var mats = mr.sharedMaterials;
            // A renderer without materials is rejected, because the material filter below could
            // not be applied to it.
            if (mats == null || mats.Length == 0)
            {
                return false;
            }

            // One matching material is enough to reject the mesh; null slots are skipped, so a
            // renderer whose slots are all null passes.
            for (int mi = 0; mi < mats.Length; mi++)
            {
                var m = mats[mi];
                if (m == null)
                {
                    continue;
                }

                // Names are lower-cased so the substring tests below ignore case; "Grass_A"
                // matches "grass".
                string n = m.name.ToLowerInvariant();
                if (n.Contains("grnd_terrain")
                    || n.Contains("pally_platform")
                    || n.Contains("base_north_platform")
                    || n.Contains("mage_spawn_pad")
                    || n.Contains("periph_")
                    || n.Contains("bk_")
                    || n.Contains("horizon")
                    || n.Contains("foliage")
                    || n.Contains("grass")
                    || n.Contains("flower"))
                {
                    return false;
                }
            }

            return true;
        }

        private static void SpawnBenchmarkContactShadows(ArenaGameDirector director, List<Transform> castViews)
        {
            // The material asset from Resources wins; only when it is absent is a material built
            // from the shader with the fixed values below.
            Material mat = Resources.Load<Material>("VFX/Mat_UnitContactShadow");
            if (mat == null)
            {
                var shader = Shader.Find("MellaLix/UnitContactShadow");
                
                if (shader == null)
                {
                    Debug.LogError("[RiftBenchmark] Missing MellaLix/UnitContactShadow shader!");
                    // With neither the asset nor the shader available, no discs are attached at
                    // all.
                    return;
                }
                mat = new Material(shader);
                mat.SetColor("_ShadowColor", new Color(0.04f, 0.07f, 0.13f, 0.42f));
                mat.SetFloat("_Falloff", 3.2f);
                mat.SetFloat("_CoreBoost", 0.22f);
                // Queue 2935 sits above AlphaTest (2450) and below Transparent (3000), so the
                // discs draw after opaque geometry and before transparent objects.
                mat.renderQueue = 2935;
                // One shared material is used by every disc, and instancing lets many discs be
                // drawn in few draw calls.
                mat.enableInstancing = true;
            }

            // Player quad
            if (director != null && director.Player != null)
            {
                // The player disc is 1.8 units wide and sits 0.018 above the player's origin; unit
                // discs use 0.022.
                AttachContactShadowQuad(director.Player.transform, mat, 1.8f, 0.018f);
            }

            // Unit quads
            if (castViews != null)
            {
                for (int i = 0; i < castViews.Count; i++)
                {
                    var t = castViews[i];
                    if (t == null)
                    {
                        continue;
                    }

                    // SuperMinion is tested first, so a name with both words gets 2.45; for
                    // example "CasterMinion" gets 1.42 and "MeleeMinion" falls back to 1.56.
                    float scale = t.name.Contains("SuperMinion") ? 2.45f : (t.name.Contains("Caster") ? 1.42f : 1.56f);
                    AttachContactShadowQuad(t, mat, scale, 0.022f);
                }
            }
        }

        private static void AttachContactShadowQuad(Transform parent, Material mat, float diameter, float yOffset)
        {
            // The child name makes this idempotent: a second benchmark pass will not stack a
            // second disc on the same transform.
            if (parent.Find("ContactShadowDisc") != null)
            {
                return; // already has one
            }

            // CreatePrimitive supplies a quad mesh, a MeshRenderer and a collider; only the
            // collider is unwanted.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "ContactShadowDisc";
            var col = go.GetComponent<Collider>();
            if (col != null)
            {
                // The collider is removed so the disc cannot block raycasts or physics around the
                // unit.
                UnityEngine.Object.Destroy(col);
            }

            // worldPositionStays is false, so the local values below are taken relative to the
            // parent and the disc follows it.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, yOffset, 0f);
            // A quad lies in the XY plane; a 90 degree turn about X lays it flat on the parent's
            // ground plane.
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // X and Y become the disc's ground-plane extents after the rotation; the parent's own
            // scale still multiplies them.
            go.transform.localScale = new Vector3(diameter, diameter, 1f);

            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // The disc is itself a shadow, so it neither casts nor receives shadows and skips the
            // probe lookups.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private static void AuditActiveShadowCasters(PerfReport r)
        {
            int totalCasters = 0;
            int activeCasters = 0;
            long totalTris = 0;
            long activeTris = 0;

            // Inactive objects are excluded, but disabled renderer components on active objects
            // are still found, which is why enabled is checked separately below.
            var allRenderers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (var r_mesh in allRenderers)
            {
                if (r_mesh == null)
                {
                    continue;
                }

                // Any mode except Off counts as a caster, including TwoSided and ShadowsOnly.
                if (r_mesh.shadowCastingMode != ShadowCastingMode.Off)
                {
                    int triCount = 0;
                    if (r_mesh is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                    {
                        // Index count divided by three gives triangles; 36 indices give 12
                        // triangles.
                        triCount = smr.sharedMesh.triangles.Length / 3;
                    }
                    else if (r_mesh.TryGetComponent<MeshFilter>(out var mf) && mf.sharedMesh != null)
                    {
                        // Renderers with neither a skinned mesh nor a MeshFilter mesh, such as
                        // particle or sprite renderers, still count as casters with 0 triangles.
                        triCount = mf.sharedMesh.triangles.Length / 3;
                    }

                    totalCasters++;
                    totalTris += triCount;
                    if (r_mesh.enabled)
                    {
                        activeCasters++;
                        activeTris += triCount;
                    }
                }
            }
            r.sceneShadowCasterRenderers = totalCasters;
            // The long sums are clamped before narrowing; a total of 3,000,000,000 triangles is
            // stored as int.MaxValue instead of wrapping negative.
            r.sceneShadowCasterTriangles = (int)Math.Min(int.MaxValue, totalTris);
            r.enabledShadowCasterRenderers = activeCasters;
            r.enabledShadowCasterTriangles = (int)Math.Min(int.MaxValue, activeTris);
            Debug.Log($"[RiftBenchmark] ShadowCasterAudit: scene={totalCasters} ({totalTris} tris), enabledOnShotA={activeCasters} ({activeTris} tris)");
        }

        /// <summary>
        /// Linear scan that returns the first agent with a matching Id, or null when none matches.
        /// </summary>
        private static EnemySimAgent FindAgent(IReadOnlyList<EnemySimAgent> agents, int id)
        {
            for (int i = 0; i < agents.Count; i++)
            {
                if (agents[i].Id == id)
                {
                    return agents[i];
                }
            }

            return null;
        }

        private static void SetAgentPos(
            IReadOnlyList<EnemySimAgent> agents,
            int id,
            Vector2 pos,
            Vector2 facing)
        {
            var agent = FindAgent(agents, id);
            if (agent == null)
            {
                // An unknown id is ignored silently, so a shot set-up can name agents that were
                // not spawned.
                return;
            }

            agent.Position = pos;
            // Facings near zero length are ignored, which keeps the old facing instead of
            // normalizing noise; (0.01, 0.01) has a squared length of 0.0002 and is skipped.
            if (facing.sqrMagnitude > 0.001f)
            {
                agent.Facing = facing.normalized;
            }
        }

        private static void SyncAllActiveEnemyViews(
            ArenaGameDirector director,
            ArenaMapData mapData,
            RiftFogOfWarRenderer fow,
            Vector2 playerXZ)
        {
            // Uses director.Horde with the player's XZ position; director is not null-checked
            // here.
            director.Horde.SyncViewsImmediateForQa(playerXZ);
        }

        private static void ApplyFocusPointCamera(
            Camera cam,
            Vector3 focusPoint,
            float pitchDeg,
            float yawDeg,
            float distance,
            float fovDeg)
        {
            if (cam == null)
            {
                return;
            }

            // The camera sits distance units behind the focus along its own forward, so it always
            // looks at the focus point; with pitch 90 and yaw 0, forward is straight down and the
            // camera ends up distance units above the focus.
            var rot = Quaternion.Euler(pitchDeg, yawDeg, 0f);
            cam.transform.rotation = rot;
            cam.transform.position = focusPoint - (rot * Vector3.forward * distance);
            cam.fieldOfView = fovDeg;
        }

        private static bool TryResolveStage5aMode(
            string raw,
            out GlbNormalReconstructionMode mode,
            out float creaseDeg)
        {
            // The out values are set first because every path must assign them; a false return
            // leaves Off and 60.
            mode = GlbNormalReconstructionMode.Off;
            creaseDeg = 60f;
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            // Lower-casing makes the aliases case-insensitive, so "Crease45" resolves like
            // "crease45".
            switch (raw.ToLowerInvariant())
            {
                case "off":
                case "ref":
                    mode = GlbNormalReconstructionMode.Off;
                    return true;
                case "crease60":
                case "on":
                    mode = GlbNormalReconstructionMode.CreaseAngleWeighted;
                    creaseDeg = 60f;
                    return true;
                case "crease45":
                    mode = GlbNormalReconstructionMode.CreaseAngleWeighted;
                    creaseDeg = 45f;
                    return true;
                case "crease75":
                    mode = GlbNormalReconstructionMode.CreaseAngleWeighted;
                    creaseDeg = 75f;
                    return true;
                case "naive_recalc":
                case "naive":
                    mode = GlbNormalReconstructionMode.NaiveRecalculateNormals;
                    // These crease values are passed on unchanged to the builder with their mode.
                    creaseDeg = 0f;
                    return true;
                case "blind":
                case "blind_weld":
                    mode = GlbNormalReconstructionMode.BlindPositionWeld;
                    creaseDeg = 180f;
                    return true;
                default:
                    return false;
            }
        }

        private void ApplyStage5aPrototypeIfRequested(
            ArenaGameDirector director,
            PerfReport report)
        {
            // An empty or unrecognised setting skips the whole experiment, so no stats file is
            // written; "off" resolves and still writes a file with zero builds.
            if (!TryResolveStage5aMode(_cfg.Stage5aNormalsMode, out var mode, out float creaseDeg))
            {
                return;
            }

            // Reset any prior reconstruction before applying the requested mode.
            GlbGeometricNormalBuilder.ApplyToAllSceneRenderers(
                GlbNormalReconstructionMode.Off,
                60f,
                null,
                true);

            // The cache is cleared after the reset, so the apply below builds meshes again instead
            // of reusing results from a previous mode.
            GlbGeometricNormalBuilder.ClearCache();
            // When the mode is Off, DefaultMode and DefaultCreaseAngleDeg keep whatever values
            // they had before.
            GlbGeometricNormalBuilder.RuntimeEnabled = mode != GlbNormalReconstructionMode.Off;
            if (mode != GlbNormalReconstructionMode.Off)
            {
                GlbGeometricNormalBuilder.DefaultMode = mode;
                GlbGeometricNormalBuilder.DefaultCreaseAngleDeg = creaseDeg;
            }

            // Audit every scene mesh that needs reconstruction, once per unique mesh.
            var beforeAudits = new List<MeshNormalAuditInfo>(32);
            // Shared by both loops, so a mesh used by a skinned and a static renderer is audited
            // once; the audits run after the reset, before the new build.
            var seenAudit = new HashSet<EntityId>();
            foreach (var smr in UnityEngine.Object.FindObjectsByType<SkinnedMeshRenderer>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None))
            {
                if (smr == null || smr.sharedMesh == null)
                {
                    continue;
                }
                // Only meshes the builder reports as needing reconstruction are recorded.
                if (!GlbGeometricNormalBuilder.NeedsNormalReconstruction(smr.sharedMesh))
                {
                    continue;
                }
                var id = smr.sharedMesh.GetEntityId();
                if (seenAudit.Add(id))
                {
                    beforeAudits.Add(GlbGeometricNormalBuilder.AuditMesh(smr.sharedMesh));
                }
            }

            // Same pass for static meshes, including those on inactive objects.
            foreach (var mf in UnityEngine.Object.FindObjectsByType<MeshFilter>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None))
            {
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                if (!GlbGeometricNormalBuilder.NeedsNormalReconstruction(mf.sharedMesh))
                {
                    continue;
                }
                var id = mf.sharedMesh.GetEntityId();
                if (seenAudit.Add(id))
                {
                    beforeAudits.Add(GlbGeometricNormalBuilder.AuditMesh(mf.sharedMesh));
                }
            }

            var buildStats = new List<NormalBuildStats>(64);

            // In Off mode nothing is applied and buildStats stays empty, so the totals below stay
            // zero and allNormalsUnit stays true.
            int meshesUpdated = mode == GlbNormalReconstructionMode.Off
                ? 0
                : GlbGeometricNormalBuilder.ApplyToAllSceneRenderers(
                    mode,
                    creaseDeg,
                    buildStats,
                    true);

            double totalBuildMs = 0;
            long totalSourceBytes = 0;
            long totalClonedBytes = 0;
            long totalNormalBytes = 0;
            int uniqueMeshes = 0;
            int cacheHits = 0;
            bool allNormalsUnit = true;

            for (int idx = 0; idx < buildStats.Count; idx++)
            {
                var s = buildStats[idx];
                // Cache hits are counted but kept out of the cost totals, so each unique mesh's
                // time and bytes are summed once.
                if (s.cacheHit)
                {
                    cacheHits++;
                }
                else
                {
                    uniqueMeshes++;
                    totalBuildMs += s.buildTimeMs;
                    totalSourceBytes += s.sourceMeshRuntimeBytes;
                    totalClonedBytes += s.clonedMeshRuntimeBytes;
                    totalNormalBytes += s.normalStreamExactBytes;
                }

                // The unit-length check covers every entry, cache hits included; one bad or
                // missing normal makes the flag false.
                if (s.outputZeroOrNanCount > 0 || s.outputValidNormalCount != s.vertexCount)
                {
                    allNormalsUnit = false;
                }
            }

            // The PerfReport is optional; the JSON file is written either way.
            if (report != null)
            {
                report.stage5aNormalsMode = _cfg.Stage5aNormalsMode;
                report.stage5aBuildTimeMs = (float)totalBuildMs;
                report.stage5aMeshesUpdated = meshesUpdated;
            }

            var proto = new Stage5aPrototypeReport
            {
                mode = _cfg.Stage5aNormalsMode,
                creaseAngleDeg = creaseDeg,
                meshesUpdated = meshesUpdated,
                uniqueMeshesBuilt = uniqueMeshes,
                cacheHits = cacheHits,
                totalBuildTimeMs = totalBuildMs,
                totalSourceRuntimeBytes = totalSourceBytes,
                totalClonedRuntimeBytes = totalClonedBytes,
                totalNormalStreamExactBytes = totalNormalBytes,
                srpBatcherEnabled = GraphicsSettings.useScriptableRenderPipelineBatching,
                allOutputNormalsUnitLength = allNormalsUnit,
                beforeAudits = beforeAudits.ToArray(),
                buildStats = buildStats.ToArray()
            };

            // The file name is fixed, so each run overwrites the previous stats in the same output
            // directory.
            string statsPath = System.IO.Path.Combine(_cfg.OutputDir, "stage5a_normal_stats.json");
            System.IO.File.WriteAllText(statsPath, JsonUtility.ToJson(proto, prettyPrint: true));
            // Bytes are divided by 1048576 for MiB; 2097152 bytes prints as 2.00.
            Debug.Log($"[RiftBenchmark] Stage 5A Full Scene '{_cfg.Stage5aNormalsMode}' (crease={creaseDeg:F0}deg) | updatedRenderers={meshesUpdated}, uniqueBuilt={uniqueMeshes}, cacheHits={cacheHits}, buildMs={totalBuildMs:F2}, clonedMB={totalClonedBytes / 1048576.0:F2}, allUnit={allNormalsUnit}");
        }

        /// <summary>
        /// Limits reconstruction to the player, active enemy views whose names contain MeleeMinion,
        /// and every active transform whose name starts with Turret_Blue, and returns the total
        /// that ApplyToHierarchy reports across them.
        /// </summary>
        private static int ApplyStage5aPrototypeTargets(
            ArenaGameDirector director,
            GlbNormalReconstructionMode mode,
            float creaseDeg,
            List<MeshNormalAuditInfo> beforeList,
            List<NormalBuildStats> statsList)
        {
            int meshesUpdated = 0;
            var targets = new List<GameObject>(16);
            if (director != null && director.Player != null)
            {
                targets.Add(director.Player.gameObject);
            }

            foreach (var view in UnityEngine.Object.FindObjectsByType<EnemyVisualView>(FindObjectsSortMode.None))
            {
                if (view != null && view.name.IndexOf("MeleeMinion", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    targets.Add(view.gameObject);
                }
            }

            // Every active transform is scanned, so nested objects that also match the prefix
            // become separate targets.
            foreach (var turret in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                if (turret != null && turret.name.StartsWith("Turret_Blue", StringComparison.OrdinalIgnoreCase))
                {
                    targets.Add(turret.gameObject);
                }
            }

            // Local to this call and shared across all targets, so a mesh reused by several
            // targets is audited once.
            var seenAudit = new HashSet<EntityId>();
            for (int i = 0; i < targets.Count; i++)
            {
                var root = targets[i];
                // Record before state once per unique sharedMesh (not just the root renderer).
                if (beforeList != null)
                {
                    // Skinned meshes are recorded without the NeedsNormalReconstruction test;
                    // static meshes below are recorded only if they pass it.
                    foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (smr != null && smr.sharedMesh != null)
                        {
                            var id = smr.sharedMesh.GetEntityId();
                            if (seenAudit.Add(id))
                            {
                                beforeList.Add(GlbGeometricNormalBuilder.AuditMesh(smr.sharedMesh));
                            }
                        }
                    }

                    foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (mf != null && mf.sharedMesh != null
                            && GlbGeometricNormalBuilder.NeedsNormalReconstruction(mf.sharedMesh))
                        {
                            var id = mf.sharedMesh.GetEntityId();
                            if (seenAudit.Add(id))
                            {
                                beforeList.Add(GlbGeometricNormalBuilder.AuditMesh(mf.sharedMesh));
                            }
                        }
                    }
                }

                // Applied to each target's hierarchy even when beforeList is null, so auditing is
                // optional but the build is not.
                meshesUpdated += GlbGeometricNormalBuilder.ApplyToHierarchy(
                    root, mode, creaseDeg, statsList, true);
            }

            return meshesUpdated;
        }
    }
}
