/*
 * Checks, against the one game started for the whole run, that the plug-in loads and answers the
 * status command, that the streaming switch reaches its settings file, and that old settings are
 * carried over once.
 */
using System.IO;
using BepInEx.Bootstrap;
using Xunit;

namespace PerfMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsAndAnswersPerfStatus()
        {
            string said = TheGame.Type("perf status");
            Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
            Assert.Contains(Plugin.ModName + " " + Plugin.Version + ": merged buildings on", said);
            Assert.DoesNotContain("not installed", TheGame.Output());
        }

        [Fact]
        public void SwitchIsSavedInTheSettingsFile()
        {
            string said = TheGame.Type("perf streaming off", "perf status");
            Assert.Contains("object streaming skip off", said);
            string cfg = File.ReadAllText(Path.Combine(TheGame.Config, Plugin.Guid + ".cfg"));
            Assert.Contains("SkipIdleChecks = false", cfg);
            // The game and its settings outlive this test, so the switch is turned back on for
            // later tests.
            TheGame.Type("perf streaming on");
        }

        [Fact]
        public void OldSettingsAreCarriedOverOnce()
        {
            Assert.Equal("from the old file", Plugin.LastTune.Value);
            string log = TheGame.Output();
            int first = log.IndexOf("settings carried over from com.example.perfmod.cfg");
            Assert.True(first >= 0);
            // Searching past the first hit finds no second carry-over message anywhere in the log.
            Assert.Equal(-1, log.IndexOf("settings carried over", first + 1));
        }
    }
}
