using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using MellaLix.Core;
using MellaLix.Player;
using MellaLix.VFX;
using MellaLix.Persistence;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        // ---------------------------------------------------------------
        // Phase 8B.5 showcase — renderer stills on the live scene. Gameplay
        // loops are silenced, atmosphere is pinned per still via the explicit
        // ForcePreview API, and one PNG per shot is written to the stills
        // folder. The on-screen HUD is hidden for clean stills.
        // ---------------------------------------------------------------
        IEnumerator RunPhase8b5ShowcaseCoroutine(ArenaGameDirector director,
                                                 ArenaMapData mapData,
                                                 RiftAtmosphereController atmo,
                                                 RiftChunkCuller culler,
                                                 RiftFogOfWarRenderer fow,
                                                 Camera cam,
                                                 CameraRigController camRig,
                                                 GameObject hudCanvas)
        {
            string stillsDir = Path.Combine(_cfg.OutputDir, "stills");
            Directory.CreateDirectory(stillsDir);

            // ---- Silence the gameplay AI loops that fight the rig -------
            director.enabled = false;
            director.Horde.enabled = false;
            director.Player.enabled = false;
            if (camRig != null) camRig.enabled = false;
            if (hudCanvas != null) hudCanvas.SetActive(false);

            // Freeze visible time across the whole showcase; local lights
            // stay on the frozen phase.
            float showcaseFreezeSec = _cfg.QaFreezeTimeSec >= 0f ? _cfg.QaFreezeTimeSec : 12f;
            // A negative QaFreezeTimeSec selects 12; zero counts as a valid freeze time. The same
            // value feeds both the suspend and the time freeze so they agree.
            SuspendAmbientAndDynamicWorldForQa(director, atmo, true, RiftLocalLightEvalMode.FrozenPhase, showcaseFreezeSec);
            EnableQa0TimeFreeze(showcaseFreezeSec, false);
            // Ink shell on, trilinear world texture filtering.
            RiftToonInking.SetEnabled(true);
            RiftTextureQualityRuntime.ApplyWorldTextureFiltering(true, 8, FilterMode.Trilinear);
            // Environment shadows ON, culler off.
            if (culler != null) culler.SetEnvironmentShadowsEnabled(true);
            // Shadows are switched on before the culler is disabled. Each still then gets an
            // explicit ForceRefresh instead of relying on the culler's own updates.
            if (culler != null) culler.enabled = false;

            // Enable serialized environment (distant horizon excluded).

            GameObject env = GameObject.Find("Environment_Rift");
            if (env != null)
            {
                // Passing true also collects renderers under inactive children.
                Renderer[] er = env.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < er.Length; i++)
                {
                    if (er[i] == null) continue;
                    // This is a case-insensitive substring match, so any renderer whose name
                    // contains the token is left in its current state rather than being disabled.
                    if (er[i].gameObject.name.IndexOf("bk_distant_horizon", StringComparison.OrdinalIgnoreCase) >= 0)
                        { continue; }
                    er[i].enabled = true;
                }
            }

            // Ink the player hierarchy after the environment is enabled.
            RiftToonInking.ApplyToCharacterHierarchy(director.Player.gameObject);

            GlbGeometricNormalBuilder.ApplyToAllSceneRenderers(GlbNormalReconstructionMode.CreaseAngleWeighted, 60f, null, true);

            // ---- Cold director start ------------------------------------
            RiftAmbientLifeSystem ambientLife = ResolveAmbientLifeSystem(atmo);
            director.Horde.StartNewRun();
            // HealthBars may be null, in which case nothing is hidden.
            director.Horde.HealthBars?.HideAll();

            // ---- QA grid ------------------------------------------------
            // Turret focus falls back to fixed map positions when the turret
            // object is missing.
            GameObject turretBlueQa = GameObject.Find("Turret_Blue_T1_Mid");
            GameObject turretRedQa = GameObject.Find("Turret_Red_T1_Mid");
            // The fallback heights are sampled at the same XZ, so the focus sits on the terrain.
            Vector3 focusBlue = turretBlueQa != null ? turretBlueQa.transform.position : new Vector3(-25.4f, SampleY(mapData, new Vector2(-25.4f, -14.2f)), -14.2f);
            Vector3 focusRed  = turretRedQa != null ? turretRedQa.transform.position : new Vector3( 19.0f,  SampleY(mapData, new Vector2( 19.0f,  22.0f)),  22.0f);
            // Probe points a few metres downstream of each turret.
            Vector2 showcaseBlueConv = new Vector2(focusBlue.x + 3.6f, focusBlue.z + 3.2f);
            Vector2 showcaseRedConv  = new Vector2(focusRed.x  - 3.8f, focusRed.z  - 3.4f);
            Vector2 showcaseBrushFocus = new Vector2(-8.2f, 9.6f);
            Vector2 showcaseWoodlandBrushFocus = new Vector2(21f, -52f);
            // This is sampled at the river still's centre, not at the probe. The shot focus adds
            // 0.30 on top of it.
            float brushRiverWaterY = SampleY(mapData, new Vector2(-12.5f, 13f));
            // This is sampled at the woodland still's centre (16.75, -54), while the player probe
            // is (21, -52).
            float woodlandBrushY = SampleY(mapData, new Vector2(16.75f, -54f));
            // The river FoW stills centre the camera on (-12.5, 13); the probe
            // stays at showcaseBrushFocus.

            var shots = new (string tag, float time, RiftWeatherKind weather, float intensity, Vector3 focus, float pitch, float yaw, (float distance, float fov, bool ensureConverging, Vector2 probe) rest)[]
            {
                // ---- Turret framing: default gameplay camera (56°/15°) ---
                ("B5_01_BlueTurret_GameplayCam_Day",   0.42f, RiftWeatherKind.Clear, 0f, focusBlue + new Vector3(0f, 2.2f, 0f), 56f,15f, (22f,38f,true, showcaseBlueConv)),
                ("B5_02_BlueTurret_GameplayCam_Dusk",  0.76f, RiftWeatherKind.Clear, 0f, focusBlue + new Vector3(0f, 2.2f, 0f), 56f,15f, (22f,38f,true, showcaseBlueConv)),
                ("B5_03_BlueTurret_GameplayCam_Night", 0.92f, RiftWeatherKind.Clear, 0f, focusBlue + new Vector3(0f, 2.2f, 0f), 56f,15f, (22f,38f,true, showcaseBlueConv)),
                ("B5_04_BlueTurret_GameplayCam_Rain",  0.55f, RiftWeatherKind.LightRain, 0.92f, focusBlue + new Vector3(0f, 2.2f, 0f), 56f,15f, (22f,38f,true, showcaseBlueConv)),
                ("B5_05_RedTurret_GameplayCam_Day",    0.42f, RiftWeatherKind.Clear, 0f, focusRed  + new Vector3(0f, 2.2f, 0f), 56f,15f, (22f,38f,true,  showcaseRedConv)),
                ("B5_06_RedTurret_GameplayCam_Dusk",   0.76f, RiftWeatherKind.Clear, 0f, focusRed  + new Vector3(0f, 2.2f, 0f), 56f,15f, (22f,38f,true,  showcaseRedConv)),
                ("B5_07_RedTurret_GameplayCam_Night",  0.92f, RiftWeatherKind.Clear, 0f, focusRed  + new Vector3(0f, 2.2f, 0f), 56f,15f, (22f,38f,true,  showcaseRedConv)),
                ("B5_08_RedTurret_GameplayCam_Rain",   0.55f, RiftWeatherKind.LightRain, 0.92f, focusRed  + new Vector3(0f, 2.2f, 0f), 56f,15f, (22f,38f,true,  showcaseRedConv)),
                // ---- Full turret silhouette: focus on the crown, FoW off ---
                ("B5_09_BlueTurret_FullCrown_Day",     0.42f, RiftWeatherKind.Clear, 0f, focusBlue + new Vector3(0f, 4.9f, 0f), 22f,36f, (15.6f,38f,false, new Vector2(-80f,-80f))),
                ("B5_10_BlueTurret_FullCrown_Night",   0.92f, RiftWeatherKind.Clear, 0f, focusBlue + new Vector3(0f, 4.9f, 0f), 22f,36f, (15.6f,38f,false, new Vector2(-80f,-80f))),
                ("B5_11_BlueTurret_FullCrown_Dusk",    0.76f, RiftWeatherKind.Clear, 0f, focusBlue + new Vector3(0f, 4.9f, 0f), 22f,36f, (15.6f,38f,false, new Vector2(-80f,-80f))),
                ("B5_12_BlueTurret_FullCrown_Rain",    0.55f, RiftWeatherKind.LightRain, 0.92f, focusBlue + new Vector3(0f, 4.9f, 0f), 22f,36f, (15.6f,38f,false, new Vector2(-80f,-80f))),
                ("B5_13_RedTurret_FullCrown_Dusk",     0.76f, RiftWeatherKind.Clear, 0f, focusRed  + new Vector3(0f, 4.9f, 0f), 22f,215f, (15.6f,38f,false, new Vector2(-80f,-80f))),
                ("B5_14_RedTurret_FullCrown_Rain",     0.55f, RiftWeatherKind.LightRain, 0.92f, focusRed  + new Vector3(0f, 4.9f, 0f), 22f,215f, (15.6f,38f,false, new Vector2(-80f,-80f))),
                // Brush/water QA — same 56°/15° rig, FoW on.
                ("B5_15_BrushRiver_FoW_Gameplay_Day",   0.42f, RiftWeatherKind.Clear, 0f, new Vector3(-12.5f, brushRiverWaterY + 0.30f, 13.0f), 56f,15f, (22f,38f,true,  showcaseBrushFocus)),
                ("B5_16_BrushRiver_FoW_Gameplay_Dusk",  0.76f, RiftWeatherKind.Clear, 0f, new Vector3(-12.5f, brushRiverWaterY + 0.30f, 13.0f), 56f,15f, (22f,38f,true,  showcaseBrushFocus)),
                ("B5_17_BrushRiver_FoW_Gameplay_Night", 0.92f, RiftWeatherKind.Clear, 0f, new Vector3(-12.5f, brushRiverWaterY + 0.30f, 13.0f), 56f,15f, (22f,38f,true,  showcaseBrushFocus)),
                ("B5_18_BrushRiver_FoW_Gameplay_Rain",  0.55f, RiftWeatherKind.LightRain, 0.92f, new Vector3(-12.5f, brushRiverWaterY + 0.30f, 13.0f), 56f,15f, (22f,38f,true,  showcaseBrushFocus)),
                ("B5_19_WoodlandBrush_FoW_Gameplay_Day", 0.42f, RiftWeatherKind.Clear, 0f, new Vector3(16.75f, woodlandBrushY + 0.30f, -54f), 56f,15f, (22f,38f,true,  showcaseWoodlandBrushFocus)),
            };

            // Snapshot the live FoW global we mutate so we can restore it.
            Vector4 savedFowGlobal = Shader.GetGlobalVector("_RiftFowParams");

            int n = shots.Length;
            // Each still reseeds Random with 8500 + s, so the first shot uses 8500 and the
            // nineteenth uses 8518. Inserting or reordering shots changes the seed of every later
            // shot and thus its still.
            for (int s = 0; s < n; s++)
            {
                var shot = shots[s];

                // ---- 1. Reset frame-deterministic randomness ------------
                UnityEngine.Random.InitState(8500 + s);

                // ---- 2. Snap the player to the shot probe + face lane ---
                director.Player.transform.position = new Vector3(
                    shot.rest.probe.x,
                    SampleY(mapData, shot.rest.probe),
                    shot.rest.probe.y);
                // Every shot uses the same 195° player yaw, whatever the camera yaw is.
                director.Player.transform.rotation = Quaternion.Euler(0f, 195f, 0f);
                // Grounding runs after the new position is set, because the probe height changes
                // per shot.
                director.Player.UpdateContactShadowGrounding();
                // Pin Idle_Loop so the per-still pose is deterministic.
                PlayClipDeterministic(director.Player.gameObject, "Idle_Loop", 0.35f);

                // ---- 3. Sync enemy views around the probe ---------------
                // FoW is only passed on converging shots.
                SyncAllActiveEnemyViews(director, mapData, shot.rest.ensureConverging ? fow : null, shot.rest.probe);

                // ---- 4. FoW renderer state per still --------------------
                if (shot.rest.ensureConverging && fow != null)
                {
                    // The order here is enable, restore the global, reset the fog, then update at
                    // the probe.
                    fow.enabled = true;
                    // Restore the saved global before updating, because a preceding FoW-off shot
                    // zeroed it. Shot 15 follows the crown shots, and without this it would render
                    // with zeroed params.
                    Shader.SetGlobalVector("_RiftFowParams", savedFowGlobal);
                    // When Fog is null the reset is skipped, but the update still runs.
                    fow.Fog?.ResetAll();
                    fow.ForceUpdateNow(shot.rest.probe);
                }
                else
                {
                    // The brush fade is cleared before the renderer is disabled.
                    ClearFowBrushFadeForQa(fow);
                    if (fow != null) fow.enabled = false;
                    // Zeroed params stay in force until a converging shot or the final restore
                    // puts the saved value back.
                    Shader.SetGlobalVector("_RiftFowParams", Vector4.zero);
                }

                // ---- 5. Push atmosphere to the requested phase ----------
                if (atmo != null)
                    atmo.ForcePreview(shot.time, shot.weather, shot.intensity, 0f, true);

                // ---- 6. Camera placement (dynamic focus per shot) -------
                ApplyFocusPointCamera(
                    cam,
                    shot.focus,
                    shot.pitch,
                    shot.yaw,
                    shot.rest.distance,
                    shot.rest.fov);

                // ---- 7. Force a culler refresh before the still ---------
                if (culler != null) culler.ForceRefresh();

                // ---- 8. Evaluate local lights at the shot focus ---------
                Vector2 renderXZ = new Vector2(shot.focus.x, shot.focus.z);
                // Local lights are evaluated only when both systems exist, since the evaluation
                // reads atmo.LastSample.
                if (ambientLife != null && atmo != null)
                {
                    // Set the override before evaluating, so both use the shot focus rather than
                    // the probe where the player stands.
                    ambientLife.SetLocalLightFocusOverride(renderXZ);
                    ambientLife.EvaluateLocalLightsNow(atmo.LastSample, renderXZ);
                }

                // ---- 9. Settle ------------------------------------------
                for (int i=0;i<6;++i) yield return null;
                // Six plain frames let the forced state settle. End of frame is the point where
                // the framebuffer holds the finished image, so capture must not move before this
                // wait.
                yield return new WaitForEndOfFrame();
                // The tag becomes the file name, for example B5_01_BlueTurret_GameplayCam_Day.png.
                CaptureFramebufferPng(Path.Combine(stillsDir, shot.tag + ".png"));
            }
            // Restore default gameplay FoW params so the QA bench doesn't
            // leave the live scene with a tinkered global.
            if (fow != null) fow.enabled = true;
            // fow is left enabled here whatever its state was before the showcase.
            Shader.SetGlobalVector("_RiftFowParams", savedFowGlobal);
            Debug.Log($"[Phase8B5] Showcase COMPLETE '{_cfg.StageTag}' -> {stillsDir}");
        }
    }
}
