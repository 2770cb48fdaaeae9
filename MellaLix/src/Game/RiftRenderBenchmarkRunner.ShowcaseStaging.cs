using System.Collections;
using System.IO;
using MellaLix.Core;
using MellaLix.Player;
using MellaLix.UI;
using MellaLix.VFX;
using UnityEngine;

namespace MellaLix.Game
{
    /// <summary>
    /// Members the runner's pieces call that had no body anywhere. The showcase staging helpers
    /// resolve the arena's objects themselves, as their callers pass none.
    /// </summary>
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>The arena load in progress in RunRoutine; null when none.</summary>
        private AsyncOperation _sceneLoadOp;

        /// <summary>Freezes the shader clock at frozenTimeSec and leaves Time.timeScale running.</summary>
        private void EnableQa0TimeFreeze(float frozenTimeSec) => EnableQa0TimeFreeze(frozenTimeSec, false);

        /// <summary>Pushes the run's state to the HUD, as the director does each frame.</summary>
        private static void ApplyRunDirectorHud(ArenaGameDirector director, GameplayHUD hud)
        {
            if (hud == null) return;
            Transform p = director.Player.transform;
            hud.UpdateHud(director.Player.Logic, director.Xp, director.Inventory, director.Horde.Waves, director.Horde.Sim.ActiveCount,
                director.Horde.ActiveBoss, false, director.Horde.Sim.ActiveAgents, director.FogOfWar != null ? director.FogOfWar.Fog : null,
                new Vector2(p.position.x, p.position.z), new Vector2(p.forward.x, p.forward.z), director.MapData, director.Player.RecallController);
        }

        private static void RestorePlayerToFullHealth(RiftAtmosphereController atmo, RiftFogOfWarRenderer fow, ArenaGameDirector director,
            ArenaMapData mapData, VexStatusVfxRig statusRig, RiftAmbientLifeSystem ambientLife, Camera cam)
        {
            director.Player.Logic.Heal(director.Player.Logic.Stats.MaxHp);
            if (statusRig != null) statusRig.Sync(director.Player.Logic);
        }

        /// <summary>Places the player on the terrain at xz, facing yawDeg, posed on a clip at a fixed time.</summary>
        private void StagePlayer(Vector2 xz, float yawDeg, string clipName, float normalizedTime, bool ultVisual, bool doomReadyVisual)
        {
            var director = FindAnyObjectByType<ArenaGameDirector>();
            director.Player.transform.position = new Vector3(xz.x, SampleY(director.MapData, xz), xz.y);
            director.Player.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            director.Player.UpdateContactShadowGrounding();
            director.Player.AnimDriver?.SetUltVisualActive(ultVisual);
            director.Player.AnimDriver?.SetDoomReadyVisual(doomReadyVisual);
            director.Player.AnimDriver?.SetBrushStealthVisual(false);
            PlayClipDeterministic(director.Player.gameObject, clipName, normalizedTime);
        }

        /// <summary>Starts a new run and spawns the cast: archetype, XZ, yaw, and whether the spawn shield is kept.</summary>
        private void StageEnemies((EnemyArchetypeId, Vector2, float, bool)[] cast)
        {
            var director = FindAnyObjectByType<ArenaGameDirector>();
            director.Horde.StartNewRun();
            director.Horde.HealthBars?.HideAll();
            for (int i = 0; i < cast.Length; i++)
            {
                var (arch, xz, yawDeg, keepShield) = cast[i];
                int id = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(arch), xz, EliteModifier.None, 1f, 1f, true);
                EnemySimAgent agent = FindAgent(director.Horde.Sim.ActiveAgents, id);
                if (agent == null) continue;
                agent.Facing = new Vector2(Mathf.Sin(yawDeg * Mathf.Deg2Rad), Mathf.Cos(yawDeg * Mathf.Deg2Rad));
                if (!keepShield) agent.Shield = 0f;
            }
            Vector3 p = director.Player.transform.position;
            SyncAllActiveEnemyViews(director, director.MapData, director.FogOfWar, new Vector2(p.x, p.z));
        }

        /// <summary>
        /// Frames the focus, shows or hides the HUD, optionally focuses the local lights there,
        /// lets six frames settle and writes stills/&lt;shotName&gt;.png.
        /// </summary>
        private IEnumerator CaptureShowcaseShot(string shotName, Vector3 focus, float pitchDeg, float yawDeg, float distance, float fovDeg,
            bool showHud, bool focusLocalLights)
        {
            var director = FindAnyObjectByType<ArenaGameDirector>();
            if (director.Hud != null) director.Hud.transform.root.gameObject.SetActive(showHud);
            ApplyFocusPointCamera(Camera.main, focus, pitchDeg, yawDeg, distance, fovDeg);
            var culler = FindAnyObjectByType<RiftChunkCuller>();
            if (culler != null) culler.ForceRefresh();
            var atmo = FindAnyObjectByType<RiftAtmosphereController>();
            var ambientLife = focusLocalLights && atmo != null ? ResolveAmbientLifeSystem(atmo) : null;
            if (ambientLife != null)
            {
                Vector2 focusXZ = new Vector2(focus.x, focus.z);
                ambientLife.SetLocalLightFocusOverride(focusXZ);
                ambientLife.EvaluateLocalLightsNow(atmo.LastSample, focusXZ);
            }
            for (int i = 0; i < 6; i++) yield return null;
            yield return new WaitForEndOfFrame();
            CaptureFramebufferPng(Path.Combine(_cfg.OutputDir, "stills", shotName + ".png"));
        }
    }
}
