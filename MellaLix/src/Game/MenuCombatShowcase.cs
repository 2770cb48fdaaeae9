/*
 * Runs a live, self-playing combat scene behind the main menu: Start builds or reuses Vex's combat
 * controller, adds VFX pools, a chunk culler and a horde simulation that all share one
 * RunTimeController, then wires Vex's combat callbacks into the horde and the VFX. Each Update
 * keeps Vex above a health floor, heals him, tops up the enemy count and feeds a summary of nearby
 * enemies to MenuShowcaseAiBrain, whose decision drives Vex through his input router. LateUpdate
 * eases a fixed-angle camera toward Vex plus a screen-space bias. SetShowcaseSuspended pauses time
 * and hides the camera, environment, Vex and horde, and gameplay SFX stay suppressed while the
 * component is enabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MellaLix.Audio;
using MellaLix.Core;
using MellaLix.Core.Skins;
using MellaLix.Horde;
using MellaLix.Persistence;
using MellaLix.Player;
using MellaLix.VFX;

namespace MellaLix.Game
{
    /// <summary>
    /// Living main-menu battle: the existing Vex gameplay stack (movement, basic / dash,
    /// Q W E R spells, mixed Wave-1 horde AI, contact damage), observed
    /// through a framing-only showcase camera.
    /// Menu-only cosmetic scene orchestrator — no economy, equipment, quest, or persistence writes.
    /// </summary>
    public class MenuCombatShowcase : MonoBehaviour
    {
        /// <summary>
        /// Optional; when left empty, InitializeShowcase loads "DefaultArenaMapData" from
        /// Resources, or builds a default rift layout in memory if that load fails.
        /// </summary>
        [SerializeField] private ArenaMapData _mapData;
        [SerializeField] private EnemyVisualView[] _enemyPrefabs;
        [SerializeField] private Camera _showcaseCamera;
        /// <summary>
        /// Optional; when empty, Vex's object is looked up by the names "VexShowcase" and
        /// "VexPlayer", then by any VexAnimationDriver, and created as an empty object as a last
        /// resort.
        /// </summary>
        [SerializeField] private Transform _vexRoot;
        /// <summary>
        /// Screen-space offset added to the camera focus so Vex sits off-centre; it is turned into
        /// world XZ by the camera yaw each frame, so a change through SetFramingOffset applies on
        /// the next LateUpdate.
        /// </summary>
        [SerializeField] private UnityEngine.Vector2 _screenFocusBias = new UnityEngine.Vector2(-4.2f, 0f);
        /// <summary>
        /// Elevation, pitch and yaw are only read, never changed here; ApplyCameraPose turns them
        /// into a fixed offset and rotation around the focus point.
        /// </summary>
        [SerializeField] private float _cameraElevation = 18.5f;
        [SerializeField] private float _cameraPitch = 56f;
        [SerializeField] private float _cameraYaw = 15f;

        /// <summary>
        /// Update's refill bands: below MinAliveMobs it spawns up to five at a time, from
        /// MinAliveMobs up to TargetAliveMobs it spawns two, and at TargetAliveMobs or more it only
        /// waits.
        /// </summary>
        private const int MinAliveMobs = 10;
        private const int TargetAliveMobs = 14;
        /// <summary>Showcase combat cap.</summary>
        private const int MaxAliveMobs = 16;
        /// <summary>
        /// Radius of the leash circle around the origin handed to the AI brain as the arena bounds.
        /// </summary>
        private const float ArenaLeashRadius = 17.5f;
        /// <summary>
        /// Health fraction passed both to EnsureImmortalVex and to every enemy spawn.
        /// </summary>
        private const float MinImmortalHpFraction = 0.45f;

        /// <summary>
        /// Cycled in order by _spawnCursor, so every four spawns give two Fodder, one ShadowJavelin
        /// and one DreadBerserker.
        /// </summary>
        private static readonly EnemyArchetypeId[] Wave1Pool =
        {
            EnemyArchetypeId.Fodder,
            EnemyArchetypeId.Fodder,
            EnemyArchetypeId.ShadowJavelin,
            EnemyArchetypeId.DreadBerserker,
        };

        /// <summary>
        /// Created with applyUnityTimeScale false, so pausing it for the Skins screen leaves
        /// Unity's global time scale untouched; the player and the horde are both given this same
        /// controller.
        /// </summary>
        private RunTimeController _timeController;
        public VexCombatController Player { get; private set; }
        public HordeSimulationManager Horde { get; private set; }
        /// <summary>True while the Skins screen has suspended the showcase.</summary>
        public bool IsSuspended => _suspended;

        private VfxPoolManager _vfx;
        private VexStatusVfxRig _statusVfxRig;
        private GroundTelegraphPool _telegraphs;
        private RiftChunkCuller _chunkCuller;

        private Vector2 _camFocusXZ;
        private float _camFocusY;
        /// <summary>
        /// Set when InitializeShowcase places the camera; LateUpdate snaps the focus instead of
        /// easing it until this is true.
        /// </summary>
        private bool _camInitialized;

        /// <summary>
        /// Counts down in Update; when it reaches zero the refill check runs and the timer is reset
        /// to 0.85, 1.6 or 0.75 seconds depending on how many enemies are alive.
        /// </summary>
        private float _spawnTimer;
        private float _elapsed;
        /// <summary>
        /// Shared spacing between AI spell casts on top of each spell's own cooldown; any cast sets
        /// it, and while it is above zero no spell slot is offered to the brain.
        /// </summary>
        private float _aiSpellCooldown;
        /// <summary>
        /// Only ever increases; it picks the archetype from Wave1Pool and sets the base spawn
        /// angle, so spawn order and placement follow one sequence for the life of the component.
        /// </summary>
        private int _spawnCursor;
        private bool _initialized;
        private bool _audioSuppressedApplied;
        private bool _suspended;
        /// <summary>
        /// Cached on the first suspend or resume so GameObject.Find runs only until the environment
        /// root is found.
        /// </summary>
        private GameObject _cachedEnvGo;

        /// <summary>
        /// Sets the screen-space framing offset used to push Vex off-center.
        /// Magnitude projects into XZ by camera yaw.
        /// </summary>
        public void SetFramingOffset(Vector2 screenBias)
        {
            // No camera update happens here; LateUpdate reads the new bias on its next pass.
            _screenFocusBias = screenBias;
        }

        /// <summary>Pauses the showcase (camera, environment, Vex, horde) while the Skins screen is open.</summary>
        public void SetShowcaseSuspended(bool suspended)
        {
            // Repeated calls with the same value are ignored, so each pause is pushed once and
            // popped once; the matching PushPause and PopPause calls share the "SkinsGallery" key.
            if (_suspended == suspended)
                return;

            _suspended = suspended;

            if (_cachedEnvGo == null)
                _cachedEnvGo = GameObject.Find("MenuSummonersRift")
                    ?? GameObject.Find("Environment_Rift");

            // Before Start has run, the time controller, player and horde are still null, so only
            // the flag changes here; InitializeShowcase checks the flag at its end and applies the
            // suspension then.
            if (_timeController != null)
            {
                if (suspended) _timeController.PushPause("SkinsGallery");
                else _timeController.PopPause("SkinsGallery");
            }

            if (_showcaseCamera != null)
                _showcaseCamera.enabled = !suspended;
            if (_cachedEnvGo != null)
                _cachedEnvGo.SetActive(!suspended);

            // Vex and the horde are deactivated only when they live on other objects, because
            // deactivating this object would stop its own Update and LateUpdate.
            if (Player != null && Player.gameObject != gameObject)
                Player.gameObject.SetActive(!suspended);
            if (Horde != null)
            {
                // The horde component is disabled as well as hidden, which covers the case where
                // it sits on this same object and so cannot be deactivated.
                Horde.enabled = !suspended;
                if (Horde.gameObject != gameObject)
                    Horde.gameObject.SetActive(!suspended);
            }

            if (suspended)
            {
                // Pooled effects and ground telegraphs are cleared on pause so none are left
                // mid-play when the scene comes back.
                _vfx?.ClearAll();
                _telegraphs?.ClearAll();
            }
            else
            {
                // On resume, audio suppression is applied again and the skin is re-checked, since
                // the Skins screen may have changed the active skin while the showcase was hidden.
                ApplyAudioSuppressionOnce();
                RefreshActiveSkin();
            }
        }

        public void RefreshActiveSkin()
        {
            if (Player == null || Player.SkinBinding == null)
                return;
            // The active "vex" skin is resolved from the catalog; an invalid result leaves the
            // current visual in place.
            ResolvedCharacterSkin resolved = CharacterSkinCatalog.ResolveActiveSkin("vex");
            if (!resolved.IsValid)
                return;
            // The visual is remounted only when the mounted skin id differs, compared
            // case-insensitively, so resuming with an unchanged skin does no work.
            if (!string.Equals(Player.SkinBinding.MountedSkinId, resolved.SkinId, StringComparison.OrdinalIgnoreCase))
                Player.SkinBinding.ApplySkinVisual(resolved, false);
        }

        private void OnEnable() => ApplyAudioSuppressionOnce();

        /// <summary>
        /// If no AudioManager exists yet, the flag stays false and Update calls this again on each
        /// frame until one appears.
        /// </summary>
        private void ApplyAudioSuppressionOnce()
        {
            if (AudioManager.Instance == null)
                return; // Update retries until the audio manager exists.
            AudioManager.Instance.SuppressGameplaySfx = true;
            _audioSuppressedApplied = true;
        }
        private void Start() => InitializeShowcase();

        private void InitializeShowcase()
        {
            // Guards against running twice, since Start is the only caller but the method sets up
            // components that must exist only once.
            if (_initialized)
                return;
            _initialized = true;

            ApplyAudioSuppressionOnce();

            if (_mapData == null)
            {
                _mapData = Resources.Load<ArenaMapData>("DefaultArenaMapData");
                if (_mapData == null)
                {
                    _mapData = ScriptableObject.CreateInstance<ArenaMapData>();
                    _mapData.InitializeDefaultRiftLayout();
                }
            }

            if (_showcaseCamera == null)
                _showcaseCamera = Camera.main;

            GameObject playerObj = _vexRoot != null ? _vexRoot.gameObject : null;
            if (playerObj == null)
                playerObj = GameObject.Find("VexShowcase");
            if (playerObj == null)
                playerObj = GameObject.Find("VexPlayer");
            if (playerObj == null)
            {
                VexAnimationDriver anyDriver = FindAnyObjectByType<VexAnimationDriver>();
                if (anyDriver != null)
                    playerObj = anyDriver.gameObject;
            }
            if (playerObj == null)
                playerObj = new GameObject("VexShowcase");

            // Spawn Vex at the nearest walkable point to the rift centre.
            Vector2 spawnXZ = _mapData.ResolveNearestWalkable(Vector2.zero, 0.7f);
            float spawnY = _mapData.SampleHeight(spawnXZ);
            playerObj.transform.position = new Vector3(spawnXZ.x, spawnY, spawnXZ.y);

            _timeController = new RunTimeController(applyUnityTimeScale: false);

            // Each Vex component is reused when already on the object and added otherwise, so a
            // prefab set up in the scene keeps its own configuration.
            if (!playerObj.TryGetComponent(out VexSkinBinding skinBinding))
                skinBinding = playerObj.AddComponent<VexSkinBinding>();
            // The skin is bound before the combat controller is initialised, so the first
            // SkinBinding.ActiveVfxTheme read below already reflects the bound skin.
            skinBinding.BindDefaultOrActive();

            if (!playerObj.TryGetComponent(out VexCombatController playerCombat))
                playerCombat = playerObj.AddComponent<VexCombatController>();
            Player = playerCombat;
            // Initialised against the shared map and time controller; the third argument is passed
            // as null.
            Player.Initialize(_mapData, _timeController, null);

            // All three modifiers share the id "MenuShowcaseBuff", a source the run reset
            // below does not remove. They are added before that reset.
            Player.Stats.AddModifier(new StatModifier(
                "MenuShowcaseBuff", StatType.MoveSpeed, 0.35f, isPercent: true));
            Player.Stats.AddModifier(new StatModifier(
                "MenuShowcaseBuff", StatType.AbilityHaste, 45f, isPercent: false));
            Player.Stats.AddModifier(new StatModifier(
                "MenuShowcaseBuff", StatType.VisionRange, 1f, isPercent: false));

            // ResetRun on the logic runs before ResetForNewRun on the controller, so both start
            // the scene from a fresh run state.
            Player.Logic.ResetRun();
            Player.ResetForNewRun();

            if (!playerObj.TryGetComponent(out _statusVfxRig))
                _statusVfxRig = playerObj.AddComponent<VexStatusVfxRig>();
            // The status VFX rig follows Vex's animation driver and is synced to his logic each
            // Update.
            _statusVfxRig.Initialize(Player.AnimDriver);

            // The VFX and telegraph pools live on this object, so every callback wired below plays
            // through them.
            _vfx = gameObject.AddComponent<VfxPoolManager>();
            _telegraphs = gameObject.AddComponent<GroundTelegraphPool>();

            // Falls back to the global Vex theme when no skin binding is present.
            SyncSkinVfxToShowcase(Player.SkinBinding != null
                ? Player.SkinBinding.ActiveVfxTheme
                : SkinVfxThemeRuntime.ActiveVexTheme);

            // Later skin changes re-sync the VFX theme through HandleShowcaseSkinBound; OnDestroy
            // removes this subscription.
            if (Player.SkinBinding != null)
                Player.SkinBinding.OnSkinBound += HandleShowcaseSkinBound;

            Player.RecallController?.SetVfxPool(_vfx);

            // The chunk culler is set up only when one of the two environment roots exists;
            // without it, culling and its settings step are skipped.
            GameObject envRoot = GameObject.Find("MenuSummonersRift")
                ?? GameObject.Find("Environment_Rift");
            if (envRoot != null)
            {
                GlbGeometricNormalBuilder.ApplyToHierarchyIfEnabled(envRoot);
                _chunkCuller = gameObject.AddComponent<RiftChunkCuller>();
                _chunkCuller.Initialize(envRoot.transform, Player.transform, null);
            }

            Horde = gameObject.AddComponent<HordeSimulationManager>();
            Horde.Initialize(_mapData, Player.transform, _timeController, _enemyPrefabs);
            // Relocation is turned off and a simultaneous limit of 20 is set on the simulation,
            // while SpawnWave1Pack keeps the live count at or below MaxAliveMobs.
            Horde.Sim.EnableRelocation = false;
            Horde.Sim.MaxSimultaneous = 20;
            // Read by the horde on demand, so it always sees Vex's current velocity and gets zero
            // once Player is gone.
            Horde.GetPlayerVelocity = () => Player != null ? Player.Velocity2D : Vector2.zero;

            // Callbacks are wired before the first spawn so the opening pack already reports
            // damage, deaths and hits.
            WireSilentShowcaseEvents();

            // Subscribed first, then applied once at once with the current settings so quality
            // starts correct without waiting for a settings change.
            SettingsRuntime.OnSettingsApplied += ApplyShowcaseSettings;
            ApplyShowcaseSettings(SettingsRuntime.Settings);

            // Places the camera focus right away at Vex's spawn plus the rotated bias, so the
            // first rendered frame is already framed.
            Vector2 screenBias = CameraRigMath.ScreenToWorldXZ(_screenFocusBias, _cameraYaw);
            _camFocusXZ = spawnXZ + screenBias;
            _camFocusY = spawnY;
            _camInitialized = true;
            ApplyCameraPose();

            // Open the battle already dense with mixed Wave-1 bodies around Vex.
            SpawnWave1Pack(TargetAliveMobs);

            // If a suspend arrived before Start, the flag is cleared and set again so the
            // early-return guard in SetShowcaseSuspended does not skip the now-possible pause and
            // hide steps.
            if (_suspended)
            {
                _suspended = false;
                SetShowcaseSuspended(true);
            }
        }

        /// <summary>Wire the live combat systems to the Wave-1 horde running silent in the menu.</summary>
        private void WireSilentShowcaseEvents()
        {
            // Area hits damage every enemy inside the radius and push them away from the hit's own
            // centre.
            Player.OnAreaHit = args =>
            {
                Horde.Sim.DamageInRadius(
                    new Vector2(args.Position.x, args.Position.z),
                    args.Radius,
                    new DamagePayload
                    {
                        Damage = args.Damage,
                        AppliesGloom = args.AppliesGloom,
                        TriggersFear = args.TriggersFear,
                        IsSpell = args.IsSpell,
                        Knockback = args.Knockback,
                        HeavyKnockback = args.HeavyKnockback,
                        KnockbackOrigin = new Vector2(args.Position.x, args.Position.z),
                        KnockbackForce = args.KnockbackForce,
                    },
                    null);
            };

            // Only MistralWaveQ and ShadowSurgeR projectiles count as spells; knockback pushes
            // away from Vex's current position rather than from the projectile, and the hit id set
            // is passed through to the simulation.
            Player.OnProjectileQuery = (proj, pos, radius, dmg, gloom, fear, kb, kbForce, hitIds) =>
            {
                bool spell = proj.Kind == PlayerProjectileKind.MistralWaveQ ||
                             proj.Kind == PlayerProjectileKind.ShadowSurgeR;
                Horde.Sim.DamageInRadius(
                    new Vector2(pos.x, pos.z),
                    radius,
                    new DamagePayload
                    {
                        Damage = dmg,
                        AppliesGloom = gloom,
                        TriggersFear = fear,
                        IsSpell = spell,
                        Knockback = kb,
                        KnockbackOrigin = new Vector2(Player.transform.position.x, Player.transform.position.z),
                        KnockbackForce = kbForce,
                    },
                    hitIds);
            };

            Player.OnPullEnemies = (c, r, s) =>
                Horde.Sim.PullTowards(new Vector2(c.x, c.z), r, s);

            Player.OnDashVisual = pos =>
                _vfx.PlayVfx(VfxKind.DashPuff, pos, 1.05f);

            Player.OnPerfectDashVisual = () =>
                _vfx.PlayVfx(VfxKind.FearNova, Player.transform.position, 1.15f);

            // Only combo index 3 of the basic attack plays an extra burst.
            Player.OnBasicVisual = (idx, pos) =>
            {
                if (idx == 3)
                    _vfx.PlayVfx(VfxKind.ShadowBurst, pos, 1.25f);
            };

            Player.OnSlashArcVisual = (pos, dir, scale, style) =>
            {
                SkinVfxThemeSnapshot slashTheme = _vfx.ActiveTheme;
                // Styles 1 and 3 are drawn heavy; styles 2 and 4 share a colour, style 3 uses the
                // gloom colour and any other style the basic colour, each taken from the skin
                // palette unless the theme is vanilla.
                bool heavy = style == 1 || style == 3;
                Color c = style switch
                {
                    4 => slashTheme.IsVanilla ? ArtBible.DoomCyan : slashTheme.Palette.EmpoweredColor,
                    3 => slashTheme.IsVanilla ? ArtBible.GloomMagenta : slashTheme.Palette.GloomAccent,
                    2 => slashTheme.IsVanilla ? ArtBible.DoomCyan : slashTheme.Palette.EmpoweredColor,
                    _ => slashTheme.IsVanilla ? ArtBible.ShadowPurple : slashTheme.Palette.BasicBoltColor,
                };
                _vfx.PlaySlashArc(pos, dir, scale, c, heavy, style);
            };

            Player.OnProjectileFx = (evt, kind, pos, dir, col) =>
            {
                bool heavy = kind == PlayerProjectileKind.MistralWaveQ ||
                             kind == PlayerProjectileKind.ShadowSurgeR;
                switch (evt)
                {
                    case ProjectileFxEvent.Muzzle:
                        // Muzzle scale is 1.55 for ShadowSurgeR, 1.25 for MistralWaveQ and 0.95
                        // for every other kind.
                        _vfx.PlayCastMuzzle(pos, dir, col, kind == PlayerProjectileKind.ShadowSurgeR ? 1.55f :
                            heavy ? 1.25f : 0.95f);
                        break;
                    case ProjectileFxEvent.Ignite:
                        _vfx.PlayIgnitionFlash(pos, dir, col);
                        break;
                    case ProjectileFxEvent.Impact:
                        _vfx.PlayInkImpact(pos, dir, col, heavy ? 1.3f : 0.9f);
                        break;
                    case ProjectileFxEvent.Expire:
                        // Expiring projectiles reuse the impact effect at roughly half size, 0.85
                        // for heavy kinds and 0.45 otherwise.
                        _vfx.PlayInkImpact(pos, dir, col, heavy ? 0.85f : 0.45f);
                        break;
                }
            };

            Player.OnDelayedEZone = (pos, rad) =>
            {
                SkinVfxThemeSnapshot theme = _vfx.ActiveTheme;
                Color zoneColor = theme.IsVanilla ? ArtBible.ShadowPurple : theme.Palette.SpellEZoneColor;
                _telegraphs.ShowCircle(pos, rad, 0.48f, zoneColor);
                // If the looping vortex cannot be spawned, a void pool of the full radius is drawn
                // instead, so the zone always shows.
                if (!_vfx.SpawnLoopingZoneVfx(CuratedVfxId.SpellE_VortexLoop, pos, rad * 0.36f, 0.48f))
                    _vfx.SpawnVoidPool(pos, rad, zoneColor, 0.48f);
            };

            Player.OnSpellVisual = (slot, pos, fear) =>
            {
                SkinVfxThemeSnapshot theme = _vfx.ActiveTheme;
                Color shieldColor = theme.IsVanilla ? ArtBible.ShadowPurple : theme.Palette.SpellWShieldRim;
                Color surgeColor = theme.IsVanilla ? ArtBible.DoomCyan : theme.Palette.SpellWBlastColor;
                Color eruptColor = theme.IsVanilla ? ArtBible.GloomMagenta : theme.Palette.SpellEEruptColor;
                Color impactColor = theme.IsVanilla ? ArtBible.GloomMagenta : theme.Palette.SpellRImpactColor;

                // A fear cast adds a large nova on top of the per-slot effect.
                if (fear) _vfx.PlayVfx(VfxKind.FearNova, pos, 2.0f);

                // Slots 0 to 3 each play their own cast effect; slot 4 plays the slot 0 cast
                // effect again at scale 1.25.
                switch (slot)
                {
                    case 0:
                        _vfx.PlayCurated(CuratedVfxId.SpellQ_Cast, pos + Vector3.up * 0.85f,
                            Player.transform.rotation, 1.0f, 1.0f, 0f);
                        break;
                    case 1:
                        _vfx.PlayVoidFlash(pos, fear ? 1.25f : 1.0f);
                        _vfx.PlayVfx(VfxKind.ShadowBurst, pos, 2.2f);
                        _vfx.SpawnDualShockwave(pos + Vector3.up * 0.12f, 4.2f, surgeColor);
                        _vfx.SpawnVoidCrater(pos, 2.8f, shieldColor, 1.3f);
                        break;
                    case 2:
                        _vfx.PlayCurated(CuratedVfxId.SpellE_Erupt, pos + Vector3.up * 0.85f,
                            Quaternion.identity, 1.1f, 1.4f, 0f);
                        _vfx.PlayInkImpact(pos + Vector3.up * 0.5f, Vector3.zero, eruptColor, 2.0f);
                        _vfx.SpawnDualShockwave(pos + Vector3.up * 0.12f, 4.8f, eruptColor);
                        _vfx.SpawnVoidCrater(pos, 3.6f, eruptColor, 1.9f);
                        break;
                    case 3:
                        _vfx.PlayCurated(CuratedVfxId.SpellR_Impact, pos + Vector3.up * 0.55f,
                            Quaternion.identity, 1.25f, 1.6f, 0f);
                        _vfx.PlayVoidFlash(pos, 1.35f);
                        _vfx.SpawnDualShockwave(pos + Vector3.up * 0.14f, 5.6f, impactColor);
                        _vfx.SpawnVoidCrater(pos, 4.2f, impactColor, 2.2f);
                        break;
                    case 4:
                        _vfx.PlayCurated(CuratedVfxId.SpellQ_Cast, pos + Vector3.up * 0.90f,
                            Player.transform.rotation, 1.25f, 1.0f, 0f);
                        break;
                }
            };

            Horde.OnPlayerHitByEnemy = hit =>
            {
                if (Player == null || Player.Logic == null)
                    return;
                // The hit is applied first and the health floor is enforced right after, so a
                // single hit cannot take Vex below the floor before the next Update.
                Player.ApplyEnemyHit(hit);
                MenuShowcaseAiBrain.EnsureImmortalVex(Player.Logic, MinImmortalHpFraction);
            };

            Horde.OnEnemyTelegraphShape = (req, gy) => _telegraphs.ShowRequest(req, gy);

            Horde.OnMortarOrSlamImpact = (pos, rad, theme) =>
                _vfx.PlayThemedImpact(pos, rad * 0.45f, theme);

            Horde.OnGloomDetonatedHop = hop =>
                Player.Logic.OnGloomDetonated(hop);

            Horde.OnGloomChainArc = (fromPos, toPos, hop) =>
            {
                SkinVfxThemeSnapshot theme = _vfx.ActiveTheme;
                // The colour alternates by hop parity: hops 0, 2 and 4 use the highlight colour,
                // hops 1 and 3 the gloom colour.
                Color chainCol = hop % 2 == 0
                    ? (theme.IsVanilla ? ArtBible.DoomCyan : theme.Palette.DoomHighlight)
                    : (theme.IsVanilla ? ArtBible.GloomMagenta : theme.Palette.GloomSigilColor);
                _vfx.PlayChainArc(fromPos, toPos, chainCol);
            };

            Horde.OnWallSlam = (pos, normal, eid, dmg) =>
                _vfx.PlayVfx(VfxKind.WallSlam, pos, 1.35f);

            // Hit sparks on damaged enemies.
            Horde.Sim.OnEnemyDamaged += res =>
            {
                // The simulation reports XZ positions, so the ground height is sampled to place
                // the effect, or 0 without map data.
                float gy = _mapData != null ? _mapData.SampleHeight(res.Position) : 0f;
                VfxKind k = res.DetonatedGloom ? VfxKind.GloomPop : VfxKind.HitSpark;
                _vfx.PlayVfx(k,
                    new Vector3(res.Position.x, gy, res.Position.y),
                    res.DetonatedGloom ? 1.15f : 0.7f);
            };

            Horde.Sim.OnEnemyDied += evt =>
            {
                // Feed kill notifications so kill-driven combat hooks keep firing in the menu.
                Player.Logic.NotifyEnemyKilled(
                    wasFeared: evt.WasFeared,
                    isElite: evt.IsElite,
                    isBoss: false,
                    wasGloomed: false);

                float gy = _mapData != null ? _mapData.SampleHeight(evt.Position) : 0f;
                _vfx.PlayThemedEnemyDeath(
                    new Vector3(evt.Position.x, gy, evt.Position.y),
                    0.92f,
                    evt.Theme,
                    false);
            };
        }

        private void ApplyShowcaseSettings(SettingsData settings)
        {
            // A null settings object changes nothing.
            if (settings == null)
                return;

            _vfx?.ApplyVfxQuality(settings.VfxQuality);

            // Maps VFX quality to a horde budget: 0 gives 0.25, 1 gives 0.55, 2 gives 0.8 and any
            // other value 1.
            float hordeBudget = settings.VfxQuality switch
            {
                0 => 0.25f,
                1 => 0.55f,
                2 => 0.8f,
                _ => 1f,
            };
            Horde?.SetQualityBudget(20, hordeBudget);

            // Mobile culling turns on for a mobile platform, or when either the quality preset or
            // the VFX quality is 1 or lower.
            bool useMobileCulls = Application.isMobilePlatform ||
                                  settings.QualityPreset <= 1 ||
                                  settings.VfxQuality <= 1;
            _chunkCuller?.ApplyMobileCulling(useMobileCulls);
        }

        private void Update()
        {
            // Nothing advances while suspended or before initialisation, so the elapsed time, the
            // spawn timer and the AI spacing all freeze during a pause.
            if (_suspended || !_initialized || Player == null || Horde == null)
                return;
            if (!_audioSuppressedApplied)
                ApplyAudioSuppressionOnce();

            float dt = Time.deltaTime;
            _elapsed += dt;
            if (_aiSpellCooldown > 0f)
                _aiSpellCooldown -= dt;

            // The floor check runs every frame, including frames with no enemy hit.
            MenuShowcaseAiBrain.EnsureImmortalVex(Player.Logic, MinImmortalHpFraction);

            // Regenerates 8 percent of max HP per second while below max; with MaxHp 1000 and a
            // 0.016 second frame that is 1.28 HP.
            if (Player.Logic.CurrentHp < Player.Logic.Stats.MaxHp)
                Player.Logic.Heal(Player.Logic.Stats.MaxHp * 0.08f * dt);

            _spawnTimer -= dt;
            if (_spawnTimer <= 0f)
            {
                // Worked example: 6 alive spawns min(5, 14 - 6) = 5 and rechecks after 0.85
                // seconds; 11 alive spawns 2 and waits 1.6 seconds; 14 or more alive spawns none
                // and rechecks after 0.75 seconds.
                int alive = Horde.Sim.ActiveCount;
                if (alive < MinAliveMobs)
                {
                    SpawnWave1Pack(Mathf.Min(5, TargetAliveMobs - alive));
                    _spawnTimer = 0.85f;
                }
                else if (alive < TargetAliveMobs)
                {
                    SpawnWave1Pack(2);
                    _spawnTimer = 1.6f;
                }
                else
                {
                    _spawnTimer = 0.75f;
                }
            }

            // The AI runs after the refill, so it sees enemies spawned this frame.
            TickShowcaseAi();
            _statusVfxRig?.Sync(Player.Logic);
        }

        /// <summary>Feeds the showcase AI brain and routes its decision into Vex's input.</summary>
        private void TickShowcaseAi()
        {
            Vector2 vexXZ = new Vector2(Player.transform.position.x, Player.transform.position.z);
            IReadOnlyList<EnemySimAgent> agents = Horde.Sim.ActiveAgents;

            bool hasNearest = false;
            float nearestSq = float.MaxValue;
            Vector2 nearestPos = Vector2.zero;
            Vector2 centroid = Vector2.zero;
            int within5 = 0;
            int within14 = 0;

            // One pass finds the nearest live enemy, counts enemies within 5 and within 14 metres
            // by comparing squared distances with 25 and 196, and sums positions of the 14 metre
            // group for its centroid.
            for (int i = 0; i < agents.Count; i++)
            {
                EnemySimAgent ag = agents[i];
                if (!ag.Alive)
                    continue;
                float sq = (ag.Position - vexXZ).sqrMagnitude;
                if (sq < nearestSq)
                {
                    nearestSq = sq;
                    nearestPos = ag.Position;
                    hasNearest = true;
                }

                if (sq <= 25f) // 5m
                    within5++;

                if (sq <= 196f) // 14m
                {
                    within14++;
                    centroid += ag.Position;
                }
            }

            VexCombatLogic logic = Player.Logic;
            MenuShowcaseAiInput input = new MenuShowcaseAiInput
            {
                VexPos = vexXZ,
                ArenaCenter = Vector2.zero,
                ArenaRadius = ArenaLeashRadius,
                NearestEnemyPos = nearestPos,
                HasNearestEnemy = hasNearest,
                DenseClusterCenter = within14 > 0 ? centroid / within14 : nearestPos,
                EnemiesWithin5m = within5,
                EnemiesWithin14m = within14,
                CanCastQ = _aiSpellCooldown <= 0f && logic.GetSpellCooldownRemaining(0) <= 0.01f,
                CanCastW = _aiSpellCooldown <= 0f && logic.GetSpellCooldownRemaining(1) <= 0.01f,
                CanCastE = _aiSpellCooldown <= 0f && logic.GetSpellCooldownRemaining(2) <= 0.01f,
                CanCastR = _aiSpellCooldown <= 0f && logic.GetSpellCooldownRemaining(3) <= 0.01f,
                CanRecastR = logic.CanRecastR,
                CanDash = logic.GetDashCooldownRemaining() <= 0.01f,
                ElapsedTime = _elapsed,
            };

            MenuShowcaseAiDecision decision = MenuShowcaseAiBrain.Evaluate(in input);

            // Movement is set before the control checks, so Vex keeps steering while
            // crowd-controlled or diving with R.
            Player.InputRouter?.SetScriptOverride(true, decision.MoveDir);

            if (logic.IsHardCrowdControlled || logic.IsRDiving)
                return;

            // At most one action is taken per frame, in priority order dash, spell, then basic
            // attack.
            if (decision.WantDash)
            {
                Player.InputRouter?.TriggerTouchDash();
                return;
            }

            if (decision.WantSpellSlot >= 0)
            {
                Player.InputRouter?.TriggerTouchSpell(decision.WantSpellSlot, decision.SpellAimOffset);
                // An R recast gets shorter spacing than a fresh cast.
                _aiSpellCooldown = decision.WantSpellSlot == 3 && logic.CanRecastR
                    ? 0.35f
                    : 0.72f;
                return;
            }

            // The basic attack is started on the logic directly; Vex is turned toward the attack
            // direction when it is non-zero and the combo animation plays, empowered for passive
            // cleaves and dash strikes.
            if (decision.WantBasic &&
                logic.TryStartBasicAttack(decision.AimDir, out BasicAttackRequest basic, isFreshPress: true))
            {
                Vector3 look = new Vector3(basic.Direction.x, 0f, basic.Direction.y);
                if (look.sqrMagnitude > 0.001f)
                    Player.transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
                Player.AnimDriver?.PlayBasicCombo(basic.ComboIndex, basic.IsEmpoweredPassiveCleave || basic.IsDashStrike);
            }
        }

        /// <summary>Wave-1 pressure ring — 12–21m ring spawns around Vex, capped at MaxAliveMobs.</summary>
        private void SpawnWave1Pack(int count)
        {
            // The live count is checked before every spawn, so a request for 5 at 14 alive adds
            // only 2.
            if (Horde?.Sim == null || Player == null)
                return;

            Vector2 vexXZ = new Vector2(Player.transform.position.x, Player.transform.position.z);
            for (int i = 0; i < count; i++)
            {
                // Never exceed the visual-unit ceiling.
                if (Horde.Sim.ActiveCount >= MaxAliveMobs)
                    break;

                EnemyArchetypeId id = Wave1Pool[_spawnCursor % Wave1Pool.Length];
                // Each spawn turns the base angle by about 2.4 radians, about 137.5 degrees, plus
                // up to 0.25 radians of jitter, so successive spawns spread around Vex instead of
                // bunching.
                float angle = _spawnCursor * 2.3999631f + UnityEngine.Random.Range(-0.25f, 0.25f);
                _spawnCursor++;

                // Ring around Vex — player-relative, arena-clamped.
                float dist = UnityEngine.Random.Range(12f, 21f);
                Vector2 candidate = vexXZ + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;
                candidate.x = Mathf.Clamp(candidate.x, -28f, 28f);
                candidate.y = Mathf.Clamp(candidate.y, -28f, 28f);

                EnemyArchetypeDefinition def = EnemyArchetypeDefinition.CreatePreset(id);
                Vector2 pos = _mapData != null
                    ? _mapData.ResolveNearestWalkable(candidate, def.Radius + 0.3f)
                    : candidate;

                // Never spawn within 8m of Vex (no instant contact holes).
                if ((pos - vexXZ).sqrMagnitude < 8f * 8f)
                {
                    Vector2 away = (pos - vexXZ).sqrMagnitude > 0.01f
                        ? (pos - vexXZ).normalized
                        : new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    pos = _mapData != null
                        ? _mapData.ResolveNearestWalkable(vexXZ + away * 13f, def.Radius + 0.3f)
                        : vexXZ + away * 13f;
                }

                // Spawns with no elite modifier, passing 0.72 and the same health fraction used
                // for Vex.
                Horde.Sim.SpawnEnemy(def, pos, EliteModifier.None, 0.72f, MinImmortalHpFraction, false);
            }
        }

        /// <summary>
        /// Smoothed camera follow: eases the camera focus toward Vex so he stays in frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_initialized || Player == null || _showcaseCamera == null)
                return;

            // The step is capped at 0.08 seconds so a long frame cannot jump the camera.
            float dt = Mathf.Min(Time.deltaTime, 0.08f);
            Vector2 trackXZ = new Vector2(Player.transform.position.x, Player.transform.position.z);
            // The camera height follows the terrain under Vex rather than his transform when map
            // data exists.
            float trackY = _mapData != null ? _mapData.SampleHeight(trackXZ) : Player.transform.position.y;

            // Fixed screen-space bias, gently tilted into world XZ by camera yaw.
            Vector2 screenBias = CameraRigMath.ScreenToWorldXZ(_screenFocusBias, _cameraYaw);
            Vector2 targetFocusXZ = trackXZ + screenBias;

            if (!_camInitialized)
            {
                _camFocusXZ = targetFocusXZ;
                _camFocusY = trackY;
                _camInitialized = true;
            }
            else if (dt > 0f)
            {
                // Exponential smoothing at rate 5.2 for XZ and 4.5 for height, so the camera
                // trails Vex and catches up over a fraction of a second.
                _camFocusXZ = Vector2.Lerp(_camFocusXZ, targetFocusXZ,
                    CameraRigMath.ExpSmoothAlpha(5.2f, dt));
                _camFocusY = Mathf.Lerp(_camFocusY, trackY,
                    CameraRigMath.ExpSmoothAlpha(4.5f, dt));
            }

            ApplyCameraPose();
        }

        private void ApplyCameraPose()
        {
            // While suspended the camera is left where it was, so resuming continues from the last
            // pose.
            if (_suspended || _showcaseCamera == null)
                return;
            Vector3 focusWorld = new Vector3(_camFocusXZ.x, _camFocusY, _camFocusXZ.y);
            Vector3 offset = CameraRigMath.ComputeCameraOffset(_cameraElevation, _cameraPitch, _cameraYaw);
            _showcaseCamera.transform.position = focusWorld + offset;
            // The rotation uses the same pitch and yaw as the offset, so the camera always looks
            // along the offset back toward the focus point.
            _showcaseCamera.transform.rotation = Quaternion.Euler(_cameraPitch, _cameraYaw, 0f);
        }

        private void HandleShowcaseSkinBound(ResolvedCharacterSkin resolved)
        {
            // The resolved skin argument is not read; the theme is taken from the binding again,
            // or from the global Vex theme without one.
            SyncSkinVfxToShowcase(Player != null && Player.SkinBinding != null
                ? Player.SkinBinding.ActiveVfxTheme
                : SkinVfxThemeRuntime.ActiveVexTheme);
        }

        private void SyncSkinVfxToShowcase(SkinVfxThemeSnapshot theme)
        {
            _vfx?.ApplySkinVfxTheme(theme);
            _statusVfxRig?.ApplySkinVfxTheme(theme);
            Player?.RecallController?.ApplySkinVfxTheme(theme);
        }

        /// <summary>
        /// Gameplay SFX are restored whenever this component is disabled; OnEnable suppresses them
        /// again when it comes back.
        /// </summary>
        private void OnDisable() => RestoreGameplayAudio();

        private void OnDestroy()
        {
            // Removes the skin and settings subscriptions made in InitializeShowcase, so neither
            // static event keeps this destroyed object alive.
            if (Player != null && Player.SkinBinding != null)
                Player.SkinBinding.OnSkinBound -= HandleShowcaseSkinBound;
            SettingsRuntime.OnSettingsApplied -= ApplyShowcaseSettings;
            RestoreGameplayAudio();
        }

        private static void RestoreGameplayAudio()
        {
            AudioManager audio = AudioManager.Instance;
            if (audio != null)
                audio.SuppressGameplaySfx = false;
        }
    }
}
