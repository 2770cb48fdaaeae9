/*
 * Drives a 2D enemy simulation from a Unity component and mirrors it onto pooled 3D enemy views,
 * projectiles, death ghosts and health bars. Initialize has to run first: it builds one view stack
 * per archetype, creates the simulation and wave director, finds or adds the three pool
 * components, and subscribes to simulation events, re-raising most of them as public actions with
 * positions lifted to world space by sampling map height. Each unpaused frame, Update lets the
 * wave director request spawns, steps the simulation, ticks projectiles, delayed mortars and dying
 * boss views, then syncs the view of each active agent that has one. Attack events become
 * projectiles, hazard zones, telegraphs, impact VFX and direct player hits, and most area hits
 * need both range and line of sight when a map is set. Views are keyed by agent id and go back to
 * their archetype's stack on death, on a run reset, or after a boss death delay.
 */
using System;
using System.Collections.Generic;
using MellaLix.Core;
using UnityEngine;

namespace MellaLix.Horde
{
    /// <summary>
    /// Unity vessel orchestrator for the authoritative Core simulation ecosystem.
    /// Connects deterministic pure-C# HordeSimulationCore with presentation pooling layers.
    /// </summary>
    public class HordeSimulationManager : MonoBehaviour
    {
        /// <summary>
        /// Inspector-assigned map that Initialize overwrites; while it is null, ground height is 0
        /// and the wall clamps and line-of-sight checks below are skipped.
        /// </summary>
        [SerializeField] private ArenaMapData _mapData;
        /// <summary>
        /// Prefab per archetype. RentView indexes it by the archetype enum's integer value, and
        /// Initialize may replace it with a passed array or one loaded from Resources.
        /// </summary>
        [SerializeField] private EnemyVisualView[] _archetypePrefabs;

        public HordeSimulationCore Sim { get; private set; }
        public WaveDirectorLogic Waves { get; private set; }
        public EnemyProjectilePool Projectiles { get; private set; }
        public EnemyDeathGhostPool DeathGhosts { get; private set; }
        public EnemyHealthBarPool HealthBars { get; private set; }
        /// <summary>
        /// Set when a boss-tier agent spawns and cleared when a death event carries its id or a new
        /// run starts; a later boss spawn simply replaces it.
        /// </summary>
        public EnemySimAgent ActiveBoss { get; private set; }

        /// <summary>
        /// Live views keyed by simulation agent id. The archetype is stored alongside so the view
        /// returns to the matching stack even after the agent is gone.
        /// </summary>
        private readonly Dictionary<int, (EnemyArchetypeId Archetype, EnemyVisualView View)> _activeViews = new(256);
        /// <summary>
        /// One reuse stack per archetype, created in Initialize for every enum value.
        /// </summary>
        private readonly Dictionary<EnemyArchetypeId, Stack<EnemyVisualView>> _viewPools = new();

        private Transform _playerTransform;
        private RunTimeController _timeController;
        private RiftFogOfWar _fow;
        /// <summary>
        /// Increments once per wave spawn and is passed to the map's portal picker, so consecutive
        /// spawns hand it a different cursor value.
        /// </summary>
        private int _spawnQuadCursor;
        /// <summary>
        /// Optional velocity source in the simulation's 2D plane; when unset, Sim.Step and the
        /// attacks that lead the player receive zero velocity.
        /// </summary>
        public System.Func<Vector2> GetPlayerVelocity;

        /// <summary>
        /// Follow-up blasts waiting to land; each holds its own target, radius and damage, so it
        /// resolves without the attacker.
        /// </summary>
        private readonly List<PendingDelayedMortar> _delayedMortars = new(24);
        /// <summary>
        /// Boss views held out of the pools while their death playback runs.
        /// </summary>
        private readonly List<DyingBossView> _dyingBossViews = new(4);

        /// <summary>
        /// Created without a seed, so wave picks, elite rolls, spawn offsets and prediction jitter
        /// differ between runs.
        /// </summary>
        private readonly System.Random _rng = new();

        /// <summary>
        /// Outgoing positions are world-space Vector3 values built as (x, ground height, y) from
        /// the simulation's 2D points.
        /// </summary>
        public Action<PlayerHitEffect> OnPlayerHitByEnemy;
        public Action<EnemyTelegraphRequest, float> OnEnemyTelegraphShape;
        public Action<Vector3, float, EnemyVfxTheme> OnMortarOrSlamImpact;
        public Action<int, Vector3, Vector3, float, EnemyVfxTheme> OnEnemyBeamTick;
        public Action<EnemySimAgent> OnEnemyShieldBroken;
        public Action<EnemySimAgent, EnemyAttackKind> OnEnemyActionStarted;
        public Action<Vector3> OnRekSaiUnburrowed;
        
        public Action<Vector3, Vector3, int, float> OnWallSlam;
        public Action<Vector3, Vector3, int> OnGloomChainArc;
        public Action OnGloomApplied;
        public Action<int> OnGloomDetonatedHop;
        public Action<Vector3> OnEnemyProjectileWallHit;

        /// <summary>
        /// Stores the fog for visibility checks and forwards it to the projectile pool if one
        /// exists; when called before Initialize, Initialize passes the stored fog on later.
        /// </summary>
        public void SetFogOfWar(RiftFogOfWar fow)
        {
            _fow = fow;
            Projectiles?.SetFogOfWar(fow);
        }

        /// <summary>
        /// Terrain height at a 2D simulation point, used as the world Y of anything placed there;
        /// with no map everything sits at Y = 0.
        /// </summary>
        private float SampleGroundY(Vector2 pos)
        {
            return _mapData != null ? _mapData.SampleHeight(pos) : 0f;
        }

        /// <summary>
        /// Update does nothing until this has run, because it returns early while Sim is null, and
        /// StartNewRun uses the objects created here.
        /// </summary>
        public void Initialize(ArenaMapData mapData, Transform playerTransform, RunTimeController timeController, EnemyVisualView[] prefabs = null)
        {
            _mapData = mapData;
            _playerTransform = playerTransform;
            _timeController = timeController;

            // Archetype list; its order sets both the fallback array slots and the pool keys.
            var ids = (EnemyArchetypeId[])Enum.GetValues(typeof(EnemyArchetypeId));
            // A passed array replaces the inspector one only if it has a slot for every archetype;
            // a shorter array is ignored.
            if (prefabs != null && prefabs.Length >= ids.Length)
            {
                _archetypePrefabs = prefabs;
            }

            // Auto-build Resources-backed fallback if not wired in Unity inspector
            if (_archetypePrefabs == null || _archetypePrefabs.Length < ids.Length || _archetypePrefabs[0] == null)
            {
                // Triggers when the array is missing, too short, or has an empty first slot. Slot
                // i is then loaded from Enemies/Enemy_<name>, and an archetype with no such asset
                // keeps a null slot, which RentView later covers with a capsule.
                _archetypePrefabs = new EnemyVisualView[ids.Length];
                for (int i = 0; i < ids.Length; i++)
                {
                    var prefabObj = Resources.Load<GameObject>($"Enemies/Enemy_{ids[i]}");
                    if (prefabObj != null)
                    {
                        _archetypePrefabs[i] = prefabObj.GetComponent<EnemyVisualView>();
                    }
                }
            }

            foreach (var id in ids)
            {
                // Each stack starts with room for 32 views and grows if more are returned.
                _viewPools[id] = new Stack<EnemyVisualView>(32);
            }

            // Starting concurrent-agent cap of 90 on mobile and 170 elsewhere; SetQualityBudget
            // can later change it within 40–220.
            int activeCap = Application.isMobilePlatform ? 90 : 170;
            Sim = new HordeSimulationCore(_mapData, activeCap);
            Waves = new WaveDirectorLogic();

            // A pool already on this GameObject is reused instead of a second one being added; the
            // same applies to the ghost and health-bar pools below.
            if (!TryGetComponent(out EnemyProjectilePool projPool))
                projPool = gameObject.AddComponent<EnemyProjectilePool>();
            Projectiles = projPool;
            // Projectile wall hits are relayed through OnEnemyProjectileWallHit. The lambda reads
            // the action when it fires, so handlers attached after Initialize still receive them.
            Projectiles.SetWorldContext(_mapData, _fow, pos => OnEnemyProjectileWallHit?.Invoke(pos));

            if (!TryGetComponent(out EnemyDeathGhostPool ghostPool))
                ghostPool = gameObject.AddComponent<EnemyDeathGhostPool>();
            DeathGhosts = ghostPool;

            if (!TryGetComponent(out EnemyHealthBarPool healthBarPool))
                healthBarPool = gameObject.AddComponent<EnemyHealthBarPool>();
            HealthBars = healthBarPool;

            // Spawn, death and attack events get dedicated handlers; the remaining subscriptions
            // mostly relay to the public actions after converting 2D points to world space.
            Sim.OnEnemySpawned += HandleEnemySpawned;
            Sim.OnEnemyDied += HandleEnemyDied;
            Sim.OnEnemyAttackExecuted += HandleEnemyAttack;
            Sim.OnDirectPlayerHit += hit => OnPlayerHitByEnemy?.Invoke(hit);
            // The telegraph request passes through unchanged, together with the ground height at
            // its origin.
            Sim.OnTelegraphShapeRequested += req => OnEnemyTelegraphShape?.Invoke(req, SampleGroundY(req.Origin));
            // Each beam endpoint is raised 1.15 above its own sampled ground, so over uneven
            // terrain the beam slopes between the two heights.
            Sim.OnEnemyBeamTick += (eid, origin, end, width, theme) =>
            {
                Vector3 v1 = new Vector3(origin.x, SampleGroundY(origin) + 1.15f, origin.y);
                Vector3 v2 = new Vector3(end.x, SampleGroundY(end) + 1.15f, end.y);
                OnEnemyBeamTick?.Invoke(eid, v1, v2, width, theme);
            };
            Sim.OnEnemyShieldBroken += agent => OnEnemyShieldBroken?.Invoke(agent);
            // The agent's own view reacts first, then outside listeners; an agent without a
            // tracked view only reaches the listeners.
            Sim.OnEnemyActionStarted += (agent, kind) =>
            {
                if (_activeViews.TryGetValue(agent.Id, out var view) && view.View != null)
                {
                    view.View.NotifyActionStarted(kind);
                }
                OnEnemyActionStarted?.Invoke(agent, kind);
            };
            // The slam point is lifted 0.25 above ground, and its normal is flattened to the
            // horizontal plane with y = 0.
            Sim.OnWallSlam += (pos, normal, eid, dmg) => OnWallSlam?.Invoke(new Vector3(pos.x, SampleGroundY(pos) + 0.25f, pos.y), new Vector3(normal.x, 0, normal.y), eid, dmg);
            Sim.OnGloomChainArc += (a, b, hop) => OnGloomChainArc?.Invoke(new Vector3(a.x, SampleGroundY(a), a.y), new Vector3(b.x, SampleGroundY(b), b.y), hop);
            Sim.OnGloomApplied += () => OnGloomApplied?.Invoke();
            Sim.OnGloomDetonatedHop += hop => OnGloomDetonatedHop?.Invoke(hop);
        }

        /// <summary>Bounded max count + optional VFX budget from perf tier (not simulation determinism).</summary>
        public void SetQualityBudget(int maxSimultaneous, float vfxBudget = 1f)
        {
            // Clamp example: 30 becomes 40, 300 becomes 220, and 150 stays. Before Initialize
            // neither value is applied, because Sim and DeathGhosts are both null then.
            if (Sim != null)
            {
                Sim.MaxSimultaneous = Mathf.Clamp(maxSimultaneous, 40, 220);
            }

            DeathGhosts?.SetBudgetMultiplier(vfxBudget);
        }

        /// <summary>
        /// Views are pooled before the simulation is cleared. Pending mortars and the boss
        /// reference are dropped so nothing from the last run lands or lingers, and the director's
        /// boss seed comes from the millisecond tick count, so it varies per run.
        /// </summary>
        public void StartNewRun()
        {
            ClearAllVisuals();
            _delayedMortars.Clear();
            Sim.ClearAll();
            Projectiles.ClearAll();
            DeathGhosts?.ClearAll();
            HealthBars?.HideAll();
            ActiveBoss = null;
            Waves.SetBossSeed(Environment.TickCount);
            Waves.StartRun();
        }

        /// <summary>Zero-step / pause debug only — mirrors live tick view sync without advancing sim.</summary>
        public void SyncViewsImmediateForQa(Vector2 playerPos)
        {
            // Nothing exists to sync before Initialize.
            if (Sim == null)
                return;
            // Dying boss timers still advance by the frame delta here, so a boss death playback
            // can finish while the simulation is held.
            TickDyingBossViews(Time.deltaTime);
            // Same per-agent sync as the end of Update, but distance is measured from the caller's
            // player position.
            var activeAgents = Sim.ActiveAgents;
            for (int i = 0; i < activeAgents.Count; i++)
            {
                var agent = activeAgents[i];
                if (!_activeViews.TryGetValue(agent.Id, out var holder) || holder.View == null)
                    continue;
                float groundY = SampleGroundY(agent.Position);
                bool visible = _fow == null || _fow.IsWorldPosVisible(agent.Position, agent.RevealRemaining);
                float distSq = (agent.Position - playerPos).sqrMagnitude;
                holder.View.Sync(agent, groundY, visible, distSq, _mapData);
            }
        }

        /// <summary>
        /// Unbinds live and dying views and pushes them onto their archetype stacks; a view whose
        /// archetype has no stack is only dropped from tracking.
        /// </summary>
        private void ClearAllVisuals()
        {
            // Only the pool stacks change during the loop; the dictionary is cleared afterwards,
            // because modifying it mid-enumeration would throw.
            foreach (var kvp in _activeViews)
            {
                if (kvp.Value.View != null)
                {
                    kvp.Value.View.Unbind();
                    if (_viewPools.TryGetValue(kvp.Value.Archetype, out var pool))
                        pool.Push(kvp.Value.View);
                }
            }
            _activeViews.Clear();
            for (int i = 0; i < _dyingBossViews.Count; i++)
            {
                var dv = _dyingBossViews[i];
                if (dv.View != null)
                {
                    dv.View.Unbind();
                    if (_viewPools.TryGetValue(dv.Archetype, out var pool))
                        pool.Push(dv.View);
                }
            }
            _dyingBossViews.Clear();
        }

        /// <summary>
        /// The frame order is spawn requests, simulation step, projectiles, delayed mortars, dying
        /// bosses, then view and health-bar sync, so views show this frame's simulated state.
        /// </summary>
        private void Update()
        {
            // A paused time controller freezes spawning, simulation, projectiles and timers
            // together.
            if (Sim == null || Waves == null || _playerTransform == null) return;
            if (_timeController != null && _timeController.IsPaused) return;

            float dt = Time.deltaTime;
            // The player's world x/z becomes the simulation's 2D position.
            var pPos = new Vector2(_playerTransform.position.x, _playerTransform.position.z);
            var pVel = GetPlayerVelocity != null ? GetPlayerVelocity.Invoke() : Vector2.zero;

            // 1. Tick Wave script + clock
            Waves.Tick(dt, Sim.ActiveCount, Sim.MaxSimultaneous, isBoss =>
            {
                // The director says whether the spawn it wants is a boss. Bosses use the wave's
                // boss archetype; other spawns get a weighted pick that also sees the current
                // count per archetype.
                var spec = Waves.ActiveSpec;
                var id = isBoss ? Waves.ActiveWaveBossArchetype : WaveCurveTable.PickWeightedArchetype(spec, _rng, Sim.CountActiveByArchetype);
                var def = EnemyArchetypeDefinition.CreatePreset(id);
                // Only non-boss, non-boss-tier spawns can roll elite. A hit picks 1 + Next(4), one
                // of the enum values 1 to 4 with equal odds; with EliteChance 0.1, about one spawn
                // in ten is elite.
                var elite = !isBoss && !def.IsBossTier && (_rng.NextDouble() < spec.EliteChance)
                    ? (EliteModifier)(1 + _rng.Next(4))
                    : EliteModifier.None;

                // With a map, a portal is chosen from the player position, the values 24 and 64,
                // the rng and the rotating cursor; without a map every spawn centres on (30, 30).
                var spawnCenter = _mapData != null
                    ? _mapData.PickSafeSpawnPortal(pPos, 24f, _rng, 64f, _spawnQuadCursor++)
                    : new Vector2(30, 30);
                // Each axis gets a uniform offset in [-2, 2), so enemies sharing a portal don't
                // stack on one point.
                var offset = new Vector2((float)(_rng.NextDouble() * 4.0 - 2.0), (float)(_rng.NextDouble() * 4.0 - 2.0));

                Sim.SpawnEnemy(def, spawnCenter + offset, elite, spec.HpMultiplier, spec.DamageMultiplier);
            });

            // Queued plus alive, for example 12 still to spawn and 30 active gives 42.
            Sim.WaveRemainingCount = Waves.RemainingToSpawn + Sim.ActiveCount;

            // 2. Run pure-C# authoritative Math Engine step
            Sim.Step(dt, pPos, pVel);

            // 3. Tick specialized projectiles
            Projectiles.Tick(dt, pPos, 0.72f, hit => OnPlayerHitByEnemy?.Invoke(hit));

            // Delayed mortars resolve after the step and the projectiles, against this frame's
            // player position.
            TickDelayedMortars(dt, pPos);
            TickDyingBossViews(dt);

            // 4. Map Simulation Agents -> GPU Presentation Proxies
            var activeAgents = Sim.ActiveAgents;
            // The simulation keeps positions; views only copy them here, after all of this frame's
            // changes.
            for (int i = 0; i < activeAgents.Count; i++)
            {
                var agent = activeAgents[i];
                // Agents with no tracked view, or whose view object was destroyed, are skipped
                // rather than re-rented.
                if (!_activeViews.TryGetValue(agent.Id, out var holder) || holder.View == null) continue;

                float groundY = SampleGroundY(agent.Position);
                // Visible when there is no fog, or when the fog reports the point visible given
                // the agent's reveal time.
                bool visible = _fow == null || _fow.IsWorldPosVisible(agent.Position, agent.RevealRemaining);
                // Squared distance avoids a square root; the view receives it still squared.
                float distSq = (agent.Position - pPos).sqrMagnitude;

                holder.View.Sync(agent, groundY, visible, distSq, _mapData);
            }

            // Health bars receive the whole active list, including agents without a tracked view.
            HealthBars?.SyncAll(activeAgents, _mapData, _fow);
        }

        private void TickDyingBossViews(float dt)
        {
            // Reverse order lets RemoveAt drop finished entries without skipping the next one.
            for (int i = _dyingBossViews.Count - 1; i >= 0; i--)
            {
                var dv = _dyingBossViews[i];
                dv.Remaining -= dt;
                if (dv.Remaining <= 0f)
                {
                    if (dv.View != null)
                    {
                        dv.View.Unbind();
                        if (_viewPools.TryGetValue(dv.Archetype, out var pool))
                            pool.Push(dv.View);
                    }
                    _dyingBossViews.RemoveAt(i);
                }
                else
                {
                    // DyingBossView is a struct and the list indexer returns a copy, so without
                    // this write-back the countdown would never progress.
                    _dyingBossViews[i] = dv;
                }
            }
        }

        /// <summary>
        /// Uses the same countdown scheme as TickDyingBossViews. On expiry the impact VFX always
        /// plays, but damage applies only inside the radius with line of sight from the blast
        /// centre (or with no map). For example, with radius 3 and the player 2.5 away, 6.25 ≤ 9,
        /// so it hits.
        /// </summary>
        private void TickDelayedMortars(float dt, Vector2 pPos)
        {
            for (int i = _delayedMortars.Count - 1; i >= 0; i--)
            {
                var pending = _delayedMortars[i];
                pending.Remaining -= dt;
                if (pending.Remaining <= 0f)
                {
                    OnMortarOrSlamImpact?.Invoke(new Vector3(pending.Target.x, SampleGroundY(pending.Target), pending.Target.y), pending.Radius, pending.Theme);
                    if ((pPos - pending.Target).sqrMagnitude <= pending.Radius * pending.Radius)
                    {
                        if (_mapData == null || _mapData.HasLineOfSight(pending.Target, pPos))
                        {
                            // Stored damage with perfect dash allowed; the entry is removed
                            // whether or not it hit.
                            OnPlayerHitByEnemy?.Invoke(PlayerHitEffect.SimpleDamage(pending.Damage, canPerfectDash: true));
                        }
                    }
                    _delayedMortars.RemoveAt(i);
                }
                else
                {
                    _delayedMortars[i] = pending;
                }
            }
        }

        /// <summary>
        /// The view is bound with its starting ground height and visibility before it is tracked,
        /// so the next Update sync finds it. A repeated agent id overwrites the entry and loses
        /// track of the older view.
        /// </summary>
        private void HandleEnemySpawned(EnemySimAgent agent)
        {
            if (agent.Def.IsBossTier) ActiveBoss = agent;

            var view = RentView(agent.Def.Id);
            float groundY = SampleGroundY(agent.Position);
            bool visible = _fow == null || _fow.IsWorldPosVisible(agent.Position, agent.RevealRemaining);

            view.Bind(agent, groundY, visible, _mapData);
            _activeViews[agent.Id] = (agent.Def.Id, view);
        }

        private void HandleEnemyDied(EnemyDeathEvent evt)
        {
            // Cleared only when the dying agent is the tracked boss.
            if (ActiveBoss != null && ActiveBoss.Id == evt.EnemyId)
            {
                ActiveBoss = null;
            }

            float groundY = SampleGroundY(evt.Position);
            if (_activeViews.TryGetValue(evt.EnemyId, out var holder))
            {
                // Removed from tracking first, so Update stops syncing this view immediately.
                _activeViews.Remove(evt.EnemyId);
                if (holder.View != null)
                {
                    // Ghost size follows the view's current x scale.
                    float ghostScale = holder.View.transform.localScale.x;
                    // Bosses and mini-bosses keep their view for a 1.25 s death playback and leave
                    // no ghost. Other enemies go straight back to the pool and leave a ghost at
                    // the death point, given the killing-blow direction.
                    if (evt.IsBoss || evt.IsMiniBoss)
                    {
                        holder.View.BeginBossDeathPlayback();
                        _dyingBossViews.Add(new DyingBossView
                        {
                            Archetype = evt.Archetype,
                            View = holder.View,
                            Remaining = 1.25f,
                        });
                    }
                    else
                    {
                        holder.View.Unbind();
                        _viewPools[evt.Archetype].Push(holder.View);
                        DeathGhosts?.Spawn(new Vector3(evt.Position.x, groundY, evt.Position.y), evt.KillingBlowDir, ghostScale, isBoss: false, theme: evt.Theme);
                    }
                }
            }

            // Volatile elite death explosion
            if (evt.IsVolatileElite && _playerTransform != null)
            {
                // Volatile elite burst: the ChaosFire impact always plays with radius 3.6, and a
                // player within 3.6 and in sight of the death point takes 45 perfect-dashable
                // damage.
                var pPos = new Vector2(_playerTransform.position.x, _playerTransform.position.z);
                var dist = (pPos - evt.Position).sqrMagnitude;
                // Compared squared against 12.96. At 3 units away 9 ≤ 12.96 hits; at 4 units away
                // 16 misses.
                if (dist <= 3.6f * 3.6f)
                {
                    if (_mapData == null || _mapData.HasLineOfSight(evt.Position, pPos))
                    {
                        OnPlayerHitByEnemy?.Invoke(PlayerHitEffect.SimpleDamage(45f, canPerfectDash: true));
                    }
                }
                OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Position.x, groundY, evt.Position.y), 3.6f, EnemyVfxTheme.ChaosFire);
            }
        }

        /// <summary>
        /// Turns one attack event into its effects. Player position and velocity are read fresh
        /// from the transform and callback, not taken from Update. Without a player transform
        /// nothing happens here, not even VFX.
        /// </summary>
        private void HandleEnemyAttack(EnemyAttackEvent evt)
        {
            if (_playerTransform == null) return;
            var pPos = new Vector2(_playerTransform.position.x, _playerTransform.position.z);
            var pVel = GetPlayerVelocity != null ? GetPlayerVelocity.Invoke() : Vector2.zero;

            switch (evt.Kind)
            {
                case EnemyAttackKind.RangedOrb:
                    // Aimed from origin toward target using the raw difference vector.
                    Projectiles.SpawnProjectile(evt.Origin, evt.Target - evt.Origin, 12.2f, 0.55f, EnemyProjectileKind.EnergyOrb, evt.Theme, evt.HitEffect, 2.5f);
                    break;

                case EnemyAttackKind.LaserFan:
                    // A near-zero direction falls back to +x so the fan still fires.
                    var laserDir = evt.Direction.sqrMagnitude > 0.001f ? evt.Direction.normalized : Vector2.right;
                    // Three darts at −16°, 0° and +16° around the aim.
                    float[] fanAngles = { -16.0f, 0.0f, 16.0f };
                    for (int i = 0; i < fanAngles.Length; i++)
                    {
                        var fanDir = Rotate2D(laserDir, fanAngles[i]);
                        Projectiles.SpawnProjectile(evt.Origin, fanDir, 16.5f, 0.5f, EnemyProjectileKind.PlasmaDart, evt.Theme, evt.HitEffect, 2.1f);
                    }
                    break;

                case EnemyAttackKind.SplitBolt:
                    Projectiles.SpawnProjectile(evt.Origin, evt.Direction, 14.2f, 0.6f, EnemyProjectileKind.SplittingFissionBolt, evt.Theme, evt.HitEffect, 1.85f);
                    break;

                case EnemyAttackKind.PierceBullet:
                    Projectiles.SpawnProjectile(evt.Origin, evt.Direction, 15.2f, 1.15f, EnemyProjectileKind.PiercingTornado, evt.Theme, evt.HitEffect, 1.45f);
                    break;

                case EnemyAttackKind.ToxicPool:
                    // The pool deals 24% of the attack's damage per tick.
                    var poolDmg = evt.Damage * 0.24f;
                    // The circle telegraph lasts 0.62, the same value passed to the lob as its
                    // timing argument.
                    OnEnemyTelegraphShape?.Invoke(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = evt.Target, Radius = 2.7f, Duration = 0.62f, Theme = EnemyVfxTheme.Support }, SampleGroundY(evt.Target));
                    Projectiles.SpawnLobbedProjectile(evt.Origin, evt.Target, 0.62f, 3.2f, 0.58f, EnemyVfxTheme.Support, landPos =>
                    {
                        OnMortarOrSlamImpact?.Invoke(new Vector3(landPos.x, SampleGroundY(landPos), landPos.y), 2.7f, EnemyVfxTheme.Support);
                        // The hazard spawns where the projectile reports landing, which is the
                        // callback's landPos rather than evt.Target.
                        Sim.SpawnHazardZone(landPos, 2.7f, poolDmg, 0.45f, 0.3f, 4.0f, EnemyVfxTheme.Support);
                    });
                    break;

                case EnemyAttackKind.AcidSplat:
                    // A near-zero direction falls back to +x, so the perpendicular spread is still
                    // defined.
                    var aDir = evt.Direction.sqrMagnitude > 0.001f ? evt.Direction.normalized : Vector2.right;
                    var aPerp = new Vector2(-aDir.y, aDir.x);
                    // Three spots: the target and 4.4 either side, perpendicular to the aim. For
                    // example, aim (1,0) gives perp (0,1) and spots at target, target+(0,4.4) and
                    // target−(0,4.4).
                    var spots = new[] { evt.Target, evt.Target + aPerp * 4.4f, evt.Target - aPerp * 4.4f };
                    var splatDmg = evt.Damage * 0.30f;
                    for (int i = 0; i < spots.Length; i++)
                    {
                        var s = spots[i];
                        // Each spot is pulled back before walls along the line from the attacker,
                        // using 0.6 as the clamp argument.
                        if (_mapData != null) s = _mapData.ClampSpellTargetBeforeWall(evt.Origin, s, 0.6f);
                        // Staggered timing of 0.68, 0.82 and 0.96 for the three spots, used for
                        // both telegraph and lob.
                        float delay = 0.68f + (i * 0.14f);
                        OnEnemyTelegraphShape?.Invoke(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = s, Radius = 2.8f, Duration = delay, Theme = EnemyVfxTheme.Support }, SampleGroundY(s));
                        Projectiles.SpawnLobbedProjectile(evt.Origin, s, delay, 4.5f, 0.68f, EnemyVfxTheme.Support, landPos =>
                        {
                            OnMortarOrSlamImpact?.Invoke(new Vector3(landPos.x, SampleGroundY(landPos), landPos.y), 2.8f, EnemyVfxTheme.Support);
                            Sim.SpawnHazardZone(landPos, 2.8f, splatDmg, 0.45f, 0.3f, 4.5f, EnemyVfxTheme.Support);
                        });
                    }
                    break;

                case EnemyAttackKind.PsionicRing:
                    // Ten orbs at 36° spacing carrying 75% damage, plus a 4.5-radius impact VFX.
                    SpawnOrbRing(evt.Origin, 10, 10.8f, 0.64f, evt.Damage * 0.75f, evt.Theme);
                    OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Origin.x, SampleGroundY(evt.Origin), evt.Origin.y), 4.5f, evt.Theme);
                    break;

                case EnemyAttackKind.DeathNovaBlast:
                    // Orb ring plus an immediate area hit: evt.HitEffect lands within evt.Radius
                    // when in sight.
                    SpawnOrbRing(evt.Origin, 10, 11.5f, 0.65f, evt.Damage * 0.65f, evt.Theme);
                    OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Origin.x, SampleGroundY(evt.Origin), evt.Origin.y), evt.Radius, evt.Theme);
                    var distToPlayer1 = (pPos - evt.Origin).sqrMagnitude;
                    if (distToPlayer1 <= evt.Radius * evt.Radius)
                    {
                        if (_mapData == null || _mapData.HasLineOfSight(evt.Origin, pPos))
                        {
                            OnPlayerHitByEnemy?.Invoke(evt.HitEffect);
                        }
                    }
                    break;

                case EnemyAttackKind.NovaSwarmSummon:
                    // Ring plus four runners at 90° steps, 4.2 out, at 75% of the wave's health
                    // scale; with HpMultiplier 2 they get 1.5.
                    SpawnOrbRing(evt.Origin, 10, 10.4f, 0.64f, evt.Damage * 0.6f, evt.Theme);
                    var swarmDef = EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.NimbleRunner);
                    for (int i = 0; i < 4; i++)
                    {
                        float ang = i * (Mathf.PI / 2f);
                        var spawnPos = evt.Origin + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 4.2f;
                        Sim.SpawnEnemy(swarmDef, spawnPos, EliteModifier.None, hpScale: Waves.ActiveSpec.HpMultiplier * 0.75f, dmgScale: Waves.ActiveSpec.DamageMultiplier);
                    }
                    OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Origin.x, SampleGroundY(evt.Origin), evt.Origin.y), 4.8f, evt.Theme);
                    break;

                case EnemyAttackKind.ClusterBombSummon:
                    // Three runners at 120° steps, 3.5 out, at 80% of the wave's health scale;
                    // there is no orb ring.
                    var clusterDef = EnemyArchetypeDefinition.CreatePreset(EnemyArchetypeId.NimbleRunner);
                    for (int i = 0; i < 3; i++)
                    {
                        float ang = i * (Mathf.PI * 2f / 3f);
                        var spawnPos = evt.Origin + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 3.5f;
                        Sim.SpawnEnemy(clusterDef, spawnPos, EliteModifier.None, hpScale: Waves.ActiveSpec.HpMultiplier * 0.8f, dmgScale: Waves.ActiveSpec.DamageMultiplier);
                    }
                    OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Origin.x, SampleGroundY(evt.Origin), evt.Origin.y), 3.8f, evt.Theme);
                    break;

                case EnemyAttackKind.PredictionSurge:
                    // Immediate blast at the target, then three follow-ups aimed ahead of the
                    // player.
                    OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Target.x, SampleGroundY(evt.Target), evt.Target.y), evt.Radius, evt.Theme);
                    var distToPlayer2 = (pPos - evt.Target).sqrMagnitude;
                    if (distToPlayer2 <= evt.Radius * evt.Radius)
                    {
                        if (_mapData == null || _mapData.HasLineOfSight(evt.Target, pPos))
                        {
                            OnPlayerHitByEnemy?.Invoke(evt.HitEffect);
                        }
                    }
                    for (int i = 1; i <= 3; i++)
                    {
                        // Example: with velocity (5, 0), the second follow-up lands after 0.84 at
                        // player + (2.8, 0) + jink, where jink is in [−2.5, 2.5) per axis. Each
                        // follow-up has 92% radius and 80% damage.
                        float delay = 0.42f * i;
                        var jink = new Vector2((float)(_rng.NextDouble() * 5.0 - 2.5), (float)(_rng.NextDouble() * 5.0 - 2.5));
                        var predictPos = pPos + (pVel * (0.28f * i)) + jink;
                        // Predicted points are clamped before walls as seen from the attacker's
                        // origin.
                        if (_mapData != null) predictPos = _mapData.ClampSpellTargetBeforeWall(evt.Origin, predictPos, 0.55f);
                        OnEnemyTelegraphShape?.Invoke(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = predictPos, Radius = evt.Radius * 0.92f, Duration = delay, Theme = evt.Theme }, SampleGroundY(predictPos));
                        _delayedMortars.Add(new PendingDelayedMortar
                        {
                            Target = predictPos,
                            Radius = evt.Radius * 0.92f,
                            Damage = evt.Damage * 0.8f,
                            Remaining = delay,
                            Theme = evt.Theme,
                        });
                    }
                    break;

                case EnemyAttackKind.MortarStrike:
                    OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Target.x, SampleGroundY(evt.Target), evt.Target.y), evt.Radius, evt.Theme);
                    var distMortar = (pPos - evt.Target).sqrMagnitude;
                    if (distMortar <= evt.Radius * evt.Radius)
                    {
                        if (_mapData == null || _mapData.HasLineOfSight(evt.Target, pPos))
                        {
                            OnPlayerHitByEnemy?.Invoke(evt.HitEffect);
                        }
                    }
                    // From wave 12 on, a second blast follows 0.55 later at player + velocity ×
                    // 0.45, with 90% radius and 85% damage.
                    if (Waves.CurrentWave >= 12)
                    {
                        var predictPos = pPos + (pVel * 0.45f);
                        if (_mapData != null) predictPos = _mapData.ClampSpellTargetBeforeWall(evt.Origin, predictPos, 0.55f);
                        OnEnemyTelegraphShape?.Invoke(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = predictPos, Radius = evt.Radius * 0.9f, Duration = 0.55f, Theme = evt.Theme }, SampleGroundY(predictPos));
                        _delayedMortars.Add(new PendingDelayedMortar
                        {
                            Target = predictPos,
                            Radius = evt.Radius * 0.9f,
                            Damage = evt.Damage * 0.85f,
                            Remaining = 0.55f,
                            Theme = evt.Theme,
                        });
                    }
                    break;

                case EnemyAttackKind.SoundWaveCone:
                case EnemyAttackKind.ConferenceBandSea:
                    // The VFX sits at origin + Direction × (Radius × 0.55), which is 55% of the
                    // reach when Direction is unit length, sized at 75% of the radius.
                    var coneImpact = evt.Origin + (evt.Direction * (evt.Radius * 0.55f));
                    OnMortarOrSlamImpact?.Invoke(new Vector3(coneImpact.x, SampleGroundY(coneImpact), coneImpact.y), evt.Radius * 0.75f, evt.Theme);
                    // The cone test uses evt.ConeAngleDeg as the full width; the hit also needs
                    // line of sight from the origin.
                    if (IsPlayerInForwardCone(evt.Origin, evt.Direction, evt.Radius, evt.ConeAngleDeg, pPos))
                    {
                        if (_mapData == null || _mapData.HasLineOfSight(evt.Origin, pPos))
                        {
                            OnPlayerHitByEnemy?.Invoke(evt.HitEffect);
                        }
                    }
                    break;

                case EnemyAttackKind.BloodSlashLine:
                case EnemyAttackKind.HellfireBeam:
                    // A length of 0.1 or less is handled as a circular burst at the origin;
                    // anything longer is a line.
                    if (evt.Length <= 0.1f)
                    {
                        OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Origin.x, SampleGroundY(evt.Origin), evt.Origin.y), evt.Radius, evt.Theme);
                        var distSlash = (pPos - evt.Origin).sqrMagnitude;
                        if (distSlash <= evt.Radius * evt.Radius)
                        {
                            if (_mapData == null || _mapData.HasLineOfSight(evt.Origin, pPos))
                            {
                                OnPlayerHitByEnemy?.Invoke(evt.HitEffect);
                            }
                        }
                    }
                    else
                    {
                        // Four VFX pulses at 25%, 50%, 75% and 100% of the length, each at least
                        // 1.6 wide or 90% of Width; the first one behind a wall stops the rest.
                        int liveSteps = 4;
                        for (int s = 1; s <= liveSteps; s++)
                        {
                            var fxPos = evt.Origin + (evt.Direction * (evt.Length * ((float)s / liveSteps)));
                            if (_mapData != null && !_mapData.HasLineOfSight(evt.Origin, fxPos))
                            {
                                break;
                            }
                            OnMortarOrSlamImpact?.Invoke(new Vector3(fxPos.x, SampleGroundY(fxPos), fxPos.y), Mathf.Max(1.6f, evt.Width * 0.9f), evt.Theme);
                        }

                        // The hit test ignores where the VFX stopped; it needs the player inside
                        // the line rectangle and in direct sight of the origin.
                        if (IsPlayerInForwardLine(evt.Origin, evt.Direction, evt.Length, evt.Width, pPos))
                        {
                            if (_mapData == null || _mapData.HasLineOfSight(evt.Origin, pPos))
                            {
                                OnPlayerHitByEnemy?.Invoke(evt.HitEffect);
                            }
                        }
                    }
                    break;

                case EnemyAttackKind.CenterBeamSpokesCluster:
                    // Three impacts at 3.5, 6.8 and 9.4 out, rotated −22°, 0° and +22°, with radii
                    // 2.5, 3.0 and 3.5. Blocked spots are skipped, and this case applies no player
                    // damage here.
                    var baseDir = evt.Direction.sqrMagnitude > 0.001f ? evt.Direction.normalized : Vector2.right;
                    float[] distances = { 3.5f, 6.8f, 9.4f };
                    float[] angles = { -22.0f, 0.0f, 22.0f };
                    for (int i = 0; i < distances.Length; i++)
                    {
                        var impactPos = evt.Origin + ((Rotate2D(baseDir, angles[i])) * distances[i]);
                        if (_mapData == null || _mapData.HasLineOfSight(evt.Origin, impactPos))
                        {
                            OnMortarOrSlamImpact?.Invoke(new Vector3(impactPos.x, SampleGroundY(impactPos), impactPos.y), 2.5f + (i * 0.5f), EnemyVfxTheme.ChaosFire);
                        }
                    }
                    break;

                case EnemyAttackKind.HeatMeteor:
                case EnemyAttackKind.InfernoWall:
                case EnemyAttackKind.ChoirCrossPattern:
                case EnemyAttackKind.VerseStage:
                    // VFX only, radius at least 2.2; these kinds deal no damage in this handler.
                    OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Origin.x, SampleGroundY(evt.Origin), evt.Origin.y), Mathf.Max(2.2f, evt.Radius), evt.Theme);
                    break;

                case EnemyAttackKind.PlasmaQuadBeam:
                    // VFX plus the unburrow event at the origin; no damage in this handler.
                    OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Origin.x, SampleGroundY(evt.Origin), evt.Origin.y), evt.Radius, evt.Theme);
                    OnRekSaiUnburrowed?.Invoke(new Vector3(evt.Origin.x, SampleGroundY(evt.Origin), evt.Origin.y));
                    break;

                case EnemyAttackKind.JaggedLightningStrike:
                case EnemyAttackKind.SeismicSlamWave:
                case EnemyAttackKind.UnendingPulse:
                case EnemyAttackKind.HexagonalSlam:
                    // Same circle hit as the default case, with impact VFX added.
                    OnMortarOrSlamImpact?.Invoke(new Vector3(evt.Origin.x, SampleGroundY(evt.Origin), evt.Origin.y), evt.Radius, evt.Theme);
                    var distSlam = (pPos - evt.Origin).sqrMagnitude;
                    if (distSlam <= evt.Radius * evt.Radius)
                    {
                        if (_mapData == null || _mapData.HasLineOfSight(evt.Origin, pPos))
                        {
                            OnPlayerHitByEnemy?.Invoke(evt.HitEffect);
                        }
                    }
                    break;

                default:
                    // Unlisted kinds get a silent circle check against evt.Radius and line of
                    // sight, with no VFX.
                    var dist = (pPos - evt.Origin).sqrMagnitude;
                    if (dist <= evt.Radius * evt.Radius)
                    {
                        if (_mapData == null || _mapData.HasLineOfSight(evt.Origin, pPos))
                        {
                            OnPlayerHitByEnemy?.Invoke(evt.HitEffect);
                        }
                    }
                    break;
            }

        }

        /// <summary>
        /// Builds one shared hit effect, then fires count orbs spaced evenly from angle 0; count 10
        /// gives 0°, 36° up to 324°, and count 0 fires none.
        /// </summary>
        private void SpawnOrbRing(Vector2 origin, int count, float speed, float radius, float dmg, EnemyVfxTheme theme)
        {
            var effect = PlayerHitEffect.SimpleDamage(dmg, canPerfectDash: true);
            for (int i = 0; i < count; i++)
            {
                float ang = i * (Mathf.PI * 2.0f / count);
                var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                Projectiles.SpawnProjectile(origin, dir, speed, radius, EnemyProjectileKind.EnergyOrb, theme, effect, 3.0f);
            }
        }

        /// <summary>
        /// Range test first, padded by 0.45 (radius 5 reaches 5.45), then angle. A 60° cone needs
        /// dot ≥ cos 30° ≈ 0.866. Within 0.5 units counts as a hit regardless of angle, which
        /// avoids normalizing a near-zero vector.
        /// </summary>
        private static bool IsPlayerInForwardCone(Vector2 origin, Vector2 dir, float radius, float angleDeg, Vector2 pPos)
        {
            var toPlayer = pPos - origin;
            var distSq = toPlayer.sqrMagnitude;
            if (distSq > (radius + 0.45f) * (radius + 0.45f)) return false;
            if (distSq < 0.25f) return true;

            float halfRad = angleDeg * 0.5f * Mathf.Deg2Rad;
            float cosHalf = Mathf.Cos(halfRad);
            var fDir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector2.right;
            return Vector2.Dot(toPlayer.normalized, fDir) >= cosHalf;
        }

        /// <summary>
        /// Treats the attack as a rectangle from the origin: the along-axis projection must fall in
        /// [−0.4, length + 0.45], and the sideways distance within half width + 0.45. For example,
        /// length 8 and width 2 give [−0.4, 8.45] and |lateral| ≤ 1.45.
        /// </summary>
        private static bool IsPlayerInForwardLine(Vector2 origin, Vector2 dir, float length, float width, Vector2 pPos)
        {
            var lineDir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector2.right;
            var toPlayer = pPos - origin;
            float proj = Vector2.Dot(toPlayer, lineDir);
            if (proj < -0.4f || proj > length + 0.45f) return false;

            float halfW = (width * 0.5f) + 0.45f;
            var perp = new Vector2(-lineDir.y, lineDir.x);
            float latDist = Mathf.Abs(Vector2.Dot(toPlayer, perp));
            return latDist <= halfW;
        }

        /// <summary>
        /// Counter-clockwise rotation by degrees: (1,0) rotated 90 gives (0,1), and negative angles
        /// turn clockwise.
        /// </summary>
        private static Vector2 Rotate2D(Vector2 v, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        /// <summary>
        /// Tries the archetype's stack first, then instantiates the prefab at the enum's integer
        /// index under this transform. The last resort is a capsule named after the archetype, with
        /// its collider destroyed so the placeholder adds no physics collider.
        /// </summary>
        private EnemyVisualView RentView(EnemyArchetypeId id)
        {
            if (_viewPools.TryGetValue(id, out var pool) && pool.Count > 0)
            {
                return pool.Pop();
            }

            int prefabIdx = (int)id;
            if (_archetypePrefabs != null && prefabIdx >= 0 && prefabIdx < _archetypePrefabs.Length && _archetypePrefabs[prefabIdx] != null)
            {
                return Instantiate(_archetypePrefabs[prefabIdx], transform);
            }

            var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.name = $"Enemy_{id}";
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(transform, false);
            return go.AddComponent<EnemyVisualView>();
        }

        /// <summary>
        /// Pairs a view with its archetype and the seconds of death playback left.
        /// </summary>
        private struct DyingBossView
        {
            public EnemyArchetypeId Archetype;
            public EnemyVisualView View;
            public float Remaining;
        }

        /// <summary>
        /// A scheduled follow-up blast: its ground target in simulation coordinates, hit radius,
        /// damage, seconds left and VFX theme.
        /// </summary>
        private struct PendingDelayedMortar
        {
            public Vector2 Target;
            public float Radius;
            public float Damage;
            public float Remaining;
            public EnemyVfxTheme Theme;
        }
    }
}
