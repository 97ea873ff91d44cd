/*
 * Checks each far-view feature against the live game. FarOn turns the far-view switches on and,
 * the first time it runs, places a base, trees, a rock and a raft, then waits until their far
 * files are on disk. It then moves the player to Home, runs the test body, and afterwards restores
 * the three switches and the player's position. The helpers reach far-view internals by name
 * through Far, so cell ids, file paths and cached cells come from the code under test. The last
 * two tests call the classifiers and the foliage-signature save and load directly, without FarOn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PerfMod.Tests
{
    // Far view from the world's records: a base, trees, a rock and a ship placed 1.2 km from Home.
    public class FarWorldTests
    {
        /// <summary>
        /// Home and Place differ only in z, by 1200 units.
        /// </summary>
        static readonly Vector3 Home = new Vector3(-2000f, 0f, 1400f), Place = new Vector3(-2000f, 0f, 2600f);
        /// <summary>
        /// Trees sits 40 units past Place in z and Ship 40 units short of it; the rock is spawned
        /// 20 units along x from Trees.
        /// </summary>
        static readonly Vector3 Trees = Place + new Vector3(0f, 0f, 40f), Ship = Place + new Vector3(0f, 0f, -40f);
        /// <summary>
        /// Set only after the far files are seen, and shared by every test in the class, so later
        /// tests reuse the objects already placed instead of spawning more.
        /// </summary>
        static bool s_placed;

        /// <summary>
        /// A foliage cell gets a fixed offset added to the id from CellOf, so buildings and foliage
        /// at the same spot get different ids.
        /// </summary>
        static long Cell(Vector3 p, bool foliage) => (long)Far.Call("CellOf", p) + (foliage ? 2305843009213693952L : 0L);
        static string FarFile(long id, bool foliage) => (string)Far.Call("FarPath", id, foliage);
        /// <summary>
        /// The non-generic IDictionary indexer gives null for a missing key, so a null result means
        /// the cell has not been built yet; the tests poll for that with Far.Until.
        /// </summary>
        static object FarCell(long id) => ((IDictionary)Far.Get("s_far"))[id];
        /// <summary>
        /// Drops y and formats with the invariant culture, so Xz("goto", Place) gives "goto -2000
        /// 2600" whatever the machine's locale.
        /// </summary>
        static string Xz(string cmd, params Vector3[] ps) => cmd + string.Concat(ps.Select(p => FormattableString.Invariant($" {p.x} {p.z}")));

        // Far view on with the whole world and foliage; settings and the player's place as they were after.
        static void FarOn(Action body)
        {
            _ = TheGame.Root;
            // These values are read before anything is changed, so the finally block can restore
            // them.
            bool far = Plugin.FarOn.Value, world = Plugin.FarWorldOn.Value, foliage = Plugin.FarFoliageOn.Value;
            Vector3 at = Player.m_localPlayer.transform.position;
            try
            {
                Plugin.FarWorldOn.Value = Plugin.FarFoliageOn.Value = Plugin.FarOn.Value = true;
                if (!s_placed)
                {
                    // The player is sent to Place first, and every spawn is sent in the same Type
                    // call.
                    TheGame.Type(Xz("goto", Place), Xz("spawn wood_wall 20", Place), Xz("spawn stone_wall 3", Place - new Vector3(12f, 0f, 0f)),
                        Xz("spawn beech 9", Trees), Xz("spawn rock 1", Trees + new Vector3(20f, 0f, 0f)), Xz("spawn raft 1", Ship));
                    // Waits up to 60 seconds for both far files: the building cell at Place and
                    // the foliage cell at Trees.
                    Assert.True(Far.Until(() => File.Exists(FarFile(Cell(Place, false), false)) && File.Exists(FarFile(Cell(Trees, true), true)), 60f));
                    // Stays false if the wait fails, so the next test spawns the objects again.
                    s_placed = true;
                }
                // Moves the player back to Home, 1200 units away, before the body runs.
                TheGame.Type(Xz("goto", Home));
                body();
            }
            finally
            {
                // Runs even when the body throws, so one failing test does not leave far view on
                // for the rest.
                Plugin.FarOn.Value = far;
                Plugin.FarWorldOn.Value = world;
                Plugin.FarFoliageOn.Value = foliage;
                TheGame.Type(Xz("goto", at));
            }
        }

        /// <summary>
        /// The true argument includes inactive children as well.
        /// </summary>
        static IEnumerable<MeshRenderer> FarRenderers() =>
            ((GameObject)Far.Get("s_farRoot")).GetComponentsInChildren<MeshRenderer>(true);

        [Fact]
        public void WholeWorldBuildsTheBaseFromItsRecords()
        {
            FarOn(() =>
            {
                Assert.Contains("far builds: world scanned, ", TheGame.Output());
                Assert.True(Far.Until(() => FarCell(Cell(Place, false)) != null, 20f));
                // Each group of the built cell is reduced to its MatKey.
                var mats = ((IEnumerable)Far.F(FarCell(Cell(Place, false)), "Groups")).Cast<object>().Select(g => (string)Far.F(g, "MatKey"));
                // The keys are sorted so the group order does not matter; the stone and wood walls
                // give exactly these two keys.
                Assert.Equal(new[] { "stone|Custom/Piece", "wood|Custom/Piece" }, mats.OrderBy(m => m));
            });
        }

        [Fact]
        public void TheOriginCellIsBuiltFromTheRecordsLikeAnyOther()
        {
            // A base on record in the cell x 0..32, z 0..32, whose id is 0, with no far copy yet; the
            // world entered again, so far view reads its records anew.
            TheGame.Type("goto 0 0", "spawn wood_wall 4 10 10", "logout");
            // Waits a second after logout before entering the world again.
            TheGame.Wait(1f);
            TheGame.Type("enter world");
            // Removing the far file means only a fresh build can make it; File.Delete does not
            // throw when the file is absent.
            File.Delete(FarFile(0L, false));
            FarOn(() =>
            {
                // Moves 900 units away so the origin cell is one far view must build.
                TheGame.Type("goto 900 0");
                Assert.True(Far.Until(() => File.Exists(FarFile(0L, false)), 30f));
            });
        }

        [Fact]
        public void FarTreesAreStillAndAFelledTreeLeavesItsCell()
        {
            FarOn(() =>
            {
                long id = Cell(Trees, true);
                // Waits for the foliage cell and for a visible renderer using the still-leaves
                // material.
                Assert.True(Far.Until(() => FarCell(id) != null && FarRenderers().Any(r => r.isVisible && r.sharedMaterial.name == "leaves (far, still)"), 30f));
                object before = FarCell(id);
                // VertexTotal is read by reflection because the cell's type is only reached by
                // name.
                int verts = (int)before.GetType().GetProperty("VertexTotal").GetValue(before);
                // Type returns the console output; its first line starting with "fell" must name
                // the beech.
                Assert.StartsWith("fell: beech", TheGame.Type(Xz("fell", Trees)).Split('\n').First(l => l.StartsWith("fell")));
                // A reference comparison: the rebuilt cell is a new object.
                Assert.True(Far.Until(() => FarCell(id) != before, 20f));
                // With one tree gone, the rebuilt cell must have fewer vertices than before.
                Assert.True((int)FarCell(id).GetType().GetProperty("VertexTotal").GetValue(FarCell(id)) < verts);
                TheGame.Type("perf foliage off");
                // EndsWith matches every still material, not only the leaves.
                Assert.True(Far.Until(() => !FarRenderers().Any(r => r.isVisible && r.sharedMaterial.name.EndsWith("(far, still)")), 10f));
            });
        }

        [Fact]
        public void FarShipFollowsItsRecord()
        {
            FarOn(() =>
            {
                // The raft's record is the one nearest Ship, within 4 units.
                ZDO z = ZDOMan.instance.Nearest(Ship, 4f, p => p.name == "raft");
                // Queried again on every call and without inactive children, so it gives null once
                // the far ship is gone or hidden.
                Transform Model() => ((GameObject)Far.Get("s_farRoot")).GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "far ship");
                Assert.True(Far.Until(() => Model() != null, 20f));
                // The x positions are compared to 2 decimal places.
                Assert.Equal(z.GetPosition().x, Model().position.x, 2);
                // The model may sit higher than the record but never lower.
                Assert.True(Model().position.y >= z.GetPosition().y);
                Vector3 to = Ship + new Vector3(-60f, 0f, -30f);
                TheGame.Type(Xz("sail", Ship, to));
                try
                {
                    // The model must follow the sailed record to within 1 unit in x and z within 5
                    // seconds.
                    Assert.True(Far.Until(() => Utils.DistanceXZ(Model().position, to) < 1f, 5f));
                    // Sailed out of reach: no far copy.
                    TheGame.Type(Xz("sail", to, Home + new Vector3(0f, 0f, 8000f)));
                    Assert.True(Far.Until(() => Model() == null, 5f));
                }
                finally { TheGame.Type(Xz("sail", to, Ship), Xz("sail", Home + new Vector3(0f, 0f, 8000f), Ship)); }
            });
        }

        [Fact]
        public void TreesAndRocksAreFoliageAndBoatsAreMovers()
        {
            _ = TheGame.Root;
            // Far.Call is made through local wrappers because IsFoliage and Template are only
            // reached by name.
            bool Foliage(GameObject p) => (bool)Far.Call("IsFoliage", p);
            object T(string n, bool mover, bool foliage) => Far.Call("Template", n.GetStableHashCode(), mover, foliage);
            Assert.True(Foliage(ZNetScene.instance.GetPrefab("beech")) && Foliage(ZNetScene.instance.GetPrefab("rock")));
            Assert.False(Foliage(ZNetScene.instance.GetPrefab("wood_wall")) || Foliage(ZNetScene.instance.GetPrefab("raft")));
            // A bare object carrying TreeBase and a Rigidbody must not count as foliage; it is
            // destroyed in the finally block.
            var log = new GameObject("log");
            log.AddComponent<TreeBase>();
            log.AddComponent<Rigidbody>();
            try { Assert.False(Foliage(log)); }
            finally { UnityEngine.Object.Destroy(log); }
            // The raft gives a template only when asked for as a mover, and the wall gives none as
            // a mover.
            Assert.NotNull(T("raft", true, false));
            Assert.Null(T("raft", false, false));
            Assert.Null(T("wood_wall", true, false));
            // A far tree is its coarsest level of detail.
            object part = Assert.Single((IList)Far.F(T("beech", false, true), "Parts"));
            Assert.Equal("lod1", ((MeshRenderer)Far.F(part, "Item5")).name);
        }

        [Fact]
        public void FoliageSignatureFollowsTheTreesNotTheirOrderAndIsKeptOnDisk()
        {
            _ = TheGame.Root;
            // The type is taken from an instance made by Far.New, because it is only reached by
            // name.
            Type fp = Far.New("FarPiece").GetType();
            long Sig(params Vector3[] ps)
            {
                // The List<FarPiece> is built by reflection so it matches the parameter type of
                // FolSig.
                var l = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(fp));
                foreach (Vector3 p in ps)
                {
                    object o = Activator.CreateInstance(fp);
                    // Only Pos is set, so the signature can depend only on the positions.
                    fp.GetField("Pos").SetValue(o, p);
                    l.Add(o);
                }
                return (long)Far.Call("FolSig", l);
            }
            Vector3 a = new Vector3(1f, 30f, 3f), b = new Vector3(40f, 31f, 7f), c = new Vector3(9f, 33f, 9f);
            long sig = Sig(a, b, c);
            // The same three positions in another order give the same signature.
            Assert.Equal(sig, Sig(c, a, b));
            Assert.NotEqual(sig, Sig(a, b));
            // Moving one tree by a single unit in x changes the signature.
            Assert.NotEqual(sig, Sig(a, b, c + Vector3.right));
            // Saved, then read back as the next start reads it.
            var sigs = (IDictionary)Far.Get("s_folSig");
            // This key is used only for this round trip and is removed in the finally block.
            const long Id = 0x1234_0000_5678L;
            Far.Call("FarDirNow");
            try
            {
                sigs[Id] = sig;
                // The dirty flag is set before every FolSigSave call, both here and in the finally
                // block.
                Far.Set("s_folSigDirty", true);
                Far.Call("FolSigSave");
                // Clearing the table means the value checked next can only come from the file.
                sigs.Clear();
                Far.Call("FolSigLoad");
                Assert.Equal(sig, sigs[Id]);
            }
            finally
            {
                // The key is removed and the table saved again, so the file does not keep it.
                sigs.Remove(Id);
                Far.Set("s_folSigDirty", true);
                Far.Call("FolSigSave");
            }
        }
    }
}
