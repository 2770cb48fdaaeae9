// Stand-in for Unity's FrameTimingManager: there is no GPU or render thread to time, so no frame timings are ever available (as with frame timing stats disabled).
namespace UnityEngine
{
    /// <summary>CPU/GPU times of one frame, in milliseconds.</summary>
    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }

        /// <summary>Always 0 timings written, as Unity reports when frame timing stats are off.</summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
