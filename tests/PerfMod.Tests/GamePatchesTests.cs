/*
 * Compares the game with each performance switch on and off in the same running game. OnThenOff
 * runs a body first with the switch true, then false, and restores the switch afterwards. Each
 * test checks that what the player would see stays the same (objects made, water levels, loaded
 * zones, terrain heights) while the amount of work done changes. Game fields are read through
 * Harmony AccessTools field refs. One test counts CreateDestroyObjects passes with a temporary
 * postfix, and the last one invokes the terrain transpiler on a short instruction list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PerfMod.Tests
{
    // Streaming, water, floaters, zones and terrain builds: each compared on with off in the one game.
    public class GamePatchesTests
    {
        /// <summary>
        /// A field ref to the scene's instance table, so Live can read it without a reflection call
        /// each time.
        /// </summary>
        static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        static readonly AccessTools.FieldRef<WaterVolume, List<IWaterInteractable>> InWater =
            AccessTools.FieldRefAccess<WaterVolume, List<IWaterInteractable>>("m_inWater");
        /// <summary>
        /// Static, because Harmony calls the Counted postfix as a static method.
        /// </summary>
        static int s_full, s_skipped;

        /// <summary>
        /// Harmony passes __runOriginal as false when a prefix skipped the original, so every call
        /// lands in exactly one counter.
        /// </summary>
        static void Counted(bool __runOriginal) { if (__runOriginal) s_full++; else s_skipped++; }

        // Runs the body with the switch set each way, then puts it back.
        static void OnThenOff(ConfigEntry<bool> entry, Action<bool> body)
        {
            bool was = entry.Value;
            // The switch is set true first, then false; the finally block restores it even if an
            // assertion fails.
            try { foreach (bool on in new[] { true, false }) { entry.Value = on; body(on); } }
            finally { entry.Value = was; }
        }

        /// <summary>
        /// Keeps views that are not destroyed, that have a record of the prefab's hash, and that
        /// lie inside a square extending r either side of (x, z) in both axes.
        /// </summary>
        static List<ZNetView> Live(string prefab, float x, float z, float r) => Instances(ZNetScene.instance).Values
            .Where(v => v && v.GetZDO() != null && v.GetZDO().GetPrefab() == prefab.GetStableHashCode()
                && Mathf.Abs(v.transform.position.x - x) <= r && Mathf.Abs(v.transform.position.z - z) <= r).ToList();

        [Fact]
        public void StreamingSkipMakesTheSameObjectsAndSkipsIdlePasses()
        {
            var h = new Harmony("tests.count");
            // Counted runs after every CreateDestroyObjects call, whether it ran in full or was
            // skipped.
            h.Patch(AccessTools.Method(typeof(ZNetScene), "CreateDestroyObjects"), postfix: new HarmonyMethod(typeof(GamePatchesTests), nameof(Counted)));
            var seen = new List<string>();
            try
            {
                TheGame.Type("spawn wood_wall 3 -1280 0");
                OnThenOff(Plugin.CreateSkipOn, on =>
                {
                    TheGame.Type("goto -1280 0");
                    TheGame.Wait(1f);
                    // Records the sorted ids of the three walls for each setting, so the two runs
                    // can be compared at the end.
                    seen.Add(string.Join(",", Live("wood_wall", -1280, 0, 8).Select(v => v.GetZDO().m_uid.ID).OrderBy(i => i)));
                    // The counters are reset after a second of settling, so only the idle two
                    // seconds are counted.
                    s_full = s_skipped = 0;
                    TheGame.Wait(2f);
                    // With the skip on, idle passes must outnumber full ones more than tenfold,
                    // with at most four full passes; with it off, nothing is ever skipped.
                    if (on) Assert.True(s_skipped > 10 * s_full && s_full <= 4, $"{s_full} full, {s_skipped} skipped");
                    else Assert.Equal(0, s_skipped);
                    TheGame.Type("goto -1280 640");
                    // Moving 640 units away must unload the walls, so the next run makes them
                    // fresh.
                    Assert.Empty(Live("wood_wall", -1280, 0, 8));
                });
            }
            finally { h.UnpatchAll("tests.count"); }
            Assert.Equal(3, seen[0].Split(',').Length);
            // Both settings make the same three objects.
            Assert.Equal(seen[0], seen[1]);
        }

        [Fact]
        public void StreamingVerdictFallsWithANewObjectAndLastsAtMostASecond()
        {
            TheGame.Type("goto -1920 0");
            TheGame.Wait(1.5f);
            // A new object is a sector change: made on the very frame it appears, though all is idle.
            GameMain.Send("spawn wood_wall -1920 8");
            GameMain.Frames(1);
            ZNetView wall = Assert.Single(Live("wood_wall", -1920, 8, 1));
            // A change no hook sees (the object gone behind the scene's back) is caught by the pass a
            // second after the last full one, and the object is made again on the next.
            UnityEngine.Object.Destroy(wall.gameObject);
            GameMain.Frames(1);
            // 1.5 seconds covers the catching pass a second later plus the pass after it that
            // makes the wall again.
            TheGame.Wait(1.5f);
            Assert.Single(Live("wood_wall", -1920, 8, 1));
        }

        [Fact]
        public void WaterMaterialGetsTheSameTimeAndIsFetchedOnceASecond()
        {
            var waterTime = AccessTools.StaticFieldRefAccess<float>(AccessTools.Field(typeof(WaterVolume), "s_waterTime"));
            var values = AccessTools.Field(typeof(Material), "m_values");
            // The volumes of the zones left behind are destroyed, and forgotten.
            TheGame.Type("goto 0 640", "goto 0 0");
            // Every volume still kept in WaterMat.Cache must be alive after the zones left behind
            // are destroyed.
            Assert.All(((IDictionary)AccessTools.Field(typeof(WaterMat), "Cache").GetValue(null)).Keys.Cast<WaterVolume>(), v => Assert.True(v));
            MeshRenderer r = WaterVolume.Instances.First(v => v).m_waterSurface;
            OnThenOff(Plugin.WaterMatOn, on =>
            {
                GameMain.Frames(2);
                // With either setting, the material's _WaterTime must equal the game's own water
                // time.
                Assert.Equal(waterTime(), (float)((Dictionary<int, object>)values.GetValue(r.sharedMaterial))[Shader.PropertyToID("_WaterTime")]);
                // A fresh material each frame: a fetch of the renderer's own copy shows as a new one.
                int frames = 0, fetches = 0;
                // Every frame for two seconds the renderer gets a fresh material; if it holds a
                // different one after the frame, the game fetched its own copy.
                for (float until = Time.time + 2f; Time.time < until; frames++)
                {
                    Material m = new Material(r.sharedMaterial);
                    r.sharedMaterial = m;
                    GameMain.Frames(1);
                    if (r.sharedMaterial != m) fetches++;
                }
                // With the switch on, about one fetch a second is allowed, so 1 to 3 in two
                // seconds; with it off, every frame fetches.
                if (on) Assert.InRange(fetches, 1, 3);
                else Assert.Equal(frames, fetches);
            });
        }

        static void AssertLevels(IEnumerable<Component> floaters)
        {
            foreach (Component f in floaters)
            {
                // Single requires exactly one live volume to list the floater.
                WaterVolume vol = WaterVolume.Instances.Single(v => v && InWater(v).Contains((IWaterInteractable)f));
                float level = f is Character c ? c.m_liquidLevel : ((ItemDrop)f).m_liquidLevel;
                // The stored level must match the game's surface at the floater's position
                // exactly.
                Assert.Equal(vol.GetWaterSurface(f.transform.position, 1f), level);
            }
        }

        [Fact]
        public void FloatersGetTheGamesWaterSurfaceOnAndOff()
        {
            TheGame.Type("goto 0 -320", "spawn wood 4 60 -322");
            TheGame.Wait(1f);
            var floaters = ItemDrop.s_instances.Where(i => i.transform.position.x >= 59 && i.transform.position.x <= 63)
                .Cast<Component>().Append(Player.m_localPlayer).ToList();
            // The four pieces of wood plus the player.
            Assert.Equal(5, floaters.Count);
            OnThenOff(Plugin.FloatersOn, on =>
            {
                GameMain.Frames(1);
                AssertLevels(floaters);
                Assert.NotEqual(30f, Player.m_localPlayer.m_liquidLevel);
            });
        }

        [Fact]
        public void FloaterListWithDeadEntriesIsCleanedAndTheRestStillFloat()
        {
            TheGame.Type("goto 0 -320", "spawn wood 4 70 -322");
            TheGame.Wait(1f);
            List<ItemDrop> items = ItemDrop.s_instances.Where(i => i.transform.position.x >= 69 && i.transform.position.x <= 73).ToList();
            WaterVolume vol = WaterVolume.Instances.Single(v => v && InWater(v).Contains(items[0]));
            // A null entry is placed in the list, and two items are destroyed while still on it.
            InWater(vol).Insert(1, null);
            ZNetScene.instance.Destroy(items[0].gameObject);
            ZNetScene.instance.Destroy(items[2].gameObject);
            GameMain.Frames(2);
            // After two frames, every entry left in the list is non-null and has a live transform.
            Assert.Equal(InWater(vol).Count, InWater(vol).Count(f => f != null && f.GetTransform()));
            Assert.Contains((IWaterInteractable)items[3], InWater(vol));
            // The surviving items still get the correct water level.
            AssertLevels(new Component[] { items[1], items[3] });
        }

        [Fact]
        public void ZonesUnloadTheSameWithMovableAndStaticObjects()
        {
            TheGame.Type("goto 1280 0", "spawn raft 1344 0", "spawn wood_wall 1408 64");
            TheGame.Wait(1f);
            ZNetView raft = Assert.Single(Live("raft", 1344, 0, 1));
            var kept = new Vector2s(22, 0);
            OnThenOff(Plugin.ZoneUnloadOn, on =>
            {
                // Each run starts at 1280 0 so the zones and the wall are loaded again.
                TheGame.Type("goto 1280 0");
                TheGame.Wait(0.5f);
                Assert.Single(Live("wood_wall", 1408, 64, 1));
                // Carried off by the sea into a zone the player then leaves behind.
                raft.transform.position = new Vector3(1408f, 30f, 0f);
                TheGame.Type("goto 1216 0");
                Assert.True(ZoneSystem.instance.IsZoneLoaded(kept));
                Assert.False(ZoneSystem.instance.IsZoneLoaded(new Vector2s(22, 1)));
                raft.transform.position = new Vector3(1344f, 30f, 0f);
                GameMain.Frames(2);
                // Once the raft is back, zone kept must unload within two frames.
                Assert.False(ZoneSystem.instance.IsZoneLoaded(kept));
            });
        }

        [Fact]
        public void TerrainBuildsAreTheSameAndMoreThan16AreKept()
        {
            HeightmapBuilder b = HeightmapBuilder.instance;
            IList ready = (IList)AccessTools.Field(typeof(HeightmapBuilder), "m_ready").GetValue(b);
            IList toBuild = (IList)AccessTools.Field(typeof(HeightmapBuilder), "m_toBuild").GetValue(b);
            var c = new Vector3(5000f, 0f, 5000f);
            var builds = new List<HeightmapBuilder.HMBuildData>();
            OnThenOff(Plugin.TerrainCacheOn, on =>
            {
                if (on)
                {
                    // The lists are read under the builder's m_lock. With the cache on, more than
                    // 16 finished builds must be kept.
                    lock (AccessTools.Field(typeof(HeightmapBuilder), "m_lock").GetValue(b)) Assert.True(ready.Count > 16, ready.Count + " ready");
                    // Background builds queued first: a waiting zone goes ahead of them.
                    for (int i = 0; i < 20; i++) b.RequestTerrain(new Vector3(-5000f - 512f * i, 0f, 0f), 512, 1f, true, WorldGenerator.instance);
                }
                // The same land asked for with each setting; the distant flag differs, so neither is found ready.
                builds.Add(b.RequestTerrainSync(c, 32, 2f, !on, WorldGenerator.instance));
                // The sync request returns while at least 10 of the 20 background builds are still
                // queued, so it was not made to wait behind them.
                if (on) lock (AccessTools.Field(typeof(HeightmapBuilder), "m_lock").GetValue(b)) Assert.True(toBuild.Count >= 10, toBuild.Count + " still queued");
            });
            Assert.True(builds[0].IsEqual(c, 32, 2f, false, WorldGenerator.instance));
            // Both settings must give the same base heights.
            Assert.Equal(builds[0].m_baseHeights, builds[1].m_baseHeights);
        }

        [Fact]
        public void TranspilerFindsExactlyOne16()
        {
            _ = TheGame.Root;
            // The real patch logged no warning, so it found exactly one 16.
            Assert.DoesNotContain("terrain: expected one 16", TheGame.Output());
            // Two 16s and a return, to drive the transpiler's mismatch path.
            var code = new[] { new CodeInstruction(OpCodes.Ldc_I4_S, (sbyte)16), new CodeInstruction(OpCodes.Ldc_I4_S, (sbyte)16), new CodeInstruction(OpCodes.Ret) };
            var result = ((IEnumerable<CodeInstruction>)AccessTools.Method(typeof(TerrainCache), "CapTranspiler").Invoke(null, new object[] { code })).ToList();
            // Both 16s are replaced by calls, and the log reports the count.
            Assert.Equal(2, result.Count(i => i.opcode == OpCodes.Call));
            Assert.Contains("terrain: expected one 16 in BuildThread, replaced 2", TheGame.Output());
        }
    }
}
