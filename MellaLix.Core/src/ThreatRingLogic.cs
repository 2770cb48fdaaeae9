/*
 * Builds a circular intensity profile of where living enemies lie around the player, split into
 * 160 angular bins, and fades it in only after an active wave has gone 10 seconds without a kill.
 * Callers call NotifyEnemyKilled on each kill and Tick every frame with the agent list. Tick
 * advances the no-kill timer, moves Visibility toward 1 or 0, and, while visible, adds a Gaussian
 * bump per living enemy into the bins, maps the sums into 0 to 1 and smooths them over time.
 * Readers take SmoothedPeaks, PeakMaxIntensity and GetDominantPeakBin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core {
    /// <summary>
    /// Edge halo showing the bearings of living enemies, driven by <see cref="EnemySimAgent"/> snapshots.
    /// </summary>
    public sealed class ThreatRingLogic {
        public const float ActivationDelaySeconds = 10f;
        public const int RadialSegments = 160;
        public const float FadeInDuration = 0.65f;
        public const float FadeOutDuration = 0.45f;

        /// <summary>
        /// Per-tick unsmoothed sum of enemy bumps per bin; _targetPeaks holds its 0 to 1 mapping
        /// and _smoothedPeaks the time-smoothed value that readers see.
        /// </summary>
        private readonly float[] _rawSum = new float[RadialSegments];
        private readonly float[] _targetPeaks = new float[RadialSegments];
        private readonly float[] _smoothedPeaks = new float[RadialSegments];

        public float SecondsSinceLastKill { get; private set; }
        public float Visibility { get; private set; }
        public float RevealProgress { get; private set; }

        public bool IsTriggered => SecondsSinceLastKill >= ActivationDelaySeconds;

        public bool IsVisible => Visibility > 0.002f;

        public float PeakMaxIntensity { get; private set; }

        /// <summary>
        /// Exposes the live array itself, so its contents change on the next Tick.
        /// </summary>
        public float[] SmoothedPeaks => _smoothedPeaks;

        public void Reset() {
            SecondsSinceLastKill = 0f;
            Visibility = 0f;
            RevealProgress = 0f;
            PeakMaxIntensity = 0f;
            Array.Clear(_rawSum, 0, RadialSegments);
            Array.Clear(_targetPeaks, 0, RadialSegments);
            Array.Clear(_smoothedPeaks, 0, RadialSegments);
        }

        public void NotifyEnemyKilled() {
            SecondsSinceLastKill = 0f;
        }

        public void Tick(float dt, bool combatActive, Vector2 playerPosXZ, IReadOnlyList<EnemySimAgent> activeAgents) {
            // A zero or negative step changes nothing, including the kill timer.
            if (dt <= 0f) {
                return;
            }

            int aliveCount = 0;
            if (activeAgents != null) {
                for (int i = 0; i < activeAgents.Count; i++) {
                    if (activeAgents[i] != null && activeAgents[i].Alive) {
                        aliveCount++;
                    }
                }
            }

            // With combat off or no living enemies, the timer resets to zero, so the ring needs 10
            // continuous seconds of an active wave without a kill.
            bool waveActive = combatActive && aliveCount > 0;
            if (waveActive) {
                SecondsSinceLastKill += dt;
            } else {
                SecondsSinceLastKill = 0f;
            }

            bool show = waveActive && SecondsSinceLastKill >= ActivationDelaySeconds;
            if (show) {
                // A full fade-in takes 0.65 s and a full fade-out 0.45 s. RevealProgress ramps
                // from 0 to 1 over the first 0.85 s after activation, e.g. 10.425 s without a kill
                // gives 0.5.
                Visibility = Mathf.MoveTowards(Visibility, 1f, dt / FadeInDuration);
                RevealProgress = Mathf.Clamp01((SecondsSinceLastKill - ActivationDelaySeconds) / 0.85f);
            } else {
                Visibility = Mathf.MoveTowards(Visibility, 0f, dt / FadeOutDuration);
                if (Visibility <= 0.001f) {
                    RevealProgress = 0f;
                }
            }

            // Once nearly invisible, the bins are left as they are and only the peak maximum is
            // zeroed, so smoothing resumes from the old values when the ring returns.
            if (Visibility <= 0.001f) {
                PeakMaxIntensity = 0f;
                return;
            }

            Array.Clear(_rawSum, 0, RadialSegments);
            if (activeAgents != null && aliveCount > 0) {
                for (int i = 0; i < activeAgents.Count; i++) {
                    EnemySimAgent agent = activeAgents[i];
                    if (agent == null || !agent.Alive) {
                        continue;
                    }

                    Vector2 delta = agent.Position - playerPosXZ;
                    float lenSq = delta.sqrMagnitude;
                    // Enemies within 0.05 units of the player are skipped.
                    if (lenSq < 0.0025f) {
                        continue;
                    }

                    float dist = Mathf.Sqrt(lenSq);
                    float bearing = Mathf.Atan2(delta.y, delta.x);
                    if (bearing < 0f) {
                        bearing += Mathf.PI * 2f;
                    }

                    // Near threats read stronger on the edge halo.
                    float proximity = 1f - Mathf.Clamp01((dist - 12f) / 145f);
                    float scale = Mathf.Lerp(0.76f, 1.08f, proximity);
                    // Bosses and mini-bosses get a scale of at least 1.25 and skip the elite
                    // boost; elites get 12% more.
                    bool boss = agent.Def.IsBoss || agent.Def.IsMiniBoss;
                    if (boss) {
                        scale = Mathf.Max(scale, 1.25f);
                    } else if (agent.Elite != EliteModifier.None) {
                        scale *= 1.12f;
                    }

                    // Nearer enemies make narrower bumps: the width runs from 0.22 rad when far to
                    // 0.145 rad when near, and sigma makes it the Gaussian's standard deviation.
                    float angularWidth = Mathf.Lerp(0.22f, 0.145f, proximity);
                    float sigma = 0.5f / (angularWidth * angularWidth);
                    // 25.46479 is 160 / 2π, bins per radian; a width of 0.22 spans ceil(0.715 ×
                    // 25.46) = 19 bins on each side.
                    int radiusBins = Mathf.CeilToInt(angularWidth * 3.25f * 25.46479f); // ~3 sigma bins
                    // A bearing of 2π rounds to bin 160, which the modulo folds back to 0.
                    int centerBin = Mathf.RoundToInt(bearing * 25.46479f) % RadialSegments;
                    if (centerBin < 0) {
                        centerBin += RadialSegments;
                    }

                    for (int b = -radiusBins; b <= radiusBins; b++) {
                        int ring = (centerBin + b + RadialSegments) % RadialSegments;
                        float binAng = ring * (Mathf.PI * 2f / RadialSegments);
                        // The offset is measured from the exact bearing rather than the centre bin
                        // and wrapped to ±π, so bins across the 0 and 2π seam get the right
                        // weight.
                        float deltaA = WrapSignedAngle(binAng - bearing);
                        float gauss = Mathf.Exp(-(deltaA * deltaA) * sigma);
                        _rawSum[ring] += scale * gauss;
                    }
                }
            }

            float riseRate = 10.5f;
            // Exponential smoothing that does not depend on frame rate: at 60 fps each tick covers
            // about 16% of the gap to the target.
            float reductionBlend = 1f - Mathf.Exp(-riseRate * dt);
            float maxPeak = 0f;
            for (int j = 0; j < RadialSegments; j++) {
                // 1 - exp(-1.65 × sum) keeps overlapping enemies below 1; a single bump peak of 1
                // maps to about 0.81.
                float mapped = 1f - Mathf.Exp(-1.65f * _rawSum[j]);
                _targetPeaks[j] = mapped;
                float next = Mathf.Lerp(_smoothedPeaks[j], mapped, reductionBlend);
                _smoothedPeaks[j] = next;
                if (next > maxPeak) {
                    maxPeak = next;
                }
            }

            PeakMaxIntensity = maxPeak;
        }

        /// <summary>Preview only — forces the ring visible and warms up its peaks.</summary>
        public void ForceActivateForPreview(Vector2 playerPosXZ, IReadOnlyList<EnemySimAgent> activeAgents) {
            // Sets the timer past the 10 s delay and Visibility to 1, then runs 30 ticks of 0.05 s
            // (1.5 s simulated). With combatActive true, the ring stays visible only if at least
            // one agent is alive; otherwise the ticks reset the timer and fade it out.
            SecondsSinceLastKill = ActivationDelaySeconds + 1.5f;
            Visibility = 1f;
            RevealProgress = 1f;
            const int warmupIterations = 30;
            for (int w = 0; w < warmupIterations; w++) {
                Tick(0.05f, true, playerPosXZ, activeAgents);
            }
        }

        /// <summary>Bucket index with maximum sustained halo intensity (earliest bin on ties).</summary>
        public int GetDominantPeakBin(out float bearingRadians, out float peakValue) {
            // With every bin at zero this returns bin 0, bearing 0 and a value of 0.
            int best = 0;
            float bestV = -1f;
            for (int j = 0; j < RadialSegments; j++) {
                if (_smoothedPeaks[j] > bestV) {
                    bestV = _smoothedPeaks[j];
                    best = j;
                }
            }

            bearingRadians = best * (Mathf.PI * 2f / RadialSegments);
            peakValue = bestV;
            return best;
        }

        /// <summary>
        /// Brings any angle into the range -π to π by adding or removing whole turns.
        /// </summary>
        private static float WrapSignedAngle(float rad) {
            while (rad > Mathf.PI) {
                rad -= Mathf.PI * 2f;
            }

            while (rad < -Mathf.PI) {
                rad += Mathf.PI * 2f;
            }

            return rad;
        }
    }
}
