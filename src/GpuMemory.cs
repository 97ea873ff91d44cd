/*
 * Finds one DXGI adapter once, keeps a counted reference to its IDXGIAdapter3 interface, and then
 * reports that adapter's memory budget and current usage. Update is the only entry point. Its
 * first call runs Open, which creates a factory, walks the adapters, keeps the best one and takes
 * a first sample. Later calls resample at most every half second of unscaled time. COM methods are
 * called through function pointers read from each object's vtable rather than through declared
 * interfaces, and Available, BudgetBytes and UsageBytes hold the last sample.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using UnityEngine;

namespace PerfMod
{
    // Asks Windows how much graphics memory the game may hold and how much it holds. Windows publishes
    // that figure only through DXGI's IDXGIAdapter3.
    internal static class GpuMemory
    {
        [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr factory);

        // The adapter is chosen by matching DXGI's description against the device's name, and
        // otherwise by the most dedicated video memory.
        private static IntPtr s_adapter3;
        // never reset when acquisition fails - the first attempt stands for the run.
        private static bool s_tried;
        /// <summary>
        /// Unscaled time before which Update skips sampling, so pausing or slowing the game does
        /// not stall the figures.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Delegate read once from the adapter's vtable, so each sample skips another lookup.
        /// </summary>
        private static QueryVideoMemoryInfoFn s_query;

        internal static bool Available { get; private set; }
        internal static long BudgetBytes { get; private set; }
        internal static long UsageBytes { get; private set; }

        private static T Slot<T>(IntPtr com, int slot) where T : class
        {
            // A COM object's first pointer-sized word points at its vtable, and the entry is read
            // at slot times pointer size, so slot 2 in a 64-bit process sits at byte 16.
            return (Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(com), slot * IntPtr.Size), typeof(T))) as T;
        }

        private static void Release(IntPtr com)
        {
            // Slot 2 is the IUnknown Release entry. Zero pointers are ignored, so callers can pass
            // slots that were never filled.
            if (com != IntPtr.Zero) Slot<ReleaseFn>(com, 2)(com);
        }

        private static void Open()
        {
            // Set before any work, so an exception or early return still keeps Open from running
            // again.
            s_tried = true;
            if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)
                return;

            IntPtr factory = IntPtr.Zero;
            try
            {
                Guid iidFactory = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
                if (CreateDXGIFactory1(ref iidFactory, out factory) < 0 || factory == IntPtr.Zero) return;
                EnumAdapters1Fn enumAdapters = Slot<EnumAdapters1Fn>(factory, 12);

                string deviceName = SystemInfo.graphicsDeviceName ?? "";
                IntPtr best = IntPtr.Zero;
                ulong bestVram = 0;
                bool bestMatches = false;
                // Walks at most 16 indices and stops at the first failed or empty enumeration.
                for (uint i = 0; i < 16; i++)
                {
                    IntPtr candidate;
                    if (enumAdapters(factory, i, out candidate) < 0 || candidate == IntPtr.Zero) break;
                    AdapterDesc1 desc;
                    // Adapters whose description can't be read, or whose Flags has the 2 bit set,
                    // are released and skipped.
                    if (Slot<GetDesc1Fn>(candidate, 10)(candidate, out desc) < 0 || (desc.Flags & 2u) != 0) { Release(candidate); continue; }

                    bool matches = deviceName.Length > 0 && desc.Description != null && desc.Description.Trim() == deviceName.Trim();
                    ulong vram = (ulong)desc.DedicatedVideoMemory;
                    // A name match beats any amount of memory. If A (no match, 4 GB) comes first
                    // and B (match, 2 GB) next, B replaces A, and a later C (no match, 8 GB) is
                    // released because it doesn't match.
                    if (best == IntPtr.Zero || (matches && !bestMatches) || (matches == bestMatches && vram > bestVram))
                    {
                        Release(best); best = candidate; bestVram = vram; bestMatches = matches;
                    }
                    else Release(candidate);
                }
                if (best == IntPtr.Zero) return;

                Guid iidAdapter3 = new Guid("645967a4-1392-4310-a798-8053ce3e93fd");
                int hr = Slot<QueryInterfaceFn>(best, 0)(best, ref iidAdapter3, out s_adapter3);
                // QueryInterface added its own reference for s_adapter3, so the reference from
                // enumeration can be dropped.
                Release(best);
                if (hr < 0 || s_adapter3 == IntPtr.Zero) { s_adapter3 = IntPtr.Zero; return; }
                s_query = Slot<QueryVideoMemoryInfoFn>(s_adapter3, 14);

                Available = Sample();
                // Shifting by 20 turns bytes into MB, so 4294967296 bytes logs as 4096.
                if (Available) Plugin.Log.LogInfo($"graphics memory: {BudgetBytes >> 20} MB given to the game by Windows, {UsageBytes >> 20} MB in use");
            }
            catch (Exception e)
            {
                Available = false;
                Plugin.Log.LogInfo($"graphics memory: can't be asked ({e.Message})");
            }
            finally { Release(factory); }
        }

        private static bool Sample()
        {
            VideoMemoryInfo info;
            // Node 0 and group 0 are passed as they stand, and a failing call leaves the previous
            // figures in place.
            if (s_query == null || s_query(s_adapter3, 0, 0, out info) < 0) return false;
            BudgetBytes = (long)info.Budget;
            UsageBytes = (long)info.CurrentUsage;
            // A zero budget counts as a failed sample even when the call itself succeeded.
            return info.Budget != 0;
        }

        internal static void Update()
        {
            if (!s_tried) Open();
            if (!Available || Time.unscaledTime < s_next) return;
            s_next = Time.unscaledTime + 0.5f;
            // Once a sample fails, Available stays false for the rest of the run, because Open
            // never runs again.
            if (!Sample()) Available = false;
        }

        /// <summary>
        /// Sequential Unicode layout lets the fixed 128-character description and the fields after
        /// it line up with what GetDesc1 writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AdapterDesc1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Description;
            public uint VendorId;
            public uint DeviceId;
            public uint SubSysId;
            public uint Revision;
            public UIntPtr DedicatedVideoMemory;
            public UIntPtr DedicatedSystemMemory;
            public UIntPtr SharedSystemMemory;
            public uint LuidLow;
            public int LuidHigh;
            public uint Flags;
        }

        private struct VideoMemoryInfo
        {
            public ulong Budget;
            public ulong CurrentUsage;
            public ulong AvailableForReservation;
            public ulong CurrentReservation;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetDesc1Fn(IntPtr self, out AdapterDesc1 desc);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr obj);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueryVideoMemoryInfoFn(IntPtr self, uint node, int group, out VideoMemoryInfo info);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint ReleaseFn(IntPtr self);
    }
}
