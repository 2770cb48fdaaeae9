/*
 * Renders a fixed, scripted list of showcase stills of the running game with its HUD. Each still
 * is written as a PNG under the output folder's "stills" directory, and the run ends with a JSON
 * metadata file and a summary log line. One coroutine first stops the simulation behaviours from
 * updating. For every shot it then reseeds Unity's random generator, restages the world through
 * capture helpers that all share one HudCaptureContext passed by ref, aims the camera, lets a few
 * frames render and grabs the framebuffer at end of frame. Shots run in a fixed order, and some
 * reuse the state left by the shot before. One combat shot also samples render counters and
 * per-frame GC allocation, while a configured single-shot name replaces the whole list with one
 * combat frame.
 */
using System;
using System.Collections;
using System.IO;
using MellaLix.Core;
using MellaLix.Horde;
using MellaLix.Player;
using MellaLix.UI;
using MellaLix.VFX;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        #region Phase 7C Showcase Runner

        /// <summary>
        /// Unity drives this coroutine: each yield null lets one frame run, and WaitForEndOfFrame
        /// comes before every capture so the grab happens after that frame has rendered. director,
        /// director.Horde and director.Player are used without null checks, while camRig, culler,
        /// hudCanvas and the UI objects found below are tested first.
        /// </summary>
        private IEnumerator RunPhase7cShowcaseCoroutine(
            ArenaGameDirector director,
            ArenaMapData mapData,
            RiftAtmosphereController atmo,
            RiftChunkCuller culler,
            RiftFogOfWarRenderer fow,
            Camera cam,
            CameraRigController camRig,
            GameObject hudCanvas)
        {
            ApplyTexFilterOverrideIfRequested();
            ApplyAaModeOverrideIfRequested(cam);
            // The layout override is global, so both normal exits (the single-shot break and the
            // end of the full run) set it back with SetOverride(null).
            UiPlatformProfile.SetOverride(_cfg.Phase7cMobileLayout ? UiLayoutMode.MobileTouch : UiLayoutMode.Desktop);

            if (hudCanvas != null)
                hudCanvas.SetActive(true);
            // FindObjectsInactive.Include lets these be found even on inactive objects; any of
            // them may still be null, and the later uses test for that.
            var hud = FindAnyObjectByType<GameplayHUD>(FindObjectsInactive.Include);
            var touchUi = FindAnyObjectByType<TouchControlsUI>(FindObjectsInactive.Include);
            var boonUi = FindAnyObjectByType<BoonSelectionUI>(FindObjectsInactive.Include);
            // Touch controls are shown only for the mobile layout, so desktop stills carry no
            // touch overlay.
            if (touchUi != null) touchUi.gameObject.SetActive(_cfg.Phase7cMobileLayout);
            if (boonUi != null) boonUi.Hide();

            // Suspend simulation/systems
            director.enabled = false;
            // Unity sends no Update calls to disabled behaviours, so the director, horde and
            // player stop advancing on their own and the scene changes only through the capture
            // helpers below.
            director.Horde.enabled = false;
            director.Player.enabled = false;
            if (director.BlastCones != null)
                director.BlastCones.enabled = false;
            if (camRig != null)
                camRig.enabled = false;
            if (culler != null)
                culler.enabled = false;

            // Turns on every renderer under the environment root, including those on inactive
            // children because the search passes true. Any renderer whose object name contains
            // "bk_distant_horizon", in any letter case, is left in whatever state it had. A
            // renderer on an inactive object stays unseen even when enabled.
            var envRoot = GameObject.Find("Environment_Rift");
            if (envRoot != null)
            {
                var renderers = envRoot.GetComponentsInChildren<Renderer>(true);
                foreach (var renderer in renderers)
                {
                    if (renderer == null)
                        continue;
                    if (renderer.gameObject.name.IndexOf("bk_distant_horizon", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    renderer.enabled = true;
                }
            }

            // Rebuilds normals on the scene's renderers once, before any shot, so every still is
            // drawn with the same crease-angle-weighted normals.
            GlbGeometricNormalBuilder.ApplyToAllSceneRenderers(
                GlbNormalReconstructionMode.CreaseAngleWeighted,
                60f, null, true);

            var vfx = FindAnyObjectByType<VfxPoolManager>();
            var statusRig = director.Player.GetComponent<VexStatusVfxRig>();
            var ambientLife = ResolveAmbientLifeSystem(atmo);
            // One context carries every object the capture helpers need. It goes by ref into each
            // helper, so whatever a helper stores in it is what the next helper and the next shot
            // see.
            var ctx = new HudCaptureContext { director = director, mapData = mapData, atmo = atmo, ambientLife = ambientLife, fow = fow, vfx = vfx, statusRig = statusRig, cam = cam, hud = hud, touchUi = touchUi, boonUi = boonUi };
            // Sets VFX quality level 3 for all shots, but only when a pool manager was found.
            if (vfx != null)
                vfx.ApplyVfxQuality(3);

            string stillsDir = Path.Combine(_cfg.OutputDir, "stills");
            // CreateDirectory does nothing if the folder already exists, so a rerun writes over
            // earlier stills that have the same names.
            Directory.CreateDirectory(stillsDir);

            // Entries use a fixed "stills/" prefix with a forward slash, independent of the
            // separator Path.Combine uses, so the metadata lists paths relative to the output
            // folder.
            var capturedFiles = new System.Collections.Generic.List<string>(32);
            int capturedCount = 0;
            // These stay 0 unless the A2 block fills them; the single-shot path never fills them
            // and leaves them out of its metadata.
            long drawCalls = 0;
            long setPassCalls = 0;
            long triangles = 0;
            double uiUpdateGcBytesPerFrame = 0;
            // Set only by the enemy-renderer count in the D5 shot.
            int forbiddenHiddenEnemyRenderersVisible = 0;

            // Optional single-shot: render exactly ONE showcase frame, write the PNG + its own
            // metadata JSON, then stop.
            if (!string.IsNullOrEmpty(_cfg.Phase7cSingleShot))
            {
                // A fixed seed before each shot makes any UnityEngine.Random calls made while
                // staging return the same sequence on every run.
                UnityEngine.Random.InitState(7399);
                StageCombatCapture(out var singleFocus, ref ctx);
                // Fourteen frames let the staged combat and HUD settle, and the run director's
                // values are pushed to the HUD on each of them.
                for (int f = 0; f < 14; f++)
                {
                    SyncCaptureHud(Vector2.zero, singleFocus, false, ref ctx);
                    ApplyRunDirectorHud(director, hud);
                    yield return null;
                }
                yield return new WaitForEndOfFrame();

                // The configured name is used both for the PNG and for the metadata file; for
                // example "hero" gives stills/hero.png and phase7c_meta_hero.json.
                string singlePath = Path.Combine(stillsDir, _cfg.Phase7cSingleShot + ".png");
                CaptureFramebufferPng(singlePath);
                capturedFiles.Add("stills/" + _cfg.Phase7cSingleShot + ".png");
                capturedCount++;

                var singleMeta = new Phase7cShowcaseMetadata
                {
                    stageTag = _cfg.StageTag,
                    screenWidth = Screen.width,
                    screenHeight = Screen.height,
                    mobileLayout = _cfg.Phase7cMobileLayout,
                    srpBatcherEnabled = GraphicsSettings.useScriptableRenderPipelineBatching,
                    totalStillsCaptured = capturedCount,
                    capturedFiles = capturedFiles.ToArray()
                };
                // The metadata goes in the output folder itself, beside the stills folder rather
                // than inside it.
                File.WriteAllText(Path.Combine(_cfg.OutputDir, "phase7c_meta_" + _cfg.Phase7cSingleShot + ".json"), JsonUtility.ToJson(singleMeta, true));

                UiPlatformProfile.SetOverride(null);
                // yield break ends the coroutine here, so none of the scripted shots run.
                yield break;
            }

            // Shot 1: A1_Hud_MidLane_Normal
            float sampleY_steady = SampleY(mapData, Vector2.zero);
            // Ground height at the map origin is sampled once (the line above) and reused by later
            // shots framed on the origin: B1 adds 0.4 to it and C1 uses it unchanged.
            UnityEngine.Random.InitState(7301);
            ResetCaptureRun(Vector2.zero, ref ctx);
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            // Xp and Inventory are reset before the 350 gold is added, so the gold lands on a
            // freshly reset inventory.
            director.Xp.Reset();
            director.Inventory.Reset();
            director.Inventory.AddGold(350);
            PlaceCapturePlayer(Vector2.zero, 200f, false, 0.35f, 0, false, ref ctx);
            // Each direction vector points roughly back toward the origin, where the player
            // stands. For example, the minion at (-4.1, 2.2) gets (1, -0.5), close to the
            // direction (4.1, -2.2) toward the origin.
            SpawnCaptureEnemy(EnemyArchetypeId.Definitive, new Vector2(0.8f, 5.2f), Vector2.down, EliteModifier.None, 1f, 340f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.MeleeMinion, new Vector2(-4.1f, 2.2f), new Vector2(1f, -0.5f), EliteModifier.None, 1f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.MeleeMinion, new Vector2(3.8f, 1.2f), new Vector2(-1f, -0.3f), EliteModifier.None, 1f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.Platoon, new Vector2(-4.5f, -3.5f), new Vector2(0.8f, 0.7f), EliteModifier.None, 1f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.Platoon, new Vector2(4.2f, 4.1f), new Vector2(-0.7f, -0.8f), EliteModifier.None, 1f, -1f, 0f, ref ctx);
            ApplyFocusPointCamera(cam, new Vector3(0f, sampleY_steady, 0f), 56f, 15f, 22f, 38f);
            hud?.ShowMilestone("WAVE 1");

            // Ten frames pass before the capture, and no focus target is passed to the HUD sync.
            for (int f = 0; f < 10; f++)
            {
                SyncCaptureHud(Vector2.zero, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();

            CaptureFramebufferPng(Path.Combine(stillsDir, "A1_Hud_MidLane_Normal.png"));
            capturedFiles.Add("stills/A1_Hud_MidLane_Normal.png");
            capturedCount++;

            // Shot 2a & 2b: A2_Hud_ActiveCombat_Boss & E1_Resp_2560x1600_Desktop
            UnityEngine.Random.InitState(7302);
            // StageCombatCapture builds the combat scene and hands back the focus target that
            // every following HUD sync passes on. The 16 warm-up frames run before profiling
            // starts, so setup frames stay out of the numbers.
            StageCombatCapture(out var combatFocus, ref ctx);
            for (int f = 0; f < 16; f++)
            {
                SyncCaptureHud(Vector2.zero, combatFocus, false, ref ctx);
                yield return null;
            }

            // Each recorder holds only one sample (capacity 1), so LastValue after the loop is the
            // count from the last profiled frame, not a total. Leaving the using block disposes
            // all four recorders before the capture.
            using (var drawRec = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default))
            using (var spRec = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.Default))
            using (var triRec = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default))
            using (var gcRec = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default))
            {
                double uiFrameGcSum = 0;

                for (int f = 0; f < 20; f++)
                {
                    SyncCaptureHud(Vector2.zero, combatFocus, false, ref ctx);
                    yield return null;
                    // The value is read after the yield, so it belongs to a frame that has just
                    // run; a frame where the GC recorder is not valid adds nothing.
                    if (gcRec.Valid) uiFrameGcSum += gcRec.LastValue;
                }

                // A counter whose recorder is not valid is stored as 0 in the metadata.
                drawCalls = drawRec.Valid ? drawRec.LastValue : 0;
                setPassCalls = spRec.Valid ? spRec.LastValue : 0;
                triangles = triRec.Valid ? triRec.LastValue : 0;
                // The sum is always divided by 20, so frames skipped as invalid still count as
                // zero. For example, a 4,000-byte sum gives 200 bytes per frame.
                uiUpdateGcBytesPerFrame = uiFrameGcSum / 20.0;
            }

            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "A2_Hud_ActiveCombat_Boss.png"));
            capturedFiles.Add("stills/A2_Hud_ActiveCombat_Boss.png");
            capturedCount++;

            // This write follows A2 with no yield between them, so both files come from the same
            // end-of-frame point.
            CaptureFramebufferPng(Path.Combine(stillsDir, "E1_Resp_2560x1600_Desktop.png"));
            capturedFiles.Add("stills/E1_Resp_2560x1600_Desktop.png");
            capturedCount++;

            // Shot 3: A3_Hud_VexMoving_Jungle
            UnityEngine.Random.InitState(7303);
            var vexJunglePos = new Vector2(-19.5f, 16.5f);
            // The run is reset around (-6, 6), while the player goes to the jungle point. Fog is
            // then reset twice, around (-13, 11) and around the jungle position, before staging.
            ResetCaptureRun(new Vector2(-6f, 6f), ref ctx);
            ResetCaptureFow(new Vector2(-13f, 11f), false, ref ctx);
            ResetCaptureFow(vexJunglePos, false, ref ctx);
            // This shot uses an atmosphere value of 0.68, against 0.42 in most of the other shots.
            ApplyCaptureAtmosphere(0.68f, RiftWeatherKind.Clear, 0f, vexJunglePos, ref ctx);

            // Doom fraction shown for this shot is 0.65
            float doomFrac = 0.65f;
            PlaceCapturePlayer(vexJunglePos, 315f, false, doomFrac, 0, false, ref ctx);

            var vexGo = director.Player.gameObject;
            // The "Run_Loop" clip is posed at 0.25 on the player object, giving the moving pose
            // used in this shot.
            PlayClipDeterministic(vexGo, "Run_Loop", 0.25f);

            SpawnCaptureEnemy(EnemyArchetypeId.Elite, new Vector2(-24f, 20.5f), new Vector2(0.8f, -0.6f), EliteModifier.Venomous, 0.85f, 260f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.RiftGolem, new Vector2(-15.5f, 21f), Vector2.down, EliteModifier.None, 0.72f, -1f, 0f, ref ctx);

            // The focus height is sampled at the player's own point, so the camera focus sits on
            // the terrain there.
            ApplyFocusPointCamera(cam, new Vector3(vexJunglePos.x, SampleY(mapData, vexJunglePos), vexJunglePos.y), 56f, 15f, 22f, 38f);
            for (int f = 0; f < 10; f++)
            {
                SyncCaptureHud(vexJunglePos, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();

            CaptureFramebufferPng(Path.Combine(stillsDir, "A3_Hud_VexMoving_Jungle.png"));
            capturedFiles.Add("stills/A3_Hud_VexMoving_Jungle.png");
            capturedCount++;

            // Shot 4: A4_Hud_VexInBrush
            UnityEngine.Random.InitState(7304);
            // This position is reused later by the D4 shot.
            var jungleBrushPos = new Vector2(-14f, 14.5f);
            ResetCaptureRun(jungleBrushPos, ref ctx);
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, jungleBrushPos, ref ctx);
            // This shot and D4 are the only placements that pass true as the last argument.
            PlaceCapturePlayer(jungleBrushPos, 155f, false, 0.8f, 0, true, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.MeleeMinion, new Vector2(-8f, 10.5f), new Vector2(-0.7f, 0.7f), EliteModifier.None, 0.9f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.Platoon, new Vector2(-5.5f, 8.8f), new Vector2(-0.7f, 0.7f), EliteModifier.None, 1f, -1f, 0f, ref ctx);

            // The focus is offset by (+1.5, -1.2) from the brush point rather than centred on it.
            ApplyFocusPointCamera(cam, new Vector3(jungleBrushPos.x + 1.5f, SampleY(mapData, jungleBrushPos), jungleBrushPos.y - 1.2f), 54f, 15f, 20f, 38f);
            for (int f = 0; f < 10; f++)
            {
                SyncCaptureHud(jungleBrushPos, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();

            CaptureFramebufferPng(Path.Combine(stillsDir, "A4_Hud_VexInBrush.png"));
            capturedFiles.Add("stills/A4_Hud_VexInBrush.png");
            capturedCount++;

            // Shot 5: B1_Hp_NormalFull
            UnityEngine.Random.InitState(7310);
            ResetCaptureRun(Vector2.zero, ref ctx);
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            director.Xp.Reset();
            // XP goes to 650 from a reset, and the director values are applied to the HUD at once
            // rather than waiting for the sync loop.
            director.Xp.AddXp(650f);
            ApplyRunDirectorHud(director, hud);
            // Health is restored to full before placement, so the damage in B2 starts from a full
            // bar.
            RestorePlayerToFullHealth(atmo, fow, director, mapData, statusRig, ambientLife, cam);
            PlaceCapturePlayer(Vector2.zero, 195f, false, 0.45f, 0, false, ref ctx);

            ApplyFocusPointCamera(cam, new Vector3(0f, sampleY_steady + 0.4f, 0f), 50f, 15f, 14.5f, 38f);
            // This shot waits 22 frames, longer than most shots.
            for (int f = 0; f < 22; f++)
            {
                SyncCaptureHud(Vector2.zero, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();

            CaptureFramebufferPng(Path.Combine(stillsDir, "B1_Hp_NormalFull.png"));
            capturedFiles.Add("stills/B1_Hp_NormalFull.png");
            capturedCount++;

            // Shot B2 (HP damage loss) and B3 (healing recovery)
            director.Player.Logic.TryTakeDamage(320f, false);

            // B2 and B3 carry on from B1's state with no run reset. Only four frames follow the
            // 320 damage, so the capture lands shortly after the hit.
            for (int f = 0; f < 4; f++)
            {
                SyncCaptureHud(Vector2.zero, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "B2_Hp_DamageLoss.png"));
            capturedFiles.Add("stills/B2_Hp_DamageLoss.png");
            capturedCount++;

            // Eighteen more frames pass between the damage still and the start of healing.
            for (int f = 0; f < 18; f++)
            {
                SyncCaptureHud(Vector2.zero, null, false, ref ctx);
                yield return null;
            }

            // Six heals of 28, one per frame, request 168 health in total. The third HUD-sync
            // argument is true only here and in the fountain shot.
            for (int f = 0; f < 6; f++)
            {
                director.Player.Logic.Heal(28f);
                SyncCaptureHud(Vector2.zero, null, true, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "B3_Hp_HealingRecovery.png"));
            capturedFiles.Add("stills/B3_Hp_HealingRecovery.png");
            capturedCount++;

            // Shot B4: B4_Hp_ShieldAndDoomReady
            var castRequest = default(SpellCastRequest);
            // Casts spell 1 upward, adds 1 doom and registers five kills, so the HUD has these
            // states to show in B4; the returned cast request is not read.
            director.Player.Logic.TryCastSpell(1, Vector2.up, out castRequest);
            director.Player.Logic.Doom.AddDoom(1f);
            for (int m = 0; m < 5; m++)
            {
                director.Player.Logic.Massacre.RegisterKill(false, true);
            }

            // Clear any pauses and restore normal time scale
            director.TimeController?.ClearAllPauses();
            // Time scale is set back to 1 after pauses are cleared, so the ten frames before the
            // capture advance at normal speed.
            Time.timeScale = 1f;

            // Any pooled effects present at this point are cleared before the B4 frames render.
            vfx?.ClearAll();
            ApplyRunDirectorHud(director, hud);

            for (int f = 0; f < 10; f++)
            {
                SyncCaptureHud(Vector2.zero, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "B4_Hp_ShieldAndDoomReady.png"));
            capturedFiles.Add("stills/B4_Hp_ShieldAndDoomReady.png");
            capturedCount++;

            // Shot 6: C1_Minimap_MidLane_FowAndMobs
            UnityEngine.Random.InitState(7321);
            // The run resets around (-42, -42), then fog is reset around (-22, -22) and around the
            // origin before the player is placed at the origin.
            ResetCaptureRun(new Vector2(-42f, -42f), ref ctx);
            ResetCaptureFow(new Vector2(-22f, -22f), false, ref ctx);
            ResetCaptureFow(Vector2.zero, false, ref ctx);
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, Vector2.zero, ref ctx);
            PlaceCapturePlayer(Vector2.zero, 45f, false, 0.5f, 0, false, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.Definitive, new Vector2(4f, 6f), Vector2.down, EliteModifier.Venomous, 1f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.MeleeMinion, new Vector2(-4f, 5f), Vector2.down, EliteModifier.None, 1f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.MeleeMinion, new Vector2(6f, 2f), Vector2.left, EliteModifier.None, 1f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.RiftHeraldBoss, new Vector2(10f, 8f), Vector2.down, EliteModifier.Berserk, 1f, -1f, 0f, ref ctx);

            // This boss spawns at (-38.5, 38.5), the same point used as the Baron position in C2,
            // and the returned agent becomes the HUD focus for this shot.
            var bossAgent = SpawnCaptureEnemy(EnemyArchetypeId.BossBaronNashor, new Vector2(-38.5f, 38.5f), Vector2.down, EliteModifier.None, 1f, -1f, 0f, ref ctx);

            // Far enemies that should stay hidden in fog
            SpawnCaptureEnemy(EnemyArchetypeId.MeleeMinion, new Vector2(65f, 65f), Vector2.down, EliteModifier.None, 1f, -1f, 0f, ref ctx);
            // This spawn and the one above are placed far from the origin-centred view, at (65,
            // 65) and (58, -52).
            SpawnCaptureEnemy(EnemyArchetypeId.Platoon, new Vector2(58f, -52f), Vector2.down, EliteModifier.None, 1f, -1f, 0f, ref ctx);

            ApplyFocusPointCamera(cam, new Vector3(0f, sampleY_steady, 0f), 56f, 15f, 22f, 38f);
            for (int f = 0; f < 10; f++)
            {
                SyncCaptureHud(Vector2.zero, bossAgent, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();

            CaptureFramebufferPng(Path.Combine(stillsDir, "C1_Minimap_MidLane_FowAndMobs.png"));
            capturedFiles.Add("stills/C1_Minimap_MidLane_FowAndMobs.png");
            capturedCount++;

            // Shot 7: C2_Minimap_BaronObjective_Night
            UnityEngine.Random.InitState(7322);
            Vector2 baronPos = new Vector2(-38.5f, 38.5f);
            Vector2 vexPos = new Vector2(-33f, 30.5f);

            ResetCaptureRun(new Vector2(-20f, 20f), ref ctx);
            ResetCaptureFow(vexPos, false, ref ctx);
            ApplyCaptureAtmosphere(0.92f, RiftWeatherKind.Clear, 0f, baronPos, ref ctx);
            PlaceCapturePlayer(vexPos, 330f, false, 1f, 0, false, ref ctx);
            // The boss faces the player: vexPos - baronPos = (5.5, -8), which normalizes to about
            // (0.567, -0.824).
            var baronAgent = SpawnCaptureEnemy(EnemyArchetypeId.BossBaronNashor, baronPos, (vexPos - baronPos).normalized, EliteModifier.None, 0.74f, 1200f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.Lich, new Vector2(-30f, 35.5f), Vector2.down, EliteModifier.ArcaneAmplification, 0.8f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.Fighter, new Vector2(-36.5f, 33.5f), Vector2.down, EliteModifier.None, 0.7f, -1f, 0f, ref ctx);

            // The focus sits at a fixed point between the Baron and the player, raised 1 above the
            // ground height at the Baron's position.
            ApplyFocusPointCamera(cam, new Vector3(-35.5f, SampleY(mapData, baronPos) + 1f, 34.5f), 52f, 15f, 22.5f, 38f);
            for (int f = 0; f < 10; f++)
            {
                SyncCaptureHud(vexPos, baronAgent, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "C2_Minimap_BaronObjective_Night.png"));
            capturedFiles.Add("stills/C2_Minimap_BaronObjective_Night.png");
            capturedCount++;

            // Shot 8: C3_Minimap_BlueFountain_Sanctuary
            UnityEngine.Random.InitState(7323);
            // Offsets the fountain point by 4.5 on both axes from the map data's fountain centre;
            // without map data it falls back to a fixed point.
            Vector2 fountainPos = mapData != null ? mapData.FountainCenter + new Vector2(4.5f, 4.5f) : new Vector2(-98.5f, -97.5f);
            ResetCaptureRun(fountainPos, ref ctx);
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, fountainPos, ref ctx);
            PlaceCapturePlayer(fountainPos, 45f, false, 0.25f, 0, false, ref ctx);

            ApplyFocusPointCamera(cam, new Vector3(fountainPos.x + 3f, SampleY(mapData, fountainPos) + 0.5f, fountainPos.y + 3f), 54f, 15f, 22f, 38f);
            for (int f = 0; f < 10; f++)
            {
                SyncCaptureHud(fountainPos, null, true, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "C3_Minimap_BlueFountain_Sanctuary.png"));
            capturedFiles.Add("stills/C3_Minimap_BlueFountain_Sanctuary.png");
            capturedCount++;

            // Shot D1: D1_XRay_VexPartialOccluded
            GameObject blueTurretGo = GameObject.Find("Turret_Blue_T1_Mid");
            // The turret position comes from an object found by name; if no such object exists,
            // fixed x and z are used with the ground height sampled there.
            Vector3 bf = blueTurretGo != null
                ? blueTurretGo.transform.position
                : new Vector3(-25.4f, SampleY(mapData, new Vector2(-25.4f, -14.2f)), -14.2f);
            // Ground positions throughout are Vector2 values holding world (x, z), so the height
            // is dropped here.
            Vector2 blueTurretPos = new Vector2(bf.x, bf.z);

            // Forward direction matching camera pitch 40 and yaw 22
            Quaternion camRot = Quaternion.Euler(40f, 22f, 0f);
            // Euler(40, 22, 0) turns forward into about (0.287, -0.643, 0.710); zeroing y and
            // normalizing gives fwd of about (0.375, 0, 0.927).
            Vector3 fwd = camRot * Vector3.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // Pitch about X leaves the right vector unchanged, so after the 22-degree yaw, right
            // is about (0.927, 0, -0.375).
            Vector3 right = camRot * Vector3.right;
            right.y = 0f;
            right.Normalize();

            UnityEngine.Random.InitState(7331);
            ResetCaptureRun(blueTurretPos, ref ctx);
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, blueTurretPos, ref ctx);

            // The offset is 2.25·fwd + 1.12·right, about (1.88, 0, 1.67) from the turret; with
            // both vectors flattened, the height stays at the turret's y.
            Vector3 spaceNextTo = bf + (fwd * 2.25f) + (right * 1.12f);
            Vector2 spaceNextToPos = new Vector2(spaceNextTo.x, spaceNextTo.z);
            PlaceCapturePlayer(spaceNextToPos, 205f, false, 0f, 0, false, ref ctx);

            ApplyFocusPointCamera(cam, new Vector3(bf.x, bf.y + 1.9f, bf.z), 40f, 22f, 13.5f, 36f);
            for (int f = 0; f < 8; f++)
            {
                SyncCaptureHud(spaceNextToPos, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "D1_XRay_VexPartialOccluded.png"));
            capturedFiles.Add("stills/D1_XRay_VexPartialOccluded.png");
            capturedCount++;

            // Shot D2: D2_XRay_VexFullOccluded_Turret
            UnityEngine.Random.InitState(7332);
            // D2 does not reset the run. It reseeds and moves the player 2.5 along fwd only, about
            // (0.94, 0, 2.32) from the turret, keeping D1's staged state.
            Vector3 occludedPos = bf + (fwd * 2.5f);
            Vector2 occludedGroundPos = new Vector2(occludedPos.x, occludedPos.z);
            PlaceCapturePlayer(occludedGroundPos, 205f, false, 0f, 0, false, ref ctx);

            ApplyFocusPointCamera(cam, new Vector3(bf.x, bf.y + 2f, bf.z), 40f, 22f, 13.5f, 36f);
            for (int f = 0; f < 8; f++)
            {
                SyncCaptureHud(occludedGroundPos, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "D2_XRay_VexFullOccluded_Turret.png"));
            capturedFiles.Add("stills/D2_XRay_VexFullOccluded_Turret.png");
            capturedCount++;

            // Shot D3: D3_XRay_VexFullOccluded_CliffTrees
            Vector2 turretCenter = new Vector2(-18.2f, 19.6f);
            UnityEngine.Random.InitState(7333);
            // The run resets around fixed coordinates, and the player stands at the same point.
            ResetCaptureRun(turretCenter, ref ctx);
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, turretCenter, ref ctx);
            PlaceCapturePlayer(turretCenter, 195f, false, 0f, 0, false, ref ctx);

            ApplyFocusPointCamera(cam, new Vector3(turretCenter.x - 1f, SampleY(mapData, turretCenter) + 1.6f, turretCenter.y - 2.4f), 36f, 24f, 14.5f, 36f);
            for (int f = 0; f < 8; f++)
            {
                SyncCaptureHud(turretCenter, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "D3_XRay_VexFullOccluded_CliffTrees.png"));
            capturedFiles.Add("stills/D3_XRay_VexFullOccluded_CliffTrees.png");
            capturedCount++;

            // Shot D3B: D3b_XRay_CliffAndTrees_Occluded
            Vector2 cliffAndTreesPos = new Vector2(-26f, 19.2f);
            UnityEngine.Random.InitState(7336);
            ResetCaptureRun(cliffAndTreesPos, ref ctx);
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, cliffAndTreesPos, ref ctx);
            PlaceCapturePlayer(cliffAndTreesPos, 200f, false, 0f, 0, false, ref ctx);

            // The camera focus is a fixed point, raised 2.6 above the ground height sampled at the
            // player's position.
            ApplyFocusPointCamera(cam, new Vector3(-27.2f, SampleY(mapData, cliffAndTreesPos) + 2.6f, 16.4f), 36f, 20f, 14.8f, 36f);
            for (int f = 0; f < 8; f++)
            {
                SyncCaptureHud(cliffAndTreesPos, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "D3b_XRay_CliffAndTrees_Occluded.png"));
            capturedFiles.Add("stills/D3b_XRay_CliffAndTrees_Occluded.png");
            capturedCount++;

            // Shot D4: D4_XRay_VexInBrush
            UnityEngine.Random.InitState(7334);
            // Reuses the jungle brush point from A4, again passing true as the last placement
            // argument.
            ResetCaptureRun(jungleBrushPos, ref ctx);
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, jungleBrushPos, ref ctx);
            PlaceCapturePlayer(jungleBrushPos, 195f, false, 0f, 0, true, ref ctx);

            ApplyFocusPointCamera(cam, new Vector3(jungleBrushPos.x, SampleY(mapData, jungleBrushPos) + 1f, jungleBrushPos.y), 38f, 18f, 10.5f, 36f);
            for (int f = 0; f < 8; f++)
            {
                SyncCaptureHud(jungleBrushPos, null, false, ref ctx);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(stillsDir, "D4_XRay_VexInBrush.png"));
            capturedFiles.Add("stills/D4_XRay_VexInBrush.png");
            capturedCount++;

            // Shot D5: D5_XRay_ForbiddenEnemyHidden_FoWAndBrush
            UnityEngine.Random.InitState(7335);
            Vector2 brushCenter = new Vector2(-4.5f, 5.5f);
            ResetCaptureRun(brushCenter, ref ctx);
            ApplyCaptureAtmosphere(0.42f, RiftWeatherKind.Clear, 0f, brushCenter, ref ctx);
            PlaceCapturePlayer(brushCenter, 315f, false, 0f, 0, false, ref ctx);

            // These enemies are placed away from the player at (-4.5, 5.5); for example, the Lich
            // at (-14, 14.5) is about 13.1 units off.
            SpawnCaptureEnemy(EnemyArchetypeId.Lich, new Vector2(-14f, 14.5f), Vector2.down, EliteModifier.ArcaneAmplification, 1f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.CasterMinion, new Vector2(-12.8f, 15.2f), Vector2.down, EliteModifier.None, 1f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.Elite, new Vector2(-23f, 11f), Vector2.right, EliteModifier.Venomous, 1f, -1f, 0f, ref ctx);
            SpawnCaptureEnemy(EnemyArchetypeId.Definitive, new Vector2(-21.5f, 13f), Vector2.right, EliteModifier.None, 1f, -1f, 0f, ref ctx);

            ApplyFocusPointCamera(cam, new Vector3(-11.5f, SampleY(mapData, brushCenter) + 0.5f, 10.5f), 54f, 15f, 22f, 38f);
            for (int f = 0; f < 10; f++)
            {
                SyncCaptureHud(brushCenter, null, false, ref ctx);
                yield return null;
            }

            // Count active enemies that still have at least one enabled renderer
            var enemyViews = FindObjectsByType<EnemyVisualView>(FindObjectsSortMode.None);
            // Resets the counter before counting the enemy views found by the line above.
            forbiddenHiddenEnemyRenderersVisible = 0;
            // Each active enemy view adds at most 1, because the inner loop breaks at the first
            // enabled renderer; for example, two of four views with enabled renderers give 2.
            foreach (var enemyView in enemyViews)
            {
                if (enemyView == null || !enemyView.gameObject.activeInHierarchy)
                    continue;
                // Passing false leaves out renderers on inactive children, so only renderers in
                // active hierarchies are checked.
                var enemyRenderers = enemyView.GetComponentsInChildren<Renderer>(false);
                foreach (var enemyRenderer in enemyRenderers)
                {
                    if (enemyRenderer != null && enemyRenderer.enabled)
                    {
                        forbiddenHiddenEnemyRenderersVisible++;
                        break;
                    }
                }
            }
            // The count is taken after the tenth frame's yield and before the end-of-frame wait
            // for the capture.
            yield return new WaitForEndOfFrame();

            CaptureFramebufferPng(Path.Combine(stillsDir, "D5_XRay_ForbiddenEnemyHidden_FoWAndBrush.png"));
            capturedFiles.Add("stills/D5_XRay_ForbiddenEnemyHidden_FoWAndBrush.png");
            capturedCount++;

            // The global layout override is cleared before the metadata is written.
            UiPlatformProfile.SetOverride(null);

            // The full-run metadata adds the A2 profiler numbers, the UI GC average and the D5
            // renderer count to the fields the single-shot path writes.
            var meta = new Phase7cShowcaseMetadata
            {
                stageTag = _cfg.StageTag,
                screenWidth = Screen.width,
                screenHeight = Screen.height,
                mobileLayout = _cfg.Phase7cMobileLayout,
                srpBatcherEnabled = GraphicsSettings.useScriptableRenderPipelineBatching,
                totalStillsCaptured = capturedCount,
                hudCombatDrawCalls = drawCalls,
                hudCombatSetPassCalls = setPassCalls,
                hudCombatTriangles = triangles,
                uiUpdateGcBytesPerFrame = uiUpdateGcBytesPerFrame,
                forbiddenHiddenEnemyRenderersVisible = forbiddenHiddenEnemyRenderersVisible,
                capturedFiles = capturedFiles.ToArray()
            };

            string metaPath = Path.Combine(_cfg.OutputDir, "phase7c_showcase_meta.json");
            File.WriteAllText(metaPath, JsonUtility.ToJson(meta, true));
            // Logs the still count, the A2 render counters, the GC average to one decimal place,
            // the D5 count and the metadata path.
            Debug.Log($"[Phase7C] Showcase COMPLETE '{_cfg.StageTag}': {capturedCount} stills | A2_Combat(Draws={drawCalls}, SetPass={setPassCalls}, Tris={triangles}) | UI_GC={uiUpdateGcBytesPerFrame:F1} B/frame | D5_HiddenEnemiesVisible={forbiddenHiddenEnemyRenderersVisible} -> {metaPath}");
        }

        #endregion
    }
}
