/*
 * Tests for the game's core rules, each building its subject directly with fresh objects and no
 * scene: reward-code redemption, settings loading and repair, keybind rebinding, inventory buying
 * and selling, experience, augments and wave phases, horde and player combat, save paths and skin
 * progress, and map rules such as binding labels, the nav grid and fog of war. Events are observed
 * by subscribing lambdas that count or collect, and repeatable randomness comes from seeded
 * System.Random instances. Small helpers build redemption calls, a default arena map and synthetic
 * nav grids, so each test controls every input it asserts on.
 */
using System;
using System.Collections.Generic;
using MellaLix.Core;
using MellaLix.Core.Redemption;
using MellaLix.Core.Skins;
using UnityEngine;
using Xunit;

namespace MellaLix.Tests.Core
{
    public class RewardCodeTests
    {
        /// <summary>
        /// Uses a fresh local backend on every call, the redeemed set's Contains as the
        /// already-redeemed check, and a grant callback that records the reward target and stores
        /// the normalized code id, so the set and list carry state across calls within one test.
        /// </summary>
        private static RedeemResult Redeem(string code, HashSet<string> redeemed, List<string> granted) =>
            RewardCodeEvaluator.Redeem(code, new LocalRewardCodeBackend(), redeemed.Contains, d => { granted.Add(d.RewardTargetId); redeemed.Add(d.NormalizedCodeId); });

        [Fact]
        public void RedeemWalksEmptyInvalidSuccessAndAlreadyRedeemed()
        {
            var redeemed = new HashSet<string>();
            var granted = new List<string>();
            // A code of only spaces gives EmptyCode and an unknown code gives InvalidCode; neither
            // grants anything, which the single entry in granted later confirms.
            Assert.Equal(RedeemStatus.EmptyCode, Redeem("   ", redeemed, granted).Status);
            Assert.Equal(RedeemStatus.InvalidCode, Redeem("nope", redeemed, granted).Status);

            // The known code is padded with spaces and upper-cased, so success shows that lookup
            // trims and ignores case.
            var ok = Redeem("  " + LocalRewardCodeBackend.AuthorizedSurprisePartyCode.ToUpperInvariant() + " ", redeemed, granted);
            Assert.True(ok.Succeeded);
            Assert.Equal(new[] { "vex_surprise_party" }, granted);

            // The code is given here in its plain form, yet it is refused because the grant
            // callback stored the normalized id; Assert.Single shows no second grant happened.
            Assert.Equal(RedeemStatus.AlreadyRedeemed, Redeem(LocalRewardCodeBackend.AuthorizedSurprisePartyCode, redeemed, granted).Status);
            Assert.Single(granted);
        }

        [Fact]
        public void UnavailableRewardIsRefusedBeforeTheRedeemedCheck()
        {
            var backend = new LocalRewardCodeBackend();
            // Registers a code whose reward is marked for a future update rather than the current
            // version.
            backend.Register(new RewardCodeDefinition("later", RewardCodeKind.CharacterSkin, "vex_stargazer", "Stargazer", SkinReleaseAvailability.FutureMultiplayerUpdate));
            bool granted = false;
            // The already-redeemed check answers true for every code here, so getting
            // UnavailableInCurrentVersion instead of AlreadyRedeemed shows availability is checked
            // first; "LATER" also matches the lower-case "later" registration.
            var r = RewardCodeEvaluator.Redeem("LATER", backend, _ => true, _ => granted = true);
            Assert.Equal(RedeemStatus.UnavailableInCurrentVersion, r.Status);
            Assert.False(granted);
        }
    }

    public class SettingsDataTests
    {
        [Fact]
        public void LoadClampsOutOfRangeValuesAndRepairsKeybinds()
        {
            // Each out-of-range value is pulled back to a bound: quality 9 to 5, volume 3.0 to 1,
            // HUD scale 5 to 1.15 and anti-aliasing 42 to 6. The keybind list held one entry with
            // Escape as primary; after loading it has one entry per ordered action and that entry
            // ends with Key:Q as primary and None as secondary.
            var s = SettingsData.FromJsonOrDefault("{\"QualityPreset\":9,\"MasterVolume\":3.0,\"HudScale\":5,\"AntiAliasingMode\":42,\"Keybinds\":[{\"Action\":\"SpellQ\",\"Primary\":\"Key:Escape\",\"Secondary\":\"Key:Q\"}]}", false);
            Assert.Equal(5, s.QualityPreset);
            Assert.Equal(1f, s.MasterVolume);
            Assert.Equal(1.15f, s.HudScale);
            Assert.Equal(6, s.AntiAliasingMode);
            Assert.Equal(KeybindProfile.OrderedActions.Length, s.Keybinds.Count);
            var q = KeybindProfile.GetEntry(s.Keybinds, GameActionId.SpellQ);
            Assert.Equal("Key:Q", q.Primary);
            Assert.Equal("None", q.Secondary);
        }

        [Fact]
        public void MissingKeysMigrateAndBadJsonGivesDefaults()
        {
            // Keys missing from the JSON take defaults, and the old AntiAliasingMsaa value 1 is
            // read as the Msaa2x option.
            var legacy = SettingsData.FromJsonOrDefault("{\"AntiAliasingMsaa\":1,\"CharacterInking\":false}", true);
            Assert.Equal(AntiAliasingOption.Msaa2x, legacy.GetAntiAliasingOption());
            Assert.False(legacy.CharacterInking);
            Assert.False(legacy.UseCustomCursor);
            Assert.Equal(SettingsData.DefaultArenaMusicVolume, legacy.ArenaMusicVolume);

            // Malformed JSON does not throw; it yields defaults, which here include preset 1 and
            // touch controls shown.
            var broken = SettingsData.FromJsonOrDefault("{not json", true);
            Assert.Equal(1, broken.QualityPreset);
            Assert.True(broken.ShowTouchControls);
        }

        [Fact]
        public void EveryPresetIsDetectedBackAndAnEditMakesItCustom()
        {
            var s = SettingsData.CreateDefault(false);
            // Applying each preset 0 through 4 must be detected back as that same preset; changing
            // one field afterwards makes detection return 5, the custom value that the loader also
            // clamped to above.
            for (int p = 0; p <= 4; p++)
            {
                s.ApplyQualityPreset(p);
                Assert.Equal(p, s.DetectQualityPreset());
            }
            s.VfxQuality = 0;
            Assert.Equal(5, s.DetectQualityPreset());
        }
    }

    public class KeybindProfileTests
    {
        [Fact]
        public void PrimaryRebindRefusesEscapeAndSwapsConflicts()
        {
            var binds = KeybindProfile.CreateDefaults();
            // Escape is refused as a primary binding.
            Assert.False(KeybindProfile.RebindPrimary(binds, GameActionId.SpellQ, "Key:Escape", out _));

            // Space is Dash's default primary, so binding it to SpellQ swaps the two: Dash takes
            // SpellQ's old primary Key:Q and the out value names Dash.
            Assert.True(KeybindProfile.RebindPrimary(binds, GameActionId.SpellQ, "Key:Space", out var swapped));
            Assert.Equal(GameActionId.Dash, swapped);
            Assert.Equal("Key:Space", KeybindProfile.GetEntry(binds, GameActionId.SpellQ).Primary);
            Assert.Equal("Key:Q", KeybindProfile.GetEntry(binds, GameActionId.Dash).Primary);
        }

        [Fact]
        public void SecondaryRefusedWhenAnotherActionsPrimaryAndTakenFromOtherSecondaries()
        {
            var binds = KeybindProfile.CreateDefaults();
            // E is SpellE's primary, so the secondary rebind fails, reports SpellE as the conflict
            // and leaves SpellQ's secondary at its default Key:Digit1.
            Assert.False(KeybindProfile.RebindSecondary(binds, GameActionId.SpellQ, "Key:E", out var conflict));
            Assert.Equal(GameActionId.SpellE, conflict);
            Assert.Equal("Key:Digit1", KeybindProfile.GetEntry(binds, GameActionId.SpellQ).Secondary);

            // Unlike the call above, this rebind succeeds, and afterwards SpellW's secondary reads
            // None.
            Assert.True(KeybindProfile.RebindSecondary(binds, GameActionId.SpellQ, "Key:Digit2", out _));
            Assert.Equal("Key:Digit2", KeybindProfile.GetEntry(binds, GameActionId.SpellQ).Secondary);
            Assert.Equal("None", KeybindProfile.GetEntry(binds, GameActionId.SpellW).Secondary);
        }

        [Fact]
        public void EnsureCompleteFillsMissingActionsAndDropsDuplicateSecondary()
        {
            // The action name is lower case and matched to Dash; its secondary equals its primary,
            // so the repair drops it to None, and every missing action is filled in, for example
            // MoveUp with Key:W.
            var partial = new List<KeybindEntry> { new KeybindEntry { Action = "dash", Primary = "Key:G", Secondary = "Key:G" } };
            var fixedUp = KeybindProfile.EnsureComplete(partial);
            Assert.Equal(KeybindProfile.OrderedActions.Length, fixedUp.Count);
            var dash = KeybindProfile.GetEntry(fixedUp, GameActionId.Dash);
            Assert.Equal("Key:G", dash.Primary);
            Assert.Equal("None", dash.Secondary);
            Assert.Equal("Key:W", KeybindProfile.GetEntry(fixedUp, GameActionId.MoveUp).Primary);
        }
    }

    public class InventoryTests
    {
        [Fact]
        public void BuyCreditsOwnedComponentsAndSellRefundsSeventyPercent()
        {
            var inv = new InventoryManager(new ChampionStats());
            inv.AddGold(5000);
            // A new inventory starts without enough gold, as the refused purchase in the next test
            // shows, so gold is added first.
            Assert.True(inv.TryBuy(ItemCatalog.GetById("amp_tome")));
            Assert.True(inv.TryBuy(ItemCatalog.GetById("glowing_mote")));
            // The two components together cost 800.
            Assert.Equal(5000 - 800, inv.Gold);
            // With both components owned the finished item costs only 1500 more, and the single
            // remaining slot shows the components were merged into it.
            Assert.True(inv.TryBuy(ItemCatalog.GetById("ludens_companion")));
            Assert.Equal(5000 - 800 - 1500, inv.Gold);
            Assert.Single(inv.Slots);
            Assert.True(inv.HasUniquePassive(ItemUniquePassive.LudensEcho));

            Assert.True(inv.TrySell(0));
            // Total paid was 800 + 1500 = 2300 and the refund is 1610, which is 70 percent of
            // 2300; selling the now empty slot 0 again fails.
            Assert.Equal(5000 - 2300 + 1610, inv.Gold);
            Assert.False(inv.TrySell(0));
        }

        [Fact]
        public void BuyRefusedWithoutGoldOrAFreeSlot()
        {
            var inv = new InventoryManager(new ChampionStats());
            Assert.False(inv.TryBuy(ItemCatalog.GetById("amp_tome")));
            inv.AddGold(100000);
            // Every slot is filled with the same item, so a plain item is refused for lack of
            // space, while sorc_shoes is still accepted with all slots full.
            for (int i = 0; i < InventoryManager.MaxSlots; i++) Assert.True(inv.TryBuy(ItemCatalog.GetById("boots")));
            Assert.False(inv.TryBuy(ItemCatalog.GetById("ruby_crystal")));
            Assert.True(inv.TryBuy(ItemCatalog.GetById("sorc_shoes")));
        }

        [Fact]
        public void PotionHasTwoChargesACooldownAndRefillsEachWave()
        {
            var inv = new InventoryManager(new ChampionStats());
            // The first drink succeeds and an immediate second is blocked by the cooldown; after
            // one cooldown the second charge works, after another both charges are spent, and only
            // RefreshPotionForNewWave restores MaxPotionCharges.
            Assert.True(inv.TryUsePotion());
            Assert.False(inv.TryUsePotion());
            inv.Tick(InventoryManager.PotionUseCooldown);
            Assert.True(inv.TryUsePotion());
            inv.Tick(InventoryManager.PotionUseCooldown);
            Assert.False(inv.TryUsePotion());
            inv.RefreshPotionForNewWave();
            Assert.Equal(InventoryManager.MaxPotionCharges, inv.PotionCharges);
            Assert.True(inv.TryUsePotion());
        }
    }

    public class ProgressionTests
    {
        [Fact]
        public void XpCrossesSeveralLevelsAndCarriesTheRest()
        {
            var xp = new ExperienceSystem();
            var levels = new List<int>();
            xp.OnLevelUpReady += levels.Add;
            // The amount is built as 130 for level 2, 257 for level 3 and 10 left over, so the
            // test expects level 3, one event per level crossed (2 and 3) and 10 carried XP.
            xp.AddXp(130 + 257 + 10);
            Assert.Equal(3, xp.Level);
            Assert.Equal(new[] { 2, 3 }, levels);
            Assert.Equal(10f, xp.CurrentXp, 3);
            // Each pending level-up is consumed once per call; two succeed, then false.
            Assert.True(xp.ConsumeOnePendingLevelUp());
            Assert.True(xp.ConsumeOnePendingLevelUp());
            Assert.False(xp.ConsumeOnePendingLevelUp());
        }

        [Fact]
        public void AugmentRollsOfferDistinctChoicesAndApplyStacks()
        {
            var logic = new VexCombatLogic(new ChampionStats());
            var augments = new AugmentManager(logic);
            // The seed makes the roll repeatable. An EpicBoss roll must put an Epic first, and the
            // three ids must all differ.
            var rng = new System.Random(7);
            var choices = augments.RollChoices(3, rng, BoonRollKind.EpicBoss, 10, 10);
            Assert.Equal(3, choices.Count);
            Assert.Equal(AugmentRarity.Epic, choices[0].Rarity);
            Assert.Equal(3, new HashSet<string>(choices.ConvertAll(c => c.Id)).Count);

            // Applying the same augment twice stacks it to 2, and History records both
            // applications.
            augments.ApplyAugment(choices[1]);
            augments.ApplyAugment(choices[1]);
            Assert.Equal(2, augments.GetStacks(choices[1].Id));
            Assert.Equal(2, augments.History.Count);
        }

        [Fact]
        public void MaxedAugmentsAreNoLongerOffered()
        {
            var augments = new AugmentManager(new VexCombatLogic(new ChampionStats()));
            // Once every augment in the catalog reaches its MaxStacks, a roll returns no choices
            // at all.
            foreach (var a in AugmentCatalog.All)
                for (int i = 0; i < a.MaxStacks; i++) augments.ApplyAugment(a);
            Assert.Empty(augments.RollChoices(3, new System.Random(1), BoonRollKind.Standard, 1, 1));
        }

        [Fact]
        public void WavePhasesBossWavesVictoryAndEndless()
        {
            var waves = new WaveDirectorLogic();
            int cleared = 0, victories = 0;
            waves.OnWaveCleared += _ => cleared++;
            waves.OnWave20Victory += () => victories++;
            // StartRun begins wave 1 in the Fighting phase.
            waves.StartRun();
            Assert.Equal(1, waves.CurrentWave);
            Assert.Equal(WavePhase.Fighting, waves.Phase);

            int spawned = 0;
            // Ticks at 1/60 s, at most 6000 times, counting each spawn through the callback until
            // RemainingToSpawn reaches 0; the count must equal the wave's TotalEnemies.
            for (int i = 0; i < 6000 && waves.RemainingToSpawn > 0; i++) waves.Tick(1f / 60f, 0, 999, _ => spawned++);
            Assert.Equal(waves.ActiveSpec.TotalEnemies, spawned);
            // One more tick, with no spawn callback, moves the wave to Intermission and fires
            // OnWaveCleared once.
            waves.Tick(1f / 60f, 0, 999, null);
            Assert.Equal(WavePhase.Intermission, waves.Phase);
            Assert.Equal(1, cleared);

            waves.SkipIntermission();
            Assert.Equal(2, waves.CurrentWave);

            // Wave 10 carries a boss, and a single 0.01 s tick spawns it, reported through the
            // callback's isBoss flag.
            waves.JumpToWaveForTest(10);
            Assert.True(waves.ActiveSpec.HasBoss);
            Assert.Equal(EnemyArchetypeId.BossElementalDragon, waves.ActiveWaveBossArchetype);
            bool bossSpawned = false;
            waves.Tick(0.01f, 0, 999, isBoss => bossSpawned |= isBoss);
            Assert.True(bossSpawned);

            // Clearing wave 20 enters VictoryMilestone and fires the victory event once; skipping
            // the intermission stays on wave 20, and only ContinueEndless moves to 21 and unlocks
            // endless play.
            waves.JumpToWaveForTest(20);
            waves.NotifyAllWaveEnemiesCleared();
            Assert.Equal(WavePhase.VictoryMilestone, waves.Phase);
            Assert.Equal(1, victories);
            waves.SkipIntermission();
            Assert.Equal(20, waves.CurrentWave);
            waves.ContinueEndless();
            Assert.Equal(21, waves.CurrentWave);
            Assert.True(waves.EndlessUnlocked);
        }
    }

    public class CombatTests
    {
        private static ArenaMapData Map()
        {
            // Each call creates a new map asset with the default layout, so tests share no map
            // state.
            var map = ScriptableObject.CreateInstance<ArenaMapData>();
            map.InitializeDefaultRiftLayout();
            return map;
        }

        [Fact]
        public void HordeSpawnsDamagesAndReportsKills()
        {
            var horde = new HordeSimulationCore(Map());
            var deaths = new List<EnemyDeathEvent>();
            horde.OnEnemyDied += deaths.Add;
            // A successful spawn returns a non-negative id.
            int id = horde.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MeleeMinion), new Vector2(10f, 0f), EliteModifier.None, 1f, 1f);
            Assert.True(id >= 0);
            Assert.Single(horde.ActiveAgents);
            float maxHp = horde.GetEnemy(id).MaxHp;

            // One point of true damage lowers HP but does not kill, so no death event yet.
            Assert.True(horde.DamageSingle(id, new DamagePayload { Damage = 1f, IsTrueDamage = true }));
            Assert.True(horde.GetEnemy(id).Hp < maxHp);
            Assert.Empty(deaths);

            // Overkill damage raises exactly one death event carrying the archetype, after which
            // the id resolves to null, the agent list is empty and further damage on that id
            // returns false.
            horde.DamageSingle(id, new DamagePayload { Damage = maxHp * 10f, IsTrueDamage = true });
            Assert.Single(deaths);
            Assert.Equal(EnemyArchetypeId.MeleeMinion, deaths[0].Archetype);
            Assert.Null(horde.GetEnemy(id));
            Assert.Empty(horde.ActiveAgents);
            Assert.False(horde.DamageSingle(id, new DamagePayload { Damage = 1f }));
        }

        [Fact]
        public void HordeCapRefusesSpawnsButNotBosses()
        {
            // With a cap of one, a second minion is refused with -1 while a boss archetype still
            // spawns.
            var horde = new HordeSimulationCore(Map()) { MaxSimultaneous = 1 };
            var minion = EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.MeleeMinion);
            Assert.True(horde.SpawnEnemy(minion, Vector2.zero, EliteModifier.None, 1f, 1f) >= 0);
            Assert.Equal(-1, horde.SpawnEnemy(minion, Vector2.one, EliteModifier.None, 1f, 1f));
            Assert.True(horde.SpawnEnemy(EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.BossBaronNashor), Vector2.one, EliteModifier.None, 1f, 1f) >= 0);
        }

        [Fact]
        public void BasicAttackComboCyclesAndThirdHitAppliesGloom()
        {
            var logic = new VexCombatLogic(new ChampionStats());
            var combo = new List<BasicAttackRequest>();
            // Ticks at 1/60 s, at most 200 times, collecting attacks until four have started;
            // their combo indexes 0, 1, 2, 0 show the chain wraps after the third hit, which alone
            // applies gloom and hits harder than the first.
            for (int i = 0; i < 200 && combo.Count < 4; i++)
            {
                if (logic.TryStartBasicAttack(Vector2.right, out var req)) combo.Add(req);
                logic.Tick(1f / 60f);
            }
            Assert.Equal(new[] { 0, 1, 2, 0 }, combo.ConvertAll(c => c.ComboIndex));
            Assert.False(combo[0].AppliesGloom);
            Assert.True(combo[2].AppliesGloom);
            Assert.True(combo[2].Damage > combo[0].Damage);
        }

        [Fact]
        public void DashAndSpellsGoOnCooldown()
        {
            var logic = new VexCombatLogic(new ChampionStats());
            Assert.True(logic.TryDash(Vector2.up));
            Assert.True(logic.IsDashing);
            // Thirty ticks of 1/60 s (half a second) end the dash, after which its cooldown blocks
            // another.
            for (int i = 0; i < 30; i++) logic.Tick(1f / 60f);
            Assert.False(logic.IsDashing);
            Assert.True(logic.GetDashCooldownRemaining() > 0f);
            Assert.False(logic.TryDash(Vector2.up));

            Assert.True(logic.TryCastSpell(0, new Vector2(5f, 0f), out _));
            Assert.True(logic.GetSpellCooldownRemaining(0) > 0f);
            // After 60 ticks (one second) spell slot 0 is still on cooldown.
            for (int i = 0; i < 60; i++) logic.Tick(1f / 60f);
            Assert.False(logic.TryCastSpell(0, new Vector2(5f, 0f), out _));
        }

        [Fact]
        public void LethalDamageKillsOnceAndBlocksActions()
        {
            var logic = new VexCombatLogic(new ChampionStats());
            int died = 0;
            logic.OnPlayerDied += () => died++;
            // The first lethal hit kills; the second raises no further death event, and a dead
            // player cannot start a basic attack.
            logic.TryTakeDamage(100000f, false);
            Assert.True(logic.IsDead);
            logic.TryTakeDamage(10f, false);
            Assert.Equal(1, died);
            Assert.False(logic.TryStartBasicAttack(Vector2.right, out _));
        }
    }

    public class SavesAndSkinsTests
    {
        [Fact]
        public void SaveDirectoryFollowsPlatformRules()
        {
            // The environment stub supplies HOME and APPDATA while every special-folder lookup
            // returns null, so the expected paths come from the variables. With the fourth
            // argument true the result is an EditorDev folder under the given path; otherwise
            // Linux builds under HOME/.local/share, Windows under APPDATA, and Android returns the
            // given path unchanged.
            Func<string, string> env = k => k == "HOME" ? "/home/u" : k == "APPDATA" ? "C:/AppData" : null;
            Func<Environment.SpecialFolder, string> none = _ => null;
            Assert.Equal(System.IO.Path.Combine("/p", "EditorDev"), GameSavePaths.ResolveSaveDirectory(RuntimePlatform.LinuxPlayer, "/p", true, env, none));
            Assert.Equal(System.IO.Path.Combine("/home/u", ".local", "share", "ZalvoFen", "MellaLix"), GameSavePaths.ResolveSaveDirectory(RuntimePlatform.LinuxPlayer, "/p", false, env, none));
            Assert.Equal(System.IO.Path.Combine("C:/AppData", "ZalvoFen", "MellaLix"), GameSavePaths.ResolveSaveDirectory(RuntimePlatform.WindowsPlayer, "/p", false, env, none));
            Assert.Equal("/p", GameSavePaths.ResolveSaveDirectory(RuntimePlatform.Android, "/p", false, env, none));
        }

        [Fact]
        public void SkinProgressKeepsClassicUnlockedAndRoundTrips()
        {
            // A blank selected id falls back to vex_classic, which counts as unlocked; the list
            // holds two entries, the negative best-wave count is raised to 0, and adding the skin
            // again in other letter case returns false.
            var data = SkinProgressionData.FromJsonOrDefault("{\"SelectedVexSkinId\":\" \",\"UnlockedSkinIds\":[\"vex_empyrean\",\"VEX_EMPYREAN \"],\"BestSingleRunWavesCleared\":-3}");
            Assert.Equal("vex_classic", data.SelectedVexSkinId);
            Assert.True(data.HasUnlockedSkin("vex_classic"));
            Assert.Equal(2, data.UnlockedSkinIds.Count);
            Assert.Equal(0, data.BestSingleRunWavesCleared);
            Assert.False(data.AddUnlockedSkin("Vex_Empyrean"));
            Assert.True(data.AddRedeemedCode("abc"));
            // After a ToJson round trip the redeemed code, stored as "abc", still matches "ABC".
            var back = SkinProgressionData.FromJsonOrDefault(data.ToJson());
            Assert.True(back.HasRedeemedCode("ABC"));
            Assert.True(back.HasUnlockedSkin("vex_empyrean"));
        }

        [Fact]
        public void DefaultUnlockProviderOnlyGrantsReleasedFreeSkins()
        {
            var skin = ScriptableObject.CreateInstance<CharacterSkinDefinitionSO>();
            skin.ReleaseAvailability = SkinReleaseAvailability.AvailableInCurrentVersion;
            skin.Unlock = SkinUnlockDescriptor.DefaultFree;
            // The default provider grants a skin only while it is both free by default and
            // available in the current version; a future release or a redeem-code unlock leaves it
            // locked.
            Assert.True(DefaultSkinUnlockProvider.Instance.IsSkinUnlocked(skin));
            skin.ReleaseAvailability = SkinReleaseAvailability.FutureMultiplayerUpdate;
            Assert.False(DefaultSkinUnlockProvider.Instance.IsSkinUnlocked(skin));
            skin.ReleaseAvailability = SkinReleaseAvailability.AvailableInCurrentVersion;
            skin.Unlock = new SkinUnlockDescriptor { Mode = SkinUnlockMode.RedeemCode };
            Assert.False(DefaultSkinUnlockProvider.Instance.IsSkinUnlocked(skin));
        }
    }

    public class MapRulesTests
    {
        private static RiftNavGridData Grid(int res, Func<int, int, bool> walkable)
        {
            // Builds a res by res grid at origin 0,0, stored row by row at index z*res+x, with
            // every height 0 and walkability given by the predicate.
            var g = new RiftNavGridData { Resolution = res, MinX = 0f, MinZ = 0f, Span = res };
            g.Walkable = new byte[res * res];
            g.HeightY = new float[res * res];
            for (int z = 0; z < res; z++)
                for (int x = 0; x < res; x++)
                    g.Walkable[z * res + x] = (byte)(walkable(x, z) ? 1 : 0);
            return g;
        }

        [Fact]
        public void BindingLabelsFollowTokensAndLayout()
        {
            Assert.Equal("LMB", KeyboardLayoutResolver.FormatBindingLabel("Mouse:Left", KeyboardLayoutPreset.Qwerty));
            Assert.Equal("SPACE", KeyboardLayoutResolver.FormatBindingLabel("Key:Space", KeyboardLayoutPreset.Qwerty));
            // Passing null and true selects the short label form, here SPC instead of SPACE.
            Assert.Equal("SPC", KeyboardLayoutResolver.FormatBindingLabel("Key:Space", KeyboardLayoutPreset.Qwerty, null, true));
            Assert.Equal("—", KeyboardLayoutResolver.FormatBindingLabel("None", KeyboardLayoutPreset.Qwerty));
            Assert.Equal("W", KeyboardLayoutResolver.FormatBindingLabel("Key:W", KeyboardLayoutPreset.Qwerty));
            // Under the AZERTY preset the same Key:W token is labelled Z.
            Assert.Equal("Z", KeyboardLayoutResolver.FormatBindingLabel("Key:W", KeyboardLayoutPreset.Azerty));
        }

        [Fact]
        public void NavGridWalkabilityAndWallRaycast()
        {
            // Column x = 16 is a wall; a cell outside the grid, such as x = -1, also reads as not
            // walkable.
            var g = Grid(32, (x, z) => x != 16);
            Assert.True(g.IsValid);
            Assert.True(g.IsCellWalkable(3, 3));
            Assert.False(g.IsCellWalkable(16, 3));
            Assert.False(g.IsCellWalkable(-1, 3));
            g.ComputeDistanceFieldAndNormals();
            // A ray along z = 10 from x = 4 to x = 28 crosses the wall and reports a hit between
            // 14 and 16.5, while one ending at x = 12 stops short and hits nothing.
            Assert.True(g.RaycastWall(new Vector2(4f, 10f), new Vector2(28f, 10f), out var hit, out _));
            Assert.InRange(hit.x, 14f, 16.5f);
            Assert.False(g.RaycastWall(new Vector2(4f, 10f), new Vector2(12f, 10f), out _, out _));
        }

        [Fact]
        public void FogRevealsAroundTheViewerButNotBehindWalls()
        {
            // Column x = 32 is a wall, and the distance field is computed before the fog uses the
            // grid.
            var g = Grid(64, (x, z) => x != 32);
            g.ComputeDistanceFieldAndNormals();
            var fog = new RiftFogOfWar(g, 1, 12f);
            // From the viewer at 24,24 a point four units away on the same side is visible, a
            // point beyond the wall is not, and the far corner point is hidden unless 1f is passed
            // as the extra argument.
            fog.UpdateVision(new Vector2(24f, 24f), 0.1f);
            Assert.True(fog.IsWorldPosVisible(new Vector2(28f, 24f)));
            Assert.False(fog.IsWorldPosVisible(new Vector2(36f, 24f)));
            Assert.False(fog.IsWorldPosVisible(new Vector2(4f, 60f)));
            Assert.True(fog.IsWorldPosVisible(new Vector2(4f, 60f), 1f));
        }
    }
}
