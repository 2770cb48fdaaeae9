/*
 * Stages every model in the arena one at a time at the map origin, records per-model
 * normal-reconstruction statistics, renders still and turntable PNGs of each, and writes a JSON
 * summary plus a log line. The coroutine first freezes gameplay and the atmosphere, spawns one
 * enemy per archetype and finds their views by name, then resets the normal builder, collects
 * garbage and takes memory baselines. Stats for the player, enemies, towers and blast cone are
 * gathered through a shared context passed by reference. Rendering then walks the same order,
 * honouring an optional model filter, and restores time, fog and blast cone state it changed.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;
using UnityEngine.Profiling;
using MellaLix.Core;
using MellaLix.Horde;
using MellaLix.VFX;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        private IEnumerator RunStage5aAll28QaCoroutine(ArenaGameDirector director, ArenaMapData mapData, RiftAtmosphereController atmo,
            RiftChunkCuller culler, RiftFogOfWarRenderer fow, Camera cam, MellaLix.Player.CameraRigController camRig, GameObject hudCanvas)
        {
            // Creates the whole output path, including missing parents; an existing folder is left
            // as is.
            Directory.CreateDirectory(_cfg.OutputDir);
            if (hudCanvas != null) hudCanvas.SetActive(false);

            // Disabling these behaviours stops their Update calls, so gameplay logic and the
            // camera rig do not move objects or the camera while the coroutine poses them by hand.
            director.enabled = false;
            director.Horde.enabled = false;
            director.Player.enabled = false;
            if (director.BlastCones != null) director.BlastCones.enabled = false;
            if (camRig != null) camRig.enabled = false;

            if (atmo != null)
            {
                // The atmosphere is forced into one fixed preview state and then disabled so it
                // stays fixed for every capture.
                atmo.ForcePreview(0.42f, RiftWeatherKind.Clear, 0f, 0f, true);
                atmo.enabled = false;
            }
            // Takes the first directional light returned; with several directional lights and
            // unsorted results, which one wins is not defined.
            Light directionalLight = null;
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l != null && l.type == LightType.Directional) { directionalLight = l; break; }
            }
            // Both rotations are handed to every capture call; the fallback is only used when no
            // directional light exists.
            Quaternion dirOrig = directionalLight != null ? directionalLight.transform.rotation : Quaternion.Euler(54f, -35f, 0f);
            Quaternion dirWindow = Quaternion.Euler(34f, 145f, 0f);

            // A fresh run gives a known horde state before the QA enemies are spawned, and health
            // bars are hidden so they do not appear in the shots.
            director.Horde.StartNewRun();
            director.Horde.HealthBars?.HideAll();
            // Enemy rows are numbered 02-20 ahead of the towers (21-26), so only the archetypes up
            // to BossBaronNashor are walked.
            var ids = Array.FindAll((EnemyArchetypeId[])Enum.GetValues(typeof(EnemyArchetypeId)), id => id <= EnemyArchetypeId.BossBaronNashor);
            // Archetypes whose view is not found by name get no entry here, which later turns into
            // a null object for stats and a skipped render.
            var enemyViews = new Dictionary<EnemyArchetypeId, EnemyVisualView>(ids.Length);
            for (int i = 0; i < ids.Length; i++)
            {
                var preset = EnemyArchetypeDefinition.CreatePreset(ids[i]);
                // All enemies spawn at the origin with the cap bypassed, so every archetype gets
                // an agent even if the horde limit would block it.
                int enemyId = director.Horde.Sim.SpawnEnemy(preset, new Vector2(0f, 0f), EliteModifier.None, 1f, 1f, bypassCap: true);
                var agent = FindAgent(director.Horde.Sim.ActiveAgents, enemyId);
                // Shields are zeroed on each spawned agent, if found, before views are synced.
                if (agent != null) agent.Shield = 0f;
            }
            // Views are synced once so every spawned enemy has a scene object before the name
            // search below.
            SyncAllActiveEnemyViews(director, mapData, fow, Vector2.zero);
            // Inactive views are included so a view that is currently hidden can still be matched.
            var views = UnityEngine.Object.FindObjectsByType<EnemyVisualView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < ids.Length; i++)
            {
                string token = $"Enemy_{ids[i]}";
                for (int w = 0; w < views.Length; w++)
                {
                    var v = views[w];
                    // Matches by case-insensitive name prefix, e.g. an id named Foo matches an
                    // object named Enemy_Foo...; the first match in the unsorted array is kept.
                    if (v != null && v.name.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                    {
                        enemyViews[ids[i]] = v;
                        break;
                    }
                }
            }

            // Each entry pairs the output label, which becomes a folder name and filter key, with
            // the scene object name looked up by GameObject.Find.
            var towerNodes = new (string label, string objName)[]
            {
                ("21_Turret_Blue", "Turret_Blue_T1_Mid"),
                ("22_Turret_Red", "Turret_Red_T1_Mid"),
                ("23_Inhibitor_Blue", "Inhibitor_Blue_Mid"),
                ("24_Inhibitor_Red", "Inhibitor_Red_Mid"),
                ("25_Nexus_Blue", "Nexus_Blue"),
                ("26_Nexus_Red", "Nexus_Red")
            };

            // May be null; the stats call then receives null and the blast cone render block is
            // skipped.
            GameObject blastCone = GameObject.Find("BlastCone_0");

            // --- STAGE 5A ALL 28 STANDALONE QA ---
            MellaLix.VFX.GlbGeometricNormalBuilder.ApplyToAllSceneRenderers(MellaLix.VFX.GlbNormalReconstructionMode.Off, 60f);
            MellaLix.VFX.GlbGeometricNormalBuilder.ClearCache();
            yield return null;

            // Collect, wait for finalizers, collect again: objects freed only by finalizers are
            // reclaimed by the second pass, giving steadier baseline readings.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            yield return null;

            // Two baselines: the profiler's total allocated native and managed memory and the
            // managed GC heap size, compared later against after-build and post-GC readings.
            long allocBaselineProf = Profiler.GetTotalAllocatedMemoryLong();
            long gcBaseline = GC.GetTotalMemory(false);

            // An empty or missing setting falls back to "off"; this string, not the parsed mode,
            // is what the report and log show.
            string normalsMode = string.IsNullOrEmpty(_cfg.Stage5aNormalsMode) ? "off" : _cfg.Stage5aNormalsMode;
            TryResolveStage5aMode(normalsMode, out var mode5a, out var crease5a);
            // The builder's runtime flag is on only when the parsed mode is not Off.
            GlbGeometricNormalBuilder.RuntimeEnabled = (mode5a != GlbNormalReconstructionMode.Off);

            var modelStats = new System.Collections.Generic.List<All28RuntimeModelStats>(28);
            double totalBuildMs = 0.0;
            double maxBuildMs = 0.0;
            long totalSrcBytes = 0;
            long totalClonedBytes = 0;
            long totalNormBytes = 0;
            long peakAlloc = 0;
            bool allValid = true;
            // The context carries the mode, crease angle, stats list and running totals; each
            // stats call below updates it by reference.
            var ctx = new All28QaContext { mode = mode5a, creaseDeg = crease5a, modelStats = modelStats, allValid = true };

            // 1. Player
            RecordAll28ModelStats(1, $"01_Vex", "Player", director.Player.gameObject, "Idle_Loop / Run_Base / Spell1_Base / Death", ref ctx);

            // 2. Enemies
            for (int i = 0; i < ids.Length; i++)
            {
                var archId = ids[i];
                enemyViews.TryGetValue(archId, out var view);
                
                string clipsInfo = "";
                // Clip names for the stats entry come from the animation driver; attack falls back
                // to the spell clip when the attack name is empty, and no driver leaves the string
                // empty.
                if (view != null && view.TryGetComponent<EnemyAnimationDriver>(out var drv))
                {
                    clipsInfo = $"{drv.ClipIdle} / {drv.ClipRun} / {(!string.IsNullOrEmpty(drv.ClipAttack) ? drv.ClipAttack : drv.ClipSpell)} / {drv.ClipDeath}";
                }

                // Enemy numbering starts at 2, e.g. the first archetype becomes index 2 and label
                // "02_<archetype>".
                RecordAll28ModelStats(2 + i, $"{(2 + i):D2}_{archId}", "Enemy", view != null ? view.gameObject : null, clipsInfo, ref ctx);
            }

            // 3. Towers & Landmarks
            for (int i = 0; i < towerNodes.Length; i++)
            {
                var go = GameObject.Find(towerNodes[i].objName);
                RecordAll28ModelStats(21 + i, towerNodes[i].label, "Landmark", go, "Rigid/Static", ref ctx);
            }

            // 4. Blast Cone
            RecordAll28ModelStats(27, "27_BlastCone", "BlastCone", blastCone, "Idle1 / Trigger", ref ctx);

            // Reconstruction is re-applied to the scene at the chosen mode only after the stats
            // pass, so the renders use it while the stats started cold.
            if (mode5a != GlbNormalReconstructionMode.Off)
            {
                MellaLix.VFX.GlbGeometricNormalBuilder.ApplyToAllSceneRenderers(mode5a, crease5a);
            }

            // Copies the totals accumulated in the context into locals used for the report and
            // log.
            totalBuildMs = ctx.totalBuildMs; maxBuildMs = ctx.maxBuildMs; totalSrcBytes = ctx.totalSrcBytes; totalClonedBytes = ctx.totalClonedBytes;
            totalNormBytes = ctx.totalNormBytes; peakAlloc = ctx.peakAlloc; allValid = ctx.allValid;
            long allocAfterBuildProf = Profiler.GetTotalAllocatedMemoryLong();
            long gcAfterBuild = GC.GetTotalMemory(false);

            // A second full collection measures what survives the build, giving the post-GC
            // figures in the report.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            yield return null;
            long allocPostGcProf = Profiler.GetTotalAllocatedMemoryLong();
            long gcPostGc = GC.GetTotalMemory(false);

            // Render loops and turntables
            HashSet<string> filterSet = null;
            // The filter is a comma-separated list of labels, trimmed and compared
            // case-insensitively, e.g. " 01_Vex, 27_BlastCone " yields two entries; an empty
            // setting leaves the filter null.
            if (!string.IsNullOrEmpty(_cfg.Stage5aOnlyModels))
            {
                filterSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var parts = _cfg.Stage5aOnlyModels.Split(',');
                foreach (var p in parts)
                {
                    var t = p.Trim();
                    if (!string.IsNullOrEmpty(t)) filterSet.Add(t);
                }
            }
            ctx.filterSet = filterSet;

            // All enemy views are hidden so each one can be shown alone at the origin during its
            // own capture.
            foreach (var kv in enemyViews)
            {
                if (kv.Value != null) kv.Value.gameObject.SetActive(false);
            }

            float groundY = SampleY(mapData, Vector2.zero);
            // A fixed capture framerate makes Unity advance game time by exactly 1/30 s per
            // rendered frame, regardless of how long each capture takes.
            Time.captureFramerate = 30;

            // --- Render Vex export PNGs ---
            if (PassesModelFilter("01_Vex", ref ctx))
            {
                string vexDir = Path.Combine(_cfg.OutputDir, "01_Vex");
                Directory.CreateDirectory(vexDir);
                // Player renderers are switched on for its shots and switched off again after the
                // block, whether or not it ran.
                SetHierarchyRenderersEnabled(director.Player.gameObject, true);
                director.Player.transform.position = new Vector3(0f, groundY, 0f);
                director.Player.transform.rotation = Quaternion.Euler(0f, 200f, 0f);
                director.Player.UpdateContactShadowGrounding();
                director.Player.AnimDriver?.SetUltVisualActive(false);
                director.Player.AnimDriver?.SetDoomReadyVisual(false);
                var pAnim = director.Player.GetComponentInChildren<Animation>(true);
                SampleNamedClipAtTime(pAnim, "Idle_Loop", 0.35f);
                if (fow != null) fow.ForceUpdateNow(Vector2.zero);
                if (culler != null) culler.ForceRefresh();
                yield return null;
                // The player uses fixed bounds centred just above the ground instead of measured
                // ones.
                Bounds pBounds = new Bounds(new Vector3(0f, groundY + 1.05f, 0f), new Vector3(1.55f, 2.05f, 1.55f));
                yield return CaptureModel3ViewsCoroutine(vexDir, pBounds, Vector2.zero, 20f, 22f, 0.88f, cam, mapData, directionalLight, dirOrig, dirWindow);

                string[] vAnimPngs = { "anim_idle", "anim_run", "anim_attack", "anim_death" };
                string[] vClips = { "Idle_Loop", "Run_Base", "Spell1_Base", "Death" };
                // Normalised sample points, one per clip, in the same order as the file stems and
                // clip names.
                float[] vT = { 0.30f, 0.35f, 0.45f, 0.45f };
                for (int i = 0; i < vAnimPngs.Length; i++)
                {
                    SampleNamedClipNormalized(pAnim, vClips[i], vT[i]);
                    FrameBoundsCamera(cam, pBounds, 20f, 22f, 32f, 0.95f);
                    yield return null;
                    // One frame lets the new pose and camera settle; waiting for end of frame then
                    // makes the capture read the finished image.
                    yield return new WaitForEndOfFrame();
                    CaptureFramebufferPng(Path.Combine(vexDir, $"{vAnimPngs[i]}.png"));
                }

                if (!_cfg.SkipMotionShots)
                {
                    string vFrames = Path.Combine(vexDir, "anim_frames");
                    Directory.CreateDirectory(vFrames);
                    for (int f = 0; f < 48; f++)
                    {
                        // Yaw sweeps 120 degrees over 48 frames: frame 0 is 175, frame 47 is 295.
                        float yaw = 175f + (f / 47f) * 120f;
                        director.Player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                        director.Player.UpdateContactShadowGrounding();
                        // Frames 0-17 play the run clip in 1/30 s steps (frame 17 is about 0.567
                        // s), frames 18-33 the spell clip from 0, and frames 34-47 the death clip
                        // at a normalised time up to 0.7 (frame 47 is 13/14 of 0.7, about 0.65).
                        if (f < 18) SampleNamedClipAtTime(pAnim, "Run_Base", f * (1f / 30f));
                        else if (f < 34) SampleNamedClipAtTime(pAnim, "Spell1_Base", (f - 18) * (1f / 30f));
                        else SampleNamedClipNormalized(pAnim, "Death", Mathf.Clamp01((f - 34) / 14f) * 0.7f);
                        FrameBoundsCamera(cam, pBounds, 20f, 22f, 32f, 0.98f);
                        yield return new WaitForEndOfFrame();
                        CaptureFramebufferPng(Path.Combine(vFrames, $"frame_{f:D4}.png"));
                    }
                }

                // The extra silhouette shot places the player beside the blue turret to capture it
                // partly hidden by the structure.
                var occNode = GameObject.Find("Turret_Blue_T1_Mid");
                if (occNode != null)
                {
                    var tp = occNode.transform.position;
                    Vector2 focus = new Vector2(tp.x, tp.z);
                    Vector3 off = Quaternion.Euler(40f, 22f, 0f) * Vector3.forward;
                    // The offset is flattened to the ground plane and renormalised, so the player
                    // stands 2.5 units away horizontally with its height taken from the map.
                    off.y = 0f; off.Normalize();
                    Vector3 p = tp + off * 2.5f;
                    p.y = SampleY(mapData, new Vector2(p.x, p.z));
                    director.Player.transform.position = p;
                    director.Player.transform.rotation = Quaternion.Euler(0f, 205f, 0f);
                    director.Player.UpdateContactShadowGrounding();
                    SampleNamedClipAtTime(pAnim, "Idle_Loop", 0.35f);
                    if (fow != null) fow.ForceUpdateNow(focus);
                    if (culler != null) culler.ForceRefresh();
                    ApplyFocusPointCamera(cam, new Vector3(tp.x, tp.y + 2.1f, tp.z), 40f, 22f, 13.5f, 36f);
                    // Several frames pass after moving fog, culler and camera to a new spot before
                    // the capture.
                    for (int w = 0; w < 4; w++) yield return null;
                    yield return new WaitForEndOfFrame();
                    CaptureFramebufferPng(Path.Combine(vexDir, "vex_occluded_silhouette.png"));
                }
            }
            SetHierarchyRenderersEnabled(director.Player.gameObject, false);
            // The player is returned to the origin so later fog and culling calls around the
            // origin still see it there.
            director.Player.transform.position = new Vector3(0f, groundY, 0f);

            // --- Render Enemies Export PNGs ---
            for (int i = 0; i < ids.Length; i++)
            {
                var archId = ids[i];
                string label = $"{(2 + i):D2}_{archId}";
                // Skipped when the label fails the filter or no view was matched for this
                // archetype.
                if (!PassesModelFilter(label, ref ctx) || !enemyViews.TryGetValue(archId, out var view) || view == null) continue;

                string eDir = Path.Combine(_cfg.OutputDir, label);
                Directory.CreateDirectory(eDir);
                view.gameObject.SetActive(true);
                SetHierarchyRenderersEnabled(view.gameObject, true);
                // The view is activated and its renderers enabled before the QA overlay children
                // are hidden for the shots.
                HideQaOverlayChildren(view.gameObject);
                view.transform.position = new Vector3(0f, groundY, 0f);
                view.transform.rotation = Quaternion.Euler(0f, 200f, 0f);

                var drv = view.GetComponent<EnemyAnimationDriver>();
                var anim = view.GetComponentInChildren<Animation>(true);
                if (anim != null) anim.enabled = true;

                // Each clip name prefers the driver's non-empty value and otherwise searches the
                // Animation for a keyword; attack tries the driver's attack, then its spell clip,
                // then the keyword.
                string clipIdle = drv != null && !string.IsNullOrEmpty(drv.ClipIdle) ? drv.ClipIdle : FindClipByKeyword(anim, "idle");
                string clipRun = drv != null && !string.IsNullOrEmpty(drv.ClipRun) ? drv.ClipRun : FindClipByKeyword(anim, "run");
                string clipAt = drv != null && !string.IsNullOrEmpty(drv.ClipAttack) ? drv.ClipAttack : (drv != null && !string.IsNullOrEmpty(drv.ClipSpell) ? drv.ClipSpell : FindClipByKeyword(anim, "attack"));
                string clipDead = drv != null && !string.IsNullOrEmpty(drv.ClipDeath) ? drv.ClipDeath : FindClipByKeyword(anim, "death");

                SampleNamedClipNormalized(anim, clipIdle, 0.25f);
                if (fow != null) fow.ForceUpdateNow(Vector2.zero);
                if (culler != null) culler.ForceRefresh();
                yield return null;

                var preset = EnemyArchetypeDefinition.CreatePreset(archId);
                Bounds bounds = ComputeVisualBounds(view.gameObject);
                // Measured bounds are kept unless their extent exceeds the larger of 1.2 and 1.45
                // times the target height, e.g. height 2 gives a limit of 2.9; the rift herald
                // boss always uses the synthetic box.
                float maxExtent = Mathf.Max(1.2f, preset.TargetVisualHeight * 1.45f);
                if (bounds.extents.magnitude > maxExtent || archId == EnemyArchetypeId.RiftHeraldBoss)
                {
                    float height = Mathf.Max(1.1f, preset.TargetVisualHeight);
                    // Synthetic box from target height, e.g. height 2 centres at groundY+1 with
                    // size 2.3 x 2.16 x 2.3; heights below 1.1 are raised to 1.1.
                    bounds = new Bounds(new Vector3(0f, groundY + height * 0.5f, 0f), new Vector3(height * 1.15f, height * 1.08f, height * 1.15f));
                }
                yield return CaptureModel3ViewsCoroutine(eDir, bounds, Vector2.zero, 20f, 22f, 0.92f, cam, mapData, directionalLight, dirOrig, dirWindow);

                // Any clip that resolved to empty falls back to the idle clip so every stem still
                // gets an image.
                var animsPng = new (string stem, string clip, float t)[]
                {
                    ("anim_idle", clipIdle, 0.25f),
                    ("anim_run", !string.IsNullOrEmpty(clipRun) ? clipRun : clipIdle, 0.35f),
                    ("anim_attack", !string.IsNullOrEmpty(clipAt) ? clipAt : clipIdle, 0.45f),
                    ("anim_death", !string.IsNullOrEmpty(clipDead) ? clipDead : clipIdle, 0.45f),
                };
                for (int j = 0; j < animsPng.Length; j++)
                {
                    SampleNamedClipNormalized(anim, animsPng[j].clip, animsPng[j].t);
                    Bounds frameBounds = bounds;
                    // For the elemental dragon, bounds are re-measured per pose and used when not
                    // near-degenerate (squared size above 0.1), since a fixed box may not fit
                    // every pose.
                    if (archId == EnemyArchetypeId.BossElementalDragon)
                    {
                        var lb = ComputeVisualBounds(view.gameObject);
                        if (lb.size.sqrMagnitude > 0.1f) frameBounds = lb;
                    }
                    FrameBoundsCamera(cam, frameBounds, 20f, 22f, 32f, 0.96f);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    CaptureFramebufferPng(Path.Combine(eDir, $"{animsPng[j].stem}.png"));
                }

                if (!_cfg.SkipMotionShots)
                {
                    string eFrames = Path.Combine(eDir, "anim_frames");
                    Directory.CreateDirectory(eFrames);
                    // Same fallbacks as the still shots, so the turntable uses the same
                    // run-attack-death frame split as the player's.
                    string ra = !string.IsNullOrEmpty(clipRun) ? clipRun : clipIdle;
                    string aa = !string.IsNullOrEmpty(clipAt) ? clipAt : clipIdle;
                    string da = !string.IsNullOrEmpty(clipDead) ? clipDead : clipIdle;
                    for (int f = 0; f < 48; f++)
                    {
                        float yaw = 175f + (f / 47f) * 120f;
                        view.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                        if (f < 18) SampleNamedClipAtTime(anim, ra, f * (1f / 30f));
                        else if (f < 34) SampleNamedClipAtTime(anim, aa, (f - 18) * (1f / 30f));
                        else SampleNamedClipNormalized(anim, da, Mathf.Clamp01((f - 34) / 14f) * 0.7f);
                        Bounds frameBounds = bounds;
                        if (archId == EnemyArchetypeId.BossElementalDragon)
                        {
                            var lb = ComputeVisualBounds(view.gameObject);
                            if (lb.size.sqrMagnitude > 0.1f) frameBounds = lb;
                        }
                        FrameBoundsCamera(cam, frameBounds, 20f, 22f, 32f, 0.98f);
                        yield return new WaitForEndOfFrame();
                        CaptureFramebufferPng(Path.Combine(eFrames, $"frame_{f:D4}.png"));
                    }
                }
                // Hidden again so the next enemy is shown alone.
                view.gameObject.SetActive(false);
            }

            // Culler, fog renderer and the global fog shader vector are saved here and restored
            // after the tower loop.
            bool savedCullerOn = culler != null && culler.enabled;
            bool savedFowOn = fow != null && fow.enabled;
            Vector4 savedFowP = Shader.GetGlobalVector("_RiftFowParams");
            if (culler != null) culler.enabled = false;
            if (fow != null) fow.enabled = false;
            // A zero fog vector is set for the tower shots, with the culler and fog renderer
            // disabled.
            Shader.SetGlobalVector("_RiftFowParams", Vector4.zero);
            var envRoot = GameObject.Find("Environment_Rift");
            if (envRoot != null)
            {
                foreach (var r in envRoot.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    // Distant horizon renderers are left as they are; every other environment
                    // renderer is switched on.
                    if (r.gameObject.name.IndexOf("bk_distant_horizon", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    r.enabled = true;
                }
            }

            for (int ti = 0; ti < towerNodes.Length; ti++)
            {
                string label = towerNodes[ti].Item1;
                if (!PassesModelFilter(label, ref ctx)) continue;
                var node = GameObject.Find(towerNodes[ti].Item2);
                if (node == null) continue;
                string tDir = Path.Combine(_cfg.OutputDir, label);
                Directory.CreateDirectory(tDir);
                Vector2 focus = new Vector2(node.transform.position.x, node.transform.position.z);
                // The player is moved to the tower's ground position before three frames are
                // allowed to pass.
                director.Player.transform.position = new Vector3(focus.x, SampleY(mapData, focus), focus.y);
                for (int w = 0; w < 3; w++) yield return null;
                // Towers are framed from their measured bounds, centred on the tower's own
                // position instead of the origin.
                var vh = ComputeVisualBounds(node);
                yield return CaptureModel3ViewsCoroutine(tDir, vh, focus, 24f, 36f, 0.92f, cam, mapData, directionalLight, dirOrig, dirWindow);
            }

            Shader.SetGlobalVector("_RiftFowParams", savedFowP);
            if (fow != null) fow.enabled = savedFowOn;
            if (culler != null) culler.enabled = savedCullerOn;

            // The blast cone is moved to the origin at unit scale for its shots, then its original
            // position and scale are put back.
            if (PassesModelFilter("27_BlastCone", ref ctx) && blastCone != null)
            {
                string bDir = Path.Combine(_cfg.OutputDir, "27_BlastCone");
                Directory.CreateDirectory(bDir);
                var bPos0 = blastCone.transform.position;
                var bScl0 = blastCone.transform.localScale;
                blastCone.transform.position = new Vector3(0f, groundY, 0f);
                blastCone.transform.localScale = Vector3.one;
                director.Player.transform.position = new Vector3(0f, groundY, 0f);
                var bAnim = blastCone.GetComponentInChildren<Animation>(true);
                // Idle1 is sampled once at a quarter of its length before the three-view capture.
                SampleNamedClipNormalized(bAnim, "Idle1", 0.25f);
                if (fow != null) fow.ForceUpdateNow(Vector2.zero);
                if (culler != null) culler.ForceRefresh();
                for (int w = 0; w < 3; w++) yield return null;
                Bounds bConeBounds = ComputeVisualBounds(blastCone);
                yield return CaptureModel3ViewsCoroutine(bDir, bConeBounds, Vector2.zero, 24f, 26f, 0.95f, cam, mapData, directionalLight, dirOrig, dirWindow);
                blastCone.transform.position = bPos0;
                blastCone.transform.localScale = bScl0;
            }

            // Zero returns game time to real-time stepping.
            Time.captureFramerate = 0;

            // Final 28-model all standalone statistics JSON
            var all28Report = new All28StandaloneQaReport
            {
                mode = normalsMode,
                creaseAngleDeg = crease5a,
                screenWidth = Screen.width,
                screenHeight = Screen.height,
                srpBatcherEnabled = GraphicsSettings.useScriptableRenderPipelineBatching,
                totalRuntimeModels = modelStats.Count,
                cachedUniqueMeshCount = GlbGeometricNormalBuilder.CachedUniqueMeshCount,
                totalColdBuildTimeMs = totalBuildMs,
                maxSingleMeshBuildTimeMs = maxBuildMs,
                totalSourceRuntimeBytes = totalSrcBytes,
                totalClonedRuntimeBytes = totalClonedBytes,
                totalNormalStreamExactBytes = totalNormBytes,
                peakSingleMeshManagedAllocBytes = peakAlloc,
                baselineProfilerTotalAllocBytes = allocBaselineProf,
                afterBuildProfilerTotalAllocBytes = allocAfterBuildProf,
                postGcProfilerTotalAllocBytes = allocPostGcProf,
                baselineGcHeapBytes = gcBaseline,
                afterBuildGcHeapBytes = gcAfterBuild,
                postGcHeapBytes = gcPostGc,
                allModelsValidUnitNormals = allValid,
                models = modelStats.ToArray()
            };

            string statsPath = Path.Combine(_cfg.OutputDir, "all28_standalone_stats.json");
            // Pretty-printed JSON; an existing file with the same name is overwritten.
            File.WriteAllText(statsPath, JsonUtility.ToJson(all28Report, true));

            // Cloned bytes are shown in megabytes by dividing by 1048576, e.g. 3145728 bytes
            // prints as 3.00.
            Debug.Log($"[RiftBenchmark] Stage 5A All-28 Standalone QA COMPLETE -> {statsPath} | mode={normalsMode} models={modelStats.Count} cached={all28Report.cachedUniqueMeshCount} buildMs={totalBuildMs:F2} clonedMB={(totalClonedBytes/1048576.0):F2} allValid={allValid}");
        }
    }
}
