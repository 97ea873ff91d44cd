/*
 * Keeps distant merged geometry for super cells and moving objects. SuperVisibility decides on
 * each call which super cells are drawn, which detail level each one shows and whether its foliage
 * renderers are on. SuperWrite and SuperRead store a super cell's levels of packed groups in a
 * binary file keyed by position, and TrimCache and DiskTick keep the cache folder within a size
 * and age limit. WriteGroup, ReadGroup and SkipGroup share one record layout, so they must change
 * together. Moving objects get one inactive, simplified prototype per prefab hash, which MoverTick
 * clones and places every half second and MoverReset tears down.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using System.Runtime;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace PerfMod
{
    internal static partial class MergeRender
    {
        /// <summary>
        /// Releases everything a super cell owns: it is removed from the counts through
        /// SuperUncounted, and its meshes and level objects are destroyed. Level is reset to -1, so
        /// in the next SuperVisibility pass any chosen level counts as a change and gets activated.
        /// </summary>
        private static void SuperClear(SuperCell sc)
        {
            SuperUncounted(sc);
            foreach (Mesh m in sc.Meshes)
                if (m != null) UnityEngine.Object.Destroy(m);
            sc.Meshes.Clear();
            for (int k = 0; k < sc.Levels.Length; k++)
            {
                if (sc.Levels[k]) UnityEngine.Object.Destroy(sc.Levels[k]);
                sc.Levels[k] = null;
            }
            sc.Level = -1; sc.Sig = 0; sc.Drawn = false; sc.Min = 0;
        }

        //True when none of the four cell centres lies in the active area around the zone.
        private static bool ClearOfActive(SuperCell sc, Vector2s zone)
        {
            // The four points are the centres of a 2 by 2 grid of CellSize squares starting at
            // Origin. A single centre inside the active area is enough to return false.
            for (int x = 0; x < 2; x++)
                for (int z = 0; z < 2; z++)
                    if (ZNetScene.InActiveArea(sc.Origin + new Vector3((x + 0.5f) * CellSize, 0f, (z + 0.5f) * CellSize), zone))
                        return false;
            return true;
        }

        /// <summary>
        /// Drawing is judged by the distance from refPos. The detail level and foliage use the
        /// distance from the main camera when one exists. SuperBudget gets refPos only after both
        /// tiers are updated.
        /// </summary>
        private static void SuperVisibility(Vector3 refPos)
        {
            SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
            Camera cam = Utils.GetMainCamera();
            float tanHalf = Mathf.Tan(0.008726646f * (cam != null ? cam.fieldOfView : 65f));
            // Fine cells closer than this are left to the normal scene: the near simulation
            // distance plus one and a half zones, plus one cell.
            float near = (sim.NearSimulationDistance + 1.5f) * ZoneSystem.instance.m_zoneSize + CellSize;
            Vector2s zone = ZoneSystem.GetZone(refPos);
            float vegetation = OthersVegetation;
            // Tier 0 is processed before tier 1 so that a fine cell's Drawn is already current when
            // the coarse cell checks it.
            for (int tier = 0; tier < 2; tier++)
            {
                foreach (SuperCell sc in s_supers.Values)
                {
                    if (sc.Tier != tier) continue;
                    float size = sc.Size;
                    // Horizontal distance from the point to the cell's square; the three-way Max
                    // is zero inside the square. Example: Origin.x 100, size 64 and refPos.x 50
                    // give dx = max(50, 0, -114) = 50.
                    float dx = Mathf.Max(sc.Origin.x - refPos.x, 0f, refPos.x - (sc.Origin.x + size));
                    float dz = Mathf.Max(sc.Origin.z - refPos.z, 0f, refPos.z - (sc.Origin.z + size));
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);
                    // Hysteresis: a cell not yet drawn must come within 95 percent of ShowRange to
                    // appear, but it only disappears beyond ShowRange, so it does not flicker at
                    // the edge. With ShowRange 1000 it appears under 950 and hides at 1000.
                    float range = sc.Drawn ? ShowRange : ShowRange * 0.95f;
                    // Only built cells draw. FarDebug 2 shows every fine cell at any distance, and
                    // any other nonzero value hides all cells. Otherwise a coarse cell needs none
                    // of its centres in the active area, and a fine cell must lie beyond near.
                    sc.Drawn = sc.Built && (FarDebug == 2 ? sc.Tier == 0 : FarDebug == 0 && dist < range && (sc.Tier == 1 ? ClearOfActive(sc, zone) : dist > near));
                    // A coarse cell yields to the fine cell with the same origin when that one is
                    // drawn, so the two never overlap.
                    if (sc.Drawn && sc.Tier == 1 && s_supers.TryGetValue(SuperKey(sc.Origin, 0), out SuperCell fine) && fine.Drawn)
                        sc.Drawn = false;
                    if (sc.Drawn) sc.LastDrawn = Time.unscaledTime;
                    if (cam != null)
                    {
                        Vector3 eye = cam.transform.position;
                        float ex = Mathf.Max(sc.Origin.x - eye.x, 0f, eye.x - (sc.Origin.x + size));
                        float ez = Mathf.Max(sc.Origin.z - eye.z, 0f, eye.z - (sc.Origin.z + size));
                        // From here on dist is the distance to the camera; without a camera it
                        // stays the refPos distance.
                        dist = Mathf.Sqrt(ex * ex + ez * ez);
                    }
                    int level = -1;
                    if (sc.Drawn)
                    {
                        // Approximate world size of one screen pixel at this distance, scaled by
                        // s_lodScale. The loop starts at sc.Min and climbs while the next
                        // FarLevels threshold fits within that size and the next level object
                        // exists, so a missing level stops the climb.
                        float pixel = 2f * Mathf.Max(dist, 1f) * tanHalf / Mathf.Max(1, Screen.height) * s_lodScale;
                        level = sc.Min;
                        while (level + 1 < FarLevels.Length && FarLevels[level + 1] <= pixel && sc.Levels[level + 1] != null) level++;
                    }
                    // Objects are toggled only on a change: every other level is deactivated and
                    // the chosen one activated. Level -1 hides them all.
                    if (level != sc.Level)
                    {
                        sc.Level = level;
                        GameObject show = level >= 0 ? sc.Levels[level] : null;
                        for (int k = 0; k < sc.Levels.Length; k++)
                            if (sc.Levels[k] != null && sc.Levels[k] != show) sc.Levels[k].SetActive(false);
                        if (show != null) show.SetActive(true);
                    }
                    if (sc.Level >= 0 && sc.Levels[sc.Level] != null)
                    {
                        // Foliage shows when vegetation is zero or less, or when the camera is at
                        // least that far away, and only if the FarFoliageOn setting exists and is
                        // on.
                        bool foliage = vegetation <= 0f || dist >= vegetation;
                        foliage &= Plugin.FarFoliageOn != null && Plugin.FarFoliageOn.Value;
                        // Renderers are revisited only when the foliage state or the active level
                        // object changes. Only renderers for which VizOriginal gives one of the
                        // frozen material copies held as values in s_frozen are switched.
                        if (foliage != sc.FoliageOn || sc.FoliageObj != sc.Levels[sc.Level])
                        {
                            sc.FoliageOn = foliage;
                            sc.FoliageObj = sc.Levels[sc.Level];
                            foreach (MeshRenderer mr in sc.FoliageObj.GetComponentsInChildren<MeshRenderer>(true))
                                if (s_frozen.ContainsValue(VizOriginal(mr))) mr.enabled = foliage;
                        }
                    }
                }
            }
            SuperBudget(refPos);
        }

        //Colours and uv channels are only kept once a source has them; earlier vertices are back-filled with defaults.
        private static void AddAttrs(FarAcc acc, Color[] col, Vector4[][] uv, int i)
        {
            // Attrs counts the vertices seen so far. before is this vertex's index, which is also
            // how many defaults a newly started channel needs.
            int before = acc.Attrs++;
            bool hasColor = col != null && col.Length > i;
            // When the first colour appears, earlier vertices are padded with white so C stays
            // index-aligned with V. Example: three vertices without colour, then one with colour,
            // give three whites and then the colour, four entries in all.
            if (hasColor && !acc.HasC)
            {
                acc.HasC = true;
                acc.C.Capacity = Math.Max(acc.C.Capacity, acc.V.Capacity);
                for (int k = 0; k < before; k++) acc.C.Add(Color.white);
            }
            if (acc.HasC) acc.C.Add(hasColor ? col[i] : Color.white);
            // Each of the four uv channels gets the same back-fill, padded with zero vectors.
            for (int ch = 0; ch < 4; ch++)
            {
                bool hasUv = uv[ch] != null && uv[ch].Length > i;
                if (hasUv && !acc.HasU[ch])
                {
                    acc.HasU[ch] = true;
                    acc.U[ch].Capacity = Math.Max(acc.U[ch].Capacity, acc.V.Capacity);
                    for (int k = 0; k < before; k++) acc.U[ch].Add(Vector4.zero);
                }
                if (acc.HasU[ch]) acc.U[ch].Add(hasUv ? uv[ch][i] : Vector4.zero);
            }
        }

        /// <summary>
        /// Copies the accumulated lists into the group's arrays. A colour or uv channel that no
        /// source supplied stays null rather than becoming a default-filled array.
        /// </summary>
        private static void FinishAcc(FarAcc acc)
        {
            acc.G.Pos = acc.V.ToArray();
            acc.G.Nrm = acc.N.ToArray();
            acc.G.Tan = acc.T.ToArray();
            acc.G.Tri = acc.Tri.ToArray();
            acc.G.Col = acc.HasC ? acc.C.ToArray() : null;
            for (int ch = 0; ch < 4; ch++)
                acc.G.U[ch] = acc.HasU[ch] ? acc.U[ch].ToArray() : null;
        }

        /// <summary>
        /// True unless the cell's LODGroup would already be culled. That happens when the group's
        /// screen-relative height, scaled by the quality LOD bias, falls below the last LOD's
        /// transition height. A missing group, camera or LOD list, or a camera at the reference
        /// point, counts as in range.
        /// </summary>
        private static bool CellInLodRange(Cell c)
        {
            LODGroup group = c.Go.GetComponent<LODGroup>();
            Camera cam = Utils.GetMainCamera();
            if (group == null || cam == null) return true;
            LOD[] lods = group.GetLODs();
            if (lods.Length == 0) return true;
            Vector3 center = c.Go.transform.TransformPoint(group.localReferencePoint);
            float dist = Vector3.Distance(cam.transform.position, center);
            if (dist < 0.01f) return true;
            return group.size / (2f * dist * Mathf.Tan(0.008726646f * cam.fieldOfView)) * QualitySettings.lodBias >= lods[lods.Length - 1].screenRelativeTransitionHeight;
        }

        /// <summary>
        /// Hashes a position by its rounded x and z, packed into the high and low halves of one
        /// 64-bit value and mixed with shift, xor and multiply rounds. Origins that round to the
        /// same whole numbers share a signature. Negative coordinates keep their bits through the
        /// uint cast.
        /// </summary>
        private static long OriginSig(Vector3 origin)
        {
            ulong h = ((ulong)(uint)Mathf.RoundToInt(origin.x) << 32 | (uint)Mathf.RoundToInt(origin.z)) + 21919325933ul;
            h = (h ^ h >> 30) * 13787848793156543929ul;
            h = (h ^ h >> 27) * 10723151780598845931ul;
            return (long)(h ^ h >> 31);
        }

        private static string SuperPath(long key)
        {
            // The file name carries the key as 16 hex digits. Without a current cache folder, the
            // folder comes from FarDirNow.
            return Path.Combine(s_farDir ?? FarDirNow(), "super_" + key.ToString("X16") + ".sup");
        }

        /// <summary>
        /// Hashes the member list into one value that changes when any member id or block count
        /// changes. Sorting by id first makes the result independent of list order, and it also
        /// reorders the caller's list in place.
        /// </summary>
        private static long Signature(List<(long id, int blocks)> members)
        {
            members.Sort((a, b) => a.id.CompareTo(b.id));
            long h = 1469598103934665603L;
            foreach (var m in members)
            {
                h = (h ^ m.id) * 1099511628211L;
                h = (h ^ m.blocks) * 1099511628211L;
            }
            return h;
        }

        private static void SuperWrite(long key, long sig, List<FarGroup>[] levels)
        {
            // Nothing is written while writing is turned off.
            if (!FarWriting) return;
            string path = SuperPath(key);
            // The data goes to a side file that is then moved into place. An interrupted write
            // therefore leaves a stray .tmp instead of a truncated cache file, and SuperRead
            // treats a missing file as a miss.
            string tmp = path + ".tmp";
            using (var w = new BinaryWriter(File.Create(tmp)))
            {
                // Layout: magic, signature and level count, then for each level either -1 for an
                // absent level or a group count followed by that many groups.
                w.Write(SuperMagic); w.Write(sig); w.Write(levels.Length);
                foreach (List<FarGroup> lvl in levels)
                {
                    if (lvl == null) { w.Write(-1); continue; }
                    w.Write(lvl.Count);
                    foreach (FarGroup g in lvl) WriteGroup(w, g);
                }
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Returns null when the file is missing, has another magic or signature, has a level count
        /// different from FarLevels, or lacks level 0. Levels below min are passed over with
        /// SkipGroup and stay null.
        /// </summary>
        private static List<FarGroup>[] SuperRead(long key, long sig, int min = 0)
        {
            string path = SuperPath(key);
            if (!File.Exists(path)) return null;
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (r.ReadInt32() != SuperMagic || r.ReadInt64() != sig) return null;
                int n = r.ReadInt32();
                if (n != FarLevels.Length) return null;
                var levels = new List<FarGroup>[n];
                // These remember the last skipped level below min: the stream position of its
                // groups, its index and its group count.
                long after = -1; int pending = -1, pendingN = 0;
                for (int k = 0; k < n; k++)
                {
                    int c = r.ReadInt32();
                    // An absent level 0 rejects the whole file; any other absent level is left
                    // null.
                    if (c < 0) { if (k == 0) return null; continue; }
                    if (k < min)
                    {
                        after = r.BaseStream.Position; pending = k; pendingN = c;
                        for (int i = 0; i < c; i++) SkipGroup(r);
                        continue;
                    }
                    levels[k] = new List<FarGroup>(c);
                    for (int i = 0; i < c; i++) levels[k].Add(ReadGroup(r));
                }
                // When level min itself is absent, the nearest lower level that was skipped is
                // read back instead, so the caller still gets a level below min. Example: min 2,
                // levels 0 and 1 present and level 2 stored as -1; the stream rewinds to level 1
                // and reads it.
                if (min > 0 && min < n && levels[min] == null && pending >= 0)
                {
                    r.BaseStream.Position = after;
                    levels[pending] = new List<FarGroup>(pendingN);
                    for (int i = 0; i < pendingN; i++) levels[pending].Add(ReadGroup(r));
                }
                return levels;
            }
        }

        /// <summary>
        /// Writes a length prefix and then the raw bytes of the array; ReadFloats checks that
        /// length.
        /// </summary>
        private static void WriteFloats(BinaryWriter w, float[] a)
        {
            w.Write(a.Length);
            byte[] b = Bytes(a.Length * 4);
            Buffer.BlockCopy(a, 0, b, 0, a.Length * 4);
            w.Write(b, 0, a.Length * 4);
        }

        /// <summary>
        /// There is no length prefix here; WriteGroup writes the triangle count itself just before
        /// this call.
        /// </summary>
        private static void WriteInts(BinaryWriter w, int[] a)
        {
            byte[] b = Bytes(a.Length * 4);
            Buffer.BlockCopy(a, 0, b, 0, a.Length * 4);
            w.Write(b, 0, a.Length * 4);
        }

        /// <summary>
        /// Throws when the stored count differs from the count the layout implies, and on a short
        /// read.
        /// </summary>
        private static float[] ReadFloats(BinaryReader r, int expect)
        {
            int n = r.ReadInt32();
            if (n != expect) throw new InvalidDataException("vertex buffer size");
            byte[] b = Bytes(n * 4);
            if (r.Read(b, 0, n * 4) != n * 4) throw new EndOfStreamException();
            float[] a = new float[n];
            Buffer.BlockCopy(b, 0, a, 0, n * 4);
            return a;
        }

        private static int[] ReadInts(BinaryReader r, int n)
        {
            byte[] b = Bytes(n * 4);
            if (r.Read(b, 0, n * 4) != n * 4) throw new EndOfStreamException();
            int[] a = new int[n];
            Buffer.BlockCopy(b, 0, a, 0, n * 4);
            return a;
        }

        /// <summary>
        /// Returns a shared scratch buffer of at least n bytes and at least 65536, grown when too
        /// small. It may be longer than n, so callers always pass explicit byte counts, and the
        /// next call overwrites its contents.
        /// </summary>
        private static byte[] Bytes(int n)
        {
            if (t_bytes == null || t_bytes.Length < n) t_bytes = new byte[Math.Max(n, 1 << 16)];
            return t_bytes;
        }

        private static void WriteGroup(BinaryWriter w, FarGroup g)
        {
            w.Write(g.MatKey); w.Write(g.Layer); w.Write(g.Shadow); w.Write(g.Receive);
            w.Write(g.LightProbe); w.Write(g.ReflProbe); w.Write(g.SnowLevel); w.Write(g.Frozen);
            // An unpacked group is packed here first, so Packed, Layout and PackedBounds are
            // filled before being written.
            if (g.Packed == null) Pack(g);
            w.Write(g.Layout.Length);
            // Each layout entry takes three ints, 12 bytes in all, and SkipGroup relies on that
            // size.
            foreach (VertexAttributeDescriptor d in g.Layout) { w.Write((int)d.attribute); w.Write((int)d.format); w.Write(d.dimension); }
            w.Write(g.VertexCount);
            Bounds b = g.PackedBounds;
            w.Write(b.center.x); w.Write(b.center.y); w.Write(b.center.z);
            w.Write(b.size.x); w.Write(b.size.y); w.Write(b.size.z);
            WriteFloats(w, g.Packed);
            w.Write(g.Tri.Length);
            WriteInts(w, g.Tri);
        }

        private static FarGroup ReadGroup(BinaryReader r)
        {
            var g = new FarGroup { MatKey = r.ReadString(), Layer = r.ReadInt32(),
                Shadow = r.ReadInt32(), Receive = r.ReadBoolean(),
                LightProbe = r.ReadInt32(), ReflProbe = r.ReadInt32(),
                SnowLevel = r.ReadSingle(), Frozen = r.ReadBoolean() };
            int n = r.ReadInt32();
            g.Layout = new VertexAttributeDescriptor[n];
            for (int i = 0; i < n; i++)
            {
                VertexAttribute a = (VertexAttribute)r.ReadInt32();
                VertexAttributeFormat f = (VertexAttributeFormat)r.ReadInt32();
                int dim = r.ReadInt32();
                // Every attribute is put in stream 0.
                g.Layout[i] = new VertexAttributeDescriptor(a, f, dim, 0);
            }
            g.VertexCount = r.ReadInt32();
            g.PackedBounds = new Bounds(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
            // The expected float count is vertex count times stride in bytes, divided by four. A
            // file whose buffer size differs throws.
            g.Packed = ReadFloats(r, g.VertexCount * StrideBytes(g.Layout) / 4);
            int t = r.ReadInt32();
            g.Tri = ReadInts(r, t);
            return g;
        }

        /// <summary>
        /// Moves past one group written by WriteGroup without building it. The first seek skips 12
        /// bytes per layout entry, 4 for the vertex count and 24 for the six bounds floats. The
        /// next two seeks skip the float buffer and the triangle ints by their stored counts.
        /// </summary>
        private static void SkipGroup(BinaryReader r)
        {
            r.ReadString(); r.ReadInt32(); r.ReadInt32(); r.ReadBoolean(); r.ReadInt32(); r.ReadInt32(); r.ReadSingle(); r.ReadBoolean();
            int n = r.ReadInt32(); r.BaseStream.Seek(n * 12L + 4 + 24, SeekOrigin.Current);
            int v = r.ReadInt32(); r.BaseStream.Seek(v * 4L, SeekOrigin.Current);
            int t = r.ReadInt32(); r.BaseStream.Seek(t * 4L, SeekOrigin.Current);
        }

        //Prune by last use down to the size limit, and drop the caches of worlds not played for a while.
        private static void TrimCache(string dir)
        {
            var info = new DirectoryInfo(dir);
            FileInfo[] files = info.GetFiles();
            long size = 0;
            foreach (FileInfo f in files) size += f.Length;
            // The limit in bytes, from FarCacheLimitMB.
            long cap = FarCacheLimitMB * 1024L * 1024L;
            if (size > cap)
            {
                // Files are taken oldest last access first, and deletion stops once the total is
                // at most 90 percent of the limit. A 1000 MB limit trims down to 900 MB.
                Array.Sort<FileInfo>(files, (a, b) => a.LastAccessTimeUtc.CompareTo(b.LastAccessTimeUtc));
                int n = 0;
                foreach (FileInfo f in files)
                {
                    if (size <= cap * 9 / 10) break;
                    // The size counts as freed even when the delete fails, so a file that cannot
                    // be deleted does not keep the loop going.
                    size -= f.Length;
                    try { f.Delete(); n++; } catch { }
                    // A removed .far file is also dropped from s_farDisk. The break ends the
                    // enumeration right after the removal, so the changed dictionary is not
                    // iterated again.
                    if (f.Extension == ".far")
                        foreach (KeyValuePair<long, DiskCell> e in s_farDisk)
                            if (e.Value.Path == f.FullName) { s_farDisk.Remove(e.Key); break; }
                }
                Plugin.Log.LogInfo($"far builds: cache over {FarCacheLimitMB} MB, {n} least-used files removed");
            }
            // Sibling folders of dir, which the log calls other worlds' caches, are deleted whole
            // when not written within FarCacheDays days. Failures are ignored.
            foreach (DirectoryInfo old in new DirectoryInfo(Path.GetDirectoryName(dir)).GetDirectories())
                if (old.FullName != info.FullName && old.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-FarCacheDays))
                {
                    try { old.Delete(true); Plugin.Log.LogInfo($"far builds: removed the cache of a world not played for {FarCacheDays} days ({old.Name})"); }
                    catch { }
                }
        }

        /// <summary>
        /// False while s_farNoWrite is set; SuperWrite then does nothing.
        /// </summary>
        internal static bool FarWriting => !s_farNoWrite;

        /// <summary>
        /// Hands a finished background scan to DiskTrim, then starts a new scan at most once every
        /// 60 seconds and only while a cache folder is set.
        /// </summary>
        private static void DiskTick(float now)
        {
            if (s_diskScan != null)
            {
                DiskScan scan;
                // The result is taken and cleared under s_farLock, the same lock the worker uses
                // to publish it. s_diskScanning is cleared only here, so no new scan starts before
                // the last one has been consumed.
                lock (s_farLock) { scan = s_diskScan; s_diskScan = null; }
                s_diskScanning = false;
                DiskTrim(scan);
            }
            if (now < s_diskNext || s_diskScanning || s_farDir == null) return;
            s_diskNext = now + 60f;
            s_diskScanning = true;
            string dir = s_farDir;
            // The worker lists the folder's files, their total size and the drive's free and total
            // space. After a failure it still publishes the partial scan, so a later tick clears
            // s_diskScanning.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var scan = new DiskScan { Files = new List<FileInfo>() };
                try
                {
                    foreach (FileInfo f in new DirectoryInfo(dir).GetFiles()) { scan.Files.Add(f); scan.Total += f.Length; }
                    var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                    scan.Free = d.AvailableFreeSpace;
                    scan.Drive = d.TotalSize;
                }
                catch (Exception e) { Plugin.Log.LogWarning("far builds: cache folder not read: " + e.Message); }
                lock (s_farLock) s_diskScan = scan;
            });
        }

        internal static int MoverCount => s_movers.Count;

        /// <summary>
        /// Builds one inactive, simplified model per prefab hash for cloning. A null entry is
        /// stored first and stays when no template or assembled model exists, so later calls return
        /// null without rebuilding. When mesh data is not ready yet, the entry is removed so that a
        /// later call retries.
        /// </summary>
        private static GameObject MoverProto(int hash)
        {
            if (s_moverProtos.TryGetValue(hash, out GameObject got)) return got;
            s_moverProtos[hash] = null;
            FarTemplate t = Template(hash, mover: true, foliage: false);
            if (t == null) return null;
            bool ready = true;
            foreach (var p in t.Parts)
                if (!MeshData(p.Mesh)) ready = false;
            if (!ready) { s_moverProtos.Remove(hash); return null; }
            var jobs = new List<FarJob>();
            foreach (var p in t.Parts)
            {
                // Snow parts are left out of the model.
                if (p.Snow) continue;
                FarMeshData src = s_farMeshData[p.Mesh]; //MeshData() put it there a moment ago
                if (src == null) continue;
                // Each part is placed at the origin with no rotation and unit scale, so the model
                // is in the object's own space and MoverTick only has to set position and
                // rotation.
                var job = new FarJob { Piece = new FarPiece { T = t, Pos = Vector3.zero, Rot = Quaternion.identity, Scale = Vector3.one }, Data = src, Mats = p.Mats, Local = p.Local };
                job.Proto.Layer = p.Layer; job.Proto.TakeRenderer(p.Renderer);
                foreach (Material m in p.Mats) job.Keys.Add(MatKey(m));
                jobs.Add(job);
            }
            FarCell model = FarAssemble(0, Vector3.zero, jobs);
            if (model == null) return null;
            // Each group is simplified with FarCluster and packed before the object is made.
            foreach (FarGroup g in model.Groups) { Simplify(g, FarCluster, false); Pack(g); }
            var go = MakeFarObject($"far ship model {hash}", Vector3.zero, model.Groups, null);
            go.SetActive(false);
            return s_moverProtos[hash] = go;
        }

        /// <summary>
        /// Height that the first water volume's wave adds at this point, damped by the deep-north
        /// fade and never negative. It is zero when there are no water volumes.
        /// </summary>
        private static float DistantWaveLift(Vector3 p)
        {
            List<WaterVolume> vols = WaterVolume.Instances;
            if (vols.Count == 0) return 0f;
            float wrapped = ZNet.instance.GetWrappedDayTimeSeconds();
            float deep = 1f - (float)WorldGenerator.DeepNorthWaveFade(p.x, p.z);
            return Mathf.Max(0f, vols[0].CalcWave(p, 1f, wrapped, 1f, deep));
        }

        /// <summary>
        /// Twice a second, keeps a far copy for each tracked object within BuildReach of the
        /// reference position horizontally, and removes the copies of all others.
        /// </summary>
        private static void MoverTick(float now)
        {
            if (now < s_moverNext || ZNetScene.instance == null) return;
            s_moverNext = now + 0.5f;
            Vector3 player = ZNet.instance.GetReferencePosition();
            var alive = new HashSet<ZDOID>();
            foreach (ZDO z in s_moverZdos)
            {
                if (z == null || !z.IsValid()) continue;
                Vector3 p = z.GetPosition();
                if (Utils.DistanceXZ(p, player) > BuildReach) continue;
                alive.Add(z.m_uid);
                if (!s_movers.TryGetValue(z.m_uid, out FarMover m))
                {
                    GameObject proto = MoverProto(z.GetPrefab());
                    if (proto == null) continue;
                    m = new FarMover { Zdo = z, Go = UnityEngine.Object.Instantiate(proto, s_farRoot.transform) };
                    m.Go.name = "far ship";
                    s_movers[z.m_uid] = m;
                }
                ZNetView inst = ZNetScene.instance.FindInstance(z);
                bool model;
                // With no live instance the copy is shown. Once an instance appears the copy stays
                // shown for another half second, so copy and real object overlap briefly instead
                // of leaving a gap.
                if (inst == null) { model = true; m.SeenSince = -1; }
                else
                {
                    if (m.SeenSince < 0) m.SeenSince = now;
                    model = now - m.SeenSince < 0.5f;
                }
                if (FarDebug != 0) model = true;
                // Only copies without a live instance are lifted by the waves.
                float lift = inst == null ? DistantWaveLift(p) : 0f;
                m.Go.transform.SetPositionAndRotation(p + Vector3.up * lift, z.GetRotation());
                if (m.Go.activeSelf != model) m.Go.SetActive(model);
            }
            // Entries whose ZDO was null, invalid, out of range or no longer listed never reached
            // alive and are destroyed here. Their keys are collected first because s_movers cannot
            // change while it is being enumerated.
            List<ZDOID> gone = null;
            foreach (KeyValuePair<ZDOID, FarMover> kv in s_movers)
                if (!alive.Contains(kv.Key)) (gone ?? (gone = new List<ZDOID>())).Add(kv.Key);
            if (gone != null) foreach (ZDOID id in gone)
                {
                    UnityEngine.Object.Destroy(s_movers[id].Go);
                    s_movers.Remove(id);
                }
        }

        /// <summary>
        /// Destroys every copy and prototype and empties the tracked collections.
        /// </summary>
        private static void MoverReset()
        {
            foreach (FarMover m in s_movers.Values)
                if (m.Go != null) UnityEngine.Object.Destroy(m.Go);
            s_movers.Clear();
            s_moverZdos.Clear();
            foreach (GameObject p in s_moverProtos.Values)
                if (p != null) UnityEngine.Object.Destroy(p);
            s_moverProtos.Clear();
        }

        /// <summary>
        /// Returns a cached copy of m with every property in SwayProps that it has set to zero. A
        /// cached copy that was destroyed compares equal to null and is rebuilt.
        /// </summary>
        private static Material FrozenMat(Material m)
        {
            if (s_frozen.TryGetValue(m, out Material got) && got != null) return got;
            got = new Material(m) { name = m.name + " (far, still)" };
            foreach (int p in SwayProps) if (got.HasProperty(p)) got.SetFloat(p, 0f);
            return s_frozen[m] = got;
        }

    }
}
