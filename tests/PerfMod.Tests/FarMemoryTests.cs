/*
 * Checks the far view's graphics memory budget, the letting go of chunks, level choice, eviction
 * of cells and the memory log. Private state is reached by name through the Far helper, which
 * reads and writes fields (Get, Set, F), calls methods (Call) and builds private types (New).
 * Tests that change shared statics save them first and put them back in finally, so later tests
 * see the game as it was. Log checks take the output's length before acting and search only what
 * comes after it.
 */
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace PerfMod.Tests
{
    // Far view's graphics memory budget, residency and the memory log.
    public class FarMemoryTests
    {
        /// <summary>
        /// Touching the root makes sure the game exists before any test body runs; the value itself
        /// is dropped.
        /// </summary>
        public FarMemoryTests() => _ = TheGame.Root;

        /// <summary>
        /// Read afresh on each use, so it follows a card size changed earlier in the same test.
        /// </summary>
        static long Budget => (long)Far.Get("VramBudget");

        [Fact]
        public void BudgetIsWorkedOutFromTheCardsShareAndStated()
        {
            Far.On(() =>
            {
                TheGame.Wait(1.5f);
                // Card size in MB times 1048576 gives bytes, then scaled by the share; for
                // example, 8192 MB at a share of 0.25 gives 2048 MB.
                long share = (long)(SystemInfo.graphicsMemorySize * 1048576L * (float)Far.Get("FarVramShare"));
                // The share is held between a 64 MB floor and the cap in MB shifted to bytes.
                long want = System.Math.Max(64L << 20, System.Math.Min(share, (long)Far.Get("FarVramCapMb") << 20));
                Assert.Equal(want, Budget);
                // Shifting right by 20 turns the byte budget back into whole MB, as the log text
                // states it.
                Assert.Contains($"of a {want >> 20} MB budget", MergeRender.FarVramLine());
                Assert.Contains($"({want >> 20} MB if that can't be asked)", TheGame.Output());
            });
        }

        [Fact]
        public void GraphicsCardIsNotAskedOffWindows()
        {
            // Off Windows neither update finds the card, so it stays unavailable with a zero
            // budget.
            GpuMemory.Update();
            GpuMemory.Update();
            Assert.False(GpuMemory.Available);
            Assert.Equal(0L, GpuMemory.BudgetBytes);
            // After a pressure tick without a card, s_budget holds -1 and the budget falls back to
            // BaseBudget.
            Far.Call("PressureTick");
            Assert.Equal(-1L, Far.Get("s_budget"));
            Assert.Equal((long)Far.Get("BaseBudget"), Budget);
        }

        [Fact]
        public void BudgetHasAFloorAndACapAndRoomIsBelow60Percent()
        {
            int card = SystemInfo.graphicsMemorySize;
            long bytes = MergeRender.FarSuperBytes;
            try
            {
                // At 128 MB the test expects the 64 MB floor; at 1 << 20 MB, a terabyte, it
                // expects the cap.
                SystemInfo.graphicsMemorySize = 128;
                Assert.Equal(64L << 20, Budget);
                SystemInfo.graphicsMemorySize = 1 << 20;
                Assert.Equal((long)Far.Get("FarVramCapMb") << 20, Budget);
                long cells = (long)Far.Get("FarCellBytes");
                // Big-chunk bytes plus cell bytes at 59 % of the budget count as roomy and at 61 %
                // do not, bracketing the 60 % line.
                MergeRender.FarSuperBytes = Budget * 59 / 100 - cells;
                Assert.True(MergeRender.FarRoomy);
                MergeRender.FarSuperBytes = Budget * 61 / 100 - cells;
                Assert.False(MergeRender.FarRoomy);
            }
            finally { SystemInfo.graphicsMemorySize = card; MergeRender.FarSuperBytes = bytes; }
        }

        [Fact]
        public void ChunksNotDrawnAreLetGoTheOneDrawnLongestAgoFirst()
        {
            IDictionary supers = Far.Dict("s_supers");
            var live = supers.Keys.Cast<object>().ToDictionary(k => k, k => supers[k]);
            object lod = Far.Get("s_lodScale");
            long bytes = MergeRender.FarSuperBytes;
            var made = new System.Collections.Generic.List<GameObject>();
            try
            {
                // Emptied so only the three test chunks take part; the live ones come back in
                // finally.
                supers.Clear();
                // Levels as fine as can be, so none is dropped before the chunks are let go.
                Far.Set("s_lodScale", 0.001f);
                // Zeroed so that after three chunks it holds exactly 3 × 40 % = 120 % of the
                // budget.
                MergeRender.FarSuperBytes = 0;
                Vector3 me = ZNet.instance.GetReferencePosition();
                float size = (float)Far.Call("SizeOf", 0);
                object Chunk(float east, float lastDrawn)
                {
                    object sc = Far.New("SuperCell");
                    long key = 900000 + supers.Count;
                    Far.F(sc, "Key", key); Far.F(sc, "Size", size); Far.F(sc, "Origin", me + new Vector3(east, 0f, -size / 2f));
                    // Level 3 gets a game object, kept in made so finally destroys it.
                    made.Add(((GameObject[])Far.F(sc, "Levels"))[3] = new GameObject("test chunk"));
                    Far.F(sc, "LastDrawn", lastDrawn);
                    Far.F(sc, "Bytes", Budget * 4 / 10);
                    MergeRender.FarSuperBytes += Budget * 4 / 10;
                    supers[key] = sc;
                    return sc;
                }
                // At 120 % and a target of 90 %, one 40 % chunk must go (120 → 80). Both the 3000
                // and the 4000 chunks were last drawn at 1, before the one drawn at 3; of those
                // two the one at 4000 is farther, so it alone goes.
                object farthest = Chunk(5000f, 3f), nearer = Chunk(3000f, 1f), farther = Chunk(4000f, 1f);
                int from = TheGame.Output().Length;
                Far.Set("s_vramNext", 0f);
                Far.Call("SuperBudget", me);
                // Drawn longest ago first, the farther of two drawn alike, down to 90 % of the budget.
                Assert.True((bool)Far.F(farther, "Unloaded") && (bool)Far.F(farther, "BudgetOut"));
                Assert.False((bool)Far.F(nearer, "Unloaded"));
                Assert.False((bool)Far.F(farthest, "Unloaded"));
                Assert.Contains("far builds: 1 chunks not drawn let go from the graphics card", TheGame.Output().Substring(from));
                // A big chunk the player stands in is let go; one out of the loaded area is not.
                float clear = (float)Far.Call("ClearDistance", 0f), inner = 0f;
                Assert.True((bool)Far.Call("ChunkUnneeded", 0, me, 0f, clear, inner, me, true));
                Assert.False((bool)Far.Call("ChunkUnneeded", 0, me, clear + 100f, clear, inner, me, true));
            }
            finally
            {
                supers.Clear();
                foreach (var kv in live) supers[kv.Key] = kv.Value;
                Far.Set("s_lodScale", lod);
                MergeRender.FarSuperBytes = bytes;
                foreach (GameObject go in made) Object.Destroy(go);
            }
        }

        [Fact]
        public void LevelNeededFollowsThePixelSizeAtTheChunk()
        {
            object lod = Far.Get("s_lodScale");
            Camera cam = Camera.main;
            float fov = cam.fieldOfView;
            try
            {
                // A scale of 1 leaves the level to the pixel size alone.
                Far.Set("s_lodScale", 1f);
                int Level(float east, float ahead)
                {
                    object sc = Far.New("SuperCell");
                    Far.F(sc, "Size", 256f);
                    // A 256 m chunk whose origin sits 128 m back is centred on the camera's line,
                    // east by the given distance.
                    Far.F(sc, "Origin", cam.transform.position + new Vector3(east, 0f, -128f));
                    return (int)Far.Call("LevelNeeded", sc, ahead);
                }
                // A pixel at 60° and 1080 lines is about 1/935 of the distance; levels at 0.3, 0.6, 1.2, 2.4 m.
                Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { 300f, 800f, 1500f, 3000f }.Select(d => Level(d, 0f)));
                Assert.Equal(0, Level(800f, 300f));
                cam.fieldOfView = 90f;
                // At 90° a pixel is 2·tan 45° / 1080 ≈ 1/540 of the distance; 800/540 ≈ 1.48 m
                // passes 1.2 m but not 2.4 m, so level 2.
                Assert.Equal(2, Level(800f, 0f));
            }
            finally { Far.Set("s_lodScale", lod); cam.fieldOfView = fov; }
        }

        [Fact]
        public void FarCellsAreEvictedToStubsAndRefilledFromTheirFiles()
        {
            Far.On(() =>
            {
                Far.Base();
                int from = TheGame.Output().Length;
                Far.Goto(Far.Away);
                // Evicted, and counted as a stub in the periodic line.
                Assert.True(Far.Until(() => Far.Cell() is object c && (bool)Far.F(c, "Evicted") && Regex.IsMatch(TheGame.Output().Substring(from),
                    @"far mem: cells \d+ with arrays \(\d+k vertices\) \+ [1-9]\d* stubs"), 40f));
                object cell = Far.Cell();
                // An evicted cell's first group holds no packed data until a refill is asked for.
                Assert.Null(Far.F(((IList)Far.F(cell, "Groups"))[0], "Packed"));
                Far.Call("RequestRefill", cell);
                Assert.True(Far.Until(() => !(bool)Far.F(cell, "Evicted"), 10f));
                Assert.NotNull(Far.F(((IList)Far.F(cell, "Groups"))[0], "Packed"));
            });
        }

        [Fact]
        public void MemoryLogComesEveryTenSeconds()
        {
            bool log = Plugin.FarMemoryLog.Value;
            Far.On(() =>
            {
                try
                {
                    Plugin.FarMemoryLog.Value = true;
                    int from = TheGame.Output().Length;
                    // A 12 s wait covers one whole 10 s period, whatever point in it the switch
                    // fell on.
                    Assert.True(Far.Until(() => TheGame.Output().IndexOf("far vram: total", from) >= 0, 12f));
                    float first = Time.time;
                    // Later searches start from this first line, so the next match must be a new
                    // one.
                    from = TheGame.Output().IndexOf("far vram: total", from);
                    Assert.Matches(@"^far vram: total [\d.]+ MB \| big chunks \d+ .* \| vertices.* \| indices 16-bit [\d.]+ MB, 32-bit [\d.]+ MB \| counted \d+ \+ \d+ MB of a \d+ MB budget \| game on the card unknown .*as instances: ",
                        TheGame.Output().Substring(from).Split('\n')[0]);
                    Assert.True(Far.Until(() => TheGame.Output().IndexOf("far vram: total", from + 1) >= 0, 12f));
                    // Time.time is game time, so the gap is measured on the same clock as the log
                    // period.
                    Assert.InRange(Time.time - first, 9f, 11f);
                }
                finally { Plugin.FarMemoryLog.Value = log; }
            });
        }
    }
}
