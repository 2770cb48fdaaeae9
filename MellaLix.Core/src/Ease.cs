using System.Collections;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Small easing library used by presentation code.
    ///
    /// All functions take a normalized 0..1 input and return the eased 0..1 value.
    /// The companion <see cref="Tween"/> coroutine drives an Action to re-apply a value over a
    /// duration without a tween library dependency.
    /// </summary>
    public static class Ease
    {
        public static float OutCubic(float t)
        {
            float u = 1f - Mathf.Clamp01(t);
            return 1f - u * u * u;
        }

        /// <summary>Slight overshoot pop-back (Back ease-out).</summary>
        public static float OutBack(float t)
        {
            const float c1 = 1.70158f;
            const float c3 = c1 + 1f;
            // The endpoints are exact: t 0 gives 1 - 2.70158 + 1.70158 = 0, and t 1 gives 1.
            // Values in between can exceed 1.
            float u = Mathf.Clamp01(t) - 1f;
            return 1f + c3 * u * u * u + c1 * u * u;
        }

        public static float InQuad(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t;
        }

        public static float OutQuad(float t)
        {
            float u = 1f - Mathf.Clamp01(t);
            return 1f - u * u;
        }

        public static float InOutQuad(float t)
        {
            t = Mathf.Clamp01(t);
            // Both branches give 0.5 at t 0.5, so the curve is continuous.
            return t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f;
        }

        /// <summary>
        /// Drives <paramref name="apply"/> from 0 to 1 over <paramref name="duration"/> seconds
        /// using the supplied easing function. Always calls apply(1) on completion to guarantee
        /// the target lands exactly. Uses unscaled time by default so tweens keep playing
        /// while time scale is frozen.
        /// </summary>
        public static IEnumerator Tween(float duration, System.Action<float> apply, System.Func<float, float> ease, bool unscaled = true)
        {
            // A near-zero duration applies 1 immediately and never waits a frame.
            if (duration <= 0.0001f)
            {
                apply?.Invoke(1f);
                yield break;
            }
            float elapsed = 0f;
            // Time is added before the first apply, so the loop never applies ease(0).
            while (elapsed < duration)
            {
                elapsed += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                apply?.Invoke(ease != null ? ease(t) : t);
                yield return null;
            }
            // This can repeat apply(1). It lands the target exactly even when the ease does not
            // return 1 at t 1.
            apply?.Invoke(1f);
        }
    }
}
