/*
 * Holds the serializable records that benchmark and QA runs produce, plus helpers that set up
 * repeatable scenes for those runs. The helpers force the atmosphere, reset fog of war, place and
 * buff the player, spawn tuned enemies and sync the HUD. Each helper works on a context passed by
 * ref that holds the director, map data, fog, VFX and UI handles, so one sequence of calls shares
 * that state. Order matters: a run reset clears enemies and fog before the player is placed and
 * enemies are spawned, and pauses, time scale and effects are cleared after buffs are applied.
 * RecordAll28ModelStats rebuilds or audits GLB mesh normals and adds one row per model to the
 * context, while also adding to running totals.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using MellaLix.Core;
using MellaLix.VFX;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Frame-time summary for one measured repetition. avgFps is a rate, and every other timing
        /// field is in milliseconds per frame.
        /// </summary>
        [Serializable]
        public class RunMetrics
        {
            public int runIndex;
            public float durationSeconds;
            public int frameCount;
            public float avgFps;
            public float avgFrameMs;
            public float medianFrameMs;
            public float p95FrameMs;
            public float p99FrameMs;
            public float minFrameMs;
            public float maxFrameMs;
        }

        /// <summary>
        /// Result of one benchmark stage. It pairs aggregate CPU, GPU and frame-time figures with
        /// the render, shadow and texture settings that were active, and keeps each repetition's
        /// figures in runs.
        /// </summary>
        [Serializable]
        public class PerfReport
        {
            public string stageTag;
            public string texFilterMode;
            public string aaMode;
            public string environment;
            public string unityVersion;
            public string graphicsDeviceName;
            public string graphicsDeviceType;
            public int    screenWidth;
            public int    screenHeight;

            public int   warmupFrames;
            public float warmupSeconds;
            public float measureSecondsPerRun;
            public int   repetitions;
            public int   measuredFrames;

            public float avgFps;
            public float onePercentLowFps;
            public float stddevFps;

            public float avgFrameMs;
            public float stddevFrameMs;
            public float medianFrameMs;
            public float p95FrameMs;
            public float p99FrameMs;
            public float minFrameMs;
            public float maxFrameMs;

            public float avgGpuFrameMs;
            public float stddevGpuFrameMs;
            public float p95GpuFrameMs;
            public float p99GpuFrameMs;
            public float avgCpuFrameMs;
            public float stddevCpuFrameMs;
            public float p95CpuFrameMs;
            public float p99CpuFrameMs;
            public float avgCpuMainThreadMs;
            public float avgCpuRenderThreadMs;

            /// <summary>
            /// Records whether GPU frame timing was available. gpuTimingNote holds free text that
            /// goes with this flag.
            /// </summary>
            public bool   gpuTimingSupported;
            public string gpuTimingNote;

            public float avgSetPassCalls;
            public float avgDrawCalls;
            public float avgBatches;
            public float avgTriangles;
            public float avgShadowCasters;
            public string shadowCastMode;

            /// <summary>
            /// Two pairs of counts: every shadow-casting renderer in the scene, and only the
            /// enabled ones, each with its triangle total.
            /// </summary>
            public int sceneShadowCasterRenderers;
            public int sceneShadowCasterTriangles;
            public int enabledShadowCasterRenderers;
            public int enabledShadowCasterTriangles;

            public bool reflProbeEnabled;

            public bool contactShadowsEnabled;

            /// <summary>GLB Stage 5A: normals mode and aggregate stats.</summary>
            public string stage5aNormalsMode;
            public float  stage5aBuildTimeMs;
            public int    stage5aMeshesUpdated;

            public bool   srpBatcherEnabled;
            public string anisotropicFilteringMode;
            public int    globalTextureMipmapLimit;
            public int    visibleRiftChunks;
            public int    loadedSettingsQualityPreset;
            public int    loadedSettingsShadowMode;
            public float  shadowDistanceBeforeBenchmarkOverride;

            public string urpAssetName;
            public float  renderScale;
            public int    msaaSampleCount;
            public bool   supportsHDR;
            public float  shadowDistance;
            public int    shadowCascadeCount;
            public int    mainLightShadowmapResolution;
            public float  shadowDepthBias;
            public float  shadowNormalBias;
            public float  cascadeBorder;
            public string cascadeSplits;
            public string sunShadowType;
            public string softShadowQuality;
            public string upscalingFilter;
            public bool   allowDynamicResolution;
            public int    cameraStackCount;
            public string cameraAntialiasing;
            public string cameraAntialiasingQuality;
            public bool   renderPostProcessing;

            public string texTerrain;
            public string texCharacterVex;
            public string texEnemies;
            public string texLandmarks;
            public string texUi;

            /// <summary>
            /// One entry per measured repetition, and the aggregate fields above sit beside them.
            /// </summary>
            public RunMetrics[] runs;
        }

        private sealed partial class QaFrozenShaderTimePass : ScriptableRenderPass
        {
            /// <summary>
            /// Shader time value the pass holds. The constructor sets it and SetFrozenTime can
            /// change it later.
            /// </summary>
            private float _frozenTimeSec;

            public QaFrozenShaderTimePass(float frozenTimeSec)
            {
                _frozenTimeSec = frozenTimeSec;
                // Queues the pass before opaque geometry is drawn in each camera's URP frame.
                renderPassEvent = RenderPassEvent.BeforeRenderingOpaques;
            }

            /// <summary>
            /// Replaces the held time in place, so the same pass instance can be reused across
            /// frames with a new value.
            /// </summary>
            public void SetFrozenTime(float frozenTimeSec)
            {
                _frozenTimeSec = frozenTimeSec;
            }
        }

        /// <summary>
        /// Adds one stats row per model to ctx.modelStats. With reconstruction Off, it only audits
        /// the first GLB mesh found. In any other mode it rebuilds normals over the whole
        /// hierarchy, copies per-mesh figures into the row, adds cold-build costs to the context
        /// totals, and then runs the rebuild again to check the cache.
        /// </summary>
        private static void RecordAll28ModelStats(int idx, string modelId, string category, GameObject targetGo, string clipsDesc, ref All28QaContext ctx)
        {
            RiftRenderBenchmarkRunner.All28RuntimeModelStats st = new RiftRenderBenchmarkRunner.All28RuntimeModelStats
            {
                index = idx,
                modelId = modelId,
                category = category,
                animClipsUsed = (clipsDesc ?? "")
            };
            // With no target object, the row keeps only index, id, category and clips, and is
            // still added below.
            if (targetGo != null)
            {
                // Audit-only path: normals are left as they are, so the builder-only fields
                // (normal lengths, seam and edge counts, cloned bytes, timings) keep their default
                // zeros.
                if (ctx.mode == GlbNormalReconstructionMode.Off)
                {
                    Mesh mesh = FindFirstGlbMesh(targetGo);
                    if (mesh != null)
                    {
                        MeshNormalAuditInfo preAudit = GlbGeometricNormalBuilder.AuditMesh(mesh);
                        st.meshName = preAudit.meshName;
                        st.vertexCount = preAudit.vertexCount;
                        st.triangleCount = preAudit.triangleCount;
                        st.subMeshCount = preAudit.subMeshCount;
                        st.outputValidNormalCount = preAudit.validNormalCount;
                        st.outputZeroOrNanCount = preAudit.zeroNormalCount;
                        st.sourceMeshRuntimeBytes = preAudit.runtimeMemoryBytes;
                        // Exact normal stream size is three 32-bit floats per vertex. For example,
                        // 10,000 vertices give 120,000 bytes. The cast to long comes before the
                        // multiply, so large vertex counts cannot overflow int.
                        st.normalStreamExactBytes = (long)preAudit.vertexCount * 12L;
                    }
                }
                else
                {
                    List<NormalBuildStats> stats = new List<NormalBuildStats>(4);
                    GlbGeometricNormalBuilder.ApplyToHierarchy(targetGo, ctx.mode, ctx.creaseDeg, stats, true);
                    for (int m = 0; m < stats.Count; m++)
                    {
                        NormalBuildStats s = stats[m];
                        // Handles entry 0 always and any later entry only if it was freshly built.
                        // Later cache hits are skipped entirely. For stats [hit, miss, hit],
                        // entries 0 and 1 are handled and entry 2 is ignored.
                        if (m == 0 || !s.cacheHit)
                        {
                            // Only fills the row while its mesh name is still empty. The row
                            // therefore describes the first handled entry with a non-empty mesh
                            // name, and later handled entries do not overwrite it.
                            if (string.IsNullOrEmpty(st.meshName))
                            {
                                st.meshName = s.meshName;
                                st.vertexCount = s.vertexCount;
                                st.triangleCount = s.triangleCount;
                                st.subMeshCount = s.subMeshCount;
                                st.outputValidNormalCount = s.outputValidNormalCount;
                                st.outputZeroOrNanCount = s.outputZeroOrNanCount;
                                st.minNormalLength = s.minNormalLength;
                                st.maxNormalLength = s.maxNormalLength;
                                st.weldedSeamVertices = s.weldedSeamVertices;
                                st.preservedHardEdgeVertices = s.preservedHardEdgeVertices;
                                st.backToBackRejectedPairs = s.backToBackRejectedPairs;
                                st.fallbackUpVertices = s.fallbackUpVertices;
                                st.sourceMeshRuntimeBytes = s.sourceMeshRuntimeBytes;
                                st.clonedMeshRuntimeBytes = s.clonedMeshRuntimeBytes;
                                st.normalStreamExactBytes = s.normalStreamExactBytes;
                                st.managedAllocDeltaBytes = s.managedAllocDeltaBytes;
                                st.buildTimeMs = s.buildTimeMs;
                            }
                            // Only cold builds add to the totals, so a mesh shared through the
                            // cache is counted once. maxBuildMs and peakAlloc keep running maxima,
                            // not sums.
                            if (!s.cacheHit)
                            {
                                ctx.totalBuildMs += s.buildTimeMs;
                                if (s.buildTimeMs > ctx.maxBuildMs) ctx.maxBuildMs = s.buildTimeMs;
                                ctx.totalSrcBytes += s.sourceMeshRuntimeBytes;
                                ctx.totalClonedBytes += s.clonedMeshRuntimeBytes;
                                ctx.totalNormBytes += s.normalStreamExactBytes;
                                if (s.managedAllocDeltaBytes > ctx.peakAlloc) ctx.peakAlloc = s.managedAllocDeltaBytes;
                            }
                            // Any handled mesh with zero or NaN normals, or with fewer valid
                            // normals than vertices, clears allValid. Nothing here sets it back to
                            // true.
                            if (s.outputZeroOrNanCount > 0 || s.outputValidNormalCount != s.vertexCount)
                            {
                                ctx.allValid = false;
                            }
                        }
                    }
                    // Verify cache hit immediately for evidence
                    List<NormalBuildStats> cacheStats = new List<NormalBuildStats>(4);
                    // Second pass over the same hierarchy with the same mode and crease angle. Its
                    // first entry's cacheHit flag and time go into the row as evidence of cache
                    // reuse. If this pass returns no entries, cacheHitVerified stays false and
                    // cacheHitMs stays 0.
                    GlbGeometricNormalBuilder.ApplyToHierarchy(targetGo, ctx.mode, ctx.creaseDeg, cacheStats, true);
                    if (cacheStats.Count > 0)
                    {
                        st.cacheHitVerified = cacheStats[0].cacheHit;
                        st.cacheHitMs = cacheStats[0].buildTimeMs;
                    }
                }
            }
            // The row is added on every path, including a null target and a mesh that was not
            // found.
            ctx.modelStats.Add(st);
        }

        /// <summary>
        /// With a null filter set, every model passes. Otherwise a model passes if any term appears
        /// anywhere in its id, ignoring case: "vex" matches "Char_Vex_Base". An empty, non-null set
        /// rejects every model.
        /// </summary>
        private static bool PassesModelFilter(string modelId, ref All28QaContext ctx)
        {
            if (ctx.filterSet == null) return true;
            foreach (string term in ctx.filterSet)
            {
                if (modelId.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static void ApplyGameplayAtmosphere(float tod, RiftWeatherKind kind, float wetness, Vector2 lightFocus, ref GameplayQaContext ctx)
        {
            // Forces the previewed time of day, weather and wetness. The fourth argument is fixed
            // at 0 for every caller in this file.
            if (ctx.atmo != null)
            {
                ctx.atmo.ForcePreview(tod, kind, wetness, 0f, true);
            }
            // Local ambient lights need the atmosphere's LastSample, so they are only re-evaluated
            // when both components exist. The call comes after ForcePreview, so it reads whatever
            // sample that call left.
            if (ctx.ambientLife != null && ctx.atmo != null)
            {
                ctx.ambientLife.SetLocalLightFocusOverride(lightFocus);
                ctx.ambientLife.EvaluateLocalLightsNow(ctx.atmo.LastSample, lightFocus);
            }
        }

        /// <summary>
        /// Turns the fog component back on, clears all fog state, then recomputes visibility around
        /// the viewer. With no fog component, this does nothing.
        /// </summary>
        private static void ResetGameplayFow(Vector2 viewerXZ, ref GameplayQaContext ctx)
        {
            if (ctx.fow != null)
            {
                ctx.fow.enabled = true;
                if (ctx.fow.Fog != null)
                {
                    ctx.fow.Fog.ResetAll();
                }
                ctx.fow.ForceUpdateNow(viewerXZ);
            }
        }

        /// <summary>
        /// Snaps the player to terrain height at xz, with yaw about the vertical axis only.
        /// ResetRun comes first, so the shield, doom and overdrive buffs applied next start from a
        /// clean logic state and are not wiped afterwards.
        /// </summary>
        private static void PlaceGameplayPlayer(Vector2 xz, float yawDeg, bool wShield, bool doomReady, bool overdrive, ref GameplayQaContext ctx)
        {
            float height = SampleY(ctx.mapData, xz);
            ctx.director.Player.transform.position = new Vector3(xz.x, height, xz.y);
            ctx.director.Player.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            ctx.director.Player.Logic.ResetRun();
            SpellCastRequest cast = default(SpellCastRequest);
            if (wShield)
            {
                // Spell slot 1 is cast toward +Y in map space. The returned cast request is
                // discarded.
                ctx.director.Player.Logic.TryCastSpell(1, Vector2.up, out cast);
            }
            if (doomReady)
            {
                ctx.director.Player.Logic.Doom.AddDoom(1f);
            }
            if (overdrive)
            {
                // Overdrive is reached by registering six kills in a row through the same path a
                // real kill uses.
                for (int i = 0; i < 6; i++)
                {
                    ctx.director.Player.Logic.Massacre.RegisterKill(false, true);
                }
            }
            // Pauses and time scale are cleared after the casts and kills, so any pause they
            // raised does not freeze the capture.
            if (ctx.director.TimeController != null)
            {
                ctx.director.TimeController.ClearAllPauses();
            }
            Time.timeScale = 1f;
            if (ctx.vfx != null)
            {
                // Removes any effects the shield cast spawned, so only the staged state stays
                // visible.
                ctx.vfx.ClearAll();
            }
            ctx.director.Player.UpdateContactShadowGrounding();
            if (ctx.director.Player.AnimDriver != null)
            {
                ctx.director.Player.AnimDriver.SetUltVisualActive(false);
                ctx.director.Player.AnimDriver.SetBrushStealthVisual(false);
            }
            // Pins the player to a fixed point in the idle clip, so repeated captures show the
            // same pose.
            PlayClipDeterministic(ctx.director.Player.gameObject, "Idle_Loop", 0.35f);
            if (ctx.statusRig != null)
            {
                // Status visuals are reset and then synced from the logic, so they match the buffs
                // applied above.
                ctx.statusRig.ResetVisuals();
                ctx.statusRig.Sync(ctx.director.Player.Logic);
            }
        }

        /// <summary>
        /// Spawns one enemy from the archetype preset and then changes the live agent. Returns null
        /// if the new id is not found among the active agents; in that case none of the overrides
        /// are applied.
        /// </summary>
        private static EnemySimAgent SpawnGameplayEnemy(EnemyArchetypeId arch, Vector2 xz, Vector2 facing, EliteModifier elite, [Optional, DefaultParameterValue(-1f)] float shieldOverride, [Optional, DefaultParameterValue(0f)] float gloom, ref GameplayQaContext ctx)
        {
            EnemyArchetypeDefinition def = EnemyArchetypeDefinition.CreatePreset(arch);
            int id = ctx.director.Horde.Sim.SpawnEnemy(def, xz, elite, 1f, 1f, true);
            EnemySimAgent agent = FindAgent(ctx.director.Horde.Sim.ActiveAgents, id);
            if (agent != null)
            {
                // A facing vector shorter than about 0.0316 (squared length 0.001) falls back to
                // Vector2.down, and any other vector is normalized.
                agent.Facing = ((facing.sqrMagnitude > 0.001f) ? facing.normalized : Vector2.down);
                // A negative shieldOverride, the default -1, keeps the shield from the preset.
                // Gloom, by contrast, is always overwritten, with 0 by default.
                if (shieldOverride >= 0f)
                {
                    agent.Shield = shieldOverride;
                }
                agent.GloomRemaining = gloom;
            }
            return agent;
        }

        private static void SyncGameplayEnemyViews(Vector2 viewerXZ, ref GameplayQaContext ctx)
        {
            SyncAllActiveEnemyViews(ctx.director, ctx.mapData, ctx.fow, viewerXZ);
        }

        /// <summary>
        /// Order: clear effects, start a fresh horde run, hide health bars, then reset fog around
        /// the viewer.
        /// </summary>
        private static void ResetGameplayRun(Vector2 viewerXZ, ref GameplayQaContext ctx)
        {
            if (ctx.vfx != null)
            {
                ctx.vfx.ClearAll();
            }
            ctx.director.Horde.StartNewRun();
            if (ctx.director.Horde.HealthBars != null)
            {
                ctx.director.Horde.HealthBars.HideAll();
            }
            ResetGameplayFow(viewerXZ, ref ctx);
        }

        /// <summary>
        /// Same atmosphere forcing as the gameplay helper, applied to the HUD capture context.
        /// </summary>
        private void ApplyCaptureAtmosphere(float tod, RiftWeatherKind kind, float wetness, Vector2 lightFocus, ref HudCaptureContext ctx)
        {
            if (ctx.atmo != null)
            {
                ctx.atmo.ForcePreview(tod, kind, wetness, 0f, true);
            }
            if (ctx.ambientLife != null && ctx.atmo != null)
            {
                ctx.ambientLife.SetLocalLightFocusOverride(lightFocus);
                ctx.ambientLife.EvaluateLocalLightsNow(ctx.atmo.LastSample, lightFocus);
            }
        }

        /// <summary>
        /// When resetExplored is false, existing fog state is kept and only visibility around the
        /// viewer is recomputed.
        /// </summary>
        private void ResetCaptureFow(Vector2 viewerXZ, [Optional, DefaultParameterValue(true)] bool resetExplored, ref HudCaptureContext ctx)
        {
            if (ctx.fow != null)
            {
                ctx.fow.enabled = true;
                if (resetExplored && ctx.fow.Fog != null)
                {
                    ctx.fow.Fog.ResetAll();
                }
                ctx.fow.ForceUpdateNow(viewerXZ);
            }
        }

        /// <summary>
        /// Gives the player a fixed four-item build. The inventory is reset, 6500 gold is granted,
        /// and each id is bought in list order. Unknown ids are skipped, and the result of TryBuy
        /// is not checked. Does nothing when the director has no inventory.
        /// </summary>
        private void EquipCaptureBuild(ref HudCaptureContext ctx)
        {
            if (ctx.director.Inventory == null)
            {
                return;
            }
            ctx.director.Inventory.Reset();
            ctx.director.Inventory.AddGold(6500);
            string[] buildIds = new string[]
            {
                "ludens_companion",
                "sorc_shoes",
                "shadowflame",
                "dark_seal"
            };
            for (int i = 0; i < buildIds.Length; i++)
            {
                ItemDefinition def = ItemCatalog.GetById(buildIds[i]);
                if (def != null)
                {
                    ctx.director.Inventory.TryBuy(def);
                }
            }
            // Added after the purchases, so the final balance is 1250 plus whatever the purchases
            // left of the 6500.
            ctx.director.Inventory.AddGold(1250);
        }

        /// <summary>
        /// Capture version of player placement. Doom is a fraction, added only above 0.001.
        /// comboKills gives the exact number of kills registered; for example, 4 means four
        /// RegisterKill calls. The brush stealth visual can be turned on.
        /// </summary>
        private void PlaceCapturePlayer(Vector2 xz, float yawDeg, bool wShield, float doomFrac, int comboKills, [Optional, DefaultParameterValue(false)] bool inBrushVisual, ref HudCaptureContext ctx)
        {
            float height = SampleY(ctx.mapData, xz);
            ctx.director.Player.transform.position = new Vector3(xz.x, height, xz.y);
            ctx.director.Player.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            ctx.director.Player.Logic.ResetRun();
            SpellCastRequest cast = default(SpellCastRequest);
            if (wShield)
            {
                ctx.director.Player.Logic.TryCastSpell(1, Vector2.up, out cast);
            }
            if (doomFrac > 0.001f)
            {
                ctx.director.Player.Logic.Doom.AddDoom(doomFrac);
            }
            for (int i = 0; i < comboKills; i++)
            {
                ctx.director.Player.Logic.Massacre.RegisterKill(false, true);
            }
            if (ctx.director.TimeController != null)
            {
                ctx.director.TimeController.ClearAllPauses();
            }
            Time.timeScale = 1f;
            if (ctx.vfx != null)
            {
                ctx.vfx.ClearAll();
            }
            ctx.director.Player.UpdateContactShadowGrounding();
            if (ctx.director.Player.AnimDriver != null)
            {
                ctx.director.Player.AnimDriver.SetUltVisualActive(false);
                ctx.director.Player.AnimDriver.SetBrushStealthVisual(inBrushVisual);
            }
            PlayClipDeterministic(ctx.director.Player.gameObject, "Idle_Loop", 0.35f);
            if (ctx.statusRig != null)
            {
                ctx.statusRig.ResetVisuals();
                ctx.statusRig.Sync(ctx.director.Player.Logic);
            }
        }

        /// <summary>
        /// Capture version of enemy spawning that can also start the enemy damaged. Facing, shield
        /// and gloom follow the same rules as SpawnGameplayEnemy.
        /// </summary>
        private EnemySimAgent SpawnCaptureEnemy(EnemyArchetypeId arch, Vector2 xz, Vector2 facing, EliteModifier elite, [Optional, DefaultParameterValue(1f)] float hpFrac, [Optional, DefaultParameterValue(-1f)] float shieldOverride, [Optional, DefaultParameterValue(0f)] float gloom, ref HudCaptureContext ctx)
        {
            EnemyArchetypeDefinition def = EnemyArchetypeDefinition.CreatePreset(arch);
            int id = ctx.director.Horde.Sim.SpawnEnemy(def, xz, elite, 1f, 1f, true);
            EnemySimAgent agent = FindAgent(ctx.director.Horde.Sim.ActiveAgents, id);
            if (agent != null)
            {
                agent.Facing = ((facing.sqrMagnitude > 0.001f) ? facing.normalized : Vector2.down);
                // Only fractions below 0.999 change Hp, floored at 1. With MaxHp 500, a fraction
                // of 0.76 gives 380, and 0.001 gives 0.5, which is raised to 1.
                if (hpFrac < 0.999f)
                {
                    agent.Hp = Mathf.Max(1f, agent.MaxHp * hpFrac);
                }
                if (shieldOverride >= 0f)
                {
                    agent.Shield = shieldOverride;
                }
                agent.GloomRemaining = gloom;
            }
            return agent;
        }

        /// <summary>
        /// Pushes the current staged state into every capture-visible view: enemy views, health
        /// bars, the status rig, the main HUD and, with the mobile layout on, touch cooldowns. Run
        /// it after staging so the frame shows the staged values.
        /// </summary>
        private void SyncCaptureHud(Vector2 viewerXZ, [Optional, DefaultParameterValue(null)] EnemySimAgent boss, [Optional, DefaultParameterValue(false)] bool inFountain, ref HudCaptureContext ctx)
        {
            // HUD facing comes from the player's forward vector projected onto XZ. A forward
            // vector pointing nearly straight up or down falls back to Vector2.up.
            Vector3 fwd = ctx.director.Player.transform.forward;
            Vector2 facing = new Vector2(fwd.x, fwd.z);
            if (facing.sqrMagnitude < 0.001f)
            {
                facing = Vector2.up;
            }
            SyncAllActiveEnemyViews(ctx.director, ctx.mapData, ctx.fow, viewerXZ);
            if (ctx.director.Horde.HealthBars != null)
            {
                ctx.director.Horde.HealthBars.SyncAll(ctx.director.Horde.Sim.ActiveAgents, ctx.mapData, (ctx.fow != null) ? ctx.fow.Fog : null);
            }
            if (ctx.statusRig != null)
            {
                ctx.statusRig.Sync(ctx.director.Player.Logic);
            }
            if (ctx.hud != null)
            {
                // Passes the fog grid only when a fog component exists. The boss argument may be
                // null.
                ctx.hud.UpdateHud(ctx.director.Player.Logic, ctx.director.Xp, ctx.director.Inventory, ctx.director.Horde.Waves, ctx.director.Horde.Sim.ActiveCount, boss, inFountain, ctx.director.Horde.Sim.ActiveAgents, (ctx.fow != null) ? ctx.fow.Fog : null, viewerXZ, facing, ctx.mapData, null);
            }
            if (ctx.touchUi != null && _cfg.Phase7cMobileLayout)
            {
                ctx.touchUi.SyncCooldowns(ctx.director.Player.Logic, ctx.director.Inventory);
            }
        }

        /// <summary>
        /// Closes the UI that can cover a capture: hides the boon picker, clears pauses, resets
        /// time scale, deactivates the milestone banner and makes the milestone flash fully
        /// transparent.
        /// </summary>
        private void DismissCaptureOverlays(ref HudCaptureContext ctx)
        {
            if (ctx.boonUi != null)
            {
                ctx.boonUi.Hide();
            }
            if (ctx.director.TimeController != null)
            {
                ctx.director.TimeController.ClearAllPauses();
            }
            Time.timeScale = 1f;
            // GameObject.Find searches active objects by name only, so a banner that is already
            // inactive or missing is left alone.
            GameObject milestoneBanner = GameObject.Find("MilestoneBanner");
            if (milestoneBanner != null)
            {
                milestoneBanner.SetActive(false);
            }
            GameObject milestoneFlash = GameObject.Find("MilestoneFlash");
            if (milestoneFlash != null)
            {
                UnityEngine.UI.Image flashImage = milestoneFlash.GetComponent<UnityEngine.UI.Image>();
                if (flashImage != null)
                {
                    // Only alpha is set to 0, and the RGB channels are set to white.
                    flashImage.color = new Color(1f, 1f, 1f, 0f);
                }
            }
        }

        /// <summary>
        /// Same reset order as the gameplay version, with overlays dismissed before the fog is
        /// reset.
        /// </summary>
        private void ResetCaptureRun(Vector2 viewerXZ, ref HudCaptureContext ctx)
        {
            if (ctx.vfx != null)
            {
                ctx.vfx.ClearAll();
            }
            ctx.director.Horde.StartNewRun();
            if (ctx.director.Horde.HealthBars != null)
            {
                ctx.director.Horde.HealthBars.HideAll();
            }
            DismissCaptureOverlays(ref ctx);
            ResetCaptureFow(viewerXZ, true, ref ctx);
        }

        /// <summary>
        /// Builds the fixed combat scene for HUD captures at the map origin and returns the boss
        /// through bossRef. bossRef may be null if that spawn is not found.
        /// </summary>
        private void StageCombatCapture(out EnemySimAgent bossRef, ref HudCaptureContext ctx)
        {
            ResetCaptureRun(Vector2.zero, ref ctx);
            // Clear weather at time of day 0.42, with zero wetness.
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            ctx.director.Xp.Reset();
            ctx.director.Xp.AddXp(420f);
            // Overlays are dismissed again after the XP grant, so any overlay the XP gain raised
            // is closed.
            DismissCaptureOverlays(ref ctx);
            EquipCaptureBuild(ref ctx);
            // Player at the origin with yaw 200, shield cast, full doom (1.0) and four combo
            // kills, in the normal visual rather than brush stealth.
            PlaceCapturePlayer(Vector2.zero, 200f, true, 1f, 4, false, ref ctx);
            // Damage is taken after placement, because ResetRun inside placement would otherwise
            // undo it.
            ctx.director.Player.Logic.TryTakeDamage(185f, false);
            SpellCastRequest cast = default(SpellCastRequest);
            ctx.director.Player.Logic.TryCastSpell(0, Vector2.up, out cast);
            ctx.director.Player.Logic.TryCastSpell(2, new Vector2(1f, 1f), out cast);
            // Clears the effects spawned by the two spell casts, then dismisses overlays again
            // before enemies appear.
            if (ctx.vfx != null)
            {
                ctx.vfx.ClearAll();
            }
            DismissCaptureOverlays(ref ctx);
            // Six enemies with fixed positions, HP fractions, shields and elite modifiers. The
            // last one, the GlutSovereign at 62% HP with a 420 shield, becomes the boss reference.
            SpawnCaptureEnemy(EnemyArchetypeId.Warden, new Vector2(0.8f, 5.2f), Vector2.down, EliteModifier.Vengeful, 0.76f, 360f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.VoidSkitterer, new Vector2(-3.6f, 2.2f), new Vector2(1f, -0.5f), EliteModifier.None, 0.65f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.VoidSkitterer, new Vector2(3.8f, 1.4f), new Vector2(-1f, -0.3f), EliteModifier.None, 1f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.ToxicGromp, new Vector2(-4.2f, -2.6f), new Vector2(0.8f, 0.6f), EliteModifier.None, 0.8f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.ColossusOfDoubt, new Vector2(5f, 4.5f), new Vector2(-0.8f, -0.6f), EliteModifier.Luminous, 0.68f, -1f, 3.5f, ref ctx);
            bossRef = SpawnCaptureEnemy(EnemyArchetypeId.GlutSovereign, new Vector2(-5.4f, 6.2f), new Vector2(0.7f, -0.7f), EliteModifier.None, 0.62f, 420f, 0f, ref ctx);
            // Camera focused on the origin at terrain height, with the same 56-degree and
            // 15-degree angles that MoveWalkthroughCamera uses.
            ApplyFocusPointCamera(ctx.cam, new Vector3(0f, SampleY(ctx.mapData, Vector2.zero), 0f), 56f, 15f, 22f, 38f);
        }

        /// <summary>
        /// Refreshes culling and moves the local ambient-light focus to the focus point's XZ. Its
        /// height is dropped.
        /// </summary>
        private static void RefreshShowcaseFocus(Vector3 focus, ref RecallShowcaseContext ctx)
        {
            if (ctx.culler != null)
            {
                ctx.culler.ForceRefresh();
            }
            if (ctx.ambientLife != null && ctx.atmo != null)
            {
                Vector2 ambientFocus = new Vector2(focus.x, focus.z);
                ctx.ambientLife.SetLocalLightFocusOverride(ambientFocus);
                ctx.ambientLife.EvaluateLocalLightsNow(ctx.atmo.LastSample, ambientFocus);
            }
        }

        /// <summary>
        /// Resets the player for a showcase shot at ctx.centerPos, used as given without sampling
        /// terrain height. Any recall preview is stopped first, and then the horde, player object
        /// and player logic are reset, in that order.
        /// </summary>
        private static void ResetShowcasePlayer(float yawDeg, bool wShield, bool doomReady, bool ultVisual, ref RecallShowcaseContext ctx)
        {
            if (ctx.recall != null)
            {
                ctx.recall.StopPreviewAndCleanup();
            }
            if (ctx.vfx != null)
            {
                ctx.vfx.ClearAll();
            }
            ctx.director.Horde.StartNewRun();
            if (ctx.director.Horde.HealthBars != null)
            {
                ctx.director.Horde.HealthBars.HideAll();
            }
            // Both the player component and its logic are reset here, while the other placement
            // helpers only reset the logic.
            ctx.director.Player.ResetForNewRun();
            ctx.director.Player.Logic.ResetRun();
            ctx.director.Player.transform.position = ctx.centerPos;
            ctx.director.Player.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            SpellCastRequest cast = default(SpellCastRequest);
            if (wShield)
            {
                ctx.director.Player.Logic.TryCastSpell(1, Vector2.up, out cast);
            }
            if (doomReady)
            {
                ctx.director.Player.Logic.Doom.AddDoom(1f);
            }
            if (ctx.director.TimeController != null)
            {
                ctx.director.TimeController.ClearAllPauses();
            }
            Time.timeScale = 1f;
            if (ctx.vfx != null)
            {
                ctx.vfx.ClearAll();
            }
            ctx.director.Player.UpdateContactShadowGrounding();
            if (ctx.director.Player.AnimDriver != null)
            {
                // The ult and doom-ready visuals are set directly from the flags, and the brush
                // stealth visual is always turned off.
                ctx.director.Player.AnimDriver.SetUltVisualActive(ultVisual);
                ctx.director.Player.AnimDriver.SetBrushStealthVisual(false);
                ctx.director.Player.AnimDriver.SetDoomReadyVisual(doomReady);
            }
            if (ctx.statusRig != null)
            {
                ctx.statusRig.ResetVisuals();
                ctx.statusRig.Sync(ctx.director.Player.Logic);
            }
        }

        /// <summary>
        /// Moves the player to terrain height at posXZ, recomputes fog from there, forces the
        /// atmosphere, then places the camera at the player's ground position plus the context's
        /// fixed offset. The camera angles are fixed, so every point along a path is framed the
        /// same way.
        /// </summary>
        private static void MoveWalkthroughCamera(Vector2 posXZ, float tod, ref WalkthroughContext ctx)
        {
            float h = SampleY(ctx.mapData, posXZ);
            ctx.director.Player.transform.position = new Vector3(posXZ.x, h, posXZ.y);
            if (ctx.fow != null)
            {
                ctx.fow.ForceUpdateNow(posXZ);
            }
            if (ctx.atmo != null)
            {
                // Weather is forced to Clear with zero wetness, so only the time of day varies
                // along the path.
                ctx.atmo.ForcePreview(tod, RiftWeatherKind.Clear, 0f, 0f, true);
            }
            Vector3 pivot = new Vector3(posXZ.x, h, posXZ.y);
            ctx.cam.transform.position = pivot + ctx.gameCamOffset;
            ctx.cam.transform.rotation = Quaternion.Euler(56f, 15f, 0f);
        }

        /// <summary>
        /// QA outcome of a gameplay run: pass flags paired with the measurements behind them, such
        /// as altitudes, errors, frame counts and slopes.
        /// </summary>
        [Serializable]
        public class GameplayQaReport
        {
            public bool vexAirborneShadowGroundedPass;
            public float vexMaxAltitudeSeen;
            public float vexMaxShadowGroundError;
            public int vexAirborneFramesChecked;
            public bool warwickLeapSmoothFadePass;
            public float warwickMaxAltitudeSeen;
            public int warwickIntermediateFadeFrames;
            public bool reksaiBaronBurrowFadePass;
            public bool deathAndPoolRecyclePass;
            public bool largeUnitsSteepRampFadePass;
            public float maxRampSlopeObservedDeg;
            public float largeUnitMinAlphaOnRamp;
            public bool fowHiddenZeroShadowPass;
            public int fowHiddenActiveContactCount;
            public bool nightModeCaptured;
        }

        /// <summary>
        /// Aggregate record of a normal-rebuild prototype pass. It holds totals, cache counts and
        /// per-mesh audits from before the build, alongside the build stats.
        /// </summary>
        [Serializable]
        private class Stage5aPrototypeReport
        {
            public string mode;
            public float  creaseAngleDeg;
            public int    meshesUpdated;
            public int    uniqueMeshesBuilt;
            public int    cacheHits;
            public double totalBuildTimeMs;
            public long   totalSourceRuntimeBytes;
            public long   totalClonedRuntimeBytes;
            public long   totalNormalStreamExactBytes;
            public bool   srpBatcherEnabled;
            public bool   allOutputNormalsUnitLength;
            public MeshNormalAuditInfo[] beforeAudits;
            public NormalBuildStats[]    buildStats;
        }
        /// <summary>
        /// One row per model, filled by RecordAll28ModelStats. In audit-only mode the builder
        /// fields stay at their default zeros, and cacheHitVerified stays false.
        /// </summary>
        [Serializable]
        private class All28RuntimeModelStats
        {
            public int index;
            public string modelId;
            public string category;
            public string meshName;
            public int vertexCount;
            public int triangleCount;
            public int subMeshCount;
            public int outputValidNormalCount;
            public int outputZeroOrNanCount;
            public float minNormalLength;
            public float maxNormalLength;
            public int weldedSeamVertices;
            public int preservedHardEdgeVertices;
            public int backToBackRejectedPairs;
            public int fallbackUpVertices;
            public long sourceMeshRuntimeBytes;
            public long clonedMeshRuntimeBytes;
            public long normalStreamExactBytes;
            public long managedAllocDeltaBytes;
            public double buildTimeMs;
            public bool cacheHitVerified;
            public double cacheHitMs;
            public string animClipsUsed;
        }

        /// <summary>
        /// Top-level record of an all-model normal QA run. It holds screen and batcher settings,
        /// cold-build and memory totals, allocation snapshots from several points in the run, and
        /// each model's row.
        /// </summary>
        [Serializable]
        private class All28StandaloneQaReport
        {
            public string mode;
            public float creaseAngleDeg;
            public int screenWidth;
            public int screenHeight;
            public bool srpBatcherEnabled;
            public int totalRuntimeModels;
            public int cachedUniqueMeshCount;
            public double totalColdBuildTimeMs;
            public double maxSingleMeshBuildTimeMs;
            public long totalSourceRuntimeBytes;
            public long totalClonedRuntimeBytes;
            public long totalNormalStreamExactBytes;
            public long peakSingleMeshManagedAllocBytes;
            public long baselineProfilerTotalAllocBytes;
            public long afterBuildProfilerTotalAllocBytes;
            public long postGcProfilerTotalAllocBytes;
            public long baselineGcHeapBytes;
            public long afterBuildGcHeapBytes;
            public long postGcHeapBytes;
            public bool allModelsValidUnitNormals;
            public All28RuntimeModelStats[] models;
        }
    }
}
