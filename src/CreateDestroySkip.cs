using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PerfMod
{
    // Skips ZNetScene.CreateDestroyObjects when it couldn't do anything.
    // The last full pass's verdict — both lists' objects all created, nothing
    // removed — still holds provided nothing that verdict rests on changed:
    //   - the ZDO sector buckets the passes iterate (every ZDOMan mutation of
    //     them now bumps a counter);
    //   - the reference zone: CreateObject keeps only live zonesRange objects,
    //     so the lists depend on where the camera is;
    //   - the synced simulation distances.
    // A pass that created objects never caches, and neither does one that
    // leaves an uncreated object in either list. While the player moves the
    // zone always differs, so the small passes still run on demand; all idle,
    // a full pass still runs once a second.
    internal static class CreateDestroySkip
    {
        private static readonly AccessTools.FieldRef<ZNetScene,
            List<ZDO>> Near = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentObjects");
        private static readonly AccessTools.FieldRef<ZNetScene,
            List<ZDO>> Distant = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentDistantObjects");
        private static readonly AccessTools.FieldRef<ZNetScene,
            List<ZNetView>> Removed = AccessTools.FieldRefAccess<ZNetScene, List<ZNetView>>("m_tempRemoved");

        private static long s_version;
        /// <summary>
        /// -1 can never equal s_version, which starts at 0, so the first call can never skip.
        /// </summary>
        private static long s_versionAtFull = -1;
        private static Vector2s s_zoneAtFull;
        private static int s_nearDistAtFull = -1, s_totalDistAtFull = -1;
        private static int s_createdThisCall;
        private static bool s_classicAtFull;
        private static bool s_lastFullIdle;
        private static bool s_skipped;

        /// <summary>
        /// Far in the past, so the one-second window is already closed on the first call.
        /// </summary>
        private static float s_lastFullTime = -100f;

        internal static void Patch(Harmony h)
        {
            // Every path that could un-create a sector object, or make an object
            // land in a sector list the next pass iterates.
            void Hook(Type t, string m, string pre = null, string post = null)
            {
                h.Patch(AccessTools.Method(t, m), pre == null ? null : new HarmonyMethod(typeof(CreateDestroySkip), pre),
                    post == null ? null : new HarmonyMethod(typeof(CreateDestroySkip), post));
            }
            // Pre decides the skip and Post records the verdict; CreateObject only counts
            // creations, and every other hook just bumps the version.
            Hook(typeof(ZNetScene), "CreateDestroyObjects", "Pre", "Post");
            Hook(typeof(ZNetScene), "CreateObject", post: "Created");
            Hook(typeof(ZDOMan), "AddToSector", post: "Bump");
            Hook(typeof(ZDOMan), "InitialAddToSector", post: "Bump");
            Hook(typeof(ZDOMan), "RemoveFromSector", post: "Bump");
            Hook(typeof(ZDOMan), "AddIfPortal", post: "Bump");
            Hook(typeof(ZDOMan), "HandleDestroyedZDO", post: "Bump");
            Hook(typeof(ZDOMan), "DestroyZDO", post: "Bump");
            Hook(typeof(ZDOMan), "Load", post: "Bump");
            Hook(typeof(ZDOMan), "LoadChunks", post: "Bump");
            h.Patch(AccessTools.PropertySetter(typeof(ZDO), "Distant"), postfix: new HarmonyMethod(typeof(CreateDestroySkip), "Bump"));
            Hook(typeof(ZNetScene), "AddInstance", post: "Bump");
            h.Patch(AccessTools.Method(typeof(ZNetScene), "Destroy",
                new[] { typeof(GameObject) }), postfix: new HarmonyMethod(typeof(CreateDestroySkip), "Bump"));
            Hook(typeof(ZNetScene), "OnZDODestroyed", post: "Bump");
        }

        /// <summary>
        /// Any change to sector contents, to the Distant flag or to scene instances invalidates the
        /// cached verdict.
        /// </summary>
        private static void Bump() { s_version++; }
        private static void Created() { s_createdThisCall++; }

        private static bool Pre()
        {
            // Reset per call so Post counts only the objects this pass created, and so a skip left
            // over from an earlier call is never mistaken for this one.
            s_createdThisCall = 0;
            s_skipped = false;
            if (!Plugin.CreateSkipOn.Value || ZNet.instance == null || ZoneSystem.instance == null)
                return true;
            Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            // The synced simulation distances shape both lists (objects inside
            // the near distance go near, the rest out to the total distance go
            // distant); a config change mid-session must rebuild the verdict.
            SimulationDistance dists = ZNet.instance.GetSyncedSimulationDistance();
            // Skip only when the last full pass was idle and every input it rested on is
            // unchanged: the bump counter, the reference zone, all three synced distance values,
            // and less than one second since that pass.
            if (s_lastFullIdle && s_version == s_versionAtFull && zone == s_zoneAtFull
                && dists.NearSimulationDistance == s_nearDistAtFull
                && dists.TotalSimulationDistance == s_totalDistAtFull
                && dists.IsClassic == s_classicAtFull
                && Time.time - s_lastFullTime < 1f)
            {
                s_skipped = true;
                // Returning false cancels the original, and Post still runs; s_skipped tells Post
                // to keep the cached verdict rather than rebuild it from lists this call never
                // filled.
                return false; // provably the canceled branch
            }
            return true;
        }

        private static void Post(ZNetScene __instance)
        {
            if (s_skipped) { s_skipped = false; return; }
            var near = Near(__instance);
            var distant = Distant(__instance);
            bool creatable = false;
            for (int i = 0; i < near.Count && !creatable; i++)
                if (!near[i].Created) creatable = true;
            for (int i = 0; i < distant.Count && !creatable; i++)
                if (!distant[i].Created) creatable = true;
            // Coming back here means the pass failed every cancel test, which is
            // precisely the full passes that leave lists behind; the next pass
            // may then skip, provided nothing else changes in between.
            s_lastFullIdle = s_createdThisCall == 0 && Removed(__instance).Count == 0 && !creatable;
            // Taken after the pass, so bumps caused by the pass itself (AddInstance, Destroy) are
            // folded into the verdict instead of forcing another full pass.
            s_versionAtFull = s_version;
            s_zoneAtFull = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            SimulationDistance sd = ZNet.instance.GetSyncedSimulationDistance();
            s_nearDistAtFull = sd.NearSimulationDistance;
            s_totalDistAtFull = sd.TotalSimulationDistance;
            s_classicAtFull = sd.IsClassic;
            s_lastFullTime = Time.time;
        }
    }
}
