using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
namespace PerfMod
{
    // ZNetScene.HaveInstanceInSector tests every instance against the sector.
    // Here instances are sorted once into static ones, indexed by their zone,
    // and movable ones (parented, or carrying a ZSyncTransform, a Rigidbody or
    // a Character), which are still tested by position. New instances wait in
    // a pending list until they are sorted, either in Tick or in the prefix.
    internal static class ZoneUnload
    {
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        private static readonly AccessTools.FieldRef<ZNetScene, List<ZNetView>> Removed =
            AccessTools.FieldRefAccess<ZNetScene, List<ZNetView>>("m_tempRemoved");
        private class Entry
        {
            public bool Movable;
            public Vector2s Zone;
            // False while the view is still in the pending list.
            public bool Sorted;
        }
        private static readonly Dictionary<ZNetView, Entry> s_entries = new Dictionary<ZNetView, Entry>();
        private static readonly Dictionary<Vector2s, List<ZNetView>> s_static = new Dictionary<Vector2s, List<ZNetView>>();
        private static readonly List<ZNetView> s_movable = new List<ZNetView>();
        internal static void Patch(Harmony h)
        {
            Type t = typeof(ZoneUnload);
            h.Patch(AccessTools.Method(typeof(ZNetScene), "HaveInstanceInSector"),
                prefix: new HarmonyMethod(t, nameof(Prefix)));
            h.Patch(AccessTools.Method(typeof(ZNetScene), "AddInstance"),
                prefix: new HarmonyMethod(t, nameof(BeforeAdd)),
                postfix: new HarmonyMethod(t, nameof(AfterAdd)));
            h.Patch(AccessTools.Method(typeof(ZNetScene), "Destroy", new[] { typeof(GameObject) }),
                prefix: new HarmonyMethod(t, nameof(BeforeDestroy)));
            h.Patch(AccessTools.Method(typeof(ZNetScene), "OnZDODestroyed"),
                prefix: new HarmonyMethod(t, nameof(BeforeZdoDestroyed)));
            h.Patch(AccessTools.Method(typeof(ZNetScene), "RemoveObjects"),
                postfix: new HarmonyMethod(t, nameof(AfterRemove)));
            h.Patch(AccessTools.Method(typeof(ZNetScene), "Shutdown"),
                postfix: new HarmonyMethod(t, nameof(Clear)));
            h.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(t, nameof(Clear)));
        }
        // AddInstance replaces m_instances[zdo] unconditionally, so a replaced
        // view is forgotten before the new one is added.
        private static void BeforeAdd(ZNetScene __instance, ZDO zdo, ZNetView nview)
        {
            // The cast compares references so a destroyed-but-equal view still counts as the same
            // object.
            if (Instances(__instance).TryGetValue(zdo, out ZNetView old) && (object)old != nview) Forget(old);
        }
        private static void AfterAdd(ZNetView nview)
        {
            // A view already tracked is never queued twice.
            if ((object)nview == null || s_entries.ContainsKey(nview)) return;
            s_entries[nview] = new Entry();
            s_pending.Add(nview);
        }
        private static void BeforeDestroy(ZNetScene __instance, GameObject go)
        {
            if (!go) return;
            ZNetView v = go.GetComponent<ZNetView>();
            // The scene's current view for the ZDO is forgotten, which may differ from the
            // component on the destroyed object.
            if (v && v.GetZDO() != null && Instances(__instance).TryGetValue(v.GetZDO(), out ZNetView cur)) Forget(cur);
        }
        private static void BeforeZdoDestroyed(ZNetScene __instance, ZDO zdo)
        {
            if (Instances(__instance).TryGetValue(zdo, out ZNetView v)) Forget(v);
        }
        // Forgets every view RemoveObjects collected in m_tempRemoved.
        private static void AfterRemove(ZNetScene __instance)
        {
            foreach (ZNetView v in Removed(__instance)) Forget(v);
        }
        // Runs after both Shutdown and Awake, so a new world starts with empty lists.
        private static void Clear()
        {
            s_entries.Clear();
            s_static.Clear();
            s_movable.Clear();
            s_pending.Clear();
        }
        private static void Forget(ZNetView v)
        {
            if ((object)v == null || !s_entries.TryGetValue(v, out Entry e)) return;
            s_entries.Remove(v);
            // Pending views are in no index yet, so only the pending list holds them.
            if (!e.Sorted) { s_pending.Remove(v); return; }
            if (e.Movable) s_movable.Remove(v);
            else if (s_static.TryGetValue(e.Zone, out List<ZNetView> l)) l.Remove(v);
        }
        private static void Sort(ZNetView v, Entry e)
        {
            e.Sorted = true;
            // Parenting, physics, sync or a character lets the position change, so such views
            // cannot stay under one zone key.
            e.Movable = v.transform.parent != null
                || v.GetComponent<ZSyncTransform>() != null
                || v.GetComponent<Rigidbody>() != null
                || v.GetComponent<Character>() != null;
            if (e.Movable) { s_movable.Add(v); return; }
            // The zone is fixed at sort time; static views are assumed never to move.
            e.Zone = ZoneSystem.GetZone(v.transform.position);
            if (!s_static.TryGetValue(e.Zone, out List<ZNetView> l)) s_static[e.Zone] = l = new List<ZNetView>();
            l.Add(v);
        }
        // Rebuilds the indexes when the count diverges from the instance
        // dictionary; every instance is queued as pending again.
        private static void Rebuild(ZNetScene __instance)
        {
            // Clear also empties the pending list, so every instance is queued afresh.
            Clear();
            foreach (var kv in Instances(__instance))
                if ((object)kv.Value != null && !s_entries.ContainsKey(kv.Value))
                {
                    s_entries[kv.Value] = new Entry();
                    s_pending.Add(kv.Value);
                }
        }
        // Sorts pending views within a 0.3 ms budget.
        internal static void Tick()
        {
            if (s_pending.Count == 0 || !Plugin.ZoneUnloadOn.Value) return;
            // Converts 0.3 ms into Stopwatch ticks, the unit the loop compares against.
            long end = Stopwatch.GetTimestamp() + (long)(0.3 / Clock.TickMs);
            // Walking backward keeps RemoveAt from shifting entries still to be visited; destroyed
            // or already sorted views stay pending.
            for (int i = s_pending.Count - 1; i >= 0 && Stopwatch.GetTimestamp() < end; i--)
            {
                ZNetView v = s_pending[i];
                if (v && s_entries.TryGetValue(v, out Entry e) && !e.Sorted)
                {
                    Sort(v, e);
                    s_pending.RemoveAt(i);
                }
            }
        }
        // Sorts everything still pending, then answers from the static index
        // of the sector and from the movable list.
        private static bool Prefix(ZNetScene __instance, Vector2s sector, ref bool __result)
        {
            if (!Plugin.ZoneUnloadOn.Value) return true;
            // A count mismatch means a hook missed an add or remove; rebuilding restores agreement
            // at the cost of resorting everything.
            if (s_entries.Count != Instances(__instance).Count) Rebuild(__instance);
            if (s_pending.Count > 0)
            {
                foreach (ZNetView v in s_pending)
                    if (v && s_entries.TryGetValue(v, out Entry e)) Sort(v, e);
                // Views that were destroyed or sorted nowhere stay pending for a later pass.
                s_pending.RemoveAll(p => s_entries.TryGetValue(p, out Entry pe) && pe.Sorted);
            }
            bool found = false;
            if (s_static.TryGetValue(sector, out List<ZNetView> plist))
            {
                s_fix.Clear();
                foreach (ZNetView v in plist)
                {
                    if (!v) continue;
                    // A static view that has since gained a parent may move, so it is moved into
                    // the movable list.
                    if (v.transform.parent != null) { s_fix.Add(v); continue; }
                    // Distant views do not keep a sector alive, matching the movable check below.
                    if (!v.m_distant) { found = true; break; }
                }
                foreach (ZNetView v in s_fix)
                {
                    plist.Remove(v);
                    // Deferred to here because changing plist during its foreach would throw.
                    s_entries[v].Movable = true;
                    s_movable.Add(v);
                }
            }
            if (!found)
                foreach (ZNetView v in s_movable)
                    if (v && !v.m_distant && ZoneSystem.GetZone(v.transform.position) == sector) { found = true; break; }
            __result = found;
            return false;
        }
        private static readonly List<ZNetView> s_pending = new List<ZNetView>();
        // Views that just gained the parent that makes them movable, applied
        // after the plist iteration.
        private static readonly List<ZNetView> s_fix = new List<ZNetView>();
    }
}
