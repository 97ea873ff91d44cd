/*
 * Checks far view in the shared game. A base of 40 walls is built once and its far cells are
 * written to disk. The tests then walk away and back, switch settings and inspect MergeRender's
 * private state to see cells and chunks drawn, rebuilt, cached, trimmed and idled. The Far helper
 * reaches MergeRender's private methods, fields and nested types by reflection. Its On method
 * wraps a test, turning far view on and putting settings and the player back afterwards. The tests
 * after the rules marker build groups, cells and chunk levels in memory, checking file round
 * trips, both simplifiers and vertex packing without the world.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PerfMod.Tests
{
    // Reaches the far view's own parts of MergeRender (private), and runs a body with far view on.
    static class Far
    {
        /// <summary>
        /// Every member kind, so private, static and instance members are all found.
        /// </summary>
        const BindingFlags All = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Type MR = typeof(Plugin).Assembly.GetType("PerfMod.MergeRender");

        /// <summary>
        /// Takes the first method with that name and argument count; overloads of equal count
        /// aren't told apart.
        /// </summary>
        public static object Call(string name, params object[] a) =>
            MR.GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == a.Length).Invoke(null, a);
        /// <summary>
        /// A field of that name if there is one, otherwise a property.
        /// </summary>
        public static object Get(string name) =>
            MR.GetField(name, All) is FieldInfo f ? f.GetValue(null) : MR.GetProperty(name, All).GetValue(null);
        /// <summary>
        /// Setting reaches fields only; properties can only be read, through Get.
        /// </summary>
        public static void Set(string name, object v) => MR.GetField(name, All).SetValue(null, v);
        /// <summary>
        /// Uses the nested type's parameterless constructor.
        /// </summary>
        public static object New(string type) => Activator.CreateInstance(MR.GetNestedType(type, All));
        public static object F(object o, string name) =>
            o.GetType().GetField(name, All) is FieldInfo f ? f.GetValue(o) : o.GetType().GetProperty(name, All).GetValue(o);
        /// <summary>
        /// As with Set, this setter form reaches fields only.
        /// </summary>
        public static void F(object o, string name, object v) => o.GetType().GetField(name, All).SetValue(o, v);
        public static IDictionary Dict(string name) => (IDictionary)Get(name);
        /// <summary>
        /// The folder MergeRender keeps, or, while that is null, the one FarDirNow works out.
        /// </summary>
        public static string Dir => (string)Get("s_farDir") ?? (string)Call("FarDirNow");

        // A group of vertices and triangles as a far cell holds it.
        public static object Group(Vector3[] pos, Vector3[] nrm, Vector4[] uv, int[] tri)
        {
            // Every group made here gets the same material key.
            object g = New("FarGroup");
            F(g, "MatKey", "stone|Custom/Piece"); F(g, "Pos", pos); F(g, "Nrm", nrm); F(g, "Tri", tri);
            ((Vector4[][])F(g, "U"))[0] = uv;
            return g;
        }

        // An n × n grid over size metres with heights from h, its triangles and its normals (up).
        public static object Grid(int n, float size, Func<float, float, float> h)
        {
            // With n 5 and size 4 the points are 1 m apart, giving 25 vertices and 32 triangles; n
            // must be at least 2.
            var pos = new Vector3[n * n];
            var nrm = new Vector3[n * n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // Row i runs along z and column j along x, so vertex i*n+j sits at (j, i)
                    // times the spacing.
                    float x = size * j / (n - 1), z = size * i / (n - 1);
                    pos[i * n + j] = new Vector3(x, h(x, z), z);
                    nrm[i * n + j] = Vector3.up;
                }
            var tri = new System.Collections.Generic.List<int>();
            for (int i = 0; i + 1 < n; i++)
                for (int j = 0; j + 1 < n; j++)
                {
                    int a = i * n + j;
                    // Each square splits into two triangles along its diagonal from a+1 to a+n.
                    tri.AddRange(new[] { a, a + n, a + 1, a + 1, a + n, a + n + 1 });
                }
            // There are no texture coordinates, so Group puts null in the first channel.
            return Group(pos, nrm, null, tri.ToArray());
        }

        public static bool Until(Func<bool> done, float seconds)
        {
            // Uses game time, polled every half second, so the limit counts time the game ran.
            float end = Time.time + seconds;
            while (!done())
            {
                if (Time.time > end) return false;
                TheGame.Wait(0.5f);
            }
            return true;
        }

        public static void Goto(Vector3 p) => TheGame.Type(FormattableString.Invariant($"goto {p.x} {p.z}"));

        // Far view on (built from what the player saw: WholeWorld off); settings and the player's
        // place as they were after.
        public static void On(Action body)
        {
            // Settings and place are read before the body, so the finally block can put them all
            // back even when an assertion throws.
            bool far = Plugin.FarOn.Value, world = Plugin.FarWorldOn.Value;
            Vector3 at = Player.m_localPlayer.transform.position;
            try
            {
                Plugin.FarWorldOn.Value = false;
                Plugin.FarOn.Value = true;
                body();
            }
            finally
            {
                Plugin.FarOn.Value = far;
                Plugin.FarWorldOn.Value = world;
                // The player goes back to where the test began, so the next test starts there.
                Goto(at);
            }
        }

        // A base of 40 pieces at Home, built once and merged, with its far cells on disk.
        public static readonly Vector3 Home = new Vector3(-4000f, 0f, -4000f);
        /// <summary>
        /// 900 m east of the base, past the game's own range.
        /// </summary>
        public static readonly Vector3 Away = Home + new Vector3(900f, 0f, 0f);
        public static long[] BaseCells;

        public static void Base()
        {
            // Built once per run; later tests reuse the walls and cells.
            if (BaseCells != null) return;
            Goto(Home);
            TheGame.Type(FormattableString.Invariant($"spawn stone_wall 40 {Home.x} {Home.z}"));
            // The walls spread over about 12 m; if that crosses a cell border, the base has two
            // cells.
            long a = (long)Call("CellOf", Home), b = (long)Call("CellOf", Home + new Vector3(12f, 0f, 12f));
            BaseCells = a == b ? new[] { a } : new[] { a, b };
            // Waits up to 60 s for each cell's far file to be written.
            Assert.True(Until(() => BaseCells.All(id => File.Exists((string)Call("FarPath", id, false))), 60f));
        }

        // A far cell of the base, once it is known in memory.
        public static object Cell() => Dict("s_far")[BaseCells[0]];

        // The base is drawn far: its cell on its own, or a chunk over it.
        public static bool Drawn()
        {
            object c = Cell();
            // The cell itself is drawn: shown, with its object active and named as a far object.
            if (c != null && (bool)F(c, "Shown") && F(c, "Go") is GameObject go && go.activeInHierarchy && go.name.StartsWith("far ")) return true;
            // Otherwise a chunk of tier 0 or 1 over the cell's origin counts, when it is drawn at
            // a level of 0 or above.
            Vector3 o = (Vector3)Call("OriginOf", BaseCells[0], false);
            for (int tier = 0; tier < 2; tier++)
                if (Dict("s_supers")[Call("SuperKey", o, tier)] is object sc && (bool)F(sc, "Drawn") && (int)F(sc, "Level") >= 0) return true;
            return false;
        }
    }

    // Far copies of bases, drawn past the game's range.
    public class FarViewTests
    {
        /// <summary>
        /// Touching the root starts the shared game before any test body runs.
        /// </summary>
        public FarViewTests() => _ = TheGame.Root;

        [Fact]
        public void CellsAreCapturedAndDrawnFarAway()
        {
            Far.On(() =>
            {
                Far.Base();
                Far.Goto(Far.Away);
                // From 900 m the base is drawn far within 30 s, while no real piece is left within
                // 60 m of Home.
                Assert.True(Far.Until(Far.Drawn, 30f));
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None), w => Vector3.Distance(w.transform.position, Far.Home) < 60f);
                Far.Goto(Far.Home);
                // Back home the game's own pieces take over and the far copy stops being drawn.
                Assert.True(Far.Until(() => !Far.Drawn(), 30f));
            });
        }

        [Fact]
        public void ChunksAreBuiltSavedAndRebuiltForTheSimplifier()
        {
            var simplifier = Plugin.FarSimplifierCfg.Value;
            Far.On(() =>
            {
                try
                {
                    Far.Base();
                    Far.Goto(Far.Away);
                    // The key and file of the tier-0 chunk over the base's first cell.
                    long key = (long)Far.Call("SuperKey", (Vector3)Far.Call("OriginOf", Far.BaseCells[0], false), 0);
                    string sup = (string)Far.Call("SuperPath", key);
                    // Built, and with Quadric its shaped build done after the quick Cluster copy.
                    Assert.True(Far.Until(() => File.Exists(sup) && Far.Dict("s_supers")[key] is object sc && (bool)Far.F(sc, "Built")
                        && !(bool)Far.F(sc, "Building") && !Far.Dict("s_superDirty").Contains(key)
                        && !((System.Collections.Generic.HashSet<long>)Far.Get("s_quadLater")).Contains(key), 60f));
                    var levels = (GameObject[])Far.F(Far.Dict("s_supers")[key], "Levels");
                    // The finest level's object is a far chunk.
                    Assert.StartsWith("far super ", levels[0].name);
                    DateTime written = File.GetLastWriteTimeUtc(sup);
                    // Switches to whichever simplifier isn't on now, which makes every chunk be
                    // built again.
                    string said = TheGame.Type(Plugin.FarSimplifierCfg.Value == MergeRender.FarSimplifier.Quadric ? "perf simplifier cluster" : "perf simplifier quadric");
                    Assert.Contains("far chunks are built again", said);
                    // The chunk file is rewritten within 60 s, seen by a new write time.
                    Assert.True(Far.Until(() => File.GetLastWriteTimeUtc(sup) != written, 60f));
                }
                finally { Plugin.FarSimplifierCfg.Value = simplifier; }
            });
        }

        [Fact]
        public void PresetIsSetByNameAndAnUnknownWordLeavesIt()
        {
            var preset = Plugin.FarPresetCfg.Value;
            try
            {
                // The preset is set by name and stored in the config; Medium sets the near ring to
                // 1000 m.
                string said = TheGame.Type("perf preset medium");
                Assert.Contains("far view preset Medium (set in the config", said);
                Assert.Equal(MergeRender.FarPreset.Medium, Plugin.FarPresetCfg.Value);
                Assert.Equal(1000f, (float)Far.Get("FarNearRing"));
                // An unknown word leaves the preset where it was.
                TheGame.Type("perf preset nonsense");
                Assert.Equal(MergeRender.FarPreset.Medium, Plugin.FarPresetCfg.Value);
                int from = TheGame.Output().Length;
                // Setting Auto from the config logs the pick it made from the graphics card.
                Plugin.FarPresetCfg.Value = MergeRender.FarPreset.Auto;
                Assert.Contains("(picked by the PC: card", TheGame.Output().Substring(from));
            }
            finally { Plugin.FarPresetCfg.Value = preset; }
        }

        [Fact]
        public void SavedCellsAreFoundAgainAndBadFilesRemoved()
        {
            // The cell size is saved and put back in the finally block, because the folder depends
            // on it.
            int size = Plugin.MergeCellSize.Value;
            Far.On(() =>
            {
                try
                {
                    Far.Base();
                    string dir = Far.Dir, bad = Path.Combine(dir, "00000000DEADBEEF.far");
                    // A file with a far name but no far content, dropped into the folder.
                    File.WriteAllText(bad, "not a far file");
                    // Switching between 64 and 32 moves far view to another folder, named with the
                    // size.
                    Plugin.MergeCellSize.Value = size == 64 ? 32 : 64;
                    TheGame.Wait(1f);
                    Assert.EndsWith("-" + Plugin.MergeCellSize.Value, Far.Dir);
                    int from = TheGame.Output().Length;
                    // Back to the first size, the first folder is scanned again.
                    Plugin.MergeCellSize.Value = size;
                    Assert.True(Far.Until(() => TheGame.Output().IndexOf("saved cells for this world", from) >= 0, 10f));
                    // The scan removes the bad file as one of an older format and logs it.
                    Assert.Contains("; 1 of an older format removed", TheGame.Output().Substring(from));
                    Assert.False(File.Exists(bad));
                    Assert.Equal(dir, Far.Dir);
                    // The base's cells are known on disk again after the rescan.
                    Assert.All(Far.BaseCells, id => Assert.True(Far.Dict("s_farDisk").Contains(id)));
                }
                finally { Plugin.MergeCellSize.Value = size; }
            });
        }

        [Fact]
        public void CacheOfTheOlderNameIsMovedOnce()
        {
            // The cache folder under the plug-in's name without spaces, and a folder named PerfMod
            // beside it.
            string root = Path.Combine(BepInEx.Paths.CachePath, Plugin.ModName.Replace(" ", "")), old = Path.Combine(BepInEx.Paths.CachePath, "PerfMod");
            // Reading Dir makes sure the folder exists before it is moved.
            _ = Far.Dir;
            Directory.Move(root, old);
            // Working out the folder again moves it back from PerfMod to the current name.
            Far.Call("FarDirNow");
            Assert.True(Directory.Exists(root));
            Assert.False(Directory.Exists(old));
        }

        [Fact]
        public void CacheIsCappedFromTheDriveAndTrimmedFarthestFirst()
        {
            // With far view on, the log states the cache cap worked out from the drive within 5 s.
            Far.On(() => Assert.True(Far.Until(() => TheGame.Output().Contains("far builds: cache cap "), 5f)));
            string dir = Path.Combine(TheGame.Root, "trim-test");
            Directory.CreateDirectory(dir);
            // The cap and byte count are saved and restored in the finally block, because Trim
            // overwrites them.
            object cap = Far.Get("s_diskCap"), bytes = Far.Get("FarDiskBytes");
            try
            {
                Vector3 me = ZNet.instance.GetReferencePosition();
                // The player's cell; the test files are named for cells east of it.
                int cx = Mathf.FloorToInt(me.x / MergeRender.CellSize), cz = Mathf.FloorToInt(me.z / MergeRender.CellSize);
                // Cells 0 (here), 200, 300 and 400 cells east; only the one here is within reach.
                string[] files = new[] { 0, 300, 400, 200 }.Select(dx =>
                {
                    // A cell's file name is its x index in the high 32 bits and z in the low 32,
                    // as 16 hex digits; the uint cast keeps a negative z from spilling into x.
                    string p = Path.Combine(dir, ((long)(cx + dx) << 32 | (uint)cz).ToString("X16") + ".far");
                    // The cell here is 5000 bytes and the three distant ones 1000 each, 8000 in
                    // all; the files are kept in the order 0, 300, 400, 200.
                    File.WriteAllBytes(p, new byte[dx == 0 ? 5000 : 1000]);
                    return p;
                }).ToArray();
                // What the drive scan hands over: the folder's files, their sizes, the drive.
                void Trim(long cap, long free = 1L << 40)
                {
                    // A scan of the test folder built by hand, on a 2 TiB drive with 1 TiB free
                    // unless free is given.
                    object scan = Far.New("DiskScan");
                    var found = new DirectoryInfo(dir).GetFiles().ToList();
                    Far.F(scan, "Files", found); Far.F(scan, "Total", found.Sum(f => f.Length));
                    Far.F(scan, "Free", free); Far.F(scan, "Drive", 1L << 41);
                    Far.Set("s_diskCap", cap);
                    Far.Call("DiskTrim", scan);
                }
                // 8000 bytes over a 7500 cap: the farthest, 400, goes first, and 300 goes too
                // although 7000 would fit, leaving 6000.
                Trim(7500L);
                Assert.Equal(new[] { true, false, false, true }, files.Select(File.Exists));
                int from = TheGame.Output().Length;
                // Under a 2000 cap, cell 200 goes as well; the 5000 bytes here stay because they
                // are within reach, and the log says so.
                Trim(2000L);
                Assert.Equal(new[] { true, false, false, false }, files.Select(File.Exists));
                Assert.Contains("what is within reach alone is over the cache cap", TheGame.Output().Substring(from));
                // A drive short of a twentieth free takes no more writes until it has room again.
                Trim(1L << 40, 50L << 30);
                // With a 1 TiB cap nothing is trimmed, but 50 GiB free on a 2 TiB drive is under a
                // twentieth, about 102 GiB, so writing stops; 1 TiB free starts it again.
                Assert.False(MergeRender.FarWriting);
                Trim(1L << 40);
                Assert.True(MergeRender.FarWriting);
            }
            finally { Far.Set("s_diskCap", cap); Far.Set("FarDiskBytes", bytes); Directory.Delete(dir, true); }
        }

        [Fact]
        public void CachesOfWorldsNotPlayedFor60DaysGo()
        {
            // Two other world folders beside this world's: 123-32 and 123-324.
            string dir = Far.Dir, other = Path.Combine(Path.GetDirectoryName(dir), "123-32"), recent = other + "4";
            DateTime written = Directory.GetLastWriteTimeUtc(dir);
            Directory.CreateDirectory(other);
            Directory.CreateDirectory(recent);
            // One was last written 61 days ago, the other 59.
            Directory.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddDays(-61));
            Directory.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-59));
            // This world's folder is made 90 days old, yet it is the one handed to TrimCache and
            // is kept.
            Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow.AddDays(-90));
            Far.Call("TrimCache", dir);
            // Only the folder past 60 days is removed.
            Assert.False(Directory.Exists(other));
            Assert.True(Directory.Exists(recent));
            Assert.True(Directory.Exists(dir));
            // Cleans up and puts this folder's write time back.
            Directory.Delete(recent);
            Directory.SetLastWriteTimeUtc(dir, written);
        }

        [Fact]
        public void FarViewIdlesInThickFogAndReachesItsDistance()
        {
            float distance = Plugin.FarDistanceCfg.Value;
            Far.On(() =>
            {
                try
                {
                    // Gives far view a second to settle before the weather changes.
                    TheGame.Wait(1f);
                    TheGame.Type("weather fog");
                    // Thick fog sets far view idle within 3 s; the log names the 78 m loaded area
                    // it can't see past.
                    Assert.True(Far.Until(() => MergeRender.FarIdleNow, 3f));
                    Assert.Contains("far builds: idle, the fog hides everything past the loaded area (78 m)", TheGame.Output());
                    int from = TheGame.Output().Length;
                    TheGame.Type("weather clear");
                    // Clear weather brings it back, seen to 1000 m.
                    Assert.True(Far.Until(() => !MergeRender.FarIdleNow, 3f));
                    Assert.Contains("far builds: active, seen to 1000 m", TheGame.Output().Substring(from));
                    // With the distance as the test setup leaves it, the build reach is the
                    // preset's reach, capped at 2000 m.
                    Assert.Equal(Mathf.Min(2000f, (float)Far.Get("s_presetReach")), (float)Far.Get("BuildReach"));
                    // A distance set by hand is taken as it is: 700 m, and 2500 m past that cap.
                    Plugin.FarDistanceCfg.Value = 700f;
                    Assert.Equal(700f, (float)Far.Get("BuildReach"));
                    Plugin.FarDistanceCfg.Value = 2500f;
                    Assert.Equal(2500f, (float)Far.Get("BuildReach"));
                }
                finally
                {
                    TheGame.Type("weather clear");
                    Plugin.FarDistanceCfg.Value = distance;
                }
            });
        }

        // The rules the far cells and chunks rest on.

        [Fact]
        public void FarFileRoundTripsAndReadsAsAStub()
        {
            // A 5 by 5 grid over 4 m, sloping 0.1 m per metre along x, packed before it is
            // written.
            object g = Far.Grid(5, 4f, (x, z) => x * 0.1f);
            Far.Call("Pack", g);
            object cell = Far.New("FarCell");
            // A cell with a made-up id, origin and cluster size, holding that one group.
            Far.F(cell, "Id", 77L); Far.F(cell, "Origin", new Vector3(64f, 0f, -32f)); Far.F(cell, "Cluster", 0.5f);
            ((IList)Far.F(cell, "Groups")).Add(g);
            string path = Path.Combine(TheGame.Root, "roundtrip.far");
            Far.Call("FarWrite", path, cell);
            // Read once in full and once as a stub; the file is deleted before the checks.
            object back = Far.Call("FarRead", path), stub = Far.Call("FarReadStub", path);
            File.Delete(path);
            // Both readings carry the id, origin and cluster size.
            foreach (object c in new[] { back, stub })
            {
                Assert.Equal(77L, Far.F(c, "Id"));
                Assert.Equal(new Vector3(64f, 0f, -32f), Far.F(c, "Origin"));
                Assert.Equal(0.5f, Far.F(c, "Cluster"));
            }
            object bg = ((IList)Far.F(back, "Groups"))[0], sg = ((IList)Far.F(stub, "Groups"))[0];
            // The full read gives back the packed vertices, triangles, layout and bounds as
            // written.
            Assert.Equal((float[])Far.F(g, "Packed"), (float[])Far.F(bg, "Packed"));
            Assert.Equal((int[])Far.F(g, "Tri"), (int[])Far.F(bg, "Tri"));
            Assert.Equal(Far.F(g, "Layout"), Far.F(bg, "Layout"));
            Assert.Equal(Far.F(g, "PackedBounds"), Far.F(bg, "PackedBounds"));
            // The stub knows the vertex count, 25, but holds no vertex data and is marked evicted.
            Assert.Equal(25, Far.F(sg, "VertexCount"));
            Assert.True((bool)Far.F(stub, "Evicted"));
            Assert.Null(Far.F(sg, "Packed"));
        }

        [Fact]
        public void SupFileRoundTripsByItsSignature()
        {
            // The chunk key and the signature 5 are just values here.
            const long key = 0x7EADBEEF00000001L;
            // A List of the private group type, made by reflection, holding one group.
            IList Level(object g) { var l = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(g.GetType())); l.Add(g); return l; }
            object fine = Far.Grid(5, 4f, (x, z) => 0f), coarse = Far.Grid(2, 4f, (x, z) => 0f);
            // Four levels: 0 is fine, 1 is left null, 2 and 3 are coarse.
            Array levels = Array.CreateInstance(Level(fine).GetType(), 4);
            levels.SetValue(Level(fine), 0); levels.SetValue(Level(coarse), 2); levels.SetValue(Level(coarse), 3);
            try
            {
                // Written with signature 5, then read from level 0.
                Far.Call("SuperWrite", key, 5L, levels);
                var back = (Array)Far.Call("SuperRead", key, 5L, 0);
                // The level never made comes back null.
                Assert.Null(back.GetValue(1));
                Assert.Equal((float[])Far.F(fine, "Packed"), (float[])Far.F(((IList)back.GetValue(0))[0], "Packed"));
                Assert.Equal((int[])Far.F(coarse, "Tri"), (int[])Far.F(((IList)back.GetValue(3))[0], "Tri"));
                // Another signature, 6, reads as nothing.
                Assert.Null(Far.Call("SuperRead", key, 6L, 0));
                // From level 1, which was never made: the finer level 0 stands in.
                back = (Array)Far.Call("SuperRead", key, 5L, 1);
                Assert.NotNull(back.GetValue(0));
                Assert.Null(back.GetValue(1));
                Assert.NotNull(back.GetValue(2));
                // From level 2 on, the finer levels are not read.
                back = (Array)Far.Call("SuperRead", key, 5L, 2);
                Assert.Null(back.GetValue(0));
                // The signature saved in the file is 5.
                Assert.Equal(5L, Far.Call("SavedSig", key));
            }
            finally { File.Delete((string)Far.Call("SuperPath", key)); }
        }

        // The height of the mesh under (x, z), from the triangle that holds it.
        static float HeightAt(float[] pos, int[] tri, float x, float z)
        {
            // Tries each triangle in turn; the first one that holds (x, z) gives the height.
            for (int t = 0; t < tri.Length; t += 3)
            {
                Vector3 a = P(pos, tri[t]), b = P(pos, tri[t + 1]), c = P(pos, tri[t + 2]);
                // d is twice the triangle's signed area on the XZ plane; a near-zero d means a
                // triangle with no area seen from above, which is skipped.
                float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Mathf.Abs(d) < 1e-9f) continue;
                // u and v are the weights of corners a and b; c takes what is left.
                float u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d, v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
                // A small slack lets points on an edge or corner count as inside; the height mixes
                // the three corner heights by their weights.
                if (u >= -1e-4f && v >= -1e-4f && u + v <= 1.0001f) return u * a.y + v * b.y + (1 - u - v) * c.y;
            }
            // When no triangle holds the point the result is NaN, which fails any comparison the
            // caller makes.
            return float.NaN;
        }
        static Vector3 P(float[] pos, int i) => new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);

        [Fact]
        public void QuadricLevelsStayWithinTheirBoundsAndKeepTheBorders()
        {
            // 17 points a side over 16 m, 1 m apart: 289 vertices and 512 triangles, with hills
            // under half a metre.
            const int n = 17;
            object g = Far.Grid(n, 16f, (x, z) => 0.4f * Mathf.Sin(x * 0.5f) * Mathf.Cos(z * 0.3f));
            var verts = (Vector3[])Far.F(g, "Pos");
            var pos = verts.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray();
            // One error bound per level, each looser than the last.
            float[] bounds = { 0.01f, 0.05f, 0.2f, 1f };
            int[][] levels = FarQuadric.Levels(pos, verts.Length, (int[])Far.F(g, "Tri"), bounds, out _);
            int before = ((int[])Far.F(g, "Tri")).Length;
            for (int l = 0; l < levels.Length; l++)
            {
                // Each level has no more triangles than the level before, and the first none more
                // than the full mesh.
                Assert.True(levels[l].Length <= before);
                before = levels[l].Length;
                float area = 0f;
                for (int t = 0; t < levels[l].Length; t += 3)
                {
                    Vector3 a = P(pos, levels[l][t]), b = P(pos, levels[l][t + 1]), c = P(pos, levels[l][t + 2]);
                    // Half the absolute cross product of two edges on the XZ plane is the
                    // triangle's area seen from above; 16 by 16 m gives 256.
                    area += Mathf.Abs((b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z)) / 2f;
                }
                // The borders stay where they were: the level covers the whole square, corners included.
                Assert.Equal(256f, area, 2);
                // Corner indices 0, 16, 272 and 288 of the 17 by 17 grid must all be kept.
                foreach (int corner in new[] { 0, n - 1, n * (n - 1), n * n - 1 }) Assert.Contains(corner, levels[l]);
                // Every vertex of the full mesh lies near the level's surface: the bound holds the mean
                // distance over the faces round a collapse, so one vertex may pass it a little.
                foreach (Vector3 v in verts) Assert.True(Mathf.Abs(HeightAt(pos, levels[l], v.x, v.z) - v.y) <= 2f * bounds[l], $"level {l} at {v}");
            }
            // The loosest level keeps under a quarter of the finest level's triangle indices.
            Assert.True(levels[3].Length < levels[0].Length / 4);
        }

        [Fact]
        public void ClusterSimplifierMergesVerticesOfOneCell()
        {
            // 9 points a side over 2 m, 0.25 m apart: 81 vertices and 128 triangles.
            object g = Far.Grid(9, 2f, (x, z) => 0f);
            // A 0.01 m cell is smaller than the spacing, so no two vertices share one and all 81
            // stay.
            Far.Call("Simplify", g, 0.01f, false);
            Assert.Equal(81, ((Vector3[])Far.F(g, "Pos")).Length);
            // At 0.5 m, two points a side fall in each cell.
            Far.Call("Simplify", g, 0.5f, false);
            var pos = (Vector3[])Far.F(g, "Pos");
            var tri = (int[])Far.F(g, "Tri");
            // One vertex in each 0.5 m cell (the 2 m edge's end in a fifth), no folded triangles.
            Assert.Equal(25, pos.Length);
            Assert.Equal(25, ((Vector3[])Far.F(g, "Nrm")).Length);
            // Some triangles are left, fewer than the grid's 128.
            Assert.InRange(tri.Length / 3, 1, 127);
            // No triangle has two corners merged into one vertex.
            for (int t = 0; t < tri.Length; t += 3) Assert.Equal(3, new[] { tri[t], tri[t + 1], tri[t + 2] }.Distinct().Count());
            // Each kept x lies on a 0.5 m mark: twice x leaves no remainder.
            Assert.All(pos, p => Assert.Equal(0f, p.x * 2f % 1f, 3));
        }

        [Fact]
        public void PackKeepsHalfFloatsAndSNormsCloseAndUnpacksThem()
        {
            // The third normal is two units long, and the second texture point lies where half
            // floats are coarse.
            var pos = new[] { new Vector3(1.5f, -2f, 3.25f), new Vector3(0.1f, 0.2f, 0.3f), Vector3.zero };
            var nrm = new[] { new Vector3(0.6f, -0.8f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(0f, 2f, 0f) };
            var uv = new[] { new Vector4(0.1f, 0.9f, 0f, 0f), new Vector4(2049f, -3.3f, 0f, 0f), new Vector4(1e-6f, 0f, 0f, 0f) };
            object g = Far.Group(pos, nrm, uv, new[] { 0, 1, 2 });
            // Tangent w values of -1, 0.3 and 1.
            Far.F(g, "Tan", new[] { new Vector4(1f, 0f, 0f, -1f), new Vector4(0f, 1f, 0f, 0.3f), new Vector4(0f, 0f, 1f, 1f) });
            Far.Call("Pack", g);
            var layout = (VertexAttributeDescriptor[])Far.F(g, "Layout");
            // Positions stay 32-bit floats, normals and tangents become 16-bit signed norms, and
            // texture coordinates become 16-bit floats.
            Assert.Equal(new[] { VertexAttributeFormat.Float32, VertexAttributeFormat.SNorm16, VertexAttributeFormat.SNorm16, VertexAttributeFormat.Float16 },
                layout.Select(d => d.format));
            // Stride: three floats take 12 bytes, four SNorm16s take 8 each for normal and
            // tangent, and two halves take 4.
            Assert.Equal(12 + 8 + 8 + 4, (int)Far.Call("StrideBytes", layout));
            // The unpacked arrays are cleared, so Unpack must rebuild them from the packed data
            // alone.
            Far.F(g, "Pos", null); Far.F(g, "Nrm", null); Far.F(g, "Tan", null); ((Vector4[][])Far.F(g, "U"))[0] = null;
            Far.Call("Unpack", g);
            // Positions come back exact.
            Assert.Equal(pos, (Vector3[])Far.F(g, "Pos"));
            var n2 = (Vector3[])Far.F(g, "Nrm");
            var t2 = (Vector4[])Far.F(g, "Tan");
            var u2 = ((Vector4[][])Far.F(g, "U"))[0];
            for (int i = 0; i < 2; i++) Assert.True((n2[i] - nrm[i]).magnitude < 1e-4f);
            // The over-long normal's y comes back as 1, the most a signed norm holds.
            Assert.Equal(1f, n2[2].y);
            // Tangent w comes back as its sign: 0.3 becomes 1.
            Assert.Equal(new[] { -1f, 1f, 1f }, t2.Select(t => t.w));
            Assert.Equal(0.1f, u2[0].x, 3); Assert.Equal(0.9f, u2[0].y, 3);
            // Half floats are 2 apart between 2048 and 4096, so 2049 comes back as 2050.
            Assert.Equal(2050f, u2[1].x); Assert.Equal(-3.3f, u2[1].y, 2);
            // 1e-6 is below half's normal range, yet it comes back within 1e-7.
            Assert.Equal(1e-6f, u2[2].x, 7);
            // 70000 is past half's largest finite value, 65504, and packs as infinity, 0x7c00.
            Assert.Equal((ushort)0x7c00, Far.Call("ToHalf", 70000f));
            // 1e-9 is below the smallest half value and packs as zero.
            Assert.Equal((ushort)0, Far.Call("ToHalf", 1e-9f));
            // -0.5 survives the round trip exactly.
            Assert.Equal(-0.5f, Far.Call("FromHalf", Far.Call("ToHalf", -0.5f)));
            // A 4-wide texture channel keeps its floats.
            uv[2].z = 0.5f;
            // A z value makes the channel four wide; with no normals it is layout entry 1, kept as
            // 32-bit floats.
            object w = Far.Group(pos, null, uv, new[] { 0, 1, 2 });
            Far.Call("Pack", w);
            Assert.Equal(VertexAttributeFormat.Float32, ((VertexAttributeDescriptor[])Far.F(w, "Layout"))[1].format);
        }
    }
}
