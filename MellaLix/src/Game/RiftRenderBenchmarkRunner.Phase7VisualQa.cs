/*
 * Runs a scripted visual QA capture pass that saves one PNG per scene into _cfg.OutputDir. It
 * first parks the arena simulation and forces map renderers on, then places the hero and a fixed
 * camera. It captures river shots at night and day, two boon card screens, five vista shots, and
 * threat ring shots at day and night. Before each capture it waits a few frames and then for end
 * of frame, so atmosphere, fog and UI changes are drawn before CaptureFramebufferPng reads the
 * framebuffer. A separate coroutine later lifts the time freeze and restores the dynamic world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using MellaLix.Core;
using MellaLix.Player;
using MellaLix.UI;
using MellaLix.VFX;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Waits six frames, then calls DisableQa0TimeFreeze before RestoreQaDynamicWorldIfNeeded,
        /// passing null to the latter.
        /// </summary>
        private IEnumerator QaRestoreDynamicWorldSoon()
        {
            const int waitFrames = 6;
            for (int f = 0; f < waitFrames; f++)
            {
                yield return null;
            }

            DisableQa0TimeFreeze();
            RestoreQaDynamicWorldIfNeeded(null);
        }

        private IEnumerator RunPhase7BalanceVisualQaCoroutine(
            ArenaGameDirector director,
            ArenaMapData mapData,
            RiftAtmosphereController atmo,
            RiftChunkCuller culler,
            RiftFogOfWarRenderer fow,
            Camera cam,
            CameraRigController camRig,
            GameObject hudCanvas)
        {
            // Creates the output folder, including any missing parent folders, so every later PNG
            // write has a target; it does nothing if the folder already exists.
            Directory.CreateDirectory(_cfg.OutputDir);

            // Park the dynamic simulation so no enemies walk into the frame.
            director.enabled = false;
            // Director, Horde and Player are used without null checks, so all three must exist
            // when this coroutine starts.
            director.Horde.enabled = false;
            director.Player.enabled = false;
            // The camera is positioned by hand below, so the rig is switched off first.
            if (camRig != null) camRig.enabled = false;
            if (culler != null) culler.enabled = false;
            if (hudCanvas != null) hudCanvas.SetActive(true);

            // Proof everything renders: show every mesh in the shaped map (the
            // distant-horizon previews are kept off).
            var mapRoot = GameObject.Find("Environment_Rift");
            if (mapRoot != null)
            {
                // Passing true also collects renderers on inactive objects, though enabling a
                // renderer does not activate its GameObject.
                foreach (var r in mapRoot.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    // Any renderer whose object name contains this text in any letter case is left
                    // as it is.
                    if (r.gameObject.name.IndexOf("bk_distant_horizon", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    r.enabled = true;
                }
            }

            // Hero dolly position.
            Vector2 heroXZ = new Vector2(58f, -57f);
            // SampleY supplies the terrain height, so the hero stands on the ground at (58, y,
            // -57), turned 180 degrees about Y.
            float heroY = SampleY(mapData, heroXZ);
            director.Player.transform.position = new Vector3(heroXZ.x, heroY, heroXZ.y);
            director.Player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            // Fog of war is refreshed at once around the hero, without waiting for the renderer's
            // own update.
            if (fow != null) fow.ForceUpdateNow(heroXZ);

            if (atmo != null)
                atmo.ForcePreview(0.05f, RiftWeatherKind.Clear, 0.1f, 0f, true);

            // Place game camera facing the hero.
            Vector3 heroPivot = new Vector3(57f, heroY, -57f);
            // The pivot sits one unit in X from the hero, so the camera ends at (57, heroY + 16.5,
            // -69.5), looking down at the pivot.
            cam.fieldOfView = 42f;
            cam.transform.position = heroPivot + new Vector3(0f, 16.5f, -12.5f);
            cam.transform.LookAt(heroPivot);

            // 01 — bot river night.
            for (int i = 0; i < 6; i++) yield return null;
            // The first shot waits six frames and later shots wait four; WaitForEndOfFrame makes
            // the read happen after the frame has rendered.
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(
                Path.Combine(_cfg.OutputDir, "01_bot_river_night_fixed.png"));

            // 02 — same encounter, clear day.
            if (atmo != null)
                atmo.ForcePreview(0.45f, RiftWeatherKind.Clear, 0.0f, 0f, true);
            for (int i = 0; i < 4; i++) yield return null;
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(
                Path.Combine(_cfg.OutputDir, "02_bot_river_day_fixed.png"));

            // 03 — boon screen, Set A.
            {
                // If no BoonSelectionUI exists, even an inactive one, shots 03 and 04 are skipped
                // and numbering jumps to 05.
                var boonUi = FindAnyObjectByType<BoonSelectionUI>(FindObjectsInactive.Include);
                if (boonUi != null)
                {
                    var setA = new List<AugmentDefinition>
                    {
                        AugmentCatalog.GetById("tempo_cadence"),
                        AugmentCatalog.GetById("echoing_hex"),
                        AugmentCatalog.GetById("forbidden_pact"),
                    };
                    // The selection callback does nothing; the last lambda returns 1 only for
                    // tempo_cadence, while Set B gets 0 for every id.
                    boonUi.Show(setA, _ => { }, id => id == "tempo_cadence" ? 1 : 0);
                    for (int i = 0; i < 4; i++) yield return null;
                    yield return new WaitForEndOfFrame();
                    CaptureFramebufferPng(
                        Path.Combine(_cfg.OutputDir, "03_boon_cards_setA.png"));

                    // 04 — boon screen, Set B.
                    var setB = new List<AugmentDefinition>
                    {
                        AugmentCatalog.GetById("iron_resolve"),
                        AugmentCatalog.GetById("shattering_impact"),
                        AugmentCatalog.GetById("umbral_aegis"),
                    };
                    boonUi.Show(setB, _ => { }, _ => 0);
                    for (int i = 0; i < 4; i++) yield return null;
                    yield return new WaitForEndOfFrame();
                    CaptureFramebufferPng(
                        Path.Combine(_cfg.OutputDir, "04_boon_cards_setB.png"));
                    // Hiding the cards keeps them out of every later vista shot.
                    boonUi.Hide();
                }
            }

            // Vista camera.
            var gameCamOffset = Core.CameraRigMath.ComputeCameraOffset(22f, 56f, 15f);
            cam.fieldOfView = 38f;
            cam.farClipPlane = 280f;
            // ctx is passed by ref to each MoveWalkthroughCamera call, so changes made by one move
            // are seen by the next.
            var ctx = new WalkthroughContext { director = director, mapData = mapData, atmo = atmo, fow = fow, cam = cam, gameCamOffset = gameCamOffset };

            // 05–09 — vista montage: corners + rim + Red Base.
            MoveWalkthroughCamera(new Vector2(92f, -82f), 0.45f, ref ctx);
            for (int i = 0; i < 4; i++) yield return null;
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, "05_vista_bot_se_day.png"));

            MoveWalkthroughCamera(new Vector2(112f, -26f), 0.45f, ref ctx);
            for (int i = 0; i < 4; i++) yield return null;
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, "06_vista_east_wall_day.png"));

            MoveWalkthroughCamera(new Vector2(106f, 104f), 0.45f, ref ctx);
            for (int i = 0; i < 4; i++) yield return null;
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, "07_vista_top_ne_redbase_day.png"));

            MoveWalkthroughCamera(new Vector2(12f, 112f), 0.45f, ref ctx);
            for (int i = 0; i < 4; i++) yield return null;
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, "08_vista_north_rim_day.png"));

            // Same spot as shot 05, taken with 0.78 in place of 0.45 for the dusk version.
            MoveWalkthroughCamera(new Vector2(92f, -82f), 0.78f, ref ctx);
            for (int i = 0; i < 4; i++) yield return null;
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, "09_vista_bot_se_dusk.png"));

            // 10–11 — threat ring preview.
            if (director != null && director.ThreatRing != null)
            {
                // Three agents built only for the preview, with ids 9001 to 9003 (one heavy, two
                // fodder); they are handed to ForcePreview and to nothing else.
                var fodder = EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.Fodder);
                var heavy = EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.TheMarshal);
                var envAgents = new List<EnemySimAgent>
                {
                    new EnemySimAgent { Id = 9001, Def = heavy, Position = new Vector2(18f, 22f), Alive = true, Elite = EliteModifier.None },
                    new EnemySimAgent { Id = 9002, Def = fodder, Position = new Vector2(-42f, 6f), Alive = true, Elite = EliteModifier.None },
                    new EnemySimAgent { Id = 9003, Def = fodder, Position = new Vector2(12f, -110f), Alive = true, Elite = EliteModifier.None },
                };

                MoveWalkthroughCamera(Vector2.zero, 0.45f, ref ctx);
                // The pause is pushed under the key QaThreatRing and popped under the same key at
                // the end.
                director.TimeController.PushPause("QaThreatRing");
                director.ThreatRing.ForcePreview(envAgents);
                for (int i = 0; i < 4; i++) yield return null;
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, "10_mgs4_threat_ring_day.png"));

                // 11 — night.
                MoveWalkthroughCamera(Vector2.zero, 0.04f, ref ctx);
                // The preview is applied again after the camera move and light change for the
                // night shot.
                director.ThreatRing.ForcePreview(envAgents);
                for (int i = 0; i < 4; i++) yield return null;
                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, "11_mgs4_threat_ring_night.png"));

                // Visuals are reset before the pause is popped, so the preview is gone when time
                // resumes.
                director.ThreatRing.ResetVisuals();
                director.TimeController.PopPause("QaThreatRing");
            }

            // Logs where the captures were written; this is reached whether or not the boon and
            // threat ring sections ran.
            Debug.Log($"[Phase7VisualQa] COMPLETE -> {_cfg.OutputDir}");
        }
    }
}
