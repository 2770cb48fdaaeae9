/*
 * Stages a fixed, repeatable scene and screenshots it for visual comparison. The coroutine hides
 * the HUD, can turn off post-processing, and stops the gameplay behaviours. It then spawns and
 * poses a fixed enemy lineup, places the player and props, and can freeze time and suspend ambient
 * systems. Next it captures one PNG per selected weather and view, for one or more passes, and may
 * run a two-shot stealth check at brush 7. Fog, light and brush diagnostics gathered along the way
 * go into a JSON metadata file, together with the list of captured paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using MellaLix.Core;
using MellaLix.Horde;
using MellaLix.Persistence;
using MellaLix.Player;
using MellaLix.VFX;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// director, director.Horde, director.Player and cam are used without null checks, so they
        /// must be present. hudCanvas, camRig, culler, atmo and fow may each be null; the steps
        /// that use them are then skipped.
        /// </summary>
        private IEnumerator RunQa0ReproCoroutine(
            ArenaGameDirector director,
            ArenaMapData mapData,
            RiftAtmosphereController atmo,
            RiftChunkCuller culler,
            RiftFogOfWarRenderer fow,
            UnityEngine.Camera cam,
            CameraRigController camRig,
            GameObject hudCanvas)
        {
            // Deactivating the canvas keeps the UI out of the frames that are captured later.
            if (hudCanvas != null)
                hudCanvas.SetActive(false);

            // This flag is written to the metadata as postProcessingEnabled, so each run records
            // whether its images were taken with post-processing.
            bool postProcOn = !_cfg.QaNoPostProcess;
            if (!postProcOn)
            {
                // Inactive cameras are included, so a camera that is enabled later also renders
                // without post-processing. Cameras without URP additional camera data are left as
                // they are.
                UnityEngine.Camera[] allCams =
                    UnityEngine.Object.FindObjectsByType<UnityEngine.Camera>(FindObjectsInactive.Include);
                for (int ci = 0; ci < allCams.Length; ci++)
                {
                    if (allCams[ci] == null)
                        continue;
                    if (allCams[ci].TryGetComponent(out UnityEngine.Rendering.Universal.UniversalAdditionalCameraData urpCam))
                        urpCam.renderPostProcessing = false;
                }

                // Volumes stay enabled, but at weight 0 their overrides contribute nothing to the
                // blend.
                Volume[] volumes = UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsInactive.Include);
                for (int vi = 0; vi < volumes.Length; vi++)
                {
                    if (volumes[vi] != null)
                        volumes[vi].weight = 0f;
                }
            }

            // Disabled MonoBehaviours receive no Update calls, so the poses and positions set by
            // hand below are not advanced by these components. The horde and its sim are still
            // driven directly through StartNewRun, SpawnEnemy and SyncViewsImmediateForQa.
            director.enabled = false;
            director.Horde.enabled = false;
            director.Player.enabled = false;
            if (camRig != null)
                camRig.enabled = false;
            if (culler != null)
                culler.enabled = false;

            // Every renderer under the environment root is switched on, including those on
            // inactive children. The exceptions are objects whose name contains the horizon
            // substring, compared case-insensitively; those keep their current enabled state.
            GameObject env = GameObject.Find("Environment_Rift");
            if (env != null)
            {
                Renderer[] envRenderers = env.GetComponentsInChildren<Renderer>(true);
                for (int er = 0; er < envRenderers.Length; er++)
                {
                    Renderer er0 = envRenderers[er];
                    if (er0 == null)
                        continue;
                    if (er0.gameObject.name.IndexOf("bk_distant_horizon", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    er0.enabled = true;
                }
            }

            // A new run is started before spawning the lineup. Health bars are hidden only when
            // HealthBars exists.
            director.Horde.StartNewRun();
            director.Horde.HealthBars?.HideAll();

            (MellaLix.Core.EnemyArchetypeId Id, Vector2 Pos, float Yaw)[] qaPoseList =
            {
                (MellaLix.Core.EnemyArchetypeId.GithexGuardian, new Vector2(-2.3f, 2f), 175f),
                (MellaLix.Core.EnemyArchetypeId.MiraFractal, new Vector2(0.1f, 2.7f), 185f),
                (MellaLix.Core.EnemyArchetypeId.GilDisciple, new Vector2(2.4f, 2.1f), 205f),
                (MellaLix.Core.EnemyArchetypeId.IrowaKeeper, new Vector2(-2.7f, -0.4f), 160f),
                (MellaLix.Core.EnemyArchetypeId.IsoldaKeeper, new Vector2(2.2f, -0.7f), 215f),
                (MellaLix.Core.EnemyArchetypeId.VexShadow, new Vector2(4.3f, 0.9f), 218f),
                (MellaLix.Core.EnemyArchetypeId.RahakarKeeper, new Vector2(-4.8f, 4.3f), 162f)
            };
            // Each preset is spawned at its XZ point, and yaw is ignored here; it is applied later
            // to the view. The returned id is matched against ActiveAgents so that agent's shield
            // can be zeroed. If no agent carries the id, nothing is changed.
            for (int pi = 0; pi < qaPoseList.Length; pi++)
            {
                (MellaLix.Core.EnemyArchetypeId arch, Vector2 pos, _) = qaPoseList[pi];
                MellaLix.Core.EnemyArchetypeDefinition qpDef =
                    MellaLix.Core.EnemyArchetypeDefinition.CreatePreset(arch);
                int qpId = director.Horde.Sim.SpawnEnemy(qpDef, pos, MellaLix.Core.EliteModifier.None, 1f, 1f, true);
                IReadOnlyList<MellaLix.Core.EnemySimAgent> qpAgents = director.Horde.Sim.ActiveAgents;
                for (int qa = 0; qa < qpAgents.Count; qa++)
                {
                    if (qpAgents[qa] != null && qpAgents[qa].Id == qpId)
                    {
                        qpAgents[qa].Shield = 0f;
                        break;
                    }
                }
            }

            // Views are synced at the origin before the search, so the spawned agents have
            // EnemyVisualView objects for the name lookup below.
            director.Horde.SyncViewsImmediateForQa(Vector2.zero);
            EnemyVisualView[] enemyViews = UnityEngine.Object.FindObjectsByType<EnemyVisualView>(FindObjectsInactive.Include);
            for (int pi = 0; pi < qaPoseList.Length; pi++)
            {
                // The enum formats as its name, so an entry gives a prefix such as
                // "Enemy_VexShadow". Only the first view that matches the prefix is posed, because
                // of the break, and a later duplicate keeps its sim-driven state.
                string prefix = string.Format("Enemy_{0}", qaPoseList[pi].Id);
                for (int vi = 0; vi < enemyViews.Length; vi++)
                {
                    EnemyVisualView vw = enemyViews[vi];
                    if (vw == null || !vw.name.StartsWith(prefix, StringComparison.Ordinal))
                        continue;
                    // The view and all of its child renderers are forced on, so the lineup is
                    // visible whatever state the sync left them in.
                    vw.gameObject.SetActive(true);
                    Renderer[] qaRenderers = vw.GetComponentsInChildren<Renderer>(true);
                    for (int qr = 0; qr < qaRenderers.Length; qr++)
                    {
                        if (qaRenderers[qr] != null)
                            qaRenderers[qr].enabled = true;
                    }

                    HideQaOverlayChildren(vw.gameObject);
                    // Pos.x maps to world X and Pos.y to world Z, with the height taken from the
                    // map. For example, (-2.3, 2) becomes (-2.3, SampleY, 2) with yaw 175 about
                    // the Y axis.
                    float y = SampleY(mapData, qaPoseList[pi].Pos);
                    vw.transform.position = new Vector3(qaPoseList[pi].Pos.x, y, qaPoseList[pi].Pos.y);
                    vw.transform.rotation = Quaternion.Euler(0f, qaPoseList[pi].Yaw, 0f);
                    // The idle pose is sampled at the fixed argument 0.25, so every run shows the
                    // same frame.
                    SampleIdlePose(vw.GetComponentInChildren<Animation>(true), 0.25f);
                    break;
                }
            }

            // aplicacao ANTES de todas as capturas.
            RiftTextureQualityRuntime.ApplyWorldTextureFiltering(true, 8, FilterMode.Trilinear);

            // Values at or below 0.01, including 0 and negatives, leave the scale alone. A value
            // of 1.5 sets the VexVisual child to uniform scale 1.5. Transform.Find with a bare
            // name looks only at direct children.
            if (_cfg.VexVisualScaleTest > 0.01f)
            {
                Transform vexVisualTf = director.Player.transform.Find("VexVisual");
                if (vexVisualTf != null)
                    vexVisualTf.localScale = Vector3.one * _cfg.VexVisualScaleTest;
            }

            // The player stands at the origin on the sampled ground height, facing yaw 195. The
            // ult, doom-ready and stealth visuals are turned off only when AnimDriver exists, and
            // the idle clip is fixed at 0.35.
            float midY = SampleY(mapData, Vector2.zero);
            director.Player.transform.position = new Vector3(0f, midY, 0f);
            director.Player.transform.rotation = Quaternion.Euler(0f, 195f, 0f);
            director.Player.UpdateContactShadowGrounding();
            director.Player.AnimDriver?.SetUltVisualActive(false);
            director.Player.AnimDriver?.SetDoomReadyVisual(false);
            director.Player.AnimDriver?.SetBrushStealthVisual(false);
            PlayClipDeterministic(director.Player.gameObject, "Idle_Loop", 0.35f);

            // The blast cone moves to a fixed XZ point on the ground, and its Idle1 clip is
            // sampled at 0.25, so the vegetation view frames the same pose every time.
            GameObject coneGo = GameObject.Find("BlastCone_0");
            if (coneGo != null)
            {
                Vector2 cp = new Vector2(-11.4f, 11.6f);
                coneGo.transform.position = new Vector3(cp.x, SampleY(mapData, cp), cp.y);
                SampleNamedClipNormalized(coneGo.GetComponentInChildren<Animation>(true), "Idle1", 0.25f);
            }

            // The fallback positions take their height from the map. When the named object exists,
            // its actual transform position replaces the fallback completely, height included.
            Vector3 turretBluePos = new Vector3(-25.4f, SampleY(mapData, new Vector2(-25.4f, -14.2f)), -14.2f);
            GameObject turretB = GameObject.Find("Turret_Blue_T1_Mid");
            if (turretB != null)
                turretBluePos = turretB.transform.position;

            Vector3 turretRedPos = new Vector3(23f, SampleY(mapData, new Vector2(23f, 20f)), 20f);
            GameObject turretR = GameObject.Find("Turret_Red_T1_Mid");
            if (turretR != null)
                turretRedPos = turretR.transform.position;

            Vector3 nexusBluePos = new Vector3(-90.5f, SampleY(mapData, new Vector2(-90.5f, -85.8f)), -85.8f);
            GameObject nexusB = GameObject.Find("Nexus_Blue");
            if (nexusB != null)
                nexusBluePos = nexusB.transform.position;

            // The first MeshRenderer in the returned array that has a material whose name contains
            // the foliage substring supplies its bounds center. The inner break stops scanning
            // materials, and the found flag stops the outer loop. If nothing matches, the fixed
            // fallback is kept.
            Vector3 foliagePos = new Vector3(-56f, 1.5f, -72f);
            MeshRenderer[] meshRenderers = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include);
            for (int mr = 0; mr < meshRenderers.Length; mr++)
            {
                MeshRenderer r = meshRenderers[mr];
                if (r == null || r.sharedMaterials == null)
                    continue;
                bool found = false;
                for (int k = 0; k < r.sharedMaterials.Length; k++)
                {
                    Material m = r.sharedMaterials[k];
                    if (m != null && m.name.Contains("Mat_SR_base_south_foliage"))
                    {
                        foliagePos = r.bounds.center;
                        found = true;
                        break;
                    }
                }

                if (found)
                    break;
            }

            // Normals are rebuilt on all scene renderers in crease-angle-weighted mode with a
            // threshold of 60. This happens once, before any capture.
            GlbGeometricNormalBuilder.ApplyToAllSceneRenderers(
                GlbNormalReconstructionMode.CreaseAngleWeighted,
                60f,
                null,
                true);

            // Four frames render the staged scene before the time baseline is read and any freeze
            // or suspension is applied.
            for (int settle = 0; settle < 4; settle++)
                yield return null;

            // baseline congelado para reexecucao deterministica.
            float bootTimeAtFreeze = Time.time;
            // A negative QaFreezeTimeSec means no freeze, while 0 or more freezes. A freeze always
            // implies suspension, even when QaSuspendAmbient is false. For example,
            // QaFreezeTimeSec = -1, QaSuspendAmbient false and an empty QaLocalLightsMode skip the
            // suspension call and leave a default report.
            bool wantFreeze = _cfg.QaFreezeTimeSec >= 0f;
            bool wantSuspend = _cfg.QaSuspendAmbient || wantFreeze;
            RiftLocalLightEvalMode localLightsMode = ResolveQaLocalLightMode(_cfg, wantSuspend);
            float localLightsPhaseSec = ResolveQaLocalLightPhase(_cfg);
            // A local-lights mode string alone also triggers the call, but it passes wantSuspend
            // as false, so only the light mode and phase are applied.
            Qa0SuspensionReport suspReport =
                wantSuspend || !string.IsNullOrEmpty(_cfg.QaLocalLightsMode)
                    ? SuspendAmbientAndDynamicWorldForQa(director, atmo, wantSuspend, localLightsMode, localLightsPhaseSec)
                    : new Qa0SuspensionReport();

            // The freeze is enabled after bootTimeAtFreeze is read and after suspension, so the
            // metadata baseline is the unfrozen Time.time.
            if (wantFreeze)
                EnableQa0TimeFreeze(_cfg.QaFreezeTimeSec, true);

            // When this is null, or atmo is null, the per-view local-light focus and the night
            // light counts are skipped, and those counts stay 0.
            RiftAmbientLifeSystem ambientLife = ResolveAmbientLifeSystem(atmo);

            (string Tag, Vector3 Look, float Pitch, float Yaw, float Distance, float Fov, bool DisableFow, bool RestFow)[] viewDefs =
            {
                ("V01_VexShadow", new Vector3(0f, midY + 0.95f, 0f), 24f, 16f, 4.8f, 34f, false, false),
                ("V02_BriarYasuo_MetalSkin", new Vector3(0f, midY + 1.15f, 2f), 26f, 14f, 8.6f, 34f, false, false),
                ("V03_GolemBaron_RockChitin", new Vector3(-0.3f, midY + 1.85f, 2.6f), 28f, 18f, 12.6f, 36f, false, false),
                ("V04_TurretBlue_StoneGold", turretBluePos + new Vector3(0f, 2.8f, 0f), 28f, 36f, 11.8f, 35f, false, false),
                ("V05_TurretRed_ClothVsStatue", turretRedPos + new Vector3(0f, 2.8f, 0f), 26f, 215f, 11.8f, 35f, false, false),
                ("V06_NexusBlue_Crystal", nexusBluePos + new Vector3(0f, 2.3f, 0f), 32f, 42f, 14.5f, 36f, true, false),
                ("V07_CliffsGround_SharedAtlas", new Vector3(15.5f, SampleY(mapData, new Vector2(15.5f, 12.5f)) + 1.4f, 12.5f), 48f, 18f, 21f, 38f, false, false),
                ("V08_Vegetation_BrushBlastCone", new Vector3(-12.8f, SampleY(mapData, new Vector2(-12.8f, 12.8f)) + 0.6f, 12.8f), 34f, 24f, 10.2f, 36f, false, false),
                ("V09_BaseSouthFoliage", foliagePos, 42f, 30f, 12.5f, 36f, true, false),
                ("V10_MOBA_Overview", new Vector3(0f, midY, 0f), 56f, 15f, 22f, 38f, false, false),
                ("V11_RiverBrushBrazier", new Vector3(-14f, SampleY(mapData, new Vector2(-14f, 13.5f)) + 0.4f, 13.5f), 50f, 15f, 18f, 38f, false, false)
            };

            (string Tag, float Phase, RiftWeatherKind Kind, float Intensity)[] weathers =
            {
                ("Day", 0.42f, RiftWeatherKind.Clear, 0f),
                ("Dusk", 0.76f, RiftWeatherKind.Clear, 0f),
                ("Night", 0.92f, RiftWeatherKind.Clear, 0f),
                ("Rain", 0.55f, RiftWeatherKind.LightRain, 0.92f)
            };

            // The default filter leaves Dusk out unless QaWeathers names it. Captures always
            // follow the array order, not the order given in the CSV.
            string effectiveWeathers = string.IsNullOrEmpty(_cfg.QaWeathers) ? "Day,Night,Rain" : _cfg.QaWeathers;
            // Paths are stored relative to OutputDir, for example "views/Day_V01_VexShadow.png",
            // and only grid captures are added.
            List<string> capturedPaths = new List<string>(128);
            // Zero or negative pass counts still run one pass.
            int passCount = Mathf.Max(1, _cfg.QaReproPasses);

            // The fog viewer coordinates, last viewer brush and property-block flags for V08 and
            // V11 end up in the metadata. A brush id of -1 means fow.Fog was null.
            float v08FowX = 0f, v08FowZ = 0f;
            float v11FowX = 0f, v11FowZ = 0f;
            int v08Brush = -1, v11Brush = -1;
            bool v08HasMpb = false, v11HasMpb = false;
            // This starts true and is set false once any no-fog view finds leftover brush state
            // after the fade was cleared; it is never set back.
            bool disableFowCleared = true;
            // The night light counts are recorded only on pass 1, so later passes do not change
            // them.
            int v03NightLights = 0, v09NightLights = 0, v11NightLights = 0;
            float v11NightLight0Sum = 0f;
            // The four-element buffers receive the lights copied for V11 at night.
            Vector4[] lightPosBuf = new Vector4[4];
            Vector4[] lightColBuf = new Vector4[4];

            for (int pass = 1; pass <= passCount; pass++)
            {
                // There is no delay before pass 1. The wait uses realtimeSinceStartup, which does
                // not follow Time.timeScale, so it still counts down while game time is frozen.
                if (pass > 1 && _cfg.QaReproDelaySec > 0.001f)
                {
                    float t0 = Time.realtimeSinceStartup;
                    while (Time.realtimeSinceStartup - t0 < _cfg.QaReproDelaySec)
                        yield return null;
                }

                // A single pass writes to "views", and several passes write to "pass_01",
                // "pass_02" and so on. CreateDirectory does nothing when the folder already
                // exists.
                string passSubdir = passCount > 1 ? string.Format("pass_{0:D2}", pass) : "views";
                string passDir = Path.Combine(_cfg.OutputDir, passSubdir);
                Directory.CreateDirectory(passDir);

                for (int wi = 0; wi < weathers.Length; wi++)
                {
                    (string wTag, float wPhase, RiftWeatherKind wKind, float wInt) = weathers[wi];
                    if (!MatchesCsvFilter(effectiveWeathers, wTag))
                        continue;

                    // After the forced weather preview, four frames pass before the first view of
                    // that weather is positioned.
                    if (atmo != null)
                        atmo.ForcePreview(wPhase, wKind, wInt, 0f, true);
                    for (int settle = 0; settle < 4; settle++)
                        yield return null;

                    for (int vi = 0; vi < viewDefs.Length; vi++)
                    {
                        (string vTag, Vector3 vLook, float vPitch, float vYaw, float vDistance, float vFov, bool vDisFow, bool vRestFow) = viewDefs[vi];
                        if (!MatchesCsvFilter(_cfg.QaViews, vTag))
                            continue;

                        // The global fog vector is saved before any change, so a no-fog view can
                        // put it back after its capture.
                        Vector4 savedFow = Shader.GetGlobalVector("_RiftFowParams");
                        if (vDisFow)
                        {
                            // After the brush fade is cleared, a nonzero last viewer brush or a
                            // remaining property block on brush 7 means the clear left state
                            // behind, and that is recorded in disableFowCleared.
                            ClearFowBrushFadeForQa(fow);
                            if (fow != null && fow.Fog != null &&
                                (fow.Fog.LastViewerBrush != 0 || BrushHasAnyPropertyBlockForQa("Brush_7_Mid_NW_Side")))
                            {
                                disableFowCleared = false;
                            }

                            // PERF: desliga explicitamente o RiftFogOfWarRenderer no modo sem-fog.
                            if (fow != null)
                                fow.enabled = false;
                            // Zeroing the global parameters while the renderer is disabled removes
                            // the fog from this capture only; both are restored after the PNG is
                            // written.
                            Shader.SetGlobalVector("_RiftFowParams", Vector4.zero);
                        }
                        else if (fow != null)
                        {
                            // Every entry in the current table has RestFow false, so the viewer is
                            // always the resolver's non-brush point near the view focus, not the
                            // focus itself.
                            Vector2 viewerFlat = new Vector2(vLook.x, vLook.z);
                            Vector2 fowViewer = vRestFow
                                ? viewerFlat
                                : ResolveNonBrushFowViewerXZ(mapData, viewerFlat);
                            // The fog is reset and recomputed once from the viewer. When time is
                            // frozen, the renderer is disabled straight after, which leaves its
                            // per-frame updates off for the capture.
                            fow.enabled = true;
                            fow.Fog?.ResetAll();
                            fow.ForceUpdateNow(fowViewer);
                            if (wantFreeze)
                                fow.enabled = false;
                            // These values are overwritten for each weather and each pass, so the
                            // metadata holds those of the last one captured.
                            if (vTag == "V08_Vegetation_BrushBlastCone")
                            {
                                v08FowX = fowViewer.x;
                                v08FowZ = fowViewer.y;
                                v08Brush = fow.Fog != null ? fow.Fog.LastViewerBrush : -1;
                                v08HasMpb = BrushHasAnyPropertyBlockForQa("Brush_7_Mid_NW_Side");
                            }
                            else if (vTag == "V11_RiverBrushBrazier")
                            {
                                v11FowX = fowViewer.x;
                                v11FowZ = fowViewer.y;
                                v11Brush = fow.Fog != null ? fow.Fog.LastViewerBrush : -1;
                                v11HasMpb = BrushHasAnyPropertyBlockForQa("Brush_7_Mid_NW_Side");
                            }
                        }

                        // The local-light focus is moved to the view focus and evaluated
                        // immediately, so the lights match this framing and not the previous one.
                        ApplyFocusPointCamera(cam, vLook, vPitch, vYaw, vDistance, vFov);
                        if (ambientLife != null && atmo != null)
                        {
                            Vector2 focusXz = new Vector2(vLook.x, vLook.z);
                            ambientLife.SetLocalLightFocusOverride(focusXz);
                            int lightsNow = ambientLife.EvaluateLocalLightsNow(atmo.LastSample, focusXz);
                            if (wTag == "Night" && pass == 1)
                            {
                                if (vTag == "V03_GolemBaron_RockChitin") v03NightLights = lightsNow;
                                else if (vTag == "V09_BaseSouthFoliage") v09NightLights = lightsNow;
                                else if (vTag == "V11_RiverBrushBrazier")
                                {
                                    v11NightLights = lightsNow;
                                    // For V11 the uploaded lights are copied, and the RGB of the
                                    // first colour is summed. For example, (0.5, 0.3, 0.2) gives
                                    // 1.0.
                                    ambientLife.CopyLastUploadedLocalLights(lightPosBuf, lightColBuf);
                                    v11NightLight0Sum = lightColBuf[0].x + lightColBuf[0].y + lightColBuf[0].z;
                                }
                            }
                        }
                        // Four frames and an end-of-frame wait let the new camera, fog and
                        // lighting finish rendering before the framebuffer is read.
                        for (int f = 0; f < 4; f++)
                            yield return null;
                        yield return new WaitForEndOfFrame();

                        // Names combine weather and view, for example
                        // "Night_V03_GolemBaron_RockChitin.png". Views with the same names in
                        // different passes are kept apart by the folder.
                        string pngName = wTag + "_" + vTag + ".png";
                        CaptureFramebufferPng(Path.Combine(passDir, pngName));
                        capturedPaths.Add(Path.Combine(passSubdir, pngName));

                        // The saved fog vector is restored. The renderer is turned back on only
                        // when time is not frozen, matching the fog branch, which leaves it off
                        // under a freeze.
                        if (vDisFow)
                        {
                            Shader.SetGlobalVector("_RiftFowParams", savedFow);
                            if (fow != null)
                                fow.enabled = !wantFreeze;
                        }
                    }
                }
            }

            // verificacao deterministica do viewer stealth (brush 7 Mid_NW_Side).
            int stealthInsideId = -1, stealthRestoredId = -1;
            bool stealthInsideMpb = false, stealthRestoredMpb = false;
            bool stealthExecuted = false;
            // The check runs only when QaVerifyStealth is set and a fog renderer exists. Its two
            // images go to stealth_verify and are not counted in capturedPaths.
            if (_cfg.QaVerifyStealth && fow != null)
            {
                stealthExecuted = true;
                string passDir = Path.Combine(_cfg.OutputDir, "stealth_verify");
                Directory.CreateDirectory(passDir);
                // The preview uses the same phase, kind and intensity as the Day entry.
                if (atmo != null)
                    atmo.ForcePreview(0.42f, RiftWeatherKind.Clear, 0f, 0f, true);
                for (int settle = 0; settle < 4; settle++)
                    yield return null;

                // The fixed point is replaced by the XZ of the first child renderer's bounds
                // center when the brush object and a renderer are found.
                Vector2 brushFlat = new Vector2(-13.8f, 13.5f);
                GameObject brushGo = GameObject.Find("Brush_7_Mid_NW_Side");
                if (brushGo != null)
                {
                    Renderer brushR = brushGo.GetComponentInChildren<Renderer>();
                    if (brushR != null)
                        brushFlat = new Vector2(brushR.bounds.center.x, brushR.bounds.center.z);
                }

                float brushY = SampleY(mapData, brushFlat);
                // The player is placed inside the brush with the stealth visual on, and the fog is
                // recomputed from the brush center. The brush id and property-block flag are then
                // read for the inside image.
                director.Player.transform.position = new Vector3(brushFlat.x, brushY, brushFlat.y);
                director.Player.UpdateContactShadowGrounding();
                director.Player.AnimDriver?.SetBrushStealthVisual(true);
                fow.enabled = true;
                fow.Fog?.ResetAll();
                fow.ForceUpdateNow(brushFlat);
                if (wantFreeze)
                    fow.enabled = false;
                stealthInsideId = fow.Fog != null ? fow.Fog.LastViewerBrush : -1;
                stealthInsideMpb = BrushHasAnyPropertyBlockForQa("Brush_7_Mid_NW_Side");
                // Same focus, pitch, yaw, distance and FOV as V08, so the two stealth images
                // compare directly with it.
                ApplyFocusPointCamera(
                    cam,
                    new Vector3(-12.8f, SampleY(mapData, new Vector2(-12.8f, 12.8f)) + 0.6f, 12.8f),
                    34f,
                    24f,
                    10.2f,
                    36f);
                if (ambientLife != null && atmo != null)
                {
                    Vector2 focusXz = new Vector2(-12.8f, 12.8f);
                    ambientLife.SetLocalLightFocusOverride(focusXz);
                    ambientLife.EvaluateLocalLightsNow(atmo.LastSample, focusXz);
                }
                for (int f = 0; f < 4; f++)
                    yield return null;
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(passDir, "stealth_01_inside_brush7.png"));

                // The player returns to the origin with stealth off, and the brush fade is
                // cleared.
                director.Player.transform.position = new Vector3(0f, midY, 0f);
                director.Player.UpdateContactShadowGrounding();
                director.Player.AnimDriver?.SetBrushStealthVisual(false);
                ClearFowBrushFadeForQa(fow);
                // These after-clear values are read before the fog reset, to show the state
                // between the two images. They appear only in the log, not in the metadata.
                int afterClearBrush = fow.Fog != null ? fow.Fog.LastViewerBrush : -1;
                bool afterClearMpb = BrushHasAnyPropertyBlockForQa("Brush_7_Mid_NW_Side");
                // The restored fog uses the same resolved viewer as V08, so image 2 can be
                // compared with the V08 captures.
                Vector2 restFow = ResolveNonBrushFowViewerXZ(mapData, new Vector2(-12.8f, 12.8f));
                fow.enabled = true;
                fow.Fog?.ResetAll();
                fow.ForceUpdateNow(restFow);
                if (wantFreeze)
                    fow.enabled = false;
                stealthRestoredId = fow.Fog != null ? fow.Fog.LastViewerBrush : -1;
                stealthRestoredMpb = BrushHasAnyPropertyBlockForQa("Brush_7_Mid_NW_Side");
                for (int f = 0; f < 4; f++)
                    yield return null;
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(passDir, "stealth_02_restored_v08.png"));

                Debug.Log(string.Format(
                    "[QA-0] Stealth verification: inside(brushId={0}, hasMpb={1}) -> afterClear(brushId={2}, hasMpb={3}) -> restored(brushId={4}, hasMpb={5}).",
                    stealthInsideId, stealthInsideMpb,
                    afterClearBrush, afterClearMpb,
                    stealthRestoredId, stealthRestoredMpb));
            }

            // The pose-integrity log is written only when suspension was requested.
            if (wantSuspend)
                LogBlastConePoseIntegrityForQa();

            // Screen size is read at the end of the run. totalImagesCaptured counts grid images
            // only, so the two stealth images are left out.
            Qa0ReproMetadata meta = new Qa0ReproMetadata
            {
                stageTag = _cfg.StageTag,
                unityVersion = Application.unityVersion,
                gpuName = SystemInfo.graphicsDeviceName,
                graphicsApi = SystemInfo.graphicsDeviceType.ToString(),
                screenWidth = Screen.width,
                screenHeight = Screen.height,
                srpBatcherEnabled = GraphicsSettings.useScriptableRenderPipelineBatching,
                postProcessingEnabled = postProcOn,
                qaFreezeTimeEnabled = wantFreeze,
                qaFreezeTimeSec = _cfg.QaFreezeTimeSec,
                qaSuspendAmbientRequested = wantSuspend,
                ambientLifeSuspended = suspReport.AmbientLifeSuspended,
                ambientParticleSystemsStopped = suspReport.AmbientParticleSystemsStopped,
                qaLocalLightsMode = localLightsMode.ToString(),
                qaLocalLightsPhaseSec = localLightsPhaseSec,
                maxShaderLightsPreserved = suspReport.MaxShaderLightsPreserved,
                v03NightActiveLocalLights = v03NightLights,
                v09NightActiveLocalLights = v09NightLights,
                v11NightActiveLocalLights = v11NightLights,
                v11NightLight0IntensitySum = v11NightLight0Sum,
                waterRipplesSuspended = suspReport.WaterRipplesSuspended,
                blastConesSuspended = suspReport.BlastConesSuspended,
                blastConesScaleNormalized = suspReport.BlastConesScaleNormalized,
                blastConesAnimFrozen = suspReport.BlastConesAnimFrozen,
                blastConesAnimatorFrozen = suspReport.BlastConesAnimatorFrozen,
                atmosphereUpdateSuspended = suspReport.AtmosphereUpdateSuspended,
                v08FowViewerX = v08FowX, v08FowViewerZ = v08FowZ,
                v08LastViewerBrush = v08Brush, v08Brush7HasMpb = v08HasMpb,
                v11FowViewerX = v11FowX, v11FowViewerZ = v11FowZ,
                v11LastViewerBrush = v11Brush, v11Brush7HasMpb = v11HasMpb,
                disableFowClearedBrushState = disableFowCleared,
                stealthVerifyExecuted = stealthExecuted,
                stealthInsideBrushId = stealthInsideId, stealthInsideBrush7HasMpb = stealthInsideMpb,
                stealthRestoredBrushId = stealthRestoredId, stealthRestoredBrush7HasMpb = stealthRestoredMpb,
                passes = passCount,
                delayBetweenPassesSec = _cfg.QaReproDelaySec,
                bootTimeAtFreezeSec = bootTimeAtFreeze,
                totalImagesCaptured = capturedPaths.Count,
                capturedRelativePaths = capturedPaths.ToArray()
            };

            // The metadata goes to the root of OutputDir, and File.WriteAllText replaces any file
            // of the same name from an earlier run.
            string metaPath = Path.Combine(_cfg.OutputDir, "qa0_run_meta.json");
            File.WriteAllText(metaPath, JsonUtility.ToJson(meta, true));

            // The summary log repeats the key settings and gives the path of the metadata file.
            Debug.Log(string.Format(
                "[QA-0] COMPLETE '{0}': freeze={1} (t={2:F2}s) suspendAmbient={3} passes={4} images={5} -> {6}",
                _cfg.StageTag, wantFreeze, _cfg.QaFreezeTimeSec, wantSuspend, passCount, capturedPaths.Count, metaPath));
        }
    }
}
