/*
 * Starts a server and a client as separate game processes and checks far view over the network
 * through both logs and the client's far files. It also drives the shared in-process game and the
 * FarManifest serialiser directly. The process tests type console commands, wait for log lines by
 * regular expression and poll the file system. A WaitFor start offset keeps a later wait from
 * matching older output. The last tests build FarEntry lists in memory and check that area lists,
 * the index and hashes round trip or refuse bad input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PerfMod.Tests
{
    // Far view on servers. Server and client are games started as users start them, each
    // with a game folder of its own, talking over 127.0.0.1.
    public class FarNetTests
    {
        /// <summary>
        /// Config text that makes the client build far copies; servers get an empty one, and the
        /// third test appends a line to it, so it ends in a newline.
        /// </summary>
        const string FarOn = "[Far builds]\nEnabled = true\n";
        /// <summary>
        /// A fresh folder under the temp path for every test, so no game folder or cache is shared
        /// with an earlier run.
        /// </summary>
        static string Temp() => Path.Combine(Path.GetTempPath(), "perfmod-i8-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each test passes its own port, so servers of different tests never share one.
        /// </summary>
        static string[] Server(int port) => new[] { "-batchmode", "-nographics", "-port", port.ToString(), "-world", "i8" };
        static string[] Client(int port) => new[] { "-connect", "127.0.0.1:" + port };

        static void WaitUntil(Func<bool> done, GameProcess shown)
        {
            // Polls up to 400 times with 100 ms sleeps, about 40 s, then checks once more so that
            // a failure shows the process's output as its message.
            for (int i = 0; i < 400 && !done(); i++) Thread.Sleep(100);
            Assert.True(done(), shown.Output);
        }

        [Fact]
        public void ServerSubscribesSendsTheIndexAndAnnouncesChanges()
        {
            string root = Temp();
            using var server = new GameProcess(Path.Combine(root, "server"), "", true, Server(27611));
            // Thirty walls are spawned and their log line is awaited before the client starts, so
            // the index the server sends already covers them.
            server.Type("spawn wood_wall 30 1000 0");
            server.WaitFor("spawn: 30");
            using var client = new GameProcess(Path.Combine(root, "client"), FarOn, true, Client(27611));
            Assert.Contains("no graphics (a dedicated server)", server.Output);
            server.WaitFor(@"far view on servers: client \d+ subscribed \(1 now\)");
            // The match's position in the server output is kept, so the change announcement below
            // is only looked for after the index went out.
            int sent = server.WaitFor(@"30 pieces in 1 areas, .* sending the index to 1 clients").Index;
            // The client keeps a far file named for the area that holds the walls.
            WaitUntil(() => client.FarFiles.Contains("0000001F00000000.far"), client);
            // A wall added to the same area, in another cell: announced after the rescan, and the
            // client builds the cell.
            server.Type("spawn stone_wall 4 970 0");
            server.WaitFor(@"far view on servers: 1 areas changed", sent);
            WaitUntil(() => client.FarFiles.Contains("0000001E00000000.far"), client);
        }

        [Fact]
        public void ClientBuildsTheServersBasesAndTerrainAndKeepsTheIndex()
        {
            string root = Temp();
            using var server = new GameProcess(Path.Combine(root, "server"), "", true, Server(27612));
            // Walls at x 1000, a floor in another place and a raise of 3 m at the walls; the
            // raise's log line is awaited before the client joins.
            server.Type("spawn wood_wall 30 1000 0", "spawn stone_floor 9 -700 650", "terrain raise 1000 0 8 3");
            server.WaitFor("terrain raise: ");
            // The first client ends with this block, before the second starts on the same folder
            // and reads what the first left there.
            using (var client = new GameProcess(Path.Combine(root, "client"), FarOn, true, Client(27612)))
            {
                client.WaitFor(@"the server serves far view \(3 areas with pieces\)");
                // A new folder has nothing cached, so every area is fetched; one zone carries the
                // raise.
                client.WaitFor("0 areas up to date from the cache, 0 changed since, 0 gone; 1 zones with terrain edits");
                WaitUntil(() => client.FarFiles.Contains("0000001F00000000.far") && client.FarFiles.Contains("FFFFFFEA00000014.far"), client);
                // The distant land, built again round a new place, carries the server's raise.
                client.Type("goto 300 0", "wait 2", "height 1000 0");
                // From x 300 the point at x 1000 is 700 m off, so only the distant land covers it;
                // group 1 is the untouched ground and group 2 the distant land.
                Match h = client.WaitFor(@"height 1000 0: untouched ([-\d.]+), zone not loaded, distant land ([-\d.]+)");
                // The distant land must stand 2 to 3.5 m over the untouched ground, round the 3 m
                // raise.
                Assert.InRange(float.Parse(h.Groups[2].Value, CultureInfo.InvariantCulture) - float.Parse(h.Groups[1].Value, CultureInfo.InvariantCulture), 2f, 3.5f);
                // Both areas are kept in remote.idx: the format, the count, and a key and hash each.
                WaitUntil(() => Directory.GetFiles(client.Root, "remote.idx", SearchOption.AllDirectories)
                    .Any(f => new FileInfo(f).Length == 8 + 2 * 12), client);
            }
            // Same folder, same server, nothing changed: the areas kept in remote.idx now count as
            // up to date.
            using (var again = new GameProcess(Path.Combine(root, "client"), FarOn, true, Client(27612)))
                again.WaitFor("2 areas up to date from the cache, 0 changed since, 0 gone; 1 zones with terrain edits");
        }

        [Fact]
        public void OnAServerWithoutThePlugInTheBasesVisitedAreKept()
        {
            string root = Temp();
            // False for the server, and the check at the end finds its plugins folder empty, so
            // this server runs without the plug-in.
            using var server = new GameProcess(Path.Combine(root, "server"), "", false, Server(27613));
            // The client may keep far copies of bases it visits on servers that don't serve them.
            using var client = new GameProcess(Path.Combine(root, "client"), FarOn + "VisitedOnServers = true\n", true, Client(27613));
            client.Type("spawn wood_wall 30");
            WaitUntil(() => client.FarFiles.Length > 0, client);
            client.WaitFor(@"this server doesn't serve far view \(no " + Plugin.ModName + @" there\); far copies of the bases you visit are kept");
            // Output length now, so the far-mem line below must come after the walk away.
            int away = client.Output.Length;
            client.Type("goto 800 0");
            // At 800 m the walls are out of the game's own range; the line must report at least
            // one draw.
            client.WaitFor(@"far mem: .* drawn [\d.]+ M triangles in [1-9]\d* draws", away);
            Assert.Empty(Directory.GetFiles(Path.Combine(server.Root, "BepInEx", "plugins")));
        }

        // The server's side of a hello, sent by the shared game to itself.
        [Fact]
        public void HelloIsNotServedWhenServingIsOffOrOfAnotherProtocol()
        {
            // Touching the root starts the shared in-process game if needed; the setting is saved
            // so the finally block can put it back.
            _ = TheGame.Root;
            bool serve = Plugin.FarServeOn.Value;
            try
            {
                Plugin.FarServeOn.Value = false;
                // With serving off, the hello leaves no far-view line at all.
                Assert.DoesNotContain("far view on servers", Hello(1));
                Plugin.FarServeOn.Value = true;
                // With serving on, a client protocol other than ours is named in the log and
                // refused.
                Assert.Contains("far view on servers: a client with protocol 2 (ours 1) asked: not served", Hello(2));
            }
            finally { Plugin.FarServeOn.Value = serve; }
        }

        static string Hello(int protocol)
        {
            var pkg = new ZPackage();
            pkg.Write(protocol);
            // The routed call goes to this game's own id, so the one game plays both sides; the
            // package holds only the protocol number.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetUID(), "VEE_FarHello", pkg);
            // A zero wait lets the call be handled and returns the output it caused.
            return TheGame.Type("wait 0");
        }

        /// <summary>
        /// A turn of ry radians about the vertical axis, stored as a quaternion's Y and W parts;
        /// only prefab 2 is marked as snowy.
        /// </summary>
        static FarEntry Entry(int prefab, float x, float y, float z, float ry) =>
            new FarEntry { Prefab = prefab, X = x, Y = y, Z = z, QY = (float)Math.Sin(ry / 2), QW = (float)Math.Cos(ry / 2), Snow = prefab == 2 };

        /// <summary>
        /// The area holding (-100, 30); all three entries below are written and read back as
        /// members of it.
        /// </summary>
        static readonly long s_area = FarManifest.AreaOf(-100f, 30f);
        static readonly List<FarEntry> s_list = new List<FarEntry>
        {
            Entry(1, -100.123f, 40f, 30.456f, 0.3f), Entry(2, -64.0001f, 41f, 63.999f, 1.2f),
            new FarEntry { Prefab = 1, X = -128f, Y = 42f, Z = 0f, QW = 1f, Scaled = true, SX = 1f, SY = 2f, SZ = 3f },
        };

        [Fact]
        public void AreaListsAndIndexRoundTripQuantized()
        {
            FarManifest.OriginOf(s_area, out float ox, out float oz);
            // The origin is the area's low corner: x -100 floors to -128 and z 30 floors to 0.
            Assert.Equal((-128f, 0f), (ox, oz));
            var ms = new MemoryStream();
            FarManifest.Write(new BinaryWriter(ms), s_area, s_list);
            List<FarEntry> back = FarManifest.Read(new BinaryReader(new MemoryStream(ms.ToArray())), out long id);
            Assert.Equal(s_area, id);
            // What comes back equals the entries as Quantize rounds them, not the floats given, so
            // the round trip keeps only quantised values.
            Assert.Equal(s_list.Select(e => FarManifest.Quantize(id, e)), back);
            for (int i = 0; i < back.Count; i++)
            {
                // Positions come back within a millimetre, rotations within 0.01.
                Assert.InRange(back[i].X - s_list[i].X, -0.001f, 0.001f);
                Assert.InRange(back[i].QY - s_list[i].QY, -0.01f, 0.01f);
            }
            // A terrain id made from zone (-3, 5) gives that zone back, and IsTerrain tells it
            // apart from an area id.
            long terrain = FarManifest.TerrainId(-3, 5);
            FarManifest.TerrainZone(terrain, out int zx, out int zz);
            Assert.Equal((-3, 5, true, false), (zx, zz, FarManifest.IsTerrain(terrain), FarManifest.IsTerrain(s_area)));
            // The index maps each id to a hash; the terrain id's 7 is just a value that must
            // survive WriteIndex and ReadIndex.
            var index = new Dictionary<long, uint> { [s_area] = FarManifest.Hash(s_area, s_list), [terrain] = 7u };
            Assert.Equal(index, FarManifest.ReadIndex(FarManifest.WriteIndex(index)));
        }

        [Fact]
        public void BadCountsAndAnotherProtocolAreRefused()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // An area id followed by a count of -1, which Read refuses with InvalidDataException.
            w.Write(s_area);
            w.Write(-1);
            Assert.Throws<InvalidDataException>(() => FarManifest.Read(new BinaryReader(new MemoryStream(ms.ToArray())), out _));
            // An empty index whose first byte, the format, is then set to 2: ReadIndex gives null
            // for an index of another format.
            byte[] index = FarManifest.WriteIndex(new Dictionary<long, uint>());
            index[0] = 2;
            Assert.Null(FarManifest.ReadIndex(index));
            index[0] = 1;
            // Back to format 1, but byte 7 of the eight-byte header that holds the format and
            // count is set to 0xFF; this is refused with an exception rather than null.
            index[7] = 0xFF;
            Assert.Throws<InvalidDataException>(() => FarManifest.ReadIndex(index));
        }

        [Fact]
        public void TheHashIgnoresOrderButNotContent()
        {
            // The same entries in reverse order give the same hash.
            var other = Enumerable.Reverse(s_list).ToList();
            Assert.Equal(FarManifest.Hash(s_area, s_list), FarManifest.Hash(s_area, other));
            // The first entry is copied out, raised half a metre and put back; the assertion holds
            // only because this leaves s_list unchanged, as it does when FarEntry is a value type.
            FarEntry raised = other[0];
            raised.Y += 0.5f;
            other[0] = raised;
            Assert.NotEqual(FarManifest.Hash(s_area, s_list), FarManifest.Hash(s_area, other));
        }
    }
}
