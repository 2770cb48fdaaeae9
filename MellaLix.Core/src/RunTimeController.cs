using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Run time control:
    /// - Hitstop: triggers a near-freeze (default scale 0.05 = 5 %) for a short duration.
    /// - Pause tokens: callers push and pop named tokens; while any token is held the
    ///   effective time scale is 0. Pause always wins over hitstop.
    ///
    /// Callers read <see cref="EffectiveTimeScale"/> and scale their local delta-time accordingly.
    /// When constructed with <c>applyUnityTimeScale</c>, <see cref="Time.timeScale"/> is kept in sync as well.
    /// </summary>
    public class RunTimeController
    {
        public bool IsPaused => _pauseTokens.Count > 0;
        /// <summary>
        /// TickUnscaled keeps decaying hitstop during a pause, so a hitstop that spans a pause can
        /// run out unseen; this stays false while paused either way.
        /// </summary>
        public bool IsInHitstop => !IsPaused && _hitstopRemaining > 0f;
        public float EffectiveTimeScale => IsPaused ? 0f : (_hitstopRemaining > 0f ? _hitstopScale : 1f);

        /// <summary>
        /// A set, so pushing the same token twice is undone by a single pop; independent callers
        /// need distinct tokens.
        /// </summary>
        private readonly HashSet<string> _pauseTokens = new HashSet<string>();
        private float _hitstopRemaining;
        private float _hitstopScale = 0.05f;
        private readonly bool _applyUnityTimeScale;

        public RunTimeController(bool applyUnityTimeScale = false)
        {
            _applyUnityTimeScale = applyUnityTimeScale;
        }

        public void PushPause(string token)
        {
            // Null or empty tokens are ignored rather than held.
            if (string.IsNullOrEmpty(token)) return;
            _pauseTokens.Add(token);
            Sync();
        }

        public void PopPause(string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            _pauseTokens.Remove(token);
            Sync();
        }

        public void ClearAllPauses()
        {
            _pauseTokens.Clear();
            // Also cancels any running hitstop.
            _hitstopRemaining = 0f;
            Sync();
        }

        /// <summary>
        /// Triggers a brief near-freeze. The remaining duration becomes the longer of the current
        /// and the new one; the scale is replaced by the new value, clamped to [0.01, 0.5].
        /// </summary>
        public void TriggerHitstop(float durationSeconds, float scale = 0.05f)
        {
            // Hitstops requested during a pause are dropped, not deferred.
            if (IsPaused) return;
            if (durationSeconds <= 0f) return;
            _hitstopRemaining = Mathf.Max(_hitstopRemaining, durationSeconds);
            // Scale is replaced even when the longer earlier duration is kept; a request of 2.0
            // clamps to 0.5.
            _hitstopScale = Mathf.Clamp(scale, 0.01f, 0.5f);
            Sync();
        }

        /// <summary>
        /// Decays the hitstop using non-scaled wall-clock delta. Caller should pass
        /// <see cref="Time.unscaledDeltaTime"/> so the hitstop expires regardless of effective scale.
        /// </summary>
        public void TickUnscaled(float unscaledDt)
        {
            if (_hitstopRemaining > 0f)
            {
                // Negative deltas count as zero.
                _hitstopRemaining = Mathf.Max(0f, _hitstopRemaining - Mathf.Max(0f, unscaledDt));
                Sync();
            }
        }

        private void Sync()
        {
            if (_applyUnityTimeScale)
            {
                Time.timeScale = EffectiveTimeScale;
            }
        }
    }
}
