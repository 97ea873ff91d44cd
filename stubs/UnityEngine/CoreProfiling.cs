// Stand-in for the Unity engine: the profiler's memory figures and recorders.
using System;

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        // Nothing is drawn, so no driver holds memory.
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
    }
}

namespace Unity.Profiling
{
    public enum ProfilerRecorderOptions { Default = 0 }

    public partial struct ProfilerCategory
    {
        readonly string m_name;
        ProfilerCategory(string name) { m_name = name; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public override string ToString() => m_name;
    }

    // Recorders read counters the engine publishes; this engine draws nothing and publishes no render counters,
    // so a recorder is never valid.
    public partial struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options) => new ProfilerRecorder();
        public bool Valid => false;
        public long LastValue => 0;
        public void Dispose() { }
    }
}
