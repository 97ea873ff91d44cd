using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.IO.Compression;
using UnityEngine;

namespace PerfMod
{
  // What the main mod keeps of a cell it packages: identity and materials. The geometry goes
  // into the file and the packing thread and is rebuilt from disk when the cell is needed.
  internal static partial class MergeRender
  {
    // Package one cell's readable meshes. Simplification, packing and writing the file happen
    // on a worker thread from this snapshot.
    static void FarCapture(Cell c)
    {
      var f = new FarCell { Id = c.Id, Origin = c.Origin };
      var tmp = new List<int>();
      foreach (var g in c.Groups)
      {
        if (g.Mesh == null || g.Renderer == null || !g.Mesh.isReadable) continue;
        var m = g.Mesh;
        var fg = new FarGroup { MatKey = MatKey(VizOriginal(g.Renderer)), Layer = g.Renderer.gameObject.layer,
          Pos = m.vertices, Nrm = m.normals, Tan = m.tangents };
        ReadAttributes(m, out fg.Col, fg.U);
        fg.TakeRenderer(g.Renderer);
        tmp.Clear();
        // Submeshes are flattened into one index list; the group keeps a single material, so
        // per-submesh materials are not carried over.
        for (int i = 0; i < m.subMeshCount; i++) tmp.AddRange(m.GetTriangles(i));
        fg.Tri = tmp.ToArray();
        if (fg.Pos.Length > 0 && fg.Tri.Length > 0)
        {
          f.Groups.Add(fg);
          // The material is recorded only for groups that were kept, so every key in the file has
          // a material in this session.
          s_farMats[fg.MatKey] = VizOriginal(g.Renderer);
        }
      }
      // A cell with no usable group writes no file and queues nothing.
      if (f.Groups.Count == 0) return;
      string path = FarPath(c.Id, false);
      // The work item only touches f and path, snapshots taken above, so no Unity object is read
      // off the game thread.
      ThreadPool.QueueUserWorkItem(_ =>
      {
        // The expensive work is done here, off the game thread; the finished cell is queued
        // for the game thread to build its meshes from.
        try
        {
          foreach (var g in f.Groups) Simplify(g, FarCluster, false);
          foreach (var g in f.Groups) { Pack(g); DropUnpacked(g); }
          FarWrite(path, f);
          // The queue is shared with the game thread, which drains it under the same lock.
          lock (s_farLock) s_farReady.Enqueue(f);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"far builds: capture failed: {e.Message}"); }
      });
    }

    // The simplification: cluster the co-placed vertices of the build that share a rough normal
    // direction (and, unless loose, a UV cell), re-cut its triangles onto the survivors and drop
    // the ones that collapse. No error metric.
    static void Simplify(FarGroup g, float size, bool loose = false)
    {
      // A zero or negative cluster size would divide by zero or flip the buckets, so the group is
      // left as it is.
      if (size <= 0f) return;
      int n = g.Pos.Length;
      var scratch = FarQuadric.Rent();
      try
      {
      int[] map = FarQuadric.Grow(ref scratch.SimMap, n);
      var clusters = scratch.SimKey;
      var keep = scratch.SimKeep;
      clusters.Clear(); keep.Clear();
      bool hasN = g.Nrm != null && g.Nrm.Length == n;
      // Only UV channel 0 takes part in the key.
      var uv0 = g.U[0] != null && g.U[0].Length == n ? g.U[0] : null;
      for (int i = 0; i < n; i++)
      {
        var p = g.Pos[i];
        int nb = 0, uu = 0;
        if (hasN) { var v = g.Nrm[i];
          // Normals quantised in thirds, or whole steps when loose.
          float sc = loose ? 1f : 3f;
          // Each axis rounds to -3..3, shifted to 0..6 and packed in base 7; with loose normals
          // the rounding only reaches -1..1, so fewer directions exist. A normal of (0, 1, 0) at
          // thirds gives 3*49 + 6*7 + 3 = 192.
          nb = (Mathf.RoundToInt(v.x * sc) + 3) * 49 + (Mathf.RoundToInt(v.y * sc) + 3) * 7 + (Mathf.RoundToInt(v.z * sc) + 3); }
        if (uv0 != null && !loose) { var q = uv0[i];
          // U goes in the low 16 bits and V in the high bits; a U index that is negative or past
          // 65535 wraps within its 16 bits, so distant UV cells can share a key.
          uu = (Mathf.FloorToInt(q.x * AreaBack) & 0xFFFF) | (Mathf.FloorToInt(q.y * AreaBack) << 16); }
        // Position is bucketed per axis with floor, so a vertex at x = -0.1 with size 1 falls in
        // cell -1, not 0, and the two sides of zero never merge.
        var key = (Mathf.FloorToInt(p.x / size), Mathf.FloorToInt(p.y / size), Mathf.FloorToInt(p.z / size), nb, uu);
        // The first vertex seen in a cluster becomes its survivor; the cluster index is its
        // position in keep, which is what the triangle remap below relies on.
        if (!clusters.TryGetValue(key, out int ci)) { ci = keep.Count; clusters[key] = ci; keep.Add(i); }
        map[i] = ci;
      }
      var st = FarQuadric.Grow(ref scratch.SimTri, g.Tri.Length);
      int sn = 0;
      // The t + 2 bound ignores a trailing partial triangle if the index count is not a multiple
      // of three.
      for (int t = 0; t + 2 < g.Tri.Length; t += 3)
      {
        int a = map[g.Tri[t]], b = map[g.Tri[t + 1]], c = map[g.Tri[t + 2]];
        // A triangle whose corners fall into two or fewer clusters has no area and is dropped;
        // triangles are never added, so the count can only shrink.
        if (a == b || b == c || a == c) continue; // collapsed by the clustering
        st[sn++] = a; st[sn++] = b; st[sn++] = c;
      }
      // Every per-vertex stream is compacted with the same keep list so the arrays stay aligned;
      // KeepVertices gets the old length n so it can tell a stream that matched the old vertex count.
      g.Pos = KeepVertices(g.Pos, n, keep); g.Nrm = KeepVertices(g.Nrm, n, keep); g.Tan = KeepVertices(g.Tan, n, keep); g.Col = KeepVertices(g.Col, n, keep);
      for (int u = 0; u < 4; u++) g.U[u] = KeepVertices(g.U[u], n, keep);
      // The scratch triangle buffer is pooled and may be longer than sn, so only the used part is
      // copied out.
      var ns = new int[sn]; Array.Copy(st, ns, sn);
      g.Tri = ns;
      // Cleared before the scratch goes back to the pool so the next renter starts empty even if
      // it skips its own clear.
      clusters.Clear(); keep.Clear();
      } finally { FarQuadric.Return(scratch); }
    }

    // -- building, on the game thread ----------------------------------------------------------
    static void FarMake(FarCell f)
    {
      // A cell arriving again replaces the old one, whose meshes and objects are destroyed first
      // so nothing leaks.
      if (s_far.TryGetValue(f.Id, out var prev)) FarDrop(prev, false);
      RemoteMade(f.Id);
      // A cell is foliage if any of its groups is frozen.
      f.Foliage = f.Groups.Exists(g => g.Frozen);
      s_farLoading.Remove(f.Id);
      f.ReadyAt = Time.unscaledTime;
      string fp = FarPath(f.Id, f.Foliage);
      // The disk entry is written only if the cell is already known on disk or its file exists, so
      // an unwritten cell never enters streaming.
      if (s_farDisk.ContainsKey(f.Id) || File.Exists(fp))
        s_farDisk[f.Id] = new DiskCell { Path = fp, Origin = f.Origin, Foliage = f.Foliage, Cluster = f.Cluster };
      RingMade(f);
      s_far[f.Id] = f;
      // A neighbour arriving appears in this super's picture.
      MarkSupers(f.Origin);
    }

    // The meshes are made here from the cell's saved attributes, one object per group, under a
    // parent that stays hidden until the cell is wanted.
    static void FarRealize(FarCell f)
    {
      s_tRealized++;
      f.Go = new GameObject($"far {f.Origin.x:0},{f.Origin.z:0}");
      f.Go.transform.SetParent(s_farRoot.transform, false);
      f.Go.transform.localPosition = f.Origin;
      foreach (var g in f.Groups)
      {
        if (!s_farMats.TryGetValue(g.MatKey, out var src) || src == null) continue;
        // Frozen groups get their own material.
        if (g.Frozen) src = FrozenMat(src);
        var mesh = MakeFarMesh(g, "far " + g.MatKey, out var at, out var scale);
        g.Mesh = mesh;
        var go = new GameObject(mesh.name) { layer = g.Layer };
        go.transform.SetParent(f.Go.transform, false);
        go.transform.localPosition = at;
        go.transform.localScale = new Vector3(scale, scale, scale);
        var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
        {
          var mr = go.AddComponent<MeshRenderer>();
          SetFarMaterial(mr, mesh, src);
          // The source's renderer settings, see FarGroup.
          g.ApplyRenderer(mr);
        }
        f.Bytes += MeshBytes(mesh);
      }
      FarCellBytes += f.Bytes;
      // Built hidden; the caller turns it on only if it is wanted by now.
      f.Go.SetActive(false); // shown from here on, once it is wanted
    }

    // Builds queued cells, nearest first, while the frame's budget lasts.
    static void RealizeSome()
    {
      if (s_realizeQueue.Count == 0) { s_realizeSorted = false; return; }
      // Smallest distance last, so popping the end is the nearest.
      if (!s_realizeSorted)
      {
        // Sorted descending by distance so RemoveAt on the last slot is cheap and always takes the
        // nearest.
        s_realizeQueue.Sort((a, b) => b.Key.CompareTo(a.Key));
        s_realizeSorted = true;
      }
      while (s_realizeQueue.Count > 0 && FarBudgetLeft)
      {
        var f = s_realizeQueue[s_realizeQueue.Count - 1].Value;
        s_realizeQueue.RemoveAt(s_realizeQueue.Count - 1);
        f.Queued = false;
        // Skips entries already built, or whose cell was dropped or replaced since they were
        // queued.
        if (f.Go != null || !s_far.TryGetValue(f.Id, out var cur) || !ReferenceEquals(cur, f)) continue;
        // A cell whose mesh data was released is refilled first.
        if (f.Evicted) { RequestRefill(f); continue; }
        // Coming clean off disk (a streamed one): compact before it makes its first frame.
        if (NeedsCompact(f)) continue;
        FarRealize(f);
        if (f.Want) { f.Go.SetActive(true); f.Shown = true; }
      }
      if (s_realizeQueue.Count == 0) s_realizeSorted = false;
    }

    // Whether a foliage cell lies beyond the distance at which its largest piece would be culled
    // by the game's LOD, with some hysteresis. The per-cell factor is computed once; when a piece
    // has no cull size the cell never counts as culled.
    static bool TreesCulled(FarCell f, Vector3 centre, bool was)
    {
      if (!s_cullK.TryGetValue(f.Id, out float k))
      {
        k = float.MaxValue;
        if (s_worldCells.TryGetValue(f.Id, out var ps) && ps.Count > 0)
        {
          k = 0f;
          foreach (var p in ps)
          {
            if (p.T.CullK <= 0f) { k = float.MaxValue; break; }
            float s = Mathf.Max(Mathf.Abs(p.Scale.x), Mathf.Abs(p.Scale.y), Mathf.Abs(p.Scale.z));
            k = Mathf.Max(k, p.T.CullK * s);
          }
        }
        s_cullK[f.Id] = k;
      }
      // A foliage cell containing a piece with no cull size is treated as never culled.
      if (k == float.MaxValue) return false; // some piece has no cull size
      var cam = Utils.GetMainCamera();
      if (cam == null) return false;
      // The screen-height cull test inverted into a distance: size times LOD bias over
      // 2·tan(fov/2). With k = 10, bias 2 and 60° fov that is about 17.3.
      float threshold = k * QualitySettings.lodBias / (2f * Mathf.Tan(0.5f * Mathf.Deg2Rad * cam.fieldOfView));
      // Measured to the cell's nearest part rather than its centre.
      float dist = Utils.DistanceXZ(cam.transform.position, centre) - CellSize * 0.71f;
      // Four units either side of the threshold keep the state from flickering when standing on
      // the line.
      return was ? dist > threshold - 4f : dist > threshold + 4f;
    }

    static void FarUnrealize(FarCell f)
    {
      foreach (var g in f.Groups)
        if (g.Mesh != null) { UnityEngine.Object.Destroy(g.Mesh); g.Mesh = null; }
      // The triangle-count cache is keyed by the object, so its entry goes before the object is
      // destroyed.
      if (f.Go != null) { s_trisOf.Remove(f.Go); UnityEngine.Object.Destroy(f.Go); }
      f.Go = null; FarCellBytes -= f.Bytes; f.Bytes = 0;
    }

    static void FarDrop(FarCell f, bool deleteFile)
    {
      foreach (var g in f.Groups) if (g.Mesh != null) UnityEngine.Object.Destroy(g.Mesh);
      if (f.Go != null) UnityEngine.Object.Destroy(f.Go);
      FarCellBytes -= f.Bytes; f.Bytes = 0;
      s_far.Remove(f.Id);
      s_farLoading.Remove(f.Id);
      if (deleteFile)
      {
        try { File.Delete(FarPath(f.Id, f.Foliage)); } catch { }
        s_farDisk.Remove(f.Id);
        MarkSupers(f.Origin);
      }
    }

    // -- visibility and streaming ---------------------------------------------------------------
    static void FarVisibility(float now)
    {
      var pos = ZNet.instance.GetReferencePosition();
      var zone = ZoneSystem.GetZone(pos);
      float horizon = OthersVegetation;
      var sim = ZNet.instance.GetSyncedSimulationDistance();
      float z = ZoneSystem.instance.m_zoneSize;
      // A near-simulation distance of 1 means a single zone; otherwise the simulated area's edge,
      // half a zone past the centre of its last zone.
      float simDist = (sim.NearSimulationDistance == 1 ? 1f : sim.NearSimulationDistance - 0.5f) * z;
      float bandOuter = simDist + z + CellSize;
      float bandInner = simDist - z;
      var zonePos = ZoneSystem.GetZonePos(zone);
      if (s_visAt < 0)
      {
        s_realizeLeft = RealizeVertsPerPass; // this pass's budget for building new near builds
        s_realizeSorted = false;
        SuperVisibility(pos);
        if (s_root != null && s_root.activeSelf == FarDebugShow) s_root.SetActive(!FarDebugShow);
        // The pass over all cells is spread over several frames from a snapshot of the list.
        s_visList.Clear(); s_visList.AddRange(s_far.Values); s_visGone.Clear();
        s_visAt = 0;
      }
      long visDeadline = Now + (long)(VisSliceMs / Clock.TickMs);
      while (s_visAt < s_visList.Count)
      {
        // The clock is checked once every 32 cells to keep the check cheap; the pass resumes from
        // s_visAt.
        if ((s_visAt & 31) == 31 && Now > visDeadline) return; // continued next frame
        var f = s_visList[s_visAt];
        // The list is a snapshot, so entries replaced or dropped since it was taken are skipped.
        if (s_far.TryGetValue(f.Id, out var fc) && ReferenceEquals(fc, f))
        {
          var centre = f.Origin + new Vector3(CellSize * 0.5f, 0f, CellSize * 0.5f);
          bool active = ZNetScene.InActiveArea(centre, zone);
          bool drawn = InChunkDrawn(f.Origin);
          bool want;
          // Foliage behind its own switch.
          if (f.Foliage && (Plugin.FarFoliageOn == null || !Plugin.FarFoliageOn.Value)) want = false;
          else if (!active)
          {
            float dist = Utils.DistanceXZ(centre, pos);
            want = !drawn && dist < (f.Foliage ? FoliageShowRange : ShowRange) && !(f.Foliage && dist < horizon);
            f.SeenSince = -1f;
          }
          else if (f.Foliage && horizon > 0f) want = false;
          else if (f.Foliage)
          {
            // Timed from when the area was actually filled, not when the cell entered the area.
            if (f.SeenSince < 0f && ZNetScene.instance.IsAreaReady(centre)) f.SeenSince = now;
            want = f.SeenSince < 0f || now - f.SeenSince < 0.5f;
            // Once the game's own foliage stands, the far build still shows where the game
            // would cull it by distance.
            if (!want) want = f.Culled = TreesCulled(f, centre, f.Culled); else f.Culled = false;
          }
          else
          {
            // The swap waits on half a second of the game's own cell being live and in LOD range.
            if (s_cells.TryGetValue(f.Id, out var c) && c.Go != null && c.Go.activeInHierarchy && c.Groups.Count > 0 && CellInLodRange(c))
            {
              if (f.SeenSince < 0f) f.SeenSince = now;
            }
            else f.SeenSince = -1f;
            // The game's own cell must have been live for half a second before the far build
            // hides, so there is no gap in between.
            bool known = f.SeenSince >= 0f && now - f.SeenSince >= 0.5f;
            // Five seconds missing in the active area also hides it, without waiting for the drop
            // below.
            bool missing = f.MissingSince >= 0f && now - f.MissingSince > 5f;
            want = !known && !missing;
          }
          if (FarDebugShow) want = !drawn && Utils.DistanceXZ(centre, pos) < FarDistance;
          float dCell = Utils.DistanceXZ(centre, pos);
          // Built in a ring around the edge of the simulated area, so it is already in memory
          // when it is needed.
          float dRing = Mathf.Max(Mathf.Abs(centre.x - zonePos.x), Mathf.Abs(centre.z - zonePos.z));
          // Cells in this band are built even when not wanted, so they are ready as the player
          // moves.
          bool inPreloadBand = dRing <= bandOuter && dRing > bandInner;
          f.Want = want;
          if ((want || inPreloadBand) && f.Go == null)
          {
            if (!f.Queued)
            {
              f.Queued = true;
              s_realizeQueue.Add(new KeyValuePair<float, FarCell>(dCell, f));
            }
            // Shown only after RealizeSome builds it, never in the same pass.
            want = false; // shown once ready
          }
          if (want || inPreloadBand) f.HiddenSince = -1f;
          else if (f.Go != null)
          {
            if (f.HiddenSince < 0f) f.HiddenSince = now;
            // Unwanted for a while: give the meshes back.
            else if (now - f.HiddenSince > 15f) FarUnrealize(f);
          }
          f.Shown = want;
          // SetActive is only called on a change, sparing repeated calls every pass.
          if (f.Go != null && f.Go.activeSelf != want) f.Go.SetActive(want);

          // A building cell in the active, loaded area with no game-built cell of its own is
          // gone; after a while its saved build is dropped.
          if (active && !f.Foliage && !s_cells.ContainsKey(f.Id) && ZNetScene.instance.IsAreaReady(centre))
          {
            if (f.MissingSince < 0f) f.MissingSince = now;
            else if (now - f.MissingSince > RemoteAskAgain
              && (!ZNet.instance.IsServer() && !FarNet.RemoteReady || !Plugin.FarWorldOn.Value))
              s_visGone.Add(f);
          }
          else f.MissingSince = -1f;
        }
        s_visAt++;
      }
      if (s_visAt >= s_visList.Count)
      {
        s_visAt = -1;
        // Drops are deferred to the end of the pass so the snapshot is not changed while it is
        // walked.
        foreach (var f in s_visGone)
          if (s_far.TryGetValue(f.Id, out var gone) && ReferenceEquals(gone, f)) FarDrop(f, true);
        s_visGone.Clear();
        s_visList.Clear();
      }

      // -- the draws-and-tris stat, once a second ----------------------------------------------
      if (now >= s_visStatsNext)
      {
        s_visStatsNext = now + 1f;
        long tris = 0; int draws = 0; int shownCells = 0;
        foreach (var f in s_far.Values)
          if (f.Go != null && f.Go.activeSelf) { shownCells++; tris += TrisOf(f.Go);
            draws += f.Groups.Count; }
        int supersShown = 0;
        foreach (var sp in s_supers.Values)
          if (sp.Drawn)
          {
            supersShown++;
            if (sp.Level >= 0 && sp.Levels[sp.Level] != null)
            {
              tris += TrisOf(sp.Levels[sp.Level]);
              // One child object per draw.
              draws += sp.Levels[sp.Level].transform.childCount;
            }
          }
        FarTrisShown = tris;
        FarDrawsShown = draws;
        // Both counts are folded into one number so a change in either logs once; it works only
        // while supersShown stays below KeyFar.
        int phase = shownCells * KeyFar + supersShown;
        if (phase != s_farShownLogged)
        {
          s_farShownLogged = phase;
          Plugin.Log.LogDebug($"far builds: {shownCells} of {s_far.Count} cells shown one by one, {supersShown} super-cells drawn whole");
        }
      }
    }

    static string FarPath(long id, bool foliage)
    {
      // The id as 16 hex digits, with "f" for foliage; FarLoadAll parses names in the same form.
      return Path.Combine(s_farDir ?? FarDirNow(), id.ToString("X16") + (foliage ? "f" : "") + ".far");
    }

    static Vector3 OriginOf(long id, bool foliage)
    {
      // Foliage ids are offset from building ids; the offset is taken off before the coordinates
      // are unpacked.
      if (foliage) id -= FoliageOffset;
      int x = (int)(id >> 32);
      // The low 32 bits, read as an unsigned value and then cast, give back a negative z.
      int z = (int)(uint)id;
      return new Vector3(x * CellSize, 0f, z * CellSize);
    }

    // The world's saved cells load back as they approach, nearest first and at most a few a
    // second; ones drifted far from the load range are let go.
    static void FarStream(float now)
    {
      if (now < s_farNextLoad) return;
      s_farNextLoad = now + 1f;
      var pos = ZNet.instance.GetReferencePosition();
      var want = s_streamWant;
      want.Clear();
      foreach (var kv in s_farDisk)
      {
        if (s_far.ContainsKey(kv.Key) || s_farLoading.Contains(kv.Key)) continue;
        float d = ChunkDistance(kv.Value.Origin, pos);
        if (d < (kv.Value.Foliage ? FoliageLoadRange : BuildLoadRange) + FarLoadMargin)
          want.Add(new KeyValuePair<float, long>(d, kv.Key));
      }
      want.Sort(s_byKey);
      // At most FarLoadsPerSecond reads start per call, and calls are a second apart.
      for (int i = 0; i < want.Count && i < FarLoadsPerSecond; i++)
      {
        long id = want[i].Value;
        string path = s_farDisk[id].Path;
        s_farLoading.Add(id);
        s_tLoads++;
        ThreadPool.QueueUserWorkItem(_ =>
        {
          try
          {
            var f = FarReadStub(path);
            if (f != null) lock (s_farLock) s_farReady.Enqueue(f);
          }
          catch (Exception e) { Plugin.Log.LogWarning($"far builds: {Path.GetFileName(path)} unreadable: {e.Message}"); }
        });
      }
      List<FarCell> drop = null;
      foreach (var f in s_far.Values)
        if (ChunkDistance(f.Origin, pos) > (f.Foliage ? FoliageLoadRange : BuildLoadRange) + 512f)
          (drop ?? (drop = new List<FarCell>())).Add(f);
      if (drop != null)
      {
        int dropped = 0;
        foreach (var f in drop)
        {
          FarDrop(f, false);
          // Drops are capped per second like the loads; the rest go on later calls.
          if (++dropped >= FarLoadsPerSecond) return;
        }
      }
    }

    // Distance on the ground from a point to the chunk that holds the cell.
    static float ChunkDistance(Vector3 cellOrigin, Vector3 refPos)
    {
      float size = SizeOf(0);
      float x0 = Mathf.Floor(cellOrigin.x / size) * size;
      float z0 = Mathf.Floor(cellOrigin.z / size) * size;
      // Zero inside the chunk, else the gap to the nearer edge; the chunk is SizeOf(0) wide, not
      // one cell.
      float dx = Mathf.Max(x0 - refPos.x, 0f, refPos.x - (x0 + size));
      float dz = Mathf.Max(z0 - refPos.z, 0f, refPos.z - (z0 + size));
      return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // -- the far file ----------------------------------------------------------------------------
    static string FarDirNow()
    {
      // The cache of the mod's older name moves to the new folder once, if the new one is absent.
      string root = Path.Combine(BepInEx.Paths.CachePath, "ValheimEnhancedEdition"),
             old  = Path.Combine(BepInEx.Paths.CachePath, "PerfMod");
      try { if (!Directory.Exists(root) && Directory.Exists(old)) Directory.Move(old, root); } catch { }
      // Named by world id and whole cell size, so a change of cell size starts a separate cache.
      s_farDir = Path.Combine(Path.Combine(root, "far"), $"{ZNet.World.m_uid}-{(int)CellSize}");
      s_farCellSize = CellSize;
      Directory.CreateDirectory(s_farDir);
      return s_farDir;
    }

    static void FarWrite(string path, FarCell f)
    {
      if (!FarWriting) return; // writing switched off: capture and packing still run
      // Written to a temporary file then moved into place, so a reader never sees a half-written
      // file.
      string tmp = path + ".tmp";
      using (var w = new BinaryWriter(File.Create(tmp)))
      {
        w.Write(FarMagic);
        w.Write(f.Id);
        w.Write(f.Origin.x); w.Write(f.Origin.y); w.Write(f.Origin.z);
        w.Write(f.Cluster);
        w.Write(f.Groups.Count);
        foreach (var g in f.Groups) WriteGroup(w, g);
      }
      // File.Move on this framework fails if the target exists, so the old file is deleted first.
      if (File.Exists(path)) File.Delete(path);
      File.Move(tmp, path);
    }

    static FarCell FarRead(string path)
    {
      using (var r = new BinaryReader(File.OpenRead(path)))
      {
        if (r.ReadInt32() != FarMagic) return null;
        var f = new FarCell { Id = r.ReadInt64(), Origin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) };
        f.Cluster = r.ReadSingle();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++) f.Groups.Add(ReadGroup(r));
        return f;
      }
    }

    static void FarLoadAll()
    {
      s_farLoaded = true;
      FarIndexMaterials();
      string dir = FarDirNow();
      FolSigLoad();
      string[] files = Directory.GetFiles(dir, "*.far");
      s_farDisk.Clear();
      int stale = 0;
      foreach (var fp in files)
      {
        float cluster;
        try
        {
          using (var r = new BinaryReader(File.OpenRead(fp)))
          {
            // 28 bytes is the header up to and including the cluster size: magic 4, id 8, origin
            // 12, cluster 4.
            if (r.BaseStream.Length < 28 || r.ReadInt32() != FarMagic) throw new InvalidDataException();
            r.BaseStream.Seek(20, SeekOrigin.Current); // id, origin
            cluster = r.ReadSingle();
          }
        }
        catch { try { File.Delete(fp); } catch { } stale++; continue; }
        string stem = Path.GetFileNameWithoutExtension(fp);
        bool fol = stem.EndsWith("f");
        if (fol) stem = stem.Substring(0, stem.Length - 1);
        // Names that do not parse are left on disk and not indexed.
        if (!long.TryParse(stem, NumberStyles.HexNumber, null, out long id)) continue;
        s_farDisk[id] = new DiskCell { Path = fp, Origin = OriginOf(id, fol), Foliage = fol, Cluster = cluster };
      }
      Plugin.Log.LogInfo($"far builds: {s_farDisk.Count} saved cells for this world (loaded by distance)"
        + (stale > 0 ? $"; {stale} of an older format removed" : ""));
      try { TrimCache(dir); } catch (Exception e) { Plugin.Log.LogWarning($"far builds: cache tidy-up failed: {e.Message}"); }
    }

    // Indexes the materials of every buildable piece's renderers by key.
    static void FarIndexMaterials()
    {
      if (ZNetScene.instance == null) return;
      foreach (var p in ZNetScene.instance.m_prefabs)
      {
        if (p == null || p.GetComponent<WearNTear>() == null) continue;
        var rs = p.GetComponentsInChildren<MeshRenderer>(true);
        foreach (var r in rs)
          foreach (var m in r.sharedMaterials)
            if (m != null && !s_farMats.ContainsKey(MatKey(m))) s_farMats[MatKey(m)] = m;
      }
    }

    static void FarReset()
    {
      RemoteReset();
      FolSigSave();
      s_folSig.Clear();
      s_foliageGone.Clear();
      s_cullK.Clear();
      // A copy of the values, because FarDrop removes from s_far.
      foreach (var f in new List<FarCell>(s_far.Values)) FarDrop(f, false); // files stay
      s_farCapture.Clear();
      lock (s_farLock) s_farReady.Clear();
      s_farLoaded = false;
      s_farDir = null; s_farDisk.Clear(); s_farLoading.Clear();
      s_worldCells.Clear(); s_worldBuilt.Clear(); s_scanList = null; s_scanAt = -1;
      s_worldPick = NoPick; s_worldQueue.Clear(); s_worldQueueAt = 0; s_worldScanAt = -1; s_worldScan.Clear();
      MoverReset();
      foreach (var sp in s_supers.Values) SuperClear(sp);
      s_supers.Clear(); s_superDirty.Clear(); s_superBuilding = 0;
      s_missAt = -1; s_missEver = false; s_chunkMissing.Clear();
      lock (s_farLock) s_superReady.Clear();
      s_superMaking = null;
      foreach (var g in s_superNew) if (g != null) UnityEngine.Object.Destroy(g);
      foreach (var m in s_superNewMeshes) if (m != null) UnityEngine.Object.Destroy(m);
      Array.Clear(s_superNew, 0, s_superNew.Length); s_superNewMeshes.Clear(); s_superGroupAt = 0;
      s_realizeQueue.Clear();
      ResidencyReset();
      RingReset();
      DiskReset();
    }

    // The distance beyond which fog hides everything: the fog's end or, for a density fog, where
    // its transmittance falls to 2 %, capped by the far plane. Sampled four times a second.
    static float FogLimit
    {
      get
      {
        if (Time.unscaledTime < s_fogNext) return s_fogLimit;
        s_fogNext = Time.unscaledTime + 0.25f;
        float limit = float.MaxValue;
        if (RenderSettings.fog)
        {
          float d = RenderSettings.fogDensity * RenderHeimLink.FogMultiplier;
          switch (RenderSettings.fogMode)
          {
            // exp(-d·x) = 1/50 (2 %) at x = ln 50 / d, about 3.91 / d.
            case FogMode.Exponential: if (d > 0f) limit = Mathf.Log(50f) / d; break;
            // For exp(-(d·x)²) the same 2 % falls at √(ln 50) / d, about 1.98 / d.
            case FogMode.ExponentialSquared: if (d > 0f) limit = Mathf.Sqrt(Mathf.Log(50f)) / d; break;
            default: limit = RenderSettings.fogEndDistance; break;
          }
        }
        var cam = Utils.GetMainCamera();
        float plane = RenderHeimLink.FarPlane > 0f ? RenderHeimLink.FarPlane : (cam != null ? cam.farClipPlane : float.MaxValue);
        limit = Mathf.Min(limit, plane);
        return s_fogLimit = limit;
      }
    }

  }
}
