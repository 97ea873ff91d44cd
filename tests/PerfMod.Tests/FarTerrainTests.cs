/*
 * Makes dig, raise and paint edits in the shared game through console commands, then walks the
 * player away so the distant land is rebuilt. Heights and paint are read back from the game's
 * height command. A private static in FarTerrain is cleared before each walk so the edits are read
 * again. FarTerrain's private Parse is reached by reflection and fed terrain data built here. Each
 * test restores the settings it changes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace PerfMod.Tests
{
    // Terrain edits on the distant land.
    public class FarTerrainTests
    {
        // The ground at a point, untouched and on the distant land (once it is built), and the
        // distant land's paint there.
        static (float untouched, float far, string paint) Height(float x, float z)
        {
            // Asks for the height until the answer carries the distant land and its paint, which
            // it does only once that land is built round the player.
            for (int i = 0; ; i++)
            {
                string said = TheGame.Type(FormattableString.Invariant($"height {x} {z}"));
                Match m = Regex.Match(said, @"untouched ([-\d.]+),.* distant land ([-\d.]+) paint ([\d. ]+)");
                if (m.Success)
                    return (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                        float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), m.Groups[3].Value.Trim());
                // Up to 50 tries 0.1 s apart; past that the test fails, showing the game's last
                // answer.
                Assert.True(i < 50, said);
                TheGame.Wait(0.1f);
            }
        }

        // The plug-in reads the world's edits once per world: forgotten here, as a new world does.
        static void ReadAgain() =>
            typeof(FarTerrain).GetField("s_loadedFor", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        // Walks to a point; the distant land is built again round it.
        static void Walk(float x, float z)
        {
            // The edits are forgotten before the walk, so the rebuild round the new place reads
            // them again.
            ReadAgain();
            TheGame.Type(FormattableString.Invariant($"goto {x} {z}"));
        }

        static byte[] Saved(Vector3 at)
        {
            var here = new List<ZDO>();
            // All objects of the zone holding the point; the terrain compiler among them carries
            // the zone's saved edits.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), 0, 0, here, null);
            return here.Find(z => z.GetPrefab() == "_TerrainCompiler".GetStableHashCode()).GetByteArray(ZDOVars.s_TCData);
        }

        [Fact]
        public void EditsShowOnTheDistantLand()
        {
            _ = TheGame.Root;
            bool far = Plugin.FarOn.Value;
            ZDO cut = null;
            try
            {
                // A dig of 2 m, a raise of 3 m and paved paint at three places near 5000 5000,
                // then far view is turned on.
                TheGame.Type("goto 5000 5000", "terrain dig 5008 5008 6 2", "terrain raise 5040 5008 6 3",
                    "terrain paint 5008 5040 6 paved", "perf far on");
                byte[] good = Saved(new Vector3(5008f, 0f, 5008f));
                // A second compiler object in another zone gets only the first half of the good
                // data, so its edits can't be read; the log counts it as the one unreadable zone.
                cut = ZDOMan.instance.CreateNewZDO(new Vector3(5184f, 0f, 4992f), "_TerrainCompiler".GetStableHashCode());
                cut.Set(ZDOVars.s_TCData, good[..(good.Length / 2)]);
                // Output length now, so the log is checked only from the walk on.
                int from = TheGame.Output().Length;
                Walk(6000f, 5000f);
                var dug = Height(5008f, 5008f);
                var raised = Height(5040f, 5008f);
                Assert.Matches(@"far terrain: edits of [3-9] zones read \(1 unreadable\)", TheGame.Output().Substring(from));
                // The distant land stands 2 m under and 3 m over the untouched ground, to one
                // decimal place.
                Assert.Equal(-2f, dug.far - dug.untouched, 1);
                Assert.Equal(3f, raised.far - raised.untouched, 1);
                Assert.Equal("0 0 1", Height(5008f, 5040f).paint);
            }
            finally
            {
                // The made object is removed so that the zone doesn't keep its half data for later
                // tests.
                if (cut != null) ZDOMan.instance.DestroyZDO(cut);
                Plugin.FarOn.Value = far;
            }
        }

        // Inside the near view (7 zones here) a raise is left to the zone itself; a dig still shows.
        [Fact]
        public void RaisesNearTheViewAreLeftOut()
        {
            _ = TheGame.Root;
            bool far = Plugin.FarOn.Value;
            try
            {
                // From x 5300 the raise at 5008 is 292 m off and the dig at 5072 is 228 m off; the
                // raise adds nothing while the dig still lowers the land by 2 m.
                TheGame.Type("terrain raise 5008 7040 6 3", "terrain dig 5072 7040 6 2", "perf far on");
                Walk(5300f, 7040f);
                var raised = Height(5008f, 7040f);
                var dug = Height(5072f, 7040f);
                Assert.Equal(0f, raised.far - raised.untouched, 1);
                Assert.Equal(-2f, dug.far - dug.untouched, 1);
            }
            finally { Plugin.FarOn.Value = far; }
        }

        // Far view off, or its terrain edits off: the distant land as the game builds it.
        [Fact]
        public void StandsDownWithFarViewOrTerrainEditsOff()
        {
            _ = TheGame.Root;
            bool far = Plugin.FarOn.Value, edits = Plugin.FarTerrainOn.Value;
            try
            {
                // With far view off, the distant land matches the untouched ground at the dig.
                TheGame.Type("terrain dig 5008 9040 6 2", "perf far off");
                Walk(5900f, 9040f);
                var h = Height(5008f, 9040f);
                Assert.Equal(h.untouched, h.far, 1);
                TheGame.Type("perf far on");
                // Far view is back on with edits off; the walk goes to a new place, 6200, so the
                // land is built again under these settings.
                Plugin.FarTerrainOn.Value = false;
                Walk(6200f, 9040f);
                h = Height(5008f, 9040f);
                Assert.Equal(h.untouched, h.far, 1);
            }
            finally
            {
                Plugin.FarOn.Value = far;
                Plugin.FarTerrainOn.Value = edits;
            }
        }

        /// <summary>
        /// Terrain data in the layout Parse reads: two ints, a point and a float. Then count
        /// entries of a flag, a level and a smoothing value, then paints entries of a flag and four
        /// colour values, all compressed.
        /// </summary>
        static byte[] TCData(int count, float level, float smooth, int paints)
        {
            var p = new ZPackage();
            p.Write(1); p.Write(1); p.Write(Vector3.zero); p.Write(0f);
            p.Write(count);
            for (int i = 0; i < count; i++) { p.Write(true); p.Write(level); p.Write(smooth); }
            p.Write(paints);
            for (int i = 0; i < paints; i++) { p.Write(true); p.Write(0.5f); p.Write(0.5f); p.Write(0.5f); p.Write(1f); }
            return Utils.Compress(p.GetArray());
        }

        static object Parse(byte[] data) =>
            typeof(FarTerrain).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { data });

        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name).GetValue(o);

        [Fact]
        public void ParseTakesSquareGridsClampsDeltasAndMatchingPaint()
        {
            // 65 by 64 points is no square grid, so Parse gives null.
            Assert.Null(Parse(TCData(65 * 64, 1f, 0f, 0)));
            object z = Parse(TCData(65 * 65, 10f, 3f, 65 * 65));
            // 65 points a side make 64 squares, so the width is 64.
            Assert.Equal(64, Field<int>(z, "Width"));
            // A level of 10 with smoothing 3 lies past the clamp, so the delta at point 100 is
            // held at 8.
            Assert.Equal(8f, Field<float[]>(z, "Delta")[100]);
            Assert.Equal(0.5f, Field<Color[]>(z, "Paint")[100].r);
            z = Parse(TCData(65 * 65, -20f, 1f, 4));
            // A level of -20 is held at -8 the same way.
            Assert.Equal(-8f, Field<float[]>(z, "Delta")[100]);
            // Four paints don't match the 4225 points, so the paint is left out, marked by an
            // alpha of -1.
            Assert.Equal(-1f, Field<Color[]>(z, "Paint")[100].a);
        }
    }
}
