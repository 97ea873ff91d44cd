/*
 * Adds the 'perf' console command and its shortcut commands to the game's terminal. They report
 * and flip the mod's feature switches, drive the fps readout, the colour views, the far-view
 * simplifier and preset, reset every setting, and start a coroutine that times frames to choose
 * the merge settings. Register runs after Terminal.InitTerminal, and every shortcut rebuilds a
 * "perf <sub> ..." argument list and hands it to Command, so all behaviour sits in one switch. The
 * tune shares static state with the command: s_running blocks a second run, and s_stop and s_abort
 * carry the stop signal that every measuring loop polls each frame through Stopped. Run saves the
 * starting merge values and puts them back in its finally block unless it reached the point where
 * the result was written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PerfMod
{
    // Tuning the mod to a world, from its own console. "perf tune" measures here: frame times
    // with merged buildings off and on (for every cell size and then every build budget in use),
    // keeps the best settings, puts it all back on 'perf tune stop' or Esc, and remembers what it
    // found for the next start-up.
    internal static class Tune
    {
        /// <summary>
        /// s_running is true from Run's first step until its finally block; s_stop is only set by
        /// 'perf tune stop' and only read through Stopped.
        /// </summary>
        private static bool s_running, s_stop;
        /// <summary>
        /// The first reason Stopped found. Once set, Stopped keeps returning true until Run clears
        /// it at the next start, and the finally block reports it.
        /// </summary>
        private static string s_abort;
        /// <summary>
        /// Filled on first use by the Toggles property.
        /// </summary>
        private static Dictionary<string, ConfigEntry<bool>> s_toggles;
        /// <summary>
        /// Filled only when it is null, so a second 'perf off' cannot overwrite the saved states
        /// with all-false. Both 'perf on' and any single-feature switch clear it.
        /// </summary>
        private static Dictionary<string, bool> s_before;   // what 'perf off' turned off, so 'perf on' puts it back
        private static Vector3 s_at;                        // where the measuring started; moving away stops it
        internal static bool Running => s_running;

        /// <summary>
        /// As a postfix, Register runs after every InitTerminal call, so the commands are created
        /// again each time the terminal is set up.
        /// </summary>
        internal static void Patch(Harmony h)
        {
            // The console commands are registered whenever the game sets up its terminal.
            h.Patch(AccessTools.Method(typeof(Terminal), nameof(Terminal.InitTerminal)),
                postfix: new HarmonyMethod(typeof(Tune), nameof(Register)));
        }

        // 'perf' and its shortcuts. Each reads or changes only this client's own game.
        private static void Register()
        {
            // In Unity batch mode (no display) no command is registered at all.
            if (Application.isBatchMode) return;
            // The feature names in the help text come from Toggles when this runs. Tab completion
            // offers the fixed subcommands plus every toggle key.
            new Terminal.ConsoleCommand(
                "perf",
                "[status|on|off|fps|fps big|viz pieces/cells/far/lod/foliage/off|<feature> on/off|tune|tune stop|reset] - Valheim Enhanced Edition: show or switch its features live (features: " +
                    string.Join(", ", Toggles.Keys.ToArray()) + "; far and foliage are the experimental far view), an fps readout, colour views of what it draws (also on a hotkey: Debug views / CycleKey), find the best settings here, or put them back to defaults",
                args => Command(args),
                optionsFetcher: () => new List<string>
                {
                    "status", "on", "off", "fps", "viz", "simplifier", "preset", "tune", "reset",
                }.Concat(Toggles.Keys).ToList());
            // Each shortcut gets its own tab choices; Sub routes its words through Command.
            Sub("perfviz", "viz", "[pieces|cells|far|lod|foliage|off] - colour views of what the mod draws (pieces: the game's own, one colour each; cells: the merged meshes; far: far view by tier; lod: far view by detail level; foliage: far trees and rocks), with a legend on screen",
                () => new List<string> { "pieces", "cells", "far", "lod", "foliage", "off" });
            Sub("perffps", "fps", "[on|off|big] - the fps readout (big: the filming overlay with frame time, draw calls, batches and triangles)",
                () => new List<string> { "on", "off", "big" });
            Sub("perfsimplifier", "simplifier", "[quadric|cluster] - how far view's distant chunk levels are made (far chunks are built again)",
                () => new List<string> { "quadric", "cluster" });
            Sub("perfpreset", "preset", "[auto|low|medium|high] - how much far view takes on (reach, coarse ring, builders, graphics memory)",
                () => new List<string> { "auto", "low", "medium", "high" });

            // Log what the game's console will offer, so pasted samples show whether the
            // commands exist here.
            try
            {
                // Reads the terminal's private static "commands" table by reflection. If the field
                // is absent or of another type, `all` is null and nothing is logged. Each name is
                // listed with its count of tab choices and a cheat mark, or as missing. Any
                // exception only logs a warning, and the commands stay registered.
                var all = AccessTools.Field(typeof(Terminal), "commands")?.GetValue(null) as Dictionary<string, Terminal.ConsoleCommand>;
                if (all != null)
                    Plugin.Log.LogInfo("console commands: " + string.Join(", ", new[] { "perf", "perfviz", "perffps", "perfsimplifier", "perfpreset" }.Select(n =>
                        all.TryGetValue(n, out var c)
                            ? $"{n} ({(c.GetTabOptions()?.Count ?? 0)} choices{(c.IsCheat ? ", cheat" : "")})"
                            : $"{n} (missing)")));
            }
            catch (Exception e) { Plugin.Log.LogWarning("console commands: not checked: " + e.Message); }
        }

        // A console command for a switch or input you reach through 'perf': same behaviour under
        // its own name.
        private static void Sub(string name, string sub, string help, Terminal.ConsoleOptionsFetcher options)
        {
            // Forwarding rebuilds the text: "perfviz cells" gives Args ["perfviz","cells"], which
            // becomes "perf viz cells", so Command finds the sub at Args[1] and the choice at
            // Args[2]. With no extra words, "perf viz" is passed and the choice is empty.
            new Terminal.ConsoleCommand(name, help + " (same as 'perf " + sub + " ...')",
                args => Command(new Terminal.ConsoleEventArgs(
                    "perf " + sub + (args.Args.Length > 1 ? " " + string.Join(" ", args.Args, 1, args.Args.Length - 1) : ""),
                    args.Context, null)),
                true, false, false, false, false, false, options, false, false, false);
        }

        // The features 'perf off/on' switch. 'perf far' and 'perf foliage' are the experimental
        // far view.
        private static Dictionary<string, ConfigEntry<bool>> Toggles => s_toggles ?? (s_toggles =
            new Dictionary<string, ConfigEntry<bool>>
            {
                ["merge"] = Plugin.MergeOn,
                ["streaming"] = Plugin.CreateSkipOn,
                ["water"] = Plugin.WaterMatOn,
                ["floaters"] = Plugin.FloatersOn,
                ["zones"] = Plugin.ZoneUnloadOn,
                ["terrain"] = Plugin.TerrainCacheOn,
                ["far"] = Plugin.FarOn,
                ["foliage"] = Plugin.FarFoliageOn,
            });

        /// <summary>
        /// One line of "name on/off" pairs separated by two spaces, e.g. "merge on  streaming on
        /// water off".
        /// </summary>
        private static string Switches() => string.Join("  ",
            Toggles.Select(kv => kv.Key + " " + (kv.Value.Value ? "on" : "off")));

        /// <summary>
        /// The single dispatcher for 'perf' and every shortcut. Unknown words fall through to the
        /// status report.
        /// </summary>
        private static void Command(Terminal.ConsoleEventArgs args)
        {
            // With no words after 'perf' the sub is "status", which reaches default and prints
            // Status. Both words are lower-cased, so 'perf FPS Big' works.
            string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            string arg = args.Args.Length > 2 ? args.Args[2].ToLowerInvariant() : "";
            // Checked before any sub, so on a dedicated server even the status report is refused.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                args.Context.AddString("perf: not available on a dedicated server");
                return;
            }
            switch (sub)
            {
                case "tune":
                    if (arg == "stop")
                    {
                        // Only raises the flag. Run notices it at its next Stopped poll, at most a
                        // frame later, and its finally block restores the settings.
                        if (s_running) { s_stop = true; args.Context.AddString("perf tune: stopping, putting your settings back"); }
                        else args.Context.AddString("perf tune: not running");
                        return;
                    }
                    if (s_running) { args.Context.AddString("perf tune: already running ('perf tune stop' to stop)"); return; }
                    // Run reads the player's position on its first step, so both must exist before
                    // it starts.
                    if (Player.m_localPlayer == null || ZNetScene.instance == null)
                    { args.Context.AddString("perf tune: be in a world, standing where you usually play (your base)"); return; }
                    // Unity runs a coroutine synchronously up to its first yield, so s_running is
                    // already true when this returns, and a repeated 'perf tune' is refused.
                    Plugin.Instance.StartCoroutine(Run());
                    break;

                case "fps":
                    // Turning the big overlay on also shows the readout; turning it off leaves the
                    // readout as it was.
                    if (arg == "big") { FpsReadout.Big = !FpsReadout.Big; if (FpsReadout.Big) FpsReadout.Shown = true;
                        args.Context.AddString("perf fps big: filming overlay " + (FpsReadout.Big
                            ? "on (fps, frame time, draw calls, batches, triangles)" : "off")); }
                    else { if (arg == "off") FpsReadout.Big = false;
                        // "on" shows the readout and "off" hides it (and drops big above). Any
                        // other word, or none, flips it: shown plus 'perf fps' gives hidden.
                        FpsReadout.Shown = arg == "on" || (arg != "off" && !FpsReadout.Shown);
                        args.Context.AddString("perf fps: readout " + (FpsReadout.Shown
                            ? "on (top left; average, 1% low, frame time over the last 10 s)" : "off")); }
                    break;

                case "simplifier":
                    // A missing or unknown choice leaves the setting as it is and only reports it.
                    if (arg == "cluster" || arg == "quadric")
                        Plugin.FarSimplifierCfg.Value = arg == "quadric" ? MergeRender.FarSimplifier.Quadric : MergeRender.FarSimplifier.Cluster;
                    args.Context.AddString($"perf simplifier: {Plugin.FarSimplifierCfg.Value} (far chunks are built again; 'perf simplifier cluster|quadric')");
                    break;

                case "preset":
                    // Case is ignored. An empty or unknown word fails to parse, so 'perf preset'
                    // alone just reports.
                    if (Enum.TryParse(arg, true, out MergeRender.FarPreset p)) Plugin.FarPresetCfg.Value = p;
                    args.Context.AddString($"perf preset: {Plugin.FarPresetCfg.Value}, now {MergeRender.FarPresetNow} " +
                        "('perf preset auto|low|medium|high'; the choice is in the log)");
                    break;

                case "viz":
                    // An unrecognised word maps to Off here, but the check below runs before
                    // anything is applied, so a typo prints the usage instead of turning the views
                    // off.
                    var mode = arg == "pieces" ? MergeRender.VizMode.Pieces
                        : arg == "cells" ? MergeRender.VizMode.Cells
                        : arg == "far" ? MergeRender.VizMode.Far
                        : arg == "lod" ? MergeRender.VizMode.Lod
                        : arg == "foliage" ? MergeRender.VizMode.Foliage
                        : MergeRender.VizMode.Off;
                    // The accepted words must match the mapping above; a word added there but not
                    // here is rejected.
                    if (arg != "pieces" && arg != "cells" && arg != "far" && arg != "lod" && arg != "foliage" && arg != "off")
                    { args.Context.AddString("perf viz pieces|cells|far|lod|foliage|off - false-colour views of what the mod draws"); break; }
                    args.Context.AddString(MergeRender.SetViz(mode));
                    break;

                case "off":
                    // The snapshot is taken only when none is held, so 'perf off' twice still
                    // remembers the states from before the first one.
                    if (s_before == null) s_before = Toggles.ToDictionary(kv => kv.Key, kv => kv.Value.Value);
                    foreach (var kv in Toggles) kv.Value.Value = false;
                    args.Context.AddString("perf off: every Valheim Enhanced Edition feature off (the game as vanilla). 'perf on' puts them back.\n" + Switches());
                    break;

                case "on":
                    // With a snapshot, each feature gets back its saved state. Without one, every
                    // feature goes on except 'far', which keeps its current value, because for any
                    // other key the expression is simply true.
                    foreach (var kv in Toggles) kv.Value.Value = s_before != null ? s_before[kv.Key] : (kv.Key != "far" || kv.Value.Value);
                    s_before = null;
                    args.Context.AddString("perf on: features back as they were.\n" + Switches());
                    break;

                default:
                    if (Toggles.ContainsKey(sub))
                    {
                        // A single switch drops the snapshot, so a later 'perf on' cannot undo
                        // this choice with older states. Without on/off it only reports.
                        if (arg == "on" || arg == "off") { Toggles[sub].Value = arg == "on"; s_before = null; }
                        args.Context.AddString($"perf {sub}: {(Toggles[sub].Value ? "on" : "off")}" +
                            (sub == "far" || sub == "foliage" ? $" (experimental; {MergeRender.FarCount} far cells known)" : "") + "\n" + Switches());
                        break;
                    }
                    // Reached only because "reset" is not a toggle key.
                    if (sub == "reset")
                    {
                        // Refused while tuning, because Run's finally block would then write its
                        // own saved merge values over the defaults.
                        if (s_running) { args.Context.AddString("perf reset: 'perf tune stop' first"); break; }
                        var config = Plugin.Instance.Config;
                        // The list is copied before writing, then every entry of the plugin's
                        // config goes back to its default and the file is saved once.
                        foreach (var defn in config.Select(kv => kv.Value).ToList()) defn.BoxedValue = defn.DefaultValue;
                        config.Save();
                        args.Context.AddString("perf reset: every Valheim Enhanced Edition setting is back to its default (saved)");
                        break;
                    }
                    // "status", an empty word and any unknown word all end here.
                    args.Context.AddString(Status());
                    break;
            }
        }

        /// <summary>
        /// The piece and cell counts appear only while MergeRender is active. An empty LastTune
        /// shows as "never".
        /// </summary>
        internal static string Status() =>
            $"{Plugin.ModName} {Plugin.Version}: merged buildings {(Plugin.MergeOn.Value ? "on" : "off")} (cell {Plugin.MergeCellSize.Value} m, budget {Plugin.MergeBudgetMs.Value:0.#} ms" +
            $"{(MergeRender.Active ? $", {MergeRender.PieceCount} pieces in {MergeRender.CellCount} cells" : "")}), " +
            $"object streaming skip {(Plugin.CreateSkipOn.Value ? "on" : "off")}, water {(Plugin.WaterMatOn.Value ? "on" : "off")}, " +
            $"zone unload {(Plugin.ZoneUnloadOn.Value ? "on" : "off")}, terrain cache {(Plugin.TerrainCacheOn.Value ? "on" : "off")}\n" +
            $"last tune: {(Plugin.LastTune.Value.Length > 0 ? Plugin.LastTune.Value : "never")}" + (s_running ? "\n(perf tune is running)" : "");

        /// <summary>
        /// Always logs. It writes to the console and the top-left message only when each exists, so
        /// the progress can be seen with the console closed.
        /// </summary>
        private static void Say(string text)
        {
            Plugin.Log.LogInfo(text);
            if (Console.instance != null) Console.instance.AddString(text);
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
        }

        // ---- measurement --------------------------------------------------------------

        private class Window
        {
            /// <summary>
            /// Measure appends Frames and Waits in pairs; BuildAndWait fills only Frames.
            /// </summary>
            public readonly List<float> Frames = new List<float>();     // frame times, ms
            public readonly List<float> Waits = new List<float>();      // of which waiting for the GPU, ms
            /// <summary>
            /// Each read sorts a fresh copy of the samples, so these are recomputed every time they
            /// are used.
            /// </summary>
            public float Median => Pct(Frames, 0.5f);
            public float P99 => Pct(Frames, 0.99f);
            public float Max => Frames.Count > 0 ? Frames.Max() : 0f;
            /// <summary>
            /// The median wait over the median frame: a 6 ms wait in 16 ms frames gives 0.375. An
            /// empty window gives 0.
            /// </summary>
            public float WaitShare => Median > 0 ? Pct(Waits, 0.5f) / Median : 0f;
        }

        /// <summary>
        /// Nearest-rank percentile on a sorted copy at index round(q·(n−1)). With 5 samples, q 0.5
        /// picks index 2 and q 0.99 picks round(3.96)=4, the maximum; with 100 samples, 0.99 picks
        /// index 98. The clamp keeps the index in range.
        /// </summary>
        private static float Pct(List<float> v, float q)
        {
            if (v.Count == 0) return 0f;
            var s = v.OrderBy(x => x).ToList();
            return s[Mathf.Clamp(Mathf.RoundToInt(q * (s.Count - 1)), 0, s.Count - 1)];
        }

        /// <summary>
        /// The reasons are checked in this order and the first one sticks. Esc is caught only
        /// because every loop calls this each frame, since GetKeyDown is true for one frame only.
        /// </summary>
        private static bool Stopped()
        {
            if (s_abort != null) return true;
            if (s_stop) s_abort = "stopped";
            else if (Input.GetKeyDown(KeyCode.Escape)) s_abort = "Esc pressed";
            else if (Player.m_localPlayer == null || ZNetScene.instance == null) s_abort = "left the world";
            else if (Vector3.Distance(Player.m_localPlayer.transform.position, s_at) > 3f) s_abort = "you moved (stand still while it measures)";
            return s_abort != null;
        }

        private static IEnumerator Measure(float secs, Window w)
        {
            // The first reading is thrown away and a frame skipped, so the window's first wait
            // sample belongs to a measured frame.
            PresentProbe.Take();
            yield return null;
            // Real time and unscaled delta ignore the game's time scale. At 60 fps, 4 s gives
            // about 240 samples.
            float end = Time.realtimeSinceStartup + secs;
            while (Time.realtimeSinceStartup < end)
            {
                if (Stopped()) yield break;
                w.Frames.Add(Time.unscaledDeltaTime * 1000f);
                w.Waits.Add((float)PresentProbe.Take());
                yield return null;
            }
        }

        /// <summary>
        /// A pause that still ends early on any stop reason.
        /// </summary>
        private static IEnumerator Wait(float secs)
        {
            float end = Time.realtimeSinceStartup + secs;
            while (Time.realtimeSinceStartup < end)
            {
                if (Stopped()) yield break;
                yield return null;
            }
        }

        // Rebuild at the current settings, wait for it to finish, and keep the frame times it
        // took to do so (a build split between frames shows up there as slow frames).
        private static IEnumerator BuildAndWait(Window w, float timeout = 40f)
        {
            // The rebuild is asked for before the timeout clock starts.
            MergeRender.RebuildAll();
            float end = Time.realtimeSinceStartup + timeout;
            yield return null;   // let the rebuild start and its async work register
            // After the timeout it returns even if the build has not settled, so a build that
            // never finishes cannot hold the tune. With a null window only the elapsed time
            // matters to the caller.
            while (!MergeRender.Settled && Time.realtimeSinceStartup < end)
            {
                if (Stopped()) yield break;
                w?.Frames.Add(Time.unscaledDeltaTime * 1000f);
                yield return null;
            }
        }

        private static IEnumerator Run()
        {
            s_running = true;
            s_stop = false;
            s_abort = null;
            s_at = Player.m_localPlayer.transform.position;
            float started = Time.realtimeSinceStartup;
            var config = Plugin.Instance.Config;
            // Restored in the finally block, after the rollback writes.
            bool saveOn = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;          // no writes per step: the result is saved once at the end
            // These starting values are what the finally block puts back when ok is still false.
            bool startedOn = Plugin.MergeOn.Value, ok = false;
            int startCell = Plugin.MergeCellSize.Value;
            float startBudget = Plugin.MergeBudgetMs.Value;
            // Tracks whether the vanilla view is showing right now, so the finally block can
            // switch it back wherever the run ends.
            bool vanillaWasShown = false;
            // Paired with Remove in the finally block.
            PresentProbe.Install();
            int step = 0;
            const int steps = 4;
            // Each call increments the counter; the four Say calls give 1/4 settling, 2/4 on/off,
            // 3/4 cell size and 4/4 budget.
            string Step() => $"perf tune {++step}/{steps}";
            try
            {
                Say($"perf tune: measuring here for about 2 minutes; stand still ('perf tune stop' or Esc to stop)");
                // Settle first, with merging on.
                if (!Plugin.MergeOn.Value) Plugin.MergeOn.Value = true;
                MergeRender.CellSize = Plugin.MergeCellSize.Value;
                MergeRender.FrameBudgetMs = Plugin.MergeBudgetMs.Value;
                Say($"{Step()}: settling");
                // Waits up to 30 s for the merge to be active and settled, then 2 s more.
                float end = Time.realtimeSinceStartup + 30f;
                while ((!MergeRender.Active || !MergeRender.Settled) && Time.realtimeSinceStartup < end)
                {
                    if (Stopped()) yield break;
                    yield return null;
                }
                // Yielding a nested enumerator runs it to its end first. Its own yield break on a
                // stop only ends that inner routine, which is why a Stopped check follows each
                // one.
                yield return Wait(2f);

                // Phase 1: the merged buildings versus the vanilla view (the game's own pieces, the
                // cells switched off), ABAB. The two runs of each give the noise to measure against.
                if (Stopped()) { yield break; }
                // Below 50 pieces the comparison still runs, but the merge settings are left as
                // they are.
                bool enough = MergeRender.PieceCount >= 50;
                Say($"{Step()}: merged buildings on and off" + (enough ? "" : " (few buildings here: merge settings stay as they are)"));
                // The order is merged, vanilla, merged, vanilla, each over 4 s, with 1 s after
                // each switch for the view to settle.
                var merged1 = new Window(); var vanilla1 = new Window(); var merged2 = new Window(); var vanilla2 = new Window();
                yield return Measure(4f, merged1);
                if (Stopped()) { yield break; }
                MergeRender.ShowVanilla(true); vanillaWasShown = true; yield return Wait(1f);
                yield return Measure(4f, vanilla1);
                if (Stopped()) { yield break; }
                MergeRender.ShowVanilla(false); vanillaWasShown = false; yield return Wait(1f);
                yield return Measure(4f, merged2);
                if (Stopped()) { yield break; }
                MergeRender.ShowVanilla(true); vanillaWasShown = true; yield return Wait(1f);
                yield return Measure(4f, vanilla2);
                if (Stopped()) { yield break; }
                MergeRender.ShowVanilla(false); vanillaWasShown = false;

                // Noise is the larger gap between repeats, and at least 1% of the merged median.
                // Merged 10.0/10.4 and vanilla 11.0/10.8 give m 10.2, v 10.9, noise max(0.4, 0.2,
                // 0.102) = 0.4.
                float m = (merged1.Median + merged2.Median) / 2;
                float v = (vanilla1.Median + vanilla2.Median) / 2;
                float noise = Mathf.Max(Mathf.Abs(merged1.Median - merged2.Median), Mathf.Abs(vanilla1.Median - vanilla2.Median), m * 0.01f);
                float waitShare = (merged1.WaitShare + merged2.WaitShare + vanilla1.WaitShare + vanilla2.WaitShare) / 4;
                bool capped = Application.targetFrameRate > 0 || QualitySettings.vSyncCount > 0;
                // Over a quarter of the median frame spent waiting marks GPU-bound or capped;
                // otherwise CPU-bound. This label only goes into the summary.
                string limit = waitShare > 0.25f ? (capped ? "frame-capped (vsync or an fps limit)" : "GPU-bound") : "CPU-bound";

                // Merging stays on unless the vanilla view is faster beyond the noise.
                bool keepMerge = !enough || !(v < m - noise);
                // The baseline that later candidates must beat.
                float kept = keepMerge ? m : v;   // the frame time with what is kept
                var bestCell = Plugin.MergeCellSize.Value;
                float bestBudget = Plugin.MergeBudgetMs.Value;

                // Phase 2: cell size. Each other size is built and measured; it replaces the
                // current one only if it is faster beyond the noise.
                Say($"{Step()}: cell size");
                var cellTimes = new Dictionary<int, float>();   // build time per size
                if (keepMerge && enough)
                {
                    // Tries the sizes other than the current one: from 32 it tries 16 and 64. A
                    // size outside the list, such as 48, means all three are tried.
                    foreach (var size in new[] { 16, 32, 64 }.Where(x => x != bestCell))
                    {
                        MergeRender.CellSize = size;
                        float t0 = Time.realtimeSinceStartup;
                        // No frames are kept during this build, only its elapsed wall time.
                        yield return BuildAndWait(null);
                        if (Stopped()) { yield break; }
                        cellTimes[size] = Time.realtimeSinceStartup - t0;
                        yield return Wait(1f);
                        var w = new Window(); var d = new Window();
                        // Two 3 s windows, averaged below.
                        yield return Measure(3f, w); yield return Measure(3f, d);
                        if (Stopped()) { yield break; }
                        float score = (w.Median + d.Median) / 2;
                        Plugin.Log.LogInfo($"perf tune: cell {size} m: median {score:0.00} ms (cell {bestCell} m: {kept:0.00}, noise {noise:0.00})");
                        // A size wins only by beating the current best by the noise, so later
                        // sizes face the updated best. With kept 10.2 and noise 0.4, 9.7 wins and
                        // 9.9 does not.
                        if (score < kept - noise) { kept = score; bestCell = size; }
                    }
                    // No rebuild happens here; the budget phase, under the same condition,
                    // rebuilds at this size.
                    MergeRender.CellSize = bestCell;   // back to the winner
                }

                // Phase 3: build budget, 2 ms against 1 ms and 4 ms: 1 ms if it clearly lowers the
                // slow frames while building, 4 ms if it builds much faster without worse frames.
                Say($"{Step()}: build budget");
                if (keepMerge && enough)
                {
                    // 2 ms is measured twice, first and last, and the two builds averaged: a
                    // stray GC slice landing in one build's window can flip a single-pass pick.
                    var times = new Dictionary<float, (float worst, float build)>();
                    // Keyed by budget, so the second 2 ms pass averages into the first: p99 values
                    // of 20 and 24 give 22.
                    foreach (var b in new[] { 2f, 1f, 4f, 2f })
                    {
                        MergeRender.FrameBudgetMs = b;
                        var w = new Window();
                        float t0 = Time.realtimeSinceStartup;
                        yield return BuildAndWait(w);
                        if (Stopped()) { yield break; }
                        // worst is the 99th-percentile frame while building; build is the build's
                        // wall time in seconds.
                        var run = (worst: w.P99, build: Time.realtimeSinceStartup - t0);
                        Plugin.Log.LogInfo($"perf tune: budget {b} ms: build {run.build:0.0} s, p99 frame while building {w.P99:0.0} ms, worst {w.Max:0.0} ms");
                        times[b] = times.TryGetValue(b, out var p)
                            ? ((p.worst + run.worst) / 2, (p.build + run.build) / 2) : run;
                    }
                    bestBudget = 2f;
                    // Example: noise 0.4 and a 2 ms worst of 22 give tol max(0.8, 1.1) = 1.1. 1 ms
                    // wins if its worst is under 20.9; otherwise 4 ms wins if its worst is at most
                    // 23.1 and it builds in under 0.8 of the 2 ms time (8 s becomes 6.4 s).
                    float tol = Mathf.Max(noise * 2f, times[2f].worst * 0.05f);
                    if (times[1f].worst < times[2f].worst - tol) bestBudget = 1f;
                    else if (times[4f].worst <= times[2f].worst + tol && times[4f].build < times[2f].build * 0.8f) bestBudget = 4f;
                    MergeRender.FrameBudgetMs = bestBudget;
                    // A final rebuild at the chosen size and budget.
                    yield return BuildAndWait(null);
                    if (Stopped()) { yield break; }
                }

                // Keep the result
                Plugin.MergeOn.Value = keepMerge;
                // Saving per set is off, so nothing is written until the Save below.
                Plugin.MergeCellSize.Value = bestCell;
                Plugin.MergeBudgetMs.Value = bestBudget;
                // Percent saved against vanilla: v 10.9 and kept 9.7 give +11%. When merging is
                // dropped, kept equals v and the gain is 0.
                float gain = v > 0 ? 100f * (v - kept) / v : 0f;
                string summary = $"{limit}, merged buildings {(keepMerge ? "ON" : "OFF")} (cell {bestCell}, budget {bestBudget:0.#} ms): {v:0.0} → {kept:0.0} ms ({(gain >= 0 ? "+" : "")}{gain:0}%), noise ±{noise:0.0} ms; tuned in {Time.realtimeSinceStartup - started:0} s, {DateTime.Now:yyyy-MM-dd HH:mm}";
                Plugin.LastTune.Value = summary;
                config.Save();
                // From here on, the finally block leaves the result in place.
                ok = true;
                Say("perf tune: " + summary);
            }
            finally
            {
                // Whatever happened (stop, Esc, left the world, error), the result stands only if
                // it was written.
                if (vanillaWasShown) MergeRender.ShowVanilla(false);
                // Reached on a stop, on leaving the world, or on an exception. An exception leaves
                // s_abort null, so the message says "stopped".
                if (!ok)
                {
                    Plugin.MergeOn.Value = startedOn;
                    Plugin.MergeBudgetMs.Value = startBudget;
                    MergeRender.FrameBudgetMs = startBudget;
                    // A rebuild is needed only when the cell size changed; the budget only changes
                    // how builds are paced.
                    if (MergeRender.CellSize != startCell) { MergeRender.CellSize = startCell; MergeRender.RebuildAll(); }
                    Plugin.MergeCellSize.Value = startCell;
                    Say("perf tune: " + (s_abort ?? "stopped") + "; your settings are as they were");
                }
                config.SaveOnConfigSet = saveOn;
                PresentProbe.Remove();
                // Cleared last, so a new tune can start only after everything has been restored.
                s_running = false;
            }
        }
    }
}
