/*
 * Runs the plug-in's building merge inside the shared game. Pieces are spawned with typed game
 * commands into a block from Spot, and Settle waits until MergeRender reports it has settled. A
 * piece counts as merged when all its enabled mesh renderers have forceRenderingOff set. The
 * merged meshes are the "cell " objects under "merged builds" inside the block, and their vertex
 * and live-index totals must equal those of the pieces they stand for. Tests that change a shared
 * switch (jobs, cell size, merge on, index writes) save it first and put it back in finally, next
 * to TakeDown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace PerfMod.Tests
{
    // Merged buildings: pieces built with the game's commands, merged by the plug-in as the game
    // loads it. Each test builds in a 64 m block of its own and takes its pieces down at the end.
    public class MergedBuildingsTests
    {
        // Other tests leave the player far out; these build beside the start.
        public MergedBuildingsTests() => TheGame.Type("goto 0 0");

        // A block beside the player's, its corner on every cell size's grid.
        static Vector3 Spot(int k)
        {
            _ = TheGame.Root;
            // Example: player at x 70, z 10 gives corner 64, 0; k 0 gives (-64, -128) and k 7
            // gives (64, 64). k % 5 picks one of five columns, and k below 5 picks the row behind,
            // so k 0 to 9 give ten different blocks, none of them the player's own.
            Vector3 me = Player.m_localPlayer.transform.position;
            return new Vector3(Mathf.Floor(me.x / 64f) * 64f + 64f * (k % 5 - 2), 0f, Mathf.Floor(me.z / 64f) * 64f + (k < 5 ? -128f : 64f));
        }

        /// <summary>
        /// Half-open on both axes, so a piece on a shared edge belongs to one block only; height is
        /// ignored.
        /// </summary>
        static bool In(Vector3 p, Vector3 at) => p.x >= at.x && p.x < at.x + 64f && p.z >= at.z && p.z < at.z + 64f;

        /// <summary>
        /// Searches the whole scene on every call, so pieces created or removed since the last call
        /// are seen; a null prefab takes every kind.
        /// </summary>
        static List<WearNTear> Pieces(Vector3 at, string prefab = null) => UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
            .Where(w => In(w.transform.position, at) && (prefab == null || Utils.GetPrefabName(w.name) == prefab)).ToList();

        // The pieces of that kind in the block once the new ones stand.
        static List<WearNTear> Spawn(string prefab, int n, Vector3 at, float x, float z)
        {
            // Counted first so that pieces of that kind already in the block don't end the wait
            // early.
            int had = Pieces(at, prefab).Count;
            TheGame.Type($"spawn {prefab} {n} {at.x + x} {at.z + z}");
            // Waits at most 5 s of game time; if fewer than n appear it still returns, and the
            // caller's asserts catch the shortfall.
            for (float end = Time.time + 5f; Pieces(at, prefab).Count < had + n && Time.time < end;) TheGame.Wait(0.1f);
            return Pieces(at, prefab);
        }

        // What the game draws of a piece: its active, enabled mesh renderers.
        static List<MeshRenderer> Drawn(WearNTear w) => w.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled).ToList();

        /// <summary>
        /// All is true for an empty list, so a piece with no enabled renderer also counts as
        /// merged.
        /// </summary>
        static bool Merged(WearNTear w) => Drawn(w).All(r => r.forceRenderingOff);

        /// <summary>
        /// Only cells parented directly to "merged builds" are found, so a cell under a ship is not
        /// listed here; ?. lets root objects without a parent through.
        /// </summary>
        static List<GameObject> Cells(Vector3 at) => UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)
            .Where(g => g.name.StartsWith("cell ") && g.transform.parent?.name == "merged builds" && In(g.transform.position, at)).ToList();

        /// <summary>
        /// One mesh per MeshFilter under a cell, which is how the material groups show up as
        /// separate names.
        /// </summary>
        static List<Mesh> Meshes(Vector3 at) => Cells(at).SelectMany(c => c.GetComponentsInChildren<MeshFilter>()).Select(f => f.sharedMesh).ToList();

        // Vertices, and indices of the triangles still drawn (a cut one points three times at one vertex).
        static (int verts, int indices) Count(IEnumerable<Mesh> meshes) => (meshes.Sum(m => m.vertexCount),
            meshes.Sum(m => { int[] ix = m.GetIndices(0); int n = 0; for (int i = 0; i < ix.Length; i += 3) if (ix[i] != ix[i + 1] || ix[i] != ix[i + 2]) n += 3; return n; }));

        /// <summary>
        /// The pieces' own drawn meshes in full (vertices, and the whole first sub-mesh index
        /// count); the merged totals must match exactly, so the merge neither drops nor repeats a
        /// piece.
        /// </summary>
        static (int verts, int indices) Own(IEnumerable<WearNTear> pieces) => (pieces.SelectMany(Drawn).Sum(r => r.GetComponent<MeshFilter>().sharedMesh.vertexCount),
            pieces.SelectMany(Drawn).Sum(r => (int)r.GetComponent<MeshFilter>().sharedMesh.GetIndexCount(0)));

        // Until nothing is left to do, also after a piece's second try (a second later).
        static void Settle()
        {
            // Polls every 0.5 s for up to 20 s of game time and returns quietly on timeout,
            // leaving any failure to the asserts.
            for (float end = Time.time + 20f; Time.time < end;)
            {
                TheGame.Wait(0.5f);
                if (!MergeRender.Settled) continue;
                // 1.2 s outlasts the one-second retry delay; if work has come back, the loop keeps
                // going.
                TheGame.Wait(1.2f);
                if (MergeRender.Settled) break;
            }
        }

        static void TakeDown(Vector3 at)
        {
            // Removes every piece in the block, of any kind, rafts and chests included.
            foreach (WearNTear w in Pieces(at)) w.Remove();
            Settle();
        }

        [Fact]
        public void PiecesAreMergedPerCellAndMaterialOnBothBuildPaths()
        {
            Vector3 at = Spot(0);
            // Saved because UseJobs is shared by every test and is set to false below.
            bool jobs = MergeRender.UseJobs;
            try
            {
                Spawn("wood_wall", 9, at, 2, 2);
                Spawn("wood_floor", 9, at, 10, 2);
                Spawn("stone_wall", 4, at, 2, 10);
                WearNTear raft = Spawn("raft", 1, at, 20, 20)[0];
                Settle();
                List<WearNTear> plain = Pieces(at).Where(w => w != raft).ToList();
                // 9 + 9 + 4 plain pieces; the raft is left to the game and keeps its own renderers
                // on.
                Assert.Equal(22, plain.Count);
                Assert.All(plain, w => Assert.True(Merged(w)));
                Assert.All(Drawn(raft), r => Assert.False(r.forceRenderingOff));
                // One merged mesh per material, named after it.
                Assert.Equal(new[] { "merged stone", "merged wood" }, Meshes(at).Select(m => m.name).OrderBy(n => n));
                Assert.Equal(Own(plain), Count(Meshes(at)));
                Assert.Matches(@"\d+ pieces in \d+ cells", TheGame.Type("perf status"));

                // The same pieces rebuilt on the other path must give a single cell with the same
                // totals, and the log must show no job build.
                MergeRender.UseJobs = false;
                MergeRender.RebuildAll();
                Settle();
                Assert.Single(Cells(at));
                Assert.Equal(Own(plain), Count(Meshes(at)));
                Assert.DoesNotContain("MergeRender: job build", TheGame.Output());
            }
            finally
            {
                MergeRender.UseJobs = jobs;
                TakeDown(at);
            }
        }

        [Fact]
        public void UnreadableMeshesAreMergedFromReadableCopies()
        {
            Vector3 at = Spot(1);
            try
            {
                List<WearNTear> floors = Spawn("stone_floor", 9, at, 4, 4);
                Settle();
                Assert.All(floors, w => Assert.True(Merged(w)));
                // The floors' own meshes can't be read from the CPU, so the merge had to go
                // through a readable copy.
                Assert.All(floors, w => Assert.False(Drawn(w)[0].GetComponent<MeshFilter>().sharedMesh.isReadable));
                Assert.Equal(Own(floors), Count(Meshes(at)));
                // The vertices came back from the graphics card where the pieces stand.
                Mesh merged = Meshes(at).Single();
                Vector3 origin = Cells(at).Single().transform.position;
                Vector3 min = floors.Select(w => Drawn(w)[0].bounds.min).Aggregate(Vector3.Min), max = floors.Select(w => Drawn(w)[0].bounds.max).Aggregate(Vector3.Max);
                // The merged bounds are relative to the cell's position; adding that origin must
                // give the pieces' world bounds to within 1 cm.
                Assert.True((merged.bounds.min + origin - min).magnitude < 0.01f && (merged.bounds.max + origin - max).magnitude < 0.01f);
            }
            finally
            {
                TakeDown(at);
            }
        }

        [Fact]
        public void RemovedAndDamagedPiecesLeaveTheMeshAndTheCellIsRebuilt()
        {
            Vector3 at = Spot(2);
            try
            {
                List<WearNTear> walls = Spawn("wood_wall", 9, at, 4, 4);
                Settle();
                Mesh before = Meshes(at).Single();
                // Index count of one wall's mesh, the unit the cut-outs below are counted in.
                int box = (int)Drawn(walls[0])[0].GetComponent<MeshFilter>().sharedMesh.GetIndexCount(0);

                // One wall removed and one damaged; both must leave the merged mesh at once,
                // without a rebuild.
                TheGame.Type($"remove {at.x + 4} {at.z + 4}", $"damage {at.x + 6} {at.z + 4} 40");
                WearNTear worn = WearNTear.Nearest(at + new Vector3(6f, 0f, 4f));
                // The damaged wall now draws its "worn" renderer itself.
                Assert.Equal("worn", Drawn(worn).Single().name);
                Assert.False(Drawn(worn).Single().forceRenderingOff);
                // Still the same mesh object, so both cuts were made in place: 9 walls minus 2
                // leaves 7 boxes of live indices.
                Assert.Same(before, Meshes(at).Single());
                Assert.Equal(7 * box, Count(Meshes(at)).indices);

                Settle();
                // After settling, the cell is rebuilt as a new mesh holding the 8 remaining
                // pieces, the worn one merged again.
                Assert.NotSame(before, Meshes(at).Single());
                Assert.Equal(8, Pieces(at).Count);
                Assert.True(Merged(worn));
                Assert.Equal(Own(Pieces(at)), Count(Meshes(at)));

                // A piece on a ship, shifted on it, leaves the ship's mesh.
                WearNTear raft = Spawn("raft", 1, at, 20, 40).Single();
                // Spawn returns every wall in the block, so the new one is told apart from the
                // first nine by lying past z + 25.
                WearNTear deck = Spawn("wood_wall", 1, at, 20, 30).Single(w => w.transform.position.z > at.z + 25f);
                // Parented to the raft while keeping its world position.
                deck.transform.SetParent(raft.transform, true);
                Settle();
                // Once merged, the cell sits under the raft, which is why it is looked up among
                // the raft's children and not with Cells.
                Assert.True(Merged(deck) && raft.GetComponentsInChildren<Transform>().Any(t => t.name.StartsWith("cell ")));
                // Moved 1 m along the raft's own z; a second later the wall must be back to
                // drawing itself.
                deck.transform.localPosition += new Vector3(0f, 0f, 1f);
                TheGame.Wait(1f);
                Assert.False(Merged(deck));
            }
            finally
            {
                TakeDown(at);
            }
        }

        [Fact]
        public void MergeSwitchAndCellSizeRegroupEveryPiece()
        {
            Vector3 at = Spot(3);
            bool on = Plugin.MergeOn.Value;
            int size = Plugin.MergeCellSize.Value;
            try
            {
                // 5 by 5 pieces from 12 m to 20 m: one 32 m cell, four 16 m ones.
                List<WearNTear> walls = Spawn("wood_wall", 25, at, 12, 12);
                Settle();
                Assert.Single(Cells(at));

                // An unknown word only reports the state and leaves the merge on.
                Assert.Contains("perf merge: on", TheGame.Type("perf merge maybe"));
                Assert.True(MergeRender.Active);
                TheGame.Type("perf merge off");
                // Switching off drops every cell and hands the renderers back right away, with no
                // settling.
                Assert.Empty(Cells(at));
                Assert.Equal(0, MergeRender.CellCount);
                Assert.All(walls, w => Assert.False(Drawn(w).Single().forceRenderingOff));
                TheGame.Type("perf merge on");
                Settle();
                Assert.All(walls, w => Assert.True(Merged(w)));

                // The settings file edited and read again, as a settings manager does.
                string cfg = System.IO.Path.Combine(TheGame.Config, Plugin.Guid + ".cfg");
                // Replace is silent if the text isn't there; the cell count below would then fail.
                System.IO.File.WriteAllText(cfg, System.IO.File.ReadAllText(cfg).Replace("CellSize = 32", "CellSize = 16"));
                Plugin.Instance.Config.Reload();
                Settle();
                // 25 walls from 12 m to 20 m fit one 32 m cell, but a 16 m grid splits them at 16
                // m into four cells.
                Assert.Equal(4, Cells(at).Count);
                Assert.Equal(Own(walls), Count(Meshes(at)));
            }
            finally
            {
                Plugin.MergeOn.Value = on;
                Plugin.MergeCellSize.Value = size;
                TakeDown(at);
            }
        }

        [Fact]
        public void AnotherMergingPluginMakesMergedBuildingsStandDown()
        {
            _ = TheGame.Root;
            // The cached answer about other merging plug-ins is cleared here and in finally, so
            // the check is made again against the changed plugin list.
            var cached = typeof(Plugin).GetField("s_otherMerge", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // A plugin entry with that id, added so the plug-in sees another merger loaded.
            Chainloader.PluginInfos["com.pup.instancecombiner.safe"] = new BepInEx.PluginInfo();
            cached.SetValue(null, null);
            try
            {
                string said = TheGame.Type("perf status");
                Assert.False(MergeRender.Active);
                Assert.Contains("merges building pieces too: " + Plugin.ModName + "'s merged buildings stand down", said);
                Assert.Contains("object streaming skip on", said);
                // Standing down also drops every piece it held.
                Assert.Equal(0, MergeRender.PieceCount);
            }
            finally
            {
                Chainloader.PluginInfos.Remove("com.pup.instancecombiner.safe");
                cached.SetValue(null, null);
                // Clears the detected plug-in as well, so the merge can come back.
                Plugin.OtherMerge = null;
                TheGame.Type();
            }
            // Outside finally, so it runs only when the try body passed, and checks that the merge
            // comes back once the other plug-in is gone.
            Assert.True(MergeRender.Active);
        }

        [Fact]
        public void LeavingTheWorldDropsEverythingAndTheNextStartsClean()
        {
            Vector3 at = Spot(5);
            try
            {
                Spawn("wood_wall", 4, at, 4, 4);
                Settle();
                int pieces = MergeRender.PieceCount;
                // Leaving the world must empty both counts and remove the cells at once.
                Assert.Contains("logout: left world", TheGame.Type("logout"));
                Assert.Equal(0, MergeRender.PieceCount);
                Assert.Equal(0, MergeRender.CellCount);
                Assert.Empty(Cells(at));

                TheGame.Wait(1f);
                TheGame.Type("enter world", "goto 0 0");
                Settle();
                // Re-entering must pick up exactly as many pieces as before, in one cell, all
                // merged again.
                Assert.Equal(pieces, MergeRender.PieceCount);
                Assert.Single(Cells(at));
                Assert.All(Pieces(at), w => Assert.True(Merged(w)));
            }
            finally
            {
                // If the test failed between logout and re-entry, there is no scene; the world is
                // entered again so TakeDown and later tests have one.
                if (ZNetScene.instance == null) { TheGame.Wait(1f); TheGame.Type("enter world", "goto 0 0"); }
                TakeDown(at);
            }
        }

        [Fact]
        public void OnlyAllowedComponentsAreMergedAndSwitchedPartsStayWithTheGame()
        {
            Vector3 at = Spot(6);
            try
            {
                WearNTear chest = Spawn("chest", 1, at, 4, 4)[0];
                List<WearNTear> walls = Spawn("wood_wall", 2, at, 10, 4);
                Settle();
                // The chest's "new" renderer is merged, while its "closed" one stays drawn by the
                // game.
                Assert.True(Drawn(chest).Single(r => r.name == "new").forceRenderingOff);
                Assert.False(Drawn(chest).Single(r => r.name == "closed").forceRenderingOff);

                // A piece carrying a script the plug-in doesn't know is left to the game.
                walls[0].gameObject.AddComponent<TreeBase>();
                // A rebuild is needed for the added component to be checked; the other wall must
                // stay merged.
                MergeRender.RebuildAll();
                Settle();
                Assert.False(Drawn(walls[0]).Single().forceRenderingOff);
                Assert.True(Merged(walls[1]));
            }
            finally
            {
                TakeDown(at);
            }
        }

        [Theory]
        [InlineData("Full")]
        [InlineData("Partial")]
        [InlineData("Rebuild")]
        public void HoveredPieceIsCutOutWhileHighlightedAndComesBack(string writes)
        {
            var mode = Enum.Parse<MergeRender.IndexWrites>(writes);
            // Offsets the block by the mode's number so each case builds in a different block.
            Vector3 at = Spot(7 + (int)mode);
            MergeRender.IndexWrites was = Plugin.MergeIndexWrites.Value;
            try
            {
                Plugin.MergeIndexWrites.Value = mode;
                List<WearNTear> walls = Spawn("wood_wall", 4, at, 4, 4);
                Settle();
                Mesh before = Meshes(at).Single();
                var all = Own(walls);
                // Four equal walls, so a quarter of the indices is one wall.
                int box = all.indices / 4;

                WearNTear hovered = WearNTear.Nearest(at + new Vector3(4f, 0f, 4f));
                TheGame.Type($"hover {at.x + 4} {at.z + 4}");
                TheGame.Wait(2.5f);
                Assert.False(Drawn(hovered).Single().forceRenderingOff);
                // While hovered, the piece draws itself and exactly one wall's indices are cut
                // from the mesh.
                Assert.Equal(all.indices - box, Count(Meshes(at)).indices);
                // Full and Partial cut the piece out of the same mesh object; Rebuild replaces the
                // mesh.
                Assert.Equal(mode != MergeRender.IndexWrites.Rebuild, before == Meshes(at).Single());

                // "hover" with no position ends the hover; after settling, the piece's indices are
                // back.
                TheGame.Type("hover");
                TheGame.Wait(1.5f);
                Settle();
                Assert.True(Merged(hovered));
                Assert.Equal(all.indices, Count(Meshes(at)).indices);
            }
            finally
            {
                // Ends the hover even when the test fails partway.
                TheGame.Type("hover");
                Plugin.MergeIndexWrites.Value = was;
                TakeDown(at);
            }
        }
    }
}
