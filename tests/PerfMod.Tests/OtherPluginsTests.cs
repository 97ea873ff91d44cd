using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace PerfMod.Tests
{
    // The links to the two other plug-ins. Each is installed as a user does it, its dll dropped into
    // the plugins folder of a second game started with a folder of its own, so the shared game
    // keeps none of it. The rules under the links are tried on the shared game.
    public class OtherPluginsTests
    {
        // A second game with the other plug-in's dll in its plugins folder and the settings of both.
        static GameProcess SecondGame(string plugin, string settings)
        {
            string root = Path.Combine(Path.GetTempPath(), "perfmod-i11-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "plugins"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, plugin + ".dll"), Path.Combine(root, "BepInEx", "plugins", plugin + ".dll"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", (plugin == "FarLands" ? "ru.ivest.farlands" : "com.renderheim") + ".cfg"), settings);
            return new GameProcess(root, "[Far builds]\nEnabled = true\nPreset = High\n", true);
        }

        // Waits until the text has come out after the given point of the output.
        static int WaitFor(GameProcess game, string text, int from = 0) => game.WaitFor(Regex.Escape(text), from, 60).Index;

        [Fact]
        public void FarLandsIsFollowedWarnedOfAndHandedOff()
        {
            using var game = SecondGame("FarLands", "[Buildings]\nEnabled = true\n");
            WaitFor(game, "Chainloader startup complete");
            WaitFor(game, "far builds: FarLands 1.0.0 found (its live reach read; land 4000 m, trees 2500 m; its far buildings on, to 2500 m, from 250 m)");
            WaitFor(game, "merged buildings: FarLands handoff connected");
            int drawing = WaitFor(game, "far builds: FarLands drawing (land 4000 m, its trees 2500 m)");
            WaitFor(game, "[Hud Center] " + FarLandsLink.BuildingsWarning);

            // Its reach changed in its settings file while the game runs: the frontier follows.
            string cfg = Path.Combine(game.Root, "BepInEx", "config", "ru.ivest.farlands.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("TerrainDistance = 4000", "TerrainDistance = 1200"));
            WaitFor(game, "far builds: FarLands drawing (land 1200 m, its trees 1200 m)", drawing);
            string text = File.ReadAllText(cfg);
            int general = text.LastIndexOf("Enabled = true", StringComparison.Ordinal);
            File.WriteAllText(cfg, text.Remove(general) + "Enabled = false" + text.Substring(general + "Enabled = true".Length));
            int notDrawing = WaitFor(game, "far builds: FarLands not drawing", drawing);

            // The plug-in's far terrain stood down while FarLands drew, and is back now it doesn't.
            game.Type("goto 300 0");
            Assert.True(WaitFor(game, "far terrain: edits", notDrawing) > notDrawing);
            string log = game.Output;
            Assert.DoesNotContain("far terrain: edits", log.Substring(0, notDrawing));
            Assert.Single(log.Split('\n'), l => l.StartsWith("[Warning:" + Plugin.ModName + "] " + FarLandsLink.BuildingsWarning));
            Assert.Contains(Plugin.ModName + ": " + FarLandsLink.BuildingsWarning, log);
            Assert.DoesNotContain("not installed", log);
        }

        [Fact]
        public void RenderHeimSettingsFeedTheFarViewAndAWordFallsBack()
        {
            using var game = SecondGame("RenderHeim", "[Fog]\nFog Density Multiplier = thick\n\n[Camera]\nCamera Far Plane Distance = 5000\n");
            WaitFor(game, "Chainloader startup complete");
            game.Type("spawn stone_wall 4", "wait 2", "quit");
            WaitFor(game, "far builds: RenderHeim found (fog x1, far plane 5000 m, its trees and rocks to 2000 m)");
            WaitFor(game, "> quit");
            Assert.DoesNotContain("far terrain: edits", game.Output);
        }

        static readonly Type Link = typeof(FarLandsLink);
        static void Set(string field, object value) => Link.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        // A FarLands whose live reach throws: its Enabled setting decides, its land distance is the reach.
        [Fact]
        public void WhenTheLiveReadFailsItsSettingsDecide()
        {
            FieldInfo[] state = Link.GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsInitOnly && !f.IsLiteral).ToArray();
            object[] was = state.Select(f => f.GetValue(null)).ToArray();
            try
            {
                var cfg = new ConfigFile(Path.Combine(TheGame.Root, "i11-farlands.cfg"));
                ConfigEntry<bool> on = cfg.Bind("General", "Enabled", true, "");
                Set("s_looked", true); Set("s_present", true); Set("s_told", false);
                Set("s_enabled", on);
                Set("s_terrain", cfg.Bind("General", "TerrainDistance", 3000f, ""));
                Set("s_forest", cfg.Bind("General", "ForestDistance", 5000f, ""));
                Set("s_active", (Func<bool>)(() => true));
                Set("s_size", (Func<float>)(() => throw new NullReferenceException("its far land is not made yet")));
                Set("s_next", -1f);
                Assert.Equal(3000f, FarLandsLink.Reach);
                Assert.Equal(3000f, FarLandsLink.ForestRange);
                Assert.Contains("far builds: FarLands could not be read (its far land is not made yet)", TheGame.Output());
                on.Value = false;
                Set("s_next", -1f);
                Assert.False(FarLandsLink.Drawing);
                Assert.Equal(0f, FarLandsLink.Reach);
                Set("s_enabled", null);
                Set("s_next", -1f);
                Assert.True(FarLandsLink.Drawing);
            }
            finally
            {
                for (int i = 0; i < state.Length; i++) state[i].SetValue(null, was[i]);
            }
        }

        // Whether the piece's triangles are drawn in its merged mesh (a cut triangle points three
        // times at one vertex).
        static bool InMergedMesh(WearNTear w)
        {
            var pieces = Far.Dict("s_pieces");
            if (!pieces.Contains(w)) return false;
            foreach (object rg in (System.Collections.IEnumerable)Far.F(pieces[w], "Ranges"))
            {
                int[] ix = ((Mesh)Far.F(Far.F(rg, "G"), "Mesh")).GetIndices(0);
                int start = (int)Far.F(rg, "Start"), count = (int)Far.F(rg, "Count");
                for (int i = start; i < start + count; i += 3)
                    if (ix[i] != ix[i + 1] || ix[i] != ix[i + 2]) return true;
            }
            return false;
        }

        // FarLands' two renderer writes, as its patched piece hider makes them, on a merged piece:
        // at every step the piece is drawn once, by its renderer, by the merged mesh or by FarLands.
        [Fact]
        public void FarLandsWritesAndTheMergeAgreeOnWhatIsHidden()
        {
            MethodInfo read = Link.GetMethod("BeforeBuildingHide", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo write = Link.GetMethod("SetBuildingHidden", BindingFlags.NonPublic | BindingFlags.Static);
            _ = TheGame.Root;
            Vector3 me = Player.m_localPlayer.transform.position;
            float x = Mathf.Floor(me.x / 64f) * 64f - 56f, z = Mathf.Floor(me.z / 64f) * 64f - 40f;
            TheGame.Type(FormattableString.Invariant($"spawn stone_floor 1 {x} {z}"));
            WearNTear w = null;
            for (int i = 0; i < 20 && w == null; i++, TheGame.Wait(0.25f))
                w = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                    .FirstOrDefault(p => Mathf.Abs(p.transform.position.x - x) < 0.1f && Mathf.Abs(p.transform.position.z - z) < 0.1f);
            MeshRenderer r = w.m_new.GetComponent<MeshRenderer>();
            try
            {
                for (int i = 0; i < 40 && !InMergedMesh(w); i++) TheGame.Wait(0.5f);
                Assert.True(InMergedMesh(w) && r.forceRenderingOff);

                // Switched on by FarLands while the merge draws it: its renderer stays off.
                write.Invoke(null, new object[] { r, false });
                Assert.True(r.forceRenderingOff);
                Assert.False(FarLandsLink.BuildingHidden(r));

                // Handed to FarLands: the merge lets go first, then FarLands switches it off.
                Assert.False((bool)read.Invoke(null, new object[] { r }));
                write.Invoke(null, new object[] { r, true });
                TheGame.Wait(3f);
                Assert.True(r.forceRenderingOff && FarLandsLink.BuildingHidden(r));
                Assert.False(InMergedMesh(w));

                // Back from FarLands: its own renderer shows until the merge takes it again.
                write.Invoke(null, new object[] { r, false });
                Assert.False(r.forceRenderingOff || InMergedMesh(w));
                for (int i = 0; i < 20 && !InMergedMesh(w); i++) TheGame.Wait(0.5f);
                Assert.True(InMergedMesh(w) && r.forceRenderingOff);
            }
            finally
            {
                if (FarLandsLink.BuildingHidden(r)) write.Invoke(null, new object[] { r, false });
                ZNetScene.instance.Destroy(w.gameObject);
                TheGame.Wait(1f);
            }
        }
    }
}
