// Stand-in for the Unity engine: the profiler's memory figures and recorders.
using System;
using UnityEngine;

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        // The heap as the last collection left it, grown by what has been allocated since.
        public static long GetMonoHeapSizeLong() => Math.Max(GC.GetGCMemoryInfo().TotalCommittedBytes, GetMonoUsedSizeLong());
        // Nothing is drawn, so no driver holds memory.
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
    }
}

namespace Unity.Profiling
{
    public enum ProfilerRecorderOptions { Default = 0 }

    public partial struct ProfilerCategory
    {
        public static ProfilerCategory Render => default;
    }

    // Recorders read the render counters the engine publishes once a frame (what it would draw).
    public partial struct ProfilerRecorder : IDisposable
    {
        string m_stat;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options) =>
            new ProfilerRecorder { m_stat = statName };
        public bool Valid => m_stat is "Draw Calls Count" or "Batches Count" or "SetPass Calls Count" or "Triangles Count";
        public long LastValue => m_stat switch
        {
            "Draw Calls Count" or "Batches Count" => Engine.s_draws,
            "SetPass Calls Count" => Engine.s_setPass,
            "Triangles Count" => Engine.s_triangles,
            _ => 0,
        };
        public void Dispose() { m_stat = null; }
    }
}
