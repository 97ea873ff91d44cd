/*
 * Sets up the plugin: the settings are bound, each value is copied into the static fields of
 * MergeRender, and SettingChanged handlers keep them in step and rebuild when a change alters what
 * is built. Each feature's Harmony patches go in through Install, so one that fails is logged and
 * the rest still load. Drawing-only features are left out when there is no graphics device. Update
 * drives the per-frame ticks, the debug view key, and turning merging on or off. The smaller
 * classes give a tick-to-millisecond factor, read another plugin's settings by key name, and raise
 * the terrain builder's cache of finished builds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PerfMod
{
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// No graphics: batch mode or a Null graphics device. This decides which features are
        /// installed and updated.
        /// </summary>
        internal static readonly bool Headless =
            Application.isBatchMode || SystemInfo.graphicsDeviceType
                                     == UnityEngine.Rendering.GraphicsDeviceType.Null;
        public const string ModName = "Valheim Enhanced Edition";
        public const string Guid = "com.example.valheimenhancededition";
        public const string Version = "1.1.1";
        /// <summary>
        /// Names the settings file that Awake may copy in as this plugin's own.
        /// </summary>
        private const string OldGuid = "com.example.perfmod";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        // Far builds: the merged buildings, drawn way out
        internal static ConfigEntry<bool> FarOn;        // EXPERIMENTAL: farther than the game's view
        internal static ConfigEntry<bool> FarWorldOn;
        internal static ConfigEntry<bool> FarTerrainOn;    // the ground under far builds, too
        internal static ConfigEntry<bool> FarFoliageOn;    // trees and big rocks at that range, too
        internal static ConfigEntry<bool> FarServeOn;      // host side: send records to clients
        internal static ConfigEntry<bool> FarVisitedOn;    // client side: record what loads
        internal static ConfigEntry<float> FarDistanceCfg; internal static ConfigEntry<MergeRender.FarPreset> FarPresetCfg; internal static ConfigEntry<bool> FarMemoryLog;
        internal static ConfigEntry<MergeRender.FarSimplifier> FarSimplifierCfg;
        internal static ConfigEntry<KeyboardShortcut> VizKey;

        // Merged buildings
        internal static ConfigEntry<bool> MergeOn;
        internal static ConfigEntry<bool> CreateSkipOn;
        internal static ConfigEntry<bool> WaterMatOn;
        internal static ConfigEntry<bool> FloatersOn;
        internal static ConfigEntry<bool> ZoneUnloadOn;
        internal static ConfigEntry<bool> TerrainCacheOn;
        internal static ConfigEntry<float> MergeBudgetMs;
        internal static ConfigEntry<float> LoadingBudgetMs;
        internal static ConfigEntry<int> MergeCellSize;
        internal static ConfigEntry<MergeRender.IndexWrites> MergeIndexWrites;
        internal static ConfigEntry<string> LastTune;
        static bool? s_otherMerge;
        internal static string OtherMerge;

        /// <summary>
        /// The copy of old settings must come before any Bind, so the bound entries read the copied
        /// values. MergeRender's fields are set from the settings before its patches are installed.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            // The old mod's settings move into this mod's file, once, when it has none of its own.
            try
            {
                string old = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, OldGuid + ".cfg");
                // Copies only when this plugin has no settings file yet, so a later start never
                // overwrites current settings.
                if (!System.IO.File.Exists(Config.ConfigFilePath) && System.IO.File.Exists(old))
                {
                    System.IO.File.Copy(old, Config.ConfigFilePath);
                    // Reloads so the already-open ConfigFile sees the copied contents.
                    Config.Reload();
                    Log.LogInfo("settings carried over from " + OldGuid + ".cfg");
                }
            }
            catch (Exception e) { Log.LogWarning("old settings not carried over: " + e.Message); }

            MergeOn = Config.Bind("Merged buildings", "Enabled", true,
                "Draw the plain pieces of your buildings as one mesh per material per area (CellSize), instead of one object per piece.");
            MergeBudgetMs = Config.Bind("Merged buildings", "FrameBudgetMs", 2f,
                "Most time a frame may spend building the merged meshes (milliseconds).");
            FarOn = Config.Bind("Far builds", "Enabled", false,
                "EXPERIMENTAL, single player and host only: keep a simplified copy of your merged " +
                "buildings on disk and draw it beyond the distance where the game unloads the real pieces, " +
                "so bases stay in view from far away. Changes what you see at a distance, so it is off by " +
                "default. Needs merged buildings on.");
            FarWorldOn = Config.Bind("Far builds", "WholeWorld", true,
                "Single player / host: also build far copies of builds you haven't visited this session, " +
                "from the world's saved records (nearest first, within Distance).");
            FarTerrainOn = Config.Bind("Far builds", "TerrainEdits", true,
                "Single player / host: show flattened, raised, dug and paved ground in the game's distant " +
                "terrain too (it normally shows the untouched ground there). Left to RenderHeim's far " +
                "terrain when that is installed.");
            FarFoliageOn = Config.Bind("Far builds", "Foliage", true,
                "Single player / host: also show trees and big rocks beyond the game's range (from the " +
                "world's saved objects, in areas that have been generated), wind sway held still.");
            FarDistanceCfg = Config.Bind("Far builds", "Distance", 2000f,
                "How far away (metres) the far copies are drawn.");
            FarServeOn = Config.Bind("Far builds", "ServeClients", true,
                "On a server (dedicated or hosting): send the piece lists of distant bases to players " +
                "who have this mod with far view on, so far view works for them too. Costs a scan of the " +
                "world's pieces every 20 s while someone uses it, and a little bandwidth.");
            FarVisitedOn = Config.Bind("Far builds", "VisitedOnServers", false,
                "Playing on a server without this mod: keep far copies of the bases you pass, and draw " +
                "those (bases you never came near can't be shown). With the mod on the server, far view " +
                "gets every base from it instead.");
            // Copies the value now and again on each change, because MergeRender reads its own
            // static field, not the entry.
            MergeRender.FarDistance = FarDistanceCfg.Value;
            FarDistanceCfg.SettingChanged += delegate { MergeRender.FarDistance = FarDistanceCfg.Value; };
            FarMemoryLog = Config.Bind("Far builds", "LogMemory", false,
                "Write where far view's graphics memory goes to the log every 10 s (a short hitch each " +
                "time on a big world). For diagnosing only.");
            FarPresetCfg = Config.Bind("Far builds", "Preset", MergeRender.FarPreset.Auto,
                "How much far view takes on. Auto picks by the PC (graphics card memory, processor " +
                "threads, free memory; the choice is in the log). Low: builds out to 1.5 km, coarse " +
                "beyond 600 m, 1 cell and 2 chunk builders, far meshes up to 512 MB of what the graphics " +
                "card has free. Medium: 3 km, coarse beyond 1 km, up to 1.5 GB. High: full reach (with " +
                "FarLands up to 6 km), coarse beyond 1.5 km, up to 6 GB. The reach cap applies only " +
                "while Distance is left at its default.");
            // Presets depend on the graphics card, so a headless run never applies them, neither
            // at start nor on change.
            if (!Headless) MergeRender.ApplyPreset(FarPresetCfg.Value);
            FarPresetCfg.SettingChanged += delegate { if (!Headless) MergeRender.ApplyPreset(FarPresetCfg.Value); };
            FarSimplifierCfg = Config.Bind("Far builds", "Simplifier", MergeRender.FarSimplifier.Quadric,
                "How the distant levels of far chunks are simplified. Quadric (default): edges collapsed " +
                "by their error, under 3/4 of a pixel where each level is drawn (far fewer triangles and " +
                "less graphics memory for the same look; a new chunk shows a quick Cluster copy first and " +
                "is refined in the background, at low priority). Cluster: vertices snapped to a grid (as " +
                "in 1.0.1). Chunks are built again on a change; also 'perf simplifier cluster|quadric'.");
            MergeRender.UseQuadric = FarSimplifierCfg.Value == MergeRender.FarSimplifier.Quadric;
            VizKey = Config.Bind("Debug views", "CycleKey", KeyboardShortcut.Empty,
                "A key that steps through the colour views of what the mod draws (pieces, merged cells, " +
                "far view tiers, far view detail levels, far trees; then off), with a legend on screen. " +
                "Unset by default; F7 is free in the vanilla game. The same views from the console: perf viz pieces|cells|far|lod|foliage|off.");
            // Switching simplifier changes how far chunks are built, so all far chunks are built
            // again.
            FarSimplifierCfg.SettingChanged += delegate
            {
                MergeRender.UseQuadric = FarSimplifierCfg.Value == MergeRender.FarSimplifier.Quadric;
                MergeRender.RebuildChunks();
            };
            LoadingBudgetMs = Config.Bind("Merged buildings", "LoadingBudgetMs", 8f,
                "Most time a frame may spend on them while the loading screen is fully up (teleports, " +
                "portals), so the destination is merged by the time it shows. Set it to FrameBudgetMs " +
                "or lower to turn this off.");
            MergeCellSize = Config.Bind("Merged buildings", "CellSize", 32,
                new ConfigDescription(
                    "Size of the square areas merged into one mesh (metres): bigger means fewer draw " +
                    "calls but more drawn off-screen.",
                    new AcceptableValueList<int>(16, 32, 64)));
            MergeIndexWrites = Config.Bind("Merged buildings", "IndexWrites", MergeRender.IndexWrites.Full,
                "How a piece is taken out of its merged mesh for a moment (hover highlight, destroyed, " +
                "damaged) without rebuilding the area. Full (default): the area's whole index list is " +
                "sent to the graphics card again, which every card and driver takes. Partial: only the " +
                "piece's part is sent (as up to 1.1.0; on some older cards a neighbouring piece goes " +
                "missing for about a second). Rebuild: the area is rebuilt instead (slowest).");
            LastTune = Config.Bind("Tune", "LastResult", "", "What 'perf tune' found and chose last " +
                "(written by the command).");
            CreateSkipOn = Config.Bind("Object streaming", "SkipIdleChecks", true,
                "Skip the 30-per-second check for objects to create or remove when nothing it looks at " +
                "has changed.");
            WaterMatOn = Config.Bind("Water", "CacheMaterials", true,
                "Update each water surface's animation time without asking Unity for its material every frame.");
            FloatersOn = Config.Bind("Water", "FastFloaters", true,
                "Work out the water height under floating things (boats, items, swimmers) with the " +
                "wind and the water volume's size looked up once per frame instead of once per object. " +
                "The heights are exactly the game's.");
            ZoneUnloadOn = Config.Bind("Zones", "FastUnloadCheck", true,
                "Find out whether a zone still holds objects by zone, not by asking every object where it is.");
            TerrainCacheOn = Config.Bind("Terrain", "BiggerBuildCache", true,
                "Keep more finished terrain builds, so a zone's terrain isn't thrown away just before " +
                "it's needed (multi-second stalls).");
            // Same pattern as above: a static copy that each SettingChanged handler keeps up to
            // date.
            MergeRender.FrameBudgetMs = MergeBudgetMs.Value;
            MergeBudgetMs.SettingChanged += delegate { MergeRender.FrameBudgetMs = MergeBudgetMs.Value; };
            MergeRender.LoadingBudgetMs = LoadingBudgetMs.Value;
            LoadingBudgetMs.SettingChanged += delegate { MergeRender.LoadingBudgetMs = LoadingBudgetMs.Value; };
            MergeRender.IndexWriteMode = MergeIndexWrites.Value;
            MergeIndexWrites.SettingChanged += delegate
            {
                MergeRender.IndexWriteMode = MergeIndexWrites.Value;
                MergeRender.RebuildAll();    // changes how the grouping is drawn, not what is drawn
            };
            MergeRender.CellSize = MergeCellSize.Value;
            // When the field already holds the new value, nothing is rebuilt. This covers writes
            // to the entry made after MergeRender.CellSize was set.
            MergeCellSize.SettingChanged += delegate
            {
                if (MergeRender.CellSize == MergeCellSize.Value) return;   // our own write
                MergeRender.CellSize = MergeCellSize.Value;
                MergeRender.RebuildAll();    // the cells are rebuilt with the new size
            };

            // The Harmony id is the plugin Guid, as in Start.
            var h = new Harmony(Guid);
            // Merging is the only install skipped here; water, far terrain and the FPS readout are
            // skipped below the same way.
            if (Headless)
                Log.LogInfo("no graphics (a dedicated server): merged buildings and water materials " +
                            "are drawing-only and stay off; object streaming, zone unload and terrain " +
                            "cache work as usual");
            else
                Install(h, "merged buildings", () => MergeRender.Patch(h));
            Install(h, "object streaming", () => CreateDestroySkip.Patch(h));
            if (!Headless) Install(h, "water", () => WaterMat.Patch(h));
            Install(h, "floaters", () => Floaters.Patch(h));
            if (!Headless) Install(h, "far terrain", () => FarTerrain.Patch(h));
            if (!Headless) gameObject.AddComponent<FpsReadout>();
            Install(h, "zones", () => ZoneUnload.Patch(h));
            Install(h, "terrain", () => TerrainCache.Patch(h));
            Install(h, "console commands", () => Tune.Patch(h));
        }

        /// <summary>
        /// Runs one feature's patching and logs any exception as that feature not installed, so
        /// later features still go in.
        /// </summary>
        void Install(Harmony h, string what, System.Action patch)
        {
            try { patch(); }
            catch (Exception e) { Log.LogError(what + ": not installed: " + e); }
        }

        /// <summary>
        /// The building handoff to another plugin is patched in Start, not in Awake, and never
        /// without graphics.
        /// </summary>
        void Start()
        {
            if (Headless) return;
            var h = new Harmony(Guid);
            Install(h, "FarLands building handoff", () => FarLandsLink.PatchBuildings(h));
        }

        /// <summary>
        /// Worked out once and cached in s_otherMerge. The first call logs the warning, and every
        /// later call returns the cached answer.
        /// </summary>
        static bool OtherMergeMod()
        {
            if (s_otherMerge.HasValue) return s_otherMerge.Value;
            var mods = Chainloader.PluginInfos;
            if (mods.ContainsKey("com.pup.instancecombiner.safe")) OtherMerge = "PUP FPS";
            foreach (var m in mods)
                if (m.Key.StartsWith("com.Skarif.ValheimPerformanceOverhaul")) OtherMerge = "Valheim Performance Overhaul";
            PluginInfo bo;
            // This plugin counts only while its renderer batching setting is on, as read at the
            // first call.
            if (mods.TryGetValue("valheim.buildpieceprofiler", out bo) && bo.Instance != null
                && bo.Instance.Config.TryGetEntry<bool>("Renderer Batching", "EnableRendererBatching", out var batch)
                && batch.Value)
                OtherMerge = "Valheim Build Optimization (renderer batching)";
            if (OtherMerge != null)
                Log.LogWarning(OtherMerge + " is installed and merges building pieces too: " + ModName +
                               "'s merged buildings stand down (its other features stay on)");
            // Kept for later calls, including when the answer is false.
            s_otherMerge = OtherMerge != null;
            return s_otherMerge.Value;
        }

        /// <summary>
        /// Network and zone-unload ticks run even without graphics; everything after the early
        /// return is drawing only.
        /// </summary>
        void Update()
        {
            // Runs every frame before the graphics check.
            FarNet.Tick();
            ZoneUnload.Tick();
            if (Headless) return;
            FarLandsLink.CleanBuildingClaims();
            // The key is ignored while no scene is loaded, while the console is open, or while
            // chat has focus.
            if (VizKey.Value.MainKey != KeyCode.None && VizKey.Value.IsDown()
                && ZNetScene.instance != null && !Console.IsVisible()
                && (Chat.instance == null || !Chat.instance.HasFocus()))
            {
                // Only the text before the first '(' goes on screen; the whole text goes to the
                // log.
                string mode = MergeRender.CycleViz();
                Log.LogInfo(mode);
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                        mode.Split('(')[0].Trim(), 0, null, false, true);
            }
            // SetActive is called only when the wanted state differs. Merging needs its setting, a
            // loaded scene, and no other merging plugin.
            bool want = MergeOn.Value && ZNetScene.instance != null && !OtherMergeMod();
            if (want != MergeRender.Active) MergeRender.SetActive(want);
        }
    }

    static class Clock
    {
        /// <summary>
        /// Milliseconds per Stopwatch tick: at 10 MHz this is 0.0001, so ticks times TickMs gives
        /// milliseconds.
        /// </summary>
        internal static readonly double TickMs = 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Reads another plugin's settings by their display key names, lazily, once, and gives defaults
    /// when that plugin or an entry is missing.
    /// </summary>
    internal static class RenderHeimLink
    {
        static bool s_looked;
        static ConfigEntryBase s_enabled, s_fog, s_extend, s_far, s_tree, s_rock;
        static void Look()
        {
            // Set before the lookup, so a missing plugin is searched for only once and the
            // properties in the log line below do not look again.
            if (s_looked) return;
            s_looked = true;
            // Keyed by that plugin's id; without a loaded instance, all entries stay null.
            if (!Chainloader.PluginInfos.TryGetValue("com.renderheim", out var info) || info.Instance == null) return;
            foreach (var kv in info.Instance.Config)
                switch (kv.Key.Key)
                {
                    case "Enable LOD": s_enabled = kv.Value; break;
                    case "Fog Density Multiplier": s_fog = kv.Value; break;
                    case "Extend Camera Far Plane": s_extend = kv.Value; break;
                    case "Camera Far Plane Distance": s_far = kv.Value; break;
                    case "Tree Max Distance (m)": s_tree = kv.Value; break;
                    case "Rock Max Distance (m)": s_rock = kv.Value; break;
                }
            // Logs the values as read through the properties, so defaults show where entries were
            // missing.
            Plugin.Log.LogInfo(string.Format("far builds: RenderHeim found (fog x{0:0.##}, far plane {1:0} m, its trees and rocks to {2:0} m)",
                FogMultiplier, FarPlane, VegetationRange));
        }
        /// <summary>
        /// A null entry, or a value that can't be converted, gives the default.
        /// </summary>
        static float FloatOr(ConfigEntryBase e, float def)
        { try { return e != null ? Convert.ToSingle(e.BoxedValue) : def; } catch { return def; } }
        static bool BoolOr(ConfigEntryBase e, bool def)
        { try { return e != null ? Convert.ToBoolean(e.BoxedValue) : def; } catch { return def; } }
        /// <summary>
        /// Counts as present if either the enable or the fog entry was found.
        /// </summary>
        internal static bool Present { get { Look(); return s_fog != null || s_enabled != null; } }
        /// <summary>
        /// A missing enable entry counts as enabled.
        /// </summary>
        internal static bool Active { get { return Present && BoolOr(s_enabled, true); } }
        /// <summary>
        /// A negative fog multiplier is read as 0; without the plugin it is 1.
        /// </summary>
        internal static float FogMultiplier { get { return Present ? Math.Max(0f, FloatOr(s_fog, 1f)) : 1f; } }
        /// Where RenderHeim's camera far plane is, when it extends it; 0 otherwise.
        internal static float FarPlane { get { return Present && BoolOr(s_extend, false) ? FloatOr(s_far, 0f) : 0f; } }
        /// How far RenderHeim's trees and rocks go (their own limits; 0 off).
        internal static float VegetationRange { get { return !Active ? 0f : Math.Max(FloatOr(s_tree, 0f), FloatOr(s_rock, 0f)); } }
    }

    /// <summary>
    /// Keeps more finished terrain builds, so a zone's terrain isn't thrown away just before
    /// it is needed. The builder thread caps its set of finished builds at 16; with the
    /// setting on, that cap becomes Cap.
    /// </summary>
    internal static class TerrainCache
    {
        /// <summary>
        /// The larger cap on finished builds, used when BiggerBuildCache is on.
        /// </summary>
        internal const int Cap = 128;
        static FieldInfo s_lock, s_toBuild, s_ready;
        static MethodInfo s_isEqual, s_request;
        static Type s_buildDataType;

        /// <summary>
        /// Finds the builder's private members by name for the prefix, which reaches them by
        /// reflection. It then patches the build thread through a transpiler and replaces the
        /// synchronous request with a prefix.
        /// </summary>
        internal static void Patch(Harmony h)
        {
            var hb = typeof(HeightmapBuilder);
            s_lock = AccessTools.Field(hb, "m_lock");
            s_toBuild = AccessTools.Field(hb, "m_toBuild");
            s_ready = AccessTools.Field(hb, "m_ready");
            s_buildDataType = AccessTools.Inner(hb, "HMBuildData");
            s_isEqual = AccessTools.Method(s_buildDataType, "IsEqual");
            s_request = AccessTools.Method(hb, "RequestTerrain");
            // An instance already made means its build thread is running, so this session keeps
            // the old cap; this is only logged.
            if (AccessTools.Field(hb, "m_instance").GetValue(null) != null)
                Plugin.Log.LogWarning("terrain: the builder thread was already running; its cache size can't change in this session");
            h.Patch(AccessTools.Method(hb, "BuildThread"),
                transpiler: new HarmonyMethod(typeof(TerrainCache), "CapTranspiler"));
            h.Patch(AccessTools.Method(hb, "RequestTerrainSync"),
                prefix: new HarmonyMethod(typeof(TerrainCache), "SyncPrefix"));
        }
        /// <summary>
        /// The patched build thread calls this in place of 16, so turning the setting off brings
        /// back 16 for later checks.
        /// </summary>
        public static int ReadyCap() { return Plugin.TerrainCacheOn.Value ? Cap : 16; }

        /// <summary>
        /// Replaces each 16 pushed as a short or full int constant with a call to ReadyCap. Moving
        /// the labels keeps branches that targeted the constant landing on the call.
        /// </summary>
        static IEnumerable<CodeInstruction> CapTranspiler(IEnumerable<CodeInstruction> code)
        {
            int n = 0;
            foreach (var c in code)
            {
                if ((c.opcode == OpCodes.Ldc_I4_S || c.opcode == OpCodes.Ldc_I4) && Convert.ToInt32(c.operand) == 16)
                {
                    n++;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(TerrainCache), "ReadyCap")).MoveLabelsFrom(c);
                    continue;
                }
                yield return c;
            }
            // BuildThread is expected to hold exactly one 16: the size cap on m_ready.
            // Any other count means an update changed it.
            if (n != 1) Plugin.Log.LogWarning("terrain: expected one 16 in BuildThread, replaced " + n);
        }

        // A drop-in for RequestTerrainSync: unless a ready build matches, move the match to the
        // front of the queue or add one; then wait for the build, reading m_ready through the
        // ready cap above instead of a literal 16.
        static bool SyncPrefix(HeightmapBuilder __instance, Vector3 center, int width, float scale,
                               bool distantLod, WorldGenerator worldGen, ref object __result)
        {
            if (!Plugin.TerrainCacheOn.Value) return true;
            // Centre, width, scale, distant LOD and world generator, in this order. The same array
            // goes to IsEqual, to the build data constructor and to RequestTerrain.
            var args = new object[] { center, width, scale, distantLod, worldGen };
            object r;
            // Holds the builder's own lock while reading m_ready and changing m_toBuild.
            lock (s_lock.GetValue(__instance))
            {
                bool ready = false;
                foreach (var d in (IList)s_ready.GetValue(__instance))
                    if ((bool)s_isEqual.Invoke(d, args)) { ready = true; break; }
                if (!ready)
                {
                    var q = (IList)s_toBuild.GetValue(__instance);
                    int at = -1;
                    for (int i = 0; i < q.Count && at < 0; i++)
                        if ((bool)s_isEqual.Invoke(q[i], args)) at = i;
                    // A match already at the front stays there; one further back is moved to the
                    // front; with no match, new build data is added at the front.
                    if (at > 0) { var hit = q[at]; q.RemoveAt(at); q.Insert(0, hit); }
                    else if (at < 0) q.Insert(0, Activator.CreateInstance(s_buildDataType, args));
                }
            }
            // Polls every 1 ms until RequestTerrain returns the build; this runs after the lock is
            // released.
            while ((r = s_request.Invoke(__instance, args)) == null)
                Thread.Sleep(1);
            __result = r;
            // False skips the game's method, so the caller receives the build found here.
            return false;
        }
    }
}
