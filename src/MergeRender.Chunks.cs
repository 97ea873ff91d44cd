/*
 * Builds the merged far-view meshes for two tiers of super-cells. FarAssemble merges transformed
 * renderer triangles into per-key groups of a FarCell. SuperKey, MarkSupers and ChunkMembers map
 * sub-cells onto their tier-0 and tier-1 super-cells and record which ones need rebuilding. On the
 * main thread, SuperTick picks the nearest dirty super-cell, snapshots its members' groups and
 * hands them to a thread-pool worker; the worker reads cached levels or merges and simplifies the
 * groups, then queues the result under s_farLock. SuperMakeStep turns one queued result at a time
 * into hidden level objects, a few groups per frame, then swaps them in for the old ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace PerfMod { internal static partial class MergeRender {

        // Far mesh from renderer-space triangles relative to the cell origin.
        static FarCell FarAssemble(long id, Vector3 origin, List<FarJob> jobs) {
            // Groups accumulate by FarGroup.Key, so submeshes from different jobs with a matching
            // key merge into one accumulator; map translates a job's source vertex index into that
            // accumulator's index.
            var acc = new Dictionary<string, FarAcc>(); var map = new Dictionary<int, int>();
            foreach (var j in jobs) {
                // The piece transform is taken relative to the cell origin, so vertices end up in
                // cell-local space; j.Local applies first, then the piece's TRS.
                Matrix4x4 M = Matrix4x4.TRS(j.Piece.Pos - origin, j.Piece.Rot, j.Piece.Scale) * j.Local;
                // Submeshes without a matching material key, and keys without a submesh, are
                // skipped.
                for (int s = 0; s < j.Data.Sub.Length && s < j.Keys.Count; s++) {
                    var g = new FarGroup { MatKey = j.Keys[s], Layer = j.Proto.Layer, Shadow = j.Proto.Shadow, Receive = j.Proto.Receive,
                        LightProbe = j.Proto.LightProbe, ReflProbe = j.Proto.ReflProbe, SnowLevel = j.Proto.SnowLevel, Frozen = j.Proto.Frozen };
                    if (!acc.TryGetValue(g.Key, out var a)) { a = new FarAcc { G = g }; acc[g.Key] = a; }
                    // Cleared per submesh because each submesh may feed a different accumulator; a
                    // vertex shared by two submeshes is copied into each.
                    map.Clear();
                    // Each source index is added once per submesh: indices 4,5,6,6,5,7 add four
                    // vertices and six indices, with the repeats reusing the first copy.
                    foreach (int vi in j.Data.Sub[s]) { if (!map.TryGetValue(vi, out int ia)) {
                        ia = a.V.Count; map[vi] = ia;
                        a.V.Add(M.MultiplyPoint3x4(j.Data.V[vi]));
                        // Normals go through the matrix's linear part and are renormalised because
                        // scale changes their length; missing normals fall back to up.
                        a.N.Add(j.Data.N != null && j.Data.N.Length > vi ? M.MultiplyVector(j.Data.N[vi]).normalized : Vector3.up);
                        if (j.Data.T != null && j.Data.T.Length > vi) {
                            Vector3 t = M.MultiplyVector(j.Data.T[vi]).normalized;
                            // The w sign is carried over unchanged, since the matrix only moves
                            // xyz; without tangent data, a +x tangent with w 1 is used.
                            a.T.Add(new Vector4(t.x, t.y, t.z, j.Data.T[vi].w));
                        } else a.T.Add(new Vector4(1, 0, 0, 1));
                        AddAttrs(a, j.Data.C, j.Data.U, vi);
                    } a.Tri.Add(ia); } } }
            // With no accumulator, because no job contributed a submesh, callers get null rather
            // than an empty cell.
            if (acc.Count == 0) return null;
            var cell = new FarCell { Id = id, Origin = origin };
            foreach (var a in acc.Values) { FinishAcc(a); cell.Groups.Add(a.G); }
            return cell;
        }

        // Super-cell size for a tier.
        static float SizeOf(int tier) { return CellSize * (tier == 0 ? SuperCells : SmallCells); }
        /// <summary>
        /// Grid key of the tier's super-cell holding cellOrigin: x and z are floored over the tier
        /// size, with gx in the high 32 bits and gz's bit pattern in the low 32. SmallOffset keeps
        /// tier 1 apart from tier 0. With size 256, origin x -10 gives gx -1. The first call for a
        /// key records its tier and grid coordinates.
        /// </summary>
        static long SuperKey(Vector3 cellOrigin, int tier) {
            float size = SizeOf(tier);
            int gx = Mathf.FloorToInt(cellOrigin.x / size), gz = Mathf.FloorToInt(cellOrigin.z / size);
            long key = ((long)gx << 32 ^ (uint)gz) + (tier == 1 ? SmallOffset : 0L);
            if (!s_superMeta.ContainsKey(key)) s_superMeta[key] = (tier, gx, gz);
            return key;
        }
        /// <summary>
        /// Stamps both containing super-cells dirty with the current time; SuperTick waits out a
        /// calm period after the latest stamp before rebuilding.
        /// </summary>
        static void MarkSupers(Vector3 cellOrigin) {
            float now = Time.unscaledTime;
            s_superDirty[SuperKey(cellOrigin, 0)] = now;
            s_superDirty[SuperKey(cellOrigin, 1)] = now;
        }

        // True while either super-cell holding this sub-cell is drawn whole.
        static bool InChunkDrawn(Vector3 cellOrigin) {
            return (s_supers.TryGetValue(SuperKey(cellOrigin, 0), out var a) && a.Drawn)
                || (s_supers.TryGetValue(SuperKey(cellOrigin, 1), out var b) && b.Drawn);
        }

        // Big-cell mesh: packed groups upload their vertex buffers directly; compacted ones come back
        // with an offset and scale for their transform.
        static Mesh MakeFarMesh(FarGroup g, string name, out Vector3 at, out float scale) {
            // Every upload spends the far upload budget by its vertex count, whichever path is
            // taken.
            s_farUploadLeft -= g.Packed != null ? g.VertexCount : g.Pos.Length;
            at = Vector3.zero; scale = 1f;
            if (g.Packed != null) {
                // These flags skip index validation and bounds recomputation, so bounds are set by
                // hand below from PackedBounds.
                const MeshUpdateFlags fl = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds
                    | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds;
                var m = new Mesh { name = name };
                int n = g.VertexCount;
                // not yet compacted: compact inline when small enough
                if (g.Gpu == null && CompactVertices && n <= InlineCompactVerts) Compact(g);
                Bounds bd = g.PackedBounds;
                // Compacted vertices are stored as (p - GpuMin) / GpuScale, so the caller places
                // the object at `at` with scale `scale`, and the bounds are mapped into that
                // space; a centre of (130,4,66) with min (128,0,64) and scale 2 is stored as
                // (1,2,1).
                if (g.Gpu != null) {
                    at = g.GpuMin; scale = g.GpuScale;
                    bd = new Bounds((g.PackedBounds.center - at) / scale, g.PackedBounds.size / scale);
                    m.SetVertexBufferParams(n, g.GpuLayout);
                    m.SetVertexBufferData(g.Gpu, 0, 0, g.Gpu.Length, 0, fl);
                } else {
                    m.SetVertexBufferParams(n, g.Layout);
                    m.SetVertexBufferData(g.Packed, 0, 0, g.Packed.Length, 0, fl);
                }
                // Above 65535 vertices, the indices are first split into runs that each span at
                // most 65536 vertices so 16-bit indices still work; 32-bit indices are used only
                // when splitting fails.
                var runs = n > 65535 ? SplitRuns(g.Tri) : null;
                bool big = n > 65535 && runs == null;
                m.SetIndexBufferParams(g.Tri.Length, big ? IndexFormat.UInt32 : IndexFormat.UInt16);
                if (big) m.SetIndexBufferData(g.Tri, 0, 0, g.Tri.Length, fl);
                else { var idx16 = new ushort[g.Tri.Length];
                    if (runs == null) for (int k = 0; k < idx16.Length; k++) idx16[k] = (ushort)g.Tri[k];
                    else foreach (var rn in runs) for (int k = rn.start; k < rn.start + rn.count; k++)
                        idx16[k] = (ushort)(g.Tri[k] - rn.baseVertex);
                    m.SetIndexBufferData(idx16, 0, 0, idx16.Length, fl); }
                // There is one submesh per run, all sharing the whole group's bounds; vertexCount
                // covers the run's lowest to highest used vertex.
                if (runs == null) { m.subMeshCount = 1; m.SetSubMesh(0, new SubMeshDescriptor(0, g.Tri.Length) { bounds = bd, vertexCount = n }, fl); }
                else { m.subMeshCount = runs.Count; for (int k = 0; k < runs.Count; k++)
                    m.SetSubMesh(k, new SubMeshDescriptor(runs[k].start, runs[k].count)
                        { baseVertex = runs[k].baseVertex, firstVertex = runs[k].baseVertex, vertexCount = runs[k].lastVertex - runs[k].baseVertex + 1, bounds = bd }, fl); }
                m.bounds = bd;
                // Passing true releases the CPU-side copy, so the mesh isn't readable afterwards.
                m.UploadMeshData(true);
                return m;
            }
            var mesh = new Mesh { name = name };
            // Path for groups held as separate arrays: 32-bit indices only past what 16 bits can
            // address, with bounds computed from the positions.
            if (g.Pos.Length > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = g.Pos;
            if (g.Nrm != null) mesh.normals = g.Nrm;
            if (g.Tan != null) mesh.tangents = g.Tan;
            if (g.Col != null) mesh.colors = g.Col;
            for (int u = 0; u < 4; u++) if (g.U[u] != null) mesh.SetUVs(u, g.U[u]);
            mesh.triangles = g.Tri;
            mesh.RecalculateBounds();
            mesh.UploadMeshData(true);
            return mesh;
        }
        // Index runs whose vertex range fits 16-bit indices; null when that can't be done.
        static List<(int start, int count, int baseVertex, int lastVertex)> SplitRuns(int[] tri) {
            // Greedy split: triangles join the current run until one would widen its index span
            // beyond 65535, and the run then closes before that triangle. Triangles using 0..65535
            // followed by one using 70000 close a run of everything before it, and a new run
            // starts at that triangle.
            var runs = new List<(int start, int count, int baseVertex, int lastVertex)>();
            int start = 0, lo = int.MaxValue, hi = -1;
            for (int t = 0; t + 2 < tri.Length; t += 3) {
                int a = tri[t], b = tri[t + 1], c = tri[t + 2];
                int nlo = Math.Min(lo, Math.Min(a, Math.Min(b, c))), nhi = Math.Max(hi, Math.Max(a, Math.Max(b, c)));
                if (nhi - nlo > 65535) {    // range no longer fits 16 bits
                    // Gives up when the very first triangle is already too wide, or when another
                    // run would reach MaxRuns.
                    if (t == start || runs.Count + 1 >= MaxRuns) return null;
                    runs.Add((start, t - start, lo, hi)); start = t;    // close the run, start a new one here
                    // The new run's range restarts from this triangle alone.
                    nlo = Math.Min(a, Math.Min(b, c)); nhi = Math.Max(a, Math.Max(b, c));
                    if (nhi - nlo > 65535) return null;     // a single triangle too wide
                }
                lo = nlo; hi = nhi;
            }
            // The last open run is always added, so the runs cover the index list in order.
            runs.Add((start, tri.Length - start, lo, hi));
            return runs;
        }
        static void SetFarMaterial(MeshRenderer mr, Mesh mesh, Material mat) {
            // All submeshes are index runs of one group, so each gets the same material.
            if (mesh.subMeshCount <= 1) mr.sharedMaterial = mat;
            else { var mats = new Material[mesh.subMeshCount]; for (int i = 0; i < mats.Length; i++) mats[i] = mat; mr.sharedMaterials = mats; }
        }
        static GameObject MakeFarObject(string name, Vector3 origin, List<FarGroup> groups, List<Mesh> keep) {
            var go = MakeFarRoot(name, origin);
            foreach (var g in groups) AddFarGroup(go, g, keep);
            return go;
        }
        static GameObject MakeFarRoot(string name, Vector3 origin) {
            // Parented with local coordinates, so origin is relative to s_farRoot; the object
            // starts inactive.
            var go = new GameObject(name); go.transform.SetParent(s_farRoot.transform, false);
            go.transform.localPosition = origin; go.SetActive(false);
            return go;
        }
        // one child object per group, with its mesh and material
        static void AddFarGroup(GameObject root, FarGroup g, List<Mesh> keep) {
            // The vertex count comes from whichever form the group holds; an empty group, or one
            // whose material key has no loaded material, produces no child.
            int n = g.Packed != null ? g.VertexCount : (g.Pos == null ? 0 : g.Pos.Length);
            if (n == 0 || !s_farMats.TryGetValue(g.MatKey, out var m) || m == null) return;
            if (g.Frozen) m = FrozenMat(m);
            // min and gs are the compacted buffer's offset and scale (zero and one otherwise); set
            // on the child's transform, they map stored positions back into the root's local
            // space.
            var mesh = MakeFarMesh(g, "far " + g.MatKey, out var min, out var gs);
            // keep collects every created mesh so the caller can hold them alongside the objects;
            // null skips collecting.
            keep?.Add(mesh);
            var go = new GameObject(mesh.name) { layer = g.Layer };
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = min; go.transform.localScale = new Vector3(gs, gs, gs);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            SetFarMaterial(mr, mesh, m);
            g.ApplyRenderer(mr);
        }

        // Time-sliced scan marking super-cells that have a cached member not loaded;
        // the result swaps in once the scan is complete.
        static void MissingSlice() {
            // A negative s_missAt means no scan is running; a new scan snapshots the cache's keys
            // and starts filling the spare set.
            if (s_missAt < 0) { s_missScan.Clear(); s_missScan.AddRange(s_farDisk.Keys); s_chunkMissingNext.Clear(); s_missAt = 0; }
            long deadline = Now + (long)(1d / Clock.TickMs);
            while (s_missAt < s_missScan.Count) {
                // The clock is read only every 64 entries; past the deadline the scan pauses and
                // resumes here on the next call.
                if ((s_missAt & 63) == 63 && Now > deadline) return;
                long id = s_missScan[s_missAt];
                // A cell in the cache but not in s_far marks both its tier-0 and tier-1
                // super-cells.
                if (!s_far.ContainsKey(id) && s_farDisk.TryGetValue(id, out var dc)) {
                    s_chunkMissingNext[SuperKey(dc.Origin, 0)] = true; s_chunkMissingNext[SuperKey(dc.Origin, 1)] = true; }
                s_missAt++;
            }
            // Swapping the buffers means readers of s_chunkMissing only ever see a finished scan;
            // s_missEver lets SuperTick wait for the first one.
            var sw = s_chunkMissing; s_chunkMissing = s_chunkMissingNext; s_chunkMissingNext = sw;
            s_missAt = -1; s_missEver = true;
        }

        // All sub-cell records (with their foliage siblings) belonging to a super-cell.
        static List<FarCell> ChunkMembers(long key) {
            // Fills and returns the shared s_members list, so the next call overwrites the result
            // and it must be copied first; an unknown key yields it empty.
            s_members.Clear();
            if (!s_superMeta.TryGetValue(key, out var m)) return s_members;
            int cs = m.tier == 0 ? SuperCells : SmallCells;
            for (int dx = 0; dx < cs; dx++) for (int dz = 0; dz < cs; dz++) {
                // Sub-cell ids use SuperKey's packing on the sub-cell grid: tier grid (1,2) with 4
                // cells per side covers sub-cells x 4..7 and z 8..11.
                long id = ((long)(m.gx * cs + dx) << 32 ^ (uint)(m.gz * cs + dz));
                if (s_far.TryGetValue(id, out var c)) s_members.Add(c);
                if (s_far.TryGetValue(id + FoliageOffset, out c)) s_members.Add(c);
            }
            return s_members;
        }

        // Hands finished super-cell builds to the main thread step by step, then picks the next
        // dirty chunk and builds its levels on a worker.
        static void SuperTick() {
            // Only one finished build is turned into objects at a time; it is taken under
            // s_farLock because workers enqueue concurrently.
            if (s_superMaking == null) lock (s_farLock) if (s_superReady.Count > 0) {
                s_superMaking = s_superReady.Dequeue(); s_superMakingLevel = 0; s_superGroupAt = 0;
                s_superMakingMin = s_superMaking.MakeMin; }
            if (s_superMaking != null && FarBudgetLeft) SuperMakeStep();

            // pick the nearest dirty chunk to build next
            if (s_superDirty.Count == 0 || s_superBuilding >= SuperBuildsInFlight || Time.unscaledTime < s_superNextPick) return;
            // Picking runs at most every quarter second, and only while fewer than
            // SuperBuildsInFlight builds are running.
            s_superNextPick = Time.unscaledTime + 0.25f;
            float now = Time.unscaledTime; long pick = 0; bool has = false;
            Vector3 refp = ZNet.instance.GetReferencePosition();
            float best = float.MaxValue;
            SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
            // Tier-1 chunks are built only in a ring past the near simulation area: zone size 64
            // and near distance 2 give 96, so they are picked at centre distances between 96 and
            // 96 plus both tier sizes.
            float simInner = (sim.NearSimulationDistance - 0.5f) * ZoneSystem.instance.m_zoneSize;
            float chunkHalf = SizeOf(0) + SizeOf(1);
            // The missing-member scan advances one slice per pick attempt.
            MissingSlice(); if (!s_missEver) return;    // first scan not done yet
            foreach (var kv in s_superDirty) {
                // A chunk with a stored signature has been built or judged before, so it waits 5
                // seconds after its last change; a fresh chunk waits 1 second.
                bool hasSig = s_supers.TryGetValue(kv.Key, out var e) && e.Sig != 0;
                if (now - kv.Value < (hasSig ? 5f : 1f)) continue;    // calm period after each change
                if (e != null && (e.Building || e.Unloaded)) continue;
                // Chunks whose quadric build was deferred after an interim build are limited by
                // the quadric slots.
                bool later = UseQuadric && hasSig && s_quadLater.Contains(kv.Key);
                if (later && s_quadBuilding >= QuadricBuildsInFlight) continue;
                if (s_superWait.TryGetValue(kv.Key, out float wt) && now < wt) continue;    // members still settling
                var meta = s_superMeta[kv.Key];
                float sz = SizeOf(meta.tier);
                float d = Utils.DistanceXZ(new Vector3((meta.gx + 0.5f) * sz, 0f, (meta.gz + 0.5f) * sz), refp);
                if (meta.tier == 1 && (d > chunkHalf + simInner || d < simInner)) continue;
                if (later) d += 1000000f;    // deferred quadric builds go last
                if (d >= best || s_chunkMissing.ContainsKey(kv.Key)) continue;    // chunks with unloaded members are skipped
                // Keeps the smallest distance: 300, 180 and a deferred 150 (scored 1000150) pick
                // the 180 chunk.
                pick = kv.Key; has = true; best = d;
            }
            if (!has) return;
            // The chosen chunk leaves the dirty set now; the waiting and deferring paths below put
            // it back explicitly.
            s_superDirty.Remove(pick);

            if (!s_supers.TryGetValue(pick, out var sc)) { var m = s_superMeta[pick]; float size = SizeOf(m.tier);
                s_supers[pick] = sc = new SuperCell { Key = pick, Tier = m.tier, Size = size,
                    Origin = new Vector3(m.gx * size, 0f, m.gz * size) }; }
            // Member group lists are copied so the worker sees a fixed set, but the FarGroup
            // objects themselves stay shared.
            int tier = sc.Tier; var members = ChunkMembers(pick);
            var list = new List<(Vector3 origin, List<FarGroup> groups)>(members.Count);
            var keysCounts = new List<(long id, int blocks)>(members.Count);
            foreach (var mc in members) { list.Add((mc.Origin, new List<FarGroup>(mc.Groups)));
                // Each member contributes its id and total vertex count to the signature.
                int blk = 0; foreach (var g in mc.Groups) blk += GroupVerts(g); keysCounts.Add((mc.Id, blk)); }
            // signature binds the input snapshot and the quadric decision, so both stay consistent
            long sig = Signature(keysCounts) ^ (UseQuadric ? QuadricSig : 0L) ^ OriginSig(sc.Origin);
            // unchanged and built far enough: keep; changed while members aren't resident: wait for them
            long savedSig = SavedSig(pick);
            // Skips work when inputs and quadric choice match the last build and its finest made
            // level is already fine enough.
            if (sig == sc.Sig && sc.Built && sc.Min <= LevelNeeded(sc, LevelAhead)) return;
            if (savedSig != sig && !MembersResident(pick, tier)) {
                // Requeued with a change time 5 seconds back, so the calm period is already met,
                // while s_superWait holds it off 2 more seconds for members to load.
                s_superDirty[pick] = now - 5f; s_superWait[pick] = now + 2f; s_tSuperWaits++; return;
            }
            s_superWait.Remove(pick);

            // a needed chunk not yet built gets a plain interim build first; the quadric one is queued for later
            bool quad = UseQuadric; bool interim = false;
            // Quadric build against a stale cache: a chunk never built, and new or still needed,
            // gets a plain build now. Its signature drops the quadric bit to match plain levels,
            // and the key joins s_quadLater.
            if (quad && savedSig != sig) {
                if (!sc.Built && (sc.Sig == 0 || !ChunkUnneeded(sc, ChunkNear(sc, refp), ClearDistance(out float inner), inner, refp, false))) {
                    quad = false; interim = true; sig ^= QuadricSig; s_quadLater.Add(pick); }
                else if (s_quadBuilding >= QuadricBuildsInFlight) { s_superDirty[pick] = now; return; }
            }
            if (!interim) s_quadLater.Remove(pick);
            // Counts against QuadricBuildsInFlight until the worker's finally block.
            if (quad) Interlocked.Increment(ref s_quadBuilding);
            sc.Building = true; s_superBuilding++; s_tSuperBuilds++;
            int makeMin = LevelNeeded(sc, 300f);
            // After the attempt, the result reaches s_superReady on the cache-hit, retry, failed
            // and finished paths, so SuperMakeStep can release the build slot.
            ThreadPool.QueueUserWorkItem(_ => {
                var r = new SuperResult { Super = sc, Sig = sig, Interim = interim, MakeMin = makeMin };
                var th = Thread.CurrentThread; var thPrio = th.Priority;
                if (quad) th.Priority = ThreadPriority.BelowNormal;
                try {
                    // levels from the cache when the signature matches
                    var levels = SuperRead(pick, sig, makeMin);
                    if (levels != null) { Interlocked.Increment(ref s_tSuperRead);
                        // Fine is just the first non-null cached level, enough for SuperMakeStep's
                        // emptiness check.
                        r.Levels = levels; foreach (var l in levels) if (l != null) { r.Fine = l; break; }
                        CompactLevels(r.Levels, makeMin);
                        lock (s_farLock) s_superReady.Enqueue(r); return; }
                    // A group with neither packed nor unpacked data can't be merged, so the whole
                    // build returns as a retry.
                    foreach (var (_, gs) in list) foreach (var g in gs) if (g.Packed == null && g.Pos == null) r.Retry = true;
                    if (r.Retry) { lock (s_farLock) s_superReady.Enqueue(r); return; }    // dropped member data comes back next round
                    var acc = new Dictionary<string, FarAcc>();
                    // Per-key totals of vertices and indices let each accumulator be sized once.
                    var counts = new Dictionary<string, (int blocks, int idx)>();
                    foreach (var (_, gs) in list) foreach (var g in gs) {
                        counts.TryGetValue(g.Key, out var c);
                        counts[g.Key] = (c.blocks + GroupVerts(g), c.idx + (g.Tri == null ? 0 : g.Tri.Length)); }
                    foreach (var (origin, gs) in list) {
                        // members shift from their own origin to the chunk's
                        var shift = origin - sc.Origin;
                        foreach (var g in gs) lock (g) {    // held while unpacked: two chunk builders can share a member group
                            Unpack(g);    // packed groups back to the accumulator's vectors
                            if (g.Pos == null) continue;
                            string key = g.Key;
                            if (!acc.TryGetValue(key, out var a)) { counts.TryGetValue(key, out var c);
                                acc[key] = a = new FarAcc(c.blocks, c.idx) { G = new FarGroup { MatKey = g.MatKey,
                                    Layer = g.Layer, Shadow = g.Shadow, Receive = g.Receive, LightProbe = g.LightProbe, ReflProbe = g.ReflProbe,
                                    SnowLevel = g.SnowLevel, Frozen = g.Frozen } }; }
                            // Indices shift by the vertices already accumulated: if a first member
                            // added 100 vertices, the next member's index 0 becomes 100.
                            int baseI = a.V.Count;
                            foreach (var v in g.Pos) a.V.Add(v + shift);
                            if (g.Nrm != null) a.N.AddRange(g.Nrm); else for (int i = 0; i < g.Pos.Length; i++) a.N.Add(Vector3.up);
                            if (g.Tan != null) a.T.AddRange(g.Tan); else for (int i = 0; i < g.Pos.Length; i++) a.T.Add(new Vector4(1, 0, 0, 1));
                            for (int i = 0; i < g.Pos.Length; i++) AddAttrs(a, g.Col, g.U, i);
                            if (g.Packed != null) { g.Pos = null; g.Nrm = null; g.Tan = null; g.Col = null;    // unpacked copies are dropped again
                                for (int u = 0; u < 4; u++) g.U[u] = null; }
                            foreach (int i in g.Tri) a.Tri.Add(i + baseI);
                        }
                    }
                    // Fine keeps the unsimplified merged groups; Levels gets one list per
                    // FarLevels entry.
                    r.Fine = new List<FarGroup>(); r.Levels = new List<FarGroup>[FarLevels.Length];
                    for (int l = 0; l < FarLevels.Length; l++) r.Levels[l] = new List<FarGroup>();
                    foreach (var a in acc.Values) {
                        FinishAcc(a);
                        var fg = a.G; r.Fine.Add(fg);
                        if (quad) QuadricLevels(fg, r.Levels);
                        else { var prev = fg;    // plain chain: each level from the previous, errors accumulate
                            for (int l = 0; l < FarLevels.Length; l++) {
                                var lod = new FarGroup { MatKey = fg.MatKey, Layer = fg.Layer, Shadow = fg.Shadow,
                                    Receive = fg.Receive, LightProbe = fg.LightProbe, ReflProbe = fg.ReflProbe,
                                    SnowLevel = fg.SnowLevel, Frozen = fg.Frozen, Pos = prev.Pos, Nrm = prev.Nrm,
                                    Tan = prev.Tan, Col = prev.Col, Tri = prev.Tri };
                                for (int u = 0; u < 4; u++) lod.U[u] = prev.U[u];
                                Simplify(lod, FarLevels[l], false); Pack(lod); r.Levels[l].Add(lod); prev = lod;
                            } }
                    }
                    // With 10000 triangles at level 0 and MinLevelSaving 0.7, a level 1 of 8000
                    // exceeds 7000 and is dropped; a level 2 of 6000 is kept and becomes the new
                    // reference.
                    long keptTris = FarTriTotal(r.Levels[0]);
                    for (int l = 1; l < FarLevels.Length; l++) { long levelTris = FarTriTotal(r.Levels[l]);
                        // A level is dropped unless it costs at most MinLevelSaving times the last
                        // kept level. keptTris tracks that kept level, so savings are compared against
                        // the real predecessor.
                        if (levelTris > keptTris * MinLevelSaving) r.Levels[l] = null; else keptTris = levelTris; }
                } catch (Exception ex) { Plugin.Log.LogWarning("far builds: super-cell failed: " + ex.Message); r.Fine = null;
                } finally { if (quad) { th.Priority = thPrio; Interlocked.Decrement(ref s_quadBuilding); } }
                // Only a complete build is written to the cache, and a failed write is only
                // logged; cache hits returned earlier and aren't rewritten.
                if (r.Fine != null && r.Levels != null) try {
                    SuperWrite(pick, sig, r.Levels);
                } catch (Exception ex) { Plugin.Log.LogWarning("far builds: super-cell not saved: " + ex.Message); }
                if (r.Fine != null) CompactLevels(r.Levels, makeMin);    // memory form before the pass to main
                // A failed build arrives with Fine null, which SuperMakeStep handles like an empty
                // chunk.
                lock (s_farLock) s_superReady.Enqueue(r);
            });
        }

        // Turns one finished build into level objects a few groups per frame, then swaps them in
        // for the chunk's old ones.
        static void SuperMakeStep() {
            // A result whose super-cell was replaced or removed meanwhile is dropped.
            var r = s_superMaking; var sc = r.Super;
            if (!s_supers.TryGetValue(sc.Key, out var cur) || cur != sc) { s_superMaking = null; return; }
            // Retry frees the build slot and requeues with the same backdating and wait as a chunk
            // with members not resident.
            if (r.Retry) { sc.Building = false; s_superBuilding--; s_superMaking = null;
                MembersResident(sc.Key, sc.Tier);    // ask for whatever dropped; next attempt waits for it
                s_superDirty[sc.Key] = Time.unscaledTime - 5f; s_superWait[sc.Key] = Time.unscaledTime + 2f; return; }
            // A failed or empty build clears the chunk's current objects.
            if (r.Fine == null || r.Fine.Count == 0) { sc.Building = false; s_superBuilding--; s_superMaking = null;
                SuperClear(sc); return; }
            // The need check runs only before the first object is made, so a chunk now out of
            // range isn't built at all.
            if (s_superMakingLevel == 0 && s_superGroupAt == 0) {
                 float clear = ClearDistance(out float clearInner);
                 var refp = ZNet.instance.GetReferencePosition();
                 // Unneeded chunks are cleared and marked Unloaded, which the picker skips;
                 // interim results are re-dirtied instead, so the quadric build still follows.
                 if (ChunkUnneeded(sc, ChunkNear(sc, refp), clear, clearInner, refp, false)) { SuperClear(sc);
                    sc.Sig = r.Sig;    // remembered so an unneeded chunk isn't rebuilt for the same input
                    // an interim build still gets its shaped follow-up
                    if (r.Interim) s_superDirty[sc.Key] = Time.unscaledTime;
                    else sc.Unloaded = true;
                    sc.Building = false; s_superBuilding--; s_superMaking = null; return; }
            }
            // Each pass adds at most one group and continues while the far budget lasts; level and
            // group position persist in statics across frames.
            do {
                int L = s_superMakingLevel;
                if (L >= FarLevels.Length) break;
                if (L < s_superMakingMin) { s_superMakingLevel++; s_superGroupAt = 0; continue; }    // levels below the minimum are not made
                // A level dropped by pruning reuses the previous level's root, so two level slots
                // can hold the same object.
                if (r.Levels[L] == null && L > s_superMakingMin) { s_superNew[L] = s_superNew[L - 1]; s_superMakingLevel++; s_superGroupAt = 0; continue; }
                if (s_superNew[L] == null) s_superNew[L] = MakeFarRoot(string.Format("far super {0:0},{1:0} L{2}", sc.Origin.x, sc.Origin.z, L), sc.Origin);
                // When the minimum level's own list was dropped, the nearest lower level's groups
                // are used.
                var groups = r.Levels[L]; for (int b = L - 1; groups == null && b >= 0; b--) groups = r.Levels[b];
                if (s_superGroupAt < groups.Count) AddFarGroup(s_superNew[L], groups[s_superGroupAt++], s_superNewMeshes);
                if (s_superGroupAt >= groups.Count) { s_superMakingLevel++; s_superGroupAt = 0; }
            } while (FarBudgetLeft);
            // Until all levels are made, the chunk keeps drawing its old objects.
            if (s_superMakingLevel < FarLevels.Length) return;
            // Old objects are cleared only now, after every new level exists.
            SuperClear(sc);
            // Levels below the minimum come out null here, since they were never made.
            for (int l = 0; l < FarLevels.Length; l++) { sc.Levels[l] = s_superNew[l]; s_superNew[l] = null; }
            sc.Min = s_superMakingMin; sc.Meshes.AddRange(s_superNewMeshes); s_superNewMeshes.Clear();
            SuperCounted(sc);
            sc.Building = false; s_superBuilding--; sc.Sig = r.Sig;
            if (r.Interim) s_superDirty[sc.Key] = Time.unscaledTime;    // the shaped build follows on its own
            s_superMaking = null;
        } }
}
