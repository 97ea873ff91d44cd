using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Object = UnityEngine.Object;
using UnityEngine;

namespace PerfMod;
internal static partial class MergeRender
{
    // === The builds on disk, capped ===
    private static void DiskTrim(DiskScan scan)
    {
        if (scan.Drive <= 0) return;
        FarDiskBytes = scan.Total;
        if (s_diskCap < 0)
        {
            // Into what the drive has left, counting what this server uses.
            s_diskCap = Math.Max(1073741824L, Math.Min(FarDiskMaxMB << 20, scan.Free / 10 + scan.Total));
            Plugin.Log.LogInfo($"far builds: cache cap {s_diskCap >> 20} MB ({scan.Total >> 20} MB used, {scan.Free >> 30} GB free on the drive)");
        }
        // The drive counts as nearly full below the larger of 10 GB and a twentieth of the drive.
        // On a 1 TB drive that is about 51 GB. The flag is updated on every scan, including scans
        // that end early below the cap.
        var full = scan.Free < System.Math.Max(10L << 30, scan.Drive / 20);
        if (full != s_farNoWrite) {
            s_farNoWrite = full;
            Plugin.Log.LogInfo(full ? $"far builds: the drive is nearly full ({scan.Free >> 30} GB free): nothing more written to the cache"
                : "far builds: the drive has room again: the cache is written again");
        }
        // Under the cap nothing is removed. The cap check comes after the full-drive check so
        // writing can resume even when no trimming is needed.
        if (scan.Total <= s_diskCap) return;
        var refPos = ZNet.instance.GetReferencePosition();
        var order = new List<KeyValuePair<float, FileInfo>>();
        var nowT = DateTime.UtcNow;
        foreach (var f in scan.Files) {
            float freeDist, reach;
            var name = Path.GetFileNameWithoutExtension(f.Name);
            if (f.Extension == ".far") {
                var foliage = name.EndsWith("f");
                long id;
                if (!long.TryParse(foliage ? name.Substring(0, name.Length - 1) : name, NumberStyles.HexNumber, null, out id)
                    || s_far.ContainsKey(id) || s_refilling.Contains(id)) continue; // A cell in use is never removed
                // The remembered origin is used when the cell is known on disk. Otherwise it is
                // worked out from the id and the foliage flag.
                freeDist = ChunkDistance(s_farDisk.TryGetValue(id, out var dc) ? dc.Origin : OriginOf(id, foliage), refPos);
                reach = (foliage ? FoliageLoadRange : BuildLoadRange) + FarLoadMargin;
            } else if (f.Extension == ".sup" && name.StartsWith("super_") && long.TryParse(name.Substring(6), NumberStyles.HexNumber, null, out var superId)
                && !(s_supers.TryGetValue(superId, out var superCell) && (superCell.Built || superCell.Building))) {
                // The block is held while its chunks are, or while one is still to be made.
                freeDist = s_superMeta.TryGetValue(superId, out var mt)
                    ? Utils.DistanceXZ(new Vector3((mt.gx + 0.5f) * SizeOf(mt.tier), 0, (mt.gz + 0.5f) * SizeOf(mt.tier)), refPos) : 1e6f;
                reach = BuildLoadRange + FarLoadMargin + SizeOf(0);
            } else continue;
            // Anything still within reach is kept, even over the cap, so it is not deleted and
            // then built again straight away.
            if (freeDist < reach) continue;
            var idle = (float)(nowT - f.LastWriteTimeUtc).TotalMinutes;
            // Score is the distance beyond reach plus the minutes since last write times
            // SettleSeconds. Farther and staler files score higher.
            order.Add(new KeyValuePair<float, FileInfo>(freeDist - reach + idle * SettleSeconds, f));
        }
        // Highest score first, so the farthest and oldest files are removed first.
        order.Sort((a, b) => b.Key.CompareTo(a.Key));
        var total = scan.Total;
        // Trimming goes below the cap, to 85 %, so the next scan does not have to trim again at
        // once.
        var target = s_diskCap * 85 / 100; // Down to 85 %
        var n = 0;
        foreach (var item in order) {
            if (total <= target) break;
            if (n >= 2000) break; // The rest next time: the scan runs again on its own
            var f = item.Value;
            var len = f.Length; // read first: a deleted file has no length to read
            // A file that cannot be deleted is skipped and its size is not taken off the total.
            try { f.Delete(); } catch { continue; }
            total -= len;
            n++;
            if (f.Extension != ".far") continue;
            var fn = Path.GetFileNameWithoutExtension(f.Name);
            var fFoliage = fn.EndsWith("f");
            // This cannot throw. Only .far names that parsed above were put in the list.
            var fId = long.Parse(fFoliage ? fn.Substring(0, fn.Length - 1) : fn, NumberStyles.HexNumber);
            var origin = s_farDisk.TryGetValue(fId, out var disk) ? disk.Origin : OriginOf(fId, fFoliage);
            s_farDisk.Remove(fId);
            s_worldBuilt.Remove(fId);
            // Dropping the area's record makes it look unreceived, so the server is asked for it
            // again.
            if (!fFoliage && s_remoteBuilt.Remove(AreaOfCell(origin))) s_remoteDirty = true; // So it is asked for again
        }
        FarDiskBytes = total;
        Plugin.Log.LogInfo($"far builds: cache over its {s_diskCap >> 20} MB cap: {n} files beyond reach removed ({total >> 20} MB now)");
        if (total > s_diskCap) Plugin.Log.LogInfo("far builds: what is within reach alone is over the cache cap");
    }

    // The scan under way is not looked at again, so the drive is read (and what is beyond
    // reach noticed) in this world too.
    private static void DiskReset()
    {
        // A negative cap makes DiskTrim work the cap out again from the next scan.
        s_diskCap = -1; // The drive is asked again: this world may have a closer server's gigabytes
        s_diskNext = 0f;
        s_diskScanning = false;
        lock (s_farLock) { s_diskScan = null; }
    }


    // What the built trees of a cell look like: how many and where, so a tree felled or grown since
    // the cell was built is noticed and the cell made again.
    private static long FolSig(List<FarPiece> list)
    {
        // The count seeds the hash and the pieces are added, so the signature does not depend on
        // list order. Positions are rounded to steps of 1/SettleSeconds before mixing.
        ulong h = (ulong)list.Count * 0x9e3779b97f4a7c15UL;
        foreach (var p in list) {
            ulong x = (ulong)Mathf.RoundToInt(p.Pos.x * SettleSeconds) * 73856093UL
                    ^ (ulong)Mathf.RoundToInt(p.Pos.y * SettleSeconds) * 19349663UL
                    ^ (ulong)Mathf.RoundToInt(p.Pos.z * SettleSeconds) * 83492791UL;
            x ^= x >> 30; x *= 0xbf58476d1ce4e5b9UL; x ^= x >> 27; x *= 0x94d049bb133111ebUL; x ^= x >> 31;
            h += x;
        }
        // The signature is never 0; a result of 0 becomes 1.
        return h == 0 ? 1 : (long)h;
    }
    private static string FolSigPath() { return Path.Combine(s_farDir ?? FarDirNow(), "foliage.sig"); }
    private static void FolSigLoad()
    {
        s_folSig.Clear(); s_folSigDirty = false;
        try {
            var p = FolSigPath();
            if (!File.Exists(p)) return;
            using (var rd = new BinaryReader(File.OpenRead(p))) {
                // With a wrong header the map stays empty. Every far tree cell then lacks a
                // signature, and FoliageValidate builds it again.
                if (rd.ReadInt32() != FolSigMagic) return;
                var n = rd.ReadInt32();
                for (var i = 0; i < n; i++) { var k = rd.ReadInt64(); s_folSig[k] = rd.ReadInt64(); }
            }
        } catch { s_folSig.Clear(); }
    }
    private static void FolSigSave()
    {
        if (!s_folSigDirty || s_farDir == null || !FarWriting) return;
        // The flag is cleared before writing. A failed save is tried again only after another
        // change.
        s_folSigDirty = false;
        try {
            var p = FolSigPath();
            // The list is written to a temporary file and moved into place, so the real file is
            // never left half written. The old file is deleted first because File.Move will not
            // overwrite.
            var t = p + ".tmp";
            using (var wr = new BinaryWriter(File.Create(t))) {
                wr.Write(FolSigMagic);
                wr.Write(s_folSig.Count);
                foreach (var kv in s_folSig) { wr.Write(kv.Key); wr.Write(kv.Value); }
            }
            if (File.Exists(p)) File.Delete(p);
            File.Move(t, p);
        } catch (Exception e) { Plugin.Log.LogWarning("far builds: tree cell list not saved: " + e.Message); }
    }


    // A far tree cell with no trees left: the cell goes, or it would hold trees that are no longer
    // there, and the builder (which skips it) would never make it again.
    private static void FoliageDrop(long id)
    {
        // Out of the world, and every place it is remembered.
        if (s_far.TryGetValue(id, out var fc)) FarDrop(fc, true);
        else if (s_farDisk.TryGetValue(id, out var dc)) {
            // A failed delete is ignored. The cell is forgotten either way, and the file remains
            // for the size scan to trim.
            try { File.Delete(dc.Path); } catch { }
            s_farDisk.Remove(id);
            // The chunks covering this cell are marked, since they held its trees.
            MarkSupers(dc.Origin);
        }
        s_worldCells.Remove(id);
        s_worldBuilt.Remove(id);
        s_cullK.Remove(id);
        s_remoteStale.Remove(id); // There is nothing about it left to replace
        if (s_folSig.Remove(id)) s_folSigDirty = true;
    }
    private static void FoliageRebuild(long id)
    {
        s_worldBuilt.Remove(id);
        s_cullK.Remove(id);
        // Only a cell that is built is marked stale. Its old drawing stays until the new one
        // replaces it.
        if (s_far.ContainsKey(id) || s_farDisk.ContainsKey(id)) s_remoteStale.Add(id);
    }
    private static void FoliageValidate()
    {
        // Only the host holds every tree, so only the host can tell a cell's trees changed.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || Plugin.FarFoliageOn == null || !Plugin.FarFoliageOn.Value) return;
        var refetch = 0;
        var gone = 0;
        var tidy = new List<long>();
        foreach (var kv in s_farDisk) {
            if (!kv.Value.Foliage) continue;
            List<FarPiece> plist;
            // Empty cells are collected and dropped after the loop, because FoliageDrop removes
            // entries from s_farDisk.
            if (!s_worldCells.TryGetValue(kv.Key, out plist) || plist.Count == 0) { tidy.Add(kv.Key); continue; }
            var sig = FolSig(plist);
            long have;
            // A missing signature counts as changed.
            if (!s_folSig.TryGetValue(kv.Key, out have) || have != sig) { FoliageRebuild(kv.Key); refetch++; }
        }
        foreach (var id in tidy) { FoliageDrop(id); gone++; }
        if (refetch + gone > 0) Plugin.Log.LogInfo($"far builds: {refetch} far tree cells to build again (trees felled or grown since), {gone} with no trees left removed");
    }
    // Work that only runs after foliage moves have stopped (set while the zone client is catching
    // up, then settled here): far cells with no trees left are removed, cells whose trees changed
    // are made again, and the tree lists are written out.
    private static void FoliageGoneTick(float now)
    {
        // The list is settled only after 2 seconds with no new entries, so a burst of felling is
        // handled once.
        if (s_foliageGone.Count > 0 && now - s_foliageGoneAt > 2f) {
            foreach (var id in s_foliageGone) {
                List<FarPiece> pl;
                if (!s_worldCells.TryGetValue(id, out pl) || pl.Count == 0) FoliageDrop(id);
                else FoliageRebuild(id);
            }
            s_foliageGone.Clear();
        }
        // The tree signatures are written at most once every RemoteAskAgain seconds, and only when
        // something changed.
        if (now >= s_folSigSaveNext) { s_folSigSaveNext = now + RemoteAskAgain; FolSigSave(); }
    }


    // === The trees, as the leaves you are walking among ===
    // Far tree cells are drawn with materials of their own. Every few seconds the prefabs among the
    // zones' instances are looked at again and those materials made to match the ones the
    // instances use, with their sway kept off.
    private static void FoliageLookTick(float now)
    {
        if (now < s_lookNext || s_frozen.Count == 0 || ZNetScene.instance == null) return;
        s_lookNext = now + 5f;
        s_liveMat.Clear();
        s_liveSeen.Clear();
        try {
            foreach (var kv in SceneInstances.Invoke(ZNetScene.instance)) {
                var zdo = kv.Key;
                var view = kv.Value;
                if (zdo == null || view == null) continue;
                var prefab = zdo.GetPrefab();
                FarTemplate tpl;
                // Each prefab is read from one instance per pass, and only if a far template
                // exists for it.
                if (s_liveSeen.Contains(prefab) || !s_farTemplates.TryGetValue(prefab ^ 1594497646, out tpl) || tpl == null) continue;
                s_liveSeen.Add(prefab);
                var instT = view.transform;
                foreach (var part in tpl.Parts) {
                    var rend = Counterpart(instT, part.Renderer);
                    if (rend == null) continue;
                    var shared = rend.sharedMaterials;
                    for (var i = 0; i < part.Mats.Length && i < shared.Length; i++) {
                        var prefabMat = part.Mats[i];
                        if (prefabMat != null && shared[i] != null) s_liveMat[MatKey(prefabMat)] = shared[i];
                    }
                }
            }
            foreach (var kv in s_frozen) {
                if (kv.Key == null || kv.Value == null) continue;
                Material src;
                // With no live instance of the material, the prefab's own material is copied.
                var prefab = s_liveMat.TryGetValue(MatKey(kv.Key), out src) ? src : kv.Key;
                var dst = kv.Value;
                // The shader is set only when it differs, so an unchanged material keeps its
                // shader.
                if (dst.shader != prefab.shader) dst.shader = prefab.shader;
                dst.CopyPropertiesFromMaterial(prefab);
                // Sway is zeroed after the copy, which would otherwise bring it back.
                foreach (var pid in SwayProps) if (dst.HasProperty(pid)) dst.SetFloat(pid, 0f);
            }
        } catch (Exception e) {
            Plugin.Log.LogWarning("far builds: tree look: " + e.Message);
            // After an error the next try waits a minute instead of five seconds.
            s_lookNext = now + 60f;
        }
    }
    // The renderer of a part in an instance, found by where it sits in the prefab: the path from the
    // prefab renderer's object up to the root finds its counterpart in the instance.
    private static MeshRenderer Counterpart(Transform root, MeshRenderer prefabR)
    {
        if (prefabR == null) return null;
        string path;
        if (!s_partPath.TryGetValue(prefabR, out path)) {
            var parts = new List<string>();
            // The walk stops below the prefab root, so the root's own name is never in the path. A
            // renderer on the root gives an empty path, which means the instance root itself.
            for (var t = prefabR.transform; t != null && t.parent != null; t = t.parent) parts.Insert(0, t.name);
            path = parts.Count == 0 ? "" : string.Join("/", parts.ToArray());
            // Paths are cached per prefab renderer and built only once.
            s_partPath[prefabR] = path;
        }
        var inst = path.Length == 0 ? root : root.Find(path);
        return inst != null ? inst.GetComponent<MeshRenderer>() : null;
    }



    // === How high the builds go, and what they may use of the card ===
    // 'Match my PC' picks by the card's memory, the processor and the memory of the PC.

    // The preset's reach and builders, picked by the PC when the config asks for it.
    internal static void ApplyPreset(FarPreset setting)
    {
        // A card that cannot be asked reports 0, which counts as Low.
        var vram = SystemInfo.graphicsMemorySize; // MB (0 when the card cannot be asked)
        var cpus = Environment.ProcessorCount;
        var ram = SystemInfo.systemMemorySize;
        var freeMb = FreeMemoryMb();
        var preset = setting;
        var why = "set in the config";
        if (preset == FarPreset.Auto) {
            // The lowest of what limits reach: the card (mesh storage), the processor (cell volume)
            // and the memory both still free and installed (the holding needs room to work in).
            var byVram = vram <= 4608 ? FarPreset.Low : vram < 11264 ? FarPreset.Medium : FarPreset.High;
            var byCpu = cpus <= 4 ? FarPreset.Low : cpus < 12 ? FarPreset.Medium : FarPreset.High;
            // A free-memory value of -1, unknown, is ignored, and only installed memory decides.
            var byRam = (ram <= 8192 || (freeMb >= 0 && freeMb < 4096)) ? FarPreset.Low
                : (ram <= 16384 || (freeMb >= 0 && freeMb < 10240)) ? FarPreset.Medium : FarPreset.High;
            // The lowest of the three by numeric value, so a single weak part limits the preset.
            preset = (FarPreset)Mathf.Min((int)byVram, Mathf.Min((int)byCpu, (int)byRam));
            why = $"picked by the PC: card {byVram}, processor {byCpu}, memory {byRam}";
        }
        switch (preset) {
            case FarPreset.Low:
                s_presetReach = 1500f;
                FarNearRing = 600f;
                WorkersInFlight = 1;
                SuperBuildsInFlight = 2;
                FarVramShare = 0.10f;
                FarVramCapMb = 512;
                break;
            case FarPreset.Medium:
                s_presetReach = 3000f;
                FarNearRing = 1000f;
                WorkersInFlight = cpus >= 8 ? 2 : 1;
                // For example, 16 threads give 4 and 4 threads give the minimum of 2. Medium
                // allows at most 4, High at most 6.
                SuperBuildsInFlight = Mathf.Clamp(cpus / 4, 2, 4);
                FarVramShare = 0.12f;
                FarVramCapMb = 1536;
                break;
            default: // High
                // float.MaxValue means no reach limit; the log line checks for it.
                s_presetReach = float.MaxValue;
                FarNearRing = 1500f;
                WorkersInFlight = cpus >= 8 ? 2 : 1;
                SuperBuildsInFlight = Mathf.Clamp(cpus / 4, 2, 6);
                FarVramShare = 0.12f;
                FarVramCapMb = 6144;
                break;
        }
        FarPresetNow = preset;
        var reachTxt = s_presetReach < float.MaxValue ? $"builds out to {s_presetReach / 1000f:0.#} km" : "full reach";
        Plugin.Log.LogInfo($"far view preset {preset} ({why}; card {vram} MB, {cpus} threads, memory {ram} MB, {(freeMb >= 0 ? freeMb + " MB" : "unknown")} free): "
            + $"{reachTxt}, coarse beyond {FarNearRing:0} m, {WorkersInFlight} cell and {SuperBuildsInFlight} chunk builders, far meshes in what the card has free, up to {FarVramCapMb} MB ({BaseBudget >> 20} MB if that can't be asked)");
    }
    // Physical memory free right now, in MB (-1 when it cannot be asked).
    private static long FreeMemoryMb()
    {
        try {
            if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor) return -1;
            // The structure's length must be filled in before the call, or Windows rejects it.
            var ms = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            // A failed call reports -1, the same as off Windows.
            return GlobalMemoryStatusEx(ref ms) ? (long)(ms.AvailPhys >> 20) : -1;
        } catch { return -1; }
    }

    // While the near builds do: a chunk is much the biggest thing made at once, and several make
    // themselves out of the way over a few seconds: a few at a time is plenty for the vista.
    private static int QuadricBuildsInFlight { get { return Mathf.Max(1, SuperBuildsInFlight / 3); } }
    // Every level's error bound in pixels.
    private static float[] BoundsOf(float[] levels)
    {
        var b = new float[levels.Length];
        for (var i = 0; i < b.Length; i++) b[i] = levels[i] * QuadricErrorPx;
        return b;
    }
    // Every chunk made again, one at a time (so the drawing is still there while they do). Called
    // when what they are made out of has changed.
    internal static void RebuildChunks()
    {
        var now = Time.unscaledTime;
        // The dirty time is set back by SettleSeconds, so the settle wait has already passed and
        // building can start at once.
        foreach (var id in s_supers.Keys) s_superDirty[id] = now - SettleSeconds; // No settling needed: nothing visible of it
    }

    // The levels of a group: each cut down from the fine mesh by the quadric simplifier, after
    // welding what lies alike so the cuts don't tear it apart.
    private static void QuadricLevels(FarGroup fine, List<FarGroup>[] levels)
    {
        var n = fine.Pos.Length;
        var scratch = FarQuadric.Rent();
        try {
            var pos = FarQuadric.Grow(ref scratch.Pos, n * 3);
            var nrm = FarQuadric.Grow(ref scratch.Nrm, n * 3);
            // A first uv set is used only if it has one entry per vertex.
            var uv0 = fine.U[0] != null && fine.U[0].Length == n ? fine.U[0] : null;
            var uv0f = uv0 != null ? FarQuadric.Grow(ref scratch.Uv, n * 2) : null;
            var hasN = fine.Nrm != null && fine.Nrm.Length == n;
            for (var i = 0; i < n; i++) {
                var p = fine.Pos[i];
                pos[i * 3] = p.x; pos[i * 3 + 1] = p.y; pos[i * 3 + 2] = p.z;
                // Missing normals weld as if pointing up.
                var nr = hasN ? fine.Nrm[i] : Vector3.up;
                nrm[i * 3] = nr.x; nrm[i * 3 + 1] = nr.y; nrm[i * 3 + 2] = nr.z;
                if (uv0f != null) { uv0f[i * 2] = uv0[i].x; uv0f[i * 2 + 1] = uv0[i].y; }
            }
            // Weld by position, normal and first uv (see FarQuadric.WeldSoft).
            var rep = FarQuadric.WeldSoft(pos, nrm, uv0f, n, SoftWeldCos, SoftWeldUv, FarQuadric.Grow(ref scratch.Rep, n), scratch);
            var levelFaces = FarQuadric.Levels(pos, n, fine.Tri, QuadricBounds, out _, rep, scratch);
            for (var lv = 0; lv < levels.Length; lv++) {
                var g = Subset(fine, levelFaces[lv]);
                Pack(g);
                levels[lv].Add(g);
            }
        } finally { FarQuadric.Return(scratch); }
    }
    // After a while with nothing asking for meshes to be cut, what the cutter kept is given back,
    // and the pinned block of the first cut back with it.
    internal static void QuadricIdle(float now)
    {
        // The idle timer keeps restarting while anything builds, so nothing is released mid-build.
        if (s_quadBuilding > 0 || s_superBuilding > 0) { s_quadLastEnd = now; return; }
        if (now - s_quadLastEnd > 20f && FarQuadric.Pooled) FarQuadric.ReleaseAll();
    }
    // Just the pieces given (and the vertices they use), renumbered: a group on its own for the
    // little mesh to be made from.
    private static FarGroup Subset(FarGroup g, int[] tri)
    {
        var n = g.Pos.Length;
        var map = new int[n];
        // -1 marks a vertex not yet kept.
        for (var i = 0; i < n; i++) map[i] = -1;
        var keep = new List<int>();
        var tri2 = new int[tri.Length];
        for (var i = 0; i < tri.Length; i++) {
            var v = tri[i];
            // Vertices are renumbered in order of first use, so the new indices run from 0 to
            // keep.Count - 1.
            if (map[v] < 0) { map[v] = keep.Count; keep.Add(v); }
            tri2[i] = map[v];
        }
        var r = new FarGroup {
            MatKey = g.MatKey, Layer = g.Layer, Shadow = g.Shadow, Receive = g.Receive,
            LightProbe = g.LightProbe, ReflProbe = g.ReflProbe, SnowLevel = g.SnowLevel, Frozen = g.Frozen, Tri = tri2,
        };
        r.Pos = KeepVertices(g.Pos, n, keep); r.Nrm = KeepVertices(g.Nrm, n, keep); r.Tan = KeepVertices(g.Tan, n, keep); r.Col = KeepVertices(g.Col, n, keep);
        for (var c = 0; c < 4; c++) r.U[c] = KeepVertices(g.U[c], n, keep);
        return r;
    }

    // One per-vertex array cut down to the kept vertices, in keep's order.
    private static T[] KeepVertices<T>(T[] all, int n, List<int> keep)
    {
        // An attribute array missing or of the wrong length is dropped, not cut.
        if (all == null || all.Length != n) return null;
        var res = new T[keep.Count];
        for (var k = 0; k < res.Length; k++) res[k] = all[keep[k]];
        return res;
    }

    // === Worlds on servers ===
    // The cells an area covers (the list is reused).
    private static List<long> CellsOfArea(long area)
    {
        s_areaCells.Clear();
        float ox, oz;
        FarManifest.OriginOf(area, out ox, out oz);
        // For example, with FarManifest.Area 256 and CellSize 64, k is 4 and cells are sampled at the
        // centres of a 4 × 4 grid. k is at least 1.
        var k = Mathf.Max(1, Mathf.RoundToInt(FarManifest.Area / CellSize));
        var step = FarManifest.Area / k;
        for (var i = 0; i < k; i++)
        for (var j = 0; j < k; j++) s_areaCells.Add(CellOf(new Vector3(ox + (i + 0.5f) * step, 0, oz + (j + 0.5f) * step)));
        return s_areaCells;
    }
    // The area a cell belongs to: the one its centre is in.
    private static long AreaOfCell(Vector3 cellOrigin) { return FarManifest.AreaOf(cellOrigin.x + CellSize * 0.5f, cellOrigin.z + CellSize * 0.5f); }
    private static string RemoteIdxPath { get { return Path.Combine(s_farDir ?? FarDirNow(), "remote.idx"); } }
    // Whether a cell is built (in memory or on disk) and not waiting to be replaced by what the
    // server has changed since.
    private static bool HaveFar(long id) { return (s_far.ContainsKey(id) || s_farDisk.ContainsKey(id)) && !s_remoteStale.Contains(id); }
    // Everything about the server left is forgotten (what was recorded is saved first).
    internal static void RemoteReset()
    {
        // The record is saved before it is cleared, so what this server sent is not fetched again
        // next time.
        if (s_remoteDirty) RemoteSave();
        s_remoteBuilt.Clear(); s_remotePending.Clear(); s_pendingArea.Clear(); s_remoteAsked.Clear(); s_remoteStale.Clear(); s_remoteTerrain.Clear();
        // What was in the air for the server that is gone: nothing more comes from it.
        s_areaQueue.Clear(); s_remoteLoaded = false; s_remoteDirty = false;
        FarTerrain.RemoteClear();
    }
    // The areas received from servers before, with what they were: read once.
    private static void RemoteLoad()
    {
        if (s_remoteLoaded) return;
        s_remoteLoaded = true;
        s_remoteBuilt.Clear();
        try {
            if (!File.Exists(RemoteIdxPath)) return;
            using (var rd = new BinaryReader(File.OpenRead(RemoteIdxPath))) {
                // Only format 1 is read. Anything else leaves the record empty, and every area is
                // fetched again.
                if (rd.ReadInt32() != 1) return;
                var n = rd.ReadInt32();
                for (var i = 0; i < n; i++) { var k = rd.ReadInt64(); s_remoteBuilt[k] = rd.ReadUInt32(); }
            }
        } catch (Exception e) {
            Plugin.Log.LogWarning("far view on servers: remote.idx unreadable, every area is fetched again: " + e.Message);
            s_remoteBuilt.Clear();
        }
    }
    private static void RemoteSave()
    {
        s_remoteDirty = false;
        try {
            var p = RemoteIdxPath;
            var tmp = p + ".tmp";
            using (var wr = new BinaryWriter(File.Create(tmp))) {
                wr.Write(1);
                wr.Write(s_remoteBuilt.Count);
                foreach (var kv in s_remoteBuilt) { wr.Write(kv.Key); wr.Write(kv.Value); }
            }
            if (File.Exists(p)) File.Delete(p);
            File.Move(tmp, p);
        } catch (Exception e) { Plugin.Log.LogWarning("far view on servers: remote.idx not saved: " + e.Message); }
    }
    // The server's list of areas: the ones recorded that it no longer has are dropped, and the
    // ones it has changed since are marked to be fetched again.
    internal static void RemoteIndex(Dictionary<long, uint> index)
    {
        if (!s_farLoaded) FarLoadAll();
        RemoteLoad();
        var dropped = 0;
        var changed = 0;
        // The loop goes over a copy because entries are removed inside it.
        foreach (var kv in s_remoteBuilt.ToList()) {
            uint want;
            if (!index.TryGetValue(kv.Key, out want)) { DropArea(kv.Key); s_remoteBuilt.Remove(kv.Key); dropped++; }
            else if (want != kv.Value) { StaleArea(kv.Key); s_remoteBuilt.Remove(kv.Key); changed++; }
        }
        // Areas that were gone or changed are dropped from the record and marked stale for
        // refetching.
        if (changed + dropped > 0) s_remoteDirty = true;
        var terrain = index.Keys.Count(FarManifest.IsTerrain);
        Plugin.Log.LogInfo($"far view on servers: {s_remoteBuilt.Count} areas up to date from the cache, {changed} changed since, {dropped} gone; {terrain} zones with terrain edits");
    }
    // Areas worth asking the server for, nearest first, a few at a time (the rest again later).
    internal static List<long> RemoteWanted(Dictionary<long, uint> index, int max)
    {
        var res = s_wantRes;
        res.Clear();
        if (!FarOn || ZNet.instance == null) return res;
        var refPos = ZNet.instance.GetReferencePosition();
        var reach = BuildReach;
        var now = Time.unscaledTime;
        var terrainOn = FarTerrain.RemoteWanted;
        var cand = s_wantCand;
        cand.Clear();
        foreach (var kv in index) {
            if (FarManifest.IsTerrain(kv.Key)) {
                if (!terrainOn) continue;
                // A terrain zone already received with the same content is skipped.
                uint have;
                if (s_remoteTerrain.TryGetValue(kv.Key, out have) && have == kv.Value) continue;
            } else {
                // Already received with the same content, or already on its way.
                uint have;
                if ((s_remoteBuilt.TryGetValue(kv.Key, out have) && have == kv.Value)
                    || (s_remotePending.TryGetValue(kv.Key, out var pg) && pg.hash == kv.Value)) continue;
            }
            // An area asked for within RemoteAskAgain seconds is not asked again yet.
            if (s_remoteAsked.TryGetValue(kv.Key, out var at) && now - at < RemoteAskAgain) continue;
            var d = AreaDistance(kv.Key, refPos);
            if (d < reach) cand.Add(new KeyValuePair<float, long>(d, kv.Key));
        }
        // Nearest first, so the first max are the closest.
        cand.Sort(s_byKey);
        for (var i = 0; i < cand.Count && i < max; i++) {
            res.Add(cand[i].Value);
            // The time asked is recorded only for areas actually returned.
            s_remoteAsked[cand[i].Value] = now;
        }
        return res;
    }
    // The distance from a point to an area or a terrain zone, each a square FarManifest.Area or Zone wide.
    private static float AreaDistance(long id, Vector3 refPos)
    {
        float ox, oz, span;
        if (FarManifest.IsTerrain(id)) { FarManifest.TerrainOrigin(id, out ox, out oz); span = FarManifest.Zone; }
        else { FarManifest.OriginOf(id, out ox, out oz); span = FarManifest.Area; }
        // The distance is 0 inside the square on that axis.
        var dx = Mathf.Max(ox - refPos.x, 0f, refPos.x - (ox + span));
        var dz = Mathf.Max(oz - refPos.z, 0f, refPos.z - (oz + span));
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
    // A pending area still worth building the cell for (it has not moved out of reach).
    private static bool RemoteInReach(long cell, Vector3 refPos, float reach)
    {
        long id;
        return s_pendingArea.TryGetValue(cell, out id) && AreaDistance(id, refPos) < reach;
    }
    // The server's terrain for a zone the cache does not already hold.
    internal static void RemoteTerrain(long id, uint hash, byte[] data)
    {
        s_remoteAsked.Remove(id);
        s_remoteTerrain[id] = hash;
        // A hash of 0 passes no data, so the zone goes back to flat.
        FarTerrain.RemoteZone(id, hash == 0 ? null : data); // 0: visited and unchanged: the flat zone returns
    }
    internal static void RemoteArea(long area, uint hash, List<FarEntry> list)
    {
        // Received areas are only queued here and applied in the per-frame drain.
        s_areaQueue.Enqueue((area, hash, list));
    }
    // About a millisecond's worth of received areas a frame.
    private static void RemoteAreaDrain()
    {
        // The time is checked after each apply, so at least one area is handled per call even when
        // one alone runs over.
        var deadline = Now + (long)(1 / Clock.TickMs);
        while (s_areaQueue.Count > 0) {
            var it = s_areaQueue.Dequeue();
            RemoteAreaApply(it.area, it.hash, it.list);
            if (Now > deadline) break;
        }
    }
}
