using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// A blast cone at an arena spot: <see cref="IsReady"/> is the lit charge,
    /// detonated by a player hit; it recharges over <see cref="RespawnDuration"/>.
    /// </summary>
    public struct BlastConeState
    {
        public int Index;
        public Vector2 Position;
        public bool IsReady;
        public float RespawnRemaining;
        public float RespawnDuration;
        /// <summary>
        /// The 0.1 floor avoids dividing by zero on a default struct. Example: with an 18 s
        /// duration and 4.5 s left, progress is 0.75.
        /// </summary>
        public float RespawnProgress01 => IsReady ? 1f : Mathf.Clamp01(1f - RespawnRemaining / Mathf.Max(0.1f, RespawnDuration));
    }

    public class BlastConeLogic
    {
        public const float DefaultRespawnDuration = 18f;
        /// <summary>Base radius within which a player hit detonates a cone.</summary>
        public const float TriggerRadius = 1.6f;
        public const float BlastRadius = 6.8f;
        /// <summary>Players standing at the cone when it detonates are flung clear so the blast never reads as unavoidable.</summary>
        public const float PlayerLeapRadius = 4.8f;

        private readonly List<BlastConeState> _cones = new List<BlastConeState>(8);
        public IReadOnlyList<BlastConeState> Cones => _cones;

        public void Reset(Vector2[] spots, float respawnDuration = DefaultRespawnDuration)
        {
            _cones.Clear();
            if (spots == null) return;
            for (int i = 0; i < spots.Length; i++)
            {
                // Every cone starts ready, and durations below 1 s are raised to 1. Null spots
                // leave the list empty.
                _cones.Add(new BlastConeState
                {
                    Index = i,
                    Position = spots[i],
                    IsReady = true,
                    RespawnRemaining = 0f,
                    RespawnDuration = Mathf.Max(1f, respawnDuration)
                });
            }
        }

        public void Tick(float dt)
        {
            if (dt <= 0f) return;
            for (int i = 0; i < _cones.Count; i++)
            {
                // The List indexer returns a copy of the struct, so every change must be written
                // back to _cones[i].
                var s = _cones[i];
                if (!s.IsReady)
                {
                    s.RespawnRemaining -= dt;
                    // Any overshoot past zero is dropped rather than carried into the next
                    // recharge.
                    if (s.RespawnRemaining <= 0f)
                    {
                        s.RespawnRemaining = 0f;
                        s.IsReady = true;
                    }
                    _cones[i] = s;
                }
            }
        }

        /// <summary>
        /// Player combat hit at <paramref name="hitPos"/>: detonates the first ready
        /// cone whose charge is touched. <paramref name="canHitCone"/> can vet the cone position.
        /// Returns true with <paramref name="result"/> describing the blast.
        /// </summary>
        public bool TryDetonateAt(Vector2 hitPos, float hitRadius, out BlastConeDetonation result, Func<Vector2, bool> canHitCone = null)
        {
            result = default;
            // Hit radius widens the trigger, and negative values count as 0. Example: hitRadius
            // 0.9 gives 2.5, so squared distance is compared against 6.25.
            float r = TriggerRadius + Mathf.Max(0f, hitRadius);
            float r2 = r * r;
            for (int i = 0; i < _cones.Count; i++)
            {
                var s = _cones[i];
                if (!s.IsReady) continue;
                if ((s.Position - hitPos).sqrMagnitude > r2) continue;
                if (canHitCone != null && !canHitCone(s.Position)) continue;

                // Only the first matching ready cone in list order detonates per call. Its
                // recharge restarts at the full duration.
                s.IsReady = false;
                s.RespawnRemaining = s.RespawnDuration;
                _cones[i] = s;

                result = new BlastConeDetonation
                {
                    ConeIndex = s.Index,
                    Position = s.Position,
                    BlastRadius = BlastRadius,
                    PlayerLeapRadius = PlayerLeapRadius
                };
                return true;
            }
            return false;
        }
    }
}
