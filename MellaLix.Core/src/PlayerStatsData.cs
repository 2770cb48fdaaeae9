/*
 * Holds lifetime run statistics that round-trip through Unity's JsonUtility. RecordRun folds one
 * finished run into the totals. FromJsonOrDefault rebuilds the record and returns a fresh zeroed
 * instance when the JSON is blank, fails to parse or yields null.
 */
using System;
using UnityEngine;

namespace MellaLix.Core {
    [Serializable]
    public class PlayerStatsData {
        public int BestWave;
        public int TotalKills;
        public int TotalRuns;
        public float BestRunDurationSeconds;

        public void RecordRun(int waveReached, int kills, float durationSeconds) {
            TotalRuns++;
            // Negative kill counts add nothing rather than lowering the total.
            TotalKills += Mathf.Max(0, kills);
            // The duration is stored only with a strictly higher wave, so a run that ties the best
            // wave keeps the older run's duration.
            if (waveReached > BestWave) {
                BestWave = waveReached;
                BestRunDurationSeconds = durationSeconds;
            }
        }

        public static PlayerStatsData FromJsonOrDefault(string json) {
            if (string.IsNullOrWhiteSpace(json)) {
                return new PlayerStatsData();
            }

            try {
                PlayerStatsData stats = JsonUtility.FromJson<PlayerStatsData>(json);
                return stats ?? new PlayerStatsData();
            } catch {
                return new PlayerStatsData();
            }
        }
    }
}
