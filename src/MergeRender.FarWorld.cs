/*
 * Turns the world's saved object records into merged far-view geometry for buildings and, if
 * enabled, trees and rocks. FarWorldTick drives everything. It first reads every record in time
 * slices and files each piece into a cell through Template. After that it rescans zones that stay
 * loaded near the player, and otherwise calls FarWorldBuild. FarWorldBuild takes cells from a
 * queue ranked by WorldPickSlice, waits until every mesh of the cell has readable data, then hands
 * the cell to a thread-pool worker. The worker assembles, simplifies, packs and writes it, and
 * queues the result under s_farLock. FarBudget separately tunes upload rate and detail from
 * measured cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PerfMod
{
    internal static partial class MergeRender
    {
        /// <summary>
        /// adapts two knobs from measured cost: vertices uploaded per frame from main thread time,
        /// and the level of detail scale from shown triangles. Both only change on the
        /// once-a-second pass
        /// </summary>
        private static void FarBudget(float ms)
        {
            // moving average with weight 0.05, so a single 20 ms spike on an average of 1 ms lifts
            // it to only 1.95 ms
            s_farCpuMs = Mathf.Lerp(s_farCpuMs, ms, 0.05f);
            float now = Time.unscaledTime;
            if (now < s_farBudgetNext) return;
            s_farBudgetNext = now + 1f;
            // over budget halves the upload rate, never below 5000, while a quiet average under
            // 0.75 ms grows it by 5000 per second up to FarUploadVertsMax
            if (s_farCpuMs > FarCpuBudgetMs) FarUploadVertsPerFrame = Mathf.Max(5000, FarUploadVertsPerFrame / 2);
            else if (s_farCpuMs < 0.75f) FarUploadVertsPerFrame = Mathf.Min(FarUploadVertsMax, FarUploadVertsPerFrame + 5000);
            float prev = s_lodScale;
            // the gap between FarTriBudget and 4.8 million is a dead band where the scale holds
            bool over = FarTrisShown > FarTriBudget;
            bool under = FarTrisShown < 4_800_000;
            if (over)
            {
                s_underSince = -1f;
                // coarsens by 1.5 at most every 5 seconds, so from 1 it runs 1.5, 2.25, 3.375,
                // then caps at 4
                if (now >= s_lodNextUp && s_lodScale < 4f)
                {
                    s_lodScale = Mathf.Min(4f, s_lodScale * 1.5f);
                    s_lodNextUp = now + 5f;
                }
            }
            else if (under && s_lodScale > 1f)
            {
                // refining needs 20 unbroken seconds under the band per step, restarting the timer
                // each time, so 4 falls back to 1 only after 4 steps (2.67, 1.78, 1.19, 1).
                // Landing in the dead band resets the timer
                if (s_underSince < 0f) s_underSince = now;
                else if (now - s_underSince > 20f) { s_lodScale = Mathf.Max(1f, s_lodScale / 1.5f); s_underSince = now; }
            }
            else s_underSince = -1f;
            // logs only when the scale actually moved, not every second
            if (prev != s_lodScale) Plugin.Log.LogInfo(string.Format("far builds: {0:0.0} M triangles in {1} draws, detail {2}, main thread {3:0.00} ms",
                FarTrisShown / 1e6, FarDrawsShown, s_lodScale > 1f ? string.Format("coarser x{0:0.0}", s_lodScale) : "full", s_farCpuMs));
        }

        // a setting left at the default follows the game's far plane and the far lands reach
        private static float Reach(float setting, bool buildings)
        {
            // an explicit setting is returned as is, with no cap from the preset or the fog
            if (!Mathf.Approximately(setting, DefaultReach)) return setting;
            // at the default, a wider game far plane raises the reach up to MaxReach; for
            // buildings, a wider far lands reach can lift it up to FarLandsMaxReach. The preset
            // then caps both
            float reach = RenderHeimLink.FarPlane > setting ? Mathf.Min(RenderHeimLink.FarPlane, MaxReach) : setting;
            if (buildings && FarLandsLink.Reach > reach)
                reach = Mathf.Min(FarLandsLink.Reach, FarLandsMaxReach);
            return Mathf.Min(reach, s_presetReach);
        }
        private static float BuildReach => Reach(FarDistance, buildings: true);
        private static float FoliageReach => Reach(FoliageDistance, buildings: false);
        private static float OthersVegetation =>
            Mathf.Max(RenderHeimLink.VegetationRange, FarLandsLink.ForestRange);
        private static float BuildRange => Mathf.Min(BuildReach, FogLimit);
        /// <summary>
        /// the shown range may reach past the fog by FogShowMargin, while building and loading stop
        /// at the fog itself
        /// </summary>
        private static float ShowRange => Mathf.Min(BuildReach, FogLimit * FogShowMargin);
        private static float FoliageShowRange => Mathf.Min(FoliageReach, FogLimit * FogShowMargin);
        private static float FoliageRange => Mathf.Min(FoliageReach, FogLimit);
        private static float BuildLoadRange => Mathf.Min(BuildReach, FogLimit);
        private static float FoliageLoadRange => Mathf.Min(FoliageReach, FogLimit);

        /// <summary>
        /// treats far work as idle when the fog ends inside the zones the game already has loaded
        /// around the player, since those are drawn by the game. Forcing debug display never counts
        /// as idle
        /// </summary>
        private static bool FarIdle()
        {
            if (FarDebugShow) return s_farIdle = false;
            SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
            // half a zone is added because the player stands somewhere inside the centre zone
            float loaded = (sim.NearSimulationDistance + 0.5f) * ZoneSystem.instance.m_zoneSize;
            float fog = FogLimit;
            // hysteresis of 48 units: with a near distance of 2 and zone size 64, loaded is 160.
            // Idle starts once fog drops under 160 and ends only when fog reaches 208
            bool idle = s_farIdle ? fog < loaded + 48f : fog < loaded;
            s_farIdle = idle;
            return idle;
        }

        internal static bool FarIdleNow => s_farIdle;
        // level of detail ranges get stretched by this
        internal static float LodScale => s_lodScale;

        /// <summary>
        /// triangle count of a whole object, including inactive children, summed from index counts
        /// divided by 3 over every submesh, cached per object
        /// </summary>
        private static int TrisOf(GameObject go)
        {
            if (go == null) return 0;
            if (s_trisOf.TryGetValue(go, out int v)) return v;
            long t = 0;
            MeshFilter[] mfs = go.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < mfs.Length; i++)
            {
                MeshFilter mf = mfs[i];
                if (mf.sharedMesh == null) continue;
                for (int s = 0; s < mf.sharedMesh.subMeshCount; s++) t += mf.sharedMesh.GetIndexCount(s) / 3;
            }
            // the cache is dropped wholesale once it grows past InlineCompactVerts entries, not
            // trimmed
            if (s_trisOf.Count > InlineCompactVerts) s_trisOf.Clear();
            s_trisOf[go] = v = (int)t;
            return v;
        }

        /// <summary>
        /// trees and rocks count as foliage only without building, character or physics parts
        /// anywhere on them
        /// </summary>
        private static bool IsFoliage(GameObject prefab) =>
            prefab.GetComponent<WearNTear>() == null && prefab.GetComponent<Character>() == null
            && prefab.GetComponentInChildren<Rigidbody>(true) == null
            && (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null);

        /// <summary>
        /// builds the reusable merge recipe for a prefab hash in one of three kinds: static
        /// building, moving building or foliage. It returns null when the prefab doesn't fit the
        /// kind or has nothing opaque to draw
        /// </summary>
        private static FarTemplate Template(int hash, bool mover = false, bool foliage = false)
        {
            // each kind gets its own cache key for the same hash, by an xor for foliage or a
            // bitwise not for movers, so one prefab can be asked as all three
            int key = foliage ? hash ^ 1594497646 : mover ? ~hash : hash;
            if (s_farTemplates.TryGetValue(key, out FarTemplate t)) return t;
            // null is stored before any check, so every rejected prefab stays cached as null and
            // is never inspected again
            s_farTemplates[key] = null;
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            if (prefab == null) return null;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (foliage ? !IsFoliage(prefab) : wnt == null) return null;
            bool moves = prefab.GetComponentInChildren<Rigidbody>(true) != null;
            // a building with a rigidbody belongs only to the mover kind and one without only to
            // the static kind
            if (!foliage && moves != mover) return null;
            ZNetView nview = prefab.GetComponent<ZNetView>();
            // the prefab's own scale is the default, and pieces whose network view syncs their
            // initial scale read their real one per record
            t = new FarTemplate { Scale = prefab.transform.localScale, SyncScale = nview != null && nview.m_syncInitialScale };
            // worn, broken and wet states stay out, only the new look is captured
            var skip = new List<Transform>();
            Transform snow = null;
            if (wnt != null)
            {
                // a state object shared with the new look is kept, or the whole piece would be
                // skipped
                foreach (GameObject state in new[] { wnt.m_worn, wnt.m_broken, wnt.m_wet })
                    if (state != null && state != wnt.m_new) skip.Add(state.transform);
                foreach (MeshRenderer state in new[] { wnt.m_snowWorn, wnt.m_snowBroken })
                    if (state != null) skip.Add(state.transform);
                // the snow child is usually inactive in the prefab, so it is exempted from the
                // hidden check below and tagged per part instead
                snow = wnt.m_snow != null ? wnt.m_snow.transform : null;
            }
            var chosen = new HashSet<Renderer>();
            var inLod = new HashSet<Renderer>();
            foreach (LODGroup lg in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lg.GetLODs();
                // foliage takes its coarsest level, buildings their finest
                int keep = foliage ? lods.Length - 1 : 0;
                for (int li = 0; li < lods.Length; li++)
                    foreach (Renderer r in lods[li].renderers)
                    {
                        if (r == null) continue;
                        inLod.Add(r);
                        // renderers found in any other level are excluded below, while renderers
                        // outside every LOD group are always taken
                        if (li == keep) chosen.Add(r);
                    }
                // CullK keeps the largest ratio of world size to the last transition height over
                // all groups. Size 10 at scale 1 with height 0.02 gives 500
                if (foliage && lods.Length != 0 && lods[lods.Length - 1].screenRelativeTransitionHeight > 0f)
                {
                    Vector3 ls = lg.transform.lossyScale;
                    float size = lg.size * Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z));
                    t.CullK = Mathf.Max(t.CullK, size / lods[lods.Length - 1].screenRelativeTransitionHeight);
                }
            }
            // part matrices end up relative to the prefab root, so each piece's own position,
            // rotation and scale can be applied on top
            Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
            foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!mr.enabled) continue;
                if (inLod.Contains(mr) && !chosen.Contains(mr)) continue;
                bool hidden = false;
                // the walk stops at the prefab's parent, so an inactive root hides everything
                for (Transform tr = mr.transform; tr != null && tr != prefab.transform.parent; tr = tr.parent)
                    if (!tr.gameObject.activeSelf && (snow == null || tr != snow)) { hidden = true; break; }
                if (hidden) continue;
                bool skipped = false;
                foreach (Transform sk in skip)
                    if (mr.transform.IsChildOf(sk)) { skipped = true; break; }
                if (skipped) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Material[] mats = mr.sharedMaterials;
                // opaque materials only
                bool opaque = true;
                // render queues from 2500 up are transparent in Unity's ordering; a single such or
                // missing material drops the whole renderer
                foreach (Material mat in mats)
                    if (mat == null || mat.renderQueue >= 2500) { opaque = false; break; }
                if (!opaque) continue;
                t.Parts.Add((mf.sharedMesh, mats, toLocal * mr.transform.localToWorldMatrix, mr.gameObject.layer, mr,
                    snow != null && mr.transform.IsChildOf(snow)));
                // every material used is registered so it can later be found again by its key
                foreach (Material mat in mats) s_farMats[MatKey(mat)] = mat;
            }
            // a prefab with no usable part is left as the cached null from above
            if (t.Parts.Count == 0) return null;
            t.Foliage = foliage;
            return s_farTemplates[key] = t;
        }

        /// <summary>
        /// true means the mesh needs no more waiting, either data is stored or the mesh is known to
        /// have none (stored as null, and skipped when building jobs)
        /// </summary>
        private static bool MeshData(Mesh m)
        {
            if (s_farMeshData.ContainsKey(m)) return true;
            Mesh src = m;
            if (!m.isReadable)
            {
                // unreadable meshes wait for their copy
                if (!s_readable.TryGetValue(m, out src)) { RequestCopy(m); return false; }
                // a copy lookup that yielded null marks the mesh as permanently without data
                if (src == null) { s_farMeshData[m] = null; return true; }
            }
            // data comes from the readable copy but is stored under the original mesh, which is
            // what templates refer to
            var md = new FarMeshData { V = src.vertices, N = src.normals, T = src.tangents, Sub = new int[src.subMeshCount][] };
            ReadAttributes(src, out md.C, md.U);
            for (int i = 0; i < md.Sub.Length; i++) md.Sub[i] = src.GetTriangles(i);
            s_farMeshData[m] = md;
            return true;
        }

        /// <summary>
        /// finds up to six areas with many building pieces, plus the custom spawn point, to build
        /// round after the cells in reach
        /// </summary>
        private static void FindBases()
        {
            s_bases.Clear();
            var cells = new Dictionary<long, (int n, Vector3 sum)>();
            foreach (KeyValuePair<long, List<FarPiece>> e in s_worldCells)
            {
                if (e.Value.Count == 0 || e.Value[0].T.Foliage) continue;
                Vector3 p = e.Value[0].Pos;
                // x goes to the high 32 bits and z, cast through uint, to the low 32, so negative
                // z can't spill into x
                long key = (long)Mathf.FloorToInt(p.x / AreaMargin) << 32 ^ (uint)Mathf.FloorToInt(p.z / AreaMargin);
                cells.TryGetValue(key, out var v);
                // each cell adds its first piece position weighted by its piece count, so the area
                // centre leans to the dense cells
                cells[key] = (v.n + e.Value.Count, v.sum + p * e.Value.Count);
            }
            // only areas worth walking to, not the lone hut between them
            foreach (var c in cells.Values.Where(v => v.n >= 300).OrderByDescending(v => v.n).Take(6))
                s_bases.Add(c.sum / c.n);
            // a missing or failing profile only costs the spawn point, the areas found stay
            try
            {
                PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (prof != null && prof.HaveCustomSpawnPoint()) s_bases.Add(prof.GetCustomSpawnPoint());
            }
            catch { }
            Plugin.Log.LogInfo(string.Format("far builds: {0} home areas to build round once the view from here is done", s_bases.Count));
        }

        /// <summary>
        /// one step of the far world work per call: scanning records, rescanning newly loaded
        /// zones, or building
        /// </summary>
        private static void FarWorldTick()
        {
            if (Plugin.FarWorldOn == null || !Plugin.FarWorldOn.Value) return;
            // the scan reads the zones the game has loaded, which is only the own radius, so once the scan has
            // finished the zones beyond keep getting looked at on their own as the player walks
            if (s_scanAt < 0)
            {
                // a copy of the record list, so a scan spread over many ticks walks a fixed set
                s_scanList = new List<ZDO>(ZdosById(ZDOMan.instance).Values);
                s_scanAt = 0;
                s_worldCells.Clear(); s_moverZdos.Clear(); s_indexed.Clear(); s_rescanFor = null;
            }
            if (s_scanList != null)
            {
                // Scanning is time-sliced so each tick only spends about a millisecond reading
                // entries, then resumes from s_scanAt.
                long scanUntil = Now + (long)(1.0 / Clock.TickMs);
                while (s_scanAt < s_scanList.Count && Now < scanUntil)
                {
                    ZDO zdo = s_scanList[s_scanAt];
                    if (zdo == null) { s_scanAt++; continue; }
                    Vector2s sect = zdo.GetSector();
                    // a rescan only takes records in the pending zones, while a full scan marks
                    // every zone it meets as read
                    if (s_rescanFor != null)
                    {
                        if (!s_rescanFor.Contains(sect)) { s_scanAt++; continue; }
                    }
                    else s_indexed.Add(sect);
                    // order matters: static building first, then mover, then foliage, and a mover
                    // record is only remembered and never filed into a cell
                    FarTemplate t = Template(zdo.GetPrefab());
                    bool foliage = false;
                    if (t == null)
                    {
                        if (Template(zdo.GetPrefab(), mover: true) != null)
                        {
                            s_moverZdos.Add(zdo);
                            s_scanAt++;
                            continue;
                        }
                        if (Plugin.FarFoliageOn == null || !Plugin.FarFoliageOn.Value) { s_scanAt++; continue; }
                        t = Template(zdo.GetPrefab(), foliage: true);
                        if (t == null) { s_scanAt++; continue; }
                        foliage = true;
                    }
                    Vector3 scale = t.Scale;
                    // a synced vector scale wins, a zero vector falls back to the scalar value
                    // defaulting to the prefab's x scale
                    if (t.SyncScale)
                    {
                        Vector3 s = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                        if (s != Vector3.zero) scale = s;
                        else
                        {
                            float f = zdo.GetFloat(ZDOVars.s_scaleScalarHash, scale.x);
                            scale = new Vector3(f, f, f);
                        }
                    }
                    Vector3 pos = zdo.GetPosition();
                    // foliage goes under a shifted key, so trees and buildings in one area form
                    // separate cells
                    long cell = CellOf(pos) + (foliage ? FoliageOffset : 0);
                    if (!s_worldCells.TryGetValue(cell, out List<FarPiece> cellList))
                        s_worldCells[cell] = cellList = new List<FarPiece>();
                    cellList.Add(new FarPiece { T = t, Pos = pos, Rot = zdo.GetRotation(),
                        Scale = scale, Snow = zdo.GetFloat(ZDOVars.s_snow, 0f) });
                    s_scanAt++;
                }
                // a full scan ends by finding bases and checking foliage, a rescan only marks its
                // zones as read and keeps existing cells
                if (s_scanAt >= s_scanList.Count)
                {
                    if (s_rescanFor != null)
                    {
                        Plugin.Log.LogInfo(string.Format("far builds: {0} newly generated zones read", s_rescanFor.Count));
                        foreach (Vector2s z in s_rescanFor) s_indexed.Add(z);
                        s_rescanFor = null;
                    }
                    else
                    {
                        Plugin.Log.LogInfo(string.Format("far builds: world scanned, {0} cells with pieces", s_worldCells.Count));
                        FindBases(); FoliageValidate();
                    }
                    s_scanList = null;
                }
                return; // one thing per tick, no far builds while reading the world
            }
            // reading zones that showed up loaded after the scan took over, the player outside the own radius keeps getting close to new territory
            float now = Time.unscaledTime;
            // loaded zones are checked every 2 seconds over the square of zones within the near
            // simulation distance, (2r+1) squared in all
            if (now >= s_newZonesNext)
            {
                s_newZonesNext = now + 2f;
                // only the zones within the simulation distance
                Vector2s pz = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
                int r = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
                for (int zx = -r; zx <= r; zx++)
                    for (int zy = -r; zy <= r; zy++)
                    {
                        Vector2s z = new Vector2s(pz.x + zx, pz.y + zy);
                        // a zone already read or not loaded forgets its sighting, so the 5 seconds
                        // must be unbroken
                        if (s_indexed.Contains(z) || !ZoneSystem.instance.IsZoneLoaded(z)) { s_zoneSeen.Remove(z); continue; }
                        // first sighting only notes the time; the Add below runs only once a zone
                        // has stayed loaded past 5 seconds
                        if (!s_zoneSeen.TryGetValue(z, out float seen)) { s_zoneSeen[z] = now; continue; }
                        // still showing up loaded, this is a steady one and not one spawn already gone again
                        if (now - seen > 5f && (s_rescanPending ?? (s_rescanPending = new HashSet<Vector2s>())).Add(z)) { }
                    }
                // pending zones become the rescan set, and a fresh record list restarts scanning
                // from the next tick
                if (s_rescanPending != null && s_rescanPending.Count > 0)
                {
                    s_rescanFor = s_rescanPending; s_rescanPending = null;
                    foreach (Vector2s z in s_rescanFor) s_zoneSeen.Remove(z);
                    s_scanList = new List<ZDO>(ZdosById(ZDOMan.instance).Values);
                    s_scanAt = 0;
                    return;
                }
            }
            FarWorldBuild();
        }

        /// <summary>
        /// chooses one cell and sends it to a worker once all its meshes can be read; on a frame
        /// with no pick, no free worker or unread meshes it returns without building
        /// </summary>
        private static void FarWorldBuild()
        {
            float now = Time.unscaledTime;
            // nothing new since the last list, leave it alone
            if (now >= s_worldNextPick && s_worldQueue.Count == 0
                && s_worldIdleCells == s_worldCells.Count && s_worldIdleBuilt == s_worldBuilt.Count
                && Utils.DistanceXZ(ZNet.instance.GetReferencePosition(), s_worldIdleAt) < CellSize)
                s_worldNextPick = now + 0.5f;
            // the run is skipped for half a second when nothing changed since the last ranking:
            // empty queue, same cell and build counts, and the player within one cell of where it
            // ran. A run already under way continues regardless
            if (s_worldScanAt >= 0 || now >= s_worldNextPick) WorldPickSlice(now);
            s_tPickEnd = Now;
            Vector3 playerPos = ZNet.instance.GetReferencePosition();
            // queue entries built meanwhile are skipped unless they need a finer build for the
            // player's position
            if (s_worldPick == NoPick)
                while (s_worldQueueAt < s_worldQueue.Count)
                {
                    long next = s_worldQueue[s_worldQueueAt++].Value;
                    // a queued cell may have been built meanwhile
                    if ((s_worldBuilt.Contains(next) || HaveFar(next)) && !NeedsFine(next, playerPos)) continue;
                    s_worldPick = next;
                    break;
                }
            // WorkersInFlight caps the number of cells being built in the background at once
            if (s_worldPick == NoPick || s_worldInFlight >= WorkersInFlight) return;
            List<FarPiece> pieces = s_worldCells[s_worldPick];
            bool ready = true;
            // every mesh read once globally
            foreach (FarPiece fp in pieces)
                foreach (var pt in fp.T.Parts)
                    if (!s_farMeshData.ContainsKey(pt.Mesh) && (!FarBudgetLeft || !MeshData(pt.Mesh))) ready = false;
            // the pick stays set, so the same cell is tried again next tick while meshes are read
            // within FarBudgetLeft
            if (!ready) return;
            long cid = s_worldPick;
            if (NeedsFine(cid, playerPos)) s_fineQueued.Add(cid);
            // the cell counts as built from here on, even if the worker later fails
            s_worldBuilt.Add(cid);
            if (pieces[0].T.Foliage) { s_folSig[cid] = FolSig(pieces); s_folSigDirty = true; }
            s_worldPick = NoPick;
            // cells line up to the build chunk grid, so the origin matches the chunk boundaries
            Vector3 origin = new Vector3(
                Mathf.Floor(pieces[0].Pos.x / CellSize) * CellSize, 0f,
                Mathf.Floor(pieces[0].Pos.z / CellSize) * CellSize);
            // cluster is decided from the cell origin and player position now, not on the worker
            float cluster = ClusterFor(origin, playerPos);
            var jobs = new List<FarJob>();
            foreach (FarPiece fp in pieces)
                foreach (var pt in fp.T.Parts)
                {
                    // pieces with snow up to 0.25 lose their snow parts, and parts without data
                    // are dropped
                    if (pt.Snow && fp.Snow <= 0.25f) continue; // snow parts only where the piece carries snow
                    if (!s_farMeshData.TryGetValue(pt.Mesh, out FarMeshData md) || md == null) continue;
                    var j = new FarJob { Piece = fp, Data = md, Mats = pt.Mats, Local = pt.Local };
                    j.Proto.Layer = pt.Layer;
                    j.Proto.TakeRenderer(pt.Renderer);
                    j.Proto.Frozen = fp.T.Foliage;
                    // snow from 0.25 to 1 maps to 0 to 1 and rounds to steps of 1/SettleSeconds;
                    // snow 0.625 maps to 0.5
                    if (pt.Snow) j.Proto.SnowLevel = Mathf.Round(Mathf.Clamp01(Utils.Remap(fp.Snow, 0.25f, 1f, 0f, 1f)) * SettleSeconds) / SettleSeconds;
                    jobs.Add(j);
                }
            // material keys are gathered on this thread before the worker starts
            foreach (FarJob j in jobs)
                foreach (Material m in j.Mats) j.Keys.Add(MatKey(m));
            string path = FarPath(cid, pieces[0].T.Foliage);
            // counted before queueing, so the worker cap holds at once
            Interlocked.Increment(ref s_worldInFlight);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    FarCell cell = FarAssemble(cid, origin, jobs);
                    // a null cell still reaches the finally block, so the cell is reported done
                    // either way
                    if (cell == null) return;
                    cell.Cluster = cluster;
                    // cluster above FarCluster switches simplification to its coarser mode
                    foreach (FarGroup g in cell.Groups) Simplify(g, cluster, cluster > FarCluster);
                    foreach (FarGroup g in cell.Groups)
                    {
                        Pack(g);
                        DropUnpacked(g);
                    }
                    FarWrite(path, cell);
                    lock (s_farLock) s_farReady.Enqueue(cell);
                }
                catch (Exception e) { Plugin.Log.LogWarning("far builds: world cell failed: " + e.Message); }
                finally
                {
                    // runs on success, null or exception, freeing the slot and reporting the cell
                    // id
                    Interlocked.Decrement(ref s_worldInFlight);
                    lock (s_farLock) s_worldDone.Enqueue(cid);
                }
            });
        }

        /// <summary>
        /// ranks cells for building in time slices, keeping the best WorldQueueSize in order of
        /// score. A run spans frames until every key is visited, then replaces the build queue
        /// </summary>
        private static void WorldPickSlice(float now)
        {
            // start of a selection run, the keys carry no order of their own
            if (s_worldScanAt < 0)
            {
                Vector3 rp = ZNet.instance.GetReferencePosition();
                // which way the player is going, cells ahead count as nearer
                float dt = now - s_lastPickAt;
                // heading is the smoothed speed between runs, only taken when the last run was
                // under 3 seconds ago
                if (s_lastPickAt > 0f && dt > 0f && dt < 3f)
                    s_heading = Vector3.Lerp(s_heading, (rp - s_lastRef) / dt, 0.5f);
                s_heading.y = 0f;
                s_lastRef = rp; s_lastPickAt = now;
                s_worldNextPick = now + 0.5f;
                float hs = s_heading.magnitude;
                // below 0.5 units per second there is no direction; otherwise cells ahead gain up
                // to speed times 40, at most 1500
                s_scanDir = hs > 0.5f ? s_heading / hs : Vector3.zero;
                s_scanAhead = Mathf.Min(hs * 40f, 1500f);
                // position and reaches are frozen for the run, so all of one run's scores compare
                // alike
                s_scanReach = BuildReach; s_scanFolReach = FoliageReach;
                s_scanRef = rp;
                s_worldQueueNext.Clear();
                s_scanWorst = float.MaxValue;
                s_worldScan.Clear();
                s_worldScan.AddRange(s_worldCells.Keys);
                s_worldScanAt = 0;
            }
            // checks the clock only every 64 keys
            long scanUntil = Now + (long)(WorldSliceMs / Clock.TickMs);
            Vector3 playerPos = s_scanRef;
            Vector3 ahead = s_scanDir;
            float aheadFade = s_scanAhead, reach = s_scanReach, folReach = s_scanFolReach;
            for (; s_worldScanAt < s_worldScan.Count; s_worldScanAt++)
            {
                if ((s_worldScanAt & 63) == 63 && Now > scanUntil) return; // continue from here next frame
                long key = s_worldScan[s_worldScanAt];
                if (!s_worldCells.TryGetValue(key, out List<FarPiece> list) || list.Count == 0) continue;
                // cells already built are skipped unless they need a finer build
                if ((HaveFar(key) || s_worldBuilt.Contains(key)) && !NeedsFine(key, playerPos)) continue;
                Vector3 center = list[0].Pos;
                bool foliage = list[0].T.Foliage;
                float dx = center.x - playerPos.x, dz = center.z - playerPos.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                float score;
                // cells in reach score their distance less the ahead bonus times the cosine toward
                // heading. At 10 units per second the bonus is 400, so a cell 1000 away dead ahead
                // scores 600, one behind stays 1000
                if (dist < (foliage ? folReach : reach) || !foliage && RemoteInReach(key, playerPos, reach))
                    score = dist > 1f && aheadFade > 0f ? dist - aheadFade * Mathf.Max(0f, (dx * ahead.x + dz * ahead.z) / dist) : dist;
                else
                {
                    // out of reach cells are kept only near a base, scored 100000 plus base
                    // distance so they rank after every cell in reach
                    float near = float.MaxValue;
                    foreach (Vector3 b in s_bases) near = Mathf.Min(near, Utils.DistanceXZ(center, b));
                    if (near >= (foliage ? folReach : reach)) continue; // not a base either, stays with the game
                    // cells round a base come after every cell in reach, nearest base first
                    score = 100000f + near;
                }
                // once the queue is full, anything not better than its last entry is skipped
                // without inserting
                if (score >= s_scanWorst) continue;
                var q = s_worldQueueNext;
                int pos = q.Count;
                while (pos > 0 && q[pos - 1].Key > score) pos--;
                // insertion from the back keeps equal scores in arrival order
                q.Insert(pos, new KeyValuePair<float, long>(score, key));
                // the worst entry drops off and sets the bar for later keys
                if (q.Count > WorldQueueSize) { q.RemoveAt(WorldQueueSize); s_scanWorst = q[q.Count - 1].Key; }
            }
            // the finished ranking replaces the queue, and any pick waiting on mesh data is
            // dropped and found again from the new list
            s_worldScanAt = -1; s_worldScan.Clear();
            s_worldQueue.Clear(); s_worldQueue.AddRange(s_worldQueueNext);
            s_worldQueueAt = 0; s_worldPick = NoPick;
            // snapshot for the unchanged check in FarWorldBuild
            s_worldIdleCells = s_worldCells.Count;
            s_worldIdleBuilt = s_worldBuilt.Count;
            s_worldIdleAt = playerPos;
        }
    }
}
