// Stand-in for Unity's profiling API (UnityEngine.Profiling.Profiler, Unity.Profiling.ProfilerRecorder): nothing is measured, so every reading is 0.
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => 0;

        public static long GetRuntimeMemorySizeLong(Object o) => 0;
    }
}

namespace Unity.Profiling
{
    public enum ProfilerCategory
    {
        Render = 0,
        Memory = 3,
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        Default = 24,
    }

    /// <summary>A recorder of a named counter; valid, always reading 0.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        private bool m_Valid;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            return new ProfilerRecorder { m_Valid = true };
        }

        public bool Valid => m_Valid;

        public long LastValue => 0;

        public void Dispose()
        {
            m_Valid = false;
        }
    }
}
