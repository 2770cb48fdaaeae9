/*
 * Runs a pooled enemy horde on a 2D arena: spawning, per-frame movement and attacks, damage with
 * status effects, and deaths. Step is the frame driver. It drains the chain-pop bucket and ticks
 * pending gloom chains and hazard zones. It then rebuilds the spatial hash and the flow field,
 * moves and acts for every agent in one pass, and finally applies queued wall-slam damage. Every
 * damage path goes through ApplyDamageToAgent, which only marks agents for death. The removal,
 * split spawns and chain-dread slams happen in FlushDeaths once the damage nesting depth drops
 * back to zero. Results reach the rest of the game only through the events, which fire
 * synchronously inside these calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core
{
    public class HordeSimulationCore
    {
        /// <summary>
        /// Direct hits use hop index 0, and a detonation queues a further chain only while its hop
        /// index is below this value. Chained hits therefore carry hop indices 1 to 3, and a
        /// detonation at hop 3 ends the chain.
        /// </summary>
        public const int MaxGloomChainHops = 3;
        /// <summary>
        /// Each queued chain adds 1 to _gloomChainPopBucket, and Step drains the bucket by 10 per
        /// second. A chain is queued only while the bucket is under 10. A burst of about ten pops
        /// goes through at once, and after that roughly one more per 0.1 s.
        /// </summary>
        public const float MaxGloomChainPopsPerSec = 10f; // chain-pop cap to prevent last-hit fireworks freeze
        /// <summary>
        /// A queued chain counts this down in TickGloomChains, which runs once per Step. A hop
        /// fires on the first Step after the delay has elapsed, so at low frame rates each hop
        /// waits a whole frame.
        /// </summary>
        public const float GloomChainDelay = 0.045f; // seconds between chain hops
        /// <summary>
        /// Radius of the area query that a chain hop runs around the enemy whose gloom detonated.
        /// </summary>
        public const float GloomChainRadius = 3.0f;

        private readonly ArenaMapData _map;
        private readonly RiftFlowField _flowField;
        /// <summary>
        /// Counts down in Step. Reaching zero forces a flow-field rebuild even if the player has
        /// not moved, and each rebuild resets it to 0.25 s.
        /// </summary>
        private float _flowRebuildTimer;
        /// <summary>
        /// Passed to the map's portal picker and incremented on each relocation. When
        /// CustomRelocatePortalPicker is set, the other branch of the conditional is not evaluated,
        /// so the cursor does not advance.
        /// </summary>
        private int _relocateQuadCursor;

        /// <summary>
        /// Holds only ids and positions as of the last RebuildSpatialGrid call, with a cell size of
        /// 4.5. Entries go stale as agents move or die, so every query result is checked again
        /// through _byId before use.
        /// </summary>
        private readonly SpatialHashGrid2D _grid = new SpatialHashGrid2D(4.5f);

        /// <summary>
        /// Fixed seed: for the same sequence of calls, patrol targets, pause lengths and relocation
        /// jitter come out identical from run to run.
        /// </summary>
        private readonly System.Random _aiRng = new System.Random(1337);

        // Flow field is only rebuilt when the player moves far enough, or on a periodic safety timer.
        private Vector2 _lastFlowGoal = new Vector2(1e6f, 1e6f);

        /// <summary>
        /// _active is the update order used by Step and holds agents until FlushDeaths compacts it.
        /// _byId holds only agents that have not yet been removed at death. _pool recycles agent
        /// objects so that spawning avoids allocation.
        /// </summary>
        private readonly List<EnemySimAgent> _active = new List<EnemySimAgent>(256);
        private readonly Dictionary<int, EnemySimAgent> _byId = new Dictionary<int, EnemySimAgent>(256);
        private readonly Stack<EnemySimAgent> _pool = new Stack<EnemySimAgent>(256);
        /// <summary>
        /// Query buffers are rented per query because damage can nest: a damage call flushes
        /// deaths, which runs slam damage, which queries again. A single shared list would be
        /// overwritten mid-loop.
        /// </summary>
        private readonly Stack<List<int>> _queryBufPool = new Stack<List<int>>(8);
        /// <summary>
        /// Shared buffer used only by ComputeNeighborSeparation, which never calls back into damage
        /// or another query while it iterates.
        /// </summary>
        private readonly List<int> _neighborBuf = new List<int>(32);
        /// <summary>
        /// Agents whose HP dropped to zero or below but which are still in _active and _byId.
        /// FlushDeaths drains it.
        /// </summary>
        private readonly List<EnemySimAgent> _deathQueue = new List<EnemySimAgent>(64);
        private readonly List<PendingGloomChain> _pendingGloomChains = new List<PendingGloomChain>(32);
        /// <summary>
        /// Wall slams found during the agent loop are damaged only after that loop ends. Their
        /// damage can flush deaths, which removes entries from _active and spawns splits; doing
        /// that mid-loop would shift the indices being iterated.
        /// </summary>
        private readonly List<PendingWallSlam> _pendingWallSlams = new List<PendingWallSlam>(16);
        /// <summary>
        /// Zones are appended, so index 0 is always the oldest. Eviction in SpawnHazardZone relies
        /// on this order.
        /// </summary>
        private readonly List<ActiveHazardZone> _hazardZones = new List<ActiveHazardZone>(32);
        private int _nextHazardId = 1;
        /// <summary>
        /// Ids start at 1 and only grow, even across ClearAll. A stale id therefore never matches a
        /// newer enemy, and -1 can serve as the failure value.
        /// </summary>
        private int _nextId = 1;

        public bool EnableRelocation { get; set; } = true;
        /// <summary>
        /// Roaming agents are forced into Hunt once this is 12 or less. The default of 999 keeps
        /// that trigger off until a caller sets it.
        /// </summary>
        public int WaveRemainingCount { get; set; } = 999;
        /// <summary>
        /// Added on top of the per-tier base stun when a knocked-back enemy hits a wall.
        /// </summary>
        public float WallSlamBonusStunSeconds { get; set; }

        /// <summary>Multiplier applied to wall-slam damage.</summary>
        public float WallSlamDamageMultiplier { get; set; } = 1f;

        /// <summary>
        /// When set, it replaces the map's portal picker for relocation and receives the player
        /// position and 24. Its result still gets random jitter and is snapped to the nearest
        /// walkable point.
        /// </summary>
        public Func<Vector2, float, Vector2> CustomRelocatePortalPicker;

        /// <summary>
        /// Nesting depth of the damage entry points. Deaths are flushed only when it returns to
        /// zero, so agents are never removed from the collections while an outer damage loop is
        /// still iterating.
        /// </summary>
        private int _damageDepth;
        /// <summary>
        /// Set by any ChainDreadActive payload during the current damage nest. FlushDeaths consumes
        /// both fields per batch, using the largest cap seen, or 220 if none was positive.
        /// </summary>
        private bool _pendingChainDread;
        private float _pendingChainDreadCap;
        /// <summary>
        /// Re-entrancy guard. Slam damage inside FlushDeaths brings the depth back to zero and
        /// calls FlushDeaths again. That call returns at once, and the outer while loop picks up
        /// the deaths it queued.
        /// </summary>
        private bool _isFlushingDeaths;
        private float _gloomChainPopBucket;

        /// <summary>
        /// These events fire synchronously from inside Step and the damage methods. A handler that
        /// spawns or damages enemies runs in the middle of those loops.
        /// </summary>
        public event Action<EnemySimAgent> OnEnemySpawned;
        public event Action<EnemyHitResult> OnEnemyDamaged;
        public event Action<EnemyDeathEvent> OnEnemyDied;
        public event Action<EnemyAttackEvent> OnEnemyAttackExecuted;
        /// <summary>
        /// Receives only circle telegraphs, as origin, radius and duration.
        /// OnTelegraphShapeRequested receives every shape, circles included.
        /// </summary>
        public event Action<Vector2, float, float> OnTelegraphRequested;
        public event Action<EnemyTelegraphRequest> OnTelegraphShapeRequested;
        /// <summary>
        /// Arguments are enemy id, beam start, beam end clipped at the first wall, beam width and
        /// theme. It fires every Step while a beam channel lasts.
        /// </summary>
        public event Action<int, Vector2, Vector2, float, EnemyVfxTheme> OnEnemyBeamTick;
        public event Action<ActiveHazardZone> OnHazardZoneSpawned;
        /// <summary>
        /// Fires when a zone times out, when it is evicted by the cap, and for each zone in
        /// ClearAll.
        /// </summary>
        public event Action<int> OnHazardZoneExpired;
        public event Action<PlayerHitEffect> OnDirectPlayerHit;
        public event Action<EnemySimAgent> OnEnemyShieldBroken;
        public event Action<EnemySimAgent, EnemyAttackKind> OnEnemyActionStarted;
        public event Action OnGloomApplied;
        public event Action OnGloomDetonated;
        /// <summary>
        /// Receives the hop index of the detonating hit: 0 for direct damage, 1 to 3 for chain hops
        /// and chain-dread slams.
        /// </summary>
        public event Action<int> OnGloomDetonatedHop;
        /// <summary>
        /// At most three arcs are emitted per chain hop, even if more enemies are damaged by that
        /// hop.
        /// </summary>
        public event Action<Vector2, Vector2, int> OnGloomChainArc;
        /// <summary>
        /// Arguments are impact position, wall normal, enemy id and the slam damage that will be
        /// applied.
        /// </summary>
        public event Action<Vector2, Vector2, int, float> OnWallSlam;

        /// <summary>
        /// The constructor floors this at 10, but the setter does not clamp later assignments.
        /// </summary>
        public int MaxSimultaneous { get; set; }

        public RiftFlowField FlowField => _flowField;
        public int ActiveCount => _active.Count;
        /// <summary>
        /// Can include agents marked for death whose removal is still pending in the death queue.
        /// </summary>
        public IReadOnlyList<EnemySimAgent> ActiveAgents => _active;
        public IReadOnlyList<ActiveHazardZone> ActiveHazardZones => _hazardZones;

        /// <summary>
        /// Brush stealth state of the player.
        /// </summary>
        public byte PlayerBrushId { get; set; }
        /// <summary>
        /// Step decrements this. The player counts as hidden only while PlayerBrushId is non-zero
        /// and this has reached zero.
        /// </summary>
        public float PlayerStealthRevealRemaining { get; set; }

        /// <summary>
        /// Keeps the player revealed for a while after an aggressive action taken while in brush.
        /// </summary>
        public void NotifyPlayerCombatAction(float revealDuration = 1.75f)
        {
            // Only extends the reveal and never shortens it. It does nothing when the player is
            // outside brush (id 0).
            if (PlayerBrushId != 0) PlayerStealthRevealRemaining = Mathf.Max(PlayerStealthRevealRemaining, revealDuration);
        }

        // Tuning constants
        public const float WallSlamMinKnockbackSpeed = 5.5f;
        /// <summary>
        /// After a slam the enemy cannot slam again for this long, even if it keeps bouncing off
        /// walls.
        /// </summary>
        public const float WallSlamCooldownDuration = 0.45f;
        /// <summary>
        /// Also used as the radius of the scream, howl and wing-gust attacks and their telegraphs.
        /// </summary>
        public const float BrushProximityRevealRadius = 5.4f;
        /// <summary>
        /// When the cap is reached, the oldest zone is removed to make room for the new one.
        /// </summary>
        public const int MaxActiveHazardZones = 24; // cap for lava/poison/barrage zones

        public HordeSimulationCore(ArenaMapData map, int maxSimultaneous = 120)
        {
            _map = map;
            // A request of 5 becomes 10. The cap is skipped for boss-tier enemies and for spawns
            // with bypassCap set.
            MaxSimultaneous = Mathf.Max(10, maxSimultaneous);
            // Without a valid nav grid, _flowField stays null. Flow-based steering, flow rebuilds
            // and roam seeding then all switch off, because each checks for null.
            if (_map != null && _map.NavGrid != null && _map.NavGrid.IsValid)
            {
                // Downsample is 2 for grids of resolution 128 and up, otherwise 1.
                int downsample = _map.NavGrid.Resolution >= 128 ? 2 : 1;
                _flowField = new RiftFlowField(_map.NavGrid, downsample);
            }
        }

        /// <summary>
        /// An agent that is marked for death but not yet flushed is still returned here.
        /// </summary>
        public EnemySimAgent GetEnemy(int id) => _byId.TryGetValue(id, out EnemySimAgent e) ? e : null;

        /// <summary>
        /// Counts only agents that are alive and not marked for death, matching on the definition's
        /// Id.
        /// </summary>
        public int CountActiveByArchetype(EnemyArchetypeId arch)
        {
            int n = 0;
            for (int i = 0; i < _active.Count; i++)
            {
                EnemySimAgent e = _active[i];
                if (!e.Alive || e.MarkedForDeath) continue;
                if (e.Def.Id == arch) n++;
            }
            return n;
        }

        /// <summary>
        /// Inputs are clamped: radius at least 0.8, tick interval at least 0.15, slow 0 to 0.55,
        /// duration at least 0.3. TickAccum starts at 75% of the interval, so the first tick comes
        /// early. With an interval of 0.5 the accumulator starts at 0.375, and the first tick lands
        /// after 0.125 s.
        /// </summary>
        public int SpawnHazardZone(Vector2 pos, float radius, float dmgPerTick, float tickInterval,
                                   float slowFactor, float duration, EnemyVfxTheme theme)
        {
            if (_hazardZones.Count >= MaxActiveHazardZones)
            {
                // Evicts the oldest zone and reports it as expired, so listeners clean up its
                // visuals before the new zone's spawn event fires.
                int evictId = _hazardZones[0].Id;
                _hazardZones.RemoveAt(0);
                OnHazardZoneExpired?.Invoke(evictId);
            }

            var zone = new ActiveHazardZone
            {
                Id = _nextHazardId++,
                Position = pos,
                Radius = Mathf.Max(0.8f, radius),
                DamagePerTick = Mathf.Max(0f, dmgPerTick),
                TickInterval = Mathf.Max(0.15f, tickInterval),
                TickAccum = Mathf.Max(0.15f, tickInterval) * 0.75f,
                SlowFactor = Mathf.Clamp(slowFactor, 0f, 0.55f),
                Remaining = Mathf.Max(0.3f, duration),
                Duration = Mathf.Max(0.3f, duration),
                Theme = theme
            };
            _hazardZones.Add(zone);
            OnHazardZoneSpawned?.Invoke(zone);
            return zone.Id;
        }

        /// <summary>
        /// Returns every agent to the pool without firing OnEnemyDied and drops all pending chains,
        /// slams and deaths. It also resets the flow goal to its far sentinel, so the next Step
        /// rebuilds the flow field and SpawnEnemy stops seeding Roam until then.
        /// </summary>
        public void ClearAll()
        {
            for (int i = 0; i < _active.Count; i++)
            {
                _active[i].Alive = false;
                _pool.Push(_active[i]);
            }

            _active.Clear();
            _byId.Clear();
            _deathQueue.Clear();
            _pendingGloomChains.Clear();
            _pendingWallSlams.Clear();
            for (int h = 0; h < _hazardZones.Count; h++)
                OnHazardZoneExpired?.Invoke(_hazardZones[h].Id);
            _hazardZones.Clear();
            _gloomChainPopBucket = 0f;
            _flowRebuildTimer = 0f;
            _lastFlowGoal = new Vector2(1e6f, 1e6f);
            _grid.Clear();
        }

        /// <summary>
        /// Returns the new id, or -1 when the live count has reached MaxSimultaneous. Boss-tier
        /// definitions and calls with bypassCap set ignore that cap. A pooled agent is reused when
        /// available, so each field it relies on is reassigned here.
        /// </summary>
        public int SpawnEnemy(EnemyArchetypeDefinition def, Vector2 pos, EliteModifier elite, float hpScale, float dmgScale, bool bypassCap = false)
        {
            if (!bypassCap && _active.Count >= MaxSimultaneous && !def.IsBossTier) return -1;
            EnemySimAgent e = _pool.Count > 0 ? _pool.Pop() : new EnemySimAgent();
            e.Id = _nextId++;
            e.Alive = true;
            e.MarkedForDeath = false;
            e.Def = def;
            e.Elite = elite;
            // The spawn point is pushed out of obstacles and clamped to the map using the
            // definition's radius.
            e.Position = _map != null ? _map.ClampAndResolveObstacles(pos, def.Radius) : pos;
            e.Facing = Vector2.down;
            e.KnockbackVel = Vector2.zero;
            e.LastHitDir = Vector2.right;
            // Bulwark elites get 2.4x HP and every other elite 1.65x. For example, BaseHp 100 with
            // hpScale 1.5 gives MaxHp 150 for a normal enemy and 247.5 for a Shielded elite. The
            // Shielded elite also gains 0.45 x 247.5, about 111.4, of shield on top of any base
            // shield ratio.
            float eliteHpMul = elite == EliteModifier.Bulwark ? 2.4f : (elite != EliteModifier.None ? 1.65f : 1f);
            e.HpScale = hpScale;
            e.MaxHp = def.BaseHp * hpScale * eliteHpMul;
            e.Hp = e.MaxHp;
            float baseShieldMax = def.BaseShieldRatio > 0f ? e.MaxHp * def.BaseShieldRatio : 0f;
            float eliteBonusShield = elite == EliteModifier.Shielded ? e.MaxHp * 0.45f : 0f;
            e.Shield = baseShieldMax + eliteBonusShield;
            // Any elite deals 25% more damage than the scale passed in.
            e.DamageScale = dmgScale * (elite != EliteModifier.None ? 1.25f : 1f);
            // Blocks attacks for the first 0.5 s after spawning, so a fresh spawn cannot strike at
            // once.
            e.AttackCdRemaining = 0.5f;
            e.WindupRemaining = 0f;
            e.FearRemaining = 0f;
            e.StunRemaining = 0f;
            e.WallSlamCooldown = 0f;
            // Even ids get +1 and odd ids -1. The sign mirrors the flow rotation, the flank angle
            // and the double-dash turn, so neighbouring spawns split to opposite sides.
            e.FlankSign = (e.Id % 2 == 0) ? 1f : -1f;
            // Each id steps the ring slot by about 2.40 rad, taken modulo 2 pi. Id 1 gives 2.40,
            // id 2 gives 4.80, and id 3 wraps to about 0.92. Consecutive spawns therefore land far
            // apart around the player.
            e.SurroundSlotAngle = (e.Id * 2.39996313f) % (Mathf.PI * 2f);
            e.RevealRemaining = 0f;
            e.StuckCheckPos = e.Position;
            e.StuckTimer = 0f;
            e.RoamElapsed = 0f;
            e.IsStealthPatrolling = false;
            e.StealthPatrolPauseRemaining = 0f;
            // Every third moving non-boss enemy that spawns far from the last flow goal starts in Roam; all others Hunt.
            bool tierIsBoss = def.IsBossTier;
            bool allowRoam = !tierIsBoss && def.MoveSpeed > 0.1f && (e.Id % 3 == 0);
            // The 100000 test separates a real flow goal from the 1e6 sentinel left by
            // construction or ClearAll, so no Roam is seeded before the first flow rebuild. Only
            // spawns more than 36 units from that goal qualify.
            bool seedRoam = allowRoam && _flowField != null && _lastFlowGoal.x < 100000f &&
                            (e.Position - _lastFlowGoal).sqrMagnitude > 36f * 36f;
            e.MacroMode = seedRoam ? EnemyMacroMode.Roam : EnemyMacroMode.Hunt;
            // Hunters keep their own position as a placeholder target. Roamers get a reachable
            // point 14 to 28 units away.
            e.PatrolTarget = seedRoam ? PickPatrolTarget(e.Position) : e.Position;

            e.SlowRemaining = 0f;
            e.PostFearSlowDuration = 0f;
            e.GloomRemaining = 0f;
            e.HitFlashRemaining = 0f;
            e.BossPatternIndex = 0;
            e.ActionState = EnemyActionState.None;
            e.ActionRemaining = 0f;
            e.ActionDuration = 0f;
            e.ActionTickTimer = 0f;
            e.ActionStartPos = e.Position;
            e.ActionTargetPos = e.Position;
            e.ActionDir = Vector2.down;
            e.ActionParam = 0f;
            e.ActionWidth = 0f;
            e.ActionSubStep = 0;
            e.ActionHitPlayer = false;
            e.IsBurrowed = false;
            e.BurrowFleeTimer = 0f;
            e.LeapProgress = 0f;
            e.MoveSpeedCurrent = 0f;
            _active.Add(e);
            _byId[e.Id] = e;
            // Fires after the agent is in _active and _byId, so a handler can already look it up
            // with GetEnemy.
            OnEnemySpawned?.Invoke(e);
            return e.Id;
        }

        /// <summary>
        /// Step calls this twice per frame. FlushDeaths also calls it before chain-dread slams.
        /// Agents that are dead or marked for death are left out, so area queries cannot pick them.
        /// </summary>
        public void RebuildSpatialGrid()
        {
            _grid.Clear();
            for (int i = 0; i < _active.Count; i++)
            {
                EnemySimAgent e = _active[i];
                if (e.Alive && !e.MarkedForDeath)
                    _grid.Insert(e.Id, e.Position);
            }
        }

        /// <summary>
        /// Reuses a cleared list when one is pooled, and otherwise allocates one with capacity 64.
        /// </summary>
        private List<int> RentQueryBuf()
        {
            return _queryBufPool.Count > 0 ? _queryBufPool.Pop() : new List<int>(64);
        }

        /// <summary>
        /// Clears the list before pooling, so the next renter starts empty.
        /// </summary>
        private void ReturnQueryBuf(List<int> buf)
        {
            buf.Clear();
            _queryBufPool.Push(buf);
        }

        /// <summary>
        /// Returns -1 when nothing qualifies, with enemyPos left equal to pos. Only enemies
        /// strictly inside maxRange count. Each candidate must beat the current best distance
        /// before the line-of-sight and fog checks run, so those costlier tests happen only for
        /// enemies that could win.
        /// </summary>
        public int FindNearestEnemyId(Vector2 pos, float maxRange, out Vector2 enemyPos,
            bool requireLos = false, RiftFogOfWar fow = null)
        {
            List<int> buf = RentQueryBuf();
            int n = _grid.QueryRadius(pos, maxRange, buf);
            int bestId = -1;
            float bestSqr = maxRange * maxRange;
            enemyPos = pos;
            for (int i = 0; i < n; i++)
            {
                int id = buf[i];
                if (!_byId.TryGetValue(id, out EnemySimAgent e) || !e.Alive || e.MarkedForDeath) continue;
                float d = (e.Position - pos).sqrMagnitude;
                if (d >= bestSqr) continue;
                    // When requireLos is set but there is no map, this check is skipped and every
                    // enemy counts as visible.
                    if (requireLos && _map != null && !_map.HasLineOfSight(pos, e.Position)) continue;
                    if (fow != null && !fow.IsWorldPosVisible(e.Position, e.RevealRemaining)) continue;
                bestSqr = d; bestId = id; enemyPos = e.Position;
            }
            ReturnQueryBuf(buf);
            return bestId;
        }

        /// <summary>
        /// Moves each enemy toward the center by up to pullStep, scaled by 1 - 0.65 x
        /// KnockbackResistance. Bosses, stationary burrowers and enemies behind walls are skipped.
        /// Enemies within 0.6 are left alone, and the step stops 0.5 short of the center. Example:
        /// resistance 1 and pullStep 2 give a step of 0.7; at distance 1.0 the step is capped at
        /// 0.5.
        /// </summary>
        public void PullTowards(Vector2 center, float radius, float pullStep)
        {
            List<int> buf = RentQueryBuf();
            int n = _grid.QueryRadius(center, radius, buf);
            for (int i = 0; i < n; i++)
            {
                if (!_byId.TryGetValue(buf[i], out EnemySimAgent e) || !e.Alive) continue;
                    if (e.Def.IsBoss || e.Def.Steering == EnemySteeringStyle.StationaryBurrower) continue;
                if (_map != null && !_map.HasLineOfSight(center, e.Position)) continue;
                Vector2 toCenter = center - e.Position;
                float dist = toCenter.magnitude;
                if (dist <= 0.6f) continue;
                float resist = 1f - e.Def.KnockbackResistance * 0.65f;
                e.Position += (toCenter / dist) * Mathf.Min(pullStep * resist, dist - 0.5f);
                if (_map != null) e.Position = _map.ClampAndResolveObstacles(e.Position, e.Def.Radius);
            }
            ReturnQueryBuf(buf);
        }

        /// <summary>
        /// Hits start at hop index 0. Each damaged id is added to excludeIds when a set is given,
        /// so a caller can pass the same set to later calls and no enemy is hit twice.
        /// </summary>
        public int DamageInRadius(Vector2 center, float radius, DamagePayload payload, HashSet<int> excludeIds = null)
        {
            return DamageInRadiusInternal(center, radius, payload, excludeIds, 0);
        }

        /// <summary>
        /// Gloom set here lasts at least 6 s and reveals the enemy for 1.2 s. OnGloomApplied fires
        /// only for enemies that had no gloom left. No damage is dealt, so the damage depth and
        /// death flush are not involved.
        /// </summary>
        public int ApplyGloomInRadius(Vector2 center, float radius)
        {
            List<int> buf = RentQueryBuf();
            int n = _grid.QueryRadius(center, radius, buf);
            int applied = 0;
            try
            {
            for (int i = 0; i < n; i++)
            {
                if (!_byId.TryGetValue(buf[i], out EnemySimAgent e) || !e.Alive || e.MarkedForDeath) continue;
                if (_map != null && !_map.HasLineOfSight(center, e.Position)) continue;
                bool firstGloom = e.GloomRemaining <= 0.01f;
                e.GloomRemaining = Mathf.Max(e.GloomRemaining, 6f);
                e.RevealRemaining = Mathf.Max(e.RevealRemaining, 1.2f);
                if (firstGloom) OnGloomApplied?.Invoke();
                applied++;
            }
            }
            finally { ReturnQueryBuf(buf); }
            return applied;
        }

        private int DamageInRadiusInternal(Vector2 center, float radius, DamagePayload payload, HashSet<int> excludeIds, int gloomHopIndex)
        {
            List<int> buf = RentQueryBuf();
            int n = _grid.QueryRadius(center, radius, buf);
            int hits = 0;
            // Raising the depth before the loop holds back FlushDeaths while this query's agents
            // are still being iterated.
            _damageDepth++;
            // Recorded before any hit, so deaths from this call see the chain-dread flag when they
            // are flushed.
            if (payload.ChainDreadActive)
            {
                _pendingChainDread = true;
                if (payload.ChainDreadMaxCap > _pendingChainDreadCap) _pendingChainDreadCap = payload.ChainDreadMaxCap;
            }
            try
            {
            for (int i = 0; i < n; i++)
            {
                int id = buf[i];
                if (excludeIds != null && excludeIds.Contains(id)) continue;
                if (!_byId.TryGetValue(id, out EnemySimAgent e) || !e.Alive || e.MarkedForDeath) continue;
                if (_map != null && !_map.HasLineOfSight(center, e.Position)) continue;
                ApplyDamageToAgent(e, payload, center, gloomHopIndex);
                excludeIds?.Add(id);
                hits++;
            }
            }
            finally
            {
                ReturnQueryBuf(buf);
                _damageDepth--;
                if (_damageDepth == 0) FlushDeaths();
            }
            return hits;
        }

        /// <summary>
        /// Uses payload.KnockbackOrigin as the hit origin, which also sets the fallback hit
        /// direction when the payload has no knockback.
        /// </summary>
        public bool DamageSingle(int enemyId, DamagePayload payload)
        {
            return DamageSingleInternal(enemyId, payload, payload.KnockbackOrigin, 0);
        }

        private bool DamageSingleInternal(int enemyId, DamagePayload payload, Vector2 origin, int gloomHopIndex)
        {
            // Returns false with no side effects when the id is unknown, dead or already marked,
            // so no depth change or flush happens.
            if (!_byId.TryGetValue(enemyId, out EnemySimAgent e) || !e.Alive || e.MarkedForDeath) return false;
            _damageDepth++;
            if (payload.ChainDreadActive)
            {
                _pendingChainDread = true;
                if (payload.ChainDreadMaxCap > _pendingChainDreadCap) _pendingChainDreadCap = payload.ChainDreadMaxCap;
            }
            try { ApplyDamageToAgent(e, payload, origin, gloomHopIndex); }
            finally
            {
                _damageDepth--;
                if (_damageDepth == 0) FlushDeaths();
            }
            return true;
        }

        /// <summary>
        /// Clears only the action state, burrow and leap progress. Callers that also want to drop a
        /// pending attack zero WindupRemaining themselves.
        /// </summary>
        private void CancelActiveAction(EnemySimAgent e)
        {
            e.ActionState = EnemyActionState.None;
            e.ActionRemaining = 0f;
            e.IsBurrowed = false;
            e.LeapProgress = 0f;
        }

        /// <summary>
        /// Multipliers apply in a fixed order: gloom detonation, bonus vs feared, bonus vs low HP
        /// or shield, crit, magic pen, damage reduction, burrow. Example: 100 damage on a gloomed
        /// target with DR 0.3 and MagicPen 10 becomes 132, then 135.96 after the 3% pen bonus. The
        /// DR of 0.3 - 0.08 = 0.22 is halved for the detonation to 0.11, giving about 121.
        /// </summary>
        private void ApplyDamageToAgent(EnemySimAgent e, DamagePayload payload, Vector2 hitOrigin, int gloomHopIndex)
        {
            float amount = payload.Damage;
            bool detonatedGloom = false;
            bool crit = false;
            // Prefers the knockback origin for the hit direction. A zero-length offset keeps the
            // previous LastHitDir.
            Vector2 toEnemy = e.Position - (payload.Knockback ? payload.KnockbackOrigin : hitOrigin);
            if (toEnemy.sqrMagnitude > 0.0001f) e.LastHitDir = toEnemy.normalized;

            // Any non-true hit on a gloomed enemy consumes the gloom for 1.32x damage. True
            // damage, such as wall slams, never detonates gloom.
            if (e.GloomRemaining > 0f && !payload.IsTrueDamage)
            {
                detonatedGloom = true;
                e.GloomRemaining = 0f;
                amount *= 1.32f;
                OnGloomDetonatedHop?.Invoke(gloomHopIndex);
                OnGloomDetonated?.Invoke();
                // The chain carries 30% of the amount right after the 1.32x step, before the other
                // multipliers. 100 base damage queues a 39.6 chain. The hop-limit and bucket
                // checks can drop the chain while the detonation bonus still applies.
                if (gloomHopIndex < MaxGloomChainHops && _gloomChainPopBucket < MaxGloomChainPopsPerSec)
                {
                    _gloomChainPopBucket += 1f;
                    _pendingGloomChains.Add(new PendingGloomChain
                    {
                        SourcePos = e.Position,
                        Radius = GloomChainRadius,
                        Damage = amount * 0.3f,
                        HopIndex = gloomHopIndex + 1,
                        DelayRemaining = GloomChainDelay
                    });
                }
            }

            if (payload.BonusVsFeared > 0f && e.FearRemaining > 0f && !payload.IsTrueDamage)
                amount *= 1f + payload.BonusVsFeared;
            // The low-HP test uses HP below 40% of MaxHp, with MaxHp floored at 1 for the ratio.
            // Any remaining shield also qualifies.
            if (payload.BonusVsLowHpOrShield > 0f && !payload.IsTrueDamage && (e.Shield > 0f || e.Hp / Mathf.Max(1f, e.MaxHp) < 0.4f))
                amount *= 1f + payload.BonusVsLowHpOrShield;
            // This check does not look at IsTrueDamage, so true damage can also crit below 35% HP.
            if (payload.ShadowflameCrit && e.Hp / Mathf.Max(1f, e.MaxHp) < 0.35f)
            {
                crit = true;
                amount *= 1.2f;
            }

            if (!payload.IsTrueDamage)
            {
                // Damage reduction from the definition is clamped to 0 to 0.5 before penetration.
                float dr = Mathf.Clamp(e.Def.DamageReduction, 0f, 0.5f);
                if (payload.MagicPen > 0f)
                {
                    // Each point of MagicPen removes 0.008 of reduction and adds 0.003 damage. Ten
                    // pen turns DR 0.3 into 0.22 and adds 3%. The damage bonus stops growing at 50
                    // pen, where it reaches 15%.
                    float penReduce = payload.MagicPen * 0.008f;
                    dr = Mathf.Max(0f, dr - penReduce);
                    // Magic pen also adds a small bonus to the damage itself, capped at 15%.
                    float passBonus = Mathf.Min(0.15f, payload.MagicPen * 0.003f);
                    amount *= (1f + passBonus);
                }
                if (dr > 0f)
                {
                    // A hit that detonated gloom suffers only half of the remaining reduction.
                    float drApplied = detonatedGloom ? dr * 0.5f : dr;
                    amount *= 1f - drApplied;
                }
                if (e.IsBurrowed) amount *= 0.35f; // burrowed enemies take only 35% damage
            }

            // Runs after the detonation check, so one hit can detonate gloom and then reapply a
            // fresh 6 s. Because detonation just zeroed the timer, OnGloomApplied fires again.
            if (payload.AppliesGloom)
            {
                bool firstGloom = e.GloomRemaining <= 0.01f;
                e.GloomRemaining = 6f;
                if (firstGloom) OnGloomApplied?.Invoke();
            }

            if (payload.TriggersFear)
            {
                // Fear lasts 0.55 s on bosses, 0.85 s on mini-bosses and 1.25 s otherwise. It also
                // drops any windup and cancels the current action.
                e.FearRemaining = e.Def.IsBoss ? 0.55f : (e.Def.IsMiniBoss ? 0.85f : 1.25f);
                // The post-fear slow is only stored here. Step turns it into SlowRemaining when
                // the fear runs out.
                if (payload.TerrorPostFearSlow > 0f) e.PostFearSlowDuration = Mathf.Max(e.PostFearSlowDuration, payload.TerrorPostFearSlow);
                e.WindupRemaining = 0f;
                CancelActiveAction(e);
            }

            // A payload with no positive SlowDuration slows for 1.6 s. An existing longer slow is
            // kept.
            if (payload.ApplySlow)
                e.SlowRemaining = Mathf.Max(e.SlowRemaining, payload.SlowDuration > 0f ? payload.SlowDuration : 1.6f);

            // Stationary burrowers ignore knockback entirely.
            if (payload.Knockback && e.Def.Steering != EnemySteeringStyle.StationaryBurrower)
            {
                // Bosses only react to heavy knockback; mini-bosses and normal enemies scale by knockback resistance.
                float kbTransfer;
                // kbTransfer is the fraction of KnockbackForce that gets through.
                // Bosses get none unless the hit is heavy (0.55). A normal enemy with
                // KnockbackResistance 0.5 gets 0.8 from a heavy hit and 0.5 from a light one.
                if (e.Def.IsBoss)
                    kbTransfer = payload.HeavyKnockback ? 0.55f : 0f;
                else if (e.Def.IsMiniBoss)
                    kbTransfer = payload.HeavyKnockback ? 0.85f : Mathf.Clamp(1f - e.Def.KnockbackResistance, 0.25f, 1f);
                else
                    kbTransfer = payload.HeavyKnockback ? Mathf.Clamp(1f - e.Def.KnockbackResistance * 0.4f, 0.55f, 1f)
                                                      : Mathf.Clamp01(1f - e.Def.KnockbackResistance);
                if (kbTransfer > 0f)
                {
                    Vector2 push = e.Position - payload.KnockbackOrigin;
                    push = push.sqrMagnitude > 0.001f ? push.normalized : Vector2.right;
                    // Adds to the existing knockback velocity, so repeated hits stack speed. Step
                    // decays it at 26 units per second squared.
                    e.KnockbackVel += push * (payload.KnockbackForce * kbTransfer);
                    e.LastHitDir = push;
                }
            }

            e.HitFlashRemaining = 0.11f;
            e.RevealRemaining = Mathf.Max(e.RevealRemaining, 1.2f);
            // Any hit reveals the enemy for at least 1.2 s and pulls a roaming enemy into Hunt.
            e.MacroMode = EnemyMacroMode.Hunt;

            float remaining = amount;
            // Shield soaks non-true damage before HP, and true damage skips the shield. Example:
            // shield 30 and amount 50 break the shield, fire OnEnemyShieldBroken, and take 20 from
            // HP.
            if (!payload.IsTrueDamage && e.Shield > 0f)
            {
                float beforeShield = e.Shield;
                float absorbed = Mathf.Min(e.Shield, remaining);
                e.Shield -= absorbed;
                remaining -= absorbed;
                // Values of 0.001 or below count as broken and are snapped to zero, so float
                // leftovers do not keep a sliver of shield alive.
                if (beforeShield > 0f && e.Shield <= 0.001f)
                {
                    e.Shield = 0f;
                    OnEnemyShieldBroken?.Invoke(e);
                }
            }
            e.Hp -= remaining;
            bool killed = e.Hp <= 0f;
            // MarkedForDeath stops an agent from being queued twice when several hits land before
            // a flush. HP may go below zero.
            if (killed && !e.MarkedForDeath)
            {
                e.MarkedForDeath = true;
                _deathQueue.Add(e);
            }

            // FinalDamage is the amount after all multipliers but before shield absorption. Killed
            // is true on every further hit that lands while the agent is still marked and awaiting
            // flush.
            OnEnemyDamaged?.Invoke(new EnemyHitResult
            {
                EnemyId = e.Id,
                Position = e.Position,
                FinalDamage = amount,
                DetonatedGloom = detonatedGloom,
                WasBasicAttack = payload.IsBasicAttack,
                WasCrit = crit,
                Killed = killed
            });
        }

        private void FlushDeaths()
        {
            // Returns at once when already flushing or when nothing is queued. The outer loop
            // handles deaths queued by nested calls.
            if (_isFlushingDeaths || _deathQueue.Count == 0) return;
            _isFlushingDeaths = true;
            try
            {
                while (_deathQueue.Count > 0)
                {
                    // The chain-dread flags are read and cleared per batch. Slams started by this
                    // batch send ChainDreadActive false, so they never re-arm chain dread for the
                    // deaths they cause.
                    bool chainDreadActive = _pendingChainDread;
                    float cap = _pendingChainDreadCap > 0f ? _pendingChainDreadCap : 220f;
                    _pendingChainDread = false;
                    _pendingChainDreadCap = 0f;
                    // Copies the queue because slam damage later in this iteration appends new
                    // deaths to _deathQueue, and the while loop picks those up as the next batch.
                    var batch = new List<EnemySimAgent>(_deathQueue);
                    _deathQueue.Clear();
                    var chainDreadSlams = new List<(Vector2, float)>(8);
                    var splitSpawns = new List<PendingSplitSpawn>(8);
                    for (int i = 0; i < batch.Count; i++)
                    {
                        EnemySimAgent e = batch[i];
                        if (!e.Alive) continue;
                        // Fear and gloom are captured before CancelActiveAction and the death
                        // event, so rewards and chain dread see the state at the moment of death.
                        bool wasFear = e.FearRemaining > 0f;
                        bool wasGloom = e.GloomRemaining > 0f;
                        e.Alive = false;
                        CancelActiveAction(e);
                        // Removing the id here makes every later lookup, area-damage check and
                        // GetEnemy call ignore this agent.
                        _byId.Remove(e.Id);
                        // Feared victims under chain dread queue a slam of 24% of their MaxHp,
                        // capped. A 500-HP victim gives 120. A 2000-HP victim gives 480, which the
                        // default cap cuts to 220.
                        if (chainDreadActive && wasFear) chainDreadSlams.Add((e.Position, Mathf.Min(e.MaxHp * 0.24f, cap)));
                        if (e.Def.SplitOnDeathCount > 0)
                        {
                            splitSpawns.Add(new PendingSplitSpawn
                            {
                                Origin = e.Position,
                                Archetype = e.Def.SplitOnDeathArchetype,
                                Count = e.Def.SplitOnDeathCount,
                                HpScale = e.HpScale,
                                DamageScale = e.DamageScale
                            });
                        }
                        OnEnemyDied?.Invoke(new EnemyDeathEvent
                        {
                            EnemyId = e.Id,
                            Archetype = e.Def.Id,
                            Position = e.Position,
                            KillingBlowDir = e.LastHitDir,
                            GoldReward = e.Def.GoldReward + (e.Elite != EliteModifier.None ? 5 : 0),
                            XpReward = e.Def.XpReward + (e.Elite != EliteModifier.None ? 8 : 0),
                            WasFeared = wasFear,
                            WasGloomed = wasGloom,
                            IsElite = e.Elite != EliteModifier.None,
                            IsMiniBoss = e.Def.IsMiniBoss,
                            IsBoss = e.Def.IsBoss,
                            IsVolatileElite = e.Elite == EliteModifier.Volatile,
                            Theme = e.Def.Theme
                        });
                    }
                    // Walks backward so RemoveAt does not skip entries, moving every non-alive
                    // agent to the pool.
                    for (int i = _active.Count - 1; i >= 0; i--)
                    {
                        if (!_active[i].Alive)
                        {
                            _pool.Push(_active[i]);
                            _active.RemoveAt(i);
                        }
                    }

                    for (int s = 0; s < splitSpawns.Count; s++)
                    {
                        PendingSplitSpawn split = splitSpawns[s];
                        // A fresh definition is created for each split group, and all children of
                        // that group share it.
                        EnemyArchetypeDefinition splitDef = EnemyArchetypeDefinition.CreatePreset(split.Archetype);
                        for (int i = 0; i < split.Count; i++)
                        {
                            // Evenly spread in a ring around the origin.
                            float angle = ((float)i / Mathf.Max(1, split.Count)) * Mathf.PI * 2f + 0.5f;
                            Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 1.15f;
                            Vector2 desired = split.Origin + offset;
                            Vector2 clamped = _map != null ? _map.ClampSpellTargetBeforeWall(split.Origin, desired, splitDef.Radius) : desired;
                            // Splits pass bypassCap true, so they spawn even at MaxSimultaneous.
                            // They never inherit the elite modifier, but they keep the parent's
                            // final damage scale, elite bonus included.
                            SpawnEnemy(splitDef, clamped, EliteModifier.None, split.HpScale, split.DamageScale, true);
                        }
                    }

                    if (chainDreadSlams.Count > 0)
                    {
                        // The rebuild drops the agents just killed and adds fresh splits, so each
                        // slam queries current positions. Slams run at hop index 1 and apply
                        // gloom, so they can detonate gloom and start chains of their own.
                        RebuildSpatialGrid();
                        for (int s = 0; s < chainDreadSlams.Count; s++)
                        {
                            (Vector2 pos, float dmg) = chainDreadSlams[s];
                            DamageInRadiusInternal(pos, 3.6f,
                                new DamagePayload { Damage = dmg, AppliesGloom = true, TriggersFear = false, ChainDreadActive = false },
                                null, 1);
                        }
                    }
                }
            }
            finally { _isFlushingDeaths = false; }
        }

        /// <summary>
        /// Call order within a frame matters. The chain bucket and stealth timer tick first. Chains
        /// and hazards resolve against a fresh grid. The grid is rebuilt again because chain kills
        /// changed the population. Then agents act, and wall slams damage last.
        /// </summary>
        public void Step(float dt, Vector2 playerPos, Vector2 playerVel = default)
        {
            // A bucket of 10 after a burst drains by 1 in a 0.1 s frame, which lets exactly one
            // more chain through.
            if (_gloomChainPopBucket > 0f) _gloomChainPopBucket = Mathf.Max(0f, _gloomChainPopBucket - MaxGloomChainPopsPerSec * dt);
            if (PlayerStealthRevealRemaining > 0f) PlayerStealthRevealRemaining = Mathf.Max(0f, PlayerStealthRevealRemaining - dt);
            // Hidden needs both brush cover and an expired reveal timer. Per-agent checks below
            // also require a different brush and more than 5.4 units of distance.
            bool playerHidden = PlayerBrushId != 0 && PlayerStealthRevealRemaining <= 0f;
            RebuildSpatialGrid();
            TickGloomChains(dt);
            TickHazardZones(dt, playerPos);
            RebuildSpatialGrid();
            _pendingWallSlams.Clear();

            if (_flowField != null)
            {
                _flowRebuildTimer -= dt;
                // Rebuild only when the player moved away from the last baked goal, or on the safety timer.
                bool goalChanged = (playerPos - _lastFlowGoal).sqrMagnitude >= (1.8f * 1.8f);
                if (!_flowField.HasBuilt || goalChanged || _flowRebuildTimer <= 0f)
                {
                    _flowRebuildTimer = 0.25f; // safety 250ms when not moving
                    _lastFlowGoal = playerPos;
                    // Congestion is cleared and re-added from live agents just before each
                    // rebuild, so the new field reflects current crowding.
                    _flowField.ClearCongestion();
                    for (int a = 0; a < _active.Count; a++)
                    {
                        if (!_active[a].Alive || _active[a].MarkedForDeath) continue;
                        _flowField.AddAgentCongestion(_active[a].Position);
                    }
                    _flowField.Rebuild(playerPos, 124f);
                }
            }

            // Agents act strictly in list order. An attack earlier in the loop affects later
            // agents only through shared state such as hazard zones.
            for (int i = 0; i < _active.Count; i++)
            {
                EnemySimAgent e = _active[i];
                if (!e.Alive) continue;
                Vector2 stepStart = e.Position;

                // Status timers count down before any decision this frame and are clamped at zero.
                if (e.HitFlashRemaining > 0f) e.HitFlashRemaining = Mathf.Max(0f, e.HitFlashRemaining - dt);
                if (e.GloomRemaining > 0f) e.GloomRemaining = Mathf.Max(0f, e.GloomRemaining - dt);
                if (e.SlowRemaining > 0f) e.SlowRemaining = Mathf.Max(0f, e.SlowRemaining - dt);
                if (e.AttackCdRemaining > 0f) e.AttackCdRemaining = Mathf.Max(0f, e.AttackCdRemaining - dt);
                if (e.WallSlamCooldown > 0f) e.WallSlamCooldown = Mathf.Max(0f, e.WallSlamCooldown - dt);
                if (e.RevealRemaining > 0f) e.RevealRemaining = Mathf.Max(0f, e.RevealRemaining - dt);

                Vector2 toPlayer = playerPos - e.Position;
                float distToPlayer = toPlayer.magnitude;
                Vector2 dirToPlayer = distToPlayer > 0.001f ? toPlayer / distToPlayer : Vector2.right;

                // Enemies left far behind the player are relocated to a spawn portal near the player and set back to Hunt.
                if (EnableRelocation && _map != null && _map.NavGrid != null && _map.NavGrid.IsValid
                    && e.Def.Steering != EnemySteeringStyle.StationaryBurrower)
                {
                    // Bosses relocate beyond 115 units and others beyond 85, but never mid-windup
                    // or mid-action. The relocated enemy drops its knockback and resets stuck
                    // tracking.
                    float relocateFar = e.Def.IsBossTier ? 115f : 85f;
                    if (distToPlayer > relocateFar && e.WindupRemaining <= 0f && e.ActionState == EnemyActionState.None)
                    {
                        Vector2 relocateTo = PickRelocationPosition(playerPos, e.Def.Radius);
                        e.Position = relocateTo;
                        e.KnockbackVel = Vector2.zero;
                        e.MacroMode = EnemyMacroMode.Hunt;
                        e.StuckCheckPos = relocateTo;
                        e.StuckTimer = 0f;
                        // refresh local vectors so the rest of the frame uses new position
                        toPlayer = playerPos - e.Position;
                        distToPlayer = toPlayer.magnitude;
                        dirToPlayer = distToPlayer > 0.001f ? toPlayer / distToPlayer : Vector2.right;
                    }
                }

                // Hasted gives 1.32x speed and slow gives 0.72x. Both together give about 0.95x.
                float speedMul = (e.Elite == EliteModifier.Hasted ? 1.32f : 1f) * (e.SlowRemaining > 0f ? 0.72f : 1f);
                float speed = e.Def.MoveSpeed * speedMul;

                // Measured before this frame's decay. The heavy-displacement branch and the
                // wall-slam threshold both use this pre-decay speed.
                float kbMag = e.KnockbackVel.magnitude;
                bool hadWallSlam = false;
                Vector2 wallSlamNormal = Vector2.zero;
                if (kbMag > 0.05f)
                {
                    Vector2 prev = e.Position;
                    Vector2 next = prev + e.KnockbackVel * dt;
                    // A knockback step that would cross a wall stops at the hit point, pushed out
                    // by radius plus 0.12. The normal is kept for the slam check after clamping.
                    if (_map != null && _map.RaycastWall(prev, next, out Vector2 hit, out Vector2 normal))
                    {
                        hadWallSlam = true;
                        wallSlamNormal = normal;
                        e.Position = hit + normal * (e.Def.Radius + 0.12f);
                    }
                    else
                    {
                        e.Position = next;
                    }
                    // Decays by 26 units per second squared, so 13 units per second of knockback
                    // dies out after 0.5 s.
                    e.KnockbackVel = Vector2.MoveTowards(e.KnockbackVel, Vector2.zero, dt * 26f);
                }

                // Only one behaviour runs per frame, in priority order: stun, heavy knockback,
                // fear, active action, windup, burrower logic, normal steering. A stunned enemy
                // cannot start or continue anything.
                if (e.StunRemaining > 0f)
                {
                    e.StunRemaining = Mathf.Max(0f, e.StunRemaining - dt);
                    e.WindupRemaining = 0f;
                    CancelActiveAction(e);
                }
                else if (kbMag >= 4f)
                {
                    // Heavy displacement cancels actions and windups unless burrowed.
                    if (!e.IsBurrowed) 
                    {
                        // Knockback of 4 units per second or more interrupts windups and actions,
                        // except while burrowed.
                        CancelActiveAction(e);
                        e.WindupRemaining = 0f;
                    }
                }
                else if (e.FearRemaining > 0f)
                {
                    e.FearRemaining = Mathf.Max(0f, e.FearRemaining - dt);
                    // When fear ends, the stored post-fear slow becomes an active slow once and is
                    // then cleared.
                    if (e.FearRemaining <= 0f && e.PostFearSlowDuration > 0f)
                    {
                        e.SlowRemaining = Mathf.Max(e.SlowRemaining, e.PostFearSlowDuration);
                        e.PostFearSlowDuration = 0f;
                    }
                    // Feared enemies move away from the player at 75% speed
                    if (e.Def.Steering != EnemySteeringStyle.StationaryBurrower)
                    {
                        // Fleeing uses 75% of current speed, on top of any knockback motion
                        // applied earlier this frame.
                        Vector2 awayDir = -dirToPlayer;
                        e.Facing = awayDir;
                        e.Position += awayDir * (speed * 0.75f * dt);
                    }
                }
                // Action state machine handling (dash, leap, channel, burrow)
                else if (e.ActionState != EnemyActionState.None)
                {
                    StepActiveAction(e, dt, playerPos, playerVel);
                }
                else if (e.WindupRemaining > 0f)
                {
                    byte eBrush = _map != null ? _map.GetBrushId(e.Position) : (byte)0;
                    // Non-boss enemies abort their windup when the player hides in another brush out of reveal range.
                    bool shouldAbort = playerHidden && eBrush != PlayerBrushId && distToPlayer > BrushProximityRevealRadius && !e.Def.IsBossTier;
                    if (shouldAbort)
                    {
                        e.WindupRemaining = 0f;
                        e.IsStealthPatrolling = true;
                        e.PatrolTarget = PickPatrolTarget(e.Position);
                    }
                    else
                    {
                        // The attack resolves on the frame the windup crosses zero. Its direction
                        // comes from the target stored at windup start.
                        e.WindupRemaining -= dt;
                        if (e.WindupRemaining <= 0f)
                        {
                            ExecuteEnemyAttack(e, playerPos, playerVel);
                        }
                    }
                }
                else if (e.Def.Steering == EnemySteeringStyle.StationaryBurrower)
                {
                    // Stationary burrower: reburrows elsewhere when the player stays far away, otherwise attacks in range.
                    e.Facing = dirToPlayer;
                    // After 2.5 s in total beyond 34 units, the burrower tunnels to a new spot.
                    // Closer frames drain the timer again rather than resetting it.
                    if (distToPlayer > 34f)
                    {
                        e.BurrowFleeTimer += dt;
                        if (e.BurrowFleeTimer >= 2.5f)
                        {
                            e.BurrowFleeTimer = 0f;
                            StartBaronReburrow(e, playerPos);
                        }
                    }
                    else
                    {
                        e.BurrowFleeTimer = Mathf.Max(0f, e.BurrowFleeTimer - dt);
                        // The burrower attacks only with line of sight, within attack range and
                        // off cooldown. Otherwise it just turns toward the player.
                        if (_map == null || _map.HasLineOfSight(e.Position, playerPos))
                        {
                            if (distToPlayer <= e.Def.AttackRange && e.AttackCdRemaining <= 0f)
                            {
                                BeginEnemyAttack(e, playerPos, playerVel);
                            }
                        }
                    }
                }
                else
                {
                    byte eBrush = _map != null ? _map.GetBrushId(e.Position) : (byte)0;
                    // Same hidden test as for windups but without the boss exemption, so every
                    // tier loses track of a hidden player here.
                    bool playerHiddenFromThis = playerHidden && (eBrush != PlayerBrushId) && distToPlayer > BrushProximityRevealRadius;

                    if (playerHiddenFromThis)
                    {
                        // Player hidden in another brush: hover around a nearby patrol point with short pauses.
                        if (!e.IsStealthPatrolling)
                        {
                            // A patrol target is picked only when patrolling starts, not every
                            // frame.
                            e.IsStealthPatrolling = true;
                            e.StealthPatrolPauseRemaining = 0f;
                            e.PatrolTarget = PickPatrolTarget(e.Position);
                        }

                        if (e.StealthPatrolPauseRemaining > 0f)
                        {
                            e.StealthPatrolPauseRemaining -= dt;
                            if (e.StealthPatrolPauseRemaining <= 0f) e.PatrolTarget = PickPatrolTarget(e.Position);
                        }
                        else
                        {
                            Vector2 diff = e.PatrolTarget - e.Position;
                            if (diff.sqrMagnitude < 3.5f || (_map != null && !_map.HasLineOfSight(e.Position, e.PatrolTarget)))
                            {
                                // Pauses last 0.85 to 2.0 s once the target is within about 1.87
                                // units or out of sight. A new target is picked when the pause
                                // ends.
                                e.StealthPatrolPauseRemaining = 0.85f + (float)_aiRng.NextDouble() * 1.15f; // short pause
                            }
                            else
                            {
                                // Slow patrol with separation to prevent balling up.
                                Vector2 sep = ComputeNeighborSeparation(e);
                                // Separation is capped at 0.9 and weighted 0.65, and patrol speed
                                // is 44%, so searching enemies drift apart without clumping.
                                if (sep.sqrMagnitude > 0.81f) sep = sep.normalized * 0.9f;
                                Vector2 steer = (diff.normalized + sep * 0.65f);
                                if (steer.sqrMagnitude > 0.001f) steer.Normalize();
                                e.Facing = steer;
                                e.Position += steer * (speed * 0.44f * dt);
                            }
                        }
                        // no attack while hidden from this brush
                    }
                    else
                    {
                        e.IsStealthPatrolling = false;

                        // Roaming enemies switch to Hunt when close, after a timeout, when the wave is nearly drained, or once revealed.
                        if (e.MacroMode == EnemyMacroMode.Roam)
                        {
                            e.RoamElapsed += dt;
                            // A roamer turns to Hunt within 34 units, after 8 s of roaming, when
                            // 12 or fewer wave enemies remain, or while revealed by a hit or an
                            // action.
                            bool forceHuntState = distToPlayer <= 34f || e.RoamElapsed >= 8f ||
                                WaveRemainingCount <= 12 || e.RevealRemaining > 0f;
                            if (forceHuntState) e.MacroMode = EnemyMacroMode.Hunt;
                        }

                        bool canAttackReliable = _map == null || _map.HasLineOfSight(e.Position, playerPos);

                        // Ranged kiters that are too close back off instead of attacking.
                        bool kiterTooClose = (e.Def.Steering == EnemySteeringStyle.RangedKite && distToPlayer < 6f) && canAttackReliable;
                        bool isRoaming = e.MacroMode == EnemyMacroMode.Roam;

                        // Attacks start only in Hunt, with line of sight, within AttackRange and
                        // off cooldown. Otherwise the enemy moves.
                        if (e.MacroMode == EnemyMacroMode.Hunt && !kiterTooClose && canAttackReliable && distToPlayer <= e.Def.AttackRange && e.AttackCdRemaining <= 0f)
                        {
                            BeginEnemyAttack(e, playerPos, playerVel);
                        }
                        else
                        {
                            // Separation is capped at 1.25 before its 1.15 weight, so crowding
                            // cannot completely override the desired direction.
                            Vector2 separation = ComputeNeighborSeparation(e);
                            if (separation.sqrMagnitude > (1.25f * 1.25f))
                                separation = separation.normalized * 1.25f;

                            Vector2 desired;
                            float moveFactor;

                            if (isRoaming)
                            {
                                // Roaming: move toward the patrol target, picking a new one when reached or blocked
                                Vector2 diff = e.PatrolTarget - e.Position;
                                // The roam target is replaced when within 2.5 units or when a wall
                                // blocks sight to it.
                                if (diff.sqrMagnitude < (2.5f * 2.5f) ||
                                    (_map != null && !_map.HasLineOfSight(e.Position, e.PatrolTarget)))
                                {
                                    e.PatrolTarget = PickPatrolTarget(e.Position);
                                }
                                Vector2 roamDiff = e.PatrolTarget - e.Position;
                                desired = roamDiff.sqrMagnitude > 0.01f ? roamDiff.normalized : dirToPlayer;
                                // Roamers move at 62% speed, and with no usable target they fall
                                // back to heading at the player.
                                moveFactor = 0.62f; 
                            }
                            else if (e.Def.Steering == EnemySteeringStyle.ArtilleryHold &&
                                canAttackReliable &&
                                distToPlayer <= e.Def.AttackRange * 0.85f)
                            {
                                // Artillery holds position when in line-of-sight within range
                                desired = Vector2.zero;
                                moveFactor = 0f;
                            }
                            else
                            {
                                // Beyond 15 units or without sight, the enemy follows the flow
                                // field, turned 11 degrees toward its flank side. Close in with
                                // sight, it uses tactical surround steering.
                                if (_flowField != null && (distToPlayer > 15f || (_map != null && !_map.HasLineOfSight(e.Position, playerPos))))
                                {
                                    Vector2 flow = _flowField.SampleDirection(e.Position, playerPos);
                                    desired = Rotate2D(flow, e.FlankSign * 11f);
                                    moveFactor = 1f;
                                }
                                else
                                {
                                    desired = ComputeTacticalSurroundDir(e, playerPos, dirToPlayer, distToPlayer);
                                    moveFactor = kiterTooClose ? 0.78f : 1f;
                                }
                            }

                            e.StuckTimer += dt;
                            // Every 1.8 s of movement, an enemy that moved less than 0.6 units
                            // flips its flank side, shifts its ring slot by 0.9 rad, and takes the
                            // raw flow direction for this frame. The check is skipped while
                            // holding still, so the timer keeps growing and fires on the first
                            // moving frame.
                            if (e.StuckTimer >= 1.8f && moveFactor > 0.1f)
                            {
                                if ((e.Position - e.StuckCheckPos).sqrMagnitude < 0.36f)
                                {
                                    e.FlankSign = -e.FlankSign;
                                    e.SurroundSlotAngle += 0.9f;
                                    if (_flowField != null)
                                        desired = _flowField.SampleDirection(e.Position, playerPos);
                                }
                                e.StuckCheckPos = e.Position;
                                e.StuckTimer = 0f;
                            }

                            Vector2 steerDir = desired + separation * 1.15f;
                            if (steerDir.sqrMagnitude > 0.001f) steerDir.Normalize();
                            // With line of sight the enemy keeps facing the player while strafing.
                            // Otherwise it faces its steering direction, or keeps its old facing
                            // when standing still.
                            e.Facing = canAttackReliable ? dirToPlayer : (steerDir.sqrMagnitude > 0.001f ? steerDir : e.Facing);
                            if (moveFactor > 0.01f)
                            {
                                e.Position += steerDir * (speed * moveFactor * dt);
                            }
                        }
                    }
                }

                if (_map != null)
                {
                    // All movement this frame, including fear, actions and knockback, is clamped
                    // and pushed out of obstacles here. The out flags report whether a wall was
                    // touched.
                    e.Position = _map.ClampAndResolveObstacles(e.Position, e.Def.Radius, out bool clampHit, out Vector2 clampNormal);
                    // A wall hit caught by the knockback raycast counts as contact even when the
                    // final clamp found nothing, so the slam still triggers.
                    if (hadWallSlam && !clampHit)
                    {
                        clampHit = true;
                        clampNormal = wallSlamNormal;
                    }
                    // A slam needs wall contact, pre-decay knockback of at least 5.5 units per
                    // second, and an expired slam cooldown.
                    if (clampHit && kbMag >= WallSlamMinKnockbackSpeed && e.WallSlamCooldown <= 0f)
                    {
                        e.WallSlamCooldown = WallSlamCooldownDuration;
                        // Stun is 0.35 s for bosses, 0.5 s for mini-bosses and 0.65 s otherwise,
                        // plus the bonus. A longer existing stun is kept.
                        float stunBase = e.Def.IsBoss ? 0.35f : (e.Def.IsMiniBoss ? 0.5f : 0.65f);
                        e.StunRemaining = Mathf.Max(e.StunRemaining, stunBase + WallSlamBonusStunSeconds);
                        e.WindupRemaining = 0f;
                        CancelActiveAction(e);
                        // The rebound of 4.5 along the normal is below the 5.5 threshold, so the
                        // bounce cannot slam again.
                        e.KnockbackVel = clampNormal * 4.5f;
                        // Damage is a percentage of MaxHp plus a flat amount per tier. A normal
                        // 200-HP enemy takes 0.18 x 200 + 25 = 61 before the multiplier. The
                        // multiplier is floored at 0.5.
                        float slamBase = e.Def.IsBoss ? e.MaxHp * 0.035f + 60f : (e.Def.IsMiniBoss ? e.MaxHp * 0.08f + 40f : e.MaxHp * 0.18f + 25f);
                        float finalSlamDamage = slamBase * Mathf.Max(0.5f, WallSlamDamageMultiplier);
                        _pendingWallSlams.Add(new PendingWallSlam
                        {
                            EnemyId = e.Id, Pos = e.Position, Normal = clampNormal,
                            Damage = finalSlamDamage
                        });
                    }
                }
                // Measured speed includes every displacement this frame, knockback and relocation
                // included. A zero dt reports 0.
                e.MoveSpeedCurrent = dt > 0.0001f ? Vector2.Distance(e.Position, stepStart) / dt : 0f;
            }
            for (int s = 0; s < _pendingWallSlams.Count; s++)
            {
                PendingWallSlam ev = _pendingWallSlams[s];
                OnWallSlam?.Invoke(ev.Pos, ev.Normal, ev.EnemyId, ev.Damage);
                // Slam damage is true damage, so it skips shield and damage reduction and never
                // detonates gloom. The origin is placed one unit behind the enemy into the wall.
                // Each slam is its own damage nest, so a kill flushes at once.
                DamageSingleInternal(ev.EnemyId, new DamagePayload
                {
                    Damage = ev.Damage, IsTrueDamage = true, Knockback = false, KnockbackOrigin = ev.Pos - ev.Normal
                }, ev.Pos - ev.Normal, 0);
            }
            _pendingWallSlams.Clear();
        }

        /// <summary>
        /// Zones damage only the player, never enemies. Expired zones are removed walking backward,
        /// so removal does not skip entries.
        /// </summary>
        private void TickHazardZones(float dt, Vector2 playerPos)
        {
            for (int i = _hazardZones.Count - 1; i >= 0; i--)
            {
                ActiveHazardZone z = _hazardZones[i];
                z.Remaining -= dt;
                if (z.Remaining <= 0f)
                {
                    int id = z.Id;
                    _hazardZones.RemoveAt(i);
                    OnHazardZoneExpired?.Invoke(id);
                    continue;
                }

                z.TickAccum += dt;
                if (z.TickAccum >= z.TickInterval)
                {
                    // Subtracting keeps the remainder, so the timing does not drift. At most one
                    // tick fires per Step even if dt spans several intervals.
                    z.TickAccum -= z.TickInterval;
                    // The player is hit within the zone radius plus 0.45.
                    float hitRadius = z.Radius + 0.45f;
                    if ((playerPos - z.Position).sqrMagnitude <= hitRadius * hitRadius)
                    {
                        OnDirectPlayerHit?.Invoke(new PlayerHitEffect
                        {
                            Damage = z.DamagePerTick,
                            CanTriggerPerfectDash = false,
                            IsHazardDot = true,
                            CcKind = z.SlowFactor > 0.01f ? PlayerCcKind.Slow : PlayerCcKind.None,
                            CcDuration = z.TickInterval + 0.45f,
                            SlowFactor = z.SlowFactor
                        });
                    }
                }
            }
        }

        /// <summary>
        /// ActionRemaining is decremented before the switch, so each branch checks for completion
        /// on this frame's value. Acting enemies stay revealed for at least 0.5 s.
        /// </summary>
        private void StepActiveAction(EnemySimAgent e, float dt, Vector2 playerPos, Vector2 playerVel)
        {
            float atkDmg = e.Def.AttackDamage * e.DamageScale;
            e.ActionRemaining -= dt;
            e.RevealRemaining = Mathf.Max(e.RevealRemaining, 0.5f);

            switch (e.ActionState)
            {
                case EnemyActionState.Dashing:
                    {
                        Vector2 prevPos = e.Position;
                        // ActionParam holds dash speed. A BriarCharge at 32 units per second for
                        // 0.38 s covers about 12 units.
                        Vector2 nextPos = prevPos + e.ActionDir * (e.ActionParam * dt);
                        Vector2 hit = default, normal = default;
                        bool hitWall = _map != null && _map.RaycastWall(prevPos, nextPos, out hit, out normal);
                        if (hitWall)
                        {
                            // A wall ends the dash on this frame, placing the enemy at the hit
                            // point pushed out by radius plus 0.25.
                            e.Position = hit + normal * (e.Def.Radius + 0.25f);
                            e.ActionRemaining = 0f;
                        }
                        else
                        {
                            e.Position = nextPos;
                        }
                        e.Facing = e.ActionDir;

                        float hitRad = e.Def.Radius + 1.05f;
                        // ActionHitPlayer limits contact damage to one hit per dash phase, within
                        // radius plus 1.05 and with line of sight.
                        if (!e.ActionHitPlayer)
                        {
                            Vector2 physTo = playerPos - e.Position;
                            if (physTo.sqrMagnitude <= hitRad * hitRad && (_map == null || _map.HasLineOfSight(e.Position, playerPos)))
                            {
                                e.ActionHitPlayer = true;
                                OnDirectPlayerHit?.Invoke(new PlayerHitEffect
                                {
                                    Damage = atkDmg,
                                    CanTriggerPerfectDash = true,
                                    CcKind = (e.ActiveActionKind == EnemyAttackKind.BriarCharge) ? PlayerCcKind.Knockback : PlayerCcKind.None,
                                    KnockbackDir = e.ActionDir,
                                    KnockbackSpeed = 11f
                                });
                            }
                        }

                        if (e.ActionRemaining <= 0f)
                        {
                            // YasuoDoubleDash chains a second 0.24 s dash unless the first ended
                            // on a wall. The new heading is re-aimed at the player and turned 22
                            // degrees against the flank sign.
                            if (e.ActiveActionKind == EnemyAttackKind.YasuoDoubleDash && e.ActionSubStep == 0 && !hitWall)
                            {
                                // Begin second dash phase of the double dash toward the player
                                e.ActionSubStep = 1;
                                Vector2 phantomDir = playerPos - e.Position;
                                e.ActionDir = Rotate2D(phantomDir.sqrMagnitude > 0.01f ? phantomDir.normalized : e.ActionDir, -e.FlankSign * 22f);
                                e.ActionDuration = 0.24f;
                                e.ActionRemaining = 0.24f;
                                e.ActionHitPlayer = false;
                                // Sets gloom on the dashing enemy itself, so the next non-true hit
                                // on it detonates.
                                e.GloomRemaining = 6f;
                                EmitTelegraph(new EnemyTelegraphRequest
                                {
                                    Shape = EnemyTelegraphShape.Line,
                                    Origin = e.Position,
                                    Direction = e.ActionDir,
                                    Length = 6.8f,
                                    Width = 1.6f,
                                    Duration = 0.24f,
                                    Theme = e.Def.Theme
                                });
                            }
                            else
                            {
                                EnemyAttackKind comboKind = e.ActiveActionKind;
                                e.ActionState = EnemyActionState.None;
                                // Only BossCharge and BriarCharge end with a follow-up area
                                // attack, at 65% damage and radius plus 1.5. Other dashes deal
                                // only contact damage.
                                if (comboKind == EnemyAttackKind.BossCharge || comboKind == EnemyAttackKind.BriarCharge)
                                {
                                    EmitAttackEvent(e, comboKind, e.Position, playerPos, e.ActionDir, atkDmg * 0.65f, e.Def.Radius + 1.5f);
                                }
                            }
                        }
                        break;
                    }
                case EnemyActionState.Leaping:
                    {
                        // Progress runs 0 to 1 over the leap. With duration 0.38 and 0.19 s left,
                        // the enemy is halfway between start and target.
                        float leapProgress = 1f - Mathf.Clamp01(e.ActionRemaining / Mathf.Max(0.05f, e.ActionDuration));
                        e.LeapProgress = leapProgress;
                        e.Position = Vector2.Lerp(e.ActionStartPos, e.ActionTargetPos, leapProgress);
                        e.Facing = e.ActionDir;

                        if (e.ActionRemaining <= 0f)
                        {
                            // The landing spot is clamped and pushed out of obstacles only at the
                            // end. Mid-leap positions follow the straight line even across
                            // obstacles.
                            e.Position = _map != null ? _map.ClampAndResolveObstacles(e.ActionTargetPos, e.Def.Radius) : e.ActionTargetPos;
                            e.ActionState = EnemyActionState.None;
                            e.LeapProgress = 0f;
                            float landingRadius = 3.2f;
                            // The landing emits an attack event for listeners and also applies the
                            // direct hit here when the player is within 3.2 and in sight.
                            EmitAttackEvent(e, e.ActiveActionKind, e.Position, e.Position, e.ActionDir, atkDmg * 1.1f, landingRadius, 0f, 0f, 0f,
                                new PlayerHitEffect { Damage = atkDmg * 1.1f, CanTriggerPerfectDash = true, CcKind = PlayerCcKind.Slow, CcDuration = 1.2f, SlowFactor = 0.3f });

                            Vector2 diff = playerPos - e.Position;
                            if (diff.sqrMagnitude <= landingRadius * landingRadius && (_map == null || _map.HasLineOfSight(e.Position, playerPos)))
                            {
                                OnDirectPlayerHit?.Invoke(new PlayerHitEffect { Damage = atkDmg * 1.1f, CanTriggerPerfectDash = true, CcKind = PlayerCcKind.Slow, CcDuration = 1.2f, SlowFactor = 0.3f });
                            }
                        }
                        break;
                    }
                case EnemyActionState.Burrowing:
                    {
                        // Burrowed movement with periodic tremor telegraphs
                        e.IsBurrowed = true;
                        // Stationary burrowers stay in place underground and reappear at the
                        // target when the timer ends.
                        if (e.Def.Steering == EnemySteeringStyle.StationaryBurrower)
                        {
                            if (e.ActionRemaining <= 0f)
                            {
                                e.Position = e.ActionTargetPos;
                                e.IsBurrowed = false;
                                e.ActionState = EnemyActionState.None;
                                e.Facing = (playerPos - e.Position).sqrMagnitude > 0.01f ? (playerPos - e.Position).normalized : Vector2.down;
                                // Emergence fires an acid-barrage attack event at 80% damage,
                                // radius 4.5, facing the player.
                                EmitAttackEvent(e, EnemyAttackKind.BaronAcidBarrage, e.Position, e.Position, e.Facing, atkDmg * 0.8f, 4.5f);
                            }
                        }
                        else
                        {
                            Vector2 toP = playerPos - e.Position;
                            if (toP.sqrMagnitude > 0.3f)
                            {
                                Vector2 dir = toP.normalized;
                                e.Facing = dir;
                                // Other burrowers tunnel toward the player at 5.8 units per
                                // second, stopped at walls like a dash.
                                Vector2 nextPos = e.Position + dir * (5.8f * dt);

                                Vector2 h = default, n = default;
                                bool hitWallOnBurrow = _map != null && _map.RaycastWall(e.Position, nextPos, out h, out n);
                                if (hitWallOnBurrow)
                                {
                                    e.Position = h + n * (e.Def.Radius + 0.15f);
                                }
                                else
                                {
                                    e.Position = nextPos;
                                }
                            }

                            e.ActionTickTimer += dt;
                            // A tremor circle of radius 2.1 is telegraphed every 0.38 s while
                            // tunnelling.
                            if (e.ActionTickTimer >= 0.38f)
                            {
                                e.ActionTickTimer = 0f;
                                EmitTelegraph(new EnemyTelegraphRequest
                                {
                                    Shape = EnemyTelegraphShape.Circle,
                                    Origin = e.Position,
                                    Radius = 2.1f,
                                    Duration = 0.42f,
                                    Theme = e.Def.Theme
                                });
                            }

                            // The burrower surfaces when time runs out or as soon as it is within
                            // 2.4 units of the player.
                            if (e.ActionRemaining <= 0f || (playerPos - e.Position).sqrMagnitude <= 2.4f * 2.4f)
                            {
                                // Emergence
                                e.IsBurrowed = false;
                                e.ActionState = EnemyActionState.None;
                                e.GloomRemaining = 6f;
                                float eruptR = 4.2f;
                                PlayerHitEffect hitEff = new PlayerHitEffect { Damage = atkDmg * 1.15f, CanTriggerPerfectDash = true, CcKind = PlayerCcKind.KnockUp, CcDuration = 0.45f };
                                EmitAttackEvent(e, EnemyAttackKind.RekSaiBurrow, e.Position, e.Position, e.Facing, atkDmg * 1.15f, eruptR, 0f, 0f, 0f, hitEff);

                                if ((playerPos - e.Position).sqrMagnitude <= eruptR * eruptR && (_map == null || _map.HasLineOfSight(e.Position, playerPos)))
                                {
                                    OnDirectPlayerHit?.Invoke(hitEff);
                                }
                            }
                        }
                        break;
                    }
                case EnemyActionState.ChannelingBeam:
                    {
                        // Rotating channel beam that slowly tracks the player
                        Vector2 dirToP = playerPos - e.Position;
                        if (dirToP.sqrMagnitude > 0.1f)
                        {
                            Vector2 targetDir = dirToP.normalized;
                            float rot = Mathf.Atan2(targetDir.y, targetDir.x);
                            // DeltaAngle gives the signed shortest turn in degrees. The clamp
                            // limits tracking to 14 degrees per second.
                            float diff = Mathf.DeltaAngle(Mathf.Atan2(e.ActionDir.y, e.ActionDir.x) * Mathf.Rad2Deg, rot * Mathf.Rad2Deg);
                            float turn = Mathf.Clamp(diff, -14f * dt, 14f * dt);
                            e.ActionDir = Rotate2D(e.ActionDir, turn).normalized;
                        }
                        e.Facing = e.ActionDir;

                        // ActionParam of 1 or less falls back to a 14-unit beam.
                        float beamLen = e.ActionParam > 1f ? e.ActionParam : 14f;
                        Vector2 endPoint = e.Position + e.ActionDir * beamLen;
                        Vector2 actualEnd = endPoint;
                        if (_map != null && _map.RaycastWall(e.Position, endPoint, out Vector2 wall, out _))
                        {
                            actualEnd = wall;
                        }

                        // Fire live event update so VFX tracks the rotating segment
                        OnEnemyBeamTick?.Invoke(e.Id, e.Position, actualEnd, e.ActionWidth, e.Def.Theme);

                        e.ActionTickTimer += dt;
                        // The timer starts at 0.16, so the first damage tick comes 0.06 s into the
                        // channel and then every 0.22 s.
                        if (e.ActionTickTimer >= 0.22f)
                        {
                            e.ActionTickTimer -= 0.22f;
                            float distToBeam = DistancePointToSegmentSqr(playerPos, e.Position, actualEnd);
                            // A beam 1.8 wide hits within 1.5 units of its clipped segment. Both
                            // sides are squared, so the test needs no square root.
                            float hitThresh = e.ActionWidth * 0.5f + 0.6f;
                            if (distToBeam <= hitThresh * hitThresh && (_map == null || _map.HasLineOfSight(e.Position, playerPos)))
                            {
                                OnDirectPlayerHit?.Invoke(new PlayerHitEffect
                                {
                                    Damage = atkDmg * 0.42f,
                                    CanTriggerPerfectDash = true,
                                    CcKind = PlayerCcKind.Slow,
                                    CcDuration = 0.55f,
                                    SlowFactor = 0.25f
                                });
                            }
                        }

                        if (e.ActionRemaining <= 0f)
                        {
                            e.ActionState = EnemyActionState.None;
                        }
                        break;
                    }
                case EnemyActionState.ChannelingCone:
                    {
                        // Cone channel ticking damage on the player inside the cone
                        e.Facing = e.ActionDir;
                        e.ActionTickTimer += dt;
                        if (e.ActionTickTimer >= 0.22f)
                        {
                            e.ActionTickTimer -= 0.22f;
                            float coneLen = e.ActionParam > 1f ? e.ActionParam : 10.5f;
                            // ActionWidth holds the full cone angle. A 75-degree cone gives a
                            // cosine threshold of about 0.793 for the half angle.
                            float coneHalf = Mathf.Cos(e.ActionWidth * 0.5f * Mathf.Deg2Rad);
                            Vector2 toP = playerPos - e.Position;
                            float dist = toP.magnitude;
                            // Ticks only while the player is within cone length and not on top of
                            // the caster, which would leave no direction.
                            if (dist <= coneLen && dist > 0.01f)
                            {
                                float dotP = Vector2.Dot(toP / dist, e.ActionDir);
                                if (dotP >= coneHalf && (_map == null || _map.HasLineOfSight(e.Position, playerPos)))
                                {
                                    OnDirectPlayerHit?.Invoke(new PlayerHitEffect
                                    {
                                        Damage = atkDmg * 0.45f,
                                        CanTriggerPerfectDash = true,
                                        CcKind = PlayerCcKind.None
                                    });
                                }
                            }
                        }
                        if (e.ActionRemaining <= 0f)
                        {
                            e.ActionState = EnemyActionState.None;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Uses the Burrowing state, so the stationary-burrower branch of StepActiveAction moves it
        /// to the picked spot after 0.85 s. The telegraph marks the emergence point for that whole
        /// time.
        /// </summary>
        private void StartBaronReburrow(EnemySimAgent baron, Vector2 playerPos)
        {
            Vector2 next = PickSafeBaronEmergencePos(playerPos, baron.Def.Radius);
            baron.IsBurrowed = true;
            baron.ActionState = EnemyActionState.Burrowing;
            baron.ActiveActionKind = EnemyAttackKind.BaronTentacleSlam;
            baron.ActionStartPos = baron.Position;
            baron.ActionTargetPos = next;
            baron.ActionDuration = 0.85f;
            baron.ActionRemaining = 0.85f;
            EmitTelegraph(new EnemyTelegraphRequest
            {
                Shape = EnemyTelegraphShape.Circle,
                Origin = next,
                Radius = 4.6f,
                Duration = 0.85f,
                Theme = baron.Def.Theme
            });
            OnEnemyActionStarted?.Invoke(baron, EnemyAttackKind.BaronTentacleSlam);
        }

        /// <summary>
        /// A spot is rejected inside the fountain, within the safety radius of its center, or on a
        /// non-walkable or off-grid nav cell. With no map every spot passes.
        /// </summary>
        private bool IsValidBaronSpot(Vector2 pos, float fountainSafeR)
        {
            if (_map == null) return true;
            if (_map.IsInFountain(pos)) return false;
            if ((pos - _map.FountainCenter).sqrMagnitude < fountainSafeR * fountainSafeR) return false;
            if (_map.NavGrid != null && _map.NavGrid.IsValid)
            {
                if (!_map.NavGrid.WorldToCell(pos, out int cx, out int cz) || !_map.NavGrid.IsCellWalkable(cx, cz)) return false;
            }
            return true;
        }

        /// <summary>
        /// Tries 16 points on rings of 16.5, 12 and 22 units around the player, snapped to walkable
        /// ground. Spots must lie 8 to 27 units from the player. The first ring with any valid spot
        /// wins, and within it the spot closest to 16.5 units.
        /// </summary>
        private Vector2 PickSafeBaronEmergencePos(Vector2 playerPos, float radius)
        {
            Vector2 best = Vector2.zero;
            float bestDeviation = float.MaxValue;
            float fountainSafeR = _map != null ? _map.FountainRadius + radius + 3f : 0f;
            float[] tiers = { 16.5f, 12f, 22f };
            for (int ti = 0; ti < tiers.Length; ti++)
            {
                float dist = tiers[ti];
                for (int i = 0; i < 16; i++)
                {
                    float ang = (i / 16f) * Mathf.PI * 2f;
                    Vector2 off = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist;
                    Vector2 cand = playerPos + off;
                    Vector2 resolved = _map != null ? _map.ResolveNearestWalkable(cand, radius) : cand;
                    if (!IsValidBaronSpot(resolved, fountainSafeR)) continue;
                    float pd = Vector2.Distance(resolved, playerPos);
                    if (pd < 8f || pd > 27f) continue;
                    float deviation = Mathf.Abs(pd - 16.5f);
                    if (deviation < bestDeviation)
                    {
                        bestDeviation = deviation;
                        best = resolved;
                    }
                }
                if (bestDeviation < float.MaxValue) return best;
            }
            // The fallback walks from the player, or from the fountain center if the player is in
            // the fountain, toward the world origin in steps of 6 from 12 to 48. Offsets from the
            // fountain start past its safety radius.
            Vector2 anchor = _map != null && _map.IsInFountain(playerPos) ? _map.FountainCenter : playerPos;
            Vector2 outward = (Vector2.zero - anchor);
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector2.one.normalized;
            for (float d = 12f; d <= 48f; d += 6f)
            {
                Vector2 basePos = anchor + outward * (anchor == playerPos ? d : (fountainSafeR + d * 0.5f));
                Vector2 resolved = _map != null ? _map.ResolveNearestWalkable(basePos, radius) : basePos;
                if (IsValidBaronSpot(resolved, fountainSafeR)) return resolved;
            }
            // The last resort is the walkable point nearest the world origin, with no validity
            // check.
            return _map != null ? _map.ResolveNearestWalkable(Vector2.zero, radius) : Vector2.zero;
        }

        private void TickGloomChains(float dt)
        {
            // Returns early so frames without chains skip the loop.
            if (_pendingGloomChains.Count == 0) return;
            for (int i = _pendingGloomChains.Count - 1; i >= 0; i--)
            {
                PendingGloomChain p = _pendingGloomChains[i];
                p.DelayRemaining -= dt;
                // PendingGloomChain is a struct, so the decremented copy must be written back or
                // the delay would never advance.
                if (p.DelayRemaining > 0f) { _pendingGloomChains[i] = p; continue; }
                // Removed before damaging, and the list is walked backward. Chains queued by these
                // hits are appended past index i, so they are not reached this tick and wait for a
                // later Step.
                _pendingGloomChains.RemoveAt(i);
                List<int> buf = RentQueryBuf();
                int n = _grid.QueryRadius(p.SourcePos, p.Radius, buf);
                int chainArcsEmitted = 0;
                for (int k = 0; k < n; k++)
                {
                    if (!_byId.TryGetValue(buf[k], out EnemySimAgent e) || !e.Alive || e.MarkedForDeath) continue;
                    // skip the target sitting at the chain source itself
                    if ((e.Position - p.SourcePos).sqrMagnitude < 0.04f) continue;
                    if (_map != null && !_map.HasLineOfSight(p.SourcePos, e.Position)) continue;
                    if (chainArcsEmitted < 3) { OnGloomChainArc?.Invoke(p.SourcePos, e.Position, p.HopIndex); chainArcsEmitted++; }
                    // Each target is a separate DamageSingleInternal call, so a kill flushes
                    // immediately. The hop index passes on, so a gloomed target here queues the
                    // next hop. Chain hits are not true damage and apply no gloom of their own.
                    DamageSingleInternal(e.Id, new DamagePayload
                    {
                        Damage = p.Damage, IsSpell = true, Knockback = false, KnockbackOrigin = p.SourcePos
                    }, p.SourcePos, p.HopIndex);
                }
                ReturnQueryBuf(buf);
            }
        }

        /// <summary>
        /// Sums, for each overlapping neighbour, a unit push away from it scaled by overlap depth.
        /// Two agents of radius 0.5 at distance 0.6 give a push of 0.4. Exact overlaps are skipped
        /// because they have no direction.
        /// </summary>
        private Vector2 ComputeNeighborSeparation(EnemySimAgent e)
        {
            Vector2 sum = Vector2.zero;
            int neighbors = _grid.QueryRadius(e.Position, e.Def.Radius * 2.4f, _neighborBuf);
            for (int i = 0; i < neighbors; i++)
            {
                int id = _neighborBuf[i];
                if (id == e.Id || !_byId.TryGetValue(id, out EnemySimAgent other)) continue;
                Vector2 away = e.Position - other.Position;
                float sqr = away.sqrMagnitude;
                float target = e.Def.Radius + other.Def.Radius;
                if (sqr <= 0.0001f || sqr >= target * target) continue;
                sum += away.normalized * (target - Mathf.Sqrt(sqr));
            }
            return sum;
        }

        /// <summary>
        /// Up to six tries at a random point 14 to 28 units away, snapped to walkable ground with
        /// radius 0.8. The snapped point must still be 6 or more units away and in sight. If every
        /// try fails, the origin is returned, so the caller stays put.
        /// </summary>
        private Vector2 PickPatrolTarget(Vector2 origin)
        {
            for (int tries = 0; tries < 6; tries++)
            {
                float a = (float)(_aiRng.NextDouble() * Mathf.PI * 2.0);
                float r = 14f + (float)_aiRng.NextDouble() * 14f; // 14-28u from the origin
                Vector2 raw = origin + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                if (_map == null) return raw;
                Vector2 ok = _map.ResolveNearestWalkable(raw, 0.8f);
                if ((ok - origin).sqrMagnitude >= 36f && _map.HasLineOfSight(origin, ok)) return ok;
            }
            return origin;
        }

        private Vector2 PickRelocationPosition(Vector2 playerPos, float radius)
        {
            // Relies on _map being present. Step calls this only after checking the map and its
            // nav grid.
            Vector2 gate = CustomRelocatePortalPicker != null ? CustomRelocatePortalPicker(playerPos, 24f) : _map.PickSafeSpawnPortal(playerPos, 24f, _aiRng, 64f, _relocateQuadCursor++);
            // small random jitter around the portal
            Vector2 j = new Vector2((float)(_aiRng.NextDouble()*4-2), (float)(_aiRng.NextDouble()*4-2));
            // Adds up to 2 units of jitter on each axis, then snaps to walkable ground so
            // relocated enemies do not stack on the portal.
            return _map.ResolveNearestWalkable(gate + j, radius);
        }

        private Vector2 ComputeTacticalSurroundDir(EnemySimAgent e, Vector2 playerPos, Vector2 dirToPlayer, float distToPlayer)
        {
            // Ranged kiters back off when too close
            if (e.Def.Steering == EnemySteeringStyle.RangedKite)
            {
                // Kiters within 6 units retreat straight away from the player, and otherwise close
                // straight in.
                if (distToPlayer < 6f) return -dirToPlayer;
                return dirToPlayer;
            }
            // Fast flankers and pounce hunters circle in at mid range
            if (e.Def.Steering == EnemySteeringStyle.FastFlank || e.Def.Steering == EnemySteeringStyle.PounceHunter)
            {
                // Flankers and pounce hunters between 6.2 and 15.5 units approach 36 degrees off
                // the direct line, on their flank side.
                if (distToPlayer >= 6.2f && distToPlayer <= 15.5f) return Rotate2D(dirToPlayer, 36f * e.FlankSign);
                return dirToPlayer;
            }
            // Surrounders and juggernauts move to their slot on a ring around the player
            if (e.Def.Steering == EnemySteeringStyle.DirectSurround || e.Def.Steering == EnemySteeringStyle.SlowJuggernaut)
            {
                if (distToPlayer > 3.2f)
                {
                    // Ring radius is 95% of attack range, at least 1.8. An AttackRange of 2 gives
                    // 1.9, and 1.5 gives 1.8.
                    float ringR = Mathf.Max(1.8f, e.Def.AttackRange * 0.95f);
                    Vector2 anchor = playerPos + new Vector2(Mathf.Cos(e.SurroundSlotAngle), Mathf.Sin(e.SurroundSlotAngle)) * ringR;
                    // Slots hidden behind walls from the player fall back to direct approach.
                    // Directions shorter than 0.5 units are treated as already at the slot.
                    if (_map == null || _map.HasLineOfSight(playerPos, anchor))
                    {
                        Vector2 tacticalDir = (anchor - e.Position);
                        if (tacticalDir.sqrMagnitude > 0.25f) return Rotate2D(tacticalDir.normalized, 12f * e.FlankSign);
                    }
                }
                return dirToPlayer;
            }
            return dirToPlayer;
        }

        /// <summary>
        /// Standard 2D rotation: positive degrees turn counter-clockwise in a y-up frame, and the
        /// length is kept.
        /// </summary>
        private static Vector2 Rotate2D(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        private static float DistancePointToSegmentSqr(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float abSqr = ab.sqrMagnitude;
            // A segment shorter than 0.01 units is treated as a point, which avoids dividing by
            // nearly zero.
            if (abSqr < 1e-4f) return (p - a).sqrMagnitude;
            // The projection is clamped to the segment, so points past either end measure to the
            // nearest endpoint.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / abSqr);
            return (p - (a + ab * t)).sqrMagnitude;
        }

        private void EmitTelegraph(EnemyTelegraphRequest req)
        {
            OnTelegraphShapeRequested?.Invoke(req);
            // Circle telegraphs also go out through the older three-argument event, so both kinds
            // of listener see them.
            if (req.Shape == EnemyTelegraphShape.Circle)
                OnTelegraphRequested?.Invoke(req.Origin, req.Radius, req.Duration);
        }

        private void EmitAttackEvent(EnemySimAgent e, EnemyAttackKind kind, Vector2 origin, Vector2 target, Vector2 dir,
            float damage, float radius, float length = 0f, float width = 0f, float coneAngle = 0f, PlayerHitEffect hitEffect = default)
        {
            // When no hit effect carries damage, a plain damage hit that can trigger a perfect
            // dash is built from the damage argument. Zero-damage events keep their empty effect.
            if (hitEffect.Damage <= 0f && damage > 0f)
                hitEffect = PlayerHitEffect.SimpleDamage(damage, canPerfectDash: true);
            OnEnemyAttackExecuted?.Invoke(new EnemyAttackEvent
            {
                EnemyId = e.Id,
                Archetype = e.Def.Id,
                Kind = kind,
                Origin = origin,
                Target = target,
                Direction = dir.sqrMagnitude > 0.001f ? dir.normalized : e.Facing,
                Damage = damage,
                Radius = radius,
                Length = length,
                Width = width,
                ConeAngleDeg = coneAngle,
                Theme = e.Def.Theme,
                HitEffect = hitEffect
            });
        }

        /// <summary>
        /// Cooldown starts together with the windup, so it runs down during the windup. Reveal
        /// covers the windup plus 1.2 s. The attack kind is chosen here and stored, and the
        /// windup-expiry branch of Step executes it.
        /// </summary>
        private void BeginEnemyAttack(EnemySimAgent e, Vector2 playerPos, Vector2 playerVel)
        {
            Vector2 toP = playerPos - e.Position;
            Vector2 dir = toP.sqrMagnitude > 0.001f ? toP.normalized : e.Facing;
            e.Facing = dir;
            e.WindupRemaining = e.Def.WindupTime;
            e.AttackCdRemaining = e.Def.AttackCooldown;
            e.RevealRemaining = Mathf.Max(e.RevealRemaining, e.Def.WindupTime + 1.2f);
            e.WindupTarget = playerPos;

            EnemyAttackKind basic = SelectAttackKind(e);
            e.PendingAttack = basic;

            if (basic == EnemyAttackKind.CannonMortar || basic == EnemyAttackKind.AcidSpit || basic == EnemyAttackKind.DragonMeteor || basic == EnemyAttackKind.BaronAcidBarrage)
            {
                // Lobbed attacks aim 0.32 s ahead of the player's velocity, pulled back before
                // walls. A player moving at 10 units per second is led by 3.2 units.
                Vector2 predicted = playerPos + playerVel * 0.32f;
                if (_map != null)
                    predicted = _map.ClampSpellTargetBeforeWall(e.Position, predicted, 0.55f);
                e.WindupTarget = predicted;
            }

            switch (basic)
            {
                case EnemyAttackKind.CannonMortar:
                case EnemyAttackKind.DragonMeteor:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = e.WindupTarget, Radius = 3.1f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.AcidSpit:
                case EnemyAttackKind.BaronAcidBarrage:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = e.WindupTarget, Radius = 2.7f, Duration = e.Def.WindupTime, Theme = EnemyVfxTheme.ToxicAcid });
                    break;
                case EnemyAttackKind.GolemSlam:
                case EnemyAttackKind.MagmaSlam:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = e.Position, Radius = 4.3f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.MechaCleave:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Cone, Origin = e.Position, Direction = dir, Radius = 4.2f, ConeAngleDeg = 110f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.WolfPounce:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Line, Origin = e.Position, Direction = dir, Length = 8.0f, Width = 1.6f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.BriarCharge:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Line, Origin = e.Position, Direction = dir, Length = 13f, Width = 2.1f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.BriarChomp:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Cone, Origin = e.Position, Direction = dir, Radius = 4.5f, ConeAngleDeg = 95f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.BriarScream:
                case EnemyAttackKind.WarwickHowl:
                case EnemyAttackKind.DragonWingGust:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = e.Position, Radius = BrushProximityRevealRadius, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.WarwickLeap:
                    {
                        // The leap covers at most 11 units toward the player, stopped short of
                        // walls. The circle telegraph shows the landing spot.
                        Vector2 leapTo = e.Position + dir * Mathf.Min(11f, Vector2.Distance(e.Position, playerPos));
                        if (_map != null) leapTo = _map.ClampSpellTargetBeforeWall(e.Position, leapTo, 0.7f);
                        e.WindupTarget = leapTo;
                        EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = leapTo, Radius = 3.2f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                        break;
                    }
                case EnemyAttackKind.VelKozRift:
                case EnemyAttackKind.BaronTentacleSlam:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Line, Origin = e.Position, Direction = dir, Length = 13.5f, Width = 2.4f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.VelKozBeam:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Line, Origin = e.Position, Direction = dir, Length = 14.5f, Width = 1.8f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.YasuoDoubleDash:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Line, Origin = e.Position, Direction = dir, Length = 7.2f, Width = 1.6f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.YasuoTornado:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Line, Origin = e.Position, Direction = dir, Length = 14f, Width = 2.1f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.DragonBreath:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Cone, Origin = e.Position, Direction = dir, Radius = 10.5f, ConeAngleDeg = 75f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.BossCharge:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Line, Origin = e.Position, Direction = dir, Length = 10.5f, Width = 2.8f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.BossOrbNova:
                case EnemyAttackKind.BaronVoidSwarm:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = e.Position, Radius = 5.5f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
                case EnemyAttackKind.BossSummon:
                case EnemyAttackKind.RekSaiBurrow:
                    EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Circle, Origin = e.Position, Radius = 3.8f, Duration = e.Def.WindupTime, Theme = e.Def.Theme });
                    break;
            }
            OnEnemyActionStarted?.Invoke(e, basic);
        }

        private static EnemyAttackKind SelectAttackKind(EnemySimAgent e)
        {
            // Non-boss-tier enemies always use their primary attack. Boss-tier enemies cycle
            // through three attacks in a fixed order, advancing on each attack start.
            if (!e.Def.IsBossTier) return e.Def.PrimaryAttack;
            int mode = e.BossPatternIndex % 3;
            e.BossPatternIndex++;
            switch (e.Def.Id)
            {
                case EnemyArchetypeId.MiniBossEternumRekSai:
                    return mode == 0 ? EnemyAttackKind.RekSaiBurrow : (mode == 1 ? EnemyAttackKind.SkitterDash : EnemyAttackKind.WolfPounce);
                case EnemyArchetypeId.MiniBossBriar:
                    return mode == 0 ? EnemyAttackKind.BriarScream : (mode == 1 ? EnemyAttackKind.BriarCharge : EnemyAttackKind.BriarChomp);
                case EnemyArchetypeId.MiniBossVelKoz:
                    return mode == 0 ? EnemyAttackKind.VelKozRift : (mode == 1 ? EnemyAttackKind.CannonMortar : EnemyAttackKind.VelKozBeam);
                case EnemyArchetypeId.MiniBossWarwick:
                    return mode == 0 ? EnemyAttackKind.WarwickHowl : (mode == 1 ? EnemyAttackKind.WarwickLeap : EnemyAttackKind.MechaCleave);
                case EnemyArchetypeId.MiniBossYasuo:
                    return mode == 0 ? EnemyAttackKind.YasuoTornado : (mode == 1 ? EnemyAttackKind.YasuoDoubleDash : EnemyAttackKind.BriarCharge);
                case EnemyArchetypeId.BossElementalDragon:
                    return mode == 0 ? EnemyAttackKind.DragonBreath : (mode == 1 ? EnemyAttackKind.DragonWingGust : EnemyAttackKind.DragonMeteor);
                case EnemyArchetypeId.BossBaronNashor:
                    return mode == 0 ? EnemyAttackKind.BaronTentacleSlam : (mode == 1 ? EnemyAttackKind.BaronAcidBarrage : EnemyAttackKind.BaronVoidSwarm);
                default:
                    return mode == 0 ? EnemyAttackKind.BossCharge : (mode == 1 ? EnemyAttackKind.BossOrbNova : EnemyAttackKind.BossSummon);
            }
        }

        /// <summary>
        /// The direction comes from the target stored when the windup started, so sidestepping
        /// during the windup dodges it. Dashes, the leap, burrow and channels only set action state
        /// here. StepActiveAction applies their damage on later frames.
        /// </summary>
        private void ExecuteEnemyAttack(EnemySimAgent e, Vector2 playerPos, Vector2 playerVel)
        {
            float atkDmg = e.Def.AttackDamage * e.DamageScale;
            e.RevealRemaining = Mathf.Max(e.RevealRemaining, 1.2f);
            Vector2 diff = e.WindupTarget - e.Position;
            Vector2 dir = diff.sqrMagnitude > 0.01f ? diff.normalized : e.Facing;
            e.Facing = dir;

            switch (e.PendingAttack)
            {
                case EnemyAttackKind.SkitterDash:
                    StartDashAction(e, EnemyAttackKind.SkitterDash, dir, 22f, 0.24f);
                    return;
                case EnemyAttackKind.WolfPounce:
                    StartDashAction(e, EnemyAttackKind.WolfPounce, dir, 26f, 0.3f);
                    return;
                case EnemyAttackKind.BriarCharge:
                    StartDashAction(e, EnemyAttackKind.BriarCharge, dir, 32f, 0.38f);
                    return;
                case EnemyAttackKind.YasuoDoubleDash:
                    StartDashAction(e, EnemyAttackKind.YasuoDoubleDash, dir, 27f, 0.25f);
                    return;
                case EnemyAttackKind.BossCharge:
                    StartDashAction(e, EnemyAttackKind.BossCharge, dir, 28f, 0.34f);
                    return;
                case EnemyAttackKind.WarwickLeap:
                    {
                        e.ActionState = EnemyActionState.Leaping;
                        e.ActiveActionKind = EnemyAttackKind.WarwickLeap;
                        e.ActionStartPos = e.Position;
                        e.ActionTargetPos = e.WindupTarget;
                        e.ActionDir = dir;
                        e.ActionDuration = 0.38f;
                        e.ActionRemaining = 0.38f;
                        e.LeapProgress = 0f;
                        e.GloomRemaining = 6f;
                        return;
                    }
                case EnemyAttackKind.RekSaiBurrow:
                    {
                        e.ActionState = EnemyActionState.Burrowing;
                        e.ActiveActionKind = EnemyAttackKind.RekSaiBurrow;
                        e.IsBurrowed = true;
                        e.ActionStartPos = e.Position;
                        e.ActionTargetPos = playerPos;
                        e.ActionDir = dir;
                        e.ActionDuration = 1.55f;
                        e.ActionRemaining = 1.55f;
                        e.ActionTickTimer = 0f;
                        return;
                    }
                case EnemyAttackKind.VelKozBeam:
                    {
                        e.ActionState = EnemyActionState.ChannelingBeam;
                        e.ActiveActionKind = EnemyAttackKind.VelKozBeam;
                        e.ActionDir = dir;
                        e.ActionParam = 14.5f;
                        e.ActionWidth = 1.8f;
                        e.ActionDuration = 0.85f;
                        e.ActionRemaining = 0.85f;
                        e.ActionTickTimer = 0.16f;
                        EmitAttackEvent(e, EnemyAttackKind.VelKozBeam, e.Position, e.Position + dir * 14.5f, dir, atkDmg * 0.42f, 1.8f, 14.5f, 1.8f, 0f);
                        return;
                    }
                case EnemyAttackKind.DragonBreath:
                    {
                        e.ActionState = EnemyActionState.ChannelingCone;
                        e.ActiveActionKind = EnemyAttackKind.DragonBreath;
                        e.ActionDir = dir;
                        e.ActionParam = 10.5f;
                        e.ActionWidth = 75f;
                        e.ActionDuration = 0.85f;
                        e.ActionRemaining = 0.85f;
                        e.ActionTickTimer = 0.16f;
                        EmitTelegraph(new EnemyTelegraphRequest { Shape = EnemyTelegraphShape.Cone, Origin = e.Position, Direction = dir, Radius = 10.5f, ConeAngleDeg = 75f, Duration = 0.85f, Theme = EnemyVfxTheme.ChaosFire });
                        EmitAttackEvent(e, EnemyAttackKind.DragonBreath, e.Position, e.Position + dir * 10.5f, dir, atkDmg * 0.45f, 10.5f, 10.5f, 0f, 75f);
                        return;
                    }
                case EnemyAttackKind.MechaCleave:
                case EnemyAttackKind.BriarChomp:
                {
                    float coneRadius = e.PendingAttack == EnemyAttackKind.MechaCleave ? 4.2f : 4.5f;
                    float coneAngle = e.PendingAttack == EnemyAttackKind.MechaCleave ? 110f : 95f;
                    PlayerHitEffect effect = new PlayerHitEffect { Damage = atkDmg, CanTriggerPerfectDash = true, CcKind = e.PendingAttack == EnemyAttackKind.MechaCleave ? PlayerCcKind.Knockback : PlayerCcKind.None, KnockbackDir = dir, KnockbackSpeed = 10f };
                    EmitAttackEvent(e, e.PendingAttack, e.Position, e.Position + dir * coneRadius, dir, atkDmg, coneRadius, coneRadius, 0f, coneAngle, effect);
                    break;
                }
                case EnemyAttackKind.WarwickHowl:
                {
                    PlayerHitEffect effect = new PlayerHitEffect { Damage = atkDmg * 0.75f, CanTriggerPerfectDash = true, CcKind = PlayerCcKind.Fear, CcDuration = 0.6f, FearSourcePos = e.Position };
                    EmitAttackEvent(e, EnemyAttackKind.WarwickHowl, e.Position, e.Position, dir, atkDmg * 0.75f, BrushProximityRevealRadius, 0f, 0f, 0f, effect);
                    break;
                }
                case EnemyAttackKind.BriarScream:
                case EnemyAttackKind.DragonWingGust:
                {
                    Vector2 outDir = (playerPos - e.Position).sqrMagnitude > 0.01f ? (playerPos - e.Position).normalized : dir;
                    PlayerHitEffect effect = new PlayerHitEffect { Damage = atkDmg * 0.85f, CanTriggerPerfectDash = true, CcKind = PlayerCcKind.Knockback, KnockbackDir = outDir, KnockbackSpeed = e.PendingAttack == EnemyAttackKind.DragonWingGust ? 18f : 15f };
                    EmitAttackEvent(e, e.PendingAttack, e.Position, e.Position, dir, atkDmg * 0.85f, BrushProximityRevealRadius, 0f, 0f, 0f, effect);
                    break;
                }
                case EnemyAttackKind.MagmaSlam:
                    // MagmaSlam leaves a fire zone of radius 3.8 for 3 s. It ticks every 0.5 s for
                    // 25% of attack damage and slows by 0.15, on top of the immediate slam event.
                    SpawnHazardZone(e.Position, 3.8f, atkDmg * 0.25f, 0.5f, 0.15f, 3.0f, EnemyVfxTheme.ChaosFire);
                    EmitAttackEvent(e, EnemyAttackKind.MagmaSlam, e.Position, e.Position, dir, atkDmg, 4.3f);
                    break;
                case EnemyAttackKind.VelKozRift:
                case EnemyAttackKind.BaronTentacleSlam:
                    EmitAttackEvent(e, e.PendingAttack, e.Position, e.Position + dir * 13.5f, dir, atkDmg, 2.4f, 13.5f, 2.4f, 0f);
                    break;
                case EnemyAttackKind.YasuoTornado:
                    PlayerHitEffect tornEffect = new PlayerHitEffect { Damage = atkDmg, CanTriggerPerfectDash = true, CcKind = PlayerCcKind.KnockUp, CcDuration = 0.45f };
                    EmitAttackEvent(e, EnemyAttackKind.YasuoTornado, e.Position, e.Position + dir * 14f, dir, atkDmg, 1.15f, 14f, 2.1f, 0f, tornEffect);
                    break;
                default:
                {
                    // Lobbed attacks and slams use fixed radii. Any other attack kind falls back
                    // to the enemy's radius plus 1.25.
                    float attackRadius = e.PendingAttack == EnemyAttackKind.CannonMortar ? 3.1f : (e.PendingAttack == EnemyAttackKind.DragonMeteor ? 3.1f : (e.PendingAttack == EnemyAttackKind.AcidSpit ? 2.7f : (e.PendingAttack == EnemyAttackKind.BaronAcidBarrage ? 2.7f : (e.PendingAttack == EnemyAttackKind.GolemSlam ? 4.3f : (e.PendingAttack == EnemyAttackKind.BossOrbNova ? 4.5f : (e.PendingAttack == EnemyAttackKind.BaronVoidSwarm ? 4.8f : e.Def.Radius + 1.25f))))));
                    // Lobbed attacks land on the predicted target. All others report the player's
                    // current position as their target.
                    Vector2 impact = e.PendingAttack == EnemyAttackKind.CannonMortar || e.PendingAttack == EnemyAttackKind.AcidSpit || e.PendingAttack == EnemyAttackKind.DragonMeteor || e.PendingAttack == EnemyAttackKind.BaronAcidBarrage ? e.WindupTarget : playerPos;
                    EmitAttackEvent(e, e.PendingAttack, e.Position, impact, dir, atkDmg, attackRadius);
                    break;
                }
            }
        }

        /// <summary>
        /// Resets the sub-step and the contact flag so a new dash can hit once per phase. Like
        /// other attacks, it gloom-marks the attacker for 6 s.
        /// </summary>
        private void StartDashAction(EnemySimAgent e, EnemyAttackKind kind, Vector2 dir, float speed, float duration)
        {
            e.ActionState = EnemyActionState.Dashing;
            e.ActiveActionKind = kind;
            e.ActionStartPos = e.Position;
            e.ActionDir = dir;
            e.ActionParam = speed;
            e.ActionDuration = duration;
            e.ActionRemaining = duration;
            e.ActionSubStep = 0;
            e.ActionHitPlayer = false;
            e.GloomRemaining = 6f;
        }
        /// <summary>
        /// A chain waiting to fire: where it starts, its query radius, its damage, the hop index
        /// its hits carry, and the delay left.
        /// </summary>
        private struct PendingGloomChain { public Vector2 SourcePos; public float Radius; public float Damage; public int HopIndex; public float DelayRemaining; }
        /// <summary>
        /// A split spawn deferred until the dead batch has been compacted out of _active, carrying
        /// the parent's scales to the children.
        /// </summary>
        private struct PendingSplitSpawn { public Vector2 Origin; public EnemyArchetypeId Archetype; public int Count; public float HpScale; public float DamageScale; }
        /// <summary>
        /// A wall slam recorded during the agent loop and damaged after it, with the wall normal
        /// used for the event and the damage origin.
        /// </summary>
        private struct PendingWallSlam { public int EnemyId; public Vector2 Pos; public Vector2 Normal; public float Damage;}
    }
}
