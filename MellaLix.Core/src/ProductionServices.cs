/*
 * Provides two independent helpers for per-frame game systems. SfxVoiceThrottle keeps, per cue id,
 * a queue of recent accepted play times plus the last accepted time. Its TryAcquire admits a cue
 * only if it clears an optional minimum gap and the sliding window still has room, and its static
 * methods turn slider values, voice counts and XZ positions into gains, decibels and pans.
 * SpatialHashGrid2D files integer ids into square XZ cells keyed by packed cell coordinates;
 * callers Insert ids, then run QueryRadius or FindNearest, and call Clear before rebuilding so
 * cell lists are recycled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core {
    /// <summary>Rate-limits repeated SFX cues per time window and provides volume and spatial mixing helpers.</summary>
    public class SfxVoiceThrottle {
        /// <summary>
        /// Limits used by the two-argument TryAcquire; the constructor floors them the same way the
        /// full overload floors its arguments.
        /// </summary>
        private readonly int _defaultMaxPerWindow;
        private readonly float _defaultWindowSeconds;
        /// <summary>
        /// Per cue, the times of accepted plays still inside the window, oldest at the head; old
        /// entries are dropped only when a later TryAcquire for the same cue prunes them, or by
        /// Reset.
        /// </summary>
        private readonly Dictionary<string, Queue<float>> _timestamps = new Dictionary<string, Queue<float>>();
        private readonly Dictionary<string, float> _lastPlayedTime = new Dictionary<string, float>();

        /// <summary>
        /// Floors guarantee at least one play per window and a window of at least 5 ms, e.g.
        /// passing 0 and 0 gives 1 play per 0.005 s.
        /// </summary>
        public SfxVoiceThrottle(int maxPerWindow = 4, float windowSeconds = 0.06f) {
            _defaultMaxPerWindow = Mathf.Max(1, maxPerWindow);
            _defaultWindowSeconds = Mathf.Max(0.005f, windowSeconds);
        }

        public bool TryAcquire(string cueId, float currentTime) {
            return TryAcquire(cueId, currentTime, _defaultMaxPerWindow, _defaultWindowSeconds, 0f);
        }

        public bool TryAcquire(string cueId, float currentTime, int maxPerWindow, float windowSeconds,
            float minGapSeconds) {
            if (string.IsNullOrEmpty(cueId)) {
                return false;
            }

            maxPerWindow = Mathf.Max(1, maxPerWindow);
            windowSeconds = Mathf.Max(0.005f, windowSeconds);

            // The gap test runs before the window test and compares against the last accepted time
            // only, so refused attempts never move that time forward.
            if (minGapSeconds > 0f && _lastPlayedTime.TryGetValue(cueId, out float last) &&
                currentTime - last < minGapSeconds) {
                return false;
            }

            if (!_timestamps.TryGetValue(cueId, out Queue<float> q)) {
                q = new Queue<float>(maxPerWindow + 2);
                _timestamps[cueId] = q;
            }

            // Entries leave only when strictly older than the window: with window 0.06, a play at
            // 1.00 still counts at 1.06 but is gone at 1.061.
            while (q.Count > 0 && currentTime - q.Peek() > windowSeconds) {
                q.Dequeue();
            }

            // With the defaults, a fifth request within 60 ms of the oldest kept play is refused
            // and not recorded, so it does not extend the window.
            if (q.Count >= maxPerWindow) {
                return false;
            }

            q.Enqueue(currentTime);
            _lastPlayedTime[cueId] = currentTime;
            return true;
        }

        public void Reset() {
            _timestamps.Clear();
            _lastPlayedTime.Clear();
        }

        /// <summary>
        /// Squares the clamped slider so the low end of the slider gets finer control, e.g. 0.5
        /// gives 0.25 gain; values at or below 0.0001 give exact silence.
        /// </summary>
        public static float SliderToPerceptualGain(float slider01) {
            float s = Mathf.Clamp01(slider01);
            if (s <= 0.0001f) {
                return 0f;
            }

            return s * s;
        }

        /// <summary>
        /// Zero or one voice keeps full gain; otherwise gain is 1 / sqrt(1 + 0.42 (n - 1)), e.g. 3
        /// voices give 1 / sqrt(1.84), about 0.74.
        /// </summary>
        public static float ComputeDensityAttenuation(int activeSimultaneousVoices) {
            if (activeSimultaneousVoices <= 1) {
                return 1f;
            }

            return 1f / Mathf.Sqrt(1f + (activeSimultaneousVoices - 1) * 0.42f);
        }

        /// <summary>
        /// Returns false with zero gain and pan once the source is at or beyond the audible
        /// distance. Otherwise gain is (1 - d / max) raised to 1.35, with the divisor floored at 1,
        /// and pan follows only the x offset, reaching its ±0.55 cap at 9.9 units to either side.
        /// </summary>
        public static bool TryComputeSpatialMix(Vector2 sourceXZ, Vector2 listenerXZ, float maxAudibleDistance,
            out float distGain, out float stereoPan) {
            Vector2 delta = sourceXZ - listenerXZ;
            float d = delta.magnitude;
            if (d >= maxAudibleDistance) {
                distGain = 0f;
                stereoPan = 0f;
                return false;
            }

            float linear = Mathf.Clamp01(1f - (d / Mathf.Max(1f, maxAudibleDistance)));
            distGain = Mathf.Pow(linear, 1.35f);
            stereoPan = Mathf.Clamp(delta.x / 18f, -0.55f, 0.55f);
            return true;
        }

        /// <summary>Linear gain to decibels, floored at -80 dB.</summary>
        public static float LinearToDecibels(float linear01) {
            // Uses 20 log10 of the clamped value, e.g. 0.5 gives about -6.02 dB and 1 gives 0 dB.
            float s = Mathf.Clamp01(linear01);
            if (s <= 0.0001f) {
                return -80f;
            }

            return Mathf.Log10(s) * 20f;
        }
    }

    /// <summary>Lightweight XZ uniform grid for broadphase queries.</summary>
    public class SpatialHashGrid2D {
        /// <summary>
        /// Stores the reciprocal so cell lookups multiply instead of divide; cell size is floored
        /// at 0.5.
        /// </summary>
        private readonly float _invCellSize;
        /// <summary>
        /// Buckets keyed by PackCell; lists come from and return to _listPool so rebuilding each
        /// frame avoids new allocations.
        /// </summary>
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>(256);
        private readonly Stack<List<int>> _listPool = new Stack<List<int>>(256);
        /// <summary>
        /// Latest inserted position per id; queries measure distance against this, not against the
        /// cell the id was filed under.
        /// </summary>
        private readonly Dictionary<int, Vector2> _positions = new Dictionary<int, Vector2>(256);

        public SpatialHashGrid2D(float cellSize = 4f) {
            _invCellSize = 1f / Mathf.Max(0.5f, cellSize);
        }

        /// <summary>
        /// Every bucket list is emptied and pushed to the pool before the map is dropped, so the
        /// next round of Insert calls reuses them.
        /// </summary>
        public void Clear() {
            foreach (KeyValuePair<long, List<int>> kv in _cells) {
                kv.Value.Clear();
                _listPool.Push(kv.Value);
            }

            _cells.Clear();
            _positions.Clear();
        }

        /// <summary>
        /// Inserting an id again without Clear overwrites its stored position but leaves it in the
        /// earlier bucket too, so a query covering both cells can list it twice.
        /// </summary>
        public void Insert(int id, Vector2 pos) {
            _positions[id] = pos;
            long key = PackCell(Mathf.FloorToInt(pos.x * _invCellSize), Mathf.FloorToInt(pos.y * _invCellSize));
            if (!_cells.TryGetValue(key, out List<int> list)) {
                list = _listPool.Count > 0 ? _listPool.Pop() : new List<int>(8);
                _cells[key] = list;
            }

            list.Add(id);
        }

        /// <summary>
        /// Scans every cell overlapped by the circle's bounding square and keeps ids whose stored
        /// position is within the radius, edge included. Example: cell size 4, center (5,5), radius
        /// 2 covers cells 0 to 1 on each axis, four buckets. results is cleared first, and the
        /// return value is its count.
        /// </summary>
        public int QueryRadius(Vector2 center, float radius, List<int> results) {
            results.Clear();
            float radiusSq = radius * radius;
            int cx0 = Mathf.FloorToInt((center.x - radius) * _invCellSize);
            int cx1 = Mathf.FloorToInt((center.x + radius) * _invCellSize);
            int cy0 = Mathf.FloorToInt((center.y - radius) * _invCellSize);
            int cy1 = Mathf.FloorToInt((center.y + radius) * _invCellSize);
            for (int cx = cx0; cx <= cx1; cx++) {
                for (int cy = cy0; cy <= cy1; cy++) {
                    if (!_cells.TryGetValue(PackCell(cx, cy), out List<int> bucket)) {
                        continue;
                    }

                    for (int i = 0; i < bucket.Count; i++) {
                        int id = bucket[i];
                        if (!_positions.TryGetValue(id, out Vector2 p)) {
                            continue;
                        }

                        if ((p - center).sqrMagnitude <= radiusSq) {
                            results.Add(id);
                        }
                    }
                }
            }

            return results.Count;
        }

        /// <summary>
        /// Uses the same cell scan as QueryRadius but keeps only the closest id strictly inside
        /// maxRadius; returns -1 when none is found, and on equal distances the first id scanned
        /// wins.
        /// </summary>
        public int FindNearest(Vector2 center, float maxRadius) {
            int best = -1;
            float bestDistanceSq = maxRadius * maxRadius;
            int cx0 = Mathf.FloorToInt((center.x - maxRadius) * _invCellSize);
            int cx1 = Mathf.FloorToInt((center.x + maxRadius) * _invCellSize);
            int cy0 = Mathf.FloorToInt((center.y - maxRadius) * _invCellSize);
            int cy1 = Mathf.FloorToInt((center.y + maxRadius) * _invCellSize);
            for (int cx = cx0; cx <= cx1; cx++) {
                for (int cy = cy0; cy <= cy1; cy++) {
                    if (!_cells.TryGetValue(PackCell(cx, cy), out List<int> bucket)) {
                        continue;
                    }

                    for (int i = 0; i < bucket.Count; i++) {
                        int id = bucket[i];
                        if (!_positions.TryGetValue(id, out Vector2 p)) {
                            continue;
                        }

                        float ds = (p - center).sqrMagnitude;
                        if (ds < bestDistanceSq) {
                            bestDistanceSq = ds;
                            best = id;
                        }
                    }
                }
            }

            return best;
        }

        private static long PackCell(int x, int y) {
            // The x cell goes in the high 32 bits and y, reinterpreted as unsigned, in the low 32
            // bits, so a negative y does not spill into the x bits.
            return ((long)x << 32) ^ (uint)y;
        }
    }
}
