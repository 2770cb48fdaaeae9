using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MellaLix.Core;
using MellaLix.Game;
using MellaLix.Player;
using MellaLix.UI;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MellaLix.Tests.Jobs
{
    /// <summary>
    /// Arena jobs A0-A10, driven through the player's commands (keys by their default bindings,
    /// the mouse, clicks on visible buttons). What the screen doesn't print (positions, HP,
    /// cooldowns, enemies) is read through the game's public members. Runs differ (the boss and
    /// boon rolls are seeded from the clock), so the fights below go on until their goal is met.
    /// </summary>
    public class ArenaJobsTests
    {
        private static ArenaGameDirector Director => Object.FindAnyObjectByType<ArenaGameDirector>();
        private static Vector3 PlayerPos => Director.Player.transform.position;
        private static Vector2 PlayerXZ => new Vector2(PlayerPos.x, PlayerPos.z);
        private static float Hp => Director.Player.Logic.CurrentHp;
        private static float MaxHp => Director.Player.Stats.MaxHp;
        private static bool BoonOpen => Object.FindAnyObjectByType<BoonSelectionUI>().IsOpen;
        private static bool Intermission() => Director.Horde.Waves.Phase == WavePhase.Intermission;
        private static bool InFountain() => DefaultMap.IsInFountain(PlayerXZ);

        private static readonly ArenaMapData DefaultMap = NewDefaultMap();

        private static ArenaMapData NewDefaultMap()
        {
            var map = ScriptableObject.CreateInstance<ArenaMapData>();
            map.InitializeDefaultRiftLayout();
            return map;
        }

        /// <summary>Points the mouse at a spot on the ground.</summary>
        private static void AimAt(Vector2 groundXZ)
        {
            Vector3 s = Camera.main.WorldToScreenPoint(new Vector3(groundXZ.x, 0f, groundXZ.y));
            GameSession.Do($"mouse {s.x.ToString("F0", CultureInfo.InvariantCulture)} {s.y.ToString("F0", CultureInfo.InvariantCulture)}");
        }

        private static Vector2 NearestEnemy() =>
            Director.Horde.Sim.ActiveAgents.OrderBy(a => (a.Position - PlayerXZ).sqrMagnitude).First().Position;

        private static float NearestEnemyDistance() =>
            Director.Horde.Sim.ActiveCount == 0 ? float.MaxValue : (NearestEnemy() - PlayerXZ).magnitude;

        /// <summary>The texts floating in the world: damage numbers and messages over the player.</summary>
        private static string[] WorldTexts() =>
            Object.FindObjectsByType<TextMeshPro>(FindObjectsInactive.Exclude).Select(t => t.text).ToArray();

        /// <summary>Gold coins and XP orbs shown on the ground.</summary>
        private static List<Transform> Orbs() =>
            Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude).Where(t => t.name == "GoldCoin" || t.name == "XpOrb").ToList();

        private static string[] ScreenLines() => GameSession.Screen().Split('\n').Select(l => l.Trim()).ToArray();

        /// <summary>The screen line just above the line <paramref name="line"/> (a HUD slot's cooldown sits above its key).</summary>
        private static string LineAbove(string line)
        {
            string[] lines = ScreenLines();
            int i = Array.IndexOf(lines, line);
            return i > 0 ? lines[i - 1] : null;
        }

        private static float MoveSpeedInShop() =>
            float.Parse(Regex.Match(GameSession.Screen(), @"Move Speed:\s+([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Runs commands in turn, but stops (mouse buttons up) as soon as a boon is on offer, so
        /// that no press lands on its cards unless a test means it to.
        /// </summary>
        private static void Play(params string[] commands) => PlayUntil(() => false, commands);

        /// <summary>As <see cref="Play"/>, stopping as well once <paramref name="done"/> holds.</summary>
        private static void PlayUntil(Func<bool> done, params string[] commands)
        {
            foreach (string c in commands)
            {
                if (BoonOpen || done())
                {
                    // A press that landed on a card as it opened isn't released over it.
                    GameSession.Do("mouse 4 540", "mouseup left", "mouseup right");
                    return;
                }
                GameSession.Do(c);
            }
        }

        /// <summary>
        /// Fights as a player would: walks up to the nearest enemy, aims at it, casts Q and holds
        /// the left mouse; drinks a potion when low. A boon on offer is picked with 1 unless
        /// <paramref name="pickBoons"/> is off (then the fight stops there). Stops when
        /// <paramref name="until"/> holds.
        /// </summary>
        private static void Fight(Func<bool> until, bool pickBoons = true, int maxRounds = 400)
        {
            for (int i = 0; i < maxRounds && !until(); i++)
            {
                if (BoonOpen)
                {
                    if (!pickBoons) break;
                    GameSession.Do("press Digit1");
                }
                else if (Director.Horde.Sim.ActiveCount == 0) GameSession.Do("frames 10");
                else if (NearestEnemyDistance() > 14f) Walk(NearestEnemy(), toward: true, 20);
                else
                {
                    if (Hp < MaxHp * 0.4f) GameSession.Do("press F");
                    AimAt(NearestEnemy());
                    PlayUntil(until, "press Q", "mousedown left", "frames 5", "frames 5", "frames 5", "frames 5", "mouseup left");
                }
            }
            Assert.True(until(), "the fight didn't reach its goal: " + Describe());
        }

        private static string Describe() =>
            $"t={Time.time:F1} player {PlayerPos} hp {Hp:F0} dead {Director.Player.Logic.IsDead} wave {Director.Horde.Waves.CurrentWave} {Director.Horde.Waves.Phase} toSpawn {Director.Horde.Waves.RemainingToSpawn} boon {BoonOpen} paused {Director.TimeController.IsPaused} enemies: "
            + string.Join("; ", Director.Horde.Sim.ActiveAgents.Select(a => $"{a.Def.Id} {a.Position} hp {a.Hp:F0} {a.MacroMode} burrowed {a.IsBurrowed}"));

        /// <summary>Runs ~1 s of frames, picking with 1 any boon offered meanwhile (wave-clear drops can level up).</summary>
        private static void SettleAndPickBoons()
        {
            for (int i = 0; i < 6; i++)
            {
                GameSession.Do("frames 10");
                if (BoonOpen) GameSession.Do("press Digit1");
            }
        }

        /// <summary>
        /// Holds the movement keys that walk toward (or away from) a ground point, as seen on screen, for some frames:
        /// the arrow keys (the moves' secondary bindings, which stay when A1 rebinds Move Up's primary).
        /// </summary>
        private static void Walk(Vector2 groundXZ, bool toward, int frames)
        {
            Vector3 me = Camera.main.WorldToScreenPoint(PlayerPos);
            Vector3 it = Camera.main.WorldToScreenPoint(new Vector3(groundXZ.x, 0f, groundXZ.y));
            Vector2 away = new Vector2(me.x - it.x, me.y - it.y).normalized * (toward ? -1f : 1f);
            var keys = new List<string>();
            if (away.y > 0.38f) keys.Add("UpArrow");
            if (away.y < -0.38f) keys.Add("DownArrow");
            if (away.x > 0.38f) keys.Add("RightArrow");
            if (away.x < -0.38f) keys.Add("LeftArrow");
            GameSession.Do(keys.Select(k => "down " + k).ToArray());
            Play("frames " + frames);
            GameSession.Do(keys.Select(k => "up " + k).ToArray());
        }

        /// <summary>
        /// Walks toward the nearest enemy until one is within <paramref name="range"/>. The horde doesn't come to the
        /// fountain: enemies more than 85 m away are sent back to the nearest spawn portal, and from the fountain every
        /// portal of the default layout is 88 m or more away.
        /// </summary>
        private static void Approach(float range)
        {
            for (int i = 0; i < 200 && NearestEnemyDistance() > range; i++)
            {
                if (Director.Horde.Sim.ActiveCount == 0) GameSession.Do("frames 10");
                else Walk(NearestEnemy(), toward: true, 10);
            }
        }

        /// <summary>Walks away from a ground point; near the arena's edge, along it towards the middle.</summary>
        private static void FleeFrom(Vector2 groundXZ, int frames)
        {
            Vector2 away = (PlayerXZ - groundXZ).normalized;
            Vector2 target = PlayerXZ + away * 20f;
            if (Mathf.Abs(target.x) > 50f || Mathf.Abs(target.y) > 50f)
            {
                Vector2 along = new Vector2(-away.y, away.x);
                if (Vector2.Dot(along, -PlayerXZ) < 0f) along = -along;
                target = PlayerXZ + along * 20f;
            }
            Walk(target, toward: true, frames);
        }

        [Fact]
        public void A0_StartRunBuildsTheArenaAndStartsWaveOne()
        {
            GameSession.StartArena();
            var d = Director;
            Assert.NotNull(d.Player);
            Assert.True(InFountain());
            Assert.Equal(1, d.Horde.Waves.CurrentWave);
            Assert.Equal(WavePhase.Fighting, d.Horde.Waves.Phase);
            string screen = GameSession.Screen();
            foreach (string s in new[] { "WAVE 1", "Remaining: 38", "300 G", "540 / 540", "XP 0 / 130", "[SHOP]", "2/2", "Q", "RMB", "SPC" })
                Assert.Contains(s, screen);
            GameSession.Do("frames 60");
            Assert.True(d.Horde.Sim.ActiveCount > 0);
        }

        [Fact]
        public void A1_MoveClampedBrushStealthRebindableAndFountainHealsInIntermission()
        {
            GameSession.StartArena();
            Vector3 start = PlayerPos;
            GameSession.Do("hold W 30");
            Assert.True(PlayerPos.z > start.z + 3f);
            Vector3 p = PlayerPos;
            GameSession.Do("hold DownArrow 30");
            Assert.True(PlayerPos.z < p.z - 3f);

            // Held towards the south-west corner, the player stops at the arena's edge.
            GameSession.Do("down S", "down A", "frames 600", "up S", "up A");
            float edge = 65f - VexCombatController.AgentRadius;
            Assert.InRange(PlayerPos.x, -edge - 0.01f, -edge + 0.5f);
            Assert.InRange(PlayerPos.z, -edge - 0.01f, -edge + 0.5f);

            // Standing in a brush patch (id 1, around (-20, 5)) the player is in brush, and a non-boss enemy outside
            // it more than 5.4 m away loses track of him: it patrols and winds up no attack. Stepping out ends it.
            Vector2 brush = new Vector2(-20f, 5.4f);
            for (int i = 0; i < 200 && (PlayerXZ - brush).magnitude > 1.5f; i++) Walk(brush, toward: true, 5);
            GameSession.Do("frames 60");
            Assert.Equal(1, Director.FogOfWar.PlayerBrushId);
            var hunters = Director.Horde.Sim.ActiveAgents.Where(a => !a.Def.IsBossTier && Director.MapData.GetBrushId(a.Position) != 1
                && (a.Position - PlayerXZ).magnitude > HordeSimulationCore.BrushProximityRevealRadius).ToList();
            Assert.NotEmpty(hunters);
            Assert.All(hunters, a => Assert.True(a.IsStealthPatrolling && a.WindupRemaining <= 0f));
            GameSession.Do("hold DownArrow 90");
            Assert.Equal(0, Director.FogOfWar.PlayerBrushId);
            Assert.DoesNotContain(Director.Horde.Sim.ActiveAgents, a => a.IsStealthPatrolling);

            // Move Up rebound to I in Settings > Controls; I then moves the player.
            GameSession.Do("press Escape", "click SETTINGS", "click CONTROLS", "click Primary_MoveUp", "frames 1", "press I",
                "frames 1", "click APPLY", "click BACK", "click RESUME", "frames 1");
            p = PlayerPos;
            GameSession.Do("hold I 30");
            Assert.True(PlayerPos.z > p.z + 3f);

            // Wave 1 cleared while hurt, back at the fountain (by recall when outside it): its
            // waters heal through the intermission.
            Fight(() => Intermission() && Hp < MaxHp);
            if (!InFountain())
            {
                SettleAndPickBoons();
                GameSession.Do("press V");
                for (int i = 0; i < 100 && !InFountain(); i++) Play("frames 5");
            }
            Assert.True(InFountain() && Intermission());
            float hp = Hp;
            Assert.True(hp < MaxHp);
            for (int i = 0; i < 30 && Hp <= hp; i++) GameSession.Do(BoonOpen ? "press Digit1" : "frames 10");
            Assert.True(Hp > hp);
            Assert.True(Intermission());
        }

        [Fact]
        public void A2_MouseAimsAndWheelZoomsUnlessZoomIsOff()
        {
            GameSession.StartArena();
            Vector2 target = new Vector2(PlayerPos.x + 6f, PlayerPos.z + 2f);
            AimAt(target);
            GameSession.Do("frames 1");
            PlayerInputRouter input = Director.Player.InputRouter;
            Assert.True(Vector3.Distance(input.AimWorldPoint, new Vector3(target.x, 0f, target.y)) < 0.1f);
            GameSession.Do("mousedown left", "frames 2", "mouseup left");
            Vector3 fwd = Director.Player.transform.forward;
            Assert.True(Vector2.Dot(new Vector2(fwd.x, fwd.z), new Vector2(6f, 2f).normalized) > 0.99f);

            CameraRigController rig = Camera.main.GetComponent<CameraRigController>();
            GameSession.Do("scroll -120", "frames 60");
            Assert.True(rig.CurrentZoomScale > 1.05f);

            GameSession.Do("press Escape", "click SETTINGS", "click Toggle_CameraZoomEnabled", "click APPLY", "click BACK", "click RESUME", "frames 60");
            Assert.Equal(1f, rig.CurrentZoomScale, 2);
            GameSession.Do("scroll -120", "frames 60");
            Assert.Equal(1f, rig.CurrentZoomScale, 2);
        }

        [Fact]
        public void A3_BasicAttackComboHitsEnemiesShowsDamageAndKills()
        {
            GameSession.StartArena();
            Approach(6f);
            // Counted by the horde's death event: the wave is still spawning, so the number alive may grow meanwhile.
            int kills = 0;
            Director.Horde.Sim.OnEnemyDied += _ => kills++;
            bool sawDamage = false;
            for (int i = 0; i < 60 && kills == 0; i++)
            {
                AimAt(NearestEnemy());
                Play("mousedown left", "frames 10");
                sawDamage |= WorldTexts().Any(t => Regex.IsMatch(t, @"^\d+!?$"));
            }
            GameSession.Do("mouseup left", "frames 30");
            Assert.True(sawDamage);
            Assert.True(kills > 0);
            Assert.DoesNotContain("Remaining: 38", GameSession.Screen());
            Assert.Contains("Remaining: " + (Director.Horde.Sim.ActiveCount + Director.Horde.Waves.RemainingToSpawn), GameSession.Screen());
        }

        [Fact]
        public void A4_DashWithSpaceOrLeftShiftThenCooldown()
        {
            GameSession.StartArena();
            AimAt(new Vector2(PlayerPos.x + 8f, PlayerPos.z + 8f));
            Vector3 p = PlayerPos;
            GameSession.Do("press Space");
            Assert.True(Director.Player.Logic.IsDashing);
            GameSession.Do("frames 12");
            Assert.True(Vector3.Distance(PlayerPos, p) > 3.5f);
            Assert.Matches(@"^\d\.\d$", LineAbove("SPC"));

            p = PlayerPos;
            GameSession.Do("press LeftShift", "frames 12");
            Assert.Equal(p, PlayerPos);

            GameSession.Do("frames 90", "press LeftShift", "frames 12");
            Assert.True(Vector3.Distance(PlayerPos, p) > 3.5f);
        }

        [Fact]
        public void A5_AbilitiesCastWithCooldownsDamageShieldRecastAndFear()
        {
            GameSession.StartArena();
            VexCombatLogic logic = Director.Player.Logic;
            Approach(12f);

            float dealt = 0f;
            Director.Horde.Sim.OnEnemyDamaged += hit => dealt += hit.FinalDamage;
            AimAt(NearestEnemy());
            GameSession.Do("press Q", "frames 10");
            Assert.Matches(@"^\d\.\d$", LineAbove("Q"));

            GameSession.Do("mousedown right", "frames 1", "mouseup right", "frames 1");
            Assert.True(logic.CurrentShield > 0f);
            Assert.Matches(@"\d+ / 540 \(\+\d+\)", GameSession.Screen());
            Assert.Matches(@"^\d\.\d$", LineAbove("RMB"));

            AimAt(NearestEnemy());
            GameSession.Do("press E", "frames 40");
            Assert.True(logic.GetSpellCooldownRemaining(2) > 0f);

            AimAt(NearestEnemy());
            GameSession.Do("press R", "frames 10");
            Assert.Equal("DIVE!", LineAbove("R"));
            Vector3 before = PlayerPos;
            AimAt(NearestEnemy());
            GameSession.Do("press R", "frames 40");
            Assert.True(Vector3.Distance(PlayerPos, before) > 3f);
            Assert.True(logic.GetSpellCooldownRemaining(3) > 0f);
            Assert.True(dealt > 0f);

            // Spells and attacks fill Doom; W then fears the enemies around the player.
            Fight(() => logic.Doom.IsDoomReady);
            for (int i = 0; i < 200 && (BoonOpen || logic.GetSpellCooldownRemaining(1) > 0f || NearestEnemyDistance() > 4f); i++)
                GameSession.Do(BoonOpen ? "press Digit1" : "frames 5");
            int fearedKills = 0;
            Director.Horde.Sim.OnEnemyDied += e => { if (e.WasFeared) fearedKills++; };
            GameSession.Do("mousedown right", "frames 1", "mouseup right", "frames 2");
            Assert.False(logic.Doom.IsDoomReady);
            Assert.True(fearedKills + Director.Horde.Sim.ActiveAgents.Count(a => a.FearRemaining > 0f) > 0);
        }

        [Fact]
        public void A6_RecallChannelsCancelsAndCompletesAtTheFountain()
        {
            GameSession.StartArena();
            Vector3 fountain = PlayerPos;
            VexRecallController recall = Director.Player.RecallController;
            var cancels = new List<string>();
            recall.OnRecallCancelled += reason => cancels.Add(reason);
            GameSession.Do("hold W 120");

            GameSession.Do("press V", "frames 30");
            Assert.True(recall.IsRecalling);
            Assert.Contains("RECALLING", GameSession.Screen());
            GameSession.Do("hold W 2");
            Assert.False(recall.IsRecalling);
            Assert.DoesNotContain("RECALLING", GameSession.Screen());

            GameSession.Do("press V", "frames 30", "click X", "frames 1");
            Assert.False(recall.IsRecalling);

            GameSession.Do("press V", "frames 30", "mousedown left", "frames 2", "mouseup left");
            Assert.False(recall.IsRecalling);
            Assert.Equal(new[] { "player_input", "hud_cancel", "player_input" }, cancels);

            Vector3 away = PlayerPos;
            GameSession.Do("frames 30", "press V", "frames 250");
            Assert.True(Vector3.Distance(away, fountain) > 10f);
            Assert.True(Vector3.Distance(PlayerPos, fountain) < 0.1f);

            // A hit cancels it: recall with the horde closing in.
            for (int i = 0; i < 200 && NearestEnemyDistance() > 5f; i++) GameSession.Do("frames 10");
            GameSession.Do("press V", "frames 1");
            Assert.True(recall.IsRecalling);
            for (int i = 0; i < 200 && recall.IsRecalling; i++) GameSession.Do("frames 2");
            Assert.Equal("damage", cancels.Last());
        }

        [Fact]
        public void A7_PotionHealsTwoChargesCooldownRefilledEachWave()
        {
            GameSession.StartArena();
            Fight(() => Hp < MaxHp);
            float hp = Hp, hurt = 0f;
            Director.Player.Logic.OnPlayerDamaged += dmg => hurt += dmg;
            GameSession.Do("press F", "frames 1");
            Assert.True(Hp + hurt > hp);
            Assert.Contains($"+{Mathf.RoundToInt(MaxHp * 0.22f)} HP", WorldTexts());
            Assert.Contains("1/2", ScreenLines());

            // Still on its 6 s cooldown: no second drink.
            GameSession.Do("frames 30", "press F", "frames 1");
            Assert.Equal(1, Director.Inventory.PotionCharges);

            Fight(Intermission);
            GameSession.Do("frames 1");
            Assert.Contains("2/2", ScreenLines());
        }

        [Fact]
        public void A8_ShopBuysSellsAndClosesAtTheFountain()
        {
            GameSession.StartArena();
            GameSession.Do("press B");
            string[] lines = ScreenLines();
            Assert.Contains("RIFT ITEM SHOP", lines);
            Assert.Equal(6, lines.Count(l => l == "[Empty Slot] (disabled)"));
            Assert.Contains("[Boots of Speed 350 G +0.8 Move Speed] (disabled)", lines);
            float t = Time.time;
            GameSession.Do("frames 30");
            Assert.Equal(t, Time.time, 3);
            GameSession.Do("press Escape");
            Assert.DoesNotContain("RIFT ITEM SHOP", ScreenLines());

            // Wave 1's gold buys boots in the intermission; selling refunds 70%.
            Fight(Intermission);
            SettleAndPickBoons();
            GameSession.Do("press Tab");
            int gold = int.Parse(Regex.Match(GameSession.Screen(), @"(\d+) GOLD").Groups[1].Value, CultureInfo.InvariantCulture);
            float speed = MoveSpeedInShop();
            // The price shown (an augment may have discounted it).
            int price = int.Parse(Regex.Match(GameSession.Screen(), @"\[Boots of Speed (\d+) G").Groups[1].Value, CultureInfo.InvariantCulture);
            GameSession.Do("click Boots of Speed");
            lines = ScreenLines();
            Assert.Contains($"{gold - price} GOLD", lines);
            Assert.Contains("[Boots of Speed +245 G]", lines);
            Assert.True(MoveSpeedInShop() > speed);
            GameSession.Do("click InvSlot_0");
            lines = ScreenLines();
            Assert.Contains($"{gold - price + 245} GOLD", lines);
            Assert.Equal(6, lines.Count(l => l == "[Empty Slot] (disabled)"));
            GameSession.Do("press B");
            Assert.DoesNotContain("RIFT ITEM SHOP", ScreenLines());
        }

        [Fact]
        public void A9_BoonPickOnLevelUpAndMiniBossKill()
        {
            GameSession.StartArena();
            Fight(() => BoonOpen, pickBoons: false);
            Assert.Equal(2, Director.Xp.Level);
            string[] lines = ScreenLines();
            string[] cards = lines.Where(l => l.StartsWith("[") && l.Contains("PRESS [")).ToArray();
            Assert.Equal(3, cards.Length);
            GameSession.Do("press Digit1");
            Assert.False(BoonOpen);
            Assert.Single(Director.Augments.History);
            Assert.Contains(Director.Augments.History[0].Title, cards[0]);

            // A new run sent to wave 5 (the first mini-boss wave): the mini-boss's kill offers a
            // Shadow augment, picked with a click on a card.
            GameSession.StartArena();
            Director.Horde.Waves.JumpToWaveForTest(5);
            for (int i = 0; i < 60 && Director.Horde.ActiveBoss == null; i++) GameSession.Do("frames 5");
            Assert.True(Director.Horde.ActiveBoss.Def.IsMiniBoss);
            // Only the mini-boss's kill is under test: the rest of the wave and most of its HP go
            // through the horde's own damage path, and the player lands the last hits.
            var miniBoss = Director.Horde.ActiveBoss;
            foreach (var a in Director.Horde.Sim.ActiveAgents.ToList())
                Director.Horde.Sim.DamageSingle(a.Id, new DamagePayload { Damage = a == miniBoss ? a.Hp - 40f : a.Hp * 10f, IsTrueDamage = true });
            for (int i = 0; i < 400 && Director.Horde.ActiveBoss != null; i++)
            {
                if (BoonOpen) { GameSession.Do("press Digit1"); continue; }
                if (Hp < MaxHp * 0.5f) GameSession.Do("press F");
                Vector2 boss = Director.Horde.ActiveBoss.Position;
                if ((boss - PlayerXZ).magnitude > 12f) { Walk(boss, toward: true, 20); continue; }
                AimAt(boss);
                Play("press Q", "press E", "mousedown right", "frames 1", "mouseup right", "press R", "mousedown left", "frames 20", "mouseup left");
            }
            Assert.True(Director.Horde.ActiveBoss == null, Describe());
            int picked = Director.Augments.History.Count;
            lines = ScreenLines();
            Assert.Contains(lines, l => l.EndsWith("SLAIN — SHADOW AUGMENT!"));
            cards = lines.Where(l => l.StartsWith("[") && l.Contains("PRESS [")).ToArray();
            Assert.Equal(3, cards.Length);
            GameSession.Do("click PRESS [2]");
            Assert.False(BoonOpen);
            Assert.Equal(picked + 1, Director.Augments.History.Count);
            Assert.Contains(Director.Augments.History[picked].Title, cards[1]);
        }

        [Fact]
        public void A10_XpFromPickupsLevelsUpAndWaveClearVacuumsDrops()
        {
            GameSession.StartArena();
            // The bar under the HP shows the XP, or DOOM READY while Doom is full.
            Fight(() => Director.Xp.CurrentXp > 0);
            GameSession.Do("frames 1");
            Assert.Contains(ScreenLines(), l => Regex.IsMatch(l, @"^XP [1-9]\d* / 130$") || l == "DOOM READY");

            // The last enemies are shot down with Q from afar, so their drops fall out of the
            // pickup magnet's reach (8.5 m); the wave clear pulls them in all the same.
            Fight(() => Director.Horde.Waves.RemainingToSpawn == 0 && Director.Horde.Sim.ActiveCount <= 8);
            for (int i = 0; i < 1000 && !Intermission(); i++)
            {
                float dist = NearestEnemyDistance();
                if (BoonOpen) GameSession.Do("press Digit1");
                else if (dist < 11f) FleeFrom(NearestEnemy(), 20);
                else if (dist > 18f && Director.Horde.Sim.ActiveCount > 0) Walk(NearestEnemy(), toward: true, 10);
                else if (dist > 18f || Director.Player.Logic.GetSpellCooldownRemaining(0) > 0f) GameSession.Do("frames 2");
                else { AimAt(NearestEnemy()); GameSession.Do("press Q"); }
            }
            Assert.True(Intermission());
            Assert.Contains(Orbs(), o => (new Vector2(o.position.x, o.position.z) - PlayerXZ).magnitude > 8.5f);
            int gold = Director.Inventory.Gold;
            for (int i = 0; i < 30 && Orbs().Count > 0; i++) SettleAndPickBoons();
            Assert.Empty(Orbs());
            Assert.True(Director.Inventory.Gold > gold);

            // Wave 1's XP has raised the champion to level 2: the bar counts towards level 3.
            Assert.Equal(2, Director.Xp.Level);
            Assert.Contains(ScreenLines(), l => Regex.IsMatch(l, @"^XP \d+ / 257$") || l == "DOOM READY");
        }

        [Fact]
        public void ErrorPaths_ShopAwayFromFountainRecallWhileMovingPotionWhilePausedSpellOnCooldown()
        {
            GameSession.StartArena();

            // Away from the fountain while a wave is on: no shop, a message instead.
            GameSession.Do("hold W 150");
            Assert.False(InFountain());
            GameSession.Do("press B", "frames 1");
            Assert.DoesNotContain("RIFT ITEM SHOP", ScreenLines());
            Assert.Contains("GO TO FOUNTAIN OR INTERMISSION!", WorldTexts());

            // Recall doesn't start while moving.
            GameSession.Do("down W", "press V", "frames 5", "up W");
            Assert.False(Director.Player.RecallController.IsRecalling);

            // No potion while paused.
            GameSession.Do("press Escape", "press F", "frames 1");
            Assert.Equal(2, Director.Inventory.PotionCharges);
            GameSession.Do("click RESUME", "frames 1");

            // Q on cooldown: a second press doesn't cast it again.
            GameSession.Do("press Q", "frames 30");
            float cd = Director.Player.Logic.GetSpellCooldownRemaining(0);
            Assert.True(cd > 0f);
            GameSession.Do("press Q", "frames 1");
            Assert.True(Director.Player.Logic.GetSpellCooldownRemaining(0) < cd);
        }
    }
}
