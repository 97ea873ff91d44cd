using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace PerfMod
{
    internal static partial class MergeRender
    {
        // --- rebuild --------------------------------------------------------

        private static void Rebuild(Cell c)
        {
            long t0 = Stopwatch.GetTimestamp();
            // Old ranges point into groups whose meshes are about to be destroyed, so they are
            // cleared before new ones are added. InMesh stays false until the new meshes exist.
            foreach (MPiece p in c.Pieces) { if (p.InMesh) p.InMesh = false; p.Ranges.Clear(); }
            DestroyCellObjects(c);
            c.Stale = false;
            // An empty cell, or an anchored cell whose anchor has been destroyed, is dropped from
            // the table instead of being rebuilt.
            if (c.Pieces.Count == 0) { s_cells.Remove(c.Id); return; }
            if (c.Anchored && c.Anchor == null) { s_cells.Remove(c.Id); return; }
            c.Go = new GameObject(string.Format("cell {0:0},{1:0}", c.Origin.x, c.Origin.z));
            PlaceCell(c, c.Go);
            // Vertices are stored relative to the cell origin, which PlaceCell positions the cell
            // object at. This keeps merged coordinates small.
            Matrix4x4 origin = Matrix4x4.Translate(-c.Origin);
            var groups = new Dictionary<GroupKey, List<KeyValuePair<MPiece, Part>>>();
            // Starts at MaxValue and ends as the smallest CullRatio of the merged pieces. If no
            // piece is merged it stays at MaxValue.
            float cullRatio = float.MaxValue;
            foreach (MPiece p in c.Pieces)
            {
                // Suspended or destroyed pieces keep no ranges and get no InMesh, so their vanilla
                // renderers stay in charge.
                if (p.Suspended || p.W == null) continue;
                foreach (Part pt in p.Parts)
                {
                    List<KeyValuePair<MPiece, Part>> l;
                    if (!groups.TryGetValue(pt.Key, out l)) groups[pt.Key] = l = new List<KeyValuePair<MPiece, Part>>();
                    l.Add(new KeyValuePair<MPiece, Part>(p, pt));
                }
                cullRatio = Mathf.Min(cullRatio, p.CullRatio);
            }
            var renderers = new List<Renderer>();
            var cis = new List<CombineInstance>();
            foreach (var gp in groups)
            {
                List<KeyValuePair<MPiece, Part>> ps = gp.Value;
                cis.Clear();
                long verts = 0;
                foreach (var kv in ps)
                {
                    cis.Add(new CombineInstance { mesh = kv.Value.Mesh, subMeshIndex = kv.Value.Sub, transform = origin * kv.Value.M });
                    verts += kv.Value.Mesh.vertexCount;
                }
                var m = new Mesh();
                m.name = "merged " + ps[0].Value.Mat.name;
                // Past 65000 vertices 16-bit indices can't address every vertex, so the merged
                // mesh switches to 32-bit. The sum counts whole source meshes even when only one
                // submesh is used, so it can overshoot and pick 32-bit early, which costs memory
                // but never breaks.
                if (verts > 65000) m.indexFormat = IndexFormat.UInt32;
                m.CombineMeshes(cis.ToArray(), true, true);
                var g = new Group { Mesh = m, Is32 = m.indexFormat == IndexFormat.UInt32 };
                // verify the range layout: the offsets are contiguous and add up,
                // so each piece's exact range can be switched off later
                int[] comb = m.GetIndices(0);
                // A CPU copy of the merged indices in the mesh's own width. Showing a piece again
                // copies its range back from here, and the GPU readback check compares against it.
                if (g.Is32) { g.Orig32 = new uint[comb.Length];    for (int i = 0; i < comb.Length; i++) g.Orig32[i] = (uint)comb[i]; }
                else        { g.Orig16 = new ushort[comb.Length];  for (int i = 0; i < comb.Length; i++) g.Orig16[i] = (ushort)comb[i]; }
                long sum = 0;
                foreach (var kv in ps) sum += kv.Value.Mesh.GetIndexCount(kv.Value.Sub);
                // Ranges are laid out by running index counts in combine order. If the merged
                // count differs, every offset would point at another piece's triangles, so the
                // build throws instead of producing ranges that cut the wrong triangles.
                if (sum != comb.Length)
                    throw new InvalidOperationException(string.Format("merged index count {0} != expected {1} for {2}", comb.Length, sum, m.name));
                // Offsets follow the order of ps, which is also the order the CombineInstances
                // were added. With index counts 36, 12 and 60 the ranges are [0,36), [36,48) and
                // [48,108).
                int off = 0;
                foreach (var kv in ps)
                {
                    int n = (int)kv.Value.Mesh.GetIndexCount(kv.Value.Sub);
                    kv.Key.Ranges.Add(new Range { G = g, Start = off, Count = n });
                    off += n;
                }
                var go = new GameObject(m.name);
                go.layer = gp.Key.Layer;
                go.transform.SetParent(c.Go.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                // The first part's source renderer serves as the template for shadow, probe and
                // layer settings. Every part in a group shares the same GroupKey, so one
                // renderer's settings stand for all.
                Renderer prot = ps[0].Value.Src; var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = ps[0].Value.Mat;
                mr.shadowCastingMode = prot.shadowCastingMode; mr.receiveShadows = prot.receiveShadows;
                mr.lightProbeUsage = prot.lightProbeUsage; mr.reflectionProbeUsage = prot.reflectionProbeUsage;
                mr.renderingLayerMask = prot.renderingLayerMask; mr.motionVectorGenerationMode = prot.motionVectorGenerationMode;
                mr.allowOcclusionWhenDynamic = prot.allowOcclusionWhenDynamic;
                g.Renderer = mr;
                c.Groups.Add(g);
                renderers.Add(mr);
            }
            AddCellLod(c, renderers, cullRatio);
            FarBuilt(c);
            // The vanilla renderers are switched off only after the merged meshes and LOD exist.
            // Doing it earlier would leave a frame where the building isn't drawn at all.
            foreach (MPiece p in c.Pieces)
            {
                if (p.Suspended || p.W == null) continue;
                p.InMesh = true;
                foreach (var r in p.Taken) if (r != null) r.forceRenderingOff = true;
            }
            double ms = (Stopwatch.GetTimestamp() - t0) * Clock.TickMs;
            s_rebuilds++; s_rebuildMs += ms; s_rebuildMaxMs = Math.Max(s_rebuildMaxMs, ms);
        }

        // --- update ---------------------------------------------------------

        // switch a rebuilt piece's triangles off/on in place, or mark its cell
        // for a rebuild when that can't be done
        private static void WriteRanges(MPiece p, bool visible)
        {
            foreach (var rg in p.Ranges)
            {
                Mesh m = rg.G.Mesh;
                if (m == null) continue;
                // When in-place writes are unavailable or disabled, the cell is flagged for a
                // rebuild instead. LastChange at -100 makes it look long settled, so the rebuild
                // isn't delayed.
                if (s_noPartialIndexWrites || IndexWriteMode == IndexWrites.Rebuild)
                {
                    p.Cell.Stale = true;
                    p.Cell.LastChange = -100f;
                    continue;
                }
                if (IndexWriteMode == IndexWrites.Full)
                {
                    ShadowWrite(rg, visible);
                    continue;
                }
                try
                {
                    // Bounds are left as they are. Zeroed triangles all point at vertex 0, so they
                    // draw nothing, and the bounds only grow too large, never too small.
                    const MeshUpdateFlags flags = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds;
                    if (rg.G.Is32)
                    {
                        if (visible) m.SetIndexBufferData(rg.G.Orig32, rg.Start, rg.Start, rg.Count, flags);
                        else
                        {
                            // The zero buffer is shared by all writes and grows to twice the
                            // needed size, so repeated growth stays rare.
                            if (s_zero32.Length < rg.Count) s_zero32 = new uint[rg.Count * 2];
                            m.SetIndexBufferData(s_zero32, 0, rg.Start, rg.Count, flags);
                        }
                    }
                    else
                    {
                        if (visible) m.SetIndexBufferData(rg.G.Orig16, rg.Start, rg.Start, rg.Count, flags);
                        else
                        {
                            if (s_zero16.Length < rg.Count) s_zero16 = new ushort[rg.Count * 2];
                            m.SetIndexBufferData(s_zero16, 0, rg.Start, rg.Count, flags);
                        }
                    }
                    // Only a restoring write is checked, because its expected contents are known
                    // from Orig32 or Orig16.
                    if (visible) CheckWrite(rg);
                }
                catch (Exception e)
                {
                    // One failed write turns partial writes off for the whole session, and every
                    // later call takes the rebuild path.
                    s_noPartialIndexWrites = true;
                    Plugin.Log.LogWarning("MergeRender: partial index writes not possible, falling back to cell rebuilds: " + e.Message);
                    p.Cell.Stale = true; p.Cell.LastChange = -100f;
                }
            }
        }

        // shadow mode: keep a CPU-side copy of each mesh's indices and write the
        // whole buffer once per frame instead of one small write per piece event.
        // Only the range of a piece's cut-out triangles ever changes, so most of
        // each write is the same bytes that are already there.
        private static void ShadowWrite(Range rg, bool visible)
        {
            Group g = rg.G;
            if (g.Is32)
            {
                // The shadow copy is created lazily from the original indices, so groups that
                // never change keep no second array.
                if (g.Cur32 == null) g.Cur32 = (uint[])g.Orig32.Clone();
                if (visible) Array.Copy(g.Orig32, rg.Start, g.Cur32, rg.Start, rg.Count);
                else Array.Clear(g.Cur32, rg.Start, rg.Count);
            }
            else
            {
                if (g.Cur16 == null) g.Cur16 = (ushort[])g.Orig16.Clone();
                if (visible) Array.Copy(g.Orig16, rg.Start, g.Cur16, rg.Start, rg.Count);
                else Array.Clear(g.Cur16, rg.Start, rg.Count);
            }
            // Dirty keeps each group in s_dirtyGroups only once per frame, however many pieces
            // change.
            if (!g.Dirty) { g.Dirty = true; s_dirtyGroups.Add(g); }
        }

        private static void FlushShadows()
        {
            foreach (Group g in s_dirtyGroups)
            {
                g.Dirty = false;
                Mesh m = g.Mesh;
                // The group's mesh may have been destroyed by a rebuild since it was marked.
                if (m == null) continue;
                try
                {
                    // whole buffer in one write, without index validation and
                    // without recalculating the bounds
                    if (g.Is32) m.SetIndexBufferData(g.Cur32, 0, 0, g.Cur32.Length, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontRecalculateBounds);
                    else        m.SetIndexBufferData(g.Cur16, 0, 0, g.Cur16.Length, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontRecalculateBounds);
                }
                catch (Exception e)
                {
                    s_noPartialIndexWrites = true;
                    Plugin.Log.LogWarning("MergeRender: index writes not possible, falling back to cell rebuilds: " + e.Message);
                    // Once whole-buffer writes fail, every cell is rebuilt, since any shadow state
                    // not yet written is lost.
                    foreach (Cell c in s_cells.Values) { c.Stale = true; c.LastChange = -100f; }
                    break;
                }
            }
            // After a break, the remaining groups still have to have their flags reset.
            foreach (Group g in s_dirtyGroups) g.Dirty = false;
            s_dirtyGroups.Clear();
        }

        // ---- does an index write reach the GPU? ----------------------------
        // A GPU readback of one written range shows whether partial index writes
        // arrive. Once the check has an answer it isn't repeated: if one write
        // reached the GPU they all do.

        private static void CheckWrite(Range rg)
        {
            // Only one readback is in flight at a time, and at most 5 are tried when readbacks
            // keep erroring.
            if (s_writeChecked || s_writeCheckBuf != null || s_writeCheckTries >= 5) return;
            try
            {
                s_writeCheckBuf = rg.G.Mesh.GetIndexBuffer();
                s_writeCheck = AsyncGPUReadback.Request(s_writeCheckBuf);
                s_writeCheckRange = rg;
                s_writeCheckTries++;
            }
            catch (Exception e)
            {
                // GetIndexBuffer/AsyncGPUReadback aren't guaranteed to work on every
                // renderer - that's no evidence the writes don't work
                if (s_writeCheckBuf != null) s_writeCheckBuf.Dispose();
                s_writeCheckBuf = null;
                // An exception here ends the check without a verdict, and writes stay enabled.
                s_writeChecked = true;
                Plugin.Log.LogInfo("MergeRender: index write check not possible: " + e.Message);
            }
        }

        private static void CheckWriteDone()
        {
            if (s_writeCheckBuf == null || !s_writeCheck.done) return;
            Range rg = s_writeCheckRange;
            try
            {
                // The return still passes through finally, which frees the buffer, so a later
                // write can start a new try.
                if (s_writeCheck.hasError || rg.G.Mesh == null) return; // try again on a later write
                bool ok = true;
                if (rg.G.Is32)
                {
                    var data = s_writeCheck.GetData<uint>(0);
                    // A readback shorter than the range counts as a failure.
                    for (int i = rg.Start; i < rg.Start + rg.Count && ok; i++) ok = i < data.Length && data[i] == rg.G.Orig32[i];
                }
                else
                {
                    var data = s_writeCheck.GetData<ushort>(0);
                    for (int i = rg.Start; i < rg.Start + rg.Count && ok; i++) ok = i < data.Length && data[i] == rg.G.Orig16[i];
                }
                s_writeChecked = true;
                if (ok) { Plugin.Log.LogInfo("MergeRender: partial index writes checked on " + SystemInfo.graphicsDeviceType + ": fine"); return; }
                s_noPartialIndexWrites = true;
                Plugin.Log.LogWarning("MergeRender: partial index writes don't reach the GPU on " + SystemInfo.graphicsDeviceType + " (" + SystemInfo.graphicsDeviceName + "): rebuilding cells instead");
                foreach (Cell c in s_cells.Values) { c.Stale = true; c.LastChange = -100f; }
            }
            finally { s_writeCheckBuf.Dispose(); s_writeCheckBuf = null; }
        }

        // --- removal / cleanup ---------------------------------------------

        private static void RestoreVanilla(MPiece p)
        {
            // A renderer that Far Lands is hiding stays off instead of being switched back on.
            foreach (var r in p.Taken) if (r != null) r.forceRenderingOff = FarLandsLink.BuildingHidden(r);
        }

        // Far Lands is about to hide this piece: stand our merge down
        // *before* those hides land, so no frame is missing the building between
        // the engine turning its copy off and the next rebuild turning the mesh on.
        // The per-frame visibility check still decides for good the following frame.
        internal static void YieldToFarLands(Renderer r)
        {
            if (!Active || r == null || s_pieces.Count == 0) return;
            WearNTear w = r.GetComponentInParent<WearNTear>();
            MPiece p;
            // A duration of 0 means the piece can resume as soon as the suspended list is next
            // processed.
            if (w != null && s_pieces.TryGetValue(w, out p) && p.Taken.Contains(r)) Suspend(p, 0f);
        }

        // true while the piece's mesh is on screen (and nothing on it is in its
        // vanilla place) - the outlines that draw over it have to fall back too.
        // On while merging is active and nothing paused it.
        internal static bool HidesRenderer(Renderer r)
        {
            if (!Active || Paused || r == null || s_pieces.Count == 0) return false;
            WearNTear w = r.GetComponentInParent<WearNTear>();
            MPiece p;
            return w != null && s_pieces.TryGetValue(w, out p) && p.InMesh && !p.Suspended && p.Taken.Contains(r);
        }

        private static void Suspend(MPiece p, float seconds)
        {
            // ResumeAt is updated even when the piece is already suspended, which extends or
            // shortens the pause.
            p.ResumeAt = Time.unscaledTime + seconds;
            if (p.Suspended) return;
            p.Suspended = true;
            s_suspended.Add(p);
            RestoreVanilla(p);
            // The vanilla renderers come back first and then the mesh triangles are cut, so the
            // piece is never missing for a frame.
            if (p.InMesh) { WriteRanges(p, false); s_cuts++; }
        }

        private static void Resume(MPiece p)
        {
            p.Suspended = false;
            // A piece that was never in the current meshes needs a rebuild to appear. Until then
            // its vanilla renderers stay visible.
            if (p.InMesh)
            {
                WriteRanges(p, true);
                foreach (var r in p.Taken) if (r != null) r.forceRenderingOff = true;
            }
            else { p.Cell.Stale = true; p.Cell.LastChange = Time.unscaledTime; }
        }

        private static void Remove(MPiece p, string why, float readoptAfter)
        {
            Count(s_removeWhy, why);
            RestoreVanilla(p);
            // The triangles are cut at once, so the mesh doesn't double-draw the piece until the
            // deferred rebuild happens.
            if (p.InMesh) WriteRanges(p, false);
            p.InMesh = false;
            p.Cell.Pieces.Remove(p);
            p.Cell.Stale = true; p.Cell.LastChange = Time.unscaledTime; // a few pieces may cluster, no need to rebuild all of them now
            s_pieces.Remove(p.W);
            s_validateList.Remove(p);
            if (p.Suspended) s_suspended.Remove(p);
            // A negative readoptAfter means the piece is never adopted again. Otherwise its
            // WearNTear is queued to be merged again after that many seconds.
            if (readoptAfter >= 0f && p.W != null) s_later.Add(new KeyValuePair<float, WearNTear>(Time.unscaledTime + readoptAfter, p.W));
        }

        // --- validation ------------------------------------------------------

        // what changed on a piece we merged (null if still exactly as merged)
        private static string WhyNotPlain(MPiece p)
        {
            if (p.W == null) return "gone";
            for (int i = 0; i < p.Taken.Count; i++)
            {
                var r = p.Taken[i];
                if (r == null) return "renderer gone";
                // Checked before the other tests: a piece that is only hidden by Far Lands is
                // waiting for visibility rather than changed.
                if (FarLandsLink.BuildingHidden(r)) return WaitingForVisibility;
                if (!r.enabled) return "renderer disabled";
                Transform t = p.TakenT[i];
                if (!p.TakenGo[i].activeInHierarchy) return "inactive";
                if (p.Anchored)
                {
                    if (p.Anchor == null) return "gone";
                    if (!t.IsChildOf(p.Anchor)) return "detached";
                    // An anchored piece is compared by its pose relative to the anchor, so it can
                    // move together with its parent. All 16 elements of the matrix (the translation
                    // too) are compared, with a tolerance of 0.001.
                    Matrix4x4 now = p.Anchor.worldToLocalMatrix * r.localToWorldMatrix;
                    Matrix4x4 was = p.LocalPose[i];
                    for (int k = 0; k < 16; k++) if (Mathf.Abs(now[k] - was[k]) > 0.001f) return "moved on its parent";
                }
                else if (t.hasChanged) return "moved";
                if (r.sharedMaterial != p.Mats[i]) return "material swapped";
                if (p.Filters[i] == null || p.Filters[i].sharedMesh != p.Meshes[i]) return "mesh swapped";
                // A non-empty property block could change how the piece looks, and a merged mesh
                // can't carry it.
                if (r.HasPropertyBlock()) { r.GetPropertyBlock(s_tmpBlock); if (!s_tmpBlock.isEmpty) return "property block"; }
            }
            return null;
        }

        // --- mesh facts ------------------------------------------------------

        internal static void Prime(Mesh m) { Info(m); }

        private static MeshInfo Info(Mesh m)
        {
            MeshInfo i;
            // Facts are cached per mesh instance. A mesh whose contents change later keeps its old
            // entry.
            if (s_meshInfo.TryGetValue(m, out i)) return i;
            i = new MeshInfo { SubVerts = new int[m.subMeshCount], SubIndices = new long[m.subMeshCount],
                Normal = m.HasVertexAttribute(VertexAttribute.Normal),
                Tangent = m.HasVertexAttribute(VertexAttribute.Tangent),
                Color = m.HasVertexAttribute(VertexAttribute.Color) };
            for (int s = 0; s < i.SubVerts.Length; s++)
            {
                SubMeshDescriptor d = m.GetSubMesh(s);
                i.SubVerts[s] = d.vertexCount;
                i.SubIndices[s] = d.indexCount;
            }
            // Dimension 0 means the mesh has no such UV channel. Channels TexCoord0 to TexCoord3
            // are covered.
            for (int u = 0; u < 4; u++) i.Uv[u] = m.HasVertexAttribute(VertexAttribute.TexCoord0 + u) ? m.GetVertexAttributeDimension(VertexAttribute.TexCoord0 + u) : 0;
            s_meshInfo[m] = i;
            return i;
        }

        // --- warm-up ---------------------------------------------------------
        // The first use of the job path is slow: allocating mesh data, scheduling
        // and the first readback of the result. One small job on a single
        // triangle runs first instead, a step per frame within the frame budget.

        private static void WarmUpStep()
        {
            // Stages: 0 means not started, 1 means the job is running, 2 means done. Each step
            // runs only when its estimated cost fits the frame budget.
            if (s_warmState == 2 || !Fits(s_estWarm)) return;
            long t0 = Stopwatch.GetTimestamp();
            if (s_warmState == 0)
            {
                s_warmSrc = new Mesh();
                s_warmSrc.vertices = new[] { Vector3.zero, Vector3.right, Vector3.up };
                s_warmSrc.normals  = new[] { Vector3.back, Vector3.back, Vector3.back };
                s_warmSrc.tangents = new[] { new Vector4(1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, 1f) };
                s_warmSrc.uv       = new[] { Vector2.zero, Vector2.right, Vector2.up };
                s_warmSrc.triangles = new[] { 0, 1, 2 };
                s_warmIn   = Mesh.AcquireReadOnlyMeshData(new List<Mesh> { s_warmSrc });
                s_warmOut  = Mesh.AllocateWritableMeshData(1);
                s_warmParts = new NativeArray<PartDesc>(new[] { new PartDesc { Mesh = 0, Sub = 0, Chunk = 0, M = Matrix4x4.identity } }, Allocator.Persistent);
                s_warmDesc = new NativeArray<ChunkDesc>(new[] { new ChunkDesc { Normal = true, Tangent = true, Uv0 = 2 } }, Allocator.Persistent);
                var job = new BuildJob { In = s_warmIn, Out = s_warmOut, Parts = s_warmParts, Chunks = s_warmDesc };
                s_warmHandle = job.Schedule(new JobHandle());
                s_warmState = 1;
            }
            else if (s_warmHandle.IsCompleted)
            {
                s_warmHandle.Complete();
                // first step after the job: read the indices back and apply the
                // result to a mesh; the next step cleans everything up
                if (s_warmMade == null)
                {
                    s_warmMade = new Mesh();
                    var d = s_warmOut[0];
                    // The read result is thrown away. The call only exists to run the first index
                    // readback early.
                    if (d.indexFormat == IndexFormat.UInt16) d.GetIndexData<ushort>().ToArray();
                    else                                     d.GetIndexData<uint>().ToArray();
                    // This disposes s_warmOut, so the cleanup step must not dispose it again.
                    Mesh.ApplyAndDisposeWritableMeshData(s_warmOut, s_warmMade, MeshUpdateFlags.DontRecalculateBounds);
                    s_warmMade.RecalculateBounds();
                }
                else
                {
                    s_warmIn.Dispose(); s_warmParts.Dispose(); s_warmDesc.Dispose();
                    UnityEngine.Object.Destroy(s_warmMade); UnityEngine.Object.Destroy(s_warmSrc); s_warmMade = null;
                    string why;
                    while (s_jobErrors.TryDequeue(out why)) Plugin.Log.LogWarning("MergeRender warm-up job: " + why);
                    s_warmState = 2;
                }
            }
            double ms = (Stopwatch.GetTimestamp() - t0) * Clock.TickMs;
            s_warmMs = Math.Max(s_warmMs, ms);
            s_estWarm = Est(s_estWarm, ms);
        }

        // --- build -----------------------------------------------------------

        private static bool StartBuild(Cell c)
        {
            // no builds until the warm-up is done
            if (c.Pieces.Count == 0 || s_warmState != 2) return false;
            // A serial number lets results from an outdated build be told apart from newer ones
            // for the same cell.
            var b = new Build { Cell = c, Started = Stopwatch.GetTimestamp(), Serial = ++s_buildSerial };
            // everything that reads piece state runs here, as a coroutine the frame
            // loop steps with a time budget
            b.Prep = Prepare(b, c.Pieces.ToList());
            c.Pending = b;
            // Stale is cleared when the build starts. Any change while it is being prepared sets
            // Stale again, and the finished build is then thrown away.
            c.Stale = false;
            s_builds.Add(b);
            return true;
        }

        private static void PrepStep()
        {
            Build b = s_builds.FirstOrDefault(x => x.Prep != null);
            if (b == null) return;
            long t0 = Stopwatch.GetTimestamp();
            long end = PhaseEnd(PrepBudgetMs);
            bool more = true;
            try
            {
                while (Left(end))
                {
                    // stage of the step that's about to run (each yield is one checkpoint)
                    long t = Stopwatch.GetTimestamp();
                    // s_prepStage is read before MoveNext, so the time is charged to the stage
                    // that is about to run.
                    int kind = s_prepStage;
                    more = b.Prep.MoveNext();
                    double dt = (Stopwatch.GetTimestamp() - t) * Clock.TickMs;
                    b.Steps++;
                    if (dt > PrepStageMax[kind]) PrepStageMax[kind] = dt;
                    if (!more) break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MergeRender: job build couldn't start: " + e.Message);
                b.Failed = true;
                more = false;
            }
            double dms = (Stopwatch.GetTimestamp() - t0) * Clock.TickMs;
            b.PrepMs += dms;
            s_startMaxMs = Math.Max(s_startMaxMs, dms);
            if (more) return;
            // Guards against the build having been handled elsewhere while it was being stepped.
            if (b.Prep == null) return;
            b.Prep = null;
            if (s_firstStartMs < 0) s_firstStartMs = b.PrepMs;
            s_prepMaxMs = Math.Max(s_prepMaxMs, b.PrepMs);
            if (b.Failed || b.Cell.Stale)
            {
                // a failed or outdated build is dropped as a whole
                s_builds.Remove(b);
                b.Cell.Pending = null;
                Dispose(b);
                if (b.Failed)
                {
                    s_jobFallbacks++;
                    // A failed job build falls back to an immediate synchronous Rebuild, and this
                    // cell never tries job builds again.
                    b.Cell.Stale = true; b.Cell.LastChange = -100f;
                    // no more job builds for this cell
                    b.Cell.NoJobs = true;
                }
            }
        }
    }
}
