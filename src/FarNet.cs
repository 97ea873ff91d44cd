/*
 * Shares a compact description of built pieces and terrain edits from server to clients over five
 * routed RPCs, which Tick registers again whenever the routing instance changes. On the server,
 * Tick walks a snapshot of all objects in slices of about 2 ms, groups pieces by area and terrain
 * edit data by zone, hashes both on a pool thread, then compares the result with the previous
 * index and publishes it. On the client, Tick sends one hello, waits for the index, and keeps at
 * most one request for cells open at a time, passing each answer to MergeRender. All state is
 * static and shared by both roles, and Reset clears it whenever the session goes away or changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PerfMod
{
    // Sharing the manifest over the wire.
    //
    // The server scans its objects every 20 s, a bounded slice per tick,
    // and hashes each area's list of pieces on a pool thread. Terrain edits
    // are kept per zone under their own keys in the same index. Subscribed
    // clients get the index once and then the areas whose hash changed.
    // A client says hello once and then asks for the areas whose hash
    // differs from what it holds. The server replies with those cells, and
    // sends an empty cell if the area is gone. Until the index arrives, and
    // when there is no server mod at all, nothing here runs and everything
    // behaves as before.
    internal static class FarNet
    {
        /// <summary>
        /// RPC names: client and server must register and invoke the same strings, or their calls
        /// never meet.
        /// </summary>
        const string Hello = "VEE_FarHello";
        const string Index = "VEE_FarIndex";
        const string Want = "VEE_FarWant";
        const string Cells = "VEE_FarCells";
        const string Changed = "VEE_FarChanged";
        /// <summary>
        /// The routing instance the handlers were registered on. A different instance means a new
        /// session, so everything is reset and registered again.
        /// </summary>
        static ZRoutedRpc s_registeredOn;
        /// <summary>
        /// Caps logged warnings at five, since s_errors++ &lt; 5 holds for 0 through 4. Reset does
        /// not clear it, so the cap lasts for the whole process.
        /// </summary>
        static int s_errors;
        /// <summary>
        /// Peers that said hello with a matching protocol. Only they receive the index and Changed,
        /// and only they are answered on Want.
        /// </summary>
        static readonly HashSet<long> s_subs = new HashSet<long>();

        // server: the index and the lists behind it, rebuilt every ~20 s
        // and compared against the previous one
        static readonly Dictionary<long, uint> s_index = new Dictionary<long, uint>();
        /// <summary>
        /// The entry lists that s_index hashes. They are replaced only when a hash job finishes, so
        /// OnWant serves lists that match the hashes already sent.
        /// </summary>
        static readonly Dictionary<long, List<FarEntry>> s_lists = new Dictionary<long, List<FarEntry>>();
        /// <summary>
        /// Harmony field reference to ZDOMan's private m_objectsByID dictionary, used to read every
        /// object the server holds.
        /// </summary>
        static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ZdosById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        /// <summary>
        /// Snapshot of the objects being scanned. While it is non-null, a scan or its hashing is
        /// still under way and no new scan starts.
        /// </summary>
        static List<ZDO> s_scan;
        static int s_scanAt;
        /// <summary>
        /// Stopwatch ticks spent on the main thread by the current scan, used only for the log
        /// line.
        /// </summary>
        static long s_scanTicks;
        static int s_scanFrames;
        static float s_scanStarted;
        /// <summary>
        /// Per-area lists built by the running scan; nothing reads them as an answer until the hash
        /// job completes.
        /// </summary>
        static Dictionary<long, List<FarEntry>> s_scanLists;

        // server, terrain: the edit data of each zone, sent as cells of
        // their own and hashed into the same index
        static readonly Dictionary<long, byte[]> s_terrain = new Dictionary<long, byte[]>();
        static Dictionary<long, byte[]> s_scanTerrain;
        /// <summary>
        /// False until the first scan completes. Until then, subscribers wait for the index and no
        /// Changed messages are sent.
        /// </summary>
        static bool s_scanned;
        /// <summary>
        /// Unscaled time before which no new scan may start; 0 means as soon as ServerTick runs.
        /// </summary>
        static float s_nextScan;
        const float RescanSeconds = 20f;
        static HashSet<int> s_pieceHashes;
        static HashSet<int> s_syncScale;
        static HashSet<int> s_terrainHashes;
        /// <summary>
        /// -1 means hello not yet sent in this session.
        /// </summary>
        static float s_helloAt = -1f;
        static HashJob s_hashing;

        /// <summary>
        /// Handed between the pool thread and the main thread. Done is volatile and written last,
        /// so once the main thread sees Done true it also sees Result and Error.
        /// </summary>
        class HashJob
        {
            public volatile bool Done;
            public Dictionary<long, uint> Result;
            public Exception Error;
        }

        const int ReplyBytes = 65536;

        /// <summary>
        /// Sorts every prefab into three sets by component. Anything with a TerrainComp is a
        /// terrain edit and is never also a piece. Otherwise, a prefab is a piece only if it has a
        /// WearNTear and no Rigidbody anywhere beneath it, inactive children included. A piece
        /// whose ZNetView syncs its initial scale also goes into s_syncScale.
        /// </summary>
        static void Pieces()
        {
            s_pieceHashes = new HashSet<int>();
            s_syncScale = new HashSet<int>();
            s_terrainHashes = new HashSet<int>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && prefab.GetComponent<TerrainComp>() != null)
                {
                    s_terrainHashes.Add(prefab.name.GetStableHashCode());
                    continue;
                }
                if (prefab == null || prefab.GetComponent<WearNTear>() == null) continue;
                if (prefab.GetComponentInChildren<Rigidbody>(true) != null) continue;
                int hash = prefab.name.GetStableHashCode();
                s_pieceHashes.Add(hash);
                ZNetView znv = prefab.GetComponent<ZNetView>();
                if (znv != null && znv.m_syncInitialScale) s_syncScale.Add(hash);
            }
        }

        // client
        static Dictionary<long, uint> s_remote;
        static bool s_inFlight;
        static bool s_told;
        static float s_sentAt;
        static float s_nextWant;

        // everyone: registration, the server's set, the client's locate
        internal static void Tick()
        {
            // With no network or routing up, state is cleared once, only if handlers had been
            // registered.
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                if (s_registeredOn != null) Reset();
                return;
            }
            // Reset nulls s_registeredOn, so it must run before the new instance is stored.
            if (s_registeredOn != ZRoutedRpc.instance)
            {
                Reset();
                s_registeredOn = ZRoutedRpc.instance;
                ZRoutedRpc.instance.Register<ZPackage>(Hello, OnHello);
                ZRoutedRpc.instance.Register<ZPackage>(Want, OnWant);
                ZRoutedRpc.instance.Register<ZPackage>(Index, OnIndex);
                ZRoutedRpc.instance.Register<ZPackage>(Cells, OnCells);
                ZRoutedRpc.instance.Register<ZPackage>(Changed, OnChanged);
            }
            // Errors from either side land here, including a hash job error that ServerTick
            // rethrows.
            try
            {
                if (ZNet.instance.IsServer()) ServerTick();
                else ClientTick();
            }
            catch (Exception e)
            {
                if (s_errors++ < 5) Plugin.Log.LogWarning("far view on servers: " + e);
            }
        }

        /// <summary>
        /// Nulling s_pieceHashes makes Pieces rebuild all three prefab sets. A hash job still
        /// running on the pool finishes into a HashJob that nothing holds any more, so its result
        /// is dropped.
        /// </summary>
        static void Reset()
        {
            s_registeredOn = null;
            s_subs.Clear();
            s_index.Clear();
            s_lists.Clear();
            s_terrain.Clear();
            s_scan = null;
            s_hashing = null;
            s_scanned = false;
            s_nextScan = 0f;
            s_pieceHashes = null;
            s_helloAt = -1f;
            s_remote = null;
            s_inFlight = false;
            s_told = false;
            MergeRender.RemoteReset();
        }

        /// <summary>
        /// Sender and receiver both go through Utils compression, so Pack and Unpack must stay
        /// paired.
        /// </summary>
        static byte[] Pack(byte[] raw) => Utils.Compress(raw);

        static byte[] Unpack(byte[] data) => Utils.Decompress(data);

        /// <summary>
        /// Serving is on when the config entry is missing or set to true.
        /// </summary>
        static bool Serving => Plugin.FarServeOn == null || Plugin.FarServeOn.Value;

        // server side

        static void OnHello(long sender, ZPackage pkg)
        {
            // Handlers are registered on every side, so each server-only handler checks its role
            // first.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !Serving) return;
            int protocol = pkg.ReadInt();
            // A client with another protocol is never subscribed and gets no index, so after
            // RescanSeconds it reports NoServerMod.
            if (protocol != FarManifest.Protocol)
            {
                Plugin.Log.LogInfo("far view on servers: a client with protocol " + protocol +
                    " (ours " + FarManifest.Protocol + ") asked: not served");
                return;
            }
            // Only the first subscriber pulls the next scan forward. Anyone who subscribes while
            // the first scan runs gets the index when it ends, because that step sends to every
            // subscriber.
            bool first = s_subs.Count == 0;
            s_subs.Add(sender);
            Plugin.Log.LogInfo("far view on servers: client " + sender + " subscribed (" + s_subs.Count + " now)");
            if (s_scanned) SendIndex(sender);
            else if (first && s_scan == null)
            {
                // the world is up and the scan thought it had nothing to
                // do: get the first manifest out now instead of in 20 s
                s_nextScan = 0f;
            }
        }

        /// <summary>
        /// The whole index goes out compressed in a single package.
        /// </summary>
        static void SendIndex(long peer)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Pack(FarManifest.WriteIndex(s_index)));
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, Index, pkg);
        }

        static void OnWant(long sender, ZPackage pkg)
        {
            // Requests from peers that never subscribed are ignored.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !Serving || !s_subs.Contains(sender)) return;
            // At most 64 keys are read; any further keys in the package are left unread.
            int count = Math.Min(pkg.ReadInt(), 64);
            var areas = new List<long>(count);
            for (int i = 0; i < count; i++) areas.Add(pkg.ReadLong());
            var body = new MemoryStream();
            int sent = 0;
            using (BinaryWriter writer = new BinaryWriter(body))
            {
                var cellBody = new MemoryStream();
                using (BinaryWriter cell = new BinaryWriter(cellBody))
                {
                    foreach (long a in areas)
                    {
                        // each reply is read whole by the client, whose main
                        // thread waits for it; stop at a size that keeps the
                        // read inside one tick, and let the client re-ask
                        // whatever didn't fit
                        if (cellBody.Length > 131072L) break;
                        // An area missing from the index gets hash 0 and an empty body, which the
                        // client takes to mean the area is gone.
                        uint hash = s_index.TryGetValue(a, out uint stored) ? stored : 0;
                        cell.Write(hash);
                        if (FarManifest.IsTerrain(a))
                        {
                            // an edit is its own cell: key, then length and bytes (0 = gone)
                            cell.Write(a);
                            byte[] entry = hash != 0 && s_terrain.TryGetValue(a, out byte[] have) ? have : new byte[0];
                            cell.Write(entry.Length);
                            cell.Write(entry);
                        }
                        else FarManifest.Write(cell, a, hash != 0 && s_lists.TryGetValue(a, out var list) ? list : new List<FarEntry>());
                        sent++;
                    }
                }
                // Layout read by OnCells: the cell count, then the cells.
                // BinaryWriter.Write(byte[]) adds no length prefix, so the reader takes the rest
                // of the stream as the cells. The size check runs before each cell, so one cell
                // can push the body past 128 KB, and `sent` tells the client how many cells
                // actually follow.
                writer.Write(sent);
                writer.Write(cellBody.ToArray());
            }
            ZPackage pkg2 = new ZPackage();
            pkg2.Write(Pack(body.ToArray()));
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Cells, pkg2);
        }

        static void ServerTick()
        {
            // No scan runs and no work is done while nobody is subscribed.
            if (!Serving || s_subs.Count == 0) return;
            // Every 120 frames, subscribers whose peer has left are dropped.
            if (Time.frameCount % 120 == 0)
                s_subs.RemoveWhere(id => ZNet.instance.GetPeer(id) == null);
            if (s_subs.Count == 0) return;
            if (s_scan == null)
            {
                if (Time.unscaledTime < s_nextScan) return;
                if (ZDOMan.instance == null || ZNetScene.instance == null) return;
                if (s_pieceHashes == null) Pieces();
                // Copying the values lets the server's own dictionary change during a walk that
                // spans many frames.
                s_scan = new List<ZDO>(ZdosById(ZDOMan.instance).Values);
                s_scanAt = 0;
                s_scanLists = new Dictionary<long, List<FarEntry>>();
                s_scanTerrain = new Dictionary<long, byte[]>();
                s_scanTicks = 0;
                s_scanFrames = 0;
                s_scanStarted = Time.unscaledTime;
            }
            long start = Stopwatch.GetTimestamp();
            // The budget is 2 ms in Stopwatch ticks. TickMs is milliseconds per tick, as the log
            // line that converts s_scanTicks shows.
            long limit = start + (long)(2.0 / Clock.TickMs);
            // Counts only frames that actually walk objects, for the log.
            if (s_scanAt < s_scan.Count) s_scanFrames++;
            while (s_scanAt < s_scan.Count)
            {
                // The clock is read only when the cursor is a multiple of 256, so a slice can run
                // a little past its budget.
                if ((s_scanAt & 255) == 0 && Stopwatch.GetTimestamp() > limit)
                {
                    s_scanTicks += Stopwatch.GetTimestamp() - start;
                    return;
                }
                ZDO z = s_scan[s_scanAt++];
                // Objects can become invalid after the snapshot was taken, so they are skipped.
                if (z == null || !z.IsValid()) continue;
                // Terrain objects with no data are skipped. If two terrain objects fall in the
                // same zone, the later one in the snapshot wins.
                if (s_terrainHashes.Contains(z.GetPrefab()))
                {
                    byte[] data = z.GetByteArray(ZDOVars.s_TCData, null);
                    if (data != null && data.Length > 0)
                    {
                        // the zone of the edit's own point
                        Vector2s zone = ZoneSystem.GetZone(z.GetPosition());
                        s_scanTerrain[FarManifest.TerrainId(zone.x, zone.y)] = data;
                    }
                    continue;
                }
                if (!s_pieceHashes.Contains(z.GetPrefab())) continue;
                Vector3 pos = z.GetPosition();
                Quaternion rot = z.GetRotation();
                // Stores raw rotation and position. Snow is a flag that is true only when the
                // stored snow value is above 0.25.
                var entry = new FarEntry
                {
                    Prefab = z.GetPrefab(), QX = rot.x, QY = rot.y, QZ = rot.z, QW = rot.w,
                    X = pos.x, Y = pos.y, Z = pos.z,
                    Snow = z.GetFloat(ZDOVars.s_snow, 0f) > 0.25f
                };
                // Scale is read only for prefabs that sync it: first the vector, then the single
                // scalar. A zero result means no scale, and Scaled stays false.
                if (s_syncScale.Contains(entry.Prefab))
                {
                    Vector3 scale = z.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                    if (scale == Vector3.zero)
                    {
                        float scalar = z.GetFloat(ZDOVars.s_scaleScalarHash, 0f);
                        if (scalar > 0f) scale = new Vector3(scalar, scalar, scalar);
                    }
                    if (scale != Vector3.zero)
                    {
                        entry.Scaled = true;
                        entry.SX = scale.x; entry.SY = scale.y; entry.SZ = scale.z;
                    }
                }
                // The area key comes from the horizontal x and z coordinates only.
                long area = FarManifest.AreaOf(pos.x, pos.z);
                if (!s_scanLists.TryGetValue(area, out List<FarEntry> list))
                    s_scanLists[area] = list = new List<FarEntry>();
                list.Add(entry);
            }
            // the objects are done: hash the lists on the pool and look at
            // the answer a few frames later
            if (s_hashing == null)
            {
                s_scanTicks += Stopwatch.GetTimestamp() - start;
                Dictionary<long, List<FarEntry>> lists = s_scanLists;
                Dictionary<long, byte[]> terrain = s_scanTerrain;
                var job = s_hashing = new HashJob();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Dictionary<long, uint> fresh = new Dictionary<long, uint>(lists.Count + terrain.Count);
                    try
                    {
                        foreach (KeyValuePair<long, List<FarEntry>> list in lists)
                            fresh[list.Key] = FarManifest.Hash(list.Key, list.Value);
                        foreach (KeyValuePair<long, byte[]> edit in terrain)
                            fresh[edit.Key] = FarManifest.HashBytes(edit.Value);
                    }
                    catch (Exception e)
                    {
                        job.Error = e;
                    }
                    // Result is set even after an error, but then the main thread throws it away.
                    job.Result = fresh;
                    job.Done = true;
                });
                return;
            }
            if (!s_hashing.Done) return;
            HashJob done = s_hashing;
            s_hashing = null;
            // A failed hash discards the scan and retries after RescanSeconds. The throw is caught
            // and logged by Tick.
            if (done.Error != null)
            {
                s_scan = null;
                s_scanLists = null;
                s_nextScan = Time.unscaledTime + RescanSeconds;
                throw done.Error;
            }
            var changed = new List<KeyValuePair<long, uint>>();
            Dictionary<long, uint> fresh2 = done.Result;
            // Changed lists areas that are new or have a different hash, plus vanished areas with
            // hash 0. For example, an old index {A:5, B:7} and a fresh index {A:5, C:9} give the
            // changes C:9 and B:0.
            if (s_scanned)
            {
                foreach (KeyValuePair<long, uint> area in fresh2)
                    if (!s_index.TryGetValue(area.Key, out uint old) || old != area.Value)
                        changed.Add(area);
                foreach (KeyValuePair<long, uint> area in s_index)
                    if (!fresh2.ContainsKey(area.Key)) changed.Add(new KeyValuePair<long, uint>(area.Key, 0));
            }
            int pieces = s_scanLists.Values.Sum(l => l.Count);
            s_index.Clear();
            // s_lists takes over the scan's own List objects rather than copies.
            foreach (var pair in fresh2) s_index[pair.Key] = pair.Value;
            s_lists.Clear();
            foreach (KeyValuePair<long, List<FarEntry>> list in s_scanLists)
                s_lists[list.Key] = list.Value;
            s_terrain.Clear();
            foreach (KeyValuePair<long, byte[]> edit in s_scanTerrain)
                s_terrain[edit.Key] = edit.Value;
            int terrainBytes = s_scanTerrain.Values.Sum(b => b.Length);
            string took = "scan of " + s_scan.Count + " objects: " + (s_scanTicks * Clock.TickMs).ToString("0.0") +
                " ms main thread over " + s_scanFrames + " frames, " +
                (Time.unscaledTime - s_scanStarted).ToString("0.00") + " s with the hashing";
            s_scan = null;
            s_scanLists = null;
            s_scanTerrain = null;
            s_nextScan = Time.unscaledTime + RescanSeconds;
            // The first finished scan sends the full index to every subscriber. Later scans send
            // only the Changed pairs, packed once and sent to each subscriber.
            if (!s_scanned)
            {
                s_scanned = true;
                Plugin.Log.LogInfo("far view on servers: " + pieces + " pieces in " + s_lists.Count +
                    " areas, terrain edits in " + s_terrain.Count + " zones (" + (terrainBytes / 1024) +
                    " KB); sending the index to " + s_subs.Count + " clients; " + took);
                foreach (long sub in s_subs) SendIndex(sub);
            }
            else if (changed.Count > 0)
            {
                // a pair of key and hash per area, preceded by the count
                var body = new MemoryStream();
                using (BinaryWriter writer = new BinaryWriter(body))
                {
                    writer.Write(changed.Count);
                    foreach (KeyValuePair<long, uint> area in changed)
                    {
                        writer.Write(area.Key);
                        writer.Write(area.Value);
                    }
                }
                byte[] bytes = Pack(body.ToArray());
                foreach (long sub in s_subs)
                {
                    var pkg = new ZPackage();
                    pkg.Write(bytes);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sub, Changed, pkg);
                }
                Plugin.Log.LogInfo("far view on servers: " + changed.Count + " areas changed; " + took);
            }
        }

        // client side

        internal static bool RemoteReady => s_remote != null;
        /// <summary>
        /// True once hello has been out for RescanSeconds without a usable index. A protocol
        /// mismatch leaves the client in the same state.
        /// </summary>
        internal static bool NoServerMod => s_remote == null && s_helloAt >= 0f && Time.unscaledTime - s_helloAt > RescanSeconds;

        static void ClientTick()
        {
            // Nothing happens, not even hello, until far view is on and a local player and world
            // exist.
            if (Plugin.FarOn == null || !Plugin.FarOn.Value || Player.m_localPlayer == null || ZNet.World == null)
                return;
            if (s_helloAt < 0f)
            {
                s_helloAt = Time.unscaledTime;
                var hello = new ZPackage();
                hello.Write(FarManifest.Protocol);
                ZRoutedRpc.instance.InvokeRoutedRPC(Hello, hello);
            }
            // Logged only once per session.
            if (NoServerMod && !s_told)
            {
                s_told = true;
                Plugin.Log.LogInfo("far view on servers: this server doesn't serve far view (no Valheim" +
                    " Enhanced Edition there)" + (Plugin.FarVisitedOn != null && Plugin.FarVisitedOn.Value ?
                    "; far copies of the bases you visit are kept" :
                    "; far view stays off ([Far builds] VisitedOnServers keeps copies of the bases you visit)"));
            }
            // No cells are requested until the index has arrived.
            if (s_remote == null) return;
            // a request whose reply went missing (the peer went away before
            // it arrived, or routed packets in both directions aren't
            // promised the same way) must not stop the stream: no reply
            // ever clears the flag, and then nothing is asked again
            if (s_inFlight && Time.unscaledTime - s_sentAt > 15f) s_inFlight = false;
            if (s_inFlight || Time.unscaledTime < s_nextWant) return;
            // Up to 24 areas are chosen by MergeRender, well under the server's cap of 64. At most
            // one request is sent per second and only one is open at a time.
            List<long> wanted = MergeRender.RemoteWanted(s_remote, 24);
            // When nothing is wanted, the client checks again one second later.
            if (wanted.Count == 0) { s_nextWant = Time.unscaledTime + 1f; return; }
            var pkg = new ZPackage();
            pkg.Write(wanted.Count);
            foreach (long area in wanted) pkg.Write(area);
            ZRoutedRpc.instance.InvokeRoutedRPC(Want, pkg);
            s_inFlight = true;
            s_sentAt = Time.unscaledTime;
            s_nextWant = Time.unscaledTime + 1f;
        }

        static void OnIndex(long sender, ZPackage pkg)
        {
            if (!ZNet.instance || ZNet.instance.IsServer()) return;
            // ReadIndex returns null for a different protocol, which leaves s_remote null.
            Dictionary<long, uint> manifest = FarManifest.ReadIndex(Unpack(pkg.ReadByteArray()));
            if (manifest == null)
            {
                Plugin.Log.LogInfo("far view on servers: the server's protocol differs: far view stays off here");
                return; // stays "no server mod": far view would add nothing here
            }
            // A non-null s_remote makes RemoteReady true, and requests start on the next
            // ClientTick.
            s_remote = manifest;
            Plugin.Log.LogInfo("far view on servers: the server serves far view (" + manifest.Count + " areas with pieces)");
            MergeRender.RemoteIndex(manifest);
        }

        static void OnCells(long sender, ZPackage pkg)
        {
            // Cells that arrive before the index are ignored.
            if (!ZNet.instance || ZNet.instance.IsServer() || s_remote == null) return;
            // Any reply clears the flag, even one to an older request.
            s_inFlight = false;
            using (BinaryReader all = new BinaryReader(new MemoryStream(Unpack(pkg.ReadByteArray()))))
            {
                int count = all.ReadInt32();
                // Copies everything after the count into a second stream, matching the raw cell
                // bytes that OnWant appended.
                using (BinaryReader r = new BinaryReader(new MemoryStream(all.ReadBytes(
                    (int)(all.BaseStream.Length - all.BaseStream.Position)))))
                for (int i = 0; i < count; i++)
                {
                    uint hash = r.ReadUInt32();
                    long area = r.ReadInt64();
                    // Hash 0 removes the key from s_remote, but the empty cell is still passed on
                    // so MergeRender can drop what it shows.
                    if (hash == 0)
                    {
                        s_remote.Remove(area);
                    }
                    else s_remote[area] = hash;
                    if (FarManifest.IsTerrain(area))
                    {
                        // A terrain cell carries its own length; 0 means the edit is gone.
                        int length = r.ReadInt32();
                        MergeRender.RemoteTerrain(area, hash, r.ReadBytes(length));
                    }
                    else MergeRender.RemoteArea(area, hash, FarManifest.ReadBody(r, area));
                }
            }
        }

        static void OnChanged(long sender, ZPackage pkg)
        {
            if (!ZNet.instance || ZNet.instance.IsServer() || s_remote == null) return;
            // Each pair is a key followed by a hash, in that order, the reverse of the
            // hash-then-key order inside cells.
            using (BinaryReader r = new BinaryReader(new MemoryStream(Unpack(pkg.ReadByteArray()))))
            {
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    long area = r.ReadInt64();
                    uint hash = r.ReadUInt32();
                    // Hash 0 means the area is gone; any other hash replaces the stored one, and
                    // MergeRender is told either way.
                    if (hash == 0) s_remote.Remove(area); else s_remote[area] = hash;
                    MergeRender.RemoteChanged(area, hash);
                }
            }
        }
    }
}
