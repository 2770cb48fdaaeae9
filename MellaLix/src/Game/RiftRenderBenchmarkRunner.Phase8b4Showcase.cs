/*
 * Runs a scripted sequence of benchmark still captures. Gameplay, the camera rig and time are
 * frozen, and lighting and texture settings are forced to fixed values. The player and groups of
 * enemies are then staged for each shot, and the coroutine yields to CaptureShowcaseShot until
 * that image is done. Fog of war is off for the early shots and back on for the combat shots. The
 * day and night stills share one camera and cast. The occlusion shot hides the HUD, and the
 * settings shot shows it again.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MellaLix.Core;
using MellaLix.Persistence;
using MellaLix.Player;
using MellaLix.UI;
using MellaLix.VFX;
using Unity.Profiling;
using UnityEngine;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Each capture is awaited before the next scene is staged, so shots never mix. director,
        /// its Horde and Player are used without null checks, while camRig, culler, fow, atmo and
        /// hudCanvas may be null.
        /// </summary>
        IEnumerator RunPhase8b4ShowcaseCoroutine(ArenaGameDirector director, ArenaMapData mapData, RiftAtmosphereController atmo,
            RiftChunkCuller culler, RiftFogOfWarRenderer fow, Camera cam, CameraRigController camRig, GameObject hudCanvas)
        {
            string stillsDir = Path.Combine(_cfg.OutputDir, "stills");
            Directory.CreateDirectory(stillsDir);

            // Stopping these components keeps staged positions from being moved between shots.
            // Nothing here turns them back on at the end.
            director.enabled = false;
            director.Horde.enabled = false;
            director.Player.enabled = false;
            if (camRig != null) camRig.enabled = false;
            // A negative QaFreezeTimeSec falls back to 12 s, so -1 gives 12 and 5 gives 5. The
            // same value sets both the frozen local-light phase and the time freeze, so the two
            // agree.
            float freezeT = _cfg.QaFreezeTimeSec >= 0f ? _cfg.QaFreezeTimeSec : 12f;
            SuspendAmbientAndDynamicWorldForQa(director, atmo,
                suspendAmbientParticlesAndWorld: true,
                localLightsMode: RiftLocalLightEvalMode.FrozenPhase,
                localLightsPhaseSec: freezeT);
            EnableQa0TimeFreeze(freezeT);
            var ambientLife = ResolveAmbientLifeSystem(atmo);

            // Inactive objects are included. The result may be null, and the only later use is
            // null-conditional.
            var qaHud = FindAnyObjectByType<GameplayHUD>(FindObjectsInactive.Include);
            RiftTextureQualityRuntime.ApplyWorldTextureFiltering(true, RiftTextureQualityRuntime.DefaultAnisoLevel);
            // Shadows are turned on before the culler is disabled, so its per-frame work cannot
            // change visibility during the captures.
            if (culler != null)
            {
                culler.SetEnvironmentShadowsEnabled(true);
                culler.enabled = false;
            }

            var env = GameObject.Find("Environment_Rift");
            if (env != null)
            {
                // This loop only turns renderers on, never off. Any renderer whose object name
                // contains the horizon text, in any letter case, keeps its current state.
                var envRenderers = env.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < envRenderers.Length; i++)
                {
                    if (envRenderers[i] != null
                        && envRenderers[i].gameObject.name.IndexOf("bk_distant_horizon", System.StringComparison.OrdinalIgnoreCase) < 0)
                        envRenderers[i].enabled = true;
                }
            }
            RiftToonInking.ApplyToCharacterHierarchy(director.Player.gameObject);
            GlbGeometricNormalBuilder.ApplyToAllSceneRenderers(GlbNormalReconstructionMode.CreaseAngleWeighted, 60f);
            // The current fog parameters are saved before they are zeroed, so they can be written
            // back once the shots are done.
            var fowRestoreParams = Shader.GetGlobalVector("_RiftFowParams");
            if (fow != null) fow.enabled = false;
            Shader.SetGlobalVector("_RiftFowParams", Vector4.zero);

            // The first argument here is 0.42. The night still later uses 0.04 and then returns to
            // 0.42.
            if (atmo != null) atmo.ForcePreview(0.42f, RiftWeatherKind.Clear, 0f, 0f, true);

            // This height at the map origin is reused for every shot framed near the origin.
            float hy = SampleY(mapData, Vector2.zero);

            // ═══ C03 — Vex against the terrain brush, with two enemies nearby ═══
            var terrainPos = new Vector2(-10.2f, 10.6f);
            // This shot is off-centre, so it samples its own terrain height instead of reusing hy.
            float terrainY = SampleY(mapData, terrainPos);
            StagePlayer(terrainPos, 155f, "Idle_Loop", 0.35f, false, false);
            StageEnemies(new (EnemyArchetypeId, Vector2, float, bool)[]
            {
                (EnemyArchetypeId.BombThrower, new Vector2(-12.6f, 12.2f), 145f, false),
                (EnemyArchetypeId.Cultist, new Vector2(-8f, 12f), 205f, false),
            });
            // The focus point sits 0.65 above the sampled ground under the player.
            yield return StartCoroutine(CaptureShowcaseShot("C03_Vex_VsTerrainBrush",
                new Vector3(terrainPos.x, terrainY + 0.65f, terrainPos.y), 46f, 18f, 13.5f, 36f, false, true));

            // ═══ C04 — Minions showcase ═══
            StagePlayer(new Vector2(-3.4f, -1.2f), 120f, "Idle_Loop", 0.35f, false, false);
            StageEnemies(new (EnemyArchetypeId, Vector2, float, bool)[]
            {
                (EnemyArchetypeId.MeleeMinion, new Vector2(-1.4f, 0.5f), 190f, false),
                (EnemyArchetypeId.MeleeMinion, new Vector2(0.4f, -0.7f), 205f, false),
                (EnemyArchetypeId.NimbleRunner, new Vector2(1.9f, 0.9f), 215f, false),
                (EnemyArchetypeId.CasterMinion, new Vector2(-0.4f, 2.2f), 185f, false),
                (EnemyArchetypeId.Imp, new Vector2(3.2f, 2.4f), 210f, false),
            });
            yield return StartCoroutine(CaptureShowcaseShot("C04_Minions_Showcase",
                new Vector3(0.2f, hy + 0.85f, 0.8f), 42f, 16f, 13.2f, 36f, false, true));

            // ═══ C05 — Monsters showcase ═══
            StagePlayer(new Vector2(0f, -2.8f), 195f, "Idle_Loop", 0.35f, false, false);
            StageEnemies(new (EnemyArchetypeId, Vector2, float, bool)[]
            {
                (EnemyArchetypeId.BombThrower, new Vector2(-4.4f, -0.5f), 155f, false),
                (EnemyArchetypeId.Cultist, new Vector2(-2.5f, 0.6f), 165f, false),
                (EnemyArchetypeId.Shaman, new Vector2(2.3f, 0.4f), 205f, false),
                (EnemyArchetypeId.RiftGolem, new Vector2(4.6f, 1.2f), 215f, false),
                (EnemyArchetypeId.RiftBrute, new Vector2(0f, 1.6f), 185f, false),
                (EnemyArchetypeId.Demon, new Vector2(3.4f, 4.8f), 205f, false),
                (EnemyArchetypeId.BossElementalDragon, new Vector2(-3.8f, 4.8f), 165f, false),
            });
            yield return StartCoroutine(CaptureShowcaseShot("C05_Monsters_Showcase",
                new Vector3(0f, hy + 1.55f, 1.4f), 38f, 15f, 18.2f, 38f, false, true));

            // ═══ C01 — Vex close-up ═══
            StagePlayer(Vector2.zero, 195f, "Idle_Loop", 0.35f, false, false);
            StageEnemies(new (EnemyArchetypeId, Vector2, float, bool)[]
            {
                (EnemyArchetypeId.Wraith, new Vector2(-2.2f, 1.8f), 175f, false),
                (EnemyArchetypeId.Ghoul, new Vector2(0.1f, 2.5f), 185f, false),
                (EnemyArchetypeId.Imp, new Vector2(2.4f, 2f), 205f, false),
                (EnemyArchetypeId.MeleeMinion, new Vector2(-2.6f, -0.5f), 160f, false),
                (EnemyArchetypeId.NimbleRunner, new Vector2(2.2f, -0.6f), 215f, false),
            });
            yield return StartCoroutine(CaptureShowcaseShot("C01_Vex_CloseUp",
                new Vector3(0f, hy + 0.95f, 0f), 24f, 16f, 4.8f, 34f, false, true));

            // ═══ C06 — Same frustum, Day vs Night, with the deterministic combat cast ═══
            if (fow != null) { fow.enabled = true; fow.Fog?.ResetAll(); fow.ForceUpdateNow(Vector2.zero); }
            StagePlayer(Vector2.zero, 35f, "Spell1_Base", 0.32f, false, false);
            // The run is started before any spawning. Every DeterministicCast entry is then
            // spawned with no elite modifier, so the day and night stills show the same enemies in
            // the same places.
            director.Horde.StartNewRun();
            for (int i = 0; i < DeterministicCast.Length; i++)
            {
                var castEntry = DeterministicCast[i];
                var definition = EnemyArchetypeDefinition.CreatePreset(castEntry.Item1);
                director.Horde.Sim.SpawnEnemy(definition, castEntry.Item2, EliteModifier.None, 1f, 1f, false);
            }
            // The horde component is disabled, so enemy views and health bars are synced here
            // once, by hand.
            SyncAllActiveEnemyViews(director, mapData, fow, Vector2.zero);
            director.Horde.HealthBars?.SyncAll(director.Horde.Sim.ActiveAgents, mapData, fow?.Fog);
            // The HUD is filled once from the current director state, because nothing updates it
            // per frame during these shots.
            qaHud?.UpdateHud(director.Player.Logic, director.Xp, director.Inventory, director.Horde.Waves,
                director.Horde.Sim.ActiveCount, null, false, director.Horde.Sim.ActiveAgents, fow?.Fog,
                Vector2.zero, new Vector2(0.53f, 0.85f), mapData, null);
            // GameObject.Find only returns active objects. The banner is hidden only if it is
            // showing at this point.
            var milestoneBanner = GameObject.Find("MilestoneBanner");
            if (milestoneBanner != null) milestoneBanner.SetActive(false);
            yield return StartCoroutine(CaptureShowcaseShot("C06_Combat_GameplayCam_Day",
                new Vector3(0f, hy, 0f), 56f, 15f, 22f, 38f, true, true));
            // Only this preview value differs between the day and night calls, whose camera
            // arguments are identical. The two stills therefore differ in lighting alone.
            if (atmo != null) atmo.ForcePreview(0.04f, RiftWeatherKind.Clear, 0f, 0f, true);
            yield return StartCoroutine(CaptureShowcaseShot("C06_Combat_GameplayCam_Night",
                new Vector3(0f, hy, 0f), 56f, 15f, 22f, 38f, true, true));
            if (atmo != null) atmo.ForcePreview(0.42f, RiftWeatherKind.Clear, 0f, 0f, true);

            // ═══ C07 — Occlusion X-Ray: Vex behind a turret; HUD hidden ═══
            if (hudCanvas != null) hudCanvas.SetActive(false);
            // If the turret is not found, a fixed map point is used, with its height sampled from
            // the map.
            var turret = GameObject.Find("Turret_Blue_T1_Mid");
            Vector3 turretBase = turret != null
                ? turret.transform.position
                : new Vector3(-25.4f, SampleY(mapData, new Vector2(-25.4f, -14.2f)), -14.2f);
            // The player is placed 1.2 along x and 2.6 along z from the turret base. A base at
            // (-25.4, -14.2) puts the player at (-24.2, -11.6).
            var occludedPos = new Vector2(turretBase.x + 1.2f, turretBase.z + 2.6f);
            StagePlayer(occludedPos, 185f, "Idle_Loop", 0.35f, false, false);
            // The fog is recentred on the player's new spot before the capture.
            if (fow != null) fow.ForceUpdateNow(occludedPos);
            yield return StartCoroutine(CaptureShowcaseShot("C07_Vex_OccludedXRay_Stencil4",
                new Vector3(turretBase.x, turretBase.y + 1.8f, turretBase.z), 48f, 18f, 14.5f, 36f, false, false));

            // ═══ C08 — Settings UI on its graphics tab ═══
            var settingsGo = new GameObject("Phase8B4SettingsProof");
            var settingsUi = settingsGo.AddComponent<SettingsUI>();
            var worldCanvas = hudCanvas != null ? hudCanvas.transform : null;
            // Without a HUD canvas there is nowhere to build the settings UI, so the C08 still is
            // skipped.
            if (worldCanvas != null)
            {
                // The canvas is shown again because the occlusion shot hid it.
                hudCanvas.SetActive(true);
                settingsUi.Build(worldCanvas, delegate { }, false);
                settingsUi.Open();
                // The private SelectTab is called with (1, false). If it cannot be found,
                // GetMethod returns null, the call is skipped and the panel stays on its default
                // tab.
                typeof(SettingsUI).GetMethod("SelectTab", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(settingsUi, new object[] { 1, false });
                // These few frames let the UI lay itself out before the scroll views are searched.
                for (int i = 0; i < 3; i++) yield return null;
                var sr = settingsGo.GetComponentsInChildren<UnityEngine.UI.ScrollRect>(true);
                // If no scroll views sit under the settings object, the search widens to the whole
                // canvas.
                if (sr.Length == 0 && worldCanvas != null) sr = worldCanvas.GetComponentsInChildren<UnityEngine.UI.ScrollRect>(true);
                for (int i = 0; i < sr.Length; i++)
                    if (sr[i] != null && sr[i].gameObject.activeInHierarchy) sr[i].verticalNormalizedPosition = 0f;
                for (int i = 0; i < 4; i++) yield return null;
                // Reading the framebuffer after WaitForEndOfFrame captures the fully rendered
                // frame.
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(System.IO.Path.Combine(stillsDir, "C08_SettingsUI_GraphicsTab.png"));
            }
            // Fog, its shader parameters and toon inking are restored after this cleanup. The
            // gameplay components stay disabled.
            Destroy(settingsGo);
            if (fow != null) fow.enabled = true;
            Shader.SetGlobalVector("_RiftFowParams", fowRestoreParams);
            RiftToonInking.SetEnabled(true);
            Debug.Log($"[Phase8B4] Showcase COMPLETE '{_cfg.StageTag}' -> {stillsDir}");
        }
    }
}
