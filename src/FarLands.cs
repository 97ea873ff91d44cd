/*
 * Links this mod to the FarLands plugin and defines the wire format of the far-piece manifest.
 * Look runs once and caches the plugin's config entries and two delegates bound by reflection.
 * Refresh turns those into drawing state, reach and tree range, recomputed at most every 0.25 s
 * and falling back to the plugin's settings whenever the delegates are missing or throw.
 * PatchBuildings rewrites the plugin's renderer visibility writes so both hiding layers share one
 * record, which CleanBuildingClaims prunes. FarManifest packs area and terrain ids, quantizes
 * positions and rotations, and hashes sorted piece lists so equal content yields equal bytes and
 * hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerfMod
{
    // Reads FarLands-LBI's live reach, so the frontier follows its settings
    // instead of our own copies of them. Without the plugin, our own settings
    // decide whether it is drawing.
    internal static class FarLandsLink
    {
        /// <summary>
        /// Key into Chainloader.PluginInfos, used by Look and PatchBuildings.
        /// </summary>
        internal const string Guid = "ru.ivest.farlands";

        /// <summary>
        /// s_looked makes Look run only once; s_present is set only when a live plugin instance was
        /// found; s_told limits the failure warning to one log line.
        /// </summary>
        private static bool s_looked, s_present, s_told;
        /// <summary>
        /// Bound to the static Active and Size getters; null when they weren't found or after Fail,
        /// which sends Refresh to the settings path.
        /// </summary>
        private static Func<bool> s_active;
        private static Func<float> s_size;
        /// <summary>
        /// Each entry stays null when TryGetEntry finds nothing; readers then use FloatOr's
        /// defaults, and a missing Enabled counts as on.
        /// </summary>
        private static ConfigEntry<bool> s_enabled, s_bEnabled;
        private static ConfigEntry<float> s_terrain, s_forest, s_bDistance, s_bHandoff;
        private static bool s_drawing;
        private static float s_reach, s_forestRange;
        /// <summary>
        /// Negative so that the first Refresh runs whatever the clock says.
        /// </summary>
        private static float s_next = -1f;
        // Logged on change: the frontier follows FarLands' settings, and a
        // line per change is how its effect gets checked against the flag.
        private static bool s_loggedDrawing;
        private static float s_loggedReach;

        private static void Look()
        {
            if (s_looked)
                return;
            s_looked = true;
            try
            {
                // Absent or not yet instantiated: s_present stays false, and because s_looked is
                // already set, this is not retried.
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
                    return;
                s_present = true;
                ConfigFile cfg = info.Instance.Config;
                cfg.TryGetEntry("General", "Enabled", out s_enabled);
                cfg.TryGetEntry("General", "TerrainDistance", out s_terrain);
                cfg.TryGetEntry("General", "ForestDistance", out s_forest);
                cfg.TryGetEntry("Buildings", "Enabled", out s_bEnabled);
                cfg.TryGetEntry("Buildings", "Distance", out s_bDistance);
                cfg.TryGetEntry("Buildings", "HandoffDistance", out s_bHandoff);
                // Looked up with throwOnError false, so a missing type leaves reach null and the
                // ?. chain leaves both getters null.
                Type reach = info.Instance.GetType().Assembly.GetType("FarLands.FarLandsReach", false);
                MethodInfo active = reach?.GetProperty("Active", BindingFlags.Static | BindingFlags.Public)?.GetGetMethod();
                MethodInfo size = reach?.GetProperty("Size", BindingFlags.Static | BindingFlags.Public)?.GetGetMethod();
                // Bound only as a pair, so whenever s_active exists Refresh can also call s_size.
                if (active != null && size != null)
                {
                    s_active = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), active);
                    s_size = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), size);
                }
                Plugin.Log.LogInfo($"far builds: FarLands {info.Metadata.Version} found ({(s_active != null ? "its live reach read" : "its settings only")}; " +
                    $"land {FloatOr(s_terrain, 4000f):0} m, trees {FloatOr(s_forest, 2500f):0} m; " +
                    (s_bEnabled == null ? "no far buildings of its own)" : $"its far buildings {(s_bEnabled.Value ? "on" : "off")}, to {FloatOr(s_bDistance, 2500f):0} m, from {FloatOr(s_bHandoff, 250f):0} m)"));
            }
            catch (Exception e)
            {
                // Covers, for example, CreateDelegate throwing when a getter's signature doesn't
                // match Func<bool> or Func<float>.
                Fail(e);
            }
        }

        /// <summary>
        /// Clearing both delegates makes every later Refresh decide from the Enabled setting; the
        /// warning is logged only the first time.
        /// </summary>
        private static void Fail(Exception e)
        {
            s_active = null;
            s_size = null;
            if (s_told)
                return;
            s_told = true;
            Plugin.Log.LogWarning($"far builds: FarLands could not be read ({e.Message}); going by its settings, or as if it were absent");
        }

        private static float FloatOr(ConfigEntry<float> e, float def) => e == null ? def : e.Value;

        private static void Refresh()
        {
            // Throttle on unscaled time: a call at t = 10.0 sets s_next to 10.25, so a call at
            // 10.1 returns the cached values.
            if (Time.unscaledTime < s_next && s_next >= 0f)
                return;
            s_next = Time.unscaledTime + 0.25f;
            Look();
            // Reset on every refresh, so an absent plugin reads as not drawing with zero reach and
            // zero tree range.
            s_drawing = false;
            s_reach = 0f;
            s_forestRange = 0f;
            if (!s_present)
                return;
            float terrain = FloatOr(s_terrain, 4000f);
            if (s_active != null)
            {
                try
                {
                    s_drawing = s_active();
                    // The live reach is half of Size: a Size of 8000 gives 4000 m. While not
                    // drawing, terrain keeps the setting but goes unused.
                    if (s_drawing)
                        terrain = s_size() * 0.5f;
                }
                catch (Exception e)
                {
                    Fail(e);
                    // After a throwing delegate, fall back to the Enabled setting, as in the
                    // no-delegate branch below.
                    s_drawing = s_enabled == null || s_enabled.Value;
                }
            }
            else
            {
                s_drawing = s_enabled == null || s_enabled.Value;
            }
            if (s_drawing)
            {
                // Trees can't reach past the land: with reach 2000 and ForestDistance 2500 the
                // tree range becomes 2000.
                s_reach = Mathf.Max(0f, terrain);
                s_forestRange = Mathf.Clamp(FloatOr(s_forest, 2500f), 0f, s_reach);
            }
            // Logs only when drawing flips or reach moves by more than 1 m, so the 0.25 s refresh
            // doesn't write a line each time.
            if (s_drawing != s_loggedDrawing || Mathf.Abs(s_reach - s_loggedReach) > 1f)
            {
                s_loggedDrawing = s_drawing;
                s_loggedReach = s_reach;
                Plugin.Log.LogInfo(s_drawing
                    ? $"far builds: FarLands drawing (land {s_reach:0} m, its trees {s_forestRange:0} m)"
                    : "far builds: FarLands not drawing");
            }
        }

        /// <summary>
        /// Present and BuildingsOn need only Look; the three middle properties go through Refresh
        /// and its throttle.
        /// </summary>
        internal static bool Present { get { Look(); return s_present; } }
        internal static bool Drawing { get { Refresh(); return s_drawing; } }
        internal static float Reach { get { Refresh(); return s_reach; } }
        internal static float ForestRange { get { Refresh(); return s_forestRange; } }
        internal static bool BuildingsOn { get { Look(); return s_present && s_bEnabled != null && s_bEnabled.Value; } }

        // FarLands' own far buildings and ours draw the same houses, so with
        // both on announce it once per world: in the log, in Valheim's console
        // and as a message on screen.
        internal const string BuildingsWarning = "FarLands far buildings are on: set [Buildings] Enabled = false in ru.ivest.farlands.cfg, or bases are drawn twice.";
        /// <summary>
        /// -1 so the first world warns; worlds are told apart by their uid.
        /// </summary>
        private static long s_warnedWorld = -1;

        internal static void WarnBuildings()
        {
            if (!BuildingsOn)
                return;
            // With no world, uid 0 stands in, so that case warns once as well.
            long uid = ZNet.World != null ? ZNet.World.m_uid : 0;
            if (uid == s_warnedWorld)
                return;
            s_warnedWorld = uid;
            Plugin.Log.LogWarning(BuildingsWarning);
            // The log line is already written above, so a failing console or HUD call loses only
            // the on-screen notice.
            try
            {
                Console.instance?.Print("Valheim Enhanced Edition: " + BuildingsWarning);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, BuildingsWarning, 0, null, false, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("far builds: the FarLands warning wasn't shown on screen: " + e.Message);
            }
        }

        // FarLands' piece hider: its renderer switches are patched so that its
        // far buildings and our merged buildings agree on what is hidden.
        private static readonly HashSet<Renderer> s_buildingHidden = new HashSet<Renderer>();
        private static bool s_buildingsPatched;

        internal static bool BuildingHidden(Renderer r) => s_buildingHidden.Contains(r);

        internal static void PatchBuildings(Harmony h)
        {
            Look();
            if (!s_present || s_buildingsPatched)
                return;
            // s_present means Look found this key, so the indexer succeeds.
            Type piece = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly.GetType("FarLands.PieceHider", false);
            if (piece == null)
                return;
            MethodInfo switchOff = AccessTools.DeclaredMethod(piece, "SwitchOff");
            MethodInfo restoreSome = AccessTools.DeclaredMethod(piece, "RestoreSome");
            // Thrown to the caller before anything is patched.
            if (switchOff == null || restoreSome == null)
                throw new MissingMethodException("FarLands' piece visibility methods changed");
            try
            {
                var tr = new HarmonyMethod(typeof(FarLandsLink), nameof(BuildingVisibility));
                h.Patch(switchOff, transpiler: tr);
                h.Patch(restoreSome, transpiler: tr);
                s_buildingsPatched = true;
                Plugin.Log.LogInfo("merged buildings: FarLands handoff connected; near merging works with its distant buildings");
            }
            catch
            {
                // Each patch applies on its own; the compiled piece assumes both
                // shapes, so a half visibility layer can't run.
                h.Unpatch(switchOff, HarmonyPatchType.Transpiler, h.Id);
                h.Unpatch(restoreSome, HarmonyPatchType.Transpiler, h.Id);
                throw;
            }
        }

        // Every renderer write in FarLands' two visibility paths asks us first.
        // SwitchOff gives back pieces it toggled off (its handoff band) or grew
        // (after a distance raise); RestoreSome writes only what it grew.
        private static IEnumerable<CodeInstruction> BuildingVisibility(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // Swaps each forceRenderingOff getter and setter call for a static method taking the
            // renderer as its first argument, so the evaluation stack stays as it was. The counts
            // check the expected shape; throwing here makes h.Patch fail, which PatchBuildings'
            // catch undoes.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            var readGetter = AccessTools.PropertyGetter(typeof(Renderer), "forceRenderingOff");
            var writeSetter = AccessTools.PropertySetter(typeof(Renderer), "forceRenderingOff");
            int reads = 0, writes = 0;
            foreach (var op in code)
            {
                if (op.Calls(readGetter))
                {
                    // A plain call replaces callvirt because the replacement is static.
                    op.opcode = System.Reflection.Emit.OpCodes.Call;
                    op.operand = AccessTools.Method(typeof(FarLandsLink), nameof(BeforeBuildingHide));
                    reads++;
                }
                else if (op.Calls(writeSetter))
                {
                    op.opcode = System.Reflection.Emit.OpCodes.Call;
                    op.operand = AccessTools.Method(typeof(FarLandsLink), nameof(SetBuildingHidden));
                    writes++;
                }
            }
            // Exactly one write in each method, and one read only in SwitchOff.
            if (writes != 1 || reads != (__originalMethod.Name == "SwitchOff" ? 1 : 0))
                throw new InvalidOperationException("FarLands' " + __originalMethod.Name + " visibility operations changed");
            return code;
        }

        private static bool BeforeBuildingHide(Renderer r)
        {
            // Lets the merge layer yield this renderer before FarLands reads its current flag.
            MergeRender.YieldToFarLands(r);
            return r.forceRenderingOff;
        }

        private static void SetBuildingHidden(Renderer r, bool hidden)
        {
            // Records FarLands' own claim, apart from the merge layer's.
            if (hidden)
                s_buildingHidden.Add(r);
            else
                s_buildingHidden.Remove(r);
            // The renderer stays off while either layer hides it, so FarLands un-hiding doesn't
            // reveal a renderer the merge layer still hides.
            r.forceRenderingOff = hidden || MergeRender.HidesRenderer(r);
        }

        // FarLands only gives claims back on a position change; one held when a
        // grid is dropped would keep the renderer off for good.
        internal static void CleanBuildingClaims()
        {
            // Nothing to clean when the transpilers aren't in place or no claims are held.
            if (!s_buildingsPatched || s_buildingHidden.Count == 0)
                return;
            // With no scene, every held renderer belongs to a world that is gone, so all claims
            // are dropped.
            if (ZNetScene.instance == null)
            {
                s_buildingHidden.Clear();
                return;
            }
            // Every 5 s, drop claims whose renderer was destroyed; Unity's == null is true for
            // destroyed objects.
            if (Time.unscaledTime < s_nextClaimClean)
                return;
            s_nextClaimClean = Time.unscaledTime + 5f;
            s_buildingHidden.RemoveWhere(r => r == null);
        }

        /// <summary>
        /// Zero, so the first cleanup with claims runs at once.
        /// </summary>
        private static float s_nextClaimClean;
    }

    // Wire format of the far-piece manifest: per-area piece lists and an
    // index of their content hashes.
    internal static class FarManifest
    {
        /// <summary>
        /// Written first by WriteIndex; ReadIndex returns null for any other value.
        /// </summary>
        internal const int Protocol = 1;
        // Pieces are grouped by 64 m area.
        internal const float Area = 64f;
        // Valheim's zone size.
        internal const float Zone = 64f;
        /// <summary>
        /// Only the top 16 bits are set, which IsTerrain compares against.
        /// </summary>
        private const long TerrainMark = 0x7E57000000000000L;

        // Area ids: floor(x / 64) packed into the top half, floor(z / 64) into
        // the bottom.
        internal static long AreaOf(float x, float z)
        {
            // The uint cast stops z's sign from filling the top half. Example: x = -10, z = 130
            // gives areas -1 and 2, so id = 0xFFFFFFFF00000002.
            return ((long)(int)Math.Floor(x / Area)) << 32 | (uint)(int)Math.Floor(z / Area);
        }

        /// <summary>
        /// Each zone coordinate is cut to 16 bits (-32768..32767), x in bits 16..31 and z in bits
        /// 0..15.
        /// </summary>
        internal static long TerrainId(int zoneX, int zoneZ) =>
            TerrainMark | ((long)(ushort)(short)zoneX << 16) | (ushort)(short)zoneZ;

        internal static bool IsTerrain(long id) => (id & unchecked((long)0xFFFF000000000000)) == TerrainMark;

        internal static void TerrainZone(long id, out int zoneX, out int zoneZ)
        {
            // Going back through short restores the sign: a stored 0xFFFD gives -3.
            zoneX = (short)(ushort)(id >> 16);
            zoneZ = (short)(ushort)id;
        }

        // The origin is the zone's lower corner.
        internal static void TerrainOrigin(long id, out float x, out float z)
        {
            TerrainZone(id, out int zx, out int zz);
            // Zone centers sit at multiples of 64, so the corner is center minus 32: zone 2 starts
            // at 96.
            x = zx * Zone - Zone * 0.5f;
            z = zz * Zone - Zone * 0.5f;
        }

        // FNV-1a, 32 bits; never zero.
        internal static uint HashBytes(byte[] b)
        {
            // FNV-1a offset basis and prime; a zero result is mapped to 1.
            uint h = 2166136261u;
            foreach (byte x in b)
            {
                h ^= x;
                h *= 16777619u;
            }
            return h == 0 ? 1u : h;
        }

        internal static void OriginOf(long id, out float x, out float z)
        {
            // Inverse of AreaOf: the lower half goes through uint then int to regain its sign, so
            // 0xFFFFFFFF00000002 gives x = -64, z = 128.
            x = (int)(id >> 32) * Area;
            z = (int)(uint)id * Area;
        }

        /// <summary>
        /// Offset within the 64 m area scaled to 0..65535 and clamped, about 0.98 mm per step; the
        /// area's midpoint rounds to 32768.
        /// </summary>
        private static ushort Local(float v, float origin) =>
            (ushort)Math.Max(0, Math.Min(65535, (int)Math.Round((v - origin) / Area * 65535f)));

        private static float Unlocal(ushort v, float origin) => origin + v * (Area / 65535f);

        /// <summary>
        /// Scales a quaternion component to ±127 with clamping: 0.7071 becomes 90.
        /// </summary>
        private static sbyte Q(float v) => (sbyte)Math.Max(-127, Math.Min(127, (int)Math.Round(v * 127f)));

        // The transform every client applies after decoding: positions snap to
        // the ~1 mm grid and rotations to 1/127 steps, renormalized. Two
        // clients given the same bytes draw the same pieces.
        internal static FarEntry Quantize(long id, FarEntry e)
        {
            // Runs the same encode and decode as Write and ReadBody, so the sender holds exactly
            // what clients decode.
            OriginOf(id, out float ox, out float oz);
            FarEntry r = e;
            r.X = Unlocal(Local(e.X, ox), ox);
            r.Z = Unlocal(Local(e.Z, oz), oz);
            // Rounding breaks unit length, so the rotation is renormalized; all components
            // rounding to zero fall back to identity.
            float qx = Q(e.QX), qy = Q(e.QY), qz = Q(e.QZ), qw = Q(e.QW);
            float m = (float)Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            if (m < 1e-6f)
            {
                qw = 1;
                m = 1;
            }
            r.QX = qx / m;
            r.QY = qy / m;
            r.QZ = qz / m;
            r.QW = qw / m;
            return r;
        }

        internal static void Write(BinaryWriter w, long id, List<FarEntry> list)
        {
            OriginOf(id, out float ox, out float oz);
            // Record: id, count, then per piece prefab int32, x and z as ushort, y as float, four
            // sbytes, a flag byte and optional scale.
            w.Write(id);
            w.Write(list.Count);
            foreach (FarEntry e in list)
            {
                w.Write(e.Prefab);
                w.Write(Local(e.X, ox));
                w.Write(Local(e.Z, oz));
                w.Write(e.Y);
                w.Write(Q(e.QX));
                w.Write(Q(e.QY));
                w.Write(Q(e.QZ));
                w.Write(Q(e.QW));
                // Bit 0 marks scaled and bit 1 snow; the three scale floats follow only when
                // scaled.
                w.Write((byte)((e.Scaled ? 1 : 0) | (e.Snow ? 2 : 0)));
                if (e.Scaled)
                {
                    w.Write(e.SX);
                    w.Write(e.SY);
                    w.Write(e.SZ);
                }
            }
        }

        internal static List<FarEntry> Read(BinaryReader r, out long id)
        {
            id = r.ReadInt64();
            return ReadBody(r, id);
        }

        internal static List<FarEntry> ReadBody(BinaryReader r, long id)
        {
            // Bounded before the list is allocated, so a corrupt count fails here.
            int n = r.ReadInt32();
            if (n < 0 || n > 1000000)
                throw new InvalidDataException("bad piece count " + n);
            OriginOf(id, out float ox, out float oz);
            var list = new List<FarEntry>(n);
            for (int i = 0; i < n; i++)
            {
                // Fields are read in exactly Write's order.
                var e = new FarEntry { Prefab = r.ReadInt32() };
                e.X = Unlocal(r.ReadUInt16(), ox);
                e.Z = Unlocal(r.ReadUInt16(), oz);
                e.Y = r.ReadSingle();
                float qx = r.ReadSByte(), qy = r.ReadSByte(), qz = r.ReadSByte(), qw = r.ReadSByte();
                float m = (float)Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
                if (m < 1e-6f)
                {
                    qw = 1;
                    m = 1;
                }
                e.QX = qx / m;
                e.QY = qy / m;
                e.QZ = qz / m;
                e.QW = qw / m;
                byte flags = r.ReadByte();
                e.Scaled = (flags & 1) != 0;
                e.Snow = (flags & 2) != 0;
                if (e.Scaled)
                {
                    e.SX = r.ReadSingle();
                    e.SY = r.ReadSingle();
                    e.SZ = r.ReadSingle();
                }
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Hashes the sorted list, so the same pieces in any order give the same bytes and hash,
        /// using the same FNV-1a as HashBytes.
        /// </summary>
        internal static uint Hash(long id, List<FarEntry> list)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
                Write(w, id, Sorted(list));
            byte[] b = ms.ToArray();
            uint h = 2166136261u;
            foreach (byte x in b)
            {
                h ^= x;
                h *= 16777619u;
            }
            return h == 0 ? 1u : h;
        }

        /// <summary>
        /// Sorted by prefab, then X, Z and Y on a copy, leaving the caller's list untouched.
        /// </summary>
        internal static List<FarEntry> Sorted(List<FarEntry> list)
        {
            var s = new List<FarEntry>(list);
            s.Sort((a, b) =>
            {
                int c = a.Prefab.CompareTo(b.Prefab);
                if (c != 0)
                    return c;
                c = a.X.CompareTo(b.X);
                if (c != 0)
                    return c;
                c = a.Z.CompareTo(b.Z);
                if (c != 0)
                    return c;
                return a.Y.CompareTo(b.Y);
            });
            return s;
        }

        /// <summary>
        /// Layout: protocol, count, then a key and hash pair per area in the dictionary's
        /// enumeration order.
        /// </summary>
        internal static byte[] WriteIndex(Dictionary<long, uint> index)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Protocol);
                w.Write(index.Count);
                foreach (KeyValuePair<long, uint> kv in index)
                {
                    w.Write(kv.Key);
                    w.Write(kv.Value);
                }
            }
            return ms.ToArray();
        }

        internal static Dictionary<long, uint> ReadIndex(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                if (r.ReadInt32() != Protocol)
                    return null;
                // Bounded before allocating; a repeated key just overwrites its earlier hash
                // through the indexer.
                int n = r.ReadInt32();
                if (n < 0 || n > 10000000)
                    throw new InvalidDataException("bad index size " + n);
                var index = new Dictionary<long, uint>(n);
                for (int i = 0; i < n; i++)
                    index[r.ReadInt64()] = r.ReadUInt32();
                return index;
            }
        }
    }
}
