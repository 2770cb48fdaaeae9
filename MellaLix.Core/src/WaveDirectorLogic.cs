using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Wave state machine: Fighting, then Intermission, or VictoryMilestone after wave 20 when
    /// endless is not unlocked.
    /// </summary>
    public class WaveDirectorLogic
    {
        public const float IntermissionDuration = 12.5f;

        public int CurrentWave { get; private set; }
        public WavePhase Phase { get; private set; }
        public WaveSpec ActiveSpec { get; private set; }
        public int RemainingToSpawn { get; private set; }
        public bool BossPending { get; private set; }
        public float IntermissionRemaining { get; private set; }
        public bool EndlessUnlocked { get; private set; }

        /// <summary>True while the surge burst part of the cycle is active.</summary>
        public bool IsInAssaultSurge => _surgeClock < SurgeBurstDuration;

        /// <summary>
        /// Set to 0.2 s at each wave start, so the first regular enemy arrives 0.2 s in.
        /// </summary>
        private float _spawnTimer;

        // Surge: short faster wave moments inside combat so each round feels like a mini assault.
        // Burst is quick and the breather window is brief — readable pressure pulses.
        // BeginWave snaps _surgeClock back to 0 so every wave opens with a burst
        // (×0.62 spawn pacing), followed by a breather (×1.8 spawn pacing).
        private float _surgeClock;
        public const float SurgeBurstDuration = 5.5f;
        public const float SurgeBreatherDuration = 2.2f;

        // ---- Event hooks ----
        public event Action<WaveSpec> OnWaveStarted;
        public event Action<int> OnWaveCleared;
        public event Action OnWave20Victory;
        /// <summary>
        /// Reseeds mini-boss draws for a reproducible sequence and clears the bag so no order from
        /// the old seed remains.
        /// </summary>
        public void SetBossSeed(int seed)
        {
            _bossRng = new System.Random(seed);
            _championBag.Clear();
        }

        public EnemyArchetypeId PickBossForWave(WaveSpec spec)
        {
            if (spec.HasBoss)
            {
                return spec.EpicBossArchetype;
            }
            if (spec.HasMiniBoss)
            {
                return DrawNextChampionMiniBoss();
            }
            // Returned for waves without a boss. BeginWave does not call this for such waves.
            return EnemyArchetypeId.BossElementalDragon;
        }

        /// <summary>Shuffle-bag picker: each champion appears once before any repeats. Empty bag refills from the roster.</summary>
        private EnemyArchetypeId DrawNextChampionMiniBoss()
        {
            if (_championBag.Count == 0)
            {
                _championBag.AddRange(ChampionMiniBossRoster);
                // Fisher–Yates over the full roster. The champion drawn last from one bag can be
                // drawn first from the next.
                for (int i = _championBag.Count - 1; i > 0; i--)
                {
                    int j = _bossRng.Next(i + 1);
                    var tmp = _championBag[i];
                    _championBag[i] = _championBag[j];
                    _championBag[j] = tmp;
                }
            }
            int last = _championBag.Count - 1;
            var pick = _championBag[last];
            _championBag.RemoveAt(last);
            return pick;
        }


        /// <summary>Starts a fresh run at wave 1.</summary>
        public void StartRun()
        {
            EndlessUnlocked = false;
            // The bag is cleared but the boss RNG keeps running, so each new run starts a fresh
            // rotation.
            _championBag.Clear();
            BeginWave(1);
        }

        public void JumpToWaveForTest(int wave)
        {
            BeginWave(wave);
        }

        public void BeginWave(int wave)
        {
            CurrentWave = Mathf.Max(1, wave);
            ActiveSpec = WaveCurveTable.GetWave(CurrentWave);
            RemainingToSpawn = ActiveSpec.TotalEnemies;
            // The boss is picked before OnWaveStarted fires. Waves without a boss leave
            // ActiveWaveBossArchetype at its previous value.
            BossPending = ActiveSpec.HasBoss || ActiveSpec.HasMiniBoss;
            if (BossPending)
            {
                ActiveWaveBossArchetype = PickBossForWave(ActiveSpec);
            }
            _spawnTimer = 0.2f;
            _surgeClock = 0f;
            Phase = WavePhase.Fighting;

            OnWaveStarted?.Invoke(ActiveSpec);
        }

        public void SkipIntermission()
        {
            if (Phase == WavePhase.Intermission)
            {
                BeginWave(CurrentWave + 1);
            }
        }

        public void ContinueEndless()
        {
            if (Phase == WavePhase.VictoryMilestone)
            {
                EndlessUnlocked = true;
                BeginWave(CurrentWave + 1);
            }
        }

        /// <summary>Call after the spawner reports zero enemies and trickle is done.</summary>
        public void NotifyAllWaveEnemiesCleared()
        {
            if (Phase != WavePhase.Fighting) return;

            // Drop anything not yet spawned so it cannot carry over into the next wave.
            RemainingToSpawn = 0;
            BossPending = false;

            // Handlers run while Phase is still Fighting. Phase changes only after they return.
            OnWaveCleared?.Invoke(CurrentWave);

            // Only the first wave-20 clear stops the run. ContinueEndless sets the flag and moves
            // on to wave 21.
            if (CurrentWave == 20 && !EndlessUnlocked)
            {
                Phase = WavePhase.VictoryMilestone;
                OnWave20Victory?.Invoke();
            }
            else
            {
                Phase = WavePhase.Intermission;
                IntermissionRemaining = IntermissionDuration;
            }
        }

        // ---- Per-frame tick ----
        public void Tick(float dt, int activeEnemies, int maxSimultaneous, Action<bool> spawnCallback)
        {
            if (Phase == WavePhase.Intermission)
            {
                IntermissionRemaining -= dt;
                if (IntermissionRemaining <= 0f)
                {
                    BeginWave(CurrentWave + 1);
                }
                return;
            }

            if (Phase != WavePhase.Fighting) return;

            // Advance the surge clock and compute effective spawn pacing.
            _surgeClock = (_surgeClock + dt) % (SurgeBurstDuration + SurgeBreatherDuration);
            float burstMul = IsInAssaultSurge ? 0.62f : 1.8f;
            float effectiveInterval = Mathf.Max(0.05f, ActiveSpec.SpawnInterval * burstMul);

            // The boss goes out on the wave's first fighting tick and ignores the simultaneous
            // cap.
            if (BossPending)
            {
                BossPending = false;
                spawnCallback?.Invoke(true);
            }

            // While the cap is full the spawn timer is frozen rather than building up.
            if (RemainingToSpawn > 0 && activeEnemies < maxSimultaneous)
            {
                _spawnTimer -= dt;
                // activeEnemies is a local count raised per spawn, so one long frame can spawn
                // several enemies without passing the cap. Leftover time carries over in
                // _spawnTimer.
                while (_spawnTimer <= 0f && RemainingToSpawn > 0 && activeEnemies < maxSimultaneous)
                {
                    RemainingToSpawn--;
                    activeEnemies++;
                    spawnCallback?.Invoke(false);
                    _spawnTimer += effectiveInterval;
                }
            }
            else if (RemainingToSpawn <= 0 && !BossPending && activeEnemies <= 0)
            {
                NotifyAllWaveEnemiesCleared();
            }
        }


        /// <summary>Archetype used for a boss or mini-boss drop on the current wave. Set by BeginWave when the wave has a boss.</summary>
        public EnemyArchetypeId ActiveWaveBossArchetype { get; private set; } = EnemyArchetypeId.BossElementalDragon;

        /// <summary>
        /// Seeded from the tick count, so mini-boss order differs between sessions unless
        /// SetBossSeed is called.
        /// </summary>
        private System.Random _bossRng = new System.Random(System.Environment.TickCount);

        // Shuffle-bag for mini-boss draw: each champion appears once before any repeats.
        private readonly List<EnemyArchetypeId> _championBag = new List<EnemyArchetypeId>(5);
        private static readonly EnemyArchetypeId[] ChampionMiniBossRoster = new[]
        {
            EnemyArchetypeId.MiniBossEternumRekSai,
            EnemyArchetypeId.MiniBossBriar,
            EnemyArchetypeId.MiniBossVelKoz,
            EnemyArchetypeId.MiniBossWarwick,
            EnemyArchetypeId.MiniBossYasuo,
        };
    }
}
