using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PerfMod {
    /// <summary>
    /// The far land loads its real zones now, and a zone is made of landscape edits. Heightmaps built
    /// in the far ring are flat until the player gets close, so the distant land carries on at sea
    /// level until it arrives and then snaps down. The edits are a few kilobytes a zone, so we rebuild
    /// that surface from the data instead: the same base noise, the same edits, close to the same
    /// height. Paint saved with a zone is laid onto the far heightmap's paint mask as well.
    /// </summary>
    /// <remarks>
    /// Hosting is simpler than a far view, because the server holds the other players' zones. A guest's
    /// copy of ZDOMan holds only what the server told him about, so the edits come in from the server;
    /// a guest that has heard nothing is a guest with no edits.
    /// </remarks>
    internal static class FarTerrain {
        /// <summary>
        /// One zone's saved edits: Delta and Paint are (Width + 1) squared vertices, row-major,
        /// Scale metres apart across the 64-metre zone, centred on Centre.
        /// </summary>
        private class ZoneEdits {
            public Vector3 Centre;
            public int Width;
            public float Scale;
            public float[] Delta;
            public Color[] Paint;
        }

        private static readonly AccessTools.FieldRef<Heightmap, List<float>> Heights =
            AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");

        private static readonly AccessTools.FieldRef<Heightmap, Texture2D> PaintMask =
            AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");

        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ZdosById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        private static readonly Dictionary<Vector2s, ZoneEdits> s_zones = new Dictionary<Vector2s, ZoneEdits>();
        private static ZDOMan s_loadedFor;
        /// <summary>
        /// Null until first asked, then holds whether the other renderer's plugin is loaded;
        /// checked once per session.
        /// </summary>
        private static bool? s_renderHeim;

        /// <summary>The zones held, local or sent.</summary>
        internal static int ZoneCount { get { return s_zones.Count; } }

        internal static void Patch(Harmony h) {
            h.Patch(AccessTools.Method(typeof(Heightmap), "ApplyModifiers"), postfix: new HarmonyMethod(typeof(FarTerrain), nameof(Post)));
        }

        private static bool On {
            // Only the host reads its own database; a guest goes through OnHere. Every setting and
            // instance is null-checked because this runs from a terrain patch that may fire before
            // the plugin or network is up.
            get { return Plugin.FarOn != null && Plugin.FarOn.Value && Plugin.FarTerrainOn != null && Plugin.FarTerrainOn.Value
                        && ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null
                        && !(s_renderHeim ?? (s_renderHeim = Chainloader.PluginInfos.ContainsKey("com.renderheim")).Value)
                        && !FarLandsLink.Drawing; }
        }

        /// <summary>This world, whoever holds it: the server citing its own edits, a guest citing the edits the server sent.</summary>
        private static bool OnHere {
            // Same conditions as On, but a guest qualifies once FarNet reports the server's zones
            // have started to arrive.
            get { return On || (Plugin.FarOn != null && Plugin.FarOn.Value && Plugin.FarTerrainOn != null && Plugin.FarTerrainOn.Value
                        && ZNet.instance != null && !ZNet.instance.IsServer() && FarNet.RemoteReady
                        && !(s_renderHeim ?? (s_renderHeim = Chainloader.PluginInfos.ContainsKey("com.renderheim")).Value)
                        && !FarLandsLink.Drawing); }
        }

        /// <summary>The guest's side is waiting for these: switched on, and a renderer that has not claimed them already.</summary>
        internal static bool RemoteWanted {
            get { return OnHere && ZNet.instance != null && !ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// The server's picture of one zone's edits, zdo.GetByteArray(TCData) unchanged, or null when
        /// its zone is empty.
        /// </summary>
        internal static void RemoteZone(long id, byte[] data) {
            // The id packs the zone coordinates; FarManifest unpacks them into the two halves of
            // the Vector2s key.
            int zoneX, zoneZ;
            FarManifest.TerrainZone(id, out zoneX, out zoneZ);
            var v = new Vector2s(zoneX, zoneZ);
            // Null from the server means the zone has no edits now, so any older copy is dropped
            // rather than kept.
            if (data == null) {
                s_zones.Remove(v);
                return;
            }
            try {
                var z = Parse(data);
                // A shape Parse rejects also removes the zone, so a stale copy never outlives a
                // newer unreadable one.
                if (z == null) {
                    s_zones.Remove(v);
                    return;
                }
                z.Centre = ZoneSystem.GetZonePos(v);
                s_zones[v] = z;
            } catch (Exception e) {
                s_zones.Remove(v);
                Plugin.Log.LogWarning($"far terrain: zone {zoneX},{zoneZ} from the server unreadable: {e.Message}");
            }
        }

        /// <summary>Called when the far land's world changes: a guest's edits wait until this one sends its own.</summary>
        internal static void RemoteClear() {
            // The host's table belongs to its own database and is rebuilt by Load, so only a
            // guest's copy is thrown away.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) {
                s_zones.Clear();
            }
        }

        private static void Post(Heightmap __instance) {
            // Only distant LOD heightmaps are touched; near ones come from the game's own terrain
            // system.
            if (!__instance.IsDistantLod || !OnHere) {
                return;
            }
            try {
                Apply(__instance);
            } catch (Exception e) {
                Plugin.Log.LogWarning($"far terrain: {e.Message}");
            }
        }

        /// <summary>Read once per world: the zones are on the server. Hosting reads the database; a guest keeps what the server sent.</summary>
        private static void Load() {
            if (!ZNet.instance.IsServer()) {
                return;
            }
            // Rebuilt when ZDOMan.instance changes, that is once per world, since a new world
            // brings a new manager.
            if (s_loadedFor == ZDOMan.instance) {
                return;
            }
            s_loadedFor = ZDOMan.instance;
            s_zones.Clear();
            // Terrain data lives on objects whose prefab has a TerrainComp; their name hashes are
            // what ZDO.GetPrefab returns.
            var prefabs = new HashSet<int>();
            foreach (var p in ZNetScene.instance.m_prefabs) {
                if (p != null && p.GetComponent<TerrainComp>() != null) {
                    prefabs.Add(p.name.GetStableHashCode());
                }
            }
            int n = 0, bad = 0;
            foreach (var zdo in ZdosById(ZDOMan.instance).Values) {
                if (zdo == null || !prefabs.Contains(zdo.GetPrefab())) {
                    continue;
                }
                var bytes = zdo.GetByteArray(ZDOVars.s_TCData);
                if (bytes == null) {
                    continue;
                }
                ZoneEdits z;
                try {
                    z = Parse(bytes);
                } catch (Exception) {
                    z = null; // cut short or not compressed: counted unreadable, and the rest still read
                }
                if (z == null) {
                    bad++;
                    continue;
                }
                // The zone comes from the object's position, so two such objects in one zone leave
                // the later one's edits.
                var v = ZoneSystem.GetZone(zdo.GetPosition());
                z.Centre = ZoneSystem.GetZonePos(v);
                s_zones[v] = z;
                n++;
            }
            Plugin.Log.LogInfo($"far terrain: edits of {n} zones read{(bad > 0 ? $" ({bad} unreadable)" : "")}");
        }

        /// <summary>
        /// The bytes TerrainComp puts in zdo.TCData: revision, smooth height, position, rotation, then
        /// per vertex a flag and two floats, then the paint. The two floats are folded into one height change.
        /// </summary>
        private static ZoneEdits Parse(byte[] bytes) {
            var pkg = new ZPackage(Utils.Decompress(bytes));
            // Revision and smooth height, then position and rotation, are read only to move past
            // them.
            pkg.ReadInt();
            pkg.ReadInt();
            pkg.ReadVector3();
            pkg.ReadSingle();
            int count = pkg.ReadInt();
            // The vertex grid must be square: 65 columns give 4225 vertices, a Width of 64 and a
            // Scale of 1 metre.
            int w = Mathf.RoundToInt(Mathf.Sqrt(count));
            if (w * w != count || w < 2) {
                return null;
            }
            var z = new ZoneEdits { Width = w - 1, Scale = FarManifest.Zone / (w - 1), Delta = new float[count], Paint = new Color[count] };
            for (int i = 0; i < count; i++) {
                if (pkg.ReadBool()) {
                    // The two stored floats are added into one change and held to plus or minus 8
                    // metres; an unflagged vertex stays 0.
                    z.Delta[i] = Mathf.Clamp(pkg.ReadSingle() + pkg.ReadSingle(), -8f, 8f);
                }
            }
            for (int i = 0; i < count; i++) {
                z.Paint[i] = new Color(0f, 0f, 0f, -1f); // alpha below zero: this vertex is not one the zone saved
            }
            int n = pkg.ReadInt();
            // Paint is read only when its count matches the height grid; otherwise every vertex
            // keeps the unsaved marker.
            if (n == count) {
                for (int i = 0; i < n; i++) {
                    if (pkg.ReadBool()) {
                        z.Paint[i] = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                    }
                }
            }
            return z;
        }

        private static void Apply(Heightmap hm) {
            Load();
            if (s_zones.Count == 0) {
                return;
            }
            var heights = Heights(hm);
            var mask = PaintMask(hm);
            // A heightmap of width w has w + 1 vertices a side, stored row by row in m_heights.
            int w = hm.m_width, s = w + 1;
            float scale = hm.m_scale;
            var pos = hm.transform.position;
            bool painted = false;
            // Inside anybody's near view a zone's own colliders and biome edges are in play, and their
            // answer for these vertices is the one to keep (the corners it shares with the far ring are
            // the ones that matter). Two half-widths rather than the whole square: a heightmap inside
            // reaches a quarter of a zone past the view as it leans, and every corner of it has to be
            // away for the foot to pick its height; the rest are far-ring meshes and a level floor.
            var here = ZoneSystem.GetZone(pos);
            // Zones within this many of the heightmap's own zone count as loaded; 6 is used before
            // the network exists, giving 11.
            int loaded = (ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 6) + 5;
            for (int i = 0; i < s; i++) {
                for (int j = 0; j < s; j++) {
                    // Vertex world position: the heightmap is centred on its transform, so vertex
                    // 0 lies half a width left of it.
                    float bx = pos.x + (j - w * 0.5f) * scale;
                    float bz = pos.z + (i - w * 0.5f) * scale;
                    var v = ZoneSystem.GetZone(new Vector3(bx, 0f, bz));
                    if (!s_zones.TryGetValue(v, out var z)) {
                        continue;
                    }
                    // World position turned into the zone's vertex grid, with 0 at the zone's west
                    // or south edge.
                    float x = (bx - z.Centre.x) / z.Scale + z.Width * 0.5f;
                    float y = (bz - z.Centre.z) / z.Scale + z.Width * 0.5f;
                    // Cells are clamped to Width - 1 so cx + 1 and cy + 1 stay inside the grid; a
                    // point on the far edge takes fx = 1.
                    int cx = Mathf.Clamp(Mathf.FloorToInt(x), 0, z.Width - 1);
                    int cy = Mathf.Clamp(Mathf.FloorToInt(y), 0, z.Width - 1);
                    float fx = Mathf.Clamp01(x - cx), fy = Mathf.Clamp01(y - cy);
                    int modWidth = z.Width + 1;
                    float lo = Mathf.Lerp(z.Delta[cy * modWidth + cx], z.Delta[cy * modWidth + cx + 1], fx);
                    float hi = Mathf.Lerp(z.Delta[(cy + 1) * modWidth + cx], z.Delta[(cy + 1) * modWidth + cx + 1], fx);
                    float d = Mathf.Lerp(lo, hi, fy);
                    int k = i * s + j;
                    bool near = Mathf.Abs(v.x - here.x) <= loaded && Mathf.Abs(v.y - here.y) <= loaded;
                    // Lowerings still apply near the player; only raises are dropped there.
                    if (d > 0f && near) {
                        d = 0f; // a raise past a loaded zone's near view is that zone's colliders' to say
                    }
                    // Bound on heights.Count so a short list cannot throw and stop the rest of the
                    // pass.
                    if (d != 0f && k < heights.Count) {
                        heights[k] += d;
                    }
                    if (mask != null) {
                        // Paint is nearest-vertex, not blended: rounded to the closest saved
                        // vertex, clamped to the grid.
                        var c = z.Paint[Mathf.Clamp(Mathf.RoundToInt(y), 0, z.Width) * modWidth + Mathf.Clamp(Mathf.RoundToInt(x), 0, z.Width)];
                        if (c.a >= 0f && j < mask.width && i < mask.height) {
                            mask.SetPixel(j, i, c);
                            painted = true;
                        }
                    }
                }
            }
            // The mask is uploaded once per heightmap, only if a pixel changed.
            if (painted) {
                mask.Apply();
            }
        }
    }
}
