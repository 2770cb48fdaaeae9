/*
 * End-to-end arena tests that play the game through GameSession commands (key presses, frame
 * steps, clicks by label) and read the resulting screen text. They cover wave rewards, item
 * passives, blast cones, pause, death and victory screens, restart, return to the menu, the
 * performance overlay, the HUD, touch controls, the skin milestone, and when Escape is guarded.
 * The helpers share one flow: the Director is looked up again on every access, enemies are killed
 * through the horde simulation's DamageSingle, and frames are stepped between actions so UI and
 * simulation can react. Floating damage numbers are collected by name and position while frames
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MellaLix.Core;
using MellaLix.Game;
using MellaLix.Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace MellaLix.Tests.Jobs
{
    /// <summary>
    /// Arena jobs A11-A19, the HUD and minimap, touch controls and the K4 skin milestone, driven through the
    /// player's commands. Later waves are reached with the wave director's own JumpToWaveForTest and
    /// NotifyAllWaveEnemiesCleared, and enemies are killed through the horde's damage path.
    /// </summary>
    public class ArenaJobs2Tests
    {
        /// <summary>
        /// The lookup runs again on every access rather than being cached, so it returns null once
        /// the arena scene is gone, as A18 checks.
        /// </summary>
        private static ArenaGameDirector Director => Object.FindAnyObjectByType<ArenaGameDirector>();

        /// <summary>
        /// World X and Z map to the vector's x and y, the same plane that agent positions use.
        /// </summary>
        private static Vector2 PlayerXZ => new Vector2(Director.Player.transform.position.x, Director.Player.transform.position.z);

        /// <summary>Kills every active enemy through the horde's own damage path.</summary>
        private static void KillActive()
        {
            // Ids are copied into a list first, so kills that change the active set do not alter
            // the sequence being looped over.
            var sim = Director.Horde.Sim;
            foreach (int id in sim.ActiveAgents.Select(a => a.Id).ToList())
                sim.DamageSingle(id, new DamagePayload { Damage = 1e7f, IsTrueDamage = true });
        }

        /// <summary>Kills the wave's enemies as they spawn until it is cleared, taking the first boon when one opens.</summary>
        private static void ClearWave()
        {
            var waves = Director.Horde.Waves;
            // The loop is capped at 1000 passes of 5 frames each; the assert after it fails if the
            // wave was still being fought when the cap ran out.
            for (int i = 0; i < 1000 && waves.Phase == WavePhase.Fighting; i++)
            {
                // A pause during the fight means a boon pick is open, and Digit1 takes the first
                // choice so the wave can go on.
                if (Director.TimeController.IsPaused) GameSession.Do("press Digit1");
                KillActive();
                GameSession.Do("frames 5");
            }
            Assert.NotEqual(WavePhase.Fighting, waves.Phase);
        }

        /// <summary>Points the mouse at a world point.</summary>
        private static void AimAt(Vector2 worldXZ)
        {
            // The terrain height at that point is used so the projected screen point lies on the
            // ground the cursor ray hits.
            Vector3 sp = Camera.main.WorldToScreenPoint(new Vector3(worldXZ.x, Director.MapData.SampleHeight(worldXZ), worldXZ.y));
            GameSession.Do($"mouse {sp.x:0} {sp.y:0}");
        }

        /// <summary>Screen position of a UI object's centre (an overlay canvas's world space is the screen).</summary>
        private static Vector2 ScreenCenter(string name)
        {
            var rt = (RectTransform)GameObject.Find(name).transform;
            // The rect centre is in local space, and TransformPoint moves it into world space,
            // which for an overlay canvas is screen pixels.
            return rt.TransformPoint(rt.rect.center);
        }

        /// <summary>The floating combat texts shown over the world near a point, collected while frames run.</summary>
        private static List<string> TextsNear(Func<Vector2> at, float radius, int frames, Action eachFrame = null)
        {
            // Pairs of instance id and text count a popup once however many frames it stays
            // visible, while a reused popup showing new text counts again.
            var seen = new HashSet<(int, string)>();
            for (int f = 0; f < frames; f++)
            {
                GameSession.Do("frames 1");
                // The per-frame callback runs after the step and before sampling, so a caller can
                // watch short-lived objects such as projectiles.
                eachFrame?.Invoke();
                // The position is read again each frame, so a moving target stays tracked.
                Vector2 p = at();
                foreach (var t in Object.FindObjectsByType<TMPro.TextMeshPro>())
                    if (t.name == "DmgNum" && t.isActiveAndEnabled && (new Vector2(t.transform.position.x, t.transform.position.z) - p).magnitude <= radius)
                        seen.Add((t.GetInstanceID(), t.text));
            }
            return seen.Select(s => s.Item2).ToList();
        }

        /// <summary>
        /// A trailing "!" marks a crit text; it is stripped, and invariant culture parses "123.4"
        /// the same way whatever the machine's locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text.TrimEnd('!'), System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void A11_WaveClearGivesGoldPotionAndIntermissionWithStartNowAndBossWaves()
        {
            GameSession.StartArena();
            var d = Director;
            // Drinking one potion leaves 1 of 2 charges, shown as "1/2".
            GameSession.Do("press F", "frames 2");
            Assert.Contains("1/2", GameSession.Screen());
            var goldGains = new List<int>();
            int lastGold = d.Inventory.Gold;
            // The event passes the new total, so each difference from the last total is one gain.
            d.Inventory.OnGoldChanged += g => { goldGains.Add(g - lastGold); lastGold = g; };

            ClearWave();
            GameSession.Do("frames 2");
            string screen = GameSession.Screen();
            // Wave-clear gold is 45 + 6 x wave; the potion is refilled.
            Assert.Contains(45 + 6, goldGains);
            // The "2/2" on screen shows the potion was refilled after being drunk above.
            foreach (string s in new[] { "WAVE 1 CLEARED!", "NEXT WAVE IN", "[START NOW]", $"{d.Inventory.Gold} G", "2/2" })
                Assert.Contains(s, screen);

            GameSession.Do("click START NOW", "frames 2");
            Assert.Contains("WAVE 2", GameSession.Screen());
            Assert.DoesNotContain("[START NOW]", GameSession.Screen());

            // Wave 5 brings a mini-boss, with its banner and boss bar.
            KillActive();
            d.Horde.Waves.JumpToWaveForTest(5);
            GameSession.Do("frames 10");
            // The expected banner name comes from the preset for the active boss's definition id.
            string mini = EnemyArchetypeDefinition.CreatePreset(d.Horde.ActiveBoss.Def.Id).DisplayName;
            Assert.True(d.Horde.ActiveBoss.Def.IsMiniBoss);
            Assert.Contains("MINI-BOSS — " + mini + "!", GameSession.Screen());
            Assert.Contains(mini + "  •  ", GameSession.Screen());

            // Every tenth wave brings a boss; its kill pays 120 gold and opens the epic boon.
            KillActive();
            GameSession.Do("frames 2");
            // Killing the mini-boss may open a boon pick that pauses time; it is taken so the jump
            // runs on a live game.
            if (d.TimeController.IsPaused) GameSession.Do("press Digit1", "frames 2");
            d.Horde.Waves.JumpToWaveForTest(10);
            GameSession.Do("frames 10");
            Assert.Contains("WAVE 10 — INFERNAL DRAGON!", GameSession.Screen());
            Assert.Contains("INFERNAL DRAGON  •  ", GameSession.Screen());
            int gold = d.Inventory.Gold;
            d.Horde.Sim.DamageSingle(d.Horde.ActiveBoss.Id, new DamagePayload { Damage = 1e7f, IsTrueDamage = true });
            GameSession.Do("frames 2");
            Assert.Contains("INFERNAL DRAGON SLAIN — EPIC AUGMENT!", GameSession.Screen());
            // The gold must rise by exactly 120, so nothing else may pay gold in those two frames.
            Assert.Equal(gold + 120, d.Inventory.Gold);
        }

        [Fact]
        public void A12_BoughtItemPassivesTrigger()
        {
            GameSession.StartArena();
            var d = Director;
            var sim = d.Horde.Sim;
            d.Inventory.AddGold(20000);

            // Dark Seal stacks with kills; Banshee's Veil blocks a hit.
            GameSession.Do("press B", "frames 1", "click Dark Seal", "click Banshee's Veil", "press B", "frames 2");
            // Waves are killed off in batches until Dark Seal gains its first stack, for at most
            // 200 passes.
            for (int i = 0; i < 200 && d.Inventory.DarkSealStacks == 0; i++) { KillActive(); GameSession.Do("frames 5"); }
            GameSession.Do("press B", "frames 1");
            Assert.Contains("Dark Seal:     1/10", GameSession.Screen());
            GameSession.Do("press B", "frames 2");
            float hp = d.Player.Logic.CurrentHp;
            d.Player.ApplyEnemyHit(PlayerHitEffect.SimpleDamage(100f));
            Assert.Contains("BANSHEE BLOCK!", TextsNear(() => PlayerXZ, 3f, 2));
            // The blocked hit leaves HP exactly where it was.
            Assert.Equal(hp, d.Player.Logic.CurrentHp);

            // Sell both, buy the six spell items.
            GameSession.Do("press B", "frames 1", "click InvSlot_0", "click InvSlot_0");
            foreach (string item in new[] { "Luden's Companion", "Lich Bane", "Stormsurge", "Rylai's Crystal Scepter", "Shadowflame", "Cosmic Drive" })
                GameSession.Do("click " + item);
            Assert.Equal(6, d.Inventory.Slots.Count);
            GameSession.Do("press B", "frames 2");

            // The wave-10 boss soaks the hits; the player stands 7 units from it.
            d.Horde.Waves.JumpToWaveForTest(10);
            GameSession.Do("frames 2");
            EnemySimAgent boss = d.Horde.ActiveBoss;
            Vector2 BossXZ() => boss.Position;
            // Vex is placed 7 units toward negative x from the boss, at the ground height there,
            // facing positive x toward it.
            d.Player.TeleportToWorldPosition(new Vector3(boss.Position.x - 7f, d.MapData.SampleHeight(boss.Position), boss.Position.y), Vector2.right);
            GameSession.Do("frames 40");
            Assert.Contains("MS\n  10.4", GameSession.Screen().Replace("\r", ""));

            AimAt(BossXZ());
            GameSession.Do("mousedown left", "frames 1", "mouseup left");
            // The largest number near the boss within 50 frames is taken as the damage of a plain
            // basic attack.
            float plainBasic = TextsNear(BossXZ, 3f, 50).Select(Number).Max();

            // Q: the echo bolt follows, Cosmic Drive speeds Vex up, Rylai's slows the boss, Stormsurge strikes it too.
            AimAt(BossXZ());
            GameSession.Do("press Q");
            bool echo = false;
            var qTexts = TextsNear(BossXZ, 3f, 40,
                () => echo |= Object.FindObjectsByType<PlayerProjectile>().Any(p => p.IsActive && p.Kind == PlayerProjectileKind.LudenEcho));
            Assert.True(echo);
            // At least three distinct popups must appear near the boss for the Q, echo and storm
            // hits.
            Assert.True(qTexts.Count >= 3, "Q, echo and storm hits on the boss: " + string.Join("|", qTexts));
            Assert.True(boss.SlowRemaining > 0f);
            Assert.Contains("MS\n  11.5", GameSession.Screen().Replace("\r", ""));

            // Lich Bane: the basic after a spell hits harder.
            AimAt(BossXZ());
            GameSession.Do("mousedown left", "frames 1", "mouseup left");
            float bladeBasic = TextsNear(BossXZ, 3f, 50).Select(Number).Max();
            // The attack after a spell must hit more than 150 harder than the plain one.
            Assert.True(bladeBasic > plainBasic + 150f, $"{plainBasic} then {bladeBasic}");

            // Shadowflame: spells crit a target under 35% HP.
            sim.DamageSingle(boss.Id, new DamagePayload { Damage = boss.Hp - boss.MaxHp * 0.3f, IsTrueDamage = true });
            // The 200 frames give Q's cooldown time to run out before the next cast.
            GameSession.Do("frames 200");
            AimAt(BossXZ());
            GameSession.Do("press Q");
            // A crit shows as text ending with "!", the same marker Number strips.
            Assert.Contains(TextsNear(BossXZ, 3f, 40), t => t.EndsWith("!"));
        }

        [Fact]
        public void A13_BlastConeDamagesAroundAndLaunchesThePlayer()
        {
            GameSession.StartArena();
            var d = Director;
            BlastConeState cone = d.BlastCones.Logic.Cones[0];
            Vector2 start = cone.Position + new Vector2(-2.5f, 0f);
            d.Player.TeleportToWorldPosition(new Vector3(start.x, d.MapData.SampleHeight(start), start.y), Vector2.right);
            // Wait for the horde to gather around the cone.
            List<EnemySimAgent> near() => d.Horde.Sim.ActiveAgents.Where(a => (a.Position - cone.Position).magnitude < BlastConeLogic.BlastRadius - 1f).ToList();
            // Waits until at least three enemies are near the cone, for at most 300 passes of 5
            // frames.
            for (int i = 0; i < 300 && near().Count < 3; i++) GameSession.Do("frames 5");
            // Each enemy's HP is recorded before the attack, to compare with afterwards.
            var around = near().ToDictionary(a => a, a => a.Hp);
            Assert.True(around.Count >= 3);

            AimAt(cone.Position);
            GameSession.Do("mousedown left", "frames 1", "mouseup left");
            List<string> texts = TextsNear(() => cone.Position, 4f, 30);

            Assert.Contains("BLAST CONE!", texts);
            // The cone is spent after it fires.
            Assert.False(d.BlastCones.Logic.Cones[0].IsReady);
            // The basic bolt hits one enemy at most; the blast reaches the others.
            Assert.True(around.Count(kv => !kv.Key.Alive || kv.Key.Hp < kv.Value) >= 2);
            GameSession.Do("frames 30");
            // After 30 frames Vex has been launched more than 10 units from where she stood.
            Assert.True((PlayerXZ - start).magnitude > 10f);
        }

        [Fact]
        public void A14_EscapeOrGearPausesAndStopsTime()
        {
            GameSession.StartArena();
            var d = Director;
            GameSession.Do("frames 60");
            GameSession.Do("press Escape", "frames 1");
            string screen = GameSession.Screen();
            foreach (string s in new[] { "PAUSED", "[RESUME]", "[SETTINGS]", "[RESTART RUN]", "[MAIN MENU]" })
                Assert.Contains(s, screen);
            // Pausing sets the engine's time scale to zero.
            Assert.Equal(0f, Time.timeScale);
            var positions = d.Horde.Sim.ActiveAgents.Select(a => a.Position).ToList();
            int toSpawn = d.Horde.Waves.RemainingToSpawn;
            GameSession.Do("frames 60");
            Assert.Equal(positions, d.Horde.Sim.ActiveAgents.Select(a => a.Position).ToList());
            // Over 60 paused frames neither enemy positions nor the count left to spawn change.
            Assert.Equal(toSpawn, d.Horde.Waves.RemainingToSpawn);

            GameSession.Do("click SETTINGS", "frames 1");
            Assert.Contains("[APPLY]", GameSession.Screen());
            // Escape in settings goes back to the pause menu, not to the game.
            GameSession.Do("press Escape", "frames 1");
            Assert.DoesNotContain("[APPLY]", GameSession.Screen());
            Assert.Contains("PAUSED", GameSession.Screen());

            GameSession.Do("click RESUME", "frames 30");
            Assert.DoesNotContain("PAUSED", GameSession.Screen());
            Assert.Equal(1f, Time.timeScale);
            // After resuming, spawning carries on, so fewer enemies are left to spawn.
            Assert.True(d.Horde.Waves.RemainingToSpawn < toSpawn);

            // The HUD gear pauses too.
            GameSession.Do("click II", "frames 1");
            Assert.Contains("PAUSED", GameSession.Screen());
            Assert.True(d.TimeController.IsPaused);
        }

        [Fact]
        public void A15_DeathShowsTheSummaryAndCountsTheRunInStats()
        {
            // Not in batch mode, so stats.json is written: the splash is skipped with Esc.
            GameSession.Start();
            // After the splash is skipped, PLAY is clicked and 90 frames let the arena load before
            // the Director is looked up.
            GameSession.Do("frames 60", "press Escape", "frames 30", "click PLAY", "frames 90");
            var d = Director;
            Assert.NotNull(d);
            d.Inventory.AddGold(150);
            // 150 gold buys the Amplifying Tome, which the summary then lists as "Items:  1/6".
            GameSession.Do("press B", "frames 1", "click Amplifying Tome", "press B", "frames 1");
            // Killing the active enemies makes the kill count positive before the death.
            KillActive();
            GameSession.Do("frames 60");
            // A hit of a million damage kills Vex and ends the run.
            d.Player.ApplyEnemyHit(PlayerHitEffect.SimpleDamage(1e6f));
            GameSession.Do("frames 5");

            string screen = GameSession.Screen();
            // The stats file written at death is read directly, so the summary's kill count can be
            // checked against it.
            var stats = JsonUtility.FromJson<PlayerStatsData>(File.ReadAllText(TestHost.SaveFile("stats.json")));
            Assert.True(stats.TotalKills > 0);
            // "Run Duration:  00:0" only checks the start of the time, which matches a run this
            // short.
            foreach (string s in new[] { "DEFEATED IN THE RIFT", "Wave Reached:  1", $"Enemies Slain:  {stats.TotalKills}", "Champion Level:  1",
                         "Items:  1/6", "Run Duration:  00:0", "[PLAY AGAIN]", "[MAIN MENU]" })
                Assert.Contains(s, screen);
            Assert.Equal(1, stats.TotalRuns);
            Assert.Equal(1, stats.BestWave);
            Assert.True(d.TimeController.IsPaused);

            // The summary swallows Escape, the shop and the potion.
            GameSession.Do("press Escape", "frames 1", "press B", "frames 1", "press F", "frames 1");
            Assert.DoesNotContain("PAUSED", GameSession.Screen());
            Assert.DoesNotContain("RIFT ITEM SHOP", GameSession.Screen());
            // The potion key was ignored, so both charges remain.
            Assert.Equal(2, d.Inventory.PotionCharges);
        }

        [Fact]
        public void A16_Wave20VictoryOffersEndlessThatGoesOnToWave21()
        {
            GameSession.StartArena();
            var d = Director;
            KillActive();
            // The current enemies are cleared before jumping to wave 20, so clearing it ends the
            // run in victory.
            d.Horde.Waves.JumpToWaveForTest(20);
            ClearWave();
            GameSession.Do("frames 2");
            string screen = GameSession.Screen();
            foreach (string s in new[] { "VICTORY — WAVE 20 CLEARED!", "Wave Reached:  20", "[CONTINUE ENDLESS (WAVE 21+)]" })
                Assert.Contains(s, screen);
            Assert.True(d.TimeController.IsPaused);

            // Continuing unpauses the game and starts wave 21 at once, shown as "ENDLESS 21".
            GameSession.Do("click CONTINUE ENDLESS", "frames 10");
            screen = GameSession.Screen();
            Assert.DoesNotContain("VICTORY", screen);
            Assert.Contains("ENDLESS 21", screen);
            Assert.False(d.TimeController.IsPaused);
            Assert.Equal(WavePhase.Fighting, d.Horde.Waves.Phase);
        }

        [Fact]
        public void A17_RestartResetsEverySystemForANewRun()
        {
            GameSession.StartArena();
            var d = Director;
            d.Inventory.AddGold(3000);
            // Two items are bought so the restart has inventory and Dark Seal stacks to reset.
            GameSession.Do("press B", "frames 1", "click Dark Seal", "click Luden's Companion", "press B", "frames 1");
            ClearWave();
            // The cleared wave's drops fly to Vex and level her up; the boon is taken.
            for (int i = 0; i < 60 && d.Xp.Level == 1; i++) GameSession.Do("frames 10");
            // Takes the boon, starts wave 2, and uses a potion and Q, so charges and a cooldown
            // are spent before the restart.
            GameSession.Do("press Digit1", "click START NOW", "frames 2", "press F", "frames 2", "press Q", "frames 2");
            Assert.True(d.Xp.Level > 1 && d.Inventory.DarkSealStacks > 0);
            d.Player.ApplyEnemyHit(PlayerHitEffect.SimpleDamage(1e6f));
            GameSession.Do("frames 5", "click PLAY AGAIN", "frames 5");

            // Checks that every system is back to its starting value: 300 gold, 540 HP, level 1
            // with XP 0 of 130, full potions, 25 ability power, no items or stacks, Q ready, time
            // running, and Vex in the fountain.
            void AssertFreshRun()
            {
                string screen = GameSession.Screen();
                foreach (string s in new[] { "WAVE 1", "300 G", "540 / 540", "XP 0 / 130", "2/2" })
                    Assert.Contains(s, screen);
                Assert.DoesNotContain("DEFEATED", screen);
                Assert.DoesNotContain("PAUSED", screen);
                Assert.Equal(1, d.Horde.Waves.CurrentWave);
                Assert.Equal(WavePhase.Fighting, d.Horde.Waves.Phase);
                Assert.Equal(1, d.Xp.Level);
                Assert.Empty(d.Inventory.Slots);
                Assert.Equal(0, d.Inventory.DarkSealStacks);
                Assert.Equal(25f, d.Player.Stats.AbilityPower);
                Assert.Equal(0f, d.Player.Logic.GetSpellCooldownRemaining(0));
                Assert.False(d.TimeController.IsPaused);
                Assert.Equal(1f, Time.timeScale);
                // At most three active enemies, since wave 1 has only just begun spawning.
                Assert.True(d.Horde.Sim.ActiveCount <= 3);
                Assert.True(d.MapData.IsInFountain(PlayerXZ));
            }
            AssertFreshRun();

            // RESTART RUN from the pause menu does the same, and a wounded Vex's overhead bar starts
            // the new run full, with no heal flash.
            GameSession.Do("frames 120", "press F", "hold D 30");
            // Vex is wounded to 240 of 540 HP, so a bar carried over would not be full.
            d.Player.ApplyEnemyHit(PlayerHitEffect.SimpleDamage(300f));
            GameSession.Do("frames 1", "press Escape", "frames 1", "click RESTART RUN", "frames 5");
            AssertFreshRun();
            Transform bar = GameObject.Find("VexOverheadHealthBar").transform;
            // The heal flash must be off, so the bar was reset rather than healed back to full.
            Assert.False(bar.Find("HealFlash").GetComponent<UnityEngine.UI.Image>().enabled);
            Assert.Equal(1f, bar.Find("HpFill").GetComponent<UnityEngine.UI.Image>().fillAmount);
        }

        [Fact]
        public void A18_MainMenuGoesBackToTheMenuScene()
        {
            GameSession.StartArena();
            GameSession.Do("press Escape", "frames 1", "click MAIN MENU", "frames 5");
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.Contains("[PLAY]", GameSession.Screen());
            // The Director is gone with the arena scene.
            Assert.Null(Director);
            // Time scale is back to 1 even though the pause set it to 0.
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void A19_PerfOverlayByF3OrTheSetting()
        {
            GameSession.StartArena();
            Assert.DoesNotContain("FPS:", GameSession.Screen());
            GameSession.Do("press F3", "frames 30");
            // After 30 frames, the overlay shows the frame rate.
            Assert.Contains("FPS: 60", GameSession.Screen());
            GameSession.Do("press F3", "frames 2");
            Assert.DoesNotContain("FPS:", GameSession.Screen());

            // The same overlay is turned on by the ShowPerfHud toggle in settings, once it is
            // applied and the menus are closed.
            GameSession.Do("press Escape", "frames 1", "click SETTINGS", "click Toggle_ShowPerfHud", "click APPLY", "click BACK", "click RESUME", "frames 30");
            Assert.Contains("FPS: 60", GameSession.Screen());
        }

        [Fact]
        public void H_HudBarsCooldownsItemsRecallFountainMinimapOverheadAndThreatRing()
        {
            GameSession.StartArena();
            var d = Director;
            string screen = GameSession.Screen();
            // The socket labels run in order Q, RMB, E, R, SPC, F, followed by the potion's "2/2";
            // carriage returns are removed so the text matches on any platform.
            foreach (string s in new[] { "540 / 540", "XP 0 / 130", "\n  Q\n  RMB\n  E\n  R\n  SPC\n  F\n  2/2", "FOUNTAIN SANCTUARY  •  PRESS [B] FOR SHOP" })
                Assert.Contains(s, screen.Replace("\r", ""));

            // A hit shows on the HP bar and on the bar over Vex's head.
            Assert.True(d.Hud.OverheadBar.RootRect.gameObject.activeInHierarchy);
            d.Player.ApplyEnemyHit(PlayerHitEffect.SimpleDamage(135f));
            GameSession.Do("frames 30");
            float hp = d.Player.Logic.CurrentHp;
            Assert.True(hp < 540f);
            // The HUD rounds HP up, so 404.3 would show as "405 / 540".
            Assert.Contains($"{Mathf.CeilToInt(hp)} / 540", GameSession.Screen());
            // The bar over Vex's head shows the same fraction of 540 to two decimal places.
            Assert.Equal(hp / 540f, d.Hud.OverheadBar.DisplayedHpNormalized, 2);

            // A cast shows its cooldown on the Q socket.
            GameSession.Do("mouse 1300 700", "press Q", "frames 10");
            // The remaining cooldown is formatted to one decimal, followed by the Q label, which
            // must be how the socket shows it.
            Assert.Contains(d.Player.Logic.GetSpellCooldownRemaining(0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "\n  Q\n", GameSession.Screen().Replace("\r", ""));

            // A bought item fills the first item socket.
            d.Inventory.AddGold(150);
            // The first item socket's icon is hidden while the slot is empty.
            Assert.False(GameObject.Find("ItemSlot_0").transform.Find("ItemIcon").GetComponent<UnityEngine.UI.Image>().enabled);
            GameSession.Do("press B", "frames 1", "click Dark Seal", "press B", "frames 2");
            Assert.True(GameObject.Find("ItemSlot_0").transform.Find("ItemIcon").GetComponent<UnityEngine.UI.Image>().enabled);

            // The recall bar, and its X cancels.
            GameSession.Do("press V", "frames 10");
            Assert.Contains("RECALLING", GameSession.Screen());
            GameSession.Do("click X", "frames 2");
            Assert.DoesNotContain("RECALLING", GameSession.Screen());

            // The minimap follows Vex.
            GameSession.Do("hold D 120");
            // After two seconds of walking right, Vex has left the fountain, so its banner is
            // gone.
            Assert.DoesNotContain("FOUNTAIN SANCTUARY", GameSession.Screen());
            var arrow = (RectTransform)GameObject.Find("VexArrow").transform;
            float half = d.MapData.HalfExtent;
            Vector2 expected = MellaLix.UI.RiftMinimapUI.WorldToNorm(PlayerXZ, half, 1f / (2f * half));
            // The minimap arrow's anchor must lie within 0.01 of Vex's normalized map position.
            Assert.True((arrow.anchorMin - expected).magnitude < 0.01f);

            // The threat ring rises after ten seconds of fighting without a kill.
            Assert.False(d.ThreatRing.IsRendererVisible);
            // 600 frames without a kill is the ten seconds after which the ring shows.
            GameSession.Do("frames 600");
            Assert.True(d.ThreatRing.IsRendererVisible);

            // The minimap has its fog overlay, and shows as pips only the enemies within Vex's vision: once the horde
            // has come near, some are shown and those farther off are not (counted while paused, so nothing moves).
            Assert.True(d.Hud.Minimap.HasFogOverlay);
            RiftFogOfWar fog = d.FogOfWar.Fog;
            // An enemy counts as seen if the fog shows its position, given its reveal time left.
            Func<int> seen = () => d.Horde.Sim.ActiveAgents.Count(a => fog.IsWorldPosVisible(a.Position, a.RevealRemaining));
            // Waits until at least one enemy is seen, for at most 60 passes of 10 frames.
            for (int i = 0; i < 60 && seen() == 0; i++) GameSession.Do("frames 10");
            GameSession.Do("press Escape", "frames 1");
            int pips = Object.FindObjectsByType<UnityEngine.UI.Image>().Count(im => im.name.StartsWith("MobPip_") && im.enabled);
            Assert.True(pips > 0);
            // Pips must match the enemies seen exactly, and there must be more active enemies than
            // pips, so some are hidden.
            Assert.Equal(seen(), pips);
            Assert.True(d.Horde.Sim.ActiveCount > pips);
            GameSession.Do("click RESUME");
        }

        [Fact]
        public void T_TouchControlsFromTheSetting()
        {
            GameSession.StartArena();
            var d = Director;
            Assert.DoesNotContain("ATTACK", GameSession.Screen());
            // The touch setting sits on the settings screen's TOUCH tab and takes effect only
            // after APPLY.
            GameSession.Do("press Escape", "frames 1", "click SETTINGS", "click TOUCH", "click Toggle_ShowTouchControls", "click APPLY",
                "click BACK", "click RESUME", "frames 2");
            string screen = GameSession.Screen();
            foreach (string s in new[] { "ATTACK", "DASH", "[POTION 2]", "[RECALL]", "[SHOP]", "[PAUSE]", "TAP SHOP" })
                Assert.Contains(s, screen);

            // The joystick moves Vex.
            Vector2 start = PlayerXZ;
            Vector2 stick = ScreenCenter("JoystickBase");
            // The stick is pressed at its centre and dragged 100 pixels right for 40 frames.
            GameSession.Do($"mouse {stick.x:0} {stick.y:0}", "mousedown left", "frames 1", $"mouse {stick.x + 100:0} {stick.y:0}", "frames 40", "mouseup left", "frames 1");
            Assert.True((PlayerXZ - start).magnitude > 3f);

            // A skill button dragged and released casts; its cooldown shows on it.
            Vector2 q = ScreenCenter("SpellQ");
            // Pressing a skill button starts an aim drag and shows the cancel zone.
            GameSession.Do($"mouse {q.x:0} {q.y:0}", "mousedown left", "frames 1");
            Assert.Contains("CANCEL", GameSession.Screen());
            // The drag goes 150 pixels left and 60 up before release, the direction the facing
            // check below compares with.
            GameSession.Do($"mouse {q.x - 150:0} {q.y + 60:0}", "frames 1", "mouseup left", "frames 30");
            Assert.True(d.Player.Logic.GetSpellCooldownRemaining(0) > 0f);
            // Vex turned the way the drag went on screen.
            Vector3 at = d.Player.transform.position;
            Vector3 facingOnScreen = Camera.main.WorldToScreenPoint(at + d.Player.transform.forward) - Camera.main.WorldToScreenPoint(at);
            // Vex's forward direction is projected to the screen and must point within about 25
            // degrees of the drag.
            Assert.True(Vector2.Dot(new Vector2(facingOnScreen.x, facingOnScreen.y).normalized, new Vector2(-150f, 60f).normalized) > 0.9f);
            Assert.DoesNotContain("CANCEL", GameSession.Screen());
            Assert.Contains(d.Player.Logic.GetSpellCooldownRemaining(0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), GameSession.Screen());

            // Released over the cancel zone, it doesn't.
            Vector2 e = ScreenCenter("SpellE");
            GameSession.Do($"mouse {e.x:0} {e.y:0}", "mousedown left", "frames 1");
            Vector2 cancel = ScreenCenter("CancelZone");
            GameSession.Do($"mouse {cancel.x:0} {cancel.y:0}", "frames 1", "mouseup left", "frames 30");
            // A release over the cancel zone leaves E, slot 2, ready with no cooldown.
            Assert.Equal(0f, d.Player.Logic.GetSpellCooldownRemaining(2));

            // Potion, shop, recall and pause buttons.
            GameSession.Do("click POTION", "frames 2");
            // Using the potion drops the charges from 2 to 1.
            Assert.Equal(1, d.Inventory.PotionCharges);
            Assert.Contains("[POTION 1]", GameSession.Screen());
            GameSession.Do("click RECALL", "frames 5");
            Assert.Contains("RECALLING", GameSession.Screen());
            GameSession.Do("click SHOP", "frames 1");
            Assert.Contains("RIFT ITEM SHOP", GameSession.Screen());
            // Escape closes the shop, and the PAUSE button then pauses.
            GameSession.Do("press Escape", "frames 1", "click PAUSE", "frames 1");
            Assert.Contains("PAUSED", GameSession.Screen());
            GameSession.Do("click RESUME", "frames 1");

            // A tap (no drag) aims at the nearest enemy.
            for (int i = 0; i < 200 && !d.Horde.Sim.ActiveAgents.Any(a => (a.Position - PlayerXZ).magnitude < 20f); i++) GameSession.Do("frames 5");
            GameSession.Do("frames 200");
            // The nearest enemy is chosen before the tap, to compare with Vex's facing after it.
            EnemySimAgent nearest = d.Horde.Sim.ActiveAgents.OrderBy(a => (a.Position - PlayerXZ).sqrMagnitude).First();
            Assert.True(d.Player.Logic.GetSpellCooldownRemaining(2) == 0f);
            // Clicking SpellE is a press and release in one place, with no drag.
            GameSession.Do("click SpellE", "frames 3");
            Vector2 facing = new Vector2(d.Player.transform.forward.x, d.Player.transform.forward.z).normalized;
            Assert.True(Vector2.Dot(facing, (nearest.Position - PlayerXZ).normalized) > 0.9f);
        }

        [Fact]
        public void K4_TwentyFiveWavesClearedInOneRunUnlockTheEmpyreanSkin()
        {
            GameSession.StartArena();
            var waves = Director.Horde.Waves;
            string save = TestHost.SaveFile("skins_progression.json");
            for (int w = 1; w <= 25; w++)
            {
                // The wave counter must match the loop, so each clear and start moved on exactly
                // one wave.
                Assert.Equal(w, waves.CurrentWave);
                // The wave is marked cleared through the wave director's own notification, without
                // killing anything.
                waves.NotifyAllWaveEnemiesCleared();
                GameSession.Do("frames 1");
                if (w == 24)
                {
                    // One wave short: nothing yet.
                    Assert.DoesNotContain("SKIN UNLOCKED", GameSession.Screen());
                    // The save file may not exist yet, so its contents are only checked when it
                    // does.
                    Assert.False(File.Exists(save) && File.ReadAllText(save).Contains("vex_empyrean"));
                }
                // Clearing wave 20 shows the victory screen, which needs CONTINUE ENDLESS; other
                // waves go on with START NOW.
                if (w < 25) GameSession.Do(w == 20 ? "click CONTINUE ENDLESS" : "click START NOW", "frames 1");
            }
            Assert.Contains("SKIN UNLOCKED — EMPYREAN VEX!", GameSession.Screen());
            Assert.Contains("vex_empyrean", File.ReadAllText(save));

            // The gallery shows it unlocked.
            GameSession.Do("press Escape", "frames 1", "click MAIN MENU", "frames 5", "click SKINS", "frames 5");
            Assert.Contains("[EMPYREAN VEX UNLOCKED]", GameSession.Screen());
        }

        [Fact]
        public void Guards_EscapeAndTheGearDoNotPauseOverTheShopTheBoonPickOrAnEndedRun()
        {
            GameSession.StartArena();
            var d = Director;
            // Esc with the shop open closes the shop only.
            GameSession.Do("press B", "frames 1", "press Escape", "frames 1");
            Assert.DoesNotContain("RIFT ITEM SHOP", GameSession.Screen());
            Assert.DoesNotContain("PAUSED", GameSession.Screen());

            // Esc during a boon pick is swallowed.
            KillActive();
            d.Horde.Waves.JumpToWaveForTest(5);
            GameSession.Do("frames 2");
            // Killing the wave-5 mini-boss opens the SHADOW AUGMENT boon pick checked below.
            d.Horde.Sim.DamageSingle(d.Horde.ActiveBoss.Id, new DamagePayload { Damage = 1e7f, IsTrueDamage = true });
            GameSession.Do("frames 2", "press Escape", "frames 1");
            Assert.Contains("SHADOW AUGMENT", GameSession.Screen());
            Assert.DoesNotContain("PAUSED", GameSession.Screen());
            // Taking the boon closes the pick before the death test.
            GameSession.Do("press Digit1", "frames 2");

            // After death neither Esc nor the gear pauses.
            d.Player.ApplyEnemyHit(PlayerHitEffect.SimpleDamage(1e6f));
            // Both Escape and the gear button are tried after death.
            GameSession.Do("frames 2", "press Escape", "frames 1", "click II", "frames 1");
            Assert.Contains("DEFEATED IN THE RIFT", GameSession.Screen());
            Assert.DoesNotContain("PAUSED", GameSession.Screen());
        }
    }
}
