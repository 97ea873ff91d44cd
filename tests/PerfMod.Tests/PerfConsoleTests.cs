/*
 * Drives the plug-in's perf console through the shared game and checks its replies, its saved
 * settings and the labels it draws on screen. Tests that change settings take a snapshot of every
 * config entry with Settings and write back only the entries that differ with Restore in finally.
 * Tests that need merged cells call Base first. FpsReadout and Tune are also reached through
 * reflection, to feed them data directly or to call a private method.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace PerfMod.Tests
{
    // The perf console: status and switches, the fps readout, the colour views, tune, reset, the shortcuts.
    public class PerfConsoleTests
    {
        /// <summary>
        /// Static, so the base is spawned once and reused by every later test, since each test runs
        /// on a new instance.
        /// </summary>
        static bool s_built;

        public PerfConsoleTests() => _ = TheGame.Root;

        // A small base beside the player, merged.
        static void Base()
        {
            TheGame.Type("goto 0 0");
            // Spawns 30 walls at x 24, z 20.
            if (!s_built) { TheGame.Type("spawn wood_wall 30 24 20"); s_built = true; }
            // Waits at most 100 steps of 0.1 s for the merge to be on, settled and holding cells,
            // and returns either way.
            for (int i = 0; i < 100 && (!MergeRender.Active || !MergeRender.Settled || MergeRender.CellCount == 0); i++) TheGame.Wait(0.1f);
        }

        /// <summary>
        /// Boxed values keyed by definition, so every entry type can be compared and written back
        /// the same way.
        /// </summary>
        static Dictionary<ConfigDefinition, object> Settings() =>
            Plugin.Instance.Config.ToDictionary(kv => kv.Key, kv => kv.Value.BoxedValue);

        static void Restore(Dictionary<ConfigDefinition, object> saved)
        {
            // Entries that already match are left untouched; an entry missing from the snapshot
            // would throw.
            foreach (var kv in Plugin.Instance.Config)
                if (!Equals(kv.Value.BoxedValue, saved[kv.Key])) kv.Value.BoxedValue = saved[kv.Key];
        }

        /// <summary>
        /// The last line starting with the prefix, trimmed; Last throws if there is none.
        /// </summary>
        static string Last(string said, string start) => said.Split('\n').Last(l => l.StartsWith(start)).Trim();

        [Fact]
        public void StatusAndSwitches()
        {
            var saved = Settings();
            try
            {
                Assert.Contains(Plugin.ModName + " " + Plugin.Version + ": merged buildings", TheGame.Type("perf"));
                // 'perf on' after 'perf off' puts back what was on, a switch made before it included.
                string said = TheGame.Type("perf streaming off", "perf off", "perf status", "perf on");
                // After "perf off", every switch reads off.
                Assert.Contains("merge off  streaming off  water off  floaters off  zones off  terrain off  far off  foliage off", said);
                Assert.Contains("merged buildings off", said);
                // "perf on" restores the state from before "perf off", so streaming stays off.
                Assert.Equal("merge on  streaming off  water on  floaters on  zones on  terrain on  far off  foliage on", Last(said, "merge "));
                // A single switch after 'perf off' drops what was kept: all on, far as it is.
                said = TheGame.Type("perf off", "perf water on", "perf on");
                // The single water switch cleared the kept state, so "perf on" turns on everything
                // except far, which stays as it was.
                Assert.Equal("merge on  streaming on  water on  floaters on  zones on  terrain on  far off  foliage on", Last(said, "merge "));
            }
            finally { Restore(saved); }
        }

        [Fact]
        public void ResetPutsEverySettingBackToItsDefaultAndSavesIt()
        {
            var saved = Settings();
            try
            {
                // Set away from its default so the reset has something to undo.
                Plugin.MergeCellSize.Value = 64;
                string said = TheGame.Type("perf streaming off", "perf reset");
                Assert.Contains("perf reset: every " + Plugin.ModName + " setting is back to its default (saved)", said);
                Assert.True(Plugin.CreateSkipOn.Value);
                Assert.Equal(32, Plugin.MergeCellSize.Value);
                Assert.Equal("", Plugin.LastTune.Value);
                // Reading the file on disk shows the defaults were saved as well as set.
                string cfg = File.ReadAllText(Path.Combine(TheGame.Config, Plugin.Guid + ".cfg"));
                Assert.Contains("SkipIdleChecks = true", cfg);
                Assert.Contains("CellSize = 32", cfg);
            }
            finally { Restore(saved); }
        }

        [Fact]
        public void FpsReadoutAndBigOverlay()
        {
            Base();
            try
            {
                Assert.Contains("perf fps: readout on", TheGame.Type("perf fps on"));
                TheGame.Wait(0.6f);
                Assert.Contains(Engine.GuiLabels, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\d+ fps   1% low \d+   \d+\.\d ms   \(last \d+ s\)$"));
                TheGame.Type("perf fps big");
                TheGame.Wait(0.6f);
                // The big overlay is the label that contains "Draw calls"; every count in it must
                // be non-zero.
                string big = Engine.GuiLabels.First(l => l.Contains("Draw calls"));
                Assert.Matches(@"Draw calls [1-9].*\nBatches [1-9].*SetPass [1-9].*\nTriangles \d", big);
                Assert.Contains(Plugin.ModName + ": on, " + MergeRender.PieceCount.ToString("N0") + " pieces in", big);
            }
            finally { TheGame.Type("perf fps off"); }
        }

        [Fact]
        public void FpsReadoutSummarisesOnlyTheLast10Seconds()
        {
            var readout = Plugin.Instance.GetComponent<FpsReadout>();
            var t = typeof(FpsReadout);
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            try
            {
                FpsReadout.Shown = true;
                // 20 s of frames: 10 s at 100 ms, then the newest 10 s at 5 ms.
                var ms = (float[])t.GetField("m_ms", flags).GetValue(readout);
                // 100 frames at 100 ms (10 s) and then 2000 frames at 5 ms (10 s); averaged over
                // all 2100 that is about 9.5 ms, over the newest 10 s it is 5 ms, and the assert
                // draws the line at 6.
                for (int i = 0; i < 2100; i++) ms[i] = i < 100 ? 100f : 5f;
                // The write position and the count both point past the filled frames.
                t.GetField("m_next", flags).SetValue(readout, 2100);
                t.GetField("m_count", flags).SetValue(readout, 2100);
                // A refresh time of 0 makes the next frame rebuild the text, and
                // GameMain.Frames(1) runs that frame.
                t.GetField("m_nextText", flags).SetValue(readout, 0f);
                GameMain.Frames(1);
                // The older frames left out: about 5 ms, where all 20 s would average near 10 ms.
                var m = System.Text.RegularExpressions.Regex.Match((string)t.GetField("m_text", flags).GetValue(readout), @"(\d+\.\d) ms   \(last 10 s\)$");
                Assert.True(m.Success && float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) < 6f, m.Value);
            }
            finally { TheGame.Type("perf fps off"); }
        }

        [Fact]
        public void ColourViewTintsWithLegendAndUnknownWordChangesNothing()
        {
            Base();
            try
            {
                Assert.Contains("perf viz cells: every merged mesh area one colour", TheGame.Type("perf viz cells"));
                TheGame.Wait(0.5f);
                Assert.Contains(Engine.GuiLabels, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^View: cells   [1-9]\d* merged meshes \(\d+ on screen\) holding [1-9]"));
                Assert.Contains("each merged mesh area one colour", Engine.GuiLabels);
                Assert.Contains(UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None), r => r.sharedMaterial != null && r.sharedMaterial.name.EndsWith("(perf viz)"));
                // The base spans two cells side by side along x: one tint each (a tint is shared per material and colour).
                Material Tint(float x) => UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
                    .First(r => r.transform.position == new Vector3(x, 0f, 0f) && r.sharedMaterial.name.EndsWith("(perf viz)")).sharedMaterial;
                Assert.NotSame(Tint(0f), Tint(32f));
                // An unknown word prints the usage, and the view stays on cells.
                Assert.Contains("perf viz pieces|cells|far|lod|foliage|off - ", TheGame.Type("perf viz nonsense"));
                Assert.Equal(MergeRender.VizMode.Cells, MergeRender.Viz);
            }
            finally { TheGame.Type("perf viz off"); }
            // Runs only if the try body passed: after "perf viz off", no renderer may keep a
            // tinted material.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None), r => r.sharedMaterial != null && r.sharedMaterial.name.EndsWith("(perf viz)"));
        }

        [Fact]
        public void CycleKeyStepsThroughTheViews()
        {
            var key = Plugin.VizKey.Value;
            try
            {
                Plugin.VizKey.Value = new KeyboardShortcut(KeyCode.F7);
                string said = TheGame.Type("key F7", "key F7", "key F7", "key F7");
                int at = 0;
                foreach (string view in new[] { "pieces", "cells", "far", "lod" })
                    Assert.True((at = said.IndexOf("[Hud TopLeft] perf viz " + view + ":", at)) >= 0, view);
                Assert.Equal(MergeRender.VizMode.Lod, MergeRender.Viz);
            }
            finally { Plugin.VizKey.Value = key; TheGame.Type("perf viz off"); }
        }

        [Fact]
        public void TuneIsRefusedTwiceAndStopsWhenYouMove()
        {
            Base();
            var saved = Settings();
            Vector3 at = Player.m_localPlayer.transform.position;
            try
            {
                // A second tune, a reset and a colour view are all refused while the first tune
                // runs.
                string said = TheGame.Type("perf tune", "perf tune", "perf reset", "perf viz cells");
                Assert.Contains("perf tune 1/4: settling", said);
                Assert.Contains("perf tune: already running ('perf tune stop' to stop)", said);
                Assert.Contains("perf reset: 'perf tune stop' first", said);
                Assert.Contains("perf viz: not while perf tune is running", said);
                // Moving the player ends the tune.
                said = TheGame.Type("goto 10 10");
                Assert.Contains("perf tune: you moved (stand still while it measures); your settings are as they were", said);
                Assert.False(Tune.Running);
                // The settings must be exactly the snapshot taken before.
                Assert.Equal(saved.Values, Settings().Values);
            }
            finally
            {
                if (Tune.Running) TheGame.Type("perf tune stop");
                // Puts the player back where it stood, for later tests.
                Player.m_localPlayer.transform.position = at;
            }
        }

        [Fact]
        public void TunePercentileIsNearestRankOnASortedCopy()
        {
            var pct = typeof(Tune).GetMethod("Pct", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            float Pct(List<float> v, float q) => (float)pct.Invoke(null, new object[] { v, q });
            // Sorted, this is 1 3 5 7 9: the median is 5 and the 0.99 rank is the largest value,
            // 9.
            var f = new List<float> { 9, 1, 5, 3, 7 };
            Assert.Equal(5f, Pct(f, 0.5f));
            Assert.Equal(9f, Pct(f, 0.99f));
            // The caller's list keeps its order, so the sorting is done on a copy.
            Assert.Equal(new List<float> { 9, 1, 5, 3, 7 }, f);
            // An empty list gives 0.
            Assert.Equal(0f, Pct(new List<float>(), 0.5f));
        }

        [Fact]
        public void ShortcutsDoWhatPerfDoesAndAreLogged()
        {
            // The startup log lists each shortcut command with its number of choices.
            Assert.Matches(@"console commands: perf \(\d+ choices\), perfviz \(6 choices.*\), perffps \(3 choices.*\), perfsimplifier \(2 choices.*\), perfpreset \(4 choices", TheGame.Output());
            try
            {
                string said = TheGame.Type("perfviz cells", "perffps on", "perfsimplifier", "perfpreset nonsense");
                Assert.Contains("perf viz cells: every merged mesh area one colour", said);
                Assert.Contains("perf fps: readout on", said);
                // "perfsimplifier" without a word reports the current simplifier.
                Assert.Contains("perf simplifier: " + Plugin.FarSimplifierCfg.Value + " (far chunks", said);
                // An unknown preset word still reports the current preset.
                Assert.Contains("perf preset: " + Plugin.FarPresetCfg.Value + ", now ", said);
            }
            finally { TheGame.Type("perfviz off", "perffps off"); }
        }
    }
}
