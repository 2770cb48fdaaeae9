/*
 * Runs a scripted gameplay QA pass in four sequences, saving every rendered frame as a PNG and
 * writing pass/fail metrics to a JSON report. The director, horde update, camera rig and HUD are
 * switched off, so this coroutine alone places the player, the agents and the camera each frame.
 * It then yields to end of frame and measures and captures what was drawn. Each sequence starts a
 * fresh horde run, and all four add to one shared GameplayQaReport. Time.captureFramerate is fixed
 * for the whole run and cleared before the report is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using MellaLix.Core;
using MellaLix.Horde;
using MellaLix.Player;
using MellaLix.VFX;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>
        /// Must be started as a coroutine. atmo, culler, fow, camRig and hudCanvas are null-checked
        /// before use, but director, its Horde and Player, and mapData are used directly.
        /// </summary>
        private IEnumerator RunStage4GameplayQaCoroutine(ArenaGameDirector director, ArenaMapData mapData, RiftAtmosphereController atmo, RiftChunkCuller culler, RiftFogOfWarRenderer fow, Camera cam, CameraRigController camRig, GameObject hudCanvas)
        {
            ApplyTexFilterOverrideIfRequested();
            ApplyAaModeOverrideIfRequested(cam);
            if (hudCanvas != null) hudCanvas.SetActive(false);
            // Disabling these MonoBehaviours stops their Unity Update callbacks, while the player
            // stays enabled so its own update keeps running between scripted steps.
            director.enabled = false;
            director.Horde.enabled = false;
            director.Horde.StartNewRun();
            director.Horde.HealthBars?.HideAll();
            director.Player.enabled = true;
            if (camRig != null) camRig.enabled = false;
            if (atmo != null) atmo.ForcePreview(0.42f, RiftWeatherKind.Clear, 0f, 0f, true);
            // With a capture framerate of 30, Time.deltaTime is a fixed 1/30 s however slow
            // rendering and PNG writing are, so frame index fi maps to fi/30 seconds of game time.
            Time.captureFramerate = 30;

            // Pass flags start true and are only ever cleared on a failed check; the ramp minimum
            // alpha starts at 1 and is only lowered.
            var report = new GameplayQaReport();
            report.vexAirborneShadowGroundedPass = true;
            report.largeUnitMinAlphaOnRamp = 1.0f;
            report.fowHiddenZeroShadowPass = true;

            var vexDir = System.IO.Path.Combine(_cfg.OutputDir, "seq1_vex_jumps");
            System.IO.Directory.CreateDirectory(vexDir);
            Vector2 jumpOrigin = new Vector2(-4f, -3f);
            float jumpOriginY = SampleY(mapData, jumpOrigin);
            // Places the player on the sampled floor before the first frame and re-grounds its
            // contact shadow, so the disc starts level with the terrain.
            director.Player.transform.position = new Vector3(jumpOrigin.x, jumpOriginY, jumpOrigin.y);
            director.Player.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
            director.Player.UpdateContactShadowGrounding();
            // The shadow disc is found by child name; if it is missing, altitude is still recorded
            // but no shadow-ground error is measured.
            Transform jumpShadowT = director.Player.transform.Find("ContactShadowDisc");
            Renderer jumpShadowR = jumpShadowT != null ? jumpShadowT.GetComponent<Renderer>() : null;
            bool triggeredBurst = false;
            bool triggeredBlast = false;
            bool triggeredThreshold = false;
            SpellCastRequest castRequest = default;

            // 150 frames, or five seconds at the fixed 30 fps.
            for (int fi = 0; fi < 150; fi++)
            {
                if (fi < 27)
                {
                    // fi/26 runs from 0 to 1 over frames 0–26, so the player walks from (-4,-3)
                    // and lands exactly on (1.5,1.5) at frame 26; frame 27 matches no branch and
                    // is left to the player's own update.
                    Vector2 jumpXZ = Vector2.Lerp(jumpOrigin, new Vector2(1.5f, 1.5f), fi / 26f);
                    float floorY = SampleY(mapData, jumpXZ);
                    director.Player.transform.position = new Vector3(jumpXZ.x, floorY, jumpXZ.y);
                    director.Player.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
                    director.Player.AnimDriver?.UpdateLocomotion(1f, true);
                }
                else if (fi == 28)
                {
                    // The leap target is 1.2 units back along both -X and -Z from wherever the
                    // walk ended.
                    Vector3 burstTgt = director.Player.transform.position - new Vector3(1.2f, 0f, 1.2f);
                    director.Player.TriggerBlastLeap(burstTgt);
                }
                else if (fi == 58 && !triggeredBurst)
                {
                    // Teleports the player to a new spot at frame 58 and casts ability slot 3 at
                    // (12,10); the result goes into castRequest and is not read back here.
                    Vector2 pitPos = new Vector2(-5f, -4f);
                    director.Player.transform.position = new Vector3(pitPos.x, SampleY(mapData, pitPos), pitPos.y);
                    director.Player.Logic.TryCastSpell(3, new Vector2(12f, 10f), out castRequest);
                    triggeredBurst = true;
                }
                else if (fi >= 65 && !triggeredThreshold && director.Player.Logic.CanRecastR)
                {
                    director.Player.Logic.TryCastSpell(3, new Vector2(12f, 10f), out castRequest);
                    triggeredThreshold = true;
                }
                else if (fi == 102 && !triggeredBlast)
                {
                    var v = director.Player.transform.position;
                    // Applies a knock-up hit centred on the player's own XZ: 1 damage, 0.65 s of
                    // crowd control, with perfect-dash triggering turned off.
                    director.Player.Logic.TryApplyEnemyHit(new PlayerHitEffect
                    {
                        Damage = 1.0f,
                        CcKind = PlayerCcKind.KnockUp,
                        CcDuration = 0.65f,
                        CanTriggerPerfectDash = false
                    }, new Vector2(v.x, v.z));
                    triggeredBlast = true;
                }

                var vPos = director.Player.transform.position;
                Vector2 vXZ = new Vector2(vPos.x, vPos.z);
                // The camera follows the player's current XZ, and fog of war is recentred there,
                // before the frame renders.
                ApplyBookmarkCamera(cam, new CameraBookmark { FocusXZ = vXZ, PitchDeg = 50f, YawDeg = 15f, Distance = 16.5f, FovDeg = 38.0f }, mapData);
                if (fow != null) fow.ForceUpdateNow(vXZ);
                // The chunk culler is refreshed only on every 6th frame (0, 6, 12, …).
                if (culler != null && (fi % 6) == 0) culler.ForceRefresh();

                // Waiting for end of frame means the measurements and capture below see the state
                // after this frame's updates and rendering.
                yield return new WaitForEndOfFrame();

                // Ground height is sampled under the XZ read before the yield, so altitude is
                // measured against that spot.
                float yGround = SampleY(mapData, vXZ);
                float altitude = director.Player.transform.position.y - yGround;
                if (altitude > report.vexMaxAltitudeSeen) report.vexMaxAltitudeSeen = altitude;
                // Only frames more than 0.2 above the floor count as airborne for the shadow
                // check.
                if (altitude > 0.2f)
                {
                    report.vexAirborneFramesChecked++;
                    if (jumpShadowT != null && jumpShadowT.gameObject.activeSelf)
                    {
                        // The disc is expected 0.014 above the ground. Example: ground 1.0 and
                        // disc at 1.1 gives error 0.086, which passes; an error over 0.12 fails
                        // the whole sequence.
                        float shadowGroundErr = Mathf.Abs(jumpShadowT.position.y - (yGround + 0.014f));
                        if (shadowGroundErr > report.vexMaxShadowGroundError) report.vexMaxShadowGroundError = shadowGroundErr;
                        if (shadowGroundErr > 0.12f) report.vexAirborneShadowGroundedPass = false;
                    }
                }
                // Four-digit padding keeps frame files in numeric order when sorted by name.
                CaptureFramebufferPng(System.IO.Path.Combine(vexDir, $"frame_{fi:D4}.png"));
            }

            var enemyDir = System.IO.Path.Combine(_cfg.OutputDir, "seq2_enemies_leap_burrow_death");
            System.IO.Directory.CreateDirectory(enemyDir);
            director.Horde.StartNewRun();
            Vector2 testAnchor = new Vector2(0f, 0f);
            // The player is parked at (-6.5,-5), away from the spawn cluster, and re-grounded for
            // this sequence.
            director.Player.transform.position = new Vector3(-6.5f, SampleY(mapData, new Vector2(-6.5f, -5f)), -5f);
            director.Player.UpdateContactShadowGrounding();
            // Spawn ids are kept so each agent can be looked up again every frame.
            int idWarwick = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MiniBossWarwick), new Vector2(-3.5f, 3.2f), EliteModifier.None, 1f, 1f);
            int idRekSai = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MiniBossEternumRekSai), new Vector2(3.8f, 2.2f), EliteModifier.None, 1f, 1f);
            int idBaron = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.BossBaronNashor), new Vector2(0.5f, 5.2f), EliteModifier.None, 1f, 1f);
            int idM1 = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MeleeMinion), new Vector2(-2.2f, -1.8f), EliteModifier.None, 1f, 1f);
            int idM2 = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MeleeMinion), new Vector2(2.0f, -1.5f), EliteModifier.None, 1f, 1f);
            int idM3 = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.CasterMinion), new Vector2(0.2f, -3.0f), EliteModifier.None, 1f, 1f);

            // One property block is reused for every shadow-alpha read in this loop.
            var pbEnemy = new MaterialPropertyBlock();
            bool rsFade = false, rsShow = false;
            bool baronFade = false, baronShow = false;
            // deathRecycle stays true unless Warwick's disc is seen active after the kill;
            // poolReused turns true only when a respawned melee minion shows a full-alpha disc.
            bool deathRecycle = true, poolReused = false;

            for (int fi = 0; fi < 165; fi++)
            {
                // Agents are looked up by id each frame; a lookup that returns null is skipped by
                // the checks below.
                var ags = director.Horde.Sim.ActiveAgents;
                var aWarwick = FindAgent(ags, idWarwick);
                var aRek = FindAgent(ags, idRekSai);
                var aBaron = FindAgent(ags, idBaron);

                if (fi == 10 && aWarwick != null)
                {
                    // At frame 10 Warwick is forced into a 0.7 s leap from its current position
                    // toward (2.8,-1.2).
                    aWarwick.ActionState = EnemyActionState.Leaping;
                    aWarwick.ActionStartPos = aWarwick.Position;
                    aWarwick.ActionTargetPos = new Vector2(2.8f, -1.2f);
                    aWarwick.ActionDir = (aWarwick.ActionTargetPos - aWarwick.ActionStartPos).normalized;
                    aWarwick.ActionDuration = 0.7f;
                    aWarwick.ActionRemaining = 0.7f;
                    aWarwick.LeapProgress = 0f;
                }
                if (fi == 36)
                {
                    // Both burrowers go underground from frame 36 to 64; the view checks expect
                    // their discs hidden during frames 48–60 and shown again from frame 78.
                    if (aRek != null) aRek.IsBurrowed = true;
                    if (aBaron != null) aBaron.IsBurrowed = true;
                }
                if (fi == 65)
                {
                    if (aRek != null) aRek.IsBurrowed = false;
                    if (aBaron != null) aBaron.IsBurrowed = false;
                }
                if (fi == 88)
                {
                    // 999999 true damage at frame 88 kills the three minions and Warwick, so from
                    // frame 90 Warwick's disc must be inactive.
                    var vpl = new DamagePayload { Damage = 999999f, IsTrueDamage = true };
                    director.Horde.Sim.DamageSingle(idM1, vpl);
                    director.Horde.Sim.DamageSingle(idM2, vpl);
                    director.Horde.Sim.DamageSingle(idM3, vpl);
                    director.Horde.Sim.DamageSingle(idWarwick, vpl);
                }
                if (fi == 126)
                {
                    // Three new minions spawn at frame 126 near the dead ones' spots, giving the
                    // pool check from frame 132 something to find.
                    director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MeleeMinion), new Vector2(-2.2f, -1.5f), EliteModifier.None, 1f, 1f);
                    director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MeleeMinion), new Vector2(2.2f, -1.5f), EliteModifier.None, 1f, 1f);
                    director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.CasterMinion), new Vector2(0.0f, -2.8f), EliteModifier.None, 1f, 1f);
                }

                if (aWarwick != null && aWarwick.ActionState == EnemyActionState.Leaping)
                {
                    // The leap is stepped by hand at the fixed 1/30 s. Example: after three steps,
                    // remaining is 0.6 and progress is 1-0.6/0.7 ≈ 0.143; the leap ends after
                    // about 21 frames. The 0.05 floor keeps the division finite for a zero
                    // duration.
                    aWarwick.ActionRemaining = Mathf.Max(0f, aWarwick.ActionRemaining - (1f/30f));
                    aWarwick.LeapProgress = 1f - Mathf.Clamp01(aWarwick.ActionRemaining / Mathf.Max(0.05f, aWarwick.ActionDuration));
                    aWarwick.Position = Vector2.Lerp(aWarwick.ActionStartPos, aWarwick.ActionTargetPos, aWarwick.LeapProgress);
                    if (aWarwick.ActionRemaining <= 0f) { aWarwick.ActionState = EnemyActionState.None; aWarwick.LeapProgress = 0f; }
                }

                var pPos = director.Player.transform.position;
                Vector2 pXZ = new Vector2(pPos.x, pPos.z);
                // Pushes the current agent state into their views before rendering, using the
                // player's XZ.
                SyncAllActiveEnemyViews(director, mapData, fow, pXZ);

                ApplyBookmarkCamera(cam, new CameraBookmark { FocusXZ = new Vector2(0f, 1.2f), PitchDeg = 52f, YawDeg = 15f, Distance = 20.5f, FovDeg = 38.0f }, mapData);
                // Fog is centred on the fixed anchor (0,0), not on the player, so all units in the
                // shot share one visibility frame.
                if (fow != null) fow.ForceUpdateNow(testAnchor);
                if (culler != null && (fi % 8) == 0) culler.ForceRefresh();

                yield return new WaitForEndOfFrame();

                // Scans every enemy view in the scene each frame; inactive or destroyed views are
                // skipped.
                var aList = UnityEngine.Object.FindObjectsByType<EnemyVisualView>(FindObjectsSortMode.None);
                foreach (var iv in aList)
                {
                    if (iv == null || !iv.gameObject.activeInHierarchy) continue;
                    var cs = iv.transform.Find("ContactShadowDisc");
                    if (cs == null) continue;
                    var shadowR = cs.GetComponent<Renderer>();
                    // Alpha defaults to 1 when the disc has no property block, so only an
                    // explicitly set alpha can count as a fade.
                    float shadowAlpha = 1f;
                    if (shadowR != null && shadowR.HasPropertyBlock())
                    {
                        shadowR.GetPropertyBlock(pbEnemy);
                        shadowAlpha = pbEnemy.GetFloat(UnitContactShadowUtility.PropInstanceAlpha);
                    }

                    // Frames 10–34 cover the leap; a frame counts as mid-fade when the disc is
                    // active with alpha strictly between 0.05 and 0.95.
                    if (iv.name.Contains("Warwick") && fi >= 10 && fi <= 34)
                    {
                        float fY = SampleY(mapData, new Vector2(iv.transform.position.x, iv.transform.position.z));
                        float aAlt = iv.transform.position.y - fY;
                        if (aAlt > report.warwickMaxAltitudeSeen) report.warwickMaxAltitudeSeen = aAlt;
                        if (cs.gameObject.activeSelf && shadowAlpha > 0.05f && shadowAlpha < 0.95f) report.warwickIntermediateFadeFrames++;
                    }

                    if (iv.name.Contains("Warwick") && fi >= 90 && fi <= 110)
                    {
                        if (cs.gameObject.activeSelf) deathRecycle = false;
                    }

                    if (iv.name.Contains("RekSai"))
                    {
                        if (fi >= 48 && fi <= 60 && !cs.gameObject.activeSelf) rsFade = true;
                        if (fi >= 78 && cs.gameObject.activeSelf) rsShow = true;
                    }
                    if (iv.name.Contains("Baron"))
                    {
                        if (fi >= 48 && fi <= 60 && !cs.gameObject.activeSelf) baronFade = true;
                        if (fi >= 78 && cs.gameObject.activeSelf) baronShow = true;
                    }
                    // Matches any view whose name contains "MeleeMinion", so any active melee
                    // minion disc at alpha above 0.95 sets the flag.
                    if (fi >= 132 && iv.name.Contains("MeleeMinion") && cs.gameObject.activeSelf && shadowAlpha > 0.95f) poolReused = true;
                }

                CaptureFramebufferPng(System.IO.Path.Combine(enemyDir, $"frame_{fi:D4}.png"));
            }
            // The leap passes only if Warwick rose above 2.5 and showed at least four mid-fade
            // frames.
            report.warwickLeapSmoothFadePass = (report.warwickMaxAltitudeSeen > 2.5f && report.warwickIntermediateFadeFrames >= 4);
            report.reksaiBaronBurrowFadePass = (rsFade && rsShow && baronFade && baronShow);
            report.deathAndPoolRecyclePass = (deathRecycle && poolReused);

            var rampDir = System.IO.Path.Combine(_cfg.OutputDir, "seq3_ramps_stairs_large_units");
            System.IO.Directory.CreateDirectory(rampDir);
            director.Horde.StartNewRun();
            int idBrute = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.RiftBrute), new Vector2(-10f, 10f), EliteModifier.None, 1f, 1f);
            int idOgre = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.Ogre), new Vector2(-13f, 13f), EliteModifier.None, 1f, 1f);
            int idMinion = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MeleeMinion), new Vector2(-11f, 14f), EliteModifier.None, 1f, 1f);

            // Frames 0–59 move the group along a flat diagonal, and frames 60–119 move it along
            // the ramp path.
            for (int fi = 0; fi < 120; fi++)
            {
                bool onRamp = (fi >= 60);
                // t restarts per half: fi=60 gives 0/59 = 0 at the ramp start, and fi=119 gives 1
                // at its end.
                float t = (fi % 60) / 59f;
                Vector2 bPos = onRamp ? Vector2.Lerp(new Vector2(-49f, -47f), new Vector2(-65f, -63f), t) : Vector2.Lerp(new Vector2(-8f, 8f), new Vector2(-22f, 22f), t);
                Vector2 oPos = onRamp ? Vector2.Lerp(new Vector2(-53f, -51f), new Vector2(-68f, -66f), t) : Vector2.Lerp(new Vector2(-11f, 11f), new Vector2(-25f, 25f), t);
                // The minion and the player keep fixed offsets from the brute, so all four units
                // stay in frame together.
                Vector2 cPos = bPos + new Vector2(2.8f, -1.8f);
                Vector2 pPos = bPos + new Vector2(-2.6f, 1.8f);

                // Facing is set along the direction of travel for each half.
                SetAgentPos(director.Horde.Sim.ActiveAgents, idBrute, bPos, onRamp ? new Vector2(-1f, -1f) : new Vector2(-1f, 1f));
                SetAgentPos(director.Horde.Sim.ActiveAgents, idOgre, oPos, onRamp ? new Vector2(-1f, -1f) : new Vector2(-1f, 1f));
                SetAgentPos(director.Horde.Sim.ActiveAgents, idMinion, cPos, onRamp ? new Vector2(-1f, -1f) : new Vector2(-1f, 1f));
                director.Player.transform.position = new Vector3(pPos.x, SampleY(mapData, pPos), pPos.y);
                director.Player.UpdateContactShadowGrounding();

                SyncAllActiveEnemyViews(director, mapData, fow, pPos);

                // The ogre's shadow is evaluated directly from the terrain on every frame, flat
                // half included, tracking the steepest slope and the lowest alpha seen.
                float ogreYRamp = SampleY(mapData, oPos);
                var ogrePl = UnitContactShadowUtility.Evaluate(mapData, new Vector3(oPos.x, ogreYRamp, oPos.y), 4.4f, false, false);
                if (ogrePl.SlopeDegrees > report.maxRampSlopeObservedDeg) report.maxRampSlopeObservedDeg = ogrePl.SlopeDegrees;
                if (ogrePl.Alpha < report.largeUnitMinAlphaOnRamp) report.largeUnitMinAlphaOnRamp = ogrePl.Alpha;

                Vector2 midFocus = (bPos + oPos) * 0.5f;
                ApplyBookmarkCamera(cam, new CameraBookmark { FocusXZ = midFocus, PitchDeg = 46f, YawDeg = 15f, Distance = 20.0f, FovDeg = 38.0f }, mapData);
                if (fow != null) fow.ForceUpdateNow(midFocus);
                if (culler != null && (fi % 4) == 0) culler.ForceRefresh();

                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(System.IO.Path.Combine(rampDir, $"frame_{fi:D4}.png"));
            }
            // Passes only when a slope above 5 degrees was reached and the ogre's shadow alpha
            // dropped below 0.85.
            report.largeUnitsSteepRampFadePass = (report.maxRampSlopeObservedDeg > 5.0f && report.largeUnitMinAlphaOnRamp < 0.85f);

            var fowDir = System.IO.Path.Combine(_cfg.OutputDir, "seq4_fow_night");
            System.IO.Directory.CreateDirectory(fowDir);
            director.Horde.StartNewRun();
            // The night flag is set only when an atmosphere controller exists to apply the 0.02
            // preview.
            if (atmo != null) { atmo.ForcePreview(0.02f, RiftWeatherKind.Clear, 0f, 0f, true); report.nightModeCaptured = true; }
            Vector2 fAnchor = new Vector2(0f, 0f);
            director.Player.transform.position = new Vector3(0f, SampleY(mapData, fAnchor), 0f);
            director.Player.UpdateContactShadowGrounding();

            int idF1 = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MeleeMinion), new Vector2(4f, 4f), EliteModifier.None, 1f, 1f);
            int idF2 = director.Horde.Sim.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.RiftBrute), new Vector2(5f, 2f), EliteModifier.None, 1f, 1f);

            for (int fi = 0; fi < 90; fi++)
            {
                float fT = fi / 89f;
                // fgT rises from 0 to 1 and back. Example: fi=44 gives fT ≈ 0.494 and fgT ≈ 0.989,
                // near the far point; fi=89 gives 0, back at the start.
                float fgT = fT < 0.5f ? fT * 2f : (1f - fT) * 2f;
                Vector2 fP1 = Vector2.Lerp(new Vector2(3.5f, 3f), new Vector2(24f, 22f), fgT);
                Vector2 fP2 = Vector2.Lerp(new Vector2(5f, 1.5f), new Vector2(26f, 20f), fgT);

                SetAgentPos(director.Horde.Sim.ActiveAgents, idF1, fP1, Vector2.one);
                SetAgentPos(director.Horde.Sim.ActiveAgents, idF2, fP2, Vector2.one);
                // Fog is updated before the views are synced, so their disc visibility is decided
                // against this frame's fog.
                if (fow != null) fow.ForceUpdateNow(fAnchor);
                SyncAllActiveEnemyViews(director, mapData, fow, fAnchor);

                var eAll = UnityEngine.Object.FindObjectsByType<EnemyVisualView>(FindObjectsSortMode.None);
                foreach (var ev in eAll)
                {
                    if (ev == null || !ev.gameObject.activeInHierarchy) continue;
                    Vector2 ePos = new Vector2(ev.transform.position.x, ev.transform.position.z);
                    // Any enemy standing where the fog reports its position not visible must have
                    // an inactive disc; each such frame adds one to the count.
                    if (fow != null && fow.Fog != null && !fow.Fog.IsWorldPosVisible(ePos, 0f))
                    {
                        var cd = ev.transform.Find("ContactShadowDisc");
                        if (cd != null && cd.gameObject.activeSelf)
                        {
                            report.fowHiddenActiveContactCount++;
                            report.fowHiddenZeroShadowPass = false;
                        }
                    }
                }

                ApplyBookmarkCamera(cam, new CameraBookmark { FocusXZ = new Vector2(6f, 5f), PitchDeg = 54f, YawDeg = 15f, Distance = 24f, FovDeg = 38.0f }, mapData);
                // Refreshes the culler every 8th frame against the fixed wide camera.
                if (culler != null && (fi % 8) == 0) culler.ForceRefresh();

                yield return new WaitForEndOfFrame();
                CaptureFramebufferPng(System.IO.Path.Combine(fowDir, $"frame_{fi:D4}.png"));
            }

            // Resetting the capture framerate to 0 returns Time.deltaTime to real time.
            Time.captureFramerate = 0;
            var finalJsonPath = System.IO.Path.Combine(_cfg.OutputDir, "gameplay_qa_report.json");
            // Overwrites the report file at the output root with indented JSON.
            System.IO.File.WriteAllText(finalJsonPath, JsonUtility.ToJson(report, true));
            Debug.Log($"[RiftBenchmark] Stage 4 Gameplay QA COMPLETE -> {finalJsonPath} | VexGroundPass={report.vexAirborneShadowGroundedPass} (maxAlt={report.vexMaxAltitudeSeen:F2}m, maxErr={report.vexMaxShadowGroundError:F3}m) | WWLeapSmooth={report.warwickLeapSmoothFadePass} ({report.warwickIntermediateFadeFrames} fade frames) | Burrow={report.reksaiBaronBurrowFadePass} | Pool={report.deathAndPoolRecyclePass} | Ramp={report.largeUnitsSteepRampFadePass} (maxSlope={report.maxRampSlopeObservedDeg:F1}deg, minA={report.largeUnitMinAlphaOnRamp:F2}) | FoW={report.fowHiddenZeroShadowPass}");
        }
    }
}
