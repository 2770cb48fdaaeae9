// Stand-in for Unity's Time: virtual frames of 1/60 s (or 1/captureFramerate), deltaTime scaled by timeScale, so runs repeat exactly.
namespace UnityEngine
{
    public static class Time
    {
        internal const double FrameSeconds = 1.0 / 60.0;

        internal static int s_FrameCount;
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_Realtime;
        private static float s_DeltaTime = (float)FrameSeconds;
        private static float s_UnscaledDeltaTime = (float)FrameSeconds;
        private static float s_TimeScale = 1f;

        public static float deltaTime => s_DeltaTime;

        public static float unscaledDeltaTime => s_UnscaledDeltaTime;

        public static float time => (float)s_Time;

        public static float unscaledTime => (float)s_UnscaledTime;

        /// <summary>Virtual: advances by each frame's unscaled step, not by the wall clock.</summary>
        public static float realtimeSinceStartup => (float)s_Realtime;

        public static double realtimeSinceStartupAsDouble => s_Realtime;

        public static int frameCount => s_FrameCount;

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }

        /// <summary>When above 0, every frame lasts 1/captureFramerate seconds instead of 1/60.</summary>
        public static int captureFramerate { get; set; }

        internal static void BeginFrame()
        {
            double step = captureFramerate > 0 ? 1.0 / captureFramerate : FrameSeconds;
            s_FrameCount++;
            s_UnscaledDeltaTime = (float)step;
            s_DeltaTime = (float)(step * s_TimeScale);
            s_Time += step * s_TimeScale;
            s_UnscaledTime += step;
            s_Realtime += step;
        }

        internal static void Reset()
        {
            s_FrameCount = 0;
            s_Time = 0;
            s_UnscaledTime = 0;
            s_Realtime = 0;
            s_TimeScale = 1f;
            s_DeltaTime = (float)FrameSeconds;
            s_UnscaledDeltaTime = (float)FrameSeconds;
            captureFramerate = 0;
        }
    }
}
