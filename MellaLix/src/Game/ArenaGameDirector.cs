/*
 * Runs one arena run from scene load to death, victory or restart. Start resolves the map data,
 * finds or builds the player and camera rig, and adds the horde, pickup, fog, culling, water,
 * atmosphere and effect-pool components. It then creates the experience, augment and inventory
 * systems, builds the UI, wires the player, horde, pickup, experience and wave callbacks, and
 * starts the first run. Player hit callbacks go into horde damage queries, and the horde's damage,
 * death and wave events come back as effects, sounds, gold, experience and boon modals. Pauses are
 * named entries pushed and popped on the shared RunTimeController. Update ticks run timers only
 * while unpaused and not ended, but it refreshes the HUD and fog-related state every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using MellaLix.Core;
using MellaLix.Core.Skins;
using MellaLix.Player;
using MellaLix.Horde;
using MellaLix.Progression;
using MellaLix.VFX;
using MellaLix.UI;
using MellaLix.Persistence;
using MellaLix.Audio;

namespace MellaLix.Game
{
    /// <summary>
    /// Lives on a scene object that also hosts the manager components it adds at runtime. The
    /// public properties stay null until Start has run.
    /// </summary>
    public class ArenaGameDirector : MonoBehaviour
    {
        /// <summary>
        /// When left unassigned, Start loads a Resources asset instead, and failing that builds a
        /// default rift layout in memory.
        /// </summary>
        [SerializeField] private ArenaMapData _mapData;
        /// <summary>
        /// Passed unchanged to HordeSimulationManager.Initialize.
        /// </summary>
        [SerializeField] private EnemyVisualView[] _enemyPrefabs;

        /// <summary>
        /// Set in Start from the controller on the VexPlayer object. Update returns early while it
        /// is null, but most handlers below use it without a check.
        /// </summary>
        public VexCombatController Player { get; private set; }
        public HordeSimulationManager Horde { get; private set; }
        public BlastConeManager BlastCones { get; private set; }
        public ExperienceSystem Xp { get; private set; }
        public AugmentManager Augments { get; private set; }
        public InventoryManager Inventory { get; private set; }
        public RunTimeController TimeController { get; private set; }
        /// <summary>
        /// Read-only views of components this class creates privately in Start.
        /// </summary>
        public RiftFogOfWarRenderer FogOfWar => _fowRenderer;
        public ArenaMapData MapData => _mapData;
        public GameplayHUD Hud => _hud;
        public VexThreatRingVisual ThreatRing => _threatRing;

        // Rigs, core systems, & FX trackers
        private PickupManager _pickups;
        /// <summary>
        /// The effect pools below are added in Start before the skin theme sync and WireEvents.
        /// Many handlers call them without a null check.
        /// </summary>
        private VfxPoolManager _vfx;
        private VexStatusVfxRig _statusVfxRig;
        private VexThreatRingVisual _threatRing;
        private RiftFogOfWarRenderer _fowRenderer;
        private RiftWaterRippleSystem _waterRipples;
        private RiftAtmosphereController _atmosphere;
        private RiftChunkCuller _chunkCuller;
        private PerfHudOverlay _perfOverlay;
        private GroundTelegraphPool _telegraphs;
        private EnemyHazardZonePool _hazardZones;
        private EnemyBeamPool _beams;
        private DamageNumberPool _dmgNums;
        private CameraRigController _camRig;

        // UI Canvas Panels
        private GameplayHUD _hud;
        private TouchControlsUI _touchUi;
        private BoonSelectionUI _boonUi;
        private ShopUI _shopUi;
        private SettingsUI _settingsUi;
        private PauseAndSummaryUI _pauseSummaryUi;

        /// <summary>
        /// Seconds of unpaused, unended play in the current run. It is saved with the run record
        /// and shown on the summary screen.
        /// </summary>
        private float _runElapsed;
        /// <summary>
        /// Kills this run, counted in the OnEnemyDied handler. The area and projectile hit handlers
        /// read it before and after a damage query to learn how many kills that query caused.
        /// </summary>
        private int _totalKills;
        /// <summary>
        /// StartNewRun does not reset this. A value above zero marks a restart, which picks the
        /// respawn sound and voice instead of the run-start voice.
        /// </summary>
        private int _runCount;
        /// <summary>
        /// Set by HandlePlayerDeath and cleared by StartNewRun. While set, it blocks the gameplay
        /// tick, shop, pause toggle, boon modals and recall teleport.
        /// </summary>
        private bool _runEnded;
        /// <summary>
        /// Counts down on unscaled time in Update. While it is above zero, TryTriggerCombatHitstop
        /// ignores new requests.
        /// </summary>
        private float _hitstopCooldownRemaining;
        /// <summary>
        /// Only used for boon choice rolls in OpenBoonModal.
        /// </summary>
        private readonly System.Random _rng = new System.Random();

        // Passive timers
        private float _ludenCooldown, _stormsurgeCooldown, _bansheeCooldown;
        /// <summary>
        /// While this is above zero, the CosmicDriveBuff stat modifiers stay on the player. Update
        /// removes them by source name when it reaches zero.
        /// </summary>
        private float _cosmicDriveRemaining;
        /// <summary>
        /// Any spell hit primes this when the spellblade item is owned. The next basic area hit or
        /// basic projectile spends it once _lichBaneCooldown has run out.
        /// </summary>
        private bool _lichBanePrimed;
        private float _lichBaneCooldown;
        /// <summary>
        /// Adds up the seconds spent in the fountain during intermission. Every 0.5 s it resets and
        /// heals the player.
        /// </summary>
        private float _fountainHealTick;
        /// <summary>
        /// True only while a player damage query runs. This lets the enemy-damaged handler skip its
        /// generic hit sound, and the caller plays a specific one afterwards.
        /// </summary>
        private bool _suppressGenericHitSfx;
        /// <summary>
        /// Starts at -10 so the first slow callout passes the 2.2 s throttle at any Time.time of
        /// zero or more.
        /// </summary>
        private float _lastSlowCalloutTime = -10f;

        private void Start()
        {
            // Starts the scene at normal speed whatever value was left on Time.timeScale before.
            Time.timeScale = 1f;
            // Creates the audio singleton when none exists, so the AudioManager.Instance?. calls
            // below normally reach one.
            if (AudioManager.Instance == null) new GameObject("AudioManager").AddComponent<AudioManager>();
            // Settings and stats load before anything below reads SettingsRuntime.Settings.
            SettingsRuntime.LoadSettings();
            SettingsRuntime.LoadStats();

            // Fallback order: serialized asset, then the "DefaultArenaMapData" resource, then a
            // runtime instance filled with the default layout.
            if (_mapData == null)
            {
                _mapData = Resources.Load<ArenaMapData>("DefaultArenaMapData");
                if (_mapData == null)
                {
                    _mapData = ScriptableObject.CreateInstance<ArenaMapData>();
                    _mapData.InitializeDefaultRiftLayout();
                }
            }
            // A loaded asset with no blast cone spots also gets the default layout before any
            // system is initialized from it.
            if (_mapData.BlastConeSpots == null || _mapData.BlastConeSpots.Length == 0) _mapData.InitializeDefaultRiftLayout();

            // Shared by the camera rig, player, horde, cones and pickups. Every pause in this
            // class is pushed or popped through it by name.
            TimeController = new RunTimeController(true);
            // Resolve or build the player node
            GameObject playerGo = GameObject.Find("VexPlayer");
            // Reuses a player object already in the scene, or creates an empty one to which the
            // needed components are added.
            if (playerGo == null) playerGo = new GameObject("VexPlayer");
            // Spawns at the fountain, facing the +x/+z diagonal. Recall and run restart use the
            // same spot and the same facing.
            playerGo.transform.position = ResolveBlueFountainSpawnWorldPos();
            playerGo.transform.rotation = Quaternion.LookRotation(new Vector3(1f, 0f, 1f).normalized, Vector3.up);

            // The skin is bound before the combat controller is fetched or added and initialized.
            if (!playerGo.TryGetComponent<VexSkinBinding>(out var bind)) bind = playerGo.AddComponent<VexSkinBinding>();
            bind.BindDefaultOrActive();

            if (!playerGo.TryGetComponent<VexCombatController>(out var combat)) combat = playerGo.AddComponent<VexCombatController>();
            Player = combat;

            // Find camera rig
            Camera cam = Camera.main;
            // Adds the rig component when the main camera lacks one. With no main camera, _camRig
            // stays null; it is still passed to initializers, and later calls on it use ?.
            if (cam != null && !cam.TryGetComponent(out _camRig)) _camRig = cam.gameObject.AddComponent<CameraRigController>();
            _camRig?.SetContext(_mapData, TimeController);

            // Initialize receives the camera rig, which may be null when the scene has no main
            // camera.
            Player.Initialize(_mapData, TimeController, _camRig);
            // Comes after Player.Initialize because the status rig is initialized with
            // Player.AnimDriver.
            if (!playerGo.TryGetComponent<VexStatusVfxRig>(out _statusVfxRig)) _statusVfxRig = playerGo.AddComponent<VexStatusVfxRig>();
            _statusVfxRig.Initialize(Player.AnimDriver);

            // The threat ring is a separate scene object that follows the player transform rather
            // than being parented to it.
            GameObject ringGo = new GameObject("VexThreatRing");
            _threatRing = ringGo.AddComponent<VexThreatRingVisual>();
            _threatRing.Initialize(Player.transform);

            // Initialize manager components
            Horde = gameObject.AddComponent<HordeSimulationManager>();
            // Manager components are added to this object, so they are destroyed along with the
            // director.
            Horde.Initialize(_mapData, Player.transform, TimeController, _enemyPrefabs);
            // The lambda reads Player on each call and returns zero velocity once Player is null.
            Horde.GetPlayerVelocity = () => Player != null ? Player.Velocity2D : Vector2.zero;

            BlastCones = gameObject.AddComponent<BlastConeManager>();
            BlastCones.Initialize(_mapData, TimeController);

            _pickups = gameObject.AddComponent<PickupManager>();
            _pickups.Initialize(Player.transform, TimeController);

            // The fog renderer is created after the horde and pickups, then its Fog is handed to
            // both.
            _fowRenderer = gameObject.AddComponent<RiftFogOfWarRenderer>();
            GameObject brushesRoot = GameObject.Find("BrushesRoot");
            // The brushes root is optional; a missing object passes null.
            _fowRenderer.Initialize(_mapData, Player.transform, brushesRoot != null ? brushesRoot.transform : null);
            Horde.SetFogOfWar(_fowRenderer.Fog);
            _pickups.SetWorldContext(_mapData, _fowRenderer.Fog);

            _chunkCuller = gameObject.AddComponent<RiftChunkCuller>();
            GameObject envRoot = GameObject.Find("Environment_Rift");
            // Without the environment root, the culler is added but never initialized, and no
            // normals are rebuilt.
            if (envRoot != null)
            {
                GlbGeometricNormalBuilder.ApplyToHierarchyIfEnabled(envRoot);
                _chunkCuller.Initialize(envRoot.transform, Player.transform, _camRig);
            }

            _waterRipples = gameObject.AddComponent<RiftWaterRippleSystem>();
            // Getters are passed instead of values, so the ripple system reads the horde's current
            // agent list and fog on each call, and gets null while either is missing.
            _waterRipples.Initialize(_mapData, Player.transform, () => Horde?.Sim?.ActiveAgents, () => _fowRenderer?.Fog);

            _atmosphere = gameObject.AddComponent<RiftAtmosphereController>();
            _atmosphere.Initialize(_mapData, Player.transform, _camRig, _waterRipples);

            // All five pools exist before SyncSkinVfxToScene and WireEvents, which use them.
            _vfx = gameObject.AddComponent<VfxPoolManager>();
            _telegraphs = gameObject.AddComponent<GroundTelegraphPool>();
            _hazardZones = gameObject.AddComponent<EnemyHazardZonePool>();
            _beams = gameObject.AddComponent<EnemyBeamPool>();
            _dmgNums = gameObject.AddComponent<DamageNumberPool>();

            // Prefers the player's bound theme and falls back to the global runtime theme when the
            // player has no skin binding. Later rebinds resync through HandlePlayerSkinBound, and
            // OnDestroy removes that subscription.
            SyncSkinVfxToScene(Player.SkinBinding != null ? Player.SkinBinding.ActiveVfxTheme : SkinVfxThemeRuntime.ActiveVexTheme);
            if (Player.SkinBinding != null) Player.SkinBinding.OnSkinBound += HandlePlayerSkinBound;
            // The recall controller gets the shared pool, and its completion teleports the player
            // back to the fountain.
            Player.RecallController?.SetVfxPool(_vfx);
            if (Player.RecallController != null) Player.RecallController.OnRecallCompleted += HandleRecallCompleted;

            // These are created after the player so Augments and Inventory can take its logic and
            // stats. They must exist before BuildUiHierarchy, which hands Inventory to the shop.
            Xp = new ExperienceSystem();
            Augments = new AugmentManager(Player.Logic);
            Inventory = new InventoryManager(Player.Stats);

            BuildUiHierarchy();
            // Runs after the UI is built, because it subscribes to Xp and wave events at once and
            // its handlers use _hud, _dmgNums and the pools.
            WireEvents();

            // Subscribing before ApplyAndSave means any OnSettingsApplied raised by that call
            // already reaches ApplyLiveSettings.
            SettingsRuntime.OnSettingsApplied += ApplyLiveSettings;
            SettingsRuntime.ApplyAndSave(SettingsRuntime.Settings);

            // The first run uses the same reset path as a restart; _runCount is still 0 here, so
            // the run-start voice plays.
            StartNewRun();
        }

        private void HandlePlayerSkinBound(ResolvedCharacterSkin resolved)
        {
            // The resolved argument is ignored. The theme is read again from the player's binding,
            // with the same global fallback as in Start.
            SyncSkinVfxToScene(Player != null && Player.SkinBinding != null ? Player.SkinBinding.ActiveVfxTheme : SkinVfxThemeRuntime.ActiveVexTheme);
        }

        /// <summary>
        /// Pushes one theme to the effect pool, the status rig and the recall controller. Any of
        /// them may be null and is then skipped.
        /// </summary>
        private void SyncSkinVfxToScene(SkinVfxThemeSnapshot theme)
        {
            _vfx?.ApplySkinVfxTheme(theme);
            _statusVfxRig?.ApplySkinVfxTheme(theme);
            Player?.RecallController?.ApplySkinVfxTheme(theme);
        }

        /// <summary>
        /// SettingsRuntime.OnSettingsApplied is a static event, so without this removal it would
        /// keep a reference to this destroyed director and keep calling it.
        /// </summary>
        private void OnDestroy()
        {
            if (Player != null && Player.SkinBinding != null)
                Player.SkinBinding.OnSkinBound -= HandlePlayerSkinBound;
            if (Player != null && Player.RecallController != null)
                Player.RecallController.OnRecallCompleted -= HandleRecallCompleted;
            SettingsRuntime.OnSettingsApplied -= ApplyLiveSettings;
            // Drops any named pauses and restores normal speed, so a frozen run does not carry its
            // time scale into the next scene.
            TimeController?.ClearAllPauses();
            Time.timeScale = 1f;
        }

        /// <summary>
        /// Returns the fountain spawn as a world point, with the map's ground height as y. Without
        /// map data it uses a fixed XZ point at height 0.
        /// </summary>
        private Vector3 ResolveBlueFountainSpawnWorldPos()
        {
            Vector2 spawn = _mapData != null
                ? _mapData.GetBlueFountainSpawnPosition(0.65f)
                : new Vector2(-103f, -102f);
            float y = _mapData != null ? _mapData.SampleHeight(spawn) : 0f;
            return new Vector3(spawn.x, y, spawn.y);
        }

        /// <summary>
        /// Ignored after the run ends or while the player is dead. Otherwise the player moves to
        /// the fountain, the camera snaps, the culler refreshes at once, and a burst plays in the
        /// skin's recall colors.
        /// </summary>
        private void HandleRecallCompleted(SkinRecallVfxConfig config)
        {
            if (Player == null || _runEnded || (Player.Logic != null && Player.Logic.IsDead)) return;
            Vector3 pos = ResolveBlueFountainSpawnWorldPos();
            Vector2 facing = new Vector2(1f, 1f).normalized;
            Player.TeleportToWorldPosition(pos, facing);
            // Snapping, instead of easing, keeps the camera from sweeping across the map after the
            // jump.
            _camRig?.SnapToTarget();
            _chunkCuller?.ForceRefresh();
            if (_vfx != null)
            {
                Vector3 burstPos = Player.transform.position;
                // The height offsets lift the ring and the splash above the ground at the arrival
                // point.
                _vfx.SpawnDualShockwave(burstPos + Vector3.up * 0.14f, 3.4f, config.RingPrimaryColor);
                _vfx.PlayInkImpact(burstPos + Vector3.up * 0.85f, Vector3.up, config.BeamColor, 1.15f);
                _atmosphere?.TriggerSpellLight(burstPos, config.BeamColor, 1.6f, 14f, 0.55f);
            }
        }

        private void BuildUiHierarchy()
        {
            // Event System
            if (FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                // An event system is created only when the scene has none, using the Input System
                // UI module so UI clicks work with the new input stack.
                GameObject esGo = new GameObject("EventSystem");
                esGo.AddComponent<UnityEngine.EventSystems.EventSystem>();
                esGo.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            }

            // The HUD, touch controls and perf overlay sit under the safe-area child. The boon,
            // shop, settings and pause/summary panels sit directly on the root canvas.
            Canvas rootCanvas = UiFactory.CreateRootCanvas("GameHudCanvas");
            GameObject safeAreaRoot = new GameObject("SafeAreaRoot");
            safeAreaRoot.transform.SetParent(rootCanvas.transform, false);
            safeAreaRoot.AddComponent<RectTransform>();
            safeAreaRoot.AddComponent<SafeAreaFitter>();

            _hud = safeAreaRoot.AddComponent<GameplayHUD>();
            // The HUD buttons call the same shop and pause toggles as the keyboard bindings. The
            // skip button goes straight to the wave controller, and cancel goes to the recall
            // controller.
            _hud.Build(safeAreaRoot.transform,
                onShopClick: () => ToggleShop(),
                onPauseClick: () => TogglePause(),
                onSkipIntermission: () => Horde.Waves.SkipIntermission(),
                onCancelRecall: () => Player?.RecallController?.CancelRecall("hud_cancel"));
            // Key labels come from the input router when one exists. ApplyLiveSettings refreshes
            // them after rebinding.
            if (Player.InputRouter != null) _hud.SetKeyLabels(Player.InputRouter);

            GameObject touchGo = new GameObject("TouchControls");
            _touchUi = touchGo.AddComponent<TouchControlsUI>();
            // The touch controls get GetSmartAutoAimDir as a delegate, so auto-aim is worked out
            // each time they ask.
            _touchUi.Build(safeAreaRoot.transform, Player.GetComponent<PlayerInputRouter>(), GetSmartAutoAimDir);

            _boonUi = rootCanvas.gameObject.AddComponent<BoonSelectionUI>();
            _boonUi.Build(rootCanvas.transform);

            _shopUi = rootCanvas.gameObject.AddComponent<ShopUI>();
            // The shop's close callback pops the "Shop" pause. Each purchase reports the old max
            // HP so the player logic can resync health.
            _shopUi.Build(rootCanvas.transform, Inventory, Player.Stats, OnShopClosed, OnItemBought);

            _settingsUi = rootCanvas.gameObject.AddComponent<SettingsUI>();
            // Closing settings needs no work here, because settings changes arrive through
            // OnSettingsApplied.
            _settingsUi.Build(rootCanvas.transform, onClose: () => { });

            _perfOverlay = safeAreaRoot.AddComponent<PerfHudOverlay>();
            // The enemy-count getter yields 0 while the horde or its simulation is missing.
            _perfOverlay.Build(safeAreaRoot.transform, _chunkCuller, () => Horde?.Sim?.ActiveCount ?? 0);

            _pauseSummaryUi = rootCanvas.gameObject.AddComponent<PauseAndSummaryUI>();
            // Wires resume, settings, restart, main menu and endless-continue buttons to the
            // methods near the end of this class.
            _pauseSummaryUi.Build(rootCanvas.transform, TogglePause,
                () => _settingsUi.Open(),
                RestartRun, ReturnToMainMenu, ContinueEndless);
        }

        private void WireEvents()
        {
            // 1. Input bindings
            PlayerInputRouter inputRouter = Player.GetComponent<PlayerInputRouter>();
            // Keyboard or pad input for shop, potion and escape goes through the same methods as
            // the HUD buttons.
            inputRouter.OnShopTogglePressed += ToggleShop;
            inputRouter.OnPotionPressed += UseHealthPotion;
            inputRouter.OnPausePressed += HandleEscapePressed;

            // 2. Bind core callbacks
            Player.OnAreaHit = HandlePlayerAreaHit;
            // Callbacks assigned with = hold one handler each. The Logic, Sim, Xp and Waves events
            // below use +=, which would stack if WireEvents ran twice; Start calls it once.
            Player.OnProjectileQuery = HandlePlayerProjectileQuery;
            Player.OnBlastConeHitQuery = HandleBlastConeHitQuery;
            Player.OnProjectileWallHit = (pos) => {
                _vfx.PlayVfx(VfxKind.HitSpark, pos, 0.72f);
                AudioManager.Instance?.PlaySfx("sfx_wall_hit", 0.75f);
            };
            Horde.OnEnemyProjectileWallHit = (pos) => _vfx.PlayVfx(VfxKind.HitSpark, pos, 0.58f);
            // Converts the 3D pull centre to the horde's XZ plane before pulling enemies.
            Player.OnPullEnemies = (c, r, s) => Horde.Sim.PullTowards(new Vector2(c.x, c.z), r, s);
            Player.OnDashVisual = (pos) => {
                _vfx.PlayVfx(VfxKind.DashPuff, pos, 1.1f);
                AudioManager.Instance?.PlaySfx("sfx_dash", 0.85f);
                // At a MoveSpeed of 10 or more, a second cast sound is layered on the dash.
                if (Player.Stats.MoveSpeed >= 10f) AudioManager.Instance?.PlaySfx("sfx_homeguard_cast", 0.78f);
                AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.Dash);
            };
            Player.OnBlastLeapVisual = (pos) => {
                _vfx.PlayVfx(VfxKind.DashPuff, pos, 1.25f);
                AudioManager.Instance?.PlaySfx("sfx_homeguard_buff", 0.88f);
                AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.Dash);
            };
            Player.OnPerfectDashVisual = () => {
                // The vanilla theme uses the fixed ArtBible colors, and any other skin uses its
                // own palette. The same rule repeats in the handlers below.
                SkinVfxThemeSnapshot d = _vfx.ActiveTheme;
                Color perfectC = d.IsVanilla ? ArtBible.DoomCyan : d.Palette.FearColor;
                _vfx.PlayVfx(VfxKind.FearNova, Player.transform.position, 1.25f);
                _atmosphere?.TriggerSpellLight(Player.transform.position, perfectC, 1.25f, 11f, 0.42f);
                AudioManager.Instance?.PlaySfx("sfx_perfect_dash", 1.0f);
                AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.PerfectDash);
                _dmgNums.Spawn(Player.transform.position + Vector3.up * 0.5f, "PERFECT DASH!", DamageNumberStyle.Crit);
            };
            Player.OnSlashArcVisual = (pos, dir, scale, style) =>
            {
                SkinVfxThemeSnapshot th = _vfx.ActiveTheme;
                // Styles 1 and 3 are drawn as fuel arcs. For color, styles 2 and 4 share the
                // empowered color, 3 gets the gloom accent, and any other style gets the basic
                // bolt color.
                bool isFuel = (style == 1 || style == 3);
                Color col = style switch
                {
                    4 => th.IsVanilla ? ArtBible.DoomCyan : th.Palette.EmpoweredColor,
                    3 => th.IsVanilla ? ArtBible.GloomMagenta : th.Palette.GloomAccent,
                    2 => th.IsVanilla ? ArtBible.DoomCyan : th.Palette.EmpoweredColor,
                    _ => th.IsVanilla ? ArtBible.ShadowPurple : th.Palette.BasicBoltColor,
                };
                _vfx.PlaySlashArc(pos, dir, scale, col, isFuel, style);
            };
            Player.OnProjectileFx = (evt, kind, pos, dir, col) => {
                // Only the Q wave and the R surge count as signature projectiles, which get bigger
                // muzzle and impact effects and a light on impact.
                bool isSignature = kind == PlayerProjectileKind.MistralWaveQ || kind == PlayerProjectileKind.ShadowSurgeR;
                switch (evt)
                {
                    case ProjectileFxEvent.Muzzle:
                        // Muzzle scale is 1.7 for the R surge, 1.3 for the Q wave, and 1 for
                        // anything else.
                        _vfx.PlayCastMuzzle(pos, dir, col, kind == PlayerProjectileKind.ShadowSurgeR ? 1.7f : isSignature ? 1.3f : 1f);
                        break;
                    case ProjectileFxEvent.Ignite:
                        _vfx.PlayIgnitionFlash(pos, dir, col);
                        break;
                    case ProjectileFxEvent.Impact:
                        _vfx.PlayInkImpact(pos, dir, col, isSignature ? 1.4f : 0.95f);
                        if (isSignature) _atmosphere?.TriggerSpellLight(pos, col, 1.25f, 10f, 0.34f);
                        break;
                    case ProjectileFxEvent.Expire:
                        _vfx.PlayInkImpact(pos, dir, col, isSignature ? 0.9f : 0.5f);
                        break;
                }
            };
            Player.OnProjectileIgniteAudio = (kind, fear, pos) =>
            {
                // The Q wave chooses between its doom and normal launch sounds by the fear flag.
                // Every other projectile kind plays the crit sound at half volume.
                if (kind == PlayerProjectileKind.MistralWaveQ)
                    AudioManager.Instance?.PlaySfx(fear ? "sfx_spell_q_doom_launch" : "sfx_spell_q_launch", 0.86f);
                else
                    AudioManager.Instance?.PlaySfx("sfx_basic_crit", 0.5f);
            };
            Player.OnBasicCastStart = (comboIdx, isSpecial, pos) =>
            {
                AudioManager.Instance?.PlaySfx(isSpecial ? "sfx_gloom_attack_cast" : "sfx_basic_cast", isSpecial ? 0.82f : 0.72f);
            };
            Player.OnBasicVisual = (idx, pos) =>
            {
                Horde.Sim.NotifyPlayerCombatAction(1.75f);
                // Index 3 also spawns a shadow burst below. Indices 0 and 1 and any unlisted index
                // fall back to the bolt sound.
                string basicSfx = idx switch
                {
                    0 => "sfx_basic_bolt",
                    4 => "sfx_gloom_attack_launch",
                    3 => "sfx_passive_cleave",
                    2 => "sfx_basic_crit",
                    _ => "sfx_basic_bolt",
                };
                AudioManager.Instance?.PlaySfx(basicSfx, 0.85f);
                AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.BasicAttack);
                if (idx == 3) _vfx.PlayVfx(VfxKind.ShadowBurst, pos, 1.35f);
            };
            Player.OnSpellCastStart = (slot, pos, fear, isRecastDive) =>
            {
                // Slot 2 always plays its cast sound. Slot 3 plays its cast sound unless this is
                // the recast dive.
                if (slot == 2) AudioManager.Instance?.PlaySfx("sfx_spell_e_cast", 0.85f);
                else if (slot == 3 && !isRecastDive) AudioManager.Instance?.PlaySfx("sfx_spell_r_cast", 0.9f);
            };
            Player.OnDelayedEZone = (pos, rad) =>
            {
                SkinVfxThemeSnapshot e = _vfx.ActiveTheme;
                Color eZoneC = e.IsVanilla ? ArtBible.ShadowPurple : e.Palette.SpellEZoneColor;
                Horde.Sim.NotifyPlayerCombatAction(1.75f);
                _telegraphs.ShowCircle(pos, rad, 0.48f, eZoneC);
                // Tries the looping vortex at 0.36 of the zone radius, and falls back to a void
                // pool of the full radius when the curated effect cannot spawn.
                if (!_vfx.SpawnLoopingZoneVfx(CuratedVfxId.SpellE_VortexLoop, pos, rad * 0.36f, 0.48f))
                    _vfx.SpawnVoidPool(pos, rad, eZoneC, 0.48f);
                _atmosphere?.TriggerSpellLight(pos, eZoneC, 1.1f, 12f, 0.52f);
                AudioManager.Instance?.PlaySfx("sfx_spell_e_launch", 0.86f);
                AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.SpellE);
            };
            Player.OnSpellVisual = (slot, pos, fear) =>
            {
                SkinVfxThemeSnapshot s = _vfx.ActiveTheme;
                Color fearC = s.IsVanilla ? ArtBible.DoomCyan : s.Palette.FearColor;
                Color qPrimaryC = s.IsVanilla ? ArtBible.ShadowPurple : s.Palette.SpellQPrimary;
                Color wRimC = s.IsVanilla ? ArtBible.ShadowPurple : s.Palette.SpellWShieldRim;
                Color wBlastC = s.IsVanilla ? ArtBible.DoomCyan : s.Palette.SpellWBlastColor;
                Color eEruptC = s.IsVanilla ? ArtBible.GloomMagenta : s.Palette.SpellEEruptColor;
                Color rImpactC = s.IsVanilla ? ArtBible.GloomMagenta : s.Palette.SpellRImpactColor;
                Color rCometC = s.IsVanilla ? ArtBible.ShadowPurple : s.Palette.SpellRCometColor;
                Horde.Sim.NotifyPlayerCombatAction(1.75f);
                // The fear layer goes on top of whichever slot effect follows, so a fear cast
                // plays both.
                if (fear) {
                    _vfx.PlayVfx(VfxKind.FearNova, pos, 2.3f);
                    AudioManager.Instance?.PlaySfx("sfx_fear_scream", 0.9f);
                    AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.DoomFear);
                }
                // Slots 0 to 3 play the Q, W, E and R impact sets. Slot 4 plays the R launch, slot
                // 5 only sounds for the second R cast, and slot 6 is the R dash puff.
                switch (slot)
                {
                    case 0:
                        Quaternion qdir = Player != null ? Player.transform.rotation : Quaternion.identity;
                        _vfx.PlayCurated(CuratedVfxId.SpellQ_Cast, pos + Vector3.up * 0.85f, qdir);
                        _atmosphere?.TriggerSpellLight(pos, fear ? fearC : qPrimaryC, 1.15f, 10.5f, 0.35f);
                        AudioManager.Instance?.PlaySfx(fear ? "sfx_spell_q_doom_cast" : "sfx_spell_q_cast", 0.9f);
                        AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.SpellQ);
                        break;
                    case 1:
                        _vfx.PlayVoidFlash(pos, fear ? 1.3f : 1f);
                        _vfx.PlayVfx(VfxKind.ShadowBurst, pos, 2.4f);
                        _vfx.SpawnDualShockwave(pos + Vector3.up * 0.12f, 4.4f, wBlastC);
                        _vfx.SpawnVoidCrater(pos, 3f, wRimC, 1.4f);
                        _atmosphere?.TriggerSpellLight(pos, fear ? fearC : wRimC, fear ? 2.15f : 1.75f, 16f, 0.58f);
                        AudioManager.Instance?.PlaySfx(fear ? "sfx_spell_w_doom" : "sfx_spell_w_blast", 0.92f);
                        AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.SpellW);
                        break;
                    case 2:
                        _vfx.PlayCurated(CuratedVfxId.SpellE_Erupt, pos + Vector3.up * 0.85f, Quaternion.identity, 1.15f, 1.5f);
                        _vfx.PlayCurated(CuratedVfxId.GloomPop, pos + Vector3.up * 0.6f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), 1.7f, 1.1f);
                        _vfx.PlayInkImpact(pos + Vector3.up * 0.5f, Vector3.zero, eEruptC, 2.2f);
                        _vfx.SpawnDualShockwave(pos + Vector3.up * 0.12f, 5.2f, eEruptC);
                        _vfx.SpawnVoidCrater(pos, 4f, eEruptC, 2.2f);
                        _atmosphere?.TriggerSpellLight(pos, eEruptC, 2.05f, 16f, 0.65f);
                        AudioManager.Instance?.PlaySfx(fear ? "sfx_spell_e_doom" : "sfx_spell_e_erupt", 0.92f);
                        break;
                    case 3:
                        _vfx.PlayCurated(CuratedVfxId.SpellR_Impact, pos + Vector3.up * 0.55f, Quaternion.identity, 1.35f, 1.8f);
                        // The curated fear nova is added only without fear, because the fear
                        // branch above already played one.
                        if (!fear) _vfx.PlayCurated(CuratedVfxId.FearNova, pos + Vector3.up * 0.2f, Quaternion.identity, 1.1f, 1.4f);
                        _vfx.PlayVoidFlash(pos, 1.45f);
                        _vfx.PlayInkImpact(pos + Vector3.up * 0.6f, Vector3.zero, rImpactC, 2.6f);
                        _vfx.SpawnDualShockwave(pos + Vector3.up * 0.14f, 6.2f, rImpactC);
                        _vfx.SpawnVoidCrater(pos, 4.8f, rImpactC, 2.8f);
                        _atmosphere?.TriggerSpellLight(pos, rImpactC, 2.45f, 20f, 0.8f);
                        AudioManager.Instance?.PlaySfx("sfx_spell_r_impact", 1f);
                        break;
                    case 4:
                        Quaternion qdir2 = Player != null ? Player.transform.rotation : Quaternion.identity;
                        _vfx.PlayCurated(CuratedVfxId.SpellQ_Cast, pos + Vector3.up * 0.9f, qdir2, 1.3f, 1.1f);
                        _atmosphere?.TriggerSpellLight(pos, rCometC, 1.5f, 13f, 0.45f);
                        AudioManager.Instance?.PlaySfx("sfx_spell_r_launch", 0.94f);
                        AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.SpellR1);
                        break;
                    case 5: AudioManager.Instance?.PlaySfx("sfx_spell_r2_cast", 0.92f); AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.SpellR2); break;
                    case 6: _vfx.PlayVfx(VfxKind.DashPuff, pos, 1.25f); AudioManager.Instance?.PlaySfx("sfx_spell_r_dash", 0.95f); break;
                }
            };

            Player.Logic.Doom.OnDoomBecameReady += () => AudioManager.Instance?.PlaySfx("sfx_doom_ready", 0.88f);
            Player.Logic.OnShieldDeactivated += () => AudioManager.Instance?.PlaySfx("sfx_spell_w_shield_end", 0.82f);
            // The logic raises this event, but this handler fires the shockwave, hitstop, banner
            // and voice.
            Player.Logic.Massacre.OnOverdriveShockwaveTriggered += () => {
                Player.FireOverdriveShockwave();
                TryTriggerCombatHitstop(0.045f);
                _hud.ShowMilestone("DOOM OVERDRIVE!");
                AudioManager.Instance?.PlaySfx("sfx_fear_scream", 0.95f);
                AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.Overdrive);
            };
            // Heavy-hit rule: with 1000 MaxHp, any single hit of 140 or more applies the
            // inventory's penalty.
            Player.Logic.OnPlayerDamaged += (dmg) => {
                AudioManager.Instance?.PlaySfx("sfx_player_hurt", 0.85f);
                _camRig?.AddTrauma(0.32f);
                if (dmg >= Player.Stats.MaxHp * 0.14f) Inventory.OnHeavyHitDarkSealPenalty();
            };
            Player.Logic.OnSpellShieldConsumed += () => {
                // Starts the 26 s lockout that Update checks when it recomputes
                // HasSpellShieldAvailable.
                _bansheeCooldown = 26f;
                _vfx.PlayVfx(VfxKind.FearNova, Player.transform.position, 1.3f);
                AudioManager.Instance?.PlaySfx("sfx_shield_block", 0.95f);
                _dmgNums.Spawn(Player.transform.position, "BANSHEE BLOCK!", DamageNumberStyle.Crit);
            };
            // The blast radius scales with the area multiplier. For example, a multiplier of 1.25
            // gives 4.8 × 1.25 = 6 units.
            Player.Logic.OnUmbralAegisBlast += (dmg) => {
                Vector3 pos = Player.transform.position;
                _vfx.PlayVfx(VfxKind.FearNova, pos, 1.35f);
                AudioManager.Instance?.PlaySfx("sfx_spell_w_hit", 0.85f);
                Horde.Sim.DamageInRadius(new Vector2(pos.x, pos.z), 4.8f * Player.Logic.EffectiveAreaMult,
                    new DamagePayload { Damage = dmg, MagicPen = Player.Stats.MagicPen, AppliesGloom = true, IsSpell = true, Knockback = true, KnockbackOrigin = new Vector2(pos.x, pos.z), KnockbackForce = 11.5f, ChainDreadActive = Player.Logic.Augments.ChainDread, ChainDreadMaxCap = 180f + Player.Stats.AbilityPower * 1.1f, BonusVsFeared = Player.Logic.Augments.TerrorResonanceBonus });
            };
            Player.OnShadowStepDash = (startPos, dir) => {
                // Without stacks nothing happens. Otherwise gloom lands 2 units along the dash
                // direction. If it touches at least one enemy, slot 1's cooldown drops by 0.4 s at
                // one stack, or 0.7 s at two or more.
                int sStacks = Player.Logic.Augments.ShadowStepStacks;
                if (sStacks <= 0) return;
                Vector2 destination = new Vector2(startPos.x + dir.x * 2f, startPos.z + dir.z * 2f);
                if (Horde.Sim.ApplyGloomInRadius(destination, 3.2f) > 0) Player.Logic.ReduceSpellCooldown(1, sStacks == 1 ? 0.4f : 0.7f);
            };
            // Fear and knock-up callouts show every time. Slow callouts are throttled to one per
            // 2.2 s of game time through _lastSlowCalloutTime.
            Player.Logic.OnPlayerCrowdControlled += (ccKind, dur) => {
                if (ccKind == PlayerCcKind.Fear) { _dmgNums.Spawn(Player.transform.position + Vector3.up * 0.9f, "FEARED!", DamageNumberStyle.Gloom); _camRig?.AddTrauma(0.28f); }
                else if (ccKind == PlayerCcKind.KnockUp) { _dmgNums.Spawn(Player.transform.position + Vector3.up * 0.9f, "KNOCKED UP!", DamageNumberStyle.Crit); _camRig?.AddTrauma(0.32f); }
                else if (ccKind == PlayerCcKind.Slow && Time.time - _lastSlowCalloutTime > 2.2f) { _lastSlowCalloutTime = Time.time; _dmgNums.Spawn(Player.transform.position + Vector3.up * 0.7f, "SLOWED", DamageNumberStyle.Normal); }
            };
            Player.Logic.OnPlayerDied += HandlePlayerDeath;

            // The horde reports enemy hits here, and the player controller applies them.
            Horde.OnPlayerHitByEnemy = (hit) => Player.ApplyEnemyHit(hit);
            Horde.OnEnemyTelegraphShape = (req, gy) => _telegraphs.ShowRequest(req, gy);
            Horde.OnEnemyBeamTick = (id, orig, end, w, theme) => _beams.ShowOrUpdateBeam(id, orig, end, w, theme);
            // The impact visual uses 0.48 of the damage radius. With a player, the sound is
            // positional out to 34 units; without one, it plays flat.
            Horde.OnMortarOrSlamImpact = (pos, rad, theme) => {
                _vfx.PlayThemedImpact(pos, rad * 0.48f, theme);
                string impactSfx = theme == EnemyVfxTheme.ToxicAcid ? "sfx_enemy_acid_splash" : "sfx_mortar_boom";
                if (Player != null)
                {
                    Vector2 pp = new Vector2(Player.transform.position.x, Player.transform.position.z);
                    AudioManager.Instance?.PlaySpatialSfx(impactSfx, new Vector2(pos.x, pos.z), pp, 34f, 0.9f);
                }
                else AudioManager.Instance?.PlaySfx(impactSfx, 0.85f);
                _camRig?.AddTrauma(0.24f);
            };
            Horde.OnEnemyShieldBroken = (agent) => {
                // The break position is lifted onto the terrain height, so the shatter and its
                // text sit on the ground under the agent.
                float gy = _mapData != null ? _mapData.SampleHeight(agent.Position) : 0f;
                Vector3 pos = new Vector3(agent.Position.x, gy, agent.Position.y);
                _vfx.PlayShieldShatter(pos, agent.Def.Radius * 1.4f, agent.Def.Theme);
                if (Player != null)
                {
                    Vector2 pp = new Vector2(Player.transform.position.x, Player.transform.position.z);
                    AudioManager.Instance?.PlaySpatialSfx("sfx_enemy_shield_break", agent.Position, pp, 34f, 0.96f);
                }
                else AudioManager.Instance?.PlaySfx("sfx_enemy_shield_break", 0.92f);
                _dmgNums.Spawn(pos + Vector3.up * 1.4f, "SHIELD BROKEN!", DamageNumberStyle.Crit);
            };
            Horde.OnRekSaiUnburrowed = (pos) =>
            {
                // Without a player the listener falls back to the origin.
                Vector2 pp = Player != null ? new Vector2(Player.transform.position.x, Player.transform.position.z) : Vector2.zero;
                AudioManager.Instance?.PlaySpatialSfx("sfx_boss_reksai_unburrow", new Vector2(pos.x, pos.z), pp, 38f, 0.96f);
            };
            Horde.OnEnemyActionStarted = (agent, kind) =>
            {
                if (Player == null) return;
                Vector2 pp = new Vector2(Player.transform.position.x, Player.transform.position.z);
                // Attack sounds from enemies hidden by fog are dropped, unless the enemy is
                // boss-tier, so unseen attacks stay silent.
                if (_fowRenderer != null && _fowRenderer.Fog != null
                    && !_fowRenderer.Fog.IsWorldPosVisible(agent.Position, agent.RevealRemaining)
                    && !agent.Def.IsBossTier)
                    return;
                // Boss-tier attacks can be heard out to 38 units and others out to 25.
                float rad = agent.Def.IsBossTier ? 38f : 25f;
                // Melee strikes pick a sound by archetype. Every other attack kind maps to a fixed
                // sound, and unlisted kinds use the generic melee swing.
                string sfx = kind switch
                {
                    EnemyAttackKind.MeleeStrike => agent.Def.Id switch
                    {
                        EnemyArchetypeId.KrugSplitter => "sfx_enemy_krug_punch",
                        EnemyArchetypeId.MiniKrug => "sfx_enemy_krug_punch",
                        EnemyArchetypeId.ZiteCrab => "sfx_enemy_wolf_pounce",
                        EnemyArchetypeId.Voidling => "sfx_enemy_void_skitter",
                        _ => "sfx_enemy_melee_swing",
                    },
                    EnemyAttackKind.CasterOrb => "sfx_enemy_caster_cast",
                    EnemyAttackKind.SkitterDash => "sfx_enemy_void_skitter",
                    EnemyAttackKind.WolfPounce => "sfx_enemy_wolf_pounce",
                    EnemyAttackKind.CannonMortar => "sfx_enemy_cannon_fire",
                    EnemyAttackKind.AcidSpit => "sfx_enemy_acid_spit",
                    EnemyAttackKind.MechaCleave => "sfx_enemy_mecha_cleave",
                    EnemyAttackKind.GolemSlam => "sfx_enemy_golem_slam",
                    EnemyAttackKind.MagmaSlam => "sfx_enemy_magma_slam",
                    EnemyAttackKind.RekSaiBurrow => "sfx_boss_reksai_burrow",
                    EnemyAttackKind.RekSaiPreySeeker => "sfx_enemy_void_skitter",
                    EnemyAttackKind.BriarCharge => "sfx_boss_briar_charge",
                    EnemyAttackKind.BriarChomp => "sfx_boss_briar_chomp",
                    EnemyAttackKind.BriarScream => "sfx_boss_briar_scream",
                    EnemyAttackKind.VelKozFission => "sfx_boss_velkoz_cast",
                    EnemyAttackKind.VelKozRift => "sfx_boss_velkoz_cast",
                    EnemyAttackKind.VelKozBeam => "sfx_boss_velkoz_beam",
                    EnemyAttackKind.WarwickLeap => "sfx_boss_warwick_leap",
                    EnemyAttackKind.WarwickHowl => "sfx_boss_warwick_howl",
                    EnemyAttackKind.YasuoDoubleDash => "sfx_boss_yasuo_dash",
                    EnemyAttackKind.YasuoTornado => "sfx_boss_yasuo_tornado",
                    EnemyAttackKind.DragonBreath => "sfx_boss_dragon_breath",
                    EnemyAttackKind.DragonMeteor => "sfx_boss_dragon_meteor",
                    EnemyAttackKind.DragonWingGust => "sfx_boss_dragon_wing",
                    EnemyAttackKind.BaronAcidBarrage => "sfx_enemy_acid_spit",
                    EnemyAttackKind.BaronTentacleSlam => "sfx_boss_baron_slam",
                    EnemyAttackKind.BaronVoidSwarm => "sfx_boss_baron_swarm",
                    EnemyAttackKind.BossCharge => "sfx_boss_briar_charge",
                    EnemyAttackKind.BossOrbNova => "sfx_boss_velkoz_cast",
                    EnemyAttackKind.BossSummon => "sfx_boss_baron_swarm",
                    _ => "sfx_enemy_melee_swing",
                };
                AudioManager.Instance?.PlaySpatialSfx(sfx, agent.Position, pp, rad, 0.92f);
                // Mini-bosses also try a spell voice line on top of the attack sound.
                if (agent.Def.IsMiniBoss)
                    AudioManager.Instance?.TryPlayBossVoice(agent.Def.Id, BossVoiceCue.Spell);
            };

            Horde.OnGloomApplied = () => AudioManager.Instance?.PlaySfx("sfx_gloom_apply", 0.78f);
            // The detonation hop goes to the player logic. Hop 0 plays at 0.78 volume and later
            // hops at 0.46.
            Horde.OnGloomDetonatedHop = (hop) => {
                Player.Logic.OnGloomDetonated(hop);
                AudioManager.Instance?.PlaySfx("sfx_gloom_proc", hop == 0 ? 0.78f : 0.46f);
            };
            Horde.OnGloomChainArc = (fromPos, toPos, hop) => {
                SkinVfxThemeSnapshot gb = _vfx.ActiveTheme;
                // Colors alternate by hop parity: hops 0 and 2 use the doom highlight, and hops 1
                // and 3 use the gloom sigil color.
                Color arcC = hop % 2 == 0
                    ? (gb.IsVanilla ? ArtBible.DoomCyan : gb.Palette.DoomHighlight)
                    : (gb.IsVanilla ? ArtBible.GloomMagenta : gb.Palette.GloomSigilColor);
                _vfx.PlayChainArc(fromPos, toPos, arcC);
            };
            // A wall slam feeds the massacre counter, then adds shake, an FOV punch, a kick away
            // from the wall normal, hitstop and a damage banner.
            Horde.OnWallSlam = (pos, normal, eid, dmg) => {
                Player.Logic.Massacre.RegisterWallSlam();
                _vfx.PlayVfx(VfxKind.WallSlam, pos, 1.55f);
                _vfx.SpawnGroundDecal(pos, 2.5f, ArtBible.UiGoldTrim, 2f);
                _camRig?.AddTrauma(0.3f);
                _camRig?.AddFovPunch(-2.5f);
                _camRig?.AddDirectionalKick(-normal, 0.4f);
                TryTriggerCombatHitstop(0.035f);
                _dmgNums.Spawn(pos + Vector3.up * 0.75f, $"WALL SLAM! {Mathf.RoundToInt(dmg)}", DamageNumberStyle.Crit);
                AudioManager.Instance?.PlaySfx("sfx_wall_slam", 0.95f);
            };
            Horde.Sim.OnEnemyShieldBroken += (brokenAgent) => {
                // Shattering impact example: with 100 AP, two stacks and a global multiplier of 1,
                // the splash deals (50 + 35) × 1.45 = 123.25 in 3.5 units.
                var shatterStacks = Player.Logic.Augments.ShatteringImpactStacks;
                if (shatterStacks <= 0) return;
                float gy = _mapData != null ? _mapData.SampleHeight(brokenAgent.Position) : 0f;
                _vfx.PlayVfx(VfxKind.WallSlam, new Vector3(brokenAgent.Position.x, gy, brokenAgent.Position.y), 1.3f);
                Horde.Sim.DamageInRadius(brokenAgent.Position, 3.5f, new DamagePayload { Damage = (50f + Player.Stats.AbilityPower * 0.35f) * (shatterStacks == 1 ? 1f : 1.45f) * Player.Logic.EffectiveGlobalDamageMult, MagicPen = Player.Stats.MagicPen, IsSpell = true });
            };

            Horde.Sim.OnEnemyDamaged += (res) => {
                float gy = _mapData != null ? _mapData.SampleHeight(res.Position) : 0f;
                Vector3 pos = new Vector3(res.Position.x, gy + 0.5f, res.Position.y);
                // Style priority: a gloom detonation beats a crit, which beats a normal hit. Crits
                // also get a trailing "!".
                DamageNumberStyle style = res.DetonatedGloom ? DamageNumberStyle.Gloom : res.WasCrit ? DamageNumberStyle.Crit : DamageNumberStyle.Normal;
                _dmgNums.Spawn(pos, Mathf.RoundToInt(res.FinalDamage).ToString() + (res.WasCrit ? "!" : ""), style);
                _vfx.PlayVfx(res.DetonatedGloom ? VfxKind.ShadowBurst : VfxKind.HitSpark, new Vector3(res.Position.x, gy, res.Position.y), res.DetonatedGloom ? 1.25f : 0.75f);
                // Skipped while the player's own query is running, because that caller plays a
                // more specific hit sound.
                if (!_suppressGenericHitSfx) AudioManager.Instance?.PlaySfx("sfx_enemy_hit", 0.52f);

                // Gloom harvester example: a basic hit of 100 that detonates gloom, at one stack,
                // adds 0.06 doom and deals 55 in 3 × area multiplier units. The splash is flagged
                // neither spell nor basic attack.
                if (res.WasBasicAttack && res.DetonatedGloom && Player.Logic.Augments.GloomHarvesterStacks > 0)
                {
                    int hStacks = Player.Logic.Augments.GloomHarvesterStacks;
                    float mult = hStacks == 1 ? 0.55f : 0.85f;
                    Player.Logic.Doom.AddDoom(hStacks == 1 ? 0.06f : 0.10f);
                    Horde.Sim.DamageInRadius(res.Position, 3.0f * Player.Logic.EffectiveAreaMult, new DamagePayload { Damage = res.FinalDamage * mult, MagicPen = Player.Stats.MagicPen, IsSpell = false, IsBasicAttack = false });
                }
                // A single hit of 140 or more triggers the strike at most once per 5 s. It deals
                // 55 + 0.3 AP within 4 units.
                if (Inventory.HasUniquePassive(ItemUniquePassive.StormsurgeSquall) && _stormsurgeCooldown <= 0f && res.FinalDamage >= 140f)
                {
                    _stormsurgeCooldown = 5f;
                    _vfx.PlayVfx(VfxKind.LightningStrike, new Vector3(res.Position.x, gy, res.Position.y), 1.8f);
                    Horde.Sim.DamageInRadius(res.Position, 4f, new DamagePayload { Damage = 55f + Player.Stats.AbilityPower * 0.3f, MagicPen = Player.Stats.MagicPen, IsSpell = true });
                }
            };

            Horde.Sim.OnEnemyDied += (evt) => {
                _totalKills++;
                _threatRing?.NotifyEnemyKilled();
                // Bosses and mini-bosses count as boss-like for kill notifications, death effects
                // and gold bonuses.
                bool bossLike = evt.IsBoss || evt.IsMiniBoss;
                Player.Logic.NotifyEnemyKilled(evt.WasFeared, evt.IsElite, bossLike, evt.WasGloomed);
                // Receives the running kill total, not a per-kill increment.
                Inventory.AddDarkSealKillCredit(_totalKills);
                float gy = _mapData != null ? _mapData.SampleHeight(evt.Position) : 0f;
                Vector3 pos = new Vector3(evt.Position.x, gy, evt.Position.y);
                _vfx.PlayThemedEnemyDeath(pos, evt.IsBoss ? 2.6f : evt.IsMiniBoss ? 2.0f : 0.95f, evt.Theme, bossLike);
                if (evt.Archetype == EnemyArchetypeId.KrugSplitter)
                    AudioManager.Instance?.PlaySfx("sfx_enemy_krug_split", 0.82f);
                AudioManager.Instance?.PlaySfx(bossLike ? "sfx_boss_roar" : "sfx_enemy_death", bossLike ? 1.0f : 0.62f);

                int reward = evt.GoldReward;
                // The gold bonus applies only to elites and boss-like kills. For example, a reward
                // of 10 with a 0.5 bonus becomes 15.
                if ((evt.IsElite || bossLike) && Player.Logic.Augments.GoldBonusMult > 0f)
                    reward = Mathf.RoundToInt(reward * (1f + Player.Logic.Augments.GoldBonusMult));

                _pickups.SpawnDrops(pos, reward, evt.XpReward);

                // The boss check comes first, so an event flagged as both boss and mini-boss takes
                // the epic branch. Neither branch runs after death.
                if (evt.IsBoss && !_runEnded)
                {
                    EnemyArchetypeDefinition bDef = EnemyArchetypeDefinition.CreatePreset(evt.Archetype);
                    int bGold = Mathf.RoundToInt(120f * (1f + Player.Logic.Augments.GoldBonusMult));
                    Inventory.AddGold(bGold);
                    _hud.ShowMilestone($"{bDef.DisplayName} SLAIN — EPIC AUGMENT!");
                    AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.BossSlain);
                    OpenBoonModal(BoonRollKind.EpicBoss);
                }
                else if (evt.IsMiniBoss && !_runEnded)
                {
                    EnemyArchetypeDefinition mDef = EnemyArchetypeDefinition.CreatePreset(evt.Archetype);
                    int mGold = Mathf.RoundToInt(60f * (1f + Player.Logic.Augments.GoldBonusMult));
                    Inventory.AddGold(mGold);
                    _hud.ShowMilestone($"{mDef.DisplayName} SLAIN — SHADOW AUGMENT!");
                    AudioManager.Instance?.TryPlayBossVoice(evt.Archetype, BossVoiceCue.Death);
                    AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.BossSlain);
                    OpenBoonModal(BoonRollKind.MiniBoss);
                }
                else if (evt.IsElite || _totalKills % 5 == 0)
                {
                    AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.MultiKill);
                }
            };

            // Collected gold goes to the inventory, and collected experience goes to the
            // experience system, which may raise level-ups.
            _pickups.OnGoldCollected = (g) => { Inventory.AddGold(g); AudioManager.Instance?.PlaySfx("sfx_pickup_gold", 0.85f); };
            _pickups.OnXpCollected = (x) => { Xp.AddXp(x); AudioManager.Instance?.PlaySfx("sfx_pickup_xp", 0.8f); };

            // Each level-up shows its banner, then tries to open a boon modal. A modal already
            // open leaves the pending level for TryOpenQueuedBoon to pick up later.
            Xp.OnLevelUpReady += (lvl) => {
                _vfx.PlayVfx(VfxKind.LevelUpConfetti, Player.transform.position, 1.5f);
                AudioManager.Instance?.PlaySfx("sfx_level_up", 0.95f);
                AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.LevelUp);
                _hud.ShowMilestone($"LEVEL {lvl}!");
                TryOpenQueuedBoon();
            };

            Horde.Waves.OnWaveStarted += (spec) => {
                // The atmosphere is told whether this wave has any boss, before the banner is
                // chosen.
                _atmosphere?.NotifyWaveStarted(spec.WaveNumber, spec.HasBoss || spec.HasMiniBoss);
                if (spec.HasBoss)
                {
                    EnemyArchetypeDefinition bDef = EnemyArchetypeDefinition.CreatePreset(Horde.Waves.ActiveWaveBossArchetype);
                    AudioManager.Instance?.PlaySfx("sfx_boss_roar", 0.95f);
                    AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.BossEncounter);
                    _hud.ShowMilestone($"WAVE {spec.WaveNumber} — {bDef.DisplayName}!");
                }
                else if (spec.HasMiniBoss)
                {
                    EnemyArchetypeId miniId = Horde.Waves.ActiveWaveBossArchetype;
                    EnemyArchetypeDefinition mDef = EnemyArchetypeDefinition.CreatePreset(miniId);
                    AudioManager.Instance?.PlaySfx("sfx_boss_roar", 0.88f);
                    AudioManager.Instance?.TryPlayBossVoice(miniId, BossVoiceCue.Spawn);
                    // The Baron mini-boss triggers the interaction voice instead of the usual
                    // encounter voice.
                    AudioManager.Instance?.TryPlayVexVoice(miniId == EnemyArchetypeId.BossBaronNashor ? VexVoiceEvent.Interaction : VexVoiceEvent.BossEncounter);
                    _hud.ShowMilestone($"MINI-BOSS — {mDef.DisplayName}!");
                }
                else
                {
                    AudioManager.Instance?.PlaySfx("sfx_wave_start", 0.88f);
                    _hud.ShowMilestone($"WAVE {spec.WaveNumber}");
                }
            };

            Horde.Waves.OnWaveCleared += (waveNum) => {
                // Wave 5 with a 0.2 gold bonus pays round((45 + 30) × 1.2) = 90 gold. The potion
                // refills, and all pickups fly to the player.
                int gold = Mathf.RoundToInt((45 + waveNum * 6) * (1f + Player.Logic.Augments.GoldBonusMult));
                Inventory.AddGold(gold);
                Inventory.RefreshPotionForNewWave();
                _pickups.VacuumAllToPlayer();
                AudioManager.Instance?.PlaySfx("sfx_wave_clear", 0.92f);
                AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.WaveClear);
                // A skin unlocked by this clear replaces the usual cleared banner with an unlock
                // banner and a victory sound.
                CharacterSkinDefinitionSO wco = SkinProgressionRuntime.NotifyWaveCleared(waveNum);
                if (wco != null) { _hud.ShowMilestone($"SKIN UNLOCKED — {wco.DisplayName.ToUpperInvariant()}!"); AudioManager.Instance?.PlaySfx("sfx_victory", 0.9f); }
                else _hud.ShowMilestone($"WAVE {waveNum} CLEARED!");
            };

            Horde.Waves.OnWave20Victory += () => {
                AudioManager.Instance?.PlaySfx("sfx_victory", 1f);
                // Victory records 20 waves, then pushes the "Victory" pause, which ContinueEndless
                // pops if the player keeps going.
                SettingsRuntime.RecordRunAndSave(20, _totalKills, _runElapsed);
                TimeController.PushPause("Victory");
                _pauseSummaryUi.ShowSummary(true, 20, _totalKills, _runElapsed, Xp.Level, Inventory.Slots.Count);
            };
        }

        /// <summary>
        /// Only one hitstop can start per 0.18 s of unscaled time. Requests in between are dropped,
        /// not queued.
        /// </summary>
        private void TryTriggerCombatHitstop(float duration)
        {
            if (_hitstopCooldownRemaining > 0f) return;
            _hitstopCooldownRemaining = 0.18f;
            TimeController?.TriggerHitstop(duration, 0.05f);
        }

        /// <summary>
        /// Returns unless the query actually detonates a cone. Then it plays the explosion, deals
        /// 45 + 0.35 AP with heavy knockback, and may launch the player.
        /// </summary>
        private void HandleBlastConeHitQuery(Vector3 hitPos, float hitRadius)
        {
            if (BlastCones == null) return;
            if (!BlastCones.TryHitCones(hitPos, hitRadius, out BlastConeDetonation det)) return;
            
            float gy = _mapData != null ? _mapData.SampleHeight(det.Position) : 0f;
            Vector3 pos = new Vector3(det.Position.x, gy, det.Position.y);
            _vfx.PlayVfx(VfxKind.BlastConeExplosion, pos, 2.3f);
            _vfx.SpawnGroundDecal(pos, 3.8f, ArtBible.TelegraphOrange, 2.5f);
            _atmosphere?.TriggerSpellLight(pos, ArtBible.TelegraphOrange, 2.0f, 16f, 0.55f);
            _camRig?.AddTrauma(0.42f);
            _camRig?.AddFovPunch(-4f);
            TryTriggerCombatHitstop(0.042f);
            AudioManager.Instance?.PlaySfx("sfx_blast_cone", 0.95f);
            _dmgNums.Spawn(pos + Vector3.up * 0.9f, "BLAST CONE!", DamageNumberStyle.Gold);

            Horde.Sim.DamageInRadius(det.Position, det.BlastRadius,
                new DamagePayload { Damage = 45f + Player.Stats.AbilityPower * 0.35f, AppliesGloom = true, IsSpell = true, Knockback = true, HeavyKnockback = true, KnockbackOrigin = det.Position, KnockbackForce = 22f, ChainDreadActive = Player.Logic.Augments.ChainDread });
            
            // Compares squared distances to skip a square root. For example, a leap radius of 5
            // triggers the leap within a squared distance of 25.
            if ((new Vector2(Player.transform.position.x, Player.transform.position.z) - det.Position).sqrMagnitude <= det.PlayerLeapRadius * det.PlayerLeapRadius)
                Player.TriggerBlastLeap(pos);
        }

        /// <summary>
        /// Resets everything a run owns while keeping scene objects and components. It serves both
        /// the first run and RestartRun.
        /// </summary>
        private void StartNewRun()
        {
            _runEnded = false; _runElapsed = 0f; _totalKills = 0; _hitstopCooldownRemaining = 0f;
            _ludenCooldown = 0f; _stormsurgeCooldown = 0f; _bansheeCooldown = 0f;
            _cosmicDriveRemaining = 0f; _lichBanePrimed = false; _lichBaneCooldown = 0f;

            // Clearing pauses first lets a restart from the summary or victory screen resume play
            // at once.
            TimeController.ClearAllPauses();
            SkinProgressionRuntime.NotifyNewRunStarted();
            AudioManager.Instance?.SetPausedDuck(false);
            AudioManager.Instance?.ResetForNewRun();
            // Only restarts play the respawn sound; _runCount goes up after the voice choice.
            if (_runCount > 0) AudioManager.Instance?.PlaySfx("sfx_vex_respawn", 0.88f);
            AudioManager.Instance?.TryPlayVexVoice(_runCount > 0 ? VexVoiceEvent.Respawn : VexVoiceEvent.RunStart);
            _fountainHealTick = 0f;
            _runCount++;

            // Stat modifiers are cleared before the logic and controller reset, so the reset reads
            // base stats. The player is then moved back to the fountain.
            Player.Stats.ClearModifiers();
            Player.Logic.ResetRun();
            Player.ResetForNewRun();
            Player.TeleportToWorldPosition(ResolveBlueFountainSpawnWorldPos(), new Vector2(1f, 1f).normalized);
            Player.AnimDriver?.SetBrushStealthVisual(false);
            _camRig?.SnapToTarget();
            _fowRenderer?.ResetForNewRun();
            _chunkCuller?.ForceRefresh();
            _statusVfxRig?.ResetVisuals();
            _threatRing?.ResetVisuals();
            _hud.OverheadBar?.ResetVisualState();

            // Progression systems reset first, then the starting 300 gold is added.
            Augments?.Reset(); Xp.Reset(); Inventory.Reset();
            Inventory.AddGold(300);
            // Wall slam tuning returns to neutral, because SyncAugmentRuntimeHooks would otherwise
            // carry the last run's augment values.
            if (Horde?.Sim != null)
            {
                Horde.Sim.WallSlamDamageMultiplier = 1f;
                Horde.Sim.WallSlamBonusStunSeconds = 0f;
            }

            // Pooled world objects and effects are cleared, and all modal UI is closed, before the
            // horde starts spawning again.
            _pickups.ClearAll(); _telegraphs.ClearAll(); _hazardZones?.ClearAll();
            _beams?.ClearAll(); _vfx.ClearAll(); _waterRipples?.ClearAll(); _atmosphere?.ResetForNewRun(); BlastCones?.ResetAll();
            _shopUi.Close(); _boonUi.Hide(); _pauseSummaryUi.SetPauseVisible(false); _pauseSummaryUi.HideSummary();

            // The horde restarts last, once every listener above is back in a clean state.
            Horde.StartNewRun();
        }

        private void Update()
        {
            if (Player == null || Horde == null) return;
            // Counts down on unscaled time, so the hitstop lockout runs out regardless of
            // Time.timeScale.
            if (_hitstopCooldownRemaining > 0f) _hitstopCooldownRemaining = Mathf.Max(0f, _hitstopCooldownRemaining - Time.unscaledDeltaTime);
            // Worked out every frame, even while paused, because the HUD shows it below.
            bool inFountain = _mapData != null && _mapData.IsInFountain(new Vector2(Player.transform.position.x, Player.transform.position.z));

            // Run timers, item cooldowns, buffs and fountain healing advance only while unpaused
            // and the run is live.
            if (!TimeController.IsPaused && !_runEnded)
            {
                float dt = Time.deltaTime;
                _runElapsed += dt;

                // Massacre is told whether the wave is in intermission, then pushes its current
                // buffs into the player's stats.
                Player.Logic.Massacre.Tick(dt, Horde.Waves.Phase == WavePhase.Intermission);
                Player.Logic.Massacre.ApplyStatBuffs(Player.Stats);

                if (_ludenCooldown > 0f) _ludenCooldown -= dt;
                if (_stormsurgeCooldown > 0f) _stormsurgeCooldown -= dt;
                if (_bansheeCooldown > 0f) _bansheeCooldown -= dt;
                if (_lichBaneCooldown > 0f) _lichBaneCooldown -= dt;
                Inventory.Tick(dt);
                // The spell shield is available only with the banshee item and after the 26 s
                // lockout set in OnSpellShieldConsumed.
                Player.Logic.HasSpellShieldAvailable = Inventory.HasUniquePassive(ItemUniquePassive.BansheeAnnul) && _bansheeCooldown <= 0f;

                if (_cosmicDriveRemaining > 0f)
                {
                    _cosmicDriveRemaining -= dt;
                    // The buff is removed once, on the frame the timer crosses zero.
                    // TriggerCosmicDriveBuff can extend it before that.
                    if (_cosmicDriveRemaining <= 0f) Player.Stats.RemoveSource("CosmicDriveBuff");
                }

                // Fountain heal example: during intermission with 1000 MaxHp, each 0.5 s tick
                // heals 35, or 70 per second. Leaving the fountain restarts the count.
                if (inFountain && Horde.Waves.Phase == WavePhase.Intermission)
                {
                    _fountainHealTick += dt;
                    if (_fountainHealTick >= 0.5f) { _fountainHealTick = 0f; Player.Logic.Heal(Player.Stats.MaxHp * 0.035f); }
                }
                else _fountainHealTick = 0f;

                _camRig?.SetHordeDensityZoom(Horde.Sim.ActiveCount);

                // The threat ring counts as alive only in the fighting phase with a living player.
                bool playerAlive = Horde.Waves.Phase == WavePhase.Fighting && !Player.Logic.IsDead;
                _threatRing?.TickAndSync(dt, playerAlive, Horde.Sim.ActiveAgents);
                AudioManager.Instance?.TickVexIdleVoice(true);
            }
            else if (_runEnded) _threatRing?.ResetVisuals();

            // Brush id 0 means the player stands in no brush. Any other id turns on the stealth
            // look and goes to the horde simulation.
            byte playerBrushId = _fowRenderer != null ? _fowRenderer.PlayerBrushId : (byte)0;
            if (Horde?.Sim != null) Horde.Sim.PlayerBrushId = playerBrushId;
            _hazardZones?.SyncZones(Horde?.Sim?.ActiveHazardZones, _mapData, _fowRenderer?.Fog);
            Player.AnimDriver?.SetBrushStealthVisual(playerBrushId != 0);
            _statusVfxRig?.Sync(Player.Logic);

            // Aim falls back to +y when the player's forward has almost no horizontal part.
            Vector2 playerPos = new Vector2(Player.transform.position.x, Player.transform.position.z);
            Vector3 fwd = Player.transform.forward;
            Vector2 aimDir = new Vector2(fwd.x, fwd.z);
            if (aimDir.sqrMagnitude > 0.0001f) aimDir.Normalize(); else aimDir = Vector2.up;

            // The HUD and touch cooldowns refresh every frame, including while paused or after
            // death.
            _hud.UpdateHud(Player.Logic, Xp, Inventory, Horde.Waves, Horde.Sim.ActiveCount, Horde.ActiveBoss, inFountain, Horde.Sim.ActiveAgents, _fowRenderer?.Fog, playerPos, aimDir, _mapData, Player.RecallController);
            _touchUi?.SyncCooldowns(Player.Logic, Inventory);
        }

        /// <summary>
        /// Spell hits trigger the on-spell passives, which may prime the spellblade. Only non-spell
        /// hits can spend a primed spellblade.
        /// </summary>
        private void HandlePlayerAreaHit(PlayerSpellHitArgs args)
        {
            if (args.IsSpell) OnSpellTriggeredPassives(args.Position);
            else if (_lichBanePrimed && _lichBaneCooldown <= 0f)
            {
                _lichBanePrimed = false; _lichBaneCooldown = 1.6f;
                // Spellblade example: with 100 AP the hit gains 88 damage, and its radius is
                // raised to at least 3.5.
                args.Damage += 48f + Player.Stats.AbilityPower * 0.4f;
                args.Radius = Mathf.Max(args.Radius, 3.5f);
                _vfx.PlayVfx(VfxKind.LightningStrike, args.Position, 1.3f);
            }

            int killsBefore = _totalKills;
            // The W slot, empowered basics and dash strikes get their own hit sound after the
            // query, so the generic one is muted during it.
            bool suppressGenericHitSfx = args.SpellSlot == 1 || args.IsEmpoweredBasic || args.IsDashStrike;
            _suppressGenericHitSfx = suppressGenericHitSfx;
            int hitCount;
            // The finally block clears the flag even if the damage query throws, so later enemy
            // damage keeps its generic sound.
            try
            {
                hitCount = Horde.Sim.DamageInRadius(new Vector2(args.Position.x, args.Position.z), args.Radius,
                    new DamagePayload
                    {
                        Damage = args.Damage, MagicPen = Player.Stats.MagicPen, AppliesGloom = args.AppliesGloom, TriggersFear = args.TriggersFear, IsSpell = args.IsSpell, IsBasicAttack = !args.IsSpell,
                        ApplySlow = args.IsSpell && Inventory.HasUniquePassive(ItemUniquePassive.RylaiChill), SlowDuration = 1.8f,
                        Knockback = args.Knockback, HeavyKnockback = args.HeavyKnockback, KnockbackOrigin = new Vector2(args.Position.x, args.Position.z), KnockbackForce = args.KnockbackForce,
                        ShadowflameCrit = args.IsSpell && Inventory.HasUniquePassive(ItemUniquePassive.ShadowflameCrit),
                        ChainDreadActive = Player.Logic.Augments.ChainDread, ChainDreadMaxCap = 180f + Player.Stats.AbilityPower * 1.1f,
                        BonusVsLowHpOrShield = args.IsSpell ? Player.Logic.Augments.AbyssalExecutionBonus : 0f,
                        BonusVsFeared = Player.Logic.Augments.TerrorResonanceBonus, TerrorPostFearSlow = Player.Logic.Augments.TerrorPostFearSlowDuration
                    });
            }
            finally
            {
                _suppressGenericHitSfx = false;
            }

            if (hitCount > 0 && args.IsSpell) Player.Logic.NotifyMultiHitSpell(hitCount);
            if (hitCount > 0 && suppressGenericHitSfx)
            {
                if (args.SpellSlot == 1) AudioManager.Instance?.PlaySfx("sfx_spell_w_hit", 0.86f);
                else AudioManager.Instance?.PlaySfx("sfx_gloom_attack_hit", 0.86f);
            }
            // A dash strike hitting two or more enemies gets a short hitstop. Otherwise, three or
            // more kills from this hit add hitstop and an FOV punch.
            if (args.IsDashStrike && hitCount >= 2) TryTriggerCombatHitstop(0.028f);
            else if (_totalKills - killsBefore >= 3) { TryTriggerCombatHitstop(0.032f); _camRig?.AddFovPunch(-2f); }

            // The dance buff needs a spell that hit at least one enemy.
            if (hitCount > 0 && args.IsSpell && Inventory.HasUniquePassive(ItemUniquePassive.CosmicDance)) TriggerCosmicDriveBuff();
        }

        private void HandlePlayerProjectileQuery(PlayerProjectile proj, Vector3 pos, float radius, float dmg, bool gloom, bool fear, bool knockback, float kbForce, HashSet<int> hitIds)
        {
            // Only Q and R projectiles count as spells, and only bolts and overdrive crescents as
            // basics. An echo projectile is neither, so it cannot prime or spend item passives.
            bool isSpell = proj.Kind == PlayerProjectileKind.MistralWaveQ || proj.Kind == PlayerProjectileKind.ShadowSurgeR;
            bool isBasic = proj.Kind == PlayerProjectileKind.BasicBolt || proj.Kind == PlayerProjectileKind.OverdriveCrescent;
            float bonusDmg = 0f;

            // A basic projectile spends a primed spellblade the same way an area hit does, adding
            // 48 + 0.4 AP to this projectile's damage.
            if (isBasic && _lichBanePrimed && _lichBaneCooldown <= 0f)
            {
                _lichBanePrimed = false; _lichBaneCooldown = 1.6f;
                bonusDmg = 48f + Player.Stats.AbilityPower * 0.4f;
                _vfx.PlayVfx(VfxKind.LightningStrike, pos, 1.1f);
            }

            int killsBefore = _totalKills;
            // Every projectile kind except the echo mutes the generic hit sound and plays its own
            // after the query.
            bool suppressGenericHitSfx = proj.Kind != PlayerProjectileKind.LudenEcho;
            _suppressGenericHitSfx = suppressGenericHitSfx;
            int hitCount;
            try
            {
                // Knockback pushes away from the player, not from the impact point. hitIds comes
                // from the caller for this projectile and is passed through to the query.
                hitCount = Horde.Sim.DamageInRadius(new Vector2(pos.x, pos.z), radius, new DamagePayload { Damage = dmg + bonusDmg, MagicPen = Player.Stats.MagicPen, AppliesGloom = gloom, TriggersFear = fear, IsSpell = isSpell, IsBasicAttack = isBasic, ApplySlow = isSpell && Inventory.HasUniquePassive(ItemUniquePassive.RylaiChill), SlowDuration = 1.8f, Knockback = knockback, KnockbackOrigin = new Vector2(Player.transform.position.x, Player.transform.position.z), KnockbackForce = kbForce, ShadowflameCrit = isSpell && Inventory.HasUniquePassive(ItemUniquePassive.ShadowflameCrit), ChainDreadActive = Player.Logic.Augments.ChainDread, ChainDreadMaxCap = 180f + Player.Stats.AbilityPower * 1.1f, BonusVsLowHpOrShield = isSpell ? Player.Logic.Augments.AbyssalExecutionBonus : 0f, BonusVsFeared = Player.Logic.Augments.TerrorResonanceBonus, TerrorPostFearSlow = Player.Logic.Augments.TerrorPostFearSlowDuration }, hitIds);
            }
            finally
            {
                _suppressGenericHitSfx = false;
            }

            if (hitCount > 0 && suppressGenericHitSfx)
            {
                string hitSfx = proj.Kind switch
                {
                    PlayerProjectileKind.BasicBolt => "sfx_basic_hit",
                    PlayerProjectileKind.OverdriveCrescent => "sfx_gloom_attack_hit",
                    PlayerProjectileKind.MistralWaveQ => fear ? "sfx_spell_q_doom_hit" : "sfx_spell_q_hit",
                    PlayerProjectileKind.ShadowSurgeR => "sfx_spell_r_hit",
                    _ => "sfx_enemy_hit",
                };
                AudioManager.Instance?.PlaySfx(hitSfx, 0.84f);
            }
            // Three or more kills from this projectile add a hitstop and an FOV punch, as for area
            // hits.
            if (_totalKills - killsBefore >= 3) { TryTriggerCombatHitstop(0.032f); _camRig?.AddFovPunch(-2f); }

            if (hitCount > 0 && isSpell)
            {
                Player.Logic.NotifyMultiHitSpell(hitCount);
                OnSpellTriggeredPassives(pos);
                if (Inventory.HasUniquePassive(ItemUniquePassive.CosmicDance)) TriggerCosmicDriveBuff();
            }
        }

        /// <summary>
        /// Runs on spell hits from area casts and from Q and R projectiles.
        /// </summary>
        private void OnSpellTriggeredPassives(Vector3 impactPos)
        {
            if (Inventory.HasUniquePassive(ItemUniquePassive.LichBaneSpellblade)) _lichBanePrimed = true;
            // The echo has a 3.5 s cooldown. It fires from the impact point toward the nearest
            // enemy within 16 units, dealing 40 + 0.25 AP, and does nothing when no enemy is
            // found.
            if (Inventory.HasUniquePassive(ItemUniquePassive.LudensEcho) && _ludenCooldown <= 0f)
            {
                _ludenCooldown = 3.5f;
                Vector2 targetPos = default;
                if (Horde.Sim.FindNearestEnemyId(new Vector2(impactPos.x, impactPos.z), 16f, out targetPos) >= 0)
                    Player.FireLudenEcho(impactPos, new Vector3(targetPos.x, 0f, targetPos.y), 40f + Player.Stats.AbilityPower * 0.25f);
            }
        }

        /// <summary>
        /// The modifiers are added only when the buff is not already running. Later triggers just
        /// restart the 3.5 s timer, so the bonuses never stack.
        /// </summary>
        private void TriggerCosmicDriveBuff()
        {
            if (_cosmicDriveRemaining <= 0f)
            {
                Player.Stats.AddModifier(new StatModifier("CosmicDriveBuff", StatType.MoveSpeed, 1.1f, false));
                Player.Stats.AddModifier(new StatModifier("CosmicDriveBuff", StatType.AbilityHaste, 10f, false));
                AudioManager.Instance?.PlaySfx("sfx_homeguard_buff", 0.8f);
            }
            _cosmicDriveRemaining = 3.5f;
        }

        private void TryOpenQueuedBoon()
        {
            // Waits while the run is over or a boon modal is already showing. The pending level-up
            // stays queued in Xp.
            if (_runEnded || _boonUi.IsOpen) return;
            if (Xp.ConsumeOnePendingLevelUp()) OpenBoonModal(BoonRollKind.Standard);
        }

        /// <summary>
        /// Rolls three choices for the current wave, or wave 1 without a horde. An empty roll
        /// returns before the "Boon" pause is pushed.
        /// </summary>
        private void OpenBoonModal(BoonRollKind kind)
        {
            int wave = Horde?.Waves != null ? Horde.Waves.CurrentWave : 1;
            var choices = Augments.RollChoices(3, _rng, kind, wave, Xp.Level);
            if (choices.Count == 0) return;
            TimeController.PushPause("Boon");
            _boonUi.Show(choices, chosen => {
                // Max HP is captured before the augment applies, so the player logic can resync
                // current health against the old value.
                float oldMaxHp = Player.Stats.MaxHp;
                Augments.ApplyAugment(chosen);
                Player.Logic.SyncMaxHpAfterStatChange(oldMaxHp);
                SyncAugmentRuntimeHooks();
                TimeController.PopPause("Boon");
                // After a choice, the next queued level-up opens its own modal, so several
                // level-ups are resolved one after another.
                if (Xp.PendingLevelUps > 0) TryOpenQueuedBoon();
            }, Augments.GetStacks);
        }

        /// <summary>
        /// Copies augment-derived values into the inventory discount and horde wall-slam tuning. It
        /// runs after each augment choice.
        /// </summary>
        private void SyncAugmentRuntimeHooks()
        {
            if (Inventory != null) Inventory.ShopDiscountPercent = Player.Logic.Augments.ShopDiscountPercent;
            if (Horde?.Sim != null)
            {
                Horde.Sim.WallSlamDamageMultiplier = Player.Logic.Augments.WallSlamDamageMult;
                Horde.Sim.WallSlamBonusStunSeconds = Player.Logic.Augments.WallSlamBonusStun;
            }
        }

        private void ToggleShop()
        {
            // The shop does not toggle during a boon, pause, summary or settings screen, or after
            // the run ends.
            if (_runEnded || _boonUi.IsOpen || _pauseSummaryUi.IsPauseOpen || _pauseSummaryUi.IsSummaryOpen || _settingsUi.IsOpen) return;
            // It opens in the fountain or during intermission, pausing under "Shop". Elsewhere a
            // floating hint appears instead.
            if (_shopUi.IsOpen) _shopUi.Close();
            else if (_mapData != null && _mapData.IsInFountain(new Vector2(Player.transform.position.x, Player.transform.position.z)) || Horde.Waves.Phase == WavePhase.Intermission)
            { TimeController.PushPause("Shop"); _shopUi.Open(); }
            else _dmgNums.Spawn(Player.transform.position + Vector3.up * 0.6f, "GO TO FOUNTAIN OR INTERMISSION!", DamageNumberStyle.Gold);
        }

        private void OnShopClosed() => TimeController.PopPause("Shop");
        /// <summary>
        /// Purchases report the previous max HP so current health can be resynced.
        /// </summary>
        private void OnItemBought(float prevMaxHp) => Player.Logic.SyncMaxHpAfterStatChange(prevMaxHp);

        /// <summary>
        /// Potions work only while unpaused and alive. With 1000 MaxHp, one potion heals 220.
        /// </summary>
        private void UseHealthPotion()
        {
            if (TimeController.IsPaused || _runEnded) return;
            if (Inventory.TryUsePotion())
            {
                float healAmount = Player.Stats.MaxHp * 0.22f; Player.Logic.Heal(healAmount);
                _dmgNums.Spawn(Player.transform.position, $"+{Mathf.RoundToInt(healAmount)} HP", DamageNumberStyle.Heal);
                AudioManager.Instance?.PlaySfx("sfx_potion_heal", 0.9f);
            }
        }

        /// <summary>
        /// Escape closes settings first, unless a keybind or redeem code is being entered, then the
        /// shop. Otherwise it toggles pause, except during a boon choice or after the run ends.
        /// </summary>
        private void HandleEscapePressed()
        {
            if (_settingsUi.IsOpen)
            {
                if (_settingsUi.IsListeningForKeybind || _settingsUi.IsTypingRedeemCode) return;
                _settingsUi.Close(); return;
            }
            if (_shopUi.IsOpen) { _shopUi.Close(); return; }
            if (_boonUi.IsOpen || _runEnded) return;
            TogglePause();
        }

        private void TogglePause()
        {
            if (_runEnded) return;
            // The pause panel's visibility decides the direction, so "Pause" is pushed and popped
            // in matching pairs, and audio is ducked to match.
            bool active = !_pauseSummaryUi.IsPauseOpen; _pauseSummaryUi.SetPauseVisible(active);
            if (active) TimeController.PushPause("Pause"); else TimeController.PopPause("Pause");
            AudioManager.Instance?.SetPausedDuck(active);
        }

        private void HandlePlayerDeath()
        {
            // Ending the run freezes the gameplay tick. The reached wave, kills and time are saved
            // before the defeat summary shows under a "Summary" pause.
            _runEnded = true;
            AudioManager.Instance?.PlaySfx("sfx_vex_death", 0.92f);
            AudioManager.Instance?.PlaySfx("sfx_defeat", 0.82f);
            AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.Death);
            SettingsRuntime.RecordRunAndSave(Horde.Waves.CurrentWave, _totalKills, _runElapsed);
            TimeController.PushPause("Summary");
            _pauseSummaryUi.ShowSummary(false, Horde.Waves.CurrentWave, _totalKills, _runElapsed, Xp.Level, Inventory.Slots.Count);
        }

        /// <summary>
        /// Endless mode pops only the "Victory" pause pushed by the wave-20 handler, then lets the
        /// waves continue.
        /// </summary>
        private void ContinueEndless() { _pauseSummaryUi.HideSummary(); TimeController.PopPause("Victory"); Horde.Waves.ContinueEndless(); }
        private void RestartRun() => StartNewRun();
        /// <summary>
        /// Pauses, time scale and audio duck are all cleared before the menu scene loads.
        /// </summary>
        private void ReturnToMainMenu() { TimeController.ClearAllPauses(); Time.timeScale = 1f; AudioManager.Instance?.SetPausedDuck(false); SceneManager.LoadScene("MainMenu"); }

        private Vector2 GetSmartAutoAimDir()
        {
            // With assist on, aims at the nearest enemy within 24 units, with the fog passed to
            // the search. Targets closer than 0.1 units are skipped and the player's facing is
            // used.
            if (SettingsRuntime.Settings.TouchAutoAimAssist)
            {
                Vector2 playerPos = new Vector2(Player.transform.position.x, Player.transform.position.z);
                Vector2 targetPos = default;
                if (Horde.Sim.FindNearestEnemyId(playerPos, 24f, out targetPos, true, _fowRenderer?.Fog) >= 0)
                    if ((targetPos - playerPos).sqrMagnitude > 0.01f) return (targetPos - playerPos).normalized;
            }
            Vector3 pFwd = Player.transform.forward; Vector2 playerAim = new Vector2(pFwd.x, pFwd.z);
            return playerAim.sqrMagnitude > 0.0001f ? playerAim.normalized : Vector2.up;
        }

        /// <summary>
        /// Runs on each OnSettingsApplied, including the one during Start. It pushes quality,
        /// camera, input, HUD and touch settings into the components that exist.
        /// </summary>
        private void ApplyLiveSettings(SettingsData s)
        {
            if (s == null) return;
            // Quality tiers 0, 1 and 2 map to enemy caps of 70, 100 and 140 and VFX budgets of
            // 0.25, 0.55 and 0.8. Any other value, negative ones included, gets 180 and 1.0.
            int enemyCap = s.VfxQuality switch { 0 => 70, 1 => 100, 2 => 140, _ => 180 };
            float vfxBudget = s.VfxQuality switch { 0 => 0.25f, 1 => 0.55f, 2 => 0.8f, _ => 1.0f };

            Horde?.SetQualityBudget(enemyCap, vfxBudget);
            _vfx?.ApplyVfxQuality(s.VfxQuality);
            _atmosphere?.ApplyQualityPreset(s.VfxQuality);
            _waterRipples?.ApplyVfxQuality(s.VfxQuality);

            // Mobile culling turns on for mobile platforms or any low preset. For example, a
            // desktop with QualityPreset 2 and VfxQuality 1 still gets it.
            bool mobile = Application.isMobilePlatform || s.QualityPreset <= 1 || s.VfxQuality <= 1;
            _chunkCuller?.ApplyMobileCulling(mobile);
            _camRig?.SetShakeIntensity(s.ScreenShake);
            _camRig?.SetLookAheadScale(s.CameraLookAhead);
            _camRig?.SetZoomEnabled(s.CameraZoomEnabled);

            if (_dmgNums != null) _dmgNums.Enabled = s.ShowDamageNumbers;
            // Rebinding may change keys, so the HUD labels are refreshed right after the router
            // takes the new settings.
            if (Player?.InputRouter != null) { Player.InputRouter.ApplySettings(s); _hud?.SetKeyLabels(Player.InputRouter); }
            _hud?.ApplyUiSettings(s);
            _touchUi?.ApplySettings(s.ShowTouchControls, s.FloatingJoystick, s.TouchHudScale, s.TouchButtonOpacity, s.TouchAutoAimAssist);
            _perfOverlay?.SetVisible(s.ShowPerfHud);
        }
    }
}
