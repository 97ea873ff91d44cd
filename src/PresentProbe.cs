using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.LowLevel;
namespace PerfMod
{
    // Probes the frame's present/throttle stall by bracketing the engine's
    // WaitForLastPresentationAndUpdateTime PlayerLoop system with a pair of
    // hooks. The time spent between them is accumulated per frame.
    internal static partial class PresentProbe
    {
        // The marker types of the two hooks.
        private struct Before { }
        private struct After { }
        private static long s_before;
        private static double s_stallMs;
        // Returns and resets the accumulated time.
        internal static double Take()
        {
            // Take is called once per frame by the reader, so the value covers every bracketed
            // interval since the previous call.
            double v = s_stallMs;
            s_stallMs = 0;
            return v;
        }
        // Removes any earlier hooks first, so installing twice leaves a single pair.
        internal static void Install()
        {
            Remove();
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                PlayerLoopSystem[] subs = root.subSystemList[i].subSystemList;
                if (subs != null)
                {
                    int idx = Array.FindIndex(subs,
                        s => s.type != null && s.type.Name == "WaitForLastPresentationAndUpdateTime");
                    if (idx >= 0)
                    {
                        // Before (timestamp) and After: a pair bracketing the same system.
                        var l = subs.ToList();
                        l.Insert(idx + 1, new PlayerLoopSystem
                        {
                            type = typeof(After),
                            updateDelegate = () =>
                            {
                                // The zero check skips the first After call when no Before ran
                                // since the last reset; clearing s_before afterwards keeps a stale
                                // stamp from being counted twice.
                                if (s_before != 0) s_stallMs += (Stopwatch.GetTimestamp() - s_before) * Clock.TickMs;
                                s_before = 0;
                            }
                        });
                        // Inserted after the After hook so idx still points at the probed system;
                        // inserting Before first would shift it and put After one slot early.
                        l.Insert(idx, new PlayerLoopSystem
                        {
                            type = typeof(Before),
                            updateDelegate = () => s_before = Stopwatch.GetTimestamp()
                        });
                        root.subSystemList[i].subSystemList = l.ToArray();
                        // Only the first subsystem list holding the probed system gets hooks; the
                        // loop returns once it is written back.
                        PlayerLoop.SetPlayerLoop(root);
                        return;
                    }
                }
            }
        }
        internal static void Remove()
        {
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            bool changed = false;
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                PlayerLoopSystem[] subs = root.subSystemList[i].subSystemList;
                // Matching by hook type finds entries left by any earlier Install, whatever index
                // they sit at.
                if (subs != null && subs.Any(s => s.type == typeof(Before) || s.type == typeof(After)))
                {
                    root.subSystemList[i].subSystemList = subs.Where(s => s.type != typeof(Before) && s.type != typeof(After)).ToArray();
                    changed = true;
                }
            }
            // The loop is written back only when something was stripped.
            if (changed) PlayerLoop.SetPlayerLoop(root);
        }
    }
}
