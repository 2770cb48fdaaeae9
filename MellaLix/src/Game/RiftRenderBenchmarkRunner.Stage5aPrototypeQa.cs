/*
 * Runs offline render QA for the benchmark. It freezes gameplay, applies a configured
 * normal-reconstruction mode to prototype meshes, renders three fixed 120-frame PNG sequences (the
 * player character, one spawned melee minion, and an orbit around a turret), and writes a JSON
 * report. The helpers frame cameras on renderer bounds, capture three views of a model under two
 * sun rotations, hide overlay children, pick a mesh, and pose legacy Animation clips at exact
 * times so each captured frame is reproducible. The output directory and normals mode come from
 * the shared _cfg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using MellaLix.Core;
using MellaLix.Horde;
using MellaLix.Player;
using MellaLix.VFX;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Meant to be started as a coroutine. It disables the director, horde, player and camera
        /// rig so their updates cannot move anything while poses and cameras are set by hand.
        /// Nothing here re-enables them, and the HUD stays hidden when it finishes.
        /// </summary>
        private System.Collections.IEnumerator RunStage5aPrototypeQaCoroutine(ArenaGameDirector director, ArenaMapData mapData,
            RiftAtmosphereController atmo, RiftChunkCuller culler, RiftFogOfWarRenderer fow, Camera cam, CameraRigController camRig, GameObject hudCanvas)
        {
            // The directory must exist before any sequence folder or the report is written into
            // it.
            Directory.CreateDirectory(_cfg.OutputDir);
            string seq1Dir, seq2Dir, seq3Dir;
            int minionId;
            List<MeshNormalAuditInfo> beforeList;
            List<NormalBuildStats> statsList;
            int updated;
            float creaseDeg;
            GlbNormalReconstructionMode mode;
            double totalBuildMs;
            bool allUnit;
            float midY;
            Animation vexAnim;
            string[] vexClips;
            int f;
            int clipIndex;
            float t;
            float yaw;
            Animation minionAnim;
            Vector2 minXZ;
            float minY;
            string stateName;
            float sinArg;
            EnemySimAgent ag;
            EnemyVisualView minionView;
            if (hudCanvas != null) hudCanvas.SetActive(false);

            director.enabled = false;
            director.Horde.enabled = false;
            director.Player.enabled = false;
            if (camRig != null) camRig.enabled = false;

            // Fixes the atmosphere to one clear preview state so weather does not vary between
            // frames.
            if (atmo != null)
                atmo.ForcePreview(0.42f, RiftWeatherKind.Clear);

            // Resetting the run clears existing enemies, so only the minion spawned next should be
            // present. Its spawn point (-3.2, 1.8) must match minXZ in the second sequence, where
            // the view is pinned to that spot.
            director.Horde.StartNewRun();
            director.Horde.HealthBars?.HideAll();
            minionId = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MeleeMinion), new Vector2(-3.2f, 1.8f), EliteModifier.None, 1f, 1f);
            // Syncing creates the minion's visual object now, so it exists when normal targets are
            // applied and when the second sequence searches the scene for it.
            SyncAllActiveEnemyViews(director, mapData, fow, Vector2.zero);

            // An empty mode setting falls back to "off", and the report uses the same fallback so
            // both agree.
            TryResolveStage5aMode(string.IsNullOrEmpty(_cfg.Stage5aNormalsMode) ? "off" : _cfg.Stage5aNormalsMode, out mode, out creaseDeg);

            beforeList = new List<MeshNormalAuditInfo>(8);
            statsList = new List<NormalBuildStats>(16);
            // Applies the chosen reconstruction, fills both lists with audits and per-mesh build
            // statistics, and returns how many meshes it changed.
            updated = ApplyStage5aPrototypeTargets(director, mode, creaseDeg, beforeList, statsList);
            totalBuildMs = 0;
            allUnit = true;
            // Sums build time and clears allUnit if any mesh produced zero or NaN normals or fewer
            // valid normals than vertices. An empty stats list leaves allUnit true.
            for (int i = 0; i < statsList.Count; i++)
            {
                totalBuildMs += statsList[i].buildTimeMs;
                if (statsList[i].outputZeroOrNanCount > 0 || statsList[i].outputValidNormalCount != statsList[i].vertexCount) allUnit = false;
            }

            // A fixed capture rate makes each rendered frame advance game time by exactly 1/30 s,
            // however long the PNG write takes. This matches the 1/30 s step used for clip times
            // below.
            Time.captureFramerate = 30;

            seq1Dir = Path.Combine(_cfg.OutputDir, "seq1_vex_animated");
            Directory.CreateDirectory(seq1Dir);
            midY = SampleY(mapData, Vector2.zero);
            director.Player.transform.position = new Vector3(0f, midY, 0f);
            director.Player.AnimDriver?.SetUltVisualActive(false);
            director.Player.AnimDriver?.SetDoomReadyVisual(false);
            vexAnim = director.Player.GetComponentInChildren<Animation>(true);
            // 120 frames divided into 24-frame blocks gives exactly one block per clip, so each of
            // the five clips plays for 24 frames.
            vexClips = new[] { "Idle_Loop", "Run_Base", "Attack1_Start", "Spell1_Base", "Spell2_Moving" };
            for (f = 0; f < 120; f++)
            {
                // For example, f = 50 gives clipIndex 2 ("Attack1_Start") and t = (50 % 24) / 30 =
                // 0.067 s. The clamp only matters if the frame count grows past 120.
                clipIndex = Mathf.Clamp(f / 24, 0, vexClips.Length - 1);
                t = (f % 24) * (1f / 30f);
                // Yaw runs from 25° at f = 0 to 385° at f = 119, a full turn across the sequence.
                yaw = 25f + f / 119f * 360f;
                director.Player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                // Grounding is refreshed after each rotation so the contact shadow follows the new
                // pose.
                director.Player.UpdateContactShadowGrounding();
                SampleNamedClipAtTime(vexAnim, vexClips[clipIndex], t);
                ApplyFocusPointCamera(cam, new Vector3(0f, midY + 1.05f, 0f), 26f, 22f, 4.8f, 32f);
                if (fow != null) fow.ForceUpdateNow(Vector2.zero);
                // Culling is refreshed only every tenth frame, since the focus point does not
                // move.
                if (culler != null && f % 10 == 0) culler.ForceRefresh();
                // Waiting for end of frame lets the capture read the fully rendered frame rather
                // than the previous one.
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(seq1Dir, $"frame_{f:D4}.png"));
            }

            seq2Dir = Path.Combine(_cfg.OutputDir, "seq2_minion_animated");
            Directory.CreateDirectory(seq2Dir);

            minionView = null;
            // The first view whose name contains "MeleeMinion" is used. If none is found,
            // minionAnim stays null, the clip sampling returns early, and the frames show an
            // unanimated scene.
            var allViews = UnityEngine.Object.FindObjectsByType<EnemyVisualView>(FindObjectsSortMode.None);
            foreach (var view in allViews)
            {
                if (view == null) continue;
                if (view.name.IndexOf("MeleeMinion", StringComparison.OrdinalIgnoreCase) >= 0) { minionView = view; break; }
            }
            minionAnim = minionView != null ? minionView.GetComponentInChildren<Animation>(true) : null;
            minXZ = new Vector2(-3.2f, 1.8f);
            minY = SampleY(mapData, minXZ);
            for (f = 0; f < 120; f++)
            {
                yaw = 10f + f / 119f * 360f;
                // The agent is looked up again by id on every frame, and a missing agent just
                // skips the facing and flash overrides.
                ag = FindAgent(director.Horde.Sim.ActiveAgents, minionId);
                if (ag != null)
                {
                    sinArg = yaw * Mathf.Deg2Rad;
                    // Facing uses (sin, cos) of yaw, so 0° points along +Y and 90° gives (1, 0),
                    // matching the view's Euler yaw set below.
                    ag.Facing = new Vector2(Mathf.Sin(sinArg), Mathf.Cos(sinArg));
                    // The hit flash is active on frames 96–101 inclusive, six frames in all.
                    ag.HitFlashRemaining = (f >= 96 && f <= 101) ? 0.08f : 0f;
                }
                // Syncing repositions views from simulation state, so the minion's transform is
                // pinned only after this call. Reversing the order would let the sync overwrite
                // the pinned pose.
                SyncAllActiveEnemyViews(director, mapData, fow, minXZ);
                if (minionView != null)
                {
                    minionView.transform.position = new Vector3(minXZ.x, minY, minXZ.y);
                    minionView.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                }
                // Frames 0–44 use run, 45–84 attack and 85–119 idle. Time is f % 45, so attack
                // starts at 0 s, idle starts at 40/30 = 1.33 s and wraps back to 0 at f = 90.
                stateName = f < 45 ? "run" : (f < 85 ? "attack" : "idle");
                SampleMatchingClipAtTime(minionAnim, stateName, (f % 45) * (1f / 30f));
                ApplyFocusPointCamera(cam, new Vector3(minXZ.x, minY + 0.95f, minXZ.y), 26f, 22f, 4.3f, 32f);
                if (fow != null) fow.ForceUpdateNow(minXZ);
                if (culler != null && f % 10 == 0) culler.ForceRefresh();
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(seq2Dir, $"frame_{f:D4}.png"));
            }

            seq3Dir = Path.Combine(_cfg.OutputDir, "seq3_turret_orbit");
            Directory.CreateDirectory(seq3Dir);
            // The turret is found by object name. If it is missing, a fixed fallback position is
            // used instead.
            GameObject allyTurretGo = GameObject.Find("Turret_Blue_T1_Mid");
            Vector2 tXZ = allyTurretGo != null ? new Vector2(allyTurretGo.transform.position.x, allyTurretGo.transform.position.z) : new Vector2(-25.4f, -14.2f);
            float tY = SampleY(mapData, tXZ);
            // The player is moved 8 units along both axes from the turret, with its height sampled
            // at that offset point, keeping it near but not at the orbit focus.
            director.Player.transform.position = new Vector3(tXZ.x + 8f, SampleY(mapData, tXZ + new Vector2(8f, 8f)), tXZ.y + 8f);
            director.Player.UpdateContactShadowGrounding();
            if (fow != null) fow.ForceUpdateNow(tXZ);
            if (culler != null) culler.ForceRefresh();

            // Six frames are rendered without capture so the moved player, fog and culling settle
            // before the first saved frame.
            for (f = 0; f < 6; f++) yield return null;

            for (f = 0; f < 120; f++)
            {
                // Yaw sweeps a half orbit from -35° to 145°. Pitch rises from 22° to 32° at the
                // midpoint and returns to 22° at f = 119.
                float orbitYaw = -35f + f / 119f * 180f;
                float orbitPitch = 22f + 10f * Mathf.Sin(f / 119f * Mathf.PI);
                ApplyFocusPointCamera(cam, new Vector3(tXZ.x, tY + 3.2f, tXZ.y), orbitPitch, orbitYaw, 9.6f, 34f);
                if (fow != null) fow.ForceUpdateNow(tXZ);
                if (culler != null && f % 6 == 0) culler.ForceRefresh();
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(seq3Dir, $"frame_{f:D4}.png"));
            }

            // A capture rate of zero returns time to normal real-time stepping.
            Time.captureFramerate = 0;

            var report = new Stage5aPrototypeReport
            {
                mode = string.IsNullOrEmpty(_cfg.Stage5aNormalsMode) ? "off" : _cfg.Stage5aNormalsMode,
                creaseAngleDeg = creaseDeg,
                meshesUpdated = updated,
                totalBuildTimeMs = totalBuildMs,
                srpBatcherEnabled = GraphicsSettings.useScriptableRenderPipelineBatching,
                allOutputNormalsUnitLength = allUnit,
                beforeAudits = beforeList.ToArray(),
                buildStats = statsList.ToArray(),
            };
            string reportPath = Path.Combine(_cfg.OutputDir, "stage5a_qa_report.json");
            File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
            Debug.Log($"[RiftBenchmark] Stage 5A Prototype QA COMPLETE -> {reportPath} | mode={report.mode} updated={updated} buildMs={totalBuildMs:F2} allUnit={allUnit}");
        }

        /// <summary>
        /// Saves close.png (framed on the bounds under the default sun), moba.png (a fixed bookmark
        /// view over focusXZ) and altlight.png (the close framing under altSunRot). The sun is
        /// restored to defaultSunRot afterwards. Before each capture, two frames plus an
        /// end-of-frame wait let the new camera and light take effect.
        /// </summary>
        private System.Collections.IEnumerator CaptureModel3ViewsCoroutine(string modelDir, Bounds bounds, Vector2 focusXZ, float closePitch, float closeYaw,
            float fillFactor, Camera cam, ArenaMapData mapData, Light sunLight, Quaternion defaultSunRot, Quaternion altSunRot)
        {
            string closePath, mobaPath, altPath;
            int z;

            if (sunLight != null) sunLight.transform.rotation = defaultSunRot;
            FrameBoundsCamera(cam, bounds, closePitch, closeYaw, 32f, fillFactor);
            for (z = 0; z < 2; z++) yield return null;
            yield return new WaitForEndOfFrame();
            closePath = Path.Combine(modelDir, "close.png");
            CaptureFramebufferPng(closePath);

            ApplyBookmarkCamera(cam, new CameraBookmark { FocusXZ = focusXZ, PitchDeg = 56f, YawDeg = 15f, Distance = 22f, FovDeg = 38f }, mapData);
            for (z = 0; z < 2; z++) yield return null;
            yield return new WaitForEndOfFrame();
            mobaPath = Path.Combine(modelDir, "moba.png");
            CaptureFramebufferPng(mobaPath);

            if (sunLight != null) sunLight.transform.rotation = altSunRot;
            FrameBoundsCamera(cam, bounds, closePitch, closeYaw, 32f, fillFactor);
            for (z = 0; z < 2; z++) yield return null;
            yield return new WaitForEndOfFrame();
            altPath = Path.Combine(modelDir, "altlight.png");
            CaptureFramebufferPng(altPath);

            if (sunLight != null) sunLight.transform.rotation = defaultSunRot;
        }

        /// <summary>
        /// Starts from a 2-unit cube centred one unit above the root and returns it unchanged if no
        /// renderer qualifies. Inactive objects, disabled renderers, overlay helpers matched by
        /// name, and near-empty bounds are skipped. All remaining renderer bounds are merged.
        /// </summary>
        private static Bounds ComputeVisualBounds(GameObject root)
        {
            bool hasB = false;
            Bounds b = new Bounds(root.transform.position + Vector3.up, Vector3.one * 2f);
            foreach (var r in root.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) continue;
                string n = r.gameObject.name;
                if (n.IndexOf("ContactShadow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("EliteAura", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("ShieldDome", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("GloomMarker", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Silhouette", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("SocketPlinth", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("GroundIndicator", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                // Skinned bounds otherwise may not track the current pose. The flag stays set on
                // the renderer after this returns.
                if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
                Bounds rb = r.bounds;
                // A point-sized bounds, such as one at the origin, would stretch the union toward
                // a spot with no visible geometry.
                if (rb.size.sqrMagnitude < 0.00001f) continue;
                if (!hasB) { b = rb; hasB = true; }
                else b.Encapsulate(rb);
            }
            return b;
        }

        private static void FrameBoundsCamera(Camera cam, Bounds b, float pitchDeg, float yawDeg, float fovDeg, float fillFactor)
        {
            // Distance is radius / sin(half FOV) × fillFactor, clamped to 1.8–24. For example,
            // radius 1 with a 32° FOV gives 1 / 0.276 ≈ 3.63, and fillFactor 1.2 makes it about
            // 4.35. The radius floor of 0.45 keeps tiny models from putting the camera too close.
            float radius = Mathf.Max(0.45f, b.extents.magnitude);
            float halfFovRad = fovDeg * 0.5f * Mathf.Deg2Rad;
            float distance = Mathf.Clamp(radius / Mathf.Max(0.1f, Mathf.Sin(halfFovRad)) * fillFactor, 1.8f, 24.0f);
            ApplyFocusPointCamera(cam, b.center, pitchDeg, yawDeg, distance, fovDeg);
        }

        /// <summary>
        /// Inactive children are included, so renderers on hidden objects are switched as well.
        /// </summary>
        private static void SetHierarchyRenderersEnabled(GameObject root, bool enabled)
        {
            if (root == null) return;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                if (r != null) r.enabled = enabled;
        }

        /// <summary>
        /// Deactivates whole child objects whose names match. This covers only three of the overlay
        /// names that the bounds filter skips.
        /// </summary>
        private static void HideQaOverlayChildren(GameObject root)
        {
            if (root == null) return;
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                string n = t.name;
                if (n.IndexOf("ShieldDome", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("EliteAura", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("GloomMarker", StringComparison.OrdinalIgnoreCase) >= 0)
                    t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Prefers the first skinned mesh whose renderer name lacks "Silhouette" (a case-sensitive
        /// check here). Otherwise it takes the first static mesh that needs normal reconstruction.
        /// It returns the shared asset, so edits to it affect every user of that mesh.
        /// </summary>
        private static Mesh FindFirstGlbMesh(GameObject root)
        {
            if (root == null) return null;
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr != null && smr.sharedMesh != null && !smr.name.Contains("Silhouette")) return smr.sharedMesh;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
                if (mf != null && mf.sharedMesh != null && GlbGeometricNormalBuilder.NeedsNormalReconstruction(mf.sharedMesh)) return mf.sharedMesh;
            return null;
        }

        /// <summary>
        /// Returns an empty string when nothing matches. The sampling helpers treat an empty name
        /// as nothing to do.
        /// </summary>
        private static string FindClipByKeyword(Animation anim, string keyword)
        {
            if (anim == null) return "";
            foreach (AnimationState st in anim)
            {
                if (st == null || st.clip == null) continue;
                if (st.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return st.name;
            }
            return "";
        }

        /// <summary>
        /// An exact state name is tried first, then the first case-insensitive substring match.
        /// Stopping and re-enabling at full weight, then Sample, applies exactly this pose now, and
        /// zero speed stops it from advancing afterwards. For example, 0.5 on a 2 s clip samples 1
        /// s.
        /// </summary>
        private static void SampleNamedClipNormalized(Animation anim, string clipName, float normalizedTime)
        {
            if (anim == null || string.IsNullOrEmpty(clipName)) return;
            AnimationState st = anim[clipName];
            if (st == null)
            {
                foreach (AnimationState s in anim)
                    if (s != null && s.name.IndexOf(clipName, StringComparison.OrdinalIgnoreCase) >= 0) { st = s; break; }
            }
            if (st == null || st.clip == null) return;
            anim.Stop();
            st.enabled = true;
            st.weight = 1f;
            st.time = st.length * Mathf.Clamp01(normalizedTime);
            anim.Sample();
            st.speed = 0f;
        }

        /// <summary>
        /// Time wraps by clip length, so 1.2 s on a 1 s clip samples 0.2 s. Clips of 0.001 s or
        /// shorter are held at 0.
        /// </summary>
        private static void SampleNamedClipAtTime(Animation anim, string clipName, float timeSec)
        {
            if (anim == null || string.IsNullOrEmpty(clipName)) return;
            AnimationState st = anim[clipName];
            if (st == null)
            {
                foreach (AnimationState s in anim)
                    if (s != null && s.name.IndexOf(clipName, StringComparison.OrdinalIgnoreCase) >= 0) { st = s; break; }
            }
            if (st == null || st.clip == null) return;
            anim.Stop();
            st.enabled = true;
            st.weight = 1f;
            st.time = st.length > 0.001f ? (timeSec % st.length) : 0f;
            anim.Sample();
            st.speed = 0f;
        }

        /// <summary>
        /// The keyword must be lower case, because it is compared against lower-cased state names.
        /// The first keyword match wins. Failing that, the first non-death clip in iteration order
        /// is used, so an unmatched keyword still poses the model.
        /// </summary>
        private static void SampleMatchingClipAtTime(Animation anim, string keyword, float timeSec)
        {
            if (anim == null) return;
            AnimationState selected = null;
            foreach (AnimationState st in anim)
            {
                if (st == null || st.clip == null) continue;
                string lower = st.name.ToLowerInvariant();
                if (lower.Contains(keyword)) { selected = st; break; }
                if (selected == null && !lower.Contains("death")) selected = st;
            }
            if (selected == null || selected.clip == null) return;
            anim.Stop();
            selected.enabled = true;
            selected.weight = 1f;
            selected.time = selected.length > 0.001f ? (timeSec % selected.length) : 0f;
            anim.Sample();
            selected.speed = 0f;
        }
    }
}
