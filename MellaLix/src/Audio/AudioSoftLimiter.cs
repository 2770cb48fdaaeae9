using System;
using UnityEngine;

namespace MellaLix.Audio
{
    /// <summary>
    /// Soft limiter on the attached audio output. Samples at or below the threshold pass unchanged;
    /// louder samples are bent toward the ceiling with a tanh knee.
    /// </summary>
    [DisallowMultipleComponent]
    public class AudioSoftLimiter : MonoBehaviour
    {
        /// <summary>
        /// Samples with magnitude at or below 0.72 pass through unchanged.
        /// </summary>
        const float Threshold = 0.72f;
        const float Ceiling = 0.90f;
        const float KneeHeadroom = Ceiling - Threshold;

        void OnAudioFilterRead(float[] data, int channels)
        {
            int length = data.Length;
            for (int i = 0; i < length; i++)
            {
                float x = data[i];
                float a = x >= 0f ? x : -x;
                if (a <= Threshold)
                    continue;

                // Overshoot is 0 at the threshold, so the curve joins without a jump. For example,
                // 0.9 gives 1 and a result of 0.72 + 0.18 × tanh(1) ≈ 0.857.
                float overshoot = (a - Threshold) / KneeHeadroom;
                // tanh stays below 1, so output magnitude stays below Ceiling and the sign is
                // restored afterward.
                float limited = Threshold + KneeHeadroom *
                    (float)Math.Tanh(overshoot);
                data[i] = x >= 0f ? limited : -limited;
            }
        }
    }
}
