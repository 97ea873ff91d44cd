using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PerfMod
{
    // ================= merge =================
    internal static partial class MergeRender
    {
        // Applies a remote area listing: every manifest entry becomes a world piece in its cell, and the
        // area stays pending until each touched cell has been built.
        private static void RemoteAreaApply(long area, uint hash, List<FarEntry> list)
        {
            // Ask and built records for the area are cleared first, so the area is neither
            // re-asked for nor treated as complete while this listing is being applied.
            s_remoteAsked.Remove(area);
            s_remoteBuilt.Remove(area);
            // A zero hash means the listing is empty. The area is dropped outright and nothing
            // stays pending.
            if (hash == 0) { DropArea(area); s_remotePending.Remove(area); s_remoteDirty = true; return; }
            // any prior picture of this area is stale
            StaleArea(area);

            var touched = new HashSet<long>();
            // lim sits just under 64 so the Min clamp below keeps pieces inside the area's own
            // cells.
            float ax, az; FarManifest.OriginOf(area, out ax, out az); const float lim = 63.998f;
            foreach (var f in list)
            {
                var t = Template(f.Prefab, false, false);
                // Entries whose prefab has no template are skipped, so they never touch a cell.
                if (t == null) continue;
                // clamp to the area's far edge so a piece never lands in the neighbouring area
                var pos = new Vector3(Mathf.Min(f.X, ax + lim), f.Y, Mathf.Min(f.Z, az + lim));
                var cell = CellOf(pos);
                List<FarPiece> b;
                if (!s_worldCells.TryGetValue(cell, out b)) s_worldCells[cell] = b = new List<FarPiece>();
                b.Add(new FarPiece { T = t, Pos = pos,
                    Rot = new Quaternion(f.QX, f.QY, f.QZ, f.QW),
                    Scale = f.Scaled ? new Vector3(f.SX, f.SY, f.SZ) : t.Scale,
                    Snow = f.Snow ? 1f : 0f });
                touched.Add(cell);
            }
            // If nothing landed, the area completes right away. Every stale cell in it is dropped,
            // because the empty keep set covers none of them.
            if (touched.Count == 0) { DropStale(area, touched); s_remotePending.Remove(area); s_remoteBuilt[area] = hash; s_remoteDirty = true; return; }
            // The tuple holds the hash, the cells still to build (drained by RemoteTick) and a
            // fixed copy kept for DropStale once the build completes.
            s_remotePending[area] = (hash, touched, new HashSet<long>(touched));
            // A cell listed by two areas reports only to the area applied last.
            foreach (var cell in touched) s_pendingArea[cell] = area;       // each built cell reports back to this area
        }

        internal static void RemoteChanged(long area, uint hash)
        {
            // Terrain: its own picture. 0 = the author cleared — the zone drops back to the stock terrain;
            // anything else gets asked for.
            if (FarManifest.IsTerrain(area))
            {
                uint got;
                // The same terrain hash as the one already held means nothing to do.
                if (s_remoteTerrain.TryGetValue(area, out got) && got == hash) return;
                s_remoteTerrain.Remove(area);
                s_remoteAsked.Remove(area);
                if (hash == 0) FarTerrain.RemoteZone(area, null);
                return;
            }
            uint built;
            if (s_remoteBuilt.TryGetValue(area, out built) && built == hash) return;
            s_remotePending.Remove(area);
            s_remoteAsked.Remove(area);
            // Recording 0 as built means a later zero hash matches and returns early, with no
            // re-ask.
            if (hash == 0) { DropArea(area); s_remoteBuilt[area] = 0; }   // area empty now; 0 matches, no re-ask
            else { StaleArea(area); s_remoteBuilt.Remove(area); }     // dormant until the fetch lands
            s_remoteDirty = true;
        }

        // which area a cell's picture belongs to — memory, then disk, then its own corner
        private static bool InArea(long id, long area, out Vector3 origin)
        {
            FarCell f; DiskCell d;
            if (s_far.TryGetValue(id, out f)) origin = f.Origin;
            else if (s_farDisk.TryGetValue(id, out d)) origin = d.Origin;
            else origin = OriginOf(id, false);
            return AreaOfCell(origin) == area;
        }

        // Our picture for an area is superseded: mark its non-foliage cells stale and let go of any
        // unbuilt world cells for it.
        private static void StaleArea(long area)
        {
            foreach (var id in CellsOfArea(area))
            {
                FarCell f; DiskCell d;
                // Foliage cells are not marked stale. StaleArea, DropArea and RingTick all leave
                // foliage alone.
                if ((s_far.TryGetValue(id, out f) && !f.Foliage) || (s_farDisk.TryGetValue(id, out d) && !d.Foliage)) s_remoteStale.Add(id);
                List<FarPiece> b;
                // Only the first piece is checked for foliage, so a list is treated as all-foliage
                // or none.
                if (s_worldCells.TryGetValue(id, out b) && b.Count > 0 && !b[0].T.Foliage)
                {
                    s_worldCells.Remove(id); s_worldBuilt.Remove(id);
                }
            }
        }

        // Drops the stale cells of an area that the new listing no longer covers, in memory and on disk.
        private static void DropStale(long area, HashSet<long> keep)
        {
            // ToList takes a snapshot first, because the loop removes from s_remoteStale.
            foreach (var id in s_remoteStale.Where(id => { Vector3 o; return !keep.Contains(id) && InArea(id, area, out o); }).ToList())
            {
                s_remoteStale.Remove(id);
                FarCell f;
                if (s_far.TryGetValue(id, out f)) FarDrop(f, true);
                else if (s_farDisk.TryGetValue(id, out DiskCell d))
                {
                    // Delete failures are ignored. The index entry is still removed, so a leftover
                    // file is no longer referenced.
                    try { File.Delete(d.Path); } catch { }
                    s_farDisk.Remove(id); MarkSupers(d.Origin);
                }
            }
        }

        // The area is empty now: drop anything local for it (memory, disk and unbuilt world cells).
        private static void DropArea(long area)
        {
            foreach (var id in CellsOfArea(area).ToList())
            {
                FarCell f;
                if (s_far.TryGetValue(id, out f) && !f.Foliage) { s_remoteStale.Remove(id); FarDrop(f, true); }
                DiskCell d;
                if (s_farDisk.TryGetValue(id, out d) && !d.Foliage) { try { File.Delete(d.Path); } catch { } s_farDisk.Remove(id); s_remoteStale.Remove(id); MarkSupers(d.Origin); }
                List<FarPiece> b;
                if (s_worldCells.TryGetValue(id, out b) && b.Count > 0 && !b[0].T.Foliage) { s_worldCells.Remove(id); s_worldBuilt.Remove(id); }
            }
        }

        // A cell closed by our own build: it's ours again — listing (if any) no longer applies.
        private static void RemoteMade(long id) { s_remoteStale.Remove(id); }

        // ---- remote tick + forget ----

        // Remote tick: drain finished world cells into their areas, forget far-off pending areas,
        // and save listing changes on a debounce.
        private static void RemoteTick(float now)
        {
            for (; ; )
            {
                long cell;
                // Only the queue access is locked. Items are handled outside the lock so workers
                // are not held up.
                lock (s_farLock) { if (s_worldDone.Count == 0) break; cell = s_worldDone.Dequeue(); }
                long area;
                if (!s_pendingArea.TryGetValue(cell, out area)) continue; // not part of a pending area
                s_pendingArea.Remove(cell);
                if (!s_remotePending.TryGetValue(area, out var p)) continue;           // area superseded/forgotten since queueing
                // If Remove fails, the cell is not in this area's current set. It is a leftover
                // from a listing that was replaced.
                if (!p.waiting.Remove(cell)) continue;                          // stale cell id from a previous list
                if (p.waiting.Count == 0)
                {
                    s_remotePending.Remove(area);
                    DropStale(area, p.listed);                                 // stale cells outside the listing lose their picture
                    // The hash is recorded only after every touched cell has been built, so a
                    // partly built area is asked for again after a forget.
                    s_remoteBuilt[area] = p.hash;                                // complete — matching hashes skip future re-fetch
                    s_remoteDirty = true;
                }
            }
            if (now >= s_remoteForgetNext)
            {
                s_remoteForgetNext = now + 5f;
                RemoteForget();
            }
            if (s_remoteDirty && now >= s_remoteSaveNext) { s_remoteSaveNext = now + SettleSeconds; RemoteSave(); }  // debounced
        }

        // Pending areas that fell out of build reach are forgotten; their unbuilt world cells go too,
        // so the area is asked for again when it comes back into reach.
        private static void RemoteForget()
        {
            if (s_remotePending.Count == 0) return;
            var pos = ZNet.instance.GetReferencePosition();
            float limit = BuildReach + FarLoadMargin;
            List<long> go = null;
            // The list is created lazily, so the common case with nothing to forget allocates
            // nothing.
            foreach (var kv in s_remotePending) if (AreaDistance(kv.Key, pos) > limit) (go ?? (go = new List<long>())).Add(kv.Key);
            if (go == null) return;
            foreach (var area in go)
            {
                // Built world cells are kept, and only unbuilt ones are released, so the area is
                // fetched again when it comes back into reach.
                foreach (var cell in s_remotePending[area].waiting) { s_pendingArea.Remove(cell); if (!s_worldBuilt.Contains(cell)) s_worldCells.Remove(cell); }
                s_remotePending.Remove(area);
                s_remoteAsked.Remove(area);
            }
        }

        // ---- residency (evict to disk, refill) ----

        // Releases a group's unpacked arrays; the packed copy stays.
        private static void DropUnpacked(FarGroup g)
        {
            // A session-built group has no packed copy, so its unpacked arrays are its only data
            // and must stay.
            if (g.Packed == null) return;          // session-built: the only copy, must stay
            g.Pos = null; g.Nrm = null; g.Tan = null; g.Col = null;
            for (int k = 0; k < 4; k++) g.U[k] = null;
        }

        // A group's vertex count, for the memory line.
        private static int GroupVerts(FarGroup g)
        {
            if (g.Packed == null) return g.Pos?.Length ?? g.VertexCount; // session-built: unpacked array length
            return g.VertexCount;
        }

        // Asks for a cell to be put back: the file comes off disk on a pooled thread and
        // ResidencyTick swaps its arrays back in
        private static void RequestRefill(FarCell f)
        {
            // Repeat requests are ignored while a read is already in flight for this cell.
            if (!f.Evicted || s_refilling.Contains(f.Id)) return;
            DiskCell disk;
            // no file to read back
            if (!s_farDisk.TryGetValue(f.Id, out disk)) { s_tNoFile++; return; }
            s_refilling.Add(f.Id);
            s_tRefills++;
            try { s_tRefillBytes += new FileInfo(disk.Path).Length; } catch { }
            // Values are copied into locals so the worker never touches f or the disk index from
            // the pooled thread.
            var cell = disk;
            var id = f.Id;                                      // a failed read must still clear s_refilling, or this cell stops evicting forever
            var origin = f.Origin;
            ThreadPool.QueueUserWorkItem(delegate
            {
                FarCell loaded = null;
                try { loaded = FarRead(cell.Path); }
                catch (Exception e)
                {
                    // the index says we have it but the file won't read — an evicted stub goes back instead
                    Plugin.Log.LogWarning("far builds: " + Path.GetFileName(cell.Path) + " unreadable: " + e.Message);
                }
                // Something is always enqueued, even on a failed read, so ResidencyTick clears
                // s_refilling for this id. Otherwise the cell would be stuck as refilling forever.
                lock (s_farLock) s_refilled.Enqueue(loaded ?? new FarCell { Id = id, Origin = origin, Evicted = true });
            });
        }

        // Swaps refilled cells back in, evicts settled cells that have a disk copy once no super of
        // theirs is building (once a second), and logs the residency lines.
        private static void ResidencyTick(float now)
        {
            while (true)
            {
                FarCell loaded;
                lock (s_farLock) { if (s_refilled.Count == 0) break; loaded = s_refilled.Dequeue(); }
                s_refilling.Remove(loaded.Id);
                // A stub coming back means the read failed. The cell stays evicted and out of
                // s_refilling, so a later request can try again.
                if (loaded.Evicted) continue;                                // file not there after all: it stays dead
                FarCell cell;
                // The cell may have left range or been refilled already. In either case the loaded
                // data is dropped.
                if (!s_far.TryGetValue(loaded.Id, out cell) || !cell.Evicted) continue; // left range, or somebody else refilled it
                // Same group list: take over the read arrays group by group; otherwise replace the groups
                if (loaded.Groups.Count == cell.Groups.Count)
                {
                    for (int k = 0; k < cell.Groups.Count; k++)
                    {
                        var g = cell.Groups[k]; var s = loaded.Groups[k];
                        g.Packed = s.Packed; g.Tri = s.Tri; g.Layout = s.Layout; g.VertexCount = s.VertexCount;
                        g.PackedBounds = s.PackedBounds; g.Gpu = s.Gpu; g.GpuLayout = s.GpuLayout; g.GpuMin = s.GpuMin; g.GpuScale = s.GpuScale;
                    }
                }
                else { FarUnrealize(cell); cell.Groups.Clear(); cell.Groups.AddRange(loaded.Groups); }
                cell.Evicted = false;
                // Resetting ReadyAt means the cell must sit for SettleSeconds before it can be
                // evicted again, which prevents an evict/refill loop.
                cell.ReadyAt = now;                             // settle window again before re-eviction
            }
            if (now < s_evictNext) return;
            s_evictNext = now + 1f;
            int stubs = 0, resident = 0;
            foreach (var f in s_far.Values)
            {
                if (f.Evicted) stubs++;
                else
                {
                    resident++;
                    // only settled cells with a disk copy to come back from
                    if (now - f.ReadyAt < SettleSeconds || !s_farDisk.ContainsKey(f.Id)) continue;
                    // not while either of its supers is building
                    var k = SuperKey(f.Origin, 0); var l = SuperKey(f.Origin, 1);
                    if (s_supers.TryGetValue(k, out SuperCell sc) && sc.Building) continue;
                    if (s_supers.TryGetValue(l, out SuperCell sl) && sl.Building) continue;
                    Evict(f); stubs++; resident--;
                }
            }
            FarStubs = stubs; FarResident = resident;
            if (now < s_memLogNext) return;
            s_memLogNext = now + SettleSeconds;
            long verts = 0;
            foreach (var f in s_far.Values)
                if (!f.Evicted) foreach (var x in f.Groups) verts += GroupVerts(x);
            int chunksMade = 0; foreach (var sc in s_supers.Values) if (sc.Built) chunksMade++;
            int cleared = 0; foreach (var sc in s_supers.Values) if (sc.Unloaded) cleared++;
            // A dirty key counts only when its super (or, if not loaded, its saved meta) is tier
            // 0.
            int dirty = 0; foreach (var kv in s_superDirty) { SuperCell sc; if (s_supers.TryGetValue(kv.Key, out sc) ? sc.Tier == 0 : s_superMeta.TryGetValue(kv.Key, out var sm) && sm.tier == 0) dirty++; }
            Plugin.Log.LogInfo("far work (10 s): " + s_tRefills + " stubs read back (" + (s_tRefillBytes >> 20) + " MB), " + s_tSuperWaits + " chunk picks waiting for stubs, " +
                s_tNoFile + " stubs with no file, " + s_tRealized + " cells meshed one by one, " + s_far.Values.Count(f => f.Go != null) + " cell meshes held; " +
                dirty + " big chunks dirty, " + s_superWait.Count + " waiting; GC heap " + (GC.GetTotalMemory(false) >> 20) + " MB, gen0 collections " + GC.CollectionCount(0));
            s_tRefills = 0; s_tRefillBytes = 0; s_tSuperWaits = 0; s_tNoFile = 0; s_tRealized = 0;
            Plugin.Log.LogInfo("far mem: cells " + resident + " with arrays (" + (verts / 1000) + "k vertices) + " + stubs + " stubs, " + s_farDisk.Count + " on disk; chunks " + chunksMade + " made (" + (FarSuperBytes >> 20) + " MB on the card), " + cleared + " let go; cache " + (FarDiskBytes >> 20) + " MB; drawn " + (FarTrisShown / 1e6).ToString("0.0") + " M triangles in " + FarDrawsShown + " draws; " + s_fineQueued.Count + " cells being made full detail; main thread " + s_farCpuMs.ToString("0.00") + " ms a frame; " + s_worldCells.Count + " cells listed, " + s_remotePending.Count + " areas pending");
            if (Plugin.FarMemoryLog.Value) Plugin.Log.LogInfo(FarVramLine());
        }

        // Give up the vertex and index arrays of every group; the group list itself stays for the stub
        private static void Evict(FarCell f)
        {
            foreach (var g in f.Groups)
            {
                g.Packed = null; g.Tri = null;
                g.Pos = null; g.Nrm = null; g.Tan = null; g.Col = null;
                g.Gpu = null; g.GpuLayout = null;
                for (int k = 0; k < 4; k++) g.U[k] = null;
            }
            f.Evicted = true;
        }

        // Are a super's member cells all in memory? Evicted members get a refill request now and
        // the super waits for them.
        private static bool MembersResident(long key, int tier)
        {
            var all = true;
            foreach (var f in ChunkMembers(key))
            {
                if (!f.Evicted) continue;
                // Every evicted member gets a request, not just the first one, so one wait covers
                // them all.
                RequestRefill(f); all = false;
            }
            return all;
        }

        // The signature stored in a super's saved file; 0 when there is none or it can't be read.
        private static long SavedSig(long key)
        {
            try
            {
                string path = SuperPath(key);
                if (!File.Exists(path)) return 0;
                using (var r = new BinaryReader(File.OpenRead(path)))
                    return r.ReadInt32() == SuperMagic ? r.ReadInt64() : 0;
            }
            catch { return 0; }
        }

        // Reads a cell file's header and group descriptions and skips the two arrays behind each group:
        // enough for an evicted stub.
        private static FarCell FarReadStub(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                // A file with the wrong magic gives null, not a stub.
                if (r.ReadInt32() != FarMagic) return null;
                var f = new FarCell { Id = r.ReadInt64(), Origin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), Cluster = r.ReadSingle(), Evicted = true };
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var g = new FarGroup { MatKey = r.ReadString(), Layer = r.ReadInt32(), Shadow = r.ReadInt32(), Receive = r.ReadBoolean(), LightProbe = r.ReadInt32(), ReflProbe = r.ReadInt32(), SnowLevel = r.ReadSingle(), Frozen = r.ReadBoolean() };
                    int lay = r.ReadInt32();
                    g.Layout = new VertexAttributeDescriptor[lay];
                    for (int j = 0; j < lay; j++) { var att = (VertexAttribute)r.ReadInt32(); var fmt = (VertexAttributeFormat)r.ReadInt32(); int dim = r.ReadInt32(); g.Layout[j] = new VertexAttributeDescriptor(att, fmt, dim, 0); }
                    g.VertexCount = r.ReadInt32();
                    g.PackedBounds = new Bounds(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                    // Each group's two arrays are skipped by their 4-byte element counts. The long
                    // multiply avoids int overflow on large lengths.
                    int packedLen = r.ReadInt32(); r.BaseStream.Seek(packedLen * 4L, SeekOrigin.Current);
                    int triLen = r.ReadInt32(); r.BaseStream.Seek(triLen * 4L, SeekOrigin.Current);
                    f.Groups.Add(g);
                }
                return f;
            }
        }

        private static void ResidencyReset()
        {
            s_refilling.Clear(); lock (s_farLock) s_refilled.Clear(); s_superWait.Clear();
            FarStubs = FarResident = 0;
        }

        // ---- fine rings: full detail for close cells ----

        // Cells within FarNearRing of the player get the fine cluster size, the rest the coarse one.
        private static float ClusterFor(Vector3 cellOrigin, Vector3 refPos)
            => ChunkDistance(cellOrigin, refPos) <= FarNearRing ? FarCluster : CoarseCluster;

        // A cell's recorded cluster size and origin — memory first, then the disk index; 0 if unknown.
        private static float ClusterOf(long id, out Vector3 origin)
        {
            FarCell f;
            if (s_far.TryGetValue(id, out f)) { origin = f.Origin; return f.Cluster; }
            if (s_farDisk.TryGetValue(id, out DiskCell d)) { origin = d.Origin; return d.Cluster; }
            origin = Vector3.zero; return 0f;
        }

        // A coarse cell well inside the near ring that isn't already queued is owed full detail.
        private static bool NeedsFine(long id, Vector3 refPos)
        {
            if (s_fineQueued.Contains(id)) return false;
            Vector3 o;
            // A strict > FarCluster means the cell is coarse. RingMargin keeps cells near the ring
            // edge from flapping between the two sizes.
            return ClusterOf(id, out o) > FarCluster && ChunkDistance(o, refPos) < FarNearRing - RingMargin;
        }

        // A cell that came back at full detail leaves the queue.
        private static void RingMade(FarCell f)
        {
            if (f.Cluster <= FarCluster) s_fineQueued.Remove(f.Id);
        }

        private static void RingTick(float now)
        {
            if (now < s_ringNext || !FarNet.RemoteReady) return;
            s_ringNext = now + 1f;
            var pos = ZNet.instance.GetReferencePosition();
            // A coarse disk cell inside the near ring with no world cells listed: its area is asked for
            // again, once per area.
            foreach (var kv in s_farDisk)
            {
                // Fine or foliage disk cells, or cells that already have listed world pieces, are
                // never re-asked for.
                if (kv.Value.Cluster <= FarCluster || kv.Value.Foliage || s_worldCells.ContainsKey(kv.Key)) continue;
                if (ChunkDistance(kv.Value.Origin, pos) >= FarNearRing - RingMargin) continue;
                long area = AreaOfCell(kv.Value.Origin);
                // s_refetched makes each area be re-asked for at most once until RingReset.
                if (s_refetched.Add(area))
                {
                    s_remoteBuilt.Remove(area); s_remoteAsked.Remove(area); s_remoteDirty = true;
                }
            }
        }

        private static void RingReset() { s_fineQueued.Clear(); s_refetched.Clear(); }

        // ---- compaction ----

        // Compacts every group from the lowest present level at or below min upward.
        private static void CompactLevels(List<FarGroup>[] levels, int min)
        {
            if (!CompactVertices || levels == null) return;
            int start = Mathf.Clamp(min, 0, levels.Length - 1);
            while (start > 0 && levels[start] == null) start--;
            for (int i = start; i < levels.Length; i++)
                if (levels[i] != null) foreach (var g in levels[i]) Compact(g);
        }

        // Large packed groups without a GPU copy are compacted on a pooled thread; true while that is owed or running.
        private static bool NeedsCompact(FarCell f)
        {
            if (!CompactVertices) return false;
            bool owed = false;
            foreach (var g in f.Groups)
                if (g.Packed != null && g.Gpu == null && g.VertexCount > InlineCompactVerts) { owed = true; break; }
            if (!owed) return false;
            if (f.Compacting) return true;
            f.Compacting = true;
            // The group list is snapshotted because the cell's list can be cleared or replaced on
            // the main thread while the pooled thread works.
            var groups = f.Groups.ToArray();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { foreach (var g in groups) Compact(g); }
                catch (Exception e) { Plugin.Log.LogWarning("far builds: compact copy failed: " + e.Message); }
                finally { f.Compacting = false; }
            });
            return true;
        }

        // Builds the GPU copy of a packed group: positions become 16-bit values within the group's bounds,
        // 16-bit normals and tangents become 8-bit; everything else is copied as is.
        private static void Compact(FarGroup g)
        {
            // The group's fields are read once into locals, because on the pooled-thread path
            // Evict can null g.Packed and g.Layout while this runs.
            var packed = g.Packed; var layout = g.Layout; var bounds = g.PackedBounds;
            if (packed == null || g.Gpu != null || layout == null) return;
            int count = g.VertexCount;
            int srcStride = StrideBytes(layout);
            int bytes = packed.Length * 4;
            var src = t_compactSrc;
            // t_compactSrc is a reused scratch buffer. It only grows, at least doubling, so
            // repeated calls on the same thread stop allocating.
            if (src == null || src.Length < bytes) src = t_compactSrc = new byte[Math.Max(bytes, src == null ? 0 : src.Length * 2)];
            Buffer.BlockCopy(packed, 0, src, 0, bytes);
            int n = layout.Length;
            var outLayout = new VertexAttributeDescriptor[n];
            var offset = new int[n]; var size = new int[n]; var mode = new int[n];
            int at = 0;
            for (int i = 0; i < n; i++)
            {
                var v = layout[i];
                offset[i] = at;
                size[i] = FormatBytes(v.format) * v.dimension;
                at += size[i];
                if (v.attribute == VertexAttribute.Position && v.format == VertexAttributeFormat.Float32 && v.dimension == 3)
                {
                    mode[i] = 1;
                    // Three 16-bit components would make a 6-byte attribute. Four are used, with w
                    // padded, so the attribute stays 8 bytes.
                    outLayout[i] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.UNorm16, 4, 0);
                }
                else if ((v.attribute == VertexAttribute.Normal || v.attribute == VertexAttribute.Tangent) && v.format == VertexAttributeFormat.SNorm16 && v.dimension == 4)
                {
                    mode[i] = 2;
                    outLayout[i] = new VertexAttributeDescriptor(v.attribute, VertexAttributeFormat.SNorm8, 4, 0);
                }
                else outLayout[i] = v;
            }
            int stride = StrideBytes(outLayout);
            var min = bounds.min; var extent = bounds.size;
            // Every axis uses the single largest extent, so positions keep their proportions. The
            // 0.001 floor keeps inv finite for flat or single-point groups. Example: bounds 40 x 8
            // x 12 give scale 40, and a vertex 10 above min.x encodes as round(0.25 * 65535) =
            // 16384.
            float scale = Mathf.Max(extent.x, Mathf.Max(extent.y, Mathf.Max(extent.z, 0.001f)));
            float inv = 1f / scale;
            var dst = new byte[count * stride];
            for (int vtx = 0; vtx < count; vtx++)
            {
                int s = vtx * srcStride, w = vtx * stride;
                for (int i = 0; i < n; i++)
                {
                    int p = s + offset[i];
                    if (mode[i] == 1)
                    {
                        PutU16(dst, ref w, (BitConverter.ToSingle(src, p) - min.x) * inv);
                        PutU16(dst, ref w, (BitConverter.ToSingle(src, p + 4) - min.y) * inv);
                        PutU16(dst, ref w, (BitConverter.ToSingle(src, p + 8) - min.z) * inv);
                        // The fourth UNorm16 component is written as 65535, which reads back as
                        // 1.0, giving the position a w of 1.
                        dst[w++] = 255; dst[w++] = 255;
                    }
                    else if (mode[i] == 2)
                    {
                        for (int c = 0; c < 4; c++)
                            dst[w++] = (byte)(sbyte)Mathf.Round(Mathf.Clamp(BitConverter.ToInt16(src, p + 2 * c) / 32767f, -1f, 1f) * 127f);
                    }
                    else { Buffer.BlockCopy(src, p, dst, w, size[i]); w += size[i]; }
                }
            }
            g.Gpu = dst; g.GpuLayout = outLayout; g.GpuMin = min; g.GpuScale = scale;
        }

        private static void PutU16(byte[] b, ref int w, float v)
        {
            // The input is clamped to 0..1 and stored little-endian. Example: 0.5 becomes 32768,
            // written as the bytes 00 80.
            ushort u = (ushort)Mathf.Round(Mathf.Clamp01(v) * 65535f);
            b[w++] = (byte)u; b[w++] = (byte)(u >> 8);
        }

        private static int FormatBytes(VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: return 4;
                case VertexAttributeFormat.Float16:
                case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16: return 2;
                // Every other format is treated as one byte per component (UNorm8, SNorm8 and the
                // like).
                default: return 1;
            }
        }

        private static int StrideBytes(VertexAttributeDescriptor[] layout)
        {
            int bytes = 0;
            foreach (var d in layout) bytes += FormatBytes(d.format) * d.dimension;
            return bytes;
        }

        // Interleaves a group's vertex arrays into one packed buffer: float positions, 16-bit normals and
        // tangents, 8-bit colours, and each texcoord set as half2 unless it uses z or w.
        private static void Pack(FarGroup g)
        {
            int count = g.Pos.Length;
            var layout = new List<VertexAttributeDescriptor>(7) { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0) };
            bool hasNrm = g.Nrm != null && g.Nrm.Length == count;
            bool hasTan = g.Tan != null && g.Tan.Length == count;
            bool hasCol = g.Col != null && g.Col.Length == count;
            if (hasNrm) layout.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.SNorm16, 4, 0));
            if (hasTan) layout.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.SNorm16, 4, 0));
            if (hasCol) layout.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, 0));
            var hasUv = new bool[4];
            var wide = new bool[4];
            for (int k = 0; k < 4; k++)
            {
                if (g.U[k] == null || g.U[k].Length != count) continue;
                hasUv[k] = true;
                foreach (var uv in g.U[k])
                    if (uv.z != 0f || uv.w != 0f) { wide[k] = true; break; }
                layout.Add(wide[k]
                    ? new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + k, VertexAttributeFormat.Float32, 4, 0)
                    : new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + k, VertexAttributeFormat.Float16, 2, 0));
            }
            var desc = layout.ToArray();
            int stride = StrideBytes(desc);
            var buf = new byte[count * stride];
            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var hi = -lo;
            for (int i = 0; i < count; i++)
            {
                int w = i * stride;
                var p = g.Pos[i];
                PutF(buf, ref w, p.x); PutF(buf, ref w, p.y); PutF(buf, ref w, p.z);
                lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                if (hasNrm)
                {
                    var nv = g.Nrm[i];
                    PutS(buf, ref w, nv.x); PutS(buf, ref w, nv.y); PutS(buf, ref w, nv.z); PutS(buf, ref w, 0f);
                }
                if (hasTan)
                {
                    var tv = g.Tan[i];
                    // Only the sign of the tangent w (handedness) is kept, as +1 or -1, so it
                    // survives the 16-bit quantisation exactly.
                    PutS(buf, ref w, tv.x); PutS(buf, ref w, tv.y); PutS(buf, ref w, tv.z); PutS(buf, ref w, tv.w < 0f ? -1f : 1f);
                }
                if (hasCol)
                {
                    var c = g.Col[i];
                    PutB(buf, ref w, c.r); PutB(buf, ref w, c.g); PutB(buf, ref w, c.b); PutB(buf, ref w, c.a);
                }
                for (int k = 0; k < 4; k++)
                {
                    if (!hasUv[k]) continue;
                    var uv = g.U[k][i];
                    if (wide[k]) { PutF(buf, ref w, uv.x); PutF(buf, ref w, uv.y); PutF(buf, ref w, uv.z); PutF(buf, ref w, uv.w); }
                    else { PutH(buf, ref w, uv.x); PutH(buf, ref w, uv.y); }
                }
            }
            // Packed buffers are stored as float[], so the byte length must be a multiple of 4.
            // Every stride here qualifies: position 12 bytes, normal and tangent 8 each, colour 4,
            // and each texcoord 4 or 16.
            var packed = new float[buf.Length / 4];
            Buffer.BlockCopy(buf, 0, packed, 0, buf.Length);
            g.Packed = packed;
            g.VertexCount = count;
            g.Layout = desc;
            // An empty group gets default bounds instead of the inverted MaxValue/-MaxValue pair
            // that the loop would otherwise leave.
            g.PackedBounds = count <= 0 ? default(Bounds) : new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }
}
