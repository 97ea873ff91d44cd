/*
 * Builds the merged meshes of one cell with Unity jobs, in stages that each fit inside a frame
 * budget. Prepare is an iterator advanced over several frames. It groups the cell's parts by key
 * and splits each group into chunks capped at ChunkVertices. It then acquires read-only mesh data
 * and schedules, for each chunk, a chain of layout slices, then a params job, then copy slices,
 * each depending on the previous handle. Once Done reports a build ready, FinishBuild holds that
 * one build in s_finishing and moves it through three phases: applying the written mesh data,
 * creating inactive renderer objects, and swapping them into the cell. Dispose, Drop and
 * CancelBuilds release native data and objects when a build is discarded, and an exception makes
 * the cell fall back to a build without jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace PerfMod
{
    // Build the merged meshes of a cell with jobs instead of on the main thread.
    //
    // The piece meshes are acquired as read-only mesh data. Each chunk gets three kinds of job.
    // A layout pass runs in slices and computes the vertex and index bases. A parameter pass
    // follows, then a copy pass. The new meshes and game objects stay inactive. They are swapped
    // in only when all of them are done: the old cell objects are destroyed, the piece ranges are
    // rewritten and the new objects are shown.
    internal static partial class MergeRender
    {
        // Prepare the build of a cell over several frames. The build is marked failed when a
        // piece mesh is not readable or there is nothing to merge.
        private static IEnumerator<bool> Prepare(Build b, List<MPiece> pieces)
        {
            // s_prepStage records how far preparation has got: 0 while grouping, 1 while chunking,
            // 2 during the acquire and 3 while scheduling.
            s_prepStage = 0;
            Cell c = b.Cell;
            Dictionary<GroupKey, List<KeyValuePair<MPiece, Part>>> byKey = s_pByKey;
            // The lists from the previous build go back to the pool before the shared dictionary
            // is reused. Because s_pByKey and the other s_p collections are shared, only one
            // preparation can be in progress at a time without its data being cleared under it.
            foreach (var list in byKey.Values) { list.Clear(); s_pListPool.Push(list); }
            byKey.Clear();
            float cullRatio = float.MaxValue;
            int iterations = 0;
            foreach (MPiece p in pieces)
            {
                if (p.Suspended || p.W == null || p.Cell != c) continue;
                for (int i = 0; i < p.Parts.Count; i++)
                {
                    Part part = p.Parts[i];
                    // Nothing has been acquired or scheduled yet, so failing here leaves no native
                    // data to release.
                    if (part.Mesh == null || !part.Mesh.isReadable) { b.Failed = true; yield break; }
                    if (!byKey.TryGetValue(part.Key, out var list))
                    {
                        list = s_pListPool.Count > 0 ? s_pListPool.Pop() : new List<KeyValuePair<MPiece, Part>>();
                        byKey[part.Key] = list;
                    }
                    list.Add(new KeyValuePair<MPiece, Part>(p, part));
                    if (i % 8 == 7) yield return true;
                }
                cullRatio = Mathf.Min(cullRatio, p.CullRatio);
                yield return true;
            }
            if (byKey.Count == 0) { b.Failed = true; yield break; }
            b.CullRatio = cullRatio;

            s_prepStage = 1;
            s_pMeshes.Clear(); s_pMeshIndex.Clear();
            List<Mesh> meshes = s_pMeshes;
            Dictionary<Mesh, int> meshIndex = s_pMeshIndex;
            foreach (List<PartDesc> lp in s_pChunkParts) { lp.Clear(); s_pPartsPool.Push(lp); }
            s_pChunkParts.Clear();
            List<ChunkDesc> chunks = new List<ChunkDesc>();
            Vector3 origin = c.Origin;
            foreach (KeyValuePair<GroupKey, List<KeyValuePair<MPiece, Part>>> kv in byKey)
            {
                ChunkInfo info = null;
                ChunkDesc desc = new ChunkDesc();
                List<PartDesc> parts = null;
                int chunkVerts = 0;
                foreach (KeyValuePair<MPiece, Part> pp in kv.Value)
                {
                    Mesh m = pp.Value.Mesh;
                    MeshInfo mi = Info(m);
                    int subVerts = mi.SubVerts[pp.Value.Sub];
                    // A chunk never spans two keys, because info is reset to null after each key.
                    // The chunkVerts > 0 test lets one sub-mesh bigger than the cap form a chunk
                    // by itself. For example, with a cap of 60000, sub-meshes of 40000 and 30000
                    // vertices land in two chunks.
                    if (info == null || (chunkVerts > 0 && chunkVerts + subVerts > ChunkVertices))
                    {
                        // The finished chunk is pushed onto b.Info, chunks and s_pChunkParts
                        // together, so that the same index describes the same chunk in all three
                        // lists and later in b.Jobs.
                        if (info != null) { b.Info.Add(info); chunks.Add(desc); s_pChunkParts.Add(parts); }
                        // The chunk's material and source renderer are taken from its first part.
                        info = new ChunkInfo { Key = kv.Key, Mat = pp.Value.Mat, Src = pp.Value.Src };
                        desc = new ChunkDesc();
                        parts = s_pPartsPool.Count > 0 ? s_pPartsPool.Pop() : new List<PartDesc>();
                        chunkVerts = 0;
                    }
                    if (!meshIndex.TryGetValue(m, out int e)) { e = meshes.Count; meshes.Add(m); meshIndex[m] = e; }
                    Matrix4x4 pm = pp.Value.M;
                    // Only the translation column changes, so the part matrices place vertices
                    // relative to the cell origin while rotation and scale stay as they were.
                    pm.m03 -= origin.x; pm.m13 -= origin.y; pm.m23 -= origin.z;
                    parts.Add(new PartDesc { Mesh = e, Sub = pp.Value.Sub, Chunk = 0, M = pm });
                    info.Parts.Add(pp);
                    // Expected sums the sub-mesh index counts; FinishBuild compares the merged
                    // index count against it.
                    info.Expected += mi.SubIndices[pp.Value.Sub];
                    chunkVerts += subVerts;
                    // The output format is the union over the chunk's parts: a flag is set if any
                    // part has it, and each UV channel takes the widest dimension seen.
                    desc.Normal |= mi.Normal; desc.Tangent |= mi.Tangent; desc.Color |= mi.Color;
                    desc.Uv0 = Math.Max(desc.Uv0, mi.Uv[0]); desc.Uv1 = Math.Max(desc.Uv1, mi.Uv[1]);
                    desc.Uv2 = Math.Max(desc.Uv2, mi.Uv[2]); desc.Uv3 = Math.Max(desc.Uv3, mi.Uv[3]);
                    // This yields on every fourth part, counted across all keys.
                    if ((++iterations & 3) == 0) yield return true;
                }
                b.Info.Add(info); chunks.Add(desc); s_pChunkParts.Add(parts);
                info = null; parts = null;
            }
            yield return true;

            s_prepStage = 2;
            long acq0 = Stopwatch.GetTimestamp();
            // HaveIn tells Dispose and FinishBuild that the read-only array still has to be
            // released.
            b.In = Mesh.AcquireReadOnlyMeshData(meshes); b.HaveIn = true;
            s_acquireMaxMs = Math.Max(s_acquireMaxMs, (Stopwatch.GetTimestamp() - acq0) * Clock.TickMs);
            s_prepStage = 3;
            yield return true;
            // Per chunk: layout slices of at most SliceVertices, the params, then the copy slices.
            for (int ci = 0; ci < chunks.Count; ci++)
            {
                // Each chunk gets its own writable mesh data and persistent arrays; FinishBuild
                // releases them as the mesh is applied, or Dispose releases them on discard.
                ChunkJob job = new ChunkJob { Out = Mesh.AllocateWritableMeshData(1) };
                List<PartDesc> chunkList = s_pChunkParts[ci];
                job.Parts = new NativeArray<PartDesc>(chunkList.Count, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                for (int i = 0; i < chunkList.Count; i++) job.Parts[i] = chunkList[i];
                job.Desc = new NativeArray<ChunkDesc>(new[] { chunks[ci] }, Allocator.Persistent);
                int n = job.Parts.Length;
                // Two ints per part (vertex base, index base) plus two running totals at the end;
                // for 3 parts the length is 8, with the totals at 6 and 7.
                job.Bases = new NativeArray<int>(n * 2 + 2, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                List<int> slices = new List<int> { 0 };
                int v = 0;
                for (int i = 0; i < n; i++)
                {
                    int sv = meshes[job.Parts[i].Mesh].vertexCount;
                    // Slices are cut by the full vertexCount of the source meshes and hold at most
                    // SliceVertices unless one mesh alone exceeds it. With SliceVertices 10000 and
                    // meshes of 6000, 5000 and 3000 vertices, slices becomes {0, 1, 3}.
                    if (v > 0 && v + sv > SliceVertices) { slices.Add(i); v = 0; }
                    v += sv;
                }
                slices.Add(n);
                JobHandle h = new JobHandle();
                // The layout slices must run in order, since each one starts from the totals the
                // previous slice left at the end of Bases. Params needs the final totals, and the
                // copies need every base.
                for (int si = 0; si + 1 < slices.Count; si++)
                    h = new LayoutJob { In = b.In, Parts = job.Parts, Bases = job.Bases, From = slices[si], To = slices[si + 1] }.Schedule(h);
                h = new ParamsJob { Out = job.Out, Chunks = job.Desc, Bases = job.Bases, Count = n }.Schedule(h);
                for (int si = 0; si + 1 < slices.Count; si++)
                    h = new CopyJob { In = b.In, Out = job.Out, Parts = job.Parts, Chunks = job.Desc, Bases = job.Bases, From = slices[si], To = slices[si + 1] }.Schedule(h);
                job.Handle = h;
                b.Jobs.Add(job);
                yield return true;
            }
        }

        // Tiny actions that touch the generic instantiations the builds use, so their first JIT
        // can be spread over frames.
        private static IEnumerable<Action> WarmGenerics()
        {
            // the grouping dictionary and its lists
            yield return () => { var d = new Dictionary<GroupKey, List<KeyValuePair<MPiece, Part>>>(); var l = new List<KeyValuePair<MPiece, Part>>(); d[default(GroupKey)] = l; d.TryGetValue(default(GroupKey), out l); l.Add(new KeyValuePair<MPiece, Part>(null, default(Part))); foreach (var kv in d) { foreach (KeyValuePair<MPiece, Part> p in kv.Value) { } } };
            // Each action allocates only short-lived collections, and the Temp native arrays are
            // disposed inside the action itself.
            yield return () => { var l = new List<Part> { default(Part) }; foreach (Part x in l) { } l.Clear(); };
            yield return () => { var l = new List<Range> { default(Range) }; foreach (Range x in l) { } l.Clear(); };
            // the chunk lists
            yield return () => { var l = new List<PartDesc> { default(PartDesc) }; l.ToArray(); var n = new List<ChunkDesc> { default }; n.ToArray(); };
            // the native arrays of the chunk data
            yield return () => { var p = new NativeArray<PartDesc>(new[] { default(PartDesc) }, Allocator.Temp); var c = new NativeArray<ChunkDesc>(new[] { default(ChunkDesc) }, Allocator.Temp); p.Dispose(); c.Dispose(); };
            // the primitive native arrays read back
            yield return () => { var b = new NativeArray<byte>(1, Allocator.Temp, NativeArrayOptions.ClearMemory); b.ToArray(); b.Dispose(); var s = new NativeArray<ushort>(1, Allocator.Temp, NativeArrayOptions.ClearMemory); s.ToArray(); s.Dispose(); var u = new NativeArray<uint>(1, Allocator.Temp, NativeArrayOptions.ClearMemory); u.ToArray(); u.Dispose(); };
            yield return () => { var d = new Dictionary<string, ulong> { { "x", 1UL } }; d.TryGetValue("x", out ulong v); };
            yield return () => { new[] { new LOD() }.Select(l => l.screenRelativeTransitionHeight.ToString("0.###")).ToArray(); };
            yield return () => { var r = new AsyncGPUReadbackRequest[0]; r.Any(x => x.done); };
        }

        /// <summary>
        /// A build is ready once its preparation iterator is gone and every chunk chain reports
        /// complete.
        /// </summary>
        private static bool Done(Build b) => b.Prep == null && b.Jobs.All(j => j.Handle.IsCompleted);

        /// <summary>
        /// Each handle is completed before the arrays its jobs use are freed. OutGone prevents
        /// disposing mesh data that ApplyAndDisposeWritableMeshData already consumed, and
        /// exceptions from disposing Out or In are swallowed.
        /// </summary>
        private static void Dispose(Build b)
        {
            foreach (ChunkJob j in b.Jobs)
            {
                j.Handle.Complete();
                if (!j.OutGone) { j.OutGone = true; try { j.Out.Dispose(); } catch { } }
                if (j.Parts.IsCreated) j.Parts.Dispose();
                if (j.Bases.IsCreated) j.Bases.Dispose();
                if (j.Desc.IsCreated) j.Desc.Dispose();
            }
            b.Jobs.Clear();
            if (b.HaveIn) { try { b.In.Dispose(); } catch { } b.HaveIn = false; }
        }

        // Finish a build whose jobs are done, a step at a time within the frame budget.
        private static void FinishBuild()
        {
            long t0 = Stopwatch.GetTimestamp();
            long end = PhaseEnd(FinishBudgetMs);
            // If the phase budget is already spent, nothing is done this frame.
            if (Stopwatch.GetTimestamp() >= end) return;
            Finishing f = s_finishing;
            if (f == null)
            {
                // The first ready build in list order is taken, and it stays in s_finishing until
                // it is swapped or dropped.
                Build b = s_builds.FirstOrDefault(Done);
                if (b == null) return;
                s_builds.Remove(b);
                b.Cell.Pending = null;
                // Complete is still called on handles that report IsCompleted, since Unity
                // requires it before the main thread reads the job's native data.
                foreach (ChunkJob j in b.Jobs) j.Handle.Complete();
                while (s_jobErrors.TryDequeue(out string e)) if (s_loggedErrors.Add(e)) Plugin.Log.LogWarning("MergeRender job: " + e);
                // A build whose cell went stale, was removed or lost its anchor is discarded
                // before any mesh is made.
                if (b.Cell.Stale || !s_cells.ContainsKey(b.Cell.Id) || (b.Cell.Anchored && b.Cell.Anchor == null)) { Dispose(b); s_jobDiscarded++; return; }
                s_finishing = f = new Finishing { Build = b, Made = new Mesh[b.Jobs.Count], Groups = new Group[b.Jobs.Count] };
            }
            Cell c = f.Build.Cell;
            // Finishing spans frames, so the cell is checked again on every call.
            if (c.Stale || !s_cells.ContainsKey(c.Id) || (c.Anchored && c.Anchor == null)) { Drop(f); return; }
            try
            {
                if (f.Applied < f.Made.Length)
                {
                    // The first chunk runs as soon as Fits(s_estApply) allows it; later chunks run
                    // only while time remains before end.
                    for (int count = 0; f.Applied < f.Made.Length && (count == 0 || Stopwatch.GetTimestamp() < end) && Fits(s_estApply); count++)
                    {
                        long a0 = Stopwatch.GetTimestamp();
                        int k = f.Applied; ChunkJob job = f.Build.Jobs[k];
                        Mesh.MeshData d = job.Out[0];
                        // The indices are copied out before the apply, which consumes the mesh
                        // data; the copy is kept in the Group as Orig16 or Orig32.
                        object raw = d.indexFormat != IndexFormat.UInt16 ? (object)d.GetIndexData<uint>().ToArray() : d.GetIndexData<ushort>().ToArray();
                        long len = raw is ushort[] sh ? sh.Length : ((uint[])raw).Length;
                        // A mismatch throws, which leads to the catch below and the fallback
                        // build.
                        if (len != f.Build.Info[k].Expected) throw new InvalidOperationException($"merged index count {len} != expected {f.Build.Info[k].Expected} for merged {f.Build.Info[k].Mat.name}");
                        var mesh = new Mesh { name = "merged " + f.Build.Info[k].Mat.name };
                        f.Made[k] = mesh;
                        Mesh.ApplyAndDisposeWritableMeshData(job.Out, mesh, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                        job.OutGone = true;
                        // Once the mesh is applied, the chunk's native arrays are no longer
                        // needed.
                        if (job.Parts.IsCreated) job.Parts.Dispose(); if (job.Bases.IsCreated) job.Bases.Dispose(); if (job.Desc.IsCreated) job.Desc.Dispose();
                        // Bounds are computed here because the apply above skipped recalculating
                        // them.
                        mesh.RecalculateBounds();
                        f.Groups[k] = new Group { Mesh = mesh, Is32 = raw is uint[], Orig16 = raw as ushort[], Orig32 = raw as uint[] };
                        f.Applied++;
                        double total = (Stopwatch.GetTimestamp() - a0) * Clock.TickMs;
                        s_estApply = Est(s_estApply, total);
                    }
                    // After the last chunk, the shared input is released and Jobs is cleared, so a
                    // later Dispose of this build finds nothing left to free.
                    if (f.Applied == f.Made.Length) { if (f.Build.HaveIn) { f.Build.In.Dispose(); f.Build.HaveIn = false; } f.Build.Jobs.Clear(); }
                    double ms = (Stopwatch.GetTimestamp() - t0) * Clock.TickMs;
                    s_applyMaxMs = Math.Max(s_applyMaxMs, ms); s_finishMaxMs = Math.Max(s_finishMaxMs, ms);
                    // The apply phase always ends the call; object creation starts on the next
                    // one.
                    return;
                }
                // The cell root stays inactive until the swap, so the new renderers are not shown
                // early.
                if (f.Go == null) { f.Go = new GameObject($"cell {c.Origin.x:0},{c.Origin.z:0}"); f.Go.SetActive(false); PlaceCell(c, f.Go); }
                int made = 0;
                // The first object of a call needs Fits(0.2); further objects need only time left
                // before end.
                while (f.Next < f.Made.Length && (made == 0 ? Fits(0.2) : Stopwatch.GetTimestamp() < end))
                {
                    int g = f.Next++;
                    ChunkInfo info = f.Build.Info[g];
                    Mesh mesh = f.Made[g];
                    var go = new GameObject(mesh.name) { layer = info.Key.Layer };
                    go.transform.SetParent(f.Go.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var r = go.AddComponent<MeshRenderer>();
                    MeshRenderer src = info.Src;
                    r.sharedMaterial = info.Mat; r.shadowCastingMode = src.shadowCastingMode; r.receiveShadows = src.receiveShadows;
                    r.lightProbeUsage = src.lightProbeUsage; r.reflectionProbeUsage = src.reflectionProbeUsage; r.renderingLayerMask = src.renderingLayerMask;
                    r.motionVectorGenerationMode = src.motionVectorGenerationMode; r.allowOcclusionWhenDynamic = src.allowOcclusionWhenDynamic;
                    f.Groups[g].Renderer = r;
                    f.Renderers.Add(r);
                    made++;
                }
                if (f.Next < f.Made.Length)
                {
                    double ms = (Stopwatch.GetTimestamp() - t0) * Clock.TickMs;
                    s_objectsMaxMs = Math.Max(s_objectsMaxMs, ms); s_finishMaxMs = Math.Max(s_finishMaxMs, ms);
                    return;
                }
                // The swap is done all at once within one call, and only when its estimated cost
                // fits.
                if (!Fits(s_estSwap)) return;
                // Swap: the actions to make the new build visible and the old not.
                long s0 = Stopwatch.GetTimestamp();
                // Old ranges are cleared before the old objects are destroyed, and the loop below
                // rewrites them.
                foreach (MPiece p in c.Pieces) { p.InMesh = false; p.Ranges.Clear(); }
                DestroyCellObjects(c);
                c.Go = f.Go;
                var swap = s_swapPieces; swap.Clear();
                for (int g = 0; g < f.Made.Length; g++)
                {
                    Group gr = f.Groups[g];
                    // The index counts are added in the order the parts entered the chunk, the
                    // same order Layout gives their index bases, so Start is the part's offset in
                    // the merged buffer. Parts with 36 and 24 indices start at 0 and 36.
                    int at = 0;
                    foreach (KeyValuePair<MPiece, Part> kv in f.Build.Info[g].Parts)
                    {
                        int count = (int)kv.Value.Mesh.GetIndexCount(kv.Value.Sub);
                        kv.Key.Ranges.Add(new Range { G = gr, Start = at, Count = count });
                        at += count;
                        swap.Add(kv.Key);
                    }
                    c.Groups.Add(gr);
                }
                AddCellLod(c, f.Renderers, f.Build.CullRatio);
                FarBuilt(c);
                c.Go.SetActive(true);
                // A piece appears once per part in swap. Suspended pieces get their ranges
                // written, while the others have their taken renderers hidden.
                foreach (MPiece p in swap)
                {
                    if (p.W == null) continue;
                    p.InMesh = true;
                    if (p.Suspended) WriteRanges(p, false);
                    else
                        foreach (Renderer r in p.Taken)
                            if (r != null) r.forceRenderingOff = true;
                }
                s_finishing = null;
                s_jobBuilds++;
                double swapMs = (Stopwatch.GetTimestamp() - s0) * Clock.TickMs;
                s_estSwap = Est(s_estSwap, swapMs);
                double final = (Stopwatch.GetTimestamp() - t0) * Clock.TickMs;
                s_swapMaxMs = Math.Max(s_swapMaxMs, final); s_finishMaxMs = Math.Max(s_finishMaxMs, final);
                s_rebuilds++;
                s_rebuildMs += final; s_rebuildMaxMs = Math.Max(s_rebuildMaxMs, final);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MergeRender: job build failed, building this cell the old way: " + e);
                // Drop counts a discard; the decrement undoes that count, so this failure is
                // counted as a fallback instead.
                Drop(f); s_jobDiscarded--; s_jobFallbacks++;
                // NoJobs and Stale send the cell back for a rebuild without jobs, as the warning
                // above states.
                c.NoJobs = true;
                c.Stale = true;
                c.LastChange = -100f;
            }
        }

        private static void Drop(Finishing f)
        {
            // Destroying the cell root also destroys its child renderer objects.
            if (f.Made != null) foreach (Mesh m in f.Made) if (m != null) UnityEngine.Object.Destroy(m);
            if (f.Go != null) UnityEngine.Object.Destroy(f.Go);
            Dispose(f.Build);
            s_finishing = null; s_jobDiscarded++;
        }

        private static void CancelBuilds()
        {
            // The decrement undoes the discard that Drop counts, so a cancelled finish is not
            // counted as a discard.
            if (s_finishing != null) { Drop(s_finishing); s_jobDiscarded--; }
            // Each build still waiting is released, and its cell no longer points to it through
            // Pending.
            foreach (Build b in s_builds) { Dispose(b); if (b.Cell != null) b.Cell.Pending = null; }
            s_builds.Clear();
        }

        // The vertex and index bases of each part in [from, to). The running totals are kept at
        // the end of bases.
        private static void Layout(Mesh.MeshDataArray In, NativeArray<PartDesc> Parts, NativeArray<int> bases, int from, int to)
        {
            int n = Parts.Length;
            // A slice after the first resumes from the totals the previous slice wrote at 2n and
            // 2n+1.
            int vb = (from == 0) ? 0 : bases[2 * n];
            int ib = (from == 0) ? 0 : bases[2 * n + 1];
            for (int i = from; i < to; i++)
            {
                Mesh.MeshData s = In[Parts[i].Mesh];
                SubMeshDescriptor sub = s.GetSubMesh(Parts[i].Sub);
                var ids = new NativeArray<int>(sub.indexCount, Allocator.Temp, NativeArrayOptions.ClearMemory);
                s.GetIndices(ids, Parts[i].Sub);
                var used = new NativeArray<bool>(s.vertexCount, Allocator.Temp, NativeArrayOptions.ClearMemory);
                int vc = 0;
                // The vertex count is the number of distinct vertex indices the sub-mesh uses. For
                // indices 0,1,2,2,1,3 that gives vc = 4, and ib advances by 6.
                for (int j = 0; j < ids.Length; j++) if (!used[ids[j]]) { used[ids[j]] = true; vc++; }
                bases[2 * i] = vb; bases[2 * i + 1] = ib;
                vb += vc; ib += ids.Length;
                ids.Dispose(); used.Dispose();
            }
            bases[2 * n] = vb; bases[2 * n + 1] = ib;
        }

        private static void Params(Mesh.MeshDataArray Out, ChunkDesc desc, NativeArray<int> bases, int n)
        {
            // These are the final totals written by the last layout slice.
            int vc = bases[2 * n];
            int ic = bases[2 * n + 1];
            var attrs = new System.Collections.Generic.List<VertexAttributeDescriptor>
            { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
            if (desc.Normal) attrs.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (desc.Tangent) attrs.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (desc.Color) attrs.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            int[] uv = { desc.Uv0, desc.Uv1, desc.Uv2, desc.Uv3 };
            for (int u = 0; u < 4; u++)
                if (uv[u] > 0) attrs.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + u, VertexAttributeFormat.Float32, 4));
            Mesh.MeshData o = Out[0];
            var attrsArray = new NativeArray<VertexAttributeDescriptor>(attrs.ToArray(), Allocator.Temp);
            o.SetVertexBufferParams(vc, attrsArray);
            // 16-bit indices are used up to 65535 vertices; a chunk of 70000 vertices gets UInt32.
            o.SetIndexBufferParams(ic, vc > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16);
            o.subMeshCount = 1;
            // One triangle sub-mesh covers all ic indices of the chunk.
            o.SetSubMesh(0, new SubMeshDescriptor(0, ic, MeshTopology.Triangles), MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
        }
    }
}
