/*
 * Stages a fixed list of showcase scenes (shields, auras, spells, jungle and boss fights) by
 * moving the arena's player, enemies, VFX, atmosphere and camera by hand, then saves each one as a
 * PNG still or as numbered frames of a short sequence. It first switches off the director, horde,
 * player, camera rig and culler so their own updates do not move the staged scene, and locks game
 * time to a 30 fps capture step. Every scene follows the same order: seed the random generator,
 * reset, set the atmosphere, place the player, spawn enemies, tick a few frames so views settle,
 * aim the camera, wait for end of frame, then capture. The D1 combat scene also reads render
 * counters through ProfilerRecorder, and at the end the counts, counters and file list are written
 * to a JSON metadata file in the output directory.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Unity.Profiling;
using MellaLix.Core;
using MellaLix.VFX;
using MellaLix.Player;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Champion showcase: fixed stills and short frame sequences (shields, auras, spells, jungle and boss
        /// encounters) captured from the frame buffer, plus a combat perf proxy (Draw Calls / SetPass / Batches /
        /// Triangles via ProfilerRecorder) written to phase7b_showcase_meta.json.
        /// </summary>
        private IEnumerator RunPhase7bShowcaseCoroutine(ArenaGameDirector director, ArenaMapData mapData, RiftAtmosphereController atmo,
            RiftChunkCuller culler, RiftFogOfWarRenderer fow, Camera cam, CameraRigController camRig, GameObject hudCanvas)
        {
            // The texture-filter and anti-aliasing overrides are applied before any scene is
            // staged, so when requested they hold for every capture in the run.
            ApplyTexFilterOverrideIfRequested();
            ApplyAaModeOverrideIfRequested(cam);
            // Hiding the HUD canvas keeps interface elements out of the frame-buffer captures.
            // When no canvas is passed in, this step is skipped.
            if (hudCanvas != null)
            {
                hudCanvas.SetActive(false);
            }

            // From here on the coroutine itself positions the player and enemies, so these
            // components are switched off to keep their per-frame logic from changing anything
            // between staging and capture. Only BlastCones, the camera rig and the culler are
            // null-checked. The player component is switched back on only for the C3 sequence.
            director.enabled = false;
            director.Horde.enabled = false;
            director.Player.enabled = false;
            if (director.BlastCones != null) director.BlastCones.enabled = false;
            if (camRig != null) camRig.enabled = false;
            if (culler != null) culler.enabled = false;

            // Capture-only: re-enable environment renderers, except the distant horizon backdrop.
            var envRootCap = GameObject.Find("Environment_Rift");
            // GameObject.Find returns null when no active object named Environment_Rift exists,
            // and in that case the renderers are left as they are.
            if (envRootCap != null)
            {
                // Passing true also returns renderers on inactive children, so their enabled flag
                // is set as well, although an inactive object still draws nothing.
                var rendsCap = envRootCap.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rendsCap.Length; i++)
                {
                    var r = rendsCap[i];
                    if (r == null) continue;
                    // IndexOf with OrdinalIgnoreCase matches the text anywhere in the name and in
                    // any letter case. A renderer named, for example, "BK_Distant_Horizon_02" is
                    // left as it was, while every other renderer is enabled.
                    if (r.gameObject.name.IndexOf("bk_distant_horizon", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        r.enabled = true;
                    }
                }
            }

            // Rebuild GLB geometric normals (crease-angle weighted) so rounded props shade smoothly in captures.
            GlbGeometricNormalBuilder.ApplyToAllSceneRenderers(GlbNormalReconstructionMode.CreaseAngleWeighted, 60f, null, true);
            // The pool manager may be missing. Each later effect call goes through a null check or
            // ?., so the scenes still capture, only without those effects.
            var vfx = UnityEngine.Object.FindAnyObjectByType<MellaLix.VFX.VfxPoolManager>();

            // Status aura rig for the demo Vex (read-only Sync; never mutates combat logic).
            var statusRig = director.Player.GetComponent<VexStatusVfxRig>();
            var ambientLife = ResolveAmbientLifeSystem(atmo);
            // The context bundles the director, map, atmosphere, ambient life, fog of war, VFX
            // pool and status rig. It is passed by ref to every staging helper, so a change one
            // helper makes to it is seen by the next.
            var ctx = new GameplayQaContext { director = director, mapData = mapData, atmo = atmo, ambientLife = ambientLife, fow = fow, vfx = vfx, statusRig = statusRig };
            // VFX quality is raised to level 3 once, before the first scene, and nothing here
            // lowers it again.
            if (vfx != null) vfx.ApplyVfxQuality(3);

            // All stills go into a "stills" subfolder of the configured output directory, and each
            // sequence gets its own folder further down. CreateDirectory does nothing when the
            // folder already exists.
            var stillsDir = Path.Combine(_cfg.OutputDir, "stills");
            Directory.CreateDirectory(stillsDir);
            // A complete run adds 19 stills and 76 sequence frames (24 + 24 + 28), 95 entries in
            // all, so a capacity of 160 never has to grow. Each entry is a path relative to the
            // output directory, in capture order, exactly as it goes into the metadata.
            var files = new List<string>(160);
            int stillCount = 0;
            int seqFrameCount = 0;

            // With captureFramerate at 30, Unity advances game time by exactly 1/30 s per rendered
            // frame, however long a capture takes. That is why the A5 loop lowers hit flashes by
            // 1/30 per frame. The value is set back to 0 before the metadata is written.
            Time.captureFramerate = 30; // fixed step for the sequences

            // The ground height at the map origin is the vertical base for every camera focus near
            // the origin. The jungle and boss scenes lie far from it and sample their own heights
            // instead.
            float baseY = SampleY(mapData, Vector2.zero);

            // ---------------- A1: Vex W shield close-up (Day + Night) ----------------
            UnityEngine.Random.InitState(7101);
            // Each scene seeds UnityEngine.Random with its own constant before resetting, so
            // random choices made while staging repeat from run to run and captures stay
            // comparable.
            ResetGameplayRun(Vector2.zero, ref ctx);
            ApplyGameplayAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            PlaceGameplayPlayer(Vector2.zero, 195f, true, false, false, ref ctx);
            // Fourteen frames are stepped, syncing the status rig from the player logic each time,
            // so the shield visuals are in place before the camera is aimed.
            for (int i = 0; i < 14; i++) { statusRig?.Sync(director.Player.Logic); yield return null; }
            // The focus point sits 1.05 units above the ground height sampled at the origin, where
            // the player was just placed.
            ApplyFocusPointCamera(cam, new Vector3(0f, baseY + 1.05f, 0f), 25f, 18f, 5.2f, 34f);
            // Every capture in this method is preceded by this wait, so the frame buffer holds the
            // completed frame when CaptureFramebufferPng reads it.
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "A1_VexW_Shield_Close_Day.png"));
            files.Add("stills/A1_VexW_Shield_Close_Day.png"); stillCount++;

            // The Night still reuses the A1 staging and changes only the weather. The sweep in B2
            // shows the first ApplyGameplayAtmosphere argument: 0.42 is Day, 0.76 Dusk and 0.92 Night.
            ApplyGameplayAtmosphere(0.92f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            // No reset or re-placement happens here. The player and camera from the Day still
            // carry over, so four frames are enough for the atmosphere change to show.
            for (int i = 0; i < 4; i++) { statusRig?.Sync(director.Player.Logic); yield return null; }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "A1_VexW_Shield_Close_Night.png"));
            files.Add("stills/A1_VexW_Shield_Close_Night.png"); stillCount++;

            // ---------------- A2: enemy shield close-up ----------------
            UnityEngine.Random.InitState(7102);
            // The player is placed well off the origin in A2 and A3, away from the enemies spawned
            // near the origin that the camera frames.
            ResetGameplayRun(Vector2.zero, ref ctx);
            ApplyGameplayAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            PlaceGameplayPlayer(new Vector2(0f, -7.5f), 195f, false, false, false, ref ctx);
            ClearAllLanePressure(Vector2.zero, ref ctx);
            // Fog of war is turned off for A2 and A3 and turned back on just before A4. Every
            // later scene runs with it enabled when a renderer exists.
            if (fow != null) fow.enabled = false;
            // The returned agents are not needed in this scene, so the results are discarded.
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.TitanKnight, new Vector2(-1.85f, 0.2f), new Vector2(0.2f, -1f), EliteModifier.None, 600f, 0f, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.GrandEntry, new Vector2(2.05f, 0.5f), new Vector2(-0.2f, -1f), EliteModifier.Overdrive, 600f, 0f, ref ctx);
            // Only enemy views are synced in these frames. A2 and A3 do no status-rig sync for the
            // player.
            for (int i = 0; i < 14; i++) { SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
            ApplyFocusPointCamera(cam, new Vector3(0.1f, baseY + 1.35f, 0.35f), 26f, 16f, 9.2f, 35f);
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "A2_Hextech_Shield_Close_Day.png"));
            files.Add("stills/A2_Hextech_Shield_Close_Day.png"); stillCount++;

            // ---------------- A3: single large shield close-up ----------------
            UnityEngine.Random.InitState(7103);
            ResetGameplayRun(Vector2.zero, ref ctx);
            ApplyGameplayAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            PlaceGameplayPlayer(new Vector2(0f, -8.5f), 195f, false, false, false, ref ctx);
            ClearAllLanePressure(Vector2.zero, ref ctx);
            if (fow != null) fow.enabled = false;
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossBaronNashor, new Vector2(0f, 0.8f), new Vector2(0.15f, -1f), EliteModifier.None, 1500f, 0f, ref ctx);
            for (int i = 0; i < 14; i++) { SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
            ApplyFocusPointCamera(cam, new Vector3(0f, baseY + 2.35f, 0.8f), 24f, 16f, 13.8f, 36f);
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "A3_BossVoid_Baron_Shield_Close_Day.png"));
            files.Add("stills/A3_BossVoid_Baron_Shield_Close_Day.png"); stillCount++;

            // ---------------- A4: All shields (MOBA Day) ----------------
            if (fow != null) fow.enabled = true;
            // Fog of war was enabled again just above, before this scene is seeded. A4 combines
            // the player with the A2 and A3 enemies plus a second Baron with a different modifier,
            // and each settling frame syncs both the player and the enemy visuals.
            UnityEngine.Random.InitState(7104);
            ResetGameplayRun(Vector2.zero, ref ctx);
            ApplyGameplayAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            PlaceGameplayPlayer(new Vector2(-1.6f, -1.5f), 195f, true, false, false, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.TitanKnight, new Vector2(2.6f, -0.6f), new Vector2(-0.4f, -1f), EliteModifier.None, 600f, 0f, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.GrandEntry, new Vector2(4.4f, 2.2f), new Vector2(-0.4f, -1f), EliteModifier.Overdrive, 600f, 0f, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossBaronNashor, new Vector2(-3.2f, 3.6f), new Vector2(0.3f, -1f), EliteModifier.None, 1500f, 0f, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossBaronNashor, new Vector2(0.4f, 3.4f), new Vector2(0f, -1f), EliteModifier.Overdrive, 500f, 0f, ref ctx);
            for (int i = 0; i < 14; i++)
            {
                statusRig?.Sync(director.Player.Logic);
                SyncGameplayEnemyViews(Vector2.zero, ref ctx);
                yield return null;
            }
            // A wider, higher view than the close-ups fits the player and all four enemies into
            // one still.
            ApplyFocusPointCamera(cam, new Vector3(0.2f, baseY + 0.5f, 1f), 56f, 15f, 22f, 38f);
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "A4_AllShields_MOBA_Day.png"));
            files.Add("stills/A4_AllShields_MOBA_Day.png"); stillCount++;

            // A5: 24-frame shield-hit -> break -> SHATTER sequence.
            UnityEngine.Random.InitState(7105);
            // Sequences write to their own folder under the output directory rather than to
            // stills.
            var seqA5 = Path.Combine(_cfg.OutputDir, "seq_A5_shield_hit_and_shatter");
            Directory.CreateDirectory(seqA5);
            ResetGameplayRun(Vector2.zero, ref ctx);
            ApplyGameplayAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            PlaceGameplayPlayer(new Vector2(-3.2f, -0.5f), 195f, true, false, false, ref ctx);
            // The two agents are kept because the frame loop edits their Shield and
            // HitFlashRemaining directly. Either may be null, and every edit below checks for
            // that.
            EnemySimAgent tankAgent = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.TitanKnight, new Vector2(0f, 0.2f), new Vector2(0f, -1f), EliteModifier.None, 600f, 0f, ref ctx);
            EnemySimAgent heroAgent = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossBaronNashor, new Vector2(3.8f, 1.4f), new Vector2(-0.25f, -1f), EliteModifier.None, 1500f, 0f, ref ctx);
            for (int i = 0; i < 10; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
            // The camera is set once before the loop and stays fixed for all 24 frames, so only
            // the hit and shatter states change between them.
            ApplyFocusPointCamera(cam, new Vector3(0.4f, baseY + 1.55f, 0.4f), 34f, 16f, 15.2f, 36f);
            // The 24 frames run as follows: 0 to 5 idle, 6 first hit, 7 to 11 flash fade, 12
            // shield break and shatter, 13 to 23 fade again.
            for (int frame = 0; frame < 24; frame++)
            {
                if (frame == 6) // first hit
                {
                    // The player takes a 35-damage hit through its logic's TryApplyEnemyHit with
                    // perfect-dash triggering off. Both enemy shields are set directly to 300 and
                    // 700, each with a 0.11 s flash.
                    var hit = new PlayerHitEffect { Damage = 35f, CanTriggerPerfectDash = false };
                    director.Player.Logic.TryApplyEnemyHit(hit, Vector2.zero);
                    if (tankAgent != null) { tankAgent.Shield = 300f; tankAgent.HitFlashRemaining = 0.11f; }
                    if (heroAgent != null) { heroAgent.Shield = 700f; heroAgent.HitFlashRemaining = 0.11f; }
                    vfx?.PlayInkImpact(new Vector3(0f, baseY + 1.1f, 0.2f),
                        Vector3.forward, ArtBible.DoomCyan, 0.9f);
                }
                else if (frame > 6 && frame < 12)
                {
                    // The flash drops by one fixed 1/30 s step per frame and clamps at zero: 0.11
                    // becomes about 0.077 at frame 7, 0.043 at frame 8, 0.010 at frame 9, and 0
                    // from frame 10 on.
                    if (tankAgent != null) tankAgent.HitFlashRemaining = Mathf.Max(0f, tankAgent.HitFlashRemaining - 1f / 30f);
                    if (heroAgent != null) heroAgent.HitFlashRemaining = Mathf.Max(0f, heroAgent.HitFlashRemaining - 1f / 30f);
                }
                else if (frame == 12) // break -> SHATTER
                {
                    // At frame 12 a 400-damage hit lands on the player, both shields drop to zero
                    // and the flashes restart at 0.11. Each agent also gets a shatter effect at
                    // its own ground point, scaled 1.6 for the tank and 2.8 for the hero.
                    var hit = new PlayerHitEffect { Damage = 400f, CanTriggerPerfectDash = false };
                    director.Player.Logic.TryApplyEnemyHit(hit, Vector2.zero);
                    if (tankAgent != null) { tankAgent.Shield = 0f; tankAgent.HitFlashRemaining = 0.11f;
                        // Agent positions are 2D: x maps to world X, y maps to world Z, and the
                        // height comes from SampleY at that point. Every agent-based VFX position
                        // in this method uses the same conversion.
                        vfx?.PlayShieldShatter(new Vector3(tankAgent.Position.x, SampleY(mapData, tankAgent.Position), tankAgent.Position.y), 1.6f, tankAgent.Def.Theme); }
                    if (heroAgent != null) { heroAgent.Shield = 0f; heroAgent.HitFlashRemaining = 0.11f;
                        vfx?.PlayShieldShatter(new Vector3(heroAgent.Position.x, SampleY(mapData, heroAgent.Position), heroAgent.Position.y), 2.8f, heroAgent.Def.Theme); }
                }
                else if (frame > 12)
                {
                    // This is the same clamped 1/30 decay as frames 7 to 11, so the frame-12 flash
                    // reaches 0 by frame 16.
                    if (tankAgent != null) tankAgent.HitFlashRemaining = Mathf.Max(0f, tankAgent.HitFlashRemaining - 1f / 30f);
                    if (heroAgent != null) heroAgent.HitFlashRemaining = Mathf.Max(0f, heroAgent.HitFlashRemaining - 1f / 30f);
                }
                // Views are synced after the per-frame edits, so the captured frame reflects them.
                statusRig?.Sync(director.Player.Logic);
                SyncGameplayEnemyViews(Vector2.zero, ref ctx);
                yield return new WaitForEndOfFrame();
                // D4 pads the index to four digits, frame_0000 through frame_0023, so the files
                // sort in frame order.
                var nm = $"seq_A5_shield_hit_and_shatter/frame_{frame:D4}.png";
                CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, nm));
                files.Add(nm); seqFrameCount++;
            }

            // ---------------- B1: Vex aura close-up (Doom, then Doom + Overdrive) ----------------
            UnityEngine.Random.InitState(7201);
            ResetGameplayRun(Vector2.zero, ref ctx);
            ApplyGameplayAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            PlaceGameplayPlayer(Vector2.zero, 195f, false, true, false, ref ctx);
            // The two B1 stills differ only in the last PlaceGameplayPlayer flag: false here, true
            // for the Overdrive still.
            for (int i = 0; i < 18; i++) { statusRig?.Sync(director.Player.Logic); yield return null; }
            ApplyFocusPointCamera(cam, new Vector3(0f, baseY + 1f, 0f), 25f, 18f, 5.4f, 34f);
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "B1_VexAuras_Doom_Close_Day.png"));
            files.Add("stills/B1_VexAuras_Doom_Close_Day.png"); stillCount++;

            // The second B1 still is reseeded but not reset. The player is placed again at the
            // origin with the last flag set, and the camera from the Doom still is reused.
            UnityEngine.Random.InitState(7202);
            PlaceGameplayPlayer(Vector2.zero, 195f, false, true, true, ref ctx);
            for (int i = 0; i < 18; i++) { statusRig?.Sync(director.Player.Logic); yield return null; }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "B1_VexAuras_Overdrive_Close_Day.png"));
            files.Add("stills/B1_VexAuras_Overdrive_Close_Day.png"); stillCount++;

            // ---------------- B2: boss + elite auras across Day / Dusk / Night / Rain ----------------
            UnityEngine.Random.InitState(7203);
            // No atmosphere call follows this reset, because the sweep below sets the atmosphere
            // before each of its four captures.
            ResetGameplayRun(Vector2.zero, ref ctx);
            PlaceGameplayPlayer(new Vector2(-0.5f, -3.4f), 195f, false, true, true, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossBaronNashor, new Vector2(-4.8f, 3.2f), new Vector2(0.3f, -1f), EliteModifier.None, 0f, 0f, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.LegionNestGrand, new Vector2(4.4f, 3.6f), new Vector2(-0.3f, -1f), EliteModifier.None, 0f, 0f, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossVoidApex35, new Vector2(-3.8f, -1.5f), new Vector2(0.2f, -1f), EliteModifier.Bulwark, 0f, 0f, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossVoidTitan, new Vector2(-0.2f, 0.8f), new Vector2(0f, -1f), EliteModifier.Empowered, 0f, 0f, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.GrandEntry, new Vector2(3.8f, -1.8f), new Vector2(-0.2f, -1f), EliteModifier.Overdrive, 0f, 0f, ref ctx);
            // All five enemies spawn before these frames, and the camera then stays put through
            // the whole sweep, so the four stills differ only in atmosphere.
            for (int i = 0; i < 16; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
            ApplyFocusPointCamera(cam, new Vector3(0f, baseY + 0.8f, 0.5f), 45f, 15f, 20.5f, 38f);
            // Each entry is label, first ApplyGameplayAtmosphere argument, weather kind and third argument.
            // Only Rain uses a non-zero third value.
            var statusSweep = new[] { ("Day", 0.42f, RiftWeatherKind.Clear, 0f), ("Dusk", 0.76f, RiftWeatherKind.Clear, 0f),
                                      ("Night", 0.92f, RiftWeatherKind.Clear, 0f), ("Rain", 0.55f, RiftWeatherKind.LightRain, 0.92f) };
            // Four passes of four frames each. The still name is built from the label, giving
            // B2_BossEliteAuras_Day.png, then Dusk, Night and Rain.
            for (int si = 0; si < statusSweep.Length; si++)
            {
                var sw = statusSweep[si];
                ApplyGameplayAtmosphere(sw.Item2, sw.Item3, sw.Item4, Vector2.zero, ref ctx);
                for (int i = 0; i < 4; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
                yield return new WaitForEndOfFrame();
                var nmB2 = "B2_BossEliteAuras_" + sw.Item1 + ".png";
                CaptureFramebufferPng(Path.Combine(stillsDir, nmB2));
                files.Add("stills/" + nmB2); stillCount++;
            }

            // ---------------- B3: 24-frame auras in motion ----------------
            UnityEngine.Random.InitState(7204);
            // The returned path is not kept. The frame paths below are built from the output
            // directory and a relative name.
            Directory.CreateDirectory(Path.Combine(_cfg.OutputDir, "seq_B3_auras_in_motion"));
            ResetGameplayRun(Vector2.zero, ref ctx);
            ApplyGameplayAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            // The player starts at the first point of its B3 path, so frame 0 matches the staged
            // pose.
            PlaceGameplayPlayer(new Vector2(-4.5f, -2f), 75f, false, true, true, ref ctx);
            // Three of these four agents are moved along straight paths in the loop. The Baron
            // keeps its spawn position and only toggles burrowing.
            var voidApexLoop = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossVoidApex35, new Vector2(-4.8f, 1.8f), Vector2.right, EliteModifier.Bulwark, 0f, 0f, ref ctx);
            var voidTitanLoop = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossVoidTitan, new Vector2(-2.2f, 3f), Vector2.right, EliteModifier.Empowered, 0f, 0f, ref ctx);
            var jungleBeastLoop = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossBeastJungle, new Vector2(-1.2f, -2.8f), Vector2.right, EliteModifier.Overdrive, 0f, 0f, ref ctx);
            var baronLoop = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossBaronNashor, new Vector2(2.8f, 0.5f), new Vector2(-1f, -0.2f), EliteModifier.Empowered, 0f, 0f, ref ctx);
            for (int i = 0; i < 8; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
            // One fixed camera frames the whole motion, so all movement across the frame comes
            // from the interpolated positions.
            ApplyFocusPointCamera(cam, new Vector3(0f, baseY + 0.5f, 0.2f), 46f, 15f, 19.5f, 38f);
            for (int frame = 0; frame < 24; frame++)
            {
                // Dividing by 23 rather than 24 makes u run from exactly 0 at frame 0 to exactly 1
                // at frame 23, so both endpoints of every path appear in the sequence.
                float u = frame / 23f;
                // At frame 10, u = 10/23 ≈ 0.435, so the player sits at about (-4.5 + 8.7·0.435,
                // -2 + 2.8·0.435) ≈ (-0.72, -0.78).
                var playerPosLoop = Vector2.Lerp(new Vector2(-4.5f, -2f), new Vector2(4.2f, 0.8f), u);
                // Because the player component is disabled, its transform is written directly each
                // frame, using the ground height from SampleY and a fixed 72° yaw. Contact-shadow
                // grounding and the locomotion animation are then refreshed by hand.
                director.Player.transform.position = new Vector3(playerPosLoop.x, SampleY(mapData, playerPosLoop), playerPosLoop.y);
                director.Player.transform.rotation = Quaternion.Euler(0f, 72f, 0f);
                director.Player.UpdateContactShadowGrounding();
                director.Player.AnimDriver?.UpdateLocomotion(1f, true);
                statusRig?.Sync(director.Player.Logic);
                // Each agent's Position follows a straight lerp on the same u as the player, so
                // all movers stay in step. MoveSpeedCurrent is rewritten every frame with a fixed
                // value per agent.
                if (voidApexLoop != null) { voidApexLoop.Position = Vector2.Lerp(new Vector2(-4.8f, 1.8f), new Vector2(3.8f, 3.2f), u); voidApexLoop.MoveSpeedCurrent = 6.2f; }
                if (voidTitanLoop != null) { voidTitanLoop.Position = Vector2.Lerp(new Vector2(-2.2f, 3f), new Vector2(5.2f, 1.6f), u); voidTitanLoop.MoveSpeedCurrent = 5.8f; }
                if (jungleBeastLoop != null) { jungleBeastLoop.Position = Vector2.Lerp(new Vector2(-1.2f, -2.8f), new Vector2(4.5f, -1.6f), u); jungleBeastLoop.MoveSpeedCurrent = 5.5f; }
                if (baronLoop != null)
                {
                    // The Baron is burrowed for frames 9 to 16 inclusive, eight of the 24 frames.
                    baronLoop.IsBurrowed = frame >= 9 && frame <= 16;
                    baronLoop.MoveSpeedCurrent = 3.5f;
                }
                // Enemy views are synced against the live player position here, not the origin
                // used by the still scenes.
                SyncGameplayEnemyViews(playerPosLoop, ref ctx);
                // Fog of war is forced to refresh at the player's position only on frames 0, 4, 8,
                // 12, 16 and 20, six of the 24.
                if (fow != null && frame % 4 == 0) fow.ForceUpdateNow(playerPosLoop);
                yield return new WaitForEndOfFrame();
                var nm = $"seq_B3_auras_in_motion/frame_{frame:D4}.png";
                CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, nm));
                files.Add(nm); seqFrameCount++;
            }

            // ---------------- C1: chain arcs + gloom sigil ----------------
            UnityEngine.Random.InitState(7301);
            ResetGameplayRun(Vector2.zero, ref ctx);
            ApplyGameplayAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            PlaceGameplayPlayer(new Vector2(-4f, -1.6f), 62f, false, true, false, ref ctx);
            // All four agents are kept because the chain arcs below run between their positions.
            // The effects play only when the pool manager and all four agents exist; otherwise the
            // still is captured without them.
            var witch = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.MiniBossVelKoz, new Vector2(-1.2f, -0.4f), new Vector2(-1f, -0.4f), EliteModifier.None, 0f, 4f, ref ctx);
            var swarmer = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossVoidApex35, new Vector2(1.4f, 0.8f), new Vector2(-1f, -0.4f), EliteModifier.None, 0f, 4f, ref ctx);
            var horde = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.ScuttlerScrounger, new Vector2(3.6f, -0.7f), new Vector2(-1f, 0.2f), EliteModifier.None, 0f, 4f, ref ctx);
            var sigil = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossBeastJungle, new Vector2(2.2f, 3f), new Vector2(-0.6f, -1f), EliteModifier.None, 0f, 4f, ref ctx);
            for (int i = 0; i < 8; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
            if (vfx != null && witch != null && swarmer != null && horde != null && sigil != null)
            {
                var witchPos = new Vector3(witch.Position.x, SampleY(mapData, witch.Position), witch.Position.y);
                var swarmerPos = new Vector3(swarmer.Position.x, SampleY(mapData, swarmer.Position), swarmer.Position.y);
                var hordePos = new Vector3(horde.Position.x, SampleY(mapData, horde.Position), horde.Position.y);
                var sigilPos = new Vector3(sigil.Position.x, SampleY(mapData, sigil.Position), sigil.Position.y);
                // The arcs link the witch to the swarmer, then the swarmer to both the horde and
                // the sigil, so the swarmer is the shared end of all three.
                vfx.PlayChainArc(witchPos, swarmerPos, ArtBible.GloomMagenta);
                vfx.PlayChainArc(swarmerPos, hordePos, ArtBible.DoomCyan);
                vfx.PlayChainArc(swarmerPos, sigilPos, ArtBible.GloomMagenta);
                vfx.PlayVfx(MellaLix.VFX.VfxKind.GloomPop, witchPos, 1.15f);
                // The impact points along the normalized direction from the witch to the swarmer
                // and sits 0.7 units above the swarmer's ground point.
                vfx.PlayInkImpact(swarmerPos + Vector3.up * 0.7f, (swarmerPos - witchPos).normalized, ArtBible.GloomMagenta, 1.25f);
            }
            // Only two frames pass between starting the effects and the capture, so the still
            // shows them just after they begin.
            for (int i = 0; i < 2; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
            ApplyFocusPointCamera(cam, new Vector3(0.4f, baseY + 0.9f, 0.4f), 38f, 16f, 13.5f, 36f);
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "C1_ChainArcs_And_GloomSigil_Day.png"));
            files.Add("stills/C1_ChainArcs_And_GloomSigil_Day.png"); stillCount++;

            // ---------------- C2: void pool/crater/flash/shockwave + themed impact, Day+Night ----------------
            foreach (var nightPass in new[] { false, true })
            {
                // Reseeding with the same value on both passes keeps the Day and Night stills laid
                // out alike. Only the atmosphere value differs between them.
                UnityEngine.Random.InitState(7302); // stable explosion composition
                ResetGameplayRun(Vector2.zero, ref ctx);
                ApplyGameplayAtmosphere(nightPass ? 0.92f : 0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
                PlaceGameplayPlayer(new Vector2(-2.6f, -1.8f), 50f, true, false, false, ref ctx);
                SpawnPlacementCheckedLanePressure(EnemyArchetypeId.MiniBossVelKoz, new Vector2(1.8f, 1.4f), new Vector2(-1f, -0.7f),
                    EliteModifier.None, 0f, 3f, ref ctx);
                SpawnPlacementCheckedLanePressure(EnemyArchetypeId.ScuttlerScrounger, new Vector2(3.6f, 0.4f), new Vector2(-1f, -0.2f),
                    EliteModifier.None, 0f, 3f, ref ctx);
                for (int i = 0; i < 8; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
                if (vfx != null)
                {
                    // The pool, crater and themed impact use fixed world points, each at the
                    // ground height sampled there, and the crater sits on the player's placement
                    // point. The flash and shockwave use the player's live transform.
                    var poolPos = new Vector3(2.2f, SampleY(mapData, new Vector2(2.2f, 1.4f)), 1.4f);
                    var playerPos = director.Player.transform.position;
                    vfx.SpawnVoidPool(poolPos, 4.4f, ArtBible.GloomMagenta, 2.0f);
                    vfx.SpawnVoidCrater(new Vector3(-2.6f, SampleY(mapData, new Vector2(-2.6f, -1.8f)), -1.8f), 2.8f, ArtBible.DoomCyan, 2.0f);
                    vfx.PlayVoidFlash(playerPos, 1.05f);
                    vfx.SpawnDualShockwave(playerPos + Vector3.up * 0.12f, 4.2f, ArtBible.DoomCyan);
                    vfx.PlayThemedImpact(new Vector3(3.6f, SampleY(mapData, new Vector2(3.6f, 0.4f)), 0.4f), 1.15f, MellaLix.Core.EnemyVfxTheme.ChaosFire);
                }
                for (int i = 0; i < 4; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
                ApplyFocusPointCamera(cam, new Vector3(0.4f, baseY + 0.5f, 0.2f), 48f, 15f, 17.5f, 38f);
                yield return new WaitForEndOfFrame();
                // The first pass writes C2_VexSpells_E_W_Shockwave_Day.png and the second the
                // Night version.
                var nmC2 = $"C2_VexSpells_E_W_Shockwave_{(nightPass ? "Night" : "Day")}.png";
                CaptureFramebufferPng(Path.Combine(stillsDir, nmC2));
                files.Add("stills/" + nmC2); stillCount++;
            }

            // ---------------- C3: blast (Q) real leap + R2 trail, 28 frames ----------------
            UnityEngine.Random.InitState(7303);
            Directory.CreateDirectory(Path.Combine(_cfg.OutputDir, "seq_C3_blast_leap_and_r2_trail"));
            ResetGameplayRun(Vector2.zero, ref ctx);
            ApplyGameplayAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            // The player component is enabled only for this sequence so the blast leap triggered
            // below can play out. It is switched off again right after the 28 frames.
            director.Player.enabled = true;
            PlaceGameplayPlayer(new Vector2(-4.2f, -3.2f), 45f, false, false, false, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.MiniBossVelKoz, new Vector2(4.5f, 3.6f), new Vector2(-1f, -1f), EliteModifier.None, 0f, 4f, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.ScuttlerScrounger, new Vector2(5.8f, 2.2f), new Vector2(-1f, -0.6f), EliteModifier.None, 0f, 4f, ref ctx);
            SyncGameplayEnemyViews(Vector2.zero, ref ctx);
            // Each flag lets its spell branch run at most once across the 28 frames.
            bool r2Performed = false, rPerformed = false;
            // Frame 1 starts the leap, and frame 14 moves the player and casts spell slot 3. From
            // frame 18 on, the first frame on which CanRecastR is true casts slot 3 again.
            for (int frame = 0; frame < 28; frame++)
            {
                if (frame == 1)
                {
                    // The leap target lies 1.2 units back along both world X and world Z from the
                    // player's current position.
                    var blastTarget = director.Player.transform.position - new Vector3(1.2f, 0f, 1.2f);
                    director.Player.TriggerBlastLeap(blastTarget);
                }
                else if (frame == 14 && !r2Performed)
                {
                    // Reposition the player, then spend a real R2 Voidstep.
                    var rt = new Vector2(-4.8f, -3.6f);
                    director.Player.transform.position = new Vector3(rt.x, SampleY(mapData, rt), rt.y);
                    // The player is moved before the cast, so R2 starts from (-4.8, -3.6) and not
                    // from wherever the leap ended. Setting r2Performed keeps this branch to a
                    // single run.
                    director.Player.Logic.TryCastSpell(3, new Vector2(9.5f, 7.2f), out _);
                    r2Performed = true;
                }
                else if (frame >= 18 && !rPerformed && director.Player.Logic.CanRecastR)
                {
                    // The recast uses the same slot and target as the first cast. If CanRecastR is
                    // never true by frame 27, no recast happens and rPerformed stays false.
                    director.Player.Logic.TryCastSpell(3, new Vector2(9.5f, 7.2f), out _);
                    rPerformed = true;
                }

                statusRig?.Sync(director.Player.Logic);
                // The player's live XZ position is read every frame, after any moves. It drives
                // the enemy sync, the camera bookmark and the fog refresh, so the view follows the
                // leap.
                var livePos = new Vector2(director.Player.transform.position.x, director.Player.transform.position.z);
                SyncGameplayEnemyViews(livePos, ref ctx);
                // Unlike the stills, this sequence rebuilds a bookmark camera every frame, focused
                // on the live position with fixed pitch, yaw, distance and field of view.
                var cb = new CameraBookmark { FocusXZ = livePos, PitchDeg = 46f, YawDeg = 15f, Distance = 17.5f, FovDeg = 38f };
                ApplyBookmarkCamera(cam, cb, mapData);
                if (fow != null) fow.ForceUpdateNow(livePos);
                yield return new WaitForEndOfFrame();
                var nm = $"seq_C3_blast_leap_and_r2_trail/frame_{frame:D4}.png";
                CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, nm));
                files.Add(nm); seqFrameCount++;
            }
            // The player component is disabled again so later scenes are staged by manual
            // placement only.
            director.Player.enabled = false;
            // These stay 0 unless the D1 Day pass reads a valid counter. They are reported in the
            // metadata and in the final log line.
            double drawsD1 = 0, setPassD1 = 0, batchesD1 = 0, trianglesD1 = 0;

            // ---------------- D1: mid-lane combat (Day + Night); perf proxy read on the Day pass ----------------
            using (ProfilerRecorder drawsRec = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default))
            using (ProfilerRecorder setPassRec = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.Default))
            using (ProfilerRecorder batchesRec = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count", 1, ProfilerRecorderOptions.Default))
            using (ProfilerRecorder trianglesRec = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default))
            {
                // The four recorders are started once around both passes and are disposed when the
                // using blocks end. The loop variable picks the pass: 0 is Day and 1 is Night,
                // both built from the same seed and layout.
                for (int frame = 0; frame < 2; frame++)
                {
                    UnityEngine.Random.InitState(7401);
                    ResetGameplayRun(Vector2.zero, ref ctx);
                    var nightPass = (frame == 1);
                    ApplyGameplayAtmosphere(nightPass ? 0.92f : 0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
                    PlaceGameplayPlayer(new Vector2(-1.2f, -1.6f), 42f, true, true, false, ref ctx);
                    var lunger = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.TitanKnight, new Vector2(2.8f, 0.2f), new Vector2(-1f, -0.4f), EliteModifier.None, 600f, 0f, ref ctx);
                    var viper = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossVoidApex35, new Vector2(-3.6f, 2.2f),
                        new Vector2(0.5f, -1f), EliteModifier.Bulwark, 0f, 4f, ref ctx);
                    var witchD1 = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossBeastJungle, new Vector2(0.8f, 3.2f),
                        new Vector2(-0.3f, -1f), EliteModifier.Empowered, 0f, 4f, ref ctx);
                    var grunt = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.MiniBossVelKoz, new Vector2(-2.4f, 0.8f), new Vector2(0.4f, -1f), EliteModifier.None, 0f, 4f, ref ctx);
                    SpawnPlacementCheckedLanePressure(EnemyArchetypeId.ScuttlerScrounger, new Vector2(4.4f, 2.6f), new Vector2(-1f, -0.7f),
                        EliteModifier.Overdrive, 350f, 0f, ref ctx);
                    // Twelve settling frames come first, then the effects, then three more frames
                    // before the capture.
                    for (int i = 0; i < 12; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
                    // As in C1, the effects play only when the pool manager and all four kept
                    // agents exist. The fifth spawn is not kept and takes part in none of them.
                    if (vfx != null && grunt != null && witchD1 != null && viper != null && lunger != null)
                    {
                        var p1 = new Vector3(grunt.Position.x, SampleY(mapData, grunt.Position), grunt.Position.y);
                        var p2 = new Vector3(witchD1.Position.x, SampleY(mapData, witchD1.Position), witchD1.Position.y);
                        var p3 = new Vector3(viper.Position.x, SampleY(mapData, viper.Position), viper.Position.y);
                        var p4 = new Vector3(lunger.Position.x, SampleY(mapData, lunger.Position), lunger.Position.y);
                        vfx.SpawnVoidPool(new Vector3(0.6f, SampleY(mapData, new Vector2(0.6f, 2.4f)), 2.4f), 3.6f, ArtBible.GloomMagenta, 2.0f);
                        vfx.PlayChainArc(p1, p2, ArtBible.GloomMagenta);
                        vfx.PlayChainArc(p2, p3, ArtBible.DoomCyan);
                        vfx.SpawnDualShockwave(director.Player.transform.position + Vector3.up * 0.12f, 4f, ArtBible.DoomCyan);
                        vfx.PlayInkImpact(p4 + Vector3.up * 0.9f, Vector3.right, ArtBible.ShadowPurple, 1.15f);
                        vfx.PlaySlashArc(director.Player.transform.position, new Vector3(0.65f, 0f, 0.75f), 1.35f, ArtBible.DoomCyan, false, 3);
                    }
                    for (int i = 0; i < 3; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(Vector2.zero, ref ctx); yield return null; }
                    ApplyFocusPointCamera(cam, new Vector3(0.2f, baseY + 0.4f, 0.8f), 56f, 15f, 22f, 38f);
                    yield return new WaitForEndOfFrame();
                    // The counters are read after the Day pass's end-of-frame wait, and the Night
                    // pass leaves those values untouched.
                    if (!nightPass)
                    {
                        // A recorder whose counter cannot be recorded reports Valid as false, and
                        // 0 is stored instead. LastValue is the newest sample this single-slot
                        // recorder holds at this point.
                        drawsD1 = drawsRec.Valid ? (double)drawsRec.LastValue : 0;
                        setPassD1 = setPassRec.Valid ? (double)setPassRec.LastValue : 0;
                        batchesD1 = batchesRec.Valid ? (double)batchesRec.LastValue : 0;
                        trianglesD1 = trianglesRec.Valid ? (double)trianglesRec.LastValue : 0;
                    }
                    var nm = nightPass ? "D1_MidLane_MultiEnemy_Combat_Night.png" : "D1_MidLane_MultiEnemy_Combat_Day.png";
                    CaptureFramebufferPng(Path.Combine(stillsDir, nm));
                    files.Add("stills/" + nm); stillCount++;
                }
            }

            // ---------------- D2: jungle combat (camp + player), Dusk ----------------
            UnityEngine.Random.InitState(7402);
            // ResolveNearestWalkable takes a target point and a radius. The camp center is
            // resolved first, and every other D2 point is an offset from that resolved center, so
            // the layout keeps its shape wherever the center lands.
            var campCenter = mapData.ResolveNearestWalkable(new Vector2(-13.8f, 13f), 1f);
            var playerPosD2 = mapData.ResolveNearestWalkable(campCenter + new Vector2(-1.6f, -2f), 0.7f);
            var campPos = mapData.ResolveNearestWalkable(campCenter + new Vector2(1.8f, 1.2f), 1.2f);
            var nearA = mapData.ResolveNearestWalkable(campCenter + new Vector2(-0.6f, 1.8f), 0.7f);
            var nearB = mapData.ResolveNearestWalkable(campCenter + new Vector2(2.8f, -1f), 0.7f);
            var nearC = mapData.ResolveNearestWalkable(campCenter + new Vector2(-3.2f, 0.6f), 0.9f);

            // The reset and the atmosphere take points in the camp area instead of the origin,
            // because this scene lies far from the map center.
            ResetGameplayRun(playerPosD2, ref ctx);
            ApplyGameplayAtmosphere(0.76f, RiftWeatherKind.Clear, 0f, campCenter, ref ctx);
            PlaceGameplayPlayer(playerPosD2, 45f, true, true, false, ref ctx);
            // Each spawn faces the player: its direction is the normalized vector from the spawn
            // point to the player's point.
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.GrandEntry, campPos, (playerPosD2 - campPos).normalized, EliteModifier.Overdrive, 550f, 0f, ref ctx);
            var campA = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.JungleStalker, nearA, (playerPosD2 - nearA).normalized, EliteModifier.None, 0f, 4f, ref ctx);
            var campB = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.JungleStalker, nearB, (playerPosD2 - nearB).normalized, EliteModifier.Bulwark, 0f, 4f, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BlackShovel, nearC, (playerPosD2 - nearC).normalized, EliteModifier.None, 0f, 4f, ref ctx);

            for (int i = 0; i < 12; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(playerPosD2, ref ctx); yield return null; }
            if (vfx != null && campA != null && campB != null)
            {
                var posA = new Vector3(campA.Position.x, SampleY(mapData, campA.Position), campA.Position.y);
                var posB = new Vector3(campB.Position.x, SampleY(mapData, campB.Position), campB.Position.y);
                vfx.PlayChainArc(posA, posB, ArtBible.GloomMagenta);
                vfx.PlayInkImpact(posA + Vector3.up * 0.6f, Vector3.forward, ArtBible.DoomCyan, 1.15f);
                vfx.SpawnVoidPool(new Vector3(campPos.x, SampleY(mapData, campPos), campPos.y), 3.1f, ArtBible.DoomCyan, 2.0f);
            }
            for (int i = 0; i < 3; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(playerPosD2, ref ctx); yield return null; }
            // The focus height is sampled at the camp center rather than taken from baseY, which
            // was sampled at the origin.
            ApplyFocusPointCamera(cam, new Vector3(campCenter.x, SampleY(mapData, campCenter) + 0.5f, campCenter.y), 52f, 18f, 19.5f, 38f);
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "D2_Jungle_Combat_Dusk.png"));
            files.Add("stills/D2_Jungle_Combat_Dusk.png"); stillCount++;

            // ---------------- D3: boss encounter, Night ----------------
            UnityEngine.Random.InitState(7403);
            // The boss scene follows the D2 pattern: a center resolved within a 2.2 radius, and
            // every other point resolved around offsets from it.
            var bossCenter = mapData.ResolveNearestWalkable(new Vector2(-42.5f, 52f), 2.2f);
            var playerPosD3 = mapData.ResolveNearestWalkable(bossCenter + new Vector2(3.6f, -4.4f), 0.7f);
            var swarmPosA = mapData.ResolveNearestWalkable(bossCenter + new Vector2(-2.6f, -3.2f), 0.6f);
            var swarmPosB = mapData.ResolveNearestWalkable(bossCenter + new Vector2(0.8f, -4.6f), 0.6f);
            var swarmPosC = mapData.ResolveNearestWalkable(bossCenter + new Vector2(4.2f, -1.2f), 0.6f);

            ResetGameplayRun(playerPosD3, ref ctx);
            ApplyGameplayAtmosphere(0.92f, RiftWeatherKind.Clear, 0f, bossCenter, ref ctx);
            PlaceGameplayPlayer(playerPosD3, 320f, false, true, true, ref ctx);
            SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BossBaronNashor, bossCenter, (playerPosD3 - bossCenter).normalized, EliteModifier.None, 1600f, 0f, ref ctx);
            var swarmA = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BasicSwarmer, swarmPosA, (playerPosD3 - swarmPosA).normalized, EliteModifier.None, 0f, 4f, ref ctx);
            var swarmB = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BasicSwarmer, swarmPosB, (playerPosD3 - swarmPosB).normalized, EliteModifier.None, 0f, 4f, ref ctx);
            var swarmC = SpawnPlacementCheckedLanePressure(EnemyArchetypeId.BasicSwarmer, swarmPosC, (playerPosD3 - swarmPosC).normalized, EliteModifier.Empowered, 0f, 4f, ref ctx);

            for (int i = 0; i < 14; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(playerPosD3, ref ctx); yield return null; }
            if (vfx != null && swarmA != null && swarmB != null && swarmC != null)
            {
                var posA = new Vector3(swarmA.Position.x, SampleY(mapData, swarmA.Position), swarmA.Position.y);
                var posB = new Vector3(swarmB.Position.x, SampleY(mapData, swarmB.Position), swarmB.Position.y);
                var posC = new Vector3(swarmC.Position.x, SampleY(mapData, swarmC.Position), swarmC.Position.y);
                vfx.SpawnVoidPool(new Vector3(swarmPosB.x, SampleY(mapData, swarmPosB), swarmPosB.y), 3.4f, ArtBible.GloomMagenta, 2.0f);
                vfx.PlayChainArc(posA, posB, ArtBible.GloomMagenta);
                vfx.PlayChainArc(posB, posC, ArtBible.DoomCyan);
                vfx.PlayThemedImpact(new Vector3(bossCenter.x, SampleY(mapData, bossCenter), bossCenter.y) + new Vector3(1.5f, 0f, -1.8f), 1.35f, MellaLix.Core.EnemyVfxTheme.ChaosFire);
            }
            for (int i = 0; i < 3; i++) { statusRig?.Sync(director.Player.Logic); SyncGameplayEnemyViews(playerPosD3, ref ctx); yield return null; }
            // A lerp factor of 0.35 puts the focus about a third of the way from the boss to the
            // player. If the player resolves exactly at its offset, a boss at (0, 0) and a player
            // at (3.6, -4.4) give (1.26, -1.54).
            var focusD3 = Vector2.Lerp(bossCenter, playerPosD3, 0.35f);
            ApplyFocusPointCamera(cam, new Vector3(focusD3.x, SampleY(mapData, focusD3) + 1.4f, focusD3.y), 48f, 16f, 20.5f, 38f);
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "D3_Baron_Boss_Encounter_Night.png"));
            files.Add("stills/D3_Baron_Boss_Encounter_Night.png"); stillCount++;

            // ---------------- D4: Vex shadow combat close-up ----------------
            UnityEngine.Random.InitState(7404);
            // This is an origin close-up like A1, with a slash arc and an ink impact played along
            // the player's facing direction.
            ResetGameplayRun(Vector2.zero, ref ctx);
            ApplyGameplayAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            PlaceGameplayPlayer(Vector2.zero, 195f, true, true, false, ref ctx);
            for (int i = 0; i < 14; i++) { statusRig?.Sync(director.Player.Logic); yield return null; }
            if (vfx != null)
            {
                // The forward vector comes from the player's transform, so the arc and the impact
                // point 1.45 ahead and 0.85 up follow the yaw the player was placed with.
                var fwd = director.Player.transform.forward;
                vfx.PlaySlashArc(director.Player.transform.position, fwd, 1.3f, ArtBible.DoomCyan, false, 4);
                vfx.PlayInkImpact(director.Player.transform.position + fwd * 1.45f + Vector3.up * 0.85f, fwd, ArtBible.ShadowPurple, 1.05f);
            }
            for (int i = 0; i < 2; i++) { statusRig?.Sync(director.Player.Logic); yield return null; }
            ApplyFocusPointCamera(cam, new Vector3(0f, baseY + 1.05f, 0f), 26f, 18f, 6.2f, 34f);
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "D4_VexShadow_Combat_Close_Day.png"));
            files.Add("stills/D4_VexShadow_Combat_Close_Day.png"); stillCount++;

            // ---------------- Finish: meta ----------------
            Time.captureFramerate = 0;

            // Time.captureFramerate was set back to 0 just above, returning time to real-time
            // stepping before the file write. The metadata records the screen size, the SRP
            // batcher state, both capture counts, the four D1 counters and the relative paths in
            // capture order.
            var meta = new Phase7bShowcaseMetadata
            {
                stageTag = _cfg.StageTag,
                screenWidth = Screen.width,
                screenHeight = Screen.height,
                srpBatcherEnabled = UnityEngine.Rendering.GraphicsSettings.useScriptableRenderPipelineBatching,
                totalStillsCaptured = stillCount,
                totalSequenceFramesCaptured = seqFrameCount,
                combatSceneDrawCalls = drawsD1,
                combatSceneSetPassCalls = setPassD1,
                combatSceneBatches = batchesD1,
                combatSceneTriangles = trianglesD1,
                capturedFiles = files.ToArray()
            };
            var metaPath = Path.Combine(_cfg.OutputDir, "phase7b_showcase_meta.json");
            // JsonUtility.ToJson with true writes indented JSON, and WriteAllText replaces any
            // file already at this path.
            File.WriteAllText(metaPath, JsonUtility.ToJson(meta, true));
            // The log line reports the totals, the D1 counters and the metadata path under the
            // Phase7B tag.
            Debug.Log($"[Phase7B] Showcase COMPLETE '{_cfg.StageTag}': {stillCount} stills + {seqFrameCount} sequence frames | D1_Combat(Draws={drawsD1}, SetPass={setPassD1}, Batches={batchesD1}, Tris={trianglesD1}) -> {metaPath}");
        }
    }
}
