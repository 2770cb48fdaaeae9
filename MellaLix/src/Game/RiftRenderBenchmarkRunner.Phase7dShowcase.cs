/*
 * Captures a fixed list of twenty hero stills of the arena map as PNG files and writes a JSON file
 * with render counters for each shot. The coroutine resizes the window if a size is configured and
 * stops gameplay, camera-rig and culling updates. It then forces the environment renderers on,
 * rebuilds normals, freezes ambient and time systems, and writes probe lines about turrets,
 * foliage, waterfalls, braziers and mid-map meshes into a text log. Each shot reseeds Random and
 * resets the pools and the horde. It either parks the player off-map with fog disabled, or stages
 * a HUD frame with fog and a fixed enemy cast. It then sets atmosphere, camera and local lights,
 * waits several frames and saves the framebuffer. Because it yields frames, it must run as a Unity
 * coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MellaLix.Core;
using MellaLix.UI;
using MellaLix.VFX;
using Unity.Profiling;
using UnityEngine;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Phase 7D showcase: ArenaRift hero stills with explicit focus-point camera.
        /// Player stays off-map by default; FoW/HUD enabled only for MOBA gameplay frame.
        /// </summary>
        IEnumerator RunPhase7dShowcaseCoroutine(ArenaGameDirector director, ArenaMapData mapData, RiftAtmosphereController atmo,
            RiftChunkCuller culler, RiftFogOfWarRenderer fow, Camera cam, MellaLix.Player.CameraRigController camRig, GameObject hudCanvas)
        {
            // Stills go in a "stills" subfolder of the configured output directory;
            // CreateDirectory does nothing if the folder already exists.
            string stillsDir = Path.Combine(_cfg.OutputDir, "stills");
            Directory.CreateDirectory(stillsDir);

            // The resolution only changes when both target dimensions are positive; a zero or
            // negative value in either keeps the current window size. The six yielded frames give
            // the resize time to apply before any still is captured.
            if (_cfg.TargetWidth > 0 && _cfg.TargetHeight > 0)
            {
                Screen.SetResolution(_cfg.TargetWidth, _cfg.TargetHeight, FullScreenMode.Windowed);
                for (int wait = 0; wait < 6; ++wait)
                {
                    yield return null;
                }
            }

            // Disabling these behaviours stops their per-frame updates from moving actors between
            // staging and capture. The horde and player are still driven directly below, and
            // unlike BlastCones they are used without null checks, so both must exist.
            director.enabled = false;
            director.Horde.enabled = false;
            director.Player.enabled = false;
            if (director.BlastCones != null)
            {
                director.BlastCones.enabled = false;
            }
            if (camRig != null)
            {
                // The rig is disabled so it cannot override the pose that ApplyFocusPointCamera
                // sets for each shot.
                camRig.enabled = false;
            }
            if (culler != null)
            {
                // The culler is disabled so it cannot switch off renderers that the loop below
                // forces on.
                culler.enabled = false;
            }
            // Still captures should not depend on runtime preview pop-in timing.
            // QA forces all map renderers visible after loading so the derived
            // hull cannot intermittently blank a still.
            GameObject showcaseRoot = UnityEngine.GameObject.Find("Environment_Rift");
            if (showcaseRoot != null)
            {
                // Passing true also returns renderers under inactive children. Enabling those
                // renderers does not activate their GameObjects.
                Renderer[] envRenderers = showcaseRoot.GetComponentsInChildren<Renderer>(true);
                for (int ei = 0; ei < envRenderers.Length; ++ei)
                {
                    Renderer r = envRenderers[ei];
                    // Renderers whose object name contains "bk_distant_horizon" in any letter case
                    // keep their current enabled state.
                    if (r == null
                        || r.gameObject.name.IndexOf(
                            "bk_distant_horizon",
                            StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    r.enabled = true;
                }
            }
            // Rebuild normals on all scene renderers before any Phase 7D still frame is captured.
            GlbGeometricNormalBuilder.ApplyToAllSceneRenderers(GlbNormalReconstructionMode.CreaseAngleWeighted, 60f, null, true);
            // Four frames pass after the normal rebuild before ambient life and time are frozen.
            for (int settle = 0; settle < 4; ++settle)
            {
                yield return null;
            }
            // Both freeze calls pass the same 12f value, so the suspended world and the frozen
            // clock agree.
            SuspendAmbientAndDynamicWorldForQa(director, atmo, true, RiftLocalLightEvalMode.FrozenPhase, 12f);
            EnableQa0TimeFreeze(12f, false);
            // These lookups include inactive objects, so a disabled HUD, boon panel or VFX pool is
            // still found. Any of them may be null, and every later use is null-conditional.
            RiftAmbientLifeSystem ambientLife = ResolveAmbientLifeSystem(atmo);
            GameplayHUD hud = FindAnyObjectByType<GameplayHUD>(FindObjectsInactive.Include);
            BoonSelectionUI boon = FindAnyObjectByType<BoonSelectionUI>(FindObjectsInactive.Include);
            VfxPoolManager vfxPool = FindAnyObjectByType<VfxPoolManager>(FindObjectsInactive.Include);

            // Probe lines collected here end up both in the metadata JSON and in the final console
            // log.
            StringBuilder probeLog = new StringBuilder(1024);

            GameObject towerBlue = UnityEngine.GameObject.Find("Turret_Blue_T1_Mid");
            GameObject towerRed = UnityEngine.GameObject.Find("Turret_Red_T1_Mid");

            // If a turret object is missing, a fallback position is built from fixed XZ values,
            // with its height sampled from the map. The turret shots therefore always have a focus
            // point.
            Vector3 towerBluePos = towerBlue != null ? towerBlue.transform.position : new Vector3(-25.4f, SampleY(mapData, new Vector2(-25.4f, -14.2f)), -14.2f);
            Vector3 towerRedPos = towerRed != null ? towerRed.transform.position : new Vector3(23.0f, SampleY(mapData, new Vector2(23.0f, 20.0f)), 20.0f);

            // The bounds start as a zero-size box at the pivot, and the first enabled renderer
            // replaces it rather than being merged with it. The pivot is therefore only kept when
            // no child renderer is enabled, and then the logged min and max both equal the pivot.
            if (towerBlue != null)
            {
                Bounds bb = new Bounds(towerBlue.transform.position, Vector3.zero);
                bool firstBB = true;
                Renderer[] bbrs = towerBlue.GetComponentsInChildren<Renderer>(true);
                for (int ri = 0; ri < bbrs.Length; ri++)
                {
                    Renderer r = bbrs[ri];
                    // GetComponentsInChildren(true) also returns disabled renderers, so they are
                    // skipped here to keep hidden parts out of the bounds.
                    if (!r.enabled)
                    {
                        continue;
                    }

                    if (firstBB)
                    {
                        bb = r.bounds;
                        firstBB = false;
                    }
                    else
                    {
                        bb.Encapsulate(r.bounds);
                    }
                }

                probeLog.AppendLine(string.Format(
                    "TurretBlueT1 pos={0:F2} rotY={1:F1} scale={2:F2} boundsMin={3:F2} boundsMax={4:F2}",
                    towerBlue.transform.position,
                    towerBlue.transform.eulerAngles.y,
                    towerBlue.transform.lossyScale,
                    bb.min,
                    bb.max));
            }
            // Same bounds probe as the blue turret, logged under a separate label.
            if (towerRed != null)
            {
                Bounds bb = new Bounds(towerRed.transform.position, Vector3.zero);
                bool firstBR = true;
                Renderer[] bbrs = towerRed.GetComponentsInChildren<Renderer>(true);
                for (int ri = 0; ri < bbrs.Length; ri++)
                {
                    Renderer r = bbrs[ri];
                    if (!r.enabled)
                    {
                        continue;
                    }

                    if (firstBR)
                    {
                        bb = r.bounds;
                        firstBR = false;
                    }
                    else
                    {
                        bb.Encapsulate(r.bounds);
                    }
                }

                probeLog.AppendLine(string.Format(
                    "TurretRedT1 pos={0:F2} rotY={1:F1} scale={2:F2} boundsMin={3:F2} boundsMax={4:F2}",
                    towerRed.transform.position,
                    towerRed.transform.eulerAngles.y,
                    towerRed.transform.lossyScale,
                    bb.min,
                    bb.max));
            }

            // This default center is used only if no mesh uses a matching material. Every match is
            // logged and overwrites the center, so the last match in the array wins.
            Vector3 baseSouthCenter = new Vector3(-92f, 2f, -92f);
            MeshRenderer[] allMR = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include);
            for (int mri = 0; mri < allMR.Length; mri++)
            {
                MeshRenderer mr = allMR[mri];
                if (mr == null || mr.sharedMaterials == null)
                {
                    continue;
                }

                for (int si = 0; si < mr.sharedMaterials.Length; si++)
                {
                    // Contains is an ordinal, case-sensitive substring match, so material names
                    // with an instance suffix still match.
                    if (mr.sharedMaterials[si] != null && mr.sharedMaterials[si].name.Contains("Mat_SR_base_south_foliage"))
                    {
                        baseSouthCenter = mr.bounds.center;
                        probeLog.AppendLine(string.Format(
                            "BaseSouthFoliage obj={0} center={1:F2} size={2:F2}",
                            mr.gameObject.name,
                            mr.bounds.center,
                            mr.bounds.size));
                        // The break stops scanning the remaining slots of this renderer, so a mesh
                        // with two matching slots is logged once.
                        break;
                    }
                }
            }

            GameObject spillwayE = UnityEngine.GameObject.Find("Waterfall_MidSE_Spillway");
            if (spillwayE != null)
            {
                // GetComponentInChildren without an includeInactive argument returns only
                // renderers on active objects; the spillway is logged only if one is found.
                Renderer r = spillwayE.GetComponentInChildren<Renderer>();
                if (r != null)
                {
                    probeLog.AppendLine(string.Format(
                        "ExistingWF_MidSE pos={0:F2} boundsCenter={1:F2} boundsSize={2:F2}",
                        spillwayE.transform.position,
                        r.bounds.center,
                        r.bounds.size));
                }
            }

            GameObject spillwayW = UnityEngine.GameObject.Find("Waterfall_MidNW_Spillway");
            if (spillwayW != null)
            {
                Renderer r = spillwayW.GetComponentInChildren<Renderer>();
                if (r != null)
                {
                    probeLog.AppendLine(string.Format(
                        "ExistingWF_MidNW pos={0:F2} boundsCenter={1:F2} boundsSize={2:F2}",
                        spillwayW.transform.position,
                        r.bounds.center,
                        r.bounds.size));
                }
            }

            // Every brazier child is counted, but only those within 45 units of the world origin
            // are listed. Comparing the squared magnitude with 2025 avoids a square root. For
            // example, (30, 2, 30) gives 1804 and is listed.
            GameObject midBraziersRoot = UnityEngine.GameObject.Find("BrazierFlamesRoot");
            if (midBraziersRoot != null)
            {
                probeLog.AppendLine(string.Format("BrazierCount={0}", midBraziersRoot.transform.childCount));
                for (int mi = 0; mi < midBraziersRoot.transform.childCount; mi++)
                {
                    Transform ch = midBraziersRoot.transform.GetChild(mi);
                    Vector3 p = ch.position;
                    if (p.sqrMagnitude < 45f * 45f)
                    {
                        probeLog.AppendLine(string.Format(
                            "  MidBrazier[{0}] {1} pos={2:F2}",
                            mi,
                            ch.name,
                            ch.position));
                    }
                }
            }

            // This pass reuses the renderer array from the foliage scan. A renderer passes the
            // filter when its bounds center lies strictly inside x 6 to 26 and z −18 to 6. It is
            // then logged if its first material name has one of the keywords, or its object name
            // contains "Mid".
            for (int ri = 0; ri < allMR.Length; ri++)
            {
                MeshRenderer mr = allMR[ri];
                if (mr == null || mr.sharedMaterials == null)
                {
                    continue;
                }

                Vector3 c = mr.bounds.center;
                if (c.x > 6f && c.x < 26f && c.z > -18f && c.z < 6f)
                {
                    // Renderers with no material slots, or with an empty first slot, are reported
                    // with the literal text "null".
                    string mat0 = mr.sharedMaterials.Length > 0 && mr.sharedMaterials[0] != null
                        ? mr.sharedMaterials[0].name
                        : "null";
                    if (mat0.IndexOf("lion", StringComparison.OrdinalIgnoreCase) >= 0
                        || mat0.IndexOf("statue", StringComparison.OrdinalIgnoreCase) >= 0
                        || mat0.IndexOf("river", StringComparison.OrdinalIgnoreCase) >= 0
                        || mat0.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0
                        || mat0.IndexOf("owl", StringComparison.OrdinalIgnoreCase) >= 0
                        || mat0.IndexOf("fountain", StringComparison.OrdinalIgnoreCase) >= 0
                        || mr.gameObject.name.IndexOf("Mid", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        probeLog.AppendLine(string.Format(
                            "MidSEChunk {0} mat0={1} center={2:F2} min={3:F2} max={4:F2}",
                            mr.gameObject.name,
                            mat0,
                            c,
                            mr.bounds.min,
                            mr.bounds.max));
                    }
                }
            }

            // The map's fountain center is used when map data is present; otherwise fixed
            // coordinates are used.
            Vector2 fountainNav = mapData != null ? mapData.FountainCenter : new Vector2(-103f, -102f);
            probeLog.AppendLine(string.Format(
                "BlueFountainCenter=({0:F2},{1:F2}) y={2:F2}",
                fountainNav.x,
                fountainNav.y,
                SampleY(mapData, fountainNav)));

            // Ground heights are sampled once before the shot loop, so shots that share a focus
            // frame exactly the same point.
            float centerY = SampleY(mapData, Vector2.zero);
            float dragonY = SampleY(mapData, new Vector2(36f, -43.5f));
            float baronY = SampleY(mapData, new Vector2(-37.8f, 44.6f));
            float spillwayESY = SampleY(mapData, new Vector2(18f, -4.5f));

            // The three render counters stay alive for the whole shot loop and are disposed when
            // the using blocks end. If a recorder is not valid, its telemetry field is 0.
            using (ProfilerRecorder drawCallsRecorder = ProfilerRecorder.StartNew(
                ProfilerCategory.Render,
                "Draw Calls Count"))
            using (ProfilerRecorder setPassRecorder = ProfilerRecorder.StartNew(
                ProfilerCategory.Render,
                "SetPass Calls Count"))
            using (ProfilerRecorder trianglesRecorder = ProfilerRecorder.StartNew(
                ProfilerCategory.Render,
                "Triangles Count"))
            {
                // Focus points sit a little above the sampled ground. In the shot table below,
                // each entry gives the file id, weather label, time of day, weather kind and
                // strength, focus, pitch, yaw, distance, field of view and a HUD flag. Only S17
                // sets the HUD flag, so it alone gets the player, fog and enemy cast.
                Vector3 riverNwFocus = new Vector3(-11.5f, SampleY(mapData, new Vector2(-11.5f, 14.5f)) + 0.5f, 14.5f);
                Vector3 cascadeFocus = new Vector3(17.2f, spillwayESY + 1.2f, -4.5f);
                Vector3 dragonFocus = new Vector3(35.8f, dragonY + 1f, -43.5f);
                Vector3 baronFocus = new Vector3(-37.2f, baronY + 0.8f, 44f);

                (string Id, string Weather, float TimeOfDay, RiftWeatherKind Kind, float Strength, Vector3 Focus, float Pitch, float Yaw, float Distance, float Fov, bool ShowHud)[] shots =
                {
                    ("S01_MidLane_BothRivers_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, new Vector3(6f, centerY + 0.5f, 5.5f), 28f, 38f, 15.8f, 40f, false),
                    ("S02_MidSE_Cascade_Close_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, cascadeFocus, 36f, 42f, 14.2f, 38f, false),
                    ("S03_MidSE_Cascade_Night", "Night", 0.92f, RiftWeatherKind.Clear, 0f, cascadeFocus, 36f, 42f, 14.2f, 38f, false),
                    ("S04_MidNW_River_Braziers_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, riverNwFocus, 46f, 20f, 19.5f, 38f, false),
                    ("S05_MidNW_River_Braziers_Rain", "Rain", 0.55f, RiftWeatherKind.LightRain, 0.92f, riverNwFocus, 46f, 20f, 19.5f, 38f, false),
                    ("S06_MidNW_River_Braziers_Dusk", "Dusk", 0.76f, RiftWeatherKind.Clear, 0f, riverNwFocus, 46f, 20f, 19.5f, 38f, false),
                    ("S07_MidNW_River_Braziers_Night", "Night", 0.92f, RiftWeatherKind.Clear, 0f, riverNwFocus, 46f, 20f, 19.5f, 38f, false),
                    ("S08_DragonPit_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, dragonFocus, 40f, 316f, 17.5f, 38f, false),
                    ("S09_DragonPit_Rain", "Rain", 0.55f, RiftWeatherKind.LightRain, 0.92f, dragonFocus, 40f, 316f, 17.5f, 38f, false),
                    ("S10_BaronPit_Night", "Night", 0.92f, RiftWeatherKind.Clear, 0f, baronFocus, 44f, 142f, 17.8f, 38f, false),
                    ("S11_BaronPit_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, baronFocus, 44f, 142f, 17.8f, 38f, false),
                    ("S12_BaseSouth_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, baseSouthCenter, 42f, 30f, 13.5f, 36f, false),
                    ("S13_BaseSouth_MOBA_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, new Vector3(-96f, SampleY(mapData, new Vector2(-96f, -96f)) + 1f, -96f), 52f, 36f, 24f, 38f, false),
                    ("S14_TurretBlue_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, towerBluePos + new Vector3(0f, 3.6f, 0f), 26f, 36f, 12.2f, 36f, false),
                    ("S15_TurretRed_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, towerRedPos + new Vector3(0f, 3.6f, 0f), 26f, 215f, 12.2f, 36f, false),
                    ("S16_TurretBlue_Night", "Night", 0.92f, RiftWeatherKind.Clear, 0f, towerBluePos + new Vector3(0f, 3.6f, 0f), 26f, 36f, 12.2f, 36f, false),
                    ("S17_MobaComplete_HUD_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, new Vector3(0f, centerY, 0f), 56f, 15f, 22f, 38f, true),
                    ("S18_MidSE_MobaOverview_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, new Vector3(13.2f, spillwayESY + 0.5f, -7.2f), 46f, 36f, 21.5f, 38f, false),
                    ("S19_TurretRed_FullCrown_Day", "Day", 0.42f, RiftWeatherKind.Clear, 0f, towerRedPos + new Vector3(0f, 4.9f, 0f), 22f, 215f, 15.6f, 38f, false),
                    ("S20_TurretRed_FullCrown_Night", "Night", 0.92f, RiftWeatherKind.Clear, 0f, towerRedPos + new Vector3(0f, 4.9f, 0f), 22f, 215f, 15.6f, 38f, false),
                };

                // The list is sized to the shot count. Its Count also serves as the index of the
                // current shot when seeding Random.
                List<Phase7dShotTelemetry> telemetry = new List<Phase7dShotTelemetry>(shots.Length);

                // The fog shader global is read before any shot zeroes it, so the HUD shot and the
                // final cleanup can restore the original value.
                Vector4 fowParamsRestore = Shader.GetGlobalVector("_RiftFowParams");

                foreach (var shot in shots)
                {
                    // Each shot gets its own seed, 7400 plus its index, so S01 uses 7400 and S17
                    // uses 7416 no matmatter how much randomness earlier shots consumed.
                    UnityEngine.Random.InitState(7400 + telemetry.Count);

                    // Pooled VFX, the horde run and the boon panel are reset at the start of every
                    // shot, so nothing from the previous still carries over.
                    vfxPool?.ClearAll();
                    director.Horde.StartNewRun();
                    boon?.Hide();

                    // The HUD canvas is shown only for shots that request it and is hidden for
                    // every other shot.
                    if (hudCanvas != null)
                    {
                        hudCanvas.SetActive(shot.ShowHud);
                    }

                    if (shot.ShowHud)
                    {
                        if (fow != null)
                        {
                            fow.enabled = true;
                        }
                        Shader.SetGlobalVector("_RiftFowParams", fowParamsRestore);

                        // Nav coordinates map to world (x, sampled height, y), so the player
                        // stands on the ground near the map center.
                        Vector2 playerNav = new Vector2(-1.2f, -1.8f);
                        director.Player.transform.position = new Vector3(playerNav.x, SampleY(mapData, playerNav), playerNav.y);
                        director.Player.transform.rotation = Quaternion.Euler(0f, 32f, 0f);
                        director.Player.UpdateContactShadowGrounding();
                        PlayClipDeterministic(director.Player.gameObject, "Idle_Loop", 0.35f);

                        // The fixed enemy cast is spawned for the HUD shot with no elite modifier
                        // and fixed scaling values, so that frame shows the same enemies on every
                        // run.
                        for (int i = 0; i < DeterministicCast.Length; i++)
                        {
                            (EnemyArchetypeId archId, Vector2 navPos) = DeterministicCast[i];
                            EnemyArchetypeDefinition def = EnemyArchetypeDefinition.CreatePreset(archId);
                            director.Horde.Sim.SpawnEnemy(def, navPos, EliteModifier.None, 1f, 1f, false);
                        }

                        // The fog is cleared and then updated at the player's position, so the
                        // revealed area depends only on this staged pose.
                        if (fow != null)
                        {
                            fow.Fog?.ResetAll();
                            fow.ForceUpdateNow(playerNav);
                        }

                        // Enemy views, health bars and the HUD are synced explicitly from the
                        // simulation, the fog and the fixed player position before the capture.
                        SyncAllActiveEnemyViews(director, mapData, fow, playerNav);
                        director.Horde.HealthBars?.SyncAll(
                            director.Horde.Sim.ActiveAgents,
                            mapData,
                            fow?.Fog);
                        hud?.UpdateHud(
                            director.Player.Logic,
                            director.Xp,
                            director.Inventory,
                            director.Horde.Waves,
                            director.Horde.Sim.ActiveCount,
                            null,
                            false,
                            director.Horde.Sim.ActiveAgents,
                            fow?.Fog,
                            playerNav,
                            new Vector2(0.53f, 0.85f),
                            mapData,
                            null);

                        // GameObject.Find returns only active objects, so the banner is hidden
                        // only when it is currently showing.
                        GameObject banner = GameObject.Find("MilestoneBanner");
                        if (banner != null)
                        {
                            banner.SetActive(false);
                        }
                    }
                    else
                    {
                        // The player is moved to nav (−80, −80), and enemy views are synced with
                        // no fog at that point. Disabling the fog renderer and zeroing the shader
                        // global keeps fog out of the still.
                        director.Player.transform.position = new Vector3(-80f, SampleY(mapData, new Vector2(-80f, -80f)), -80f);
                        SyncAllActiveEnemyViews(director, mapData, null, new Vector2(-80f, -80f));
                        director.Horde.HealthBars?.HideAll();
                        ClearFowBrushFadeForQa(fow);
                        if (fow != null)
                        {
                            fow.enabled = false;
                        }
                        Shader.SetGlobalVector("_RiftFowParams", Vector4.zero);
                    }

                    if (atmo != null)
                    {
                        // The atmosphere is forced to the shot's time of day and weather. Clear
                        // shots pass a strength of 0, and rain shots pass 0.92.
                        atmo.ForcePreview(shot.TimeOfDay, shot.Kind, shot.Strength, 0f, true);
                    }

                    // The camera is posed from the shot's focus point, pitch, yaw, distance and
                    // field of view.
                    ApplyFocusPointCamera(cam, shot.Focus, shot.Pitch, shot.Yaw, shot.Distance, shot.Fov);

                    int activeLocalLights = 0;
                    // Local lights are evaluated around the shot focus projected onto XZ, using
                    // the last atmosphere sample. The count stays 0 when ambient life or the
                    // atmosphere is missing.
                    if (ambientLife != null && atmo != null)
                    {
                        Vector2 shotLocalLightFocus = new Vector2(shot.Focus.x, shot.Focus.z);
                        ambientLife.SetLocalLightFocusOverride(shotLocalLightFocus);
                        RiftAtmosphereSample sample = atmo.LastSample;
                        activeLocalLights = ambientLife.EvaluateLocalLightsNow(in sample, shotLocalLightFocus);
                    }

                    // Six frames let the atmosphere, lights and views settle. Waiting for the end
                    // of the frame then means the capture reads a fully rendered framebuffer.
                    for (int f = 0; f < 6; f++)
                    {
                        yield return null;
                    }

                    yield return new WaitForEndOfFrame();

                    // Each PNG is named after its shot id inside the stills folder.
                    CaptureFramebufferPng(Path.Combine(stillsDir, shot.Id + ".png"));

                    // The counters read here are the recorders' last values at capture time. The
                    // weather label comes from the shot table, not from the atmosphere.
                    telemetry.Add(new Phase7dShotTelemetry
                    {
                        id = shot.Id,
                        weather = shot.Weather,
                        drawCalls = drawCallsRecorder.Valid ? drawCallsRecorder.LastValue : 0f,
                        setPassCalls = setPassRecorder.Valid ? setPassRecorder.LastValue : 0f,
                        triangles = trianglesRecorder.Valid ? trianglesRecorder.LastValue : 0f,
                        activeLocalLights = activeLocalLights,
                    });
                }

                // After the loop, the fog renderer and its shader global are restored whatever the
                // last shot set.
                if (fow != null)
                {
                    fow.enabled = true;
                }

                Shader.SetGlobalVector("_RiftFowParams", fowParamsRestore);

                // The screen size is read after any resize, so it records the resolution the
                // stills were actually captured at.
                Phase7dShowcaseMetadata meta = new Phase7dShowcaseMetadata
                {
                    stageTag = _cfg.StageTag,
                    screenWidth = Screen.width,
                    screenHeight = Screen.height,
                    srpBatcherEnabled = UnityEngine.Rendering.GraphicsSettings.useScriptableRenderPipelineBatching,
                    totalStillsCaptured = telemetry.Count,
                    probeSummary = probeLog.ToString(),
                    shots = telemetry.ToArray(),
                };

                string metaPath = Path.Combine(_cfg.OutputDir, "phase7d_showcase_meta.json");
                // The metadata is written as indented JSON next to the stills folder, and
                // File.WriteAllText replaces any earlier file at this path.
                File.WriteAllText(metaPath, JsonUtility.ToJson(meta, true));

                // The summary log repeats the probe lines, so they can be read without opening the
                // JSON.
                Debug.Log(string.Format(
                    "[Phase7D] Showcase COMPLETE '{0}': {1} stills -> {2}\n{3}",
                    _cfg.StageTag,
                    telemetry.Count,
                    metaPath,
                    probeLog));
            }
        }
    }
}
