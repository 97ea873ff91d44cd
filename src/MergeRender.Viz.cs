/*
 * Builds merged mesh data from many source parts and runs a debug view that recolours renderers by
 * what draws them. Copy writes one range of parts into an interleaved float vertex buffer and a
 * 16- or 32-bit index buffer, with per-part write offsets taken from bases. For the view, SetViz
 * picks a mode and resets state, then VizTick, a quarter second at a time, has VizPieces, VizCells
 * or VizFar fill s_vizWant with renderer-to-colour keys. VizApply compares that wish list with
 * s_viz, the record of renderers already tinted, and puts back originals for dropped renderers. It
 * then swaps in cached tinted copies from TintOf, and ColourOf turns each key into a colour.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace PerfMod
{
    internal static partial class MergeRender
    {
        /// <summary>
        /// Copies parts from through to-1 into Out[0]; bases holds two offsets per part, bases[2p]
        /// the first output vertex and bases[2p+1] the first output index, so ranges of parts can
        /// be copied separately without overlapping writes.
        /// </summary>
        private static void Copy(Mesh.MeshDataArray In, Mesh.MeshDataArray Out, NativeArray<PartDesc> Parts, ChunkDesc desc, NativeArray<int> bases, int from, int to)
        {
            Mesh.MeshData o = Out[0];
            var attrs = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
            // Stride counts floats per vertex and each attribute's offset is the stride before it
            // was added; for example Normal, Tangent and Uv0 give position 0, normal 3, tangent 6,
            // uv0 10 and a stride of 14.
            int stride = 3;
            int normalAt = -1, tangentAt = -1, colourAt = -1;
            if (desc.Normal)  { normalAt = stride; stride += 3; attrs.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3)); }
            if (desc.Tangent) { tangentAt = stride; stride += 4; attrs.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4)); }
            if (desc.Color)   { colourAt = stride; stride += 4; attrs.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4)); }
            int[] uvsOf = { desc.Uv0, desc.Uv1, desc.Uv2, desc.Uv3 };
            int[] uvAt = { -1, -1, -1, -1 };
            for (int u = 0; u < 4; u++)
                if (uvsOf[u] > 0) { uvAt[u] = stride; stride += 4; attrs.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + u, VertexAttributeFormat.Float32, 4)); }
            // Only the view matching the output index format is fetched; the other stays default
            // and is never touched.
            bool idx32 = o.indexFormat == IndexFormat.UInt32;
            var outV = o.GetVertexData<float>();
            var idx16 = idx32 ? default : o.GetIndexData<ushort>();
            var idx32a = idx32 ? o.GetIndexData<uint>() : default;

            for (int p = from; p < to; p++)
            {
                PartDesc pd = Parts[p];
                Mesh.MeshData m = In[pd.Mesh];
                int n = m.vertexCount;
                // Every TempJob array made for a part is disposed at the end of that part's pass.
                var sub = new NativeArray<int>(m.GetSubMesh(pd.Sub).indexCount, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
                m.GetIndices(sub, pd.Sub);
                // The triangles follow the first occurrence of each index, so the copies stay self-
                // consistent and reference nothing outside themselves.
                var map = new NativeArray<int>(n, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
                // -1 marks a source vertex the submesh never uses, and such vertices are dropped
                // from the output.
                for (int j = 0; j < n; j++) map[j] = -1;
                // Numbering by first use from this part's base: indices 5, 2, 5, 7 with base 100
                // map vertex 5 to 100, 2 to 101 and 7 to 102.
                int next = bases[2 * p];
                for (int i = 0; i < sub.Length; i++)
                    if (map[sub[i]] < 0) map[sub[i]] = next++;

                // Normals go through the inverse transpose of the part's matrix so they stay
                // perpendicular to surfaces under non-uniform scale; tangents lie in the surface
                // and use the matrix itself further down.
                Matrix4x4 inv = BuildJob.InverseTransposeOf(pd.M);
                var pos = new NativeArray<Vector3>(n, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
                m.GetVertices(pos);
                var nor = new NativeArray<Vector3>(n, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
                bool hasN = m.HasVertexAttribute(VertexAttribute.Normal);
                if (hasN) m.GetNormals(nor);
                var tan = new NativeArray<Vector4>(n, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
                bool hasT = m.HasVertexAttribute(VertexAttribute.Tangent);
                if (hasT) m.GetTangents(tan);
                var col = new NativeArray<Color>(n, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
                bool hasC = m.HasVertexAttribute(VertexAttribute.Color);
                if (hasC) m.GetColors(col);
                var uv = new NativeArray<Vector4>[4];
                var hasU = new bool[4];
                for (int u = 0; u < 4; u++)
                    if (uvAt[u] >= 0) { uv[u] = new NativeArray<Vector4>(n, Allocator.TempJob, NativeArrayOptions.UninitializedMemory); hasU[u] = m.HasVertexAttribute(VertexAttribute.TexCoord0 + u); if (hasU[u]) m.GetUVs(u, uv[u]); }

                int kept = 0;
                for (int i = 0; i < n; i++)
                {
                    int dest = map[i];
                    if (dest < 0) continue;
                    kept++;
                    // dest is a vertex number, so multiplying by the stride gives its first float
                    // in the interleaved buffer.
                    int vertexAt = dest * stride;
                    Vector3 wp = pd.M.MultiplyPoint3x4(pos[i]);
                    outV[vertexAt] = wp.x; outV[vertexAt + 1] = wp.y; outV[vertexAt + 2] = wp.z;
                    if (normalAt >= 0)
                    {
                        // A source without normals gets zero normals, so every vertex still fills
                        // the shared layout.
                        Vector3 wn = hasN ? inv.MultiplyVector(nor[i]).normalized : Vector3.zero;
                        outV[vertexAt + normalAt] = wn.x; outV[vertexAt + normalAt + 1] = wn.y; outV[vertexAt + normalAt + 2] = wn.z;
                    }
                    if (tangentAt >= 0)
                    {
                        // A missing tangent defaults to (0,0,0,1); only xyz are transformed, and
                        // w, the handedness sign, is copied unchanged.
                        Vector4 t = hasT ? tan[i] : new Vector4(0, 0, 0, 1);
                        Vector3 wt = pd.M.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        outV[vertexAt + tangentAt] = wt.x; outV[vertexAt + tangentAt + 1] = wt.y; outV[vertexAt + tangentAt + 2] = wt.z; outV[vertexAt + tangentAt + 3] = t.w;
                    }
                    if (colourAt >= 0)
                    {
                        // Missing colours become white and missing UV sets zeros, so merged parts
                        // without those streams still read consistently.
                        Color c = hasC ? col[i] : Color.white;
                        outV[vertexAt + colourAt] = c.r; outV[vertexAt + colourAt + 1] = c.g; outV[vertexAt + colourAt + 2] = c.b; outV[vertexAt + colourAt + 3] = c.a;
                    }
                    for (int u = 0; u < 4; u++)
                        if (uvAt[u] >= 0)
                        {
                            Vector4 t = hasU[u] ? uv[u][i] : Vector4.zero;
                            outV[vertexAt + uvAt[u]] = t.x; outV[vertexAt + uvAt[u] + 1] = t.y; outV[vertexAt + uvAt[u] + 2] = t.z; outV[vertexAt + uvAt[u] + 3] = t.w;
                        }
                }

                // Indices are rewritten through the same map, so each triangle points at its
                // vertices' new places in the merged buffer.
                int at = bases[2 * p + 1];
                for (int i = 0; i < sub.Length; i++)
                {
                    int v = map[sub[i]];
                    if (idx32) idx32a[at++] = (uint)v; else idx16[at++] = (ushort)v;
                }
                sub.Dispose(); map.Dispose(); pos.Dispose(); nor.Dispose(); tan.Dispose(); col.Dispose();
                for (int u = 0; u < 4; u++) if (uvAt[u] >= 0) uv[u].Dispose();
            }
        }

        /// <summary>
        /// Current view mode; only SetViz changes it, after undoing whatever the old mode had
        /// tinted.
        /// </summary>
        internal static VizMode Viz { get; private set; } = VizMode.Off;

        // What a renderer held before it was coloured: a merged mesh's material is the tile cache's, so
        // putting it back would put somebody else's wall where this one is.
        private static Material VizOriginal(Renderer r) => s_viz.Count > 0 && s_viz.TryGetValue(r, out var t) && t.Orig.Length > 0 ? t.Orig[0] : r.sharedMaterial;

        /// <summary>
        /// Order matters: every tint is restored first, then any paused state is undone, then the
        /// new mode is set, and only Pieces pauses again. The returned text is the status line for
        /// the user.
        /// </summary>
        internal static string SetViz(VizMode mode)
        {
            // Fiddling with these while the tuner judges them would score the wrong run, so no.
            if (mode != VizMode.Off && Tune.Running) return "perf viz: not while perf tune is running";
            // Choosing the current mode again changes nothing and leaves the tints in place.
            if (mode == Viz) return "perf viz: " + Viz.ToString().ToLowerInvariant() + " (already)";
            VizRestoreAll();
            if (s_vizPaused) { ShowVanilla(false); s_vizPaused = false; } // No longer nothing at all: put the vanilla steps back.
            Viz = mode; VizLine = "";
            if (mode == VizMode.Pieces && Active) { ShowVanilla(true); s_vizPaused = true; } // Nothing else to look at: let the game draw its own pieces.
            // Zeroing the timer makes the next VizTick repaint at once instead of up to a quarter
            // second later.
            s_vizNext = 0f;
            switch (mode)
            {
                case VizMode.Pieces: return "perf viz pieces: the game's own drawing, every building piece its own colour";
                case VizMode.Cells: return "perf viz cells: every merged mesh area one colour; pieces drawn on their own keep their real look";
                case VizMode.Far: return "perf viz far: far view by tier (orange: single far cells, teal: 64 m chunks, blue: 256 m chunks, magenta: ships and carts; darker: coarser)";
                case VizMode.Lod: return "perf viz lod: far view by detail level (green: finest, yellow, orange, red: coarsest; cyan: single far cells)";
                case VizMode.Foliage: return "perf viz foliage: far trees and rocks tinted green";
                default: return "perf viz: off (real materials back)";
            }
        }

        // Called from Update: one job wherever the diagnosis points it, now and then.
        internal static void VizTick()
        {
            if (Viz == VizMode.Off) return;
            // With no scene loaded the view turns itself off, which also puts every original
            // material back.
            if (ZNetScene.instance == null) { SetViz(VizMode.Off); return; }
            if (Time.unscaledTime < s_vizNext) return;
            // Throttle: at most four passes a second of unscaled time, so pausing the game does
            // not stop the view.
            s_vizNext = Time.unscaledTime + 0.25f;
            // The wish list is rebuilt each pass; any renderer not added again is restored by
            // VizApply.
            s_vizWant.Clear();
            int n = 0, onScreen = 0, extra = 0;
            switch (Viz)
            {
                case VizMode.Pieces: VizPieces(ref n, ref onScreen); VizLine = $"{n:N0} building pieces, {onScreen:N0} drawn on screen, each its own object"; break;
                case VizMode.Cells: VizCells(ref n, ref onScreen, ref extra); VizLine = $"{n:N0} merged meshes ({onScreen:N0} on screen) holding {extra:N0} pieces"; break;
                default: VizFar(ref n, ref onScreen); VizLine = $"{n:N0} far objects, {onScreen:N0} on screen"; break;
            }
            VizApply();
        }

        /// <summary>
        /// The reflected field is read once; if it is missing or not a List, every call falls back
        /// to a full FindObjectsByType scan.
        /// </summary>
        private static List<WearNTear> AllPieces()
        {
            // The registry Harmony made when the pieces were patched: it already holds exactly the
            // game's building pieces, so there are no Finds to be had while this runs four times a second.
            if (!s_allPiecesLooked)
            {
                s_allPiecesLooked = true;
                s_allPieces = AccessTools.Field(typeof(WearNTear), "s_allInstances")?.GetValue(null) as List<WearNTear>;
            }
            return s_allPieces ?? new List<WearNTear>(UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None));
        }

        private static void VizPieces(ref int pieces, ref int onScreen)
        {
            var all = AllPieces();
            foreach (var w in all)
            {
                if (w == null) continue;
                // This piece's renderers, found once: none of them are snow overlays or the dripping
                // water below, which are pieces of their own.
                if (!s_vizPieceRenderers.TryGetValue(w, out var rs))
                {
                    s_vizSkip.Clear();
                    if (w.m_snow != null) s_vizSkip.Add(w.m_snow);
                    if (w.m_snowWorn != null) s_vizSkip.Add(w.m_snowWorn);
                    if (w.m_snowBroken != null) s_vizSkip.Add(w.m_snowBroken);
                    if (w.m_wet != null) { w.m_wet.GetComponentsInChildren(true, s_vizTmp); foreach (var r in s_vizTmp) s_vizSkip.Add(r); }
                    w.GetComponentsInChildren(true, s_vizTmp);
                    s_vizTmp.RemoveAll(r => !(r is MeshRenderer) || s_vizSkip.Contains(r));
                    s_vizPieceRenderers[w] = rs = s_vizTmp.ToArray();
                }
                ++pieces;
                // Multiplying by 2654435761 and keeping the low 32 bits scatters neighbouring
                // instance IDs, and the modulo picks a palette slot that stays the same for that
                // piece on every pass.
                int bucket = (int)((uint)(w.GetInstanceID() * 2654435761L) % PaletteSize);
                bool shown = false;
                foreach (var r in rs)
                {
                    if (r == null) continue;
                    s_vizWant[r] = bucket;
                    // A piece counts as on screen once, when any one of its renderers is enabled
                    // and visible.
                    if (!shown && r.enabled && r.isVisible) shown = true;
                }
                if (shown) ++onScreen;
            }
            // The renderer cache is only pruned once it has 256 more entries than there are live
            // pieces; destroyed Unity objects compare equal to null, which is how dead keys are
            // found.
            if (s_vizPieceRenderers.Count > all.Count + 256)
            {
                var gone = new List<WearNTear>();
                foreach (var kv in s_vizPieceRenderers) if (kv.Key == null) gone.Add(kv.Key);
                foreach (var w in gone) s_vizPieceRenderers.Remove(w);
            }
        }

        private static void VizCells(ref int meshes, ref int onScreen, ref int pieces)
        {
            foreach (var c in s_cells.Values)
            {
                if (c.Go == null) continue;
                // x and z both count: x is folded into the low bits before they are hashed
                int bucket = (int)((uint)((c.Id + (c.Id >> 32) * 2654435761L) * 2654435761L) % PaletteSize);
                foreach (var g in c.Groups)
                    if (g.Renderer != null)
                    {
                        s_vizWant[g.Renderer] = bucket;
                        ++meshes;
                        if (g.Renderer.isVisible) ++onScreen;
                    }
                // Only pieces marked InMesh are counted, matching the legend's grey for pieces
                // still drawn on their own.
                foreach (var m in c.Pieces) if (m.InMesh) ++pieces;
            }
        }

        private static void VizFar(ref int objects, ref int onScreen)
        {
            foreach (var c in s_far.Values)
            {
                if (c.Go == null) continue;
                int key;
                // In Foliage mode only cells flagged Foliage are shown, all under family 9;
                // otherwise single cells use family 8 in Lod mode and family 3 in Far mode.
                if (Viz == VizMode.Foliage) { if (!c.Foliage) continue; key = KeyFar + 90; }
                else key = KeyFar + (Viz == VizMode.Lod ? 80 : 30);
                VizObject(c.Go, key, ref objects, ref onScreen);
            }
            foreach (var s in s_supers.Values)
                for (int L = 0; L < s.Levels.Length; L++)
                {
                    var g = s.Levels[L];
                    if (g == null) continue;
                    // A level that reuses the previous level's object is skipped, so the finer
                    // level's key wins: levels a, a, b colour a as level 0 and b as level 2.
                    if (L > 0 && g == s.Levels[L - 1]) continue;
                    // Keys pack family times ten plus level above KeyFar, which ColourOf decodes;
                    // tier 0 falls in family 1 and other tiers in family 2, while Lod mode uses
                    // family 7 with the level.
                    int key = Viz == VizMode.Lod ? KeyFar + 70 + L : KeyFar + (s.Tier == 0 ? 10 : 20) + L;
                    if (Viz == VizMode.Foliage)
                        foreach (var r in Children(g))
                        {
                            // Foliage inside chunks is picked out per renderer by whether its
                            // untinted material is one of the frozen ones.
                            if (r != null && s_frozen.ContainsValue(VizOriginal(r))) { s_vizWant[r] = KeyFar + 90; ++objects; if (r.isVisible) ++onScreen; }
                        }
                    else VizObject(g, key, ref objects, ref onScreen);
                }
            // Ships and carts appear only in Far mode.
            if (Viz == VizMode.Far)
                foreach (var m in s_movers.Values) if (m.Go != null) VizObject(m.Go, KeyFar + 40, ref objects, ref onScreen);
        }

        private static void VizObject(GameObject go, int key, ref int objects, ref int onScreen)
        {
            foreach (var r in Children(go))
                if (r != null)
                {
                    s_vizWant[r] = key;
                    ++objects;
                    if (r.isVisible) ++onScreen;
                }
        }

        /// <summary>
        /// The child list is cached per object and found again when it is empty or its first
        /// renderer has been destroyed.
        /// </summary>
        private static MeshRenderer[] Children(GameObject go)
        {
            if (!s_vizChildren.TryGetValue(go, out var rs) || rs.Length == 0 || rs[0] == null)
                s_vizChildren[go] = rs = go.GetComponentsInChildren<MeshRenderer>(true);
            return rs;
        }

        /// <summary>
        /// Two phases: renderers no longer wanted, or destroyed, are restored first, then every
        /// wanted renderer is tinted or kept.
        /// </summary>
        private static void VizApply()
        {
            // Back to the original for whatever is no longer wanted. (Tinted holds the originals, so
            // nothing is looked up again here.)
            s_vizDrop.Clear();
            foreach (var kv in s_viz)
                if (kv.Key == null || !s_vizWant.ContainsKey(kv.Key)) s_vizDrop.Add(kv.Key);
            foreach (var r in s_vizDrop) VizRestore(r);
            foreach (var kv in s_vizWant)
            {
                var r = kv.Key;
                if (s_viz.TryGetValue(r, out var t))
                {
                    // Nothing to do when the key is unchanged and the renderer still wears exactly
                    // the tinted set.
                    if (t.Key == kv.Value && SameMats(r, t.Applied)) continue;
                    // When the game has swapped materials since tinting, the new set becomes the
                    // originals; otherwise the stored originals are kept, because the current
                    // materials are the tinted ones.
                    if (!SameMats(r, t.Applied)) t.Orig = r.sharedMaterials;
                }
                else t.Orig = r.sharedMaterials;
                t.Key = kv.Value;
                t.Applied = new Material[t.Orig.Length];
                for (int i = 0; i < t.Orig.Length; i++) t.Applied[i] = TintOf(t.Orig[i], kv.Value);
                r.sharedMaterials = t.Applied;
                s_viz[r] = t;
            }
            // Destroyed objects are pruned from the child cache only once it passes 4096 entries.
            if (s_vizChildren.Count > 4096) { var gone = new List<GameObject>(); foreach (var kv in s_vizChildren) if (kv.Key == null) gone.Add(kv.Key); foreach (var g in gone) s_vizChildren.Remove(g); }
        }

        // Whether the renderer is still wearing the tinted set: the game swaps materials on its own
        // (damage wear levels, hovering), and tinting a different array is how someone's wing ends up
        // the colour of a piece far away.
        private static bool SameMats(Renderer r, Material[] mats)
        {
            // s_tmpMats is a reused list, so this check allocates nothing per call.
            r.GetSharedMaterials(s_tmpMats);
            if (s_tmpMats.Count != mats.Length) return false;
            for (int i = 0; i < mats.Length; i++) if (s_tmpMats[i] != mats[i]) return false;
            return true;
        }

        /// <summary>
        /// The record is dropped either way, but originals go back only if the renderer still wears
        /// the tint, so a material the game set in the meantime is left alone.
        /// </summary>
        private static void VizRestore(Renderer r)
        {
            if (!s_viz.TryGetValue(r, out var t)) return;
            s_viz.Remove(r);
            if (r != null && SameMats(r, t.Applied)) r.sharedMaterials = t.Orig;
        }

        /// <summary>
        /// The keys are copied first because VizRestore removes entries from s_viz while they are
        /// walked.
        /// </summary>
        private static void VizRestoreAll()
        {
            s_vizDrop.Clear();
            s_vizDrop.AddRange(s_viz.Keys);
            foreach (var r in s_vizDrop) VizRestore(r);
            s_viz.Clear();
            s_vizPieceRenderers.Clear();
            // Cleared caches are rebuilt on the next pass.
            s_vizChildren.Clear(); // Their disabled state changed while they were off screen.
        }

        // The same material in the same colour for everything that uses it, cached per (material, colour):
        // the preview redoes this four times a second and must not allocate.
        private static Material TintOf(Material m, int key)
        {
            if (m == null) return null;
            // A cached copy whose material has been destroyed tests as null and is built again.
            if (s_vizMats.TryGetValue((m, key), out var t) && t != null) return t;
            t = new Material(m);
            t.name = m.name + " (perf viz)";
            // Whatever built the far view already put the surface where it was wanted: gloss included,
            // and the known-good shader. Frozen surfaces light where they were frozen.
            bool froze = s_frozen.ContainsValue(m) || m.renderQueue >= 2450;
            if (!froze && t.HasProperty("_MainTex")) t.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (t.HasProperty("_Color")) t.SetColor("_Color", ColourOf(key));
            if (t.HasProperty("_EmissionColor"))
            {
                // Frozen surfaces also glow at 60 percent of the colour so they read in any light;
                // others have emission turned to black.
                t.SetColor("_EmissionColor", froze ? ColourOf(key) * .6f : Color.black);
                if (froze) t.EnableKeyword("_EMISSION");
            }
            return s_vizMats[(m, key)] = t;
        }

        internal static string CycleViz()
        {
            // A mode outside the cycle gives index -1, so the cycle starts again at its first
            // entry.
            int at = Array.IndexOf(s_vizCycle, Viz);
            return SetViz(s_vizCycle[(at + 1) % s_vizCycle.Length]);
        }

        internal static List<(Color Colour, string Label)> VizLegend()
        {
            // One shared list is cleared and refilled on each call, so callers must not keep it
            // between calls.
            var l = s_legend; l.Clear();
            switch (Viz)
            {
                case VizMode.Pieces:
                    l.Add((ColourOf(3), "each building piece its own colour: the game's own drawing, one object per piece"));
                    break;
                case VizMode.Cells:
                    l.Add((ColourOf(3), "each merged mesh area one colour"));
                    l.Add((Color.grey, "real look: pieces still drawn on their own (moving, burning, being built...)"));
                    break;
                case VizMode.Far:
                    l.Add((ColourOf(KeyFar + 30), "single far cells (the hand-off ring)"));
                    l.Add((ColourOf(KeyFar + 20), "64 m chunks"));
                    l.Add((ColourOf(KeyFar + 10), "256 m chunks (darker: coarser level)"));
                    l.Add((ColourOf(KeyFar + 40), "ships and carts"));
                    break;
                case VizMode.Lod:
                    // At most four levels are listed, the same ones the level colours in ColourOf
                    // tell apart.
                    for (int i = 0; i < FarLevels.Length && i < 4; i++)
                        l.Add((ColourOf(KeyFar + 70 + i), $"level {i}: {FarLevels[i]:0.0} m and up ({(i == 0 ? "finest" : i == FarLevels.Length - 1 ? "coarsest" : "coarser")})"));
                    l.Add((ColourOf(KeyFar + 80), "single far cells (full far detail)"));
                    l.Add((Color.white, "simplifier: " + (UseQuadric ? "Quadric" : "Cluster") + "  (perf simplifier cluster|quadric)"));
                    break;
                case VizMode.Foliage:
                    l.Add((ColourOf(KeyFar + 90), "far trees and rocks"));
                    break;
            }
            return l;
        }

        private static Color ColourOf(int key)
        {
            // Plain keys step the hue by the golden-ratio fraction, so consecutive keys land far
            // apart: key 3 gives 1.854 mod 1, a hue of 0.854.
            if (key < KeyFar) return Color.HSVToRGB(key * .618034f % 1f, .75f, .85f);
            // Far keys split into tens and units: KeyFar + 12 is family 1, level 2, and dark = 0.8
            // × (1 - 0.32) = 0.544.
            int family = (key - KeyFar) / 10, level = (key - KeyFar) % 10;
            float dark = .8f * (1f - .16f * level);
            Color Darken(float r, float g, float b) { return new Color(r * dark, g * dark, b * dark, 1f); }
            switch (family)
            {
                case 1: return Darken(.2f, .45f, 1f);                                                                             // Blue: 256 m chunks.
                case 2: return Darken(.1f, .85f, .8f);                                                                            // Teal: 64 m chunks.
                case 3: return new Color(1f, .55f, .1f);                                                                       // Orange: single cells (hand-off ring).
                case 4: return new Color(1f, .2f, .9f);                                                                       // Magenta: ships, carts.
                // Levels 0, 1 and 2 are green, yellow and orange, and any higher level is red.
                case 7: return level == 2 ? new Color(1f, .55f, .1f) : level == 1 ? new Color(1f, .95f, .15f) : level == 0 ? new Color(.2f, .95f, .2f) : new Color(1f, .15f, .1f); // Level colours.
                case 8: return new Color(.2f, .9f, 1f);                                                                       // Cyan: LOD mode's single far cells.
                case 9: return new Color(.35f, 1f, .25f);                                                                     // Green: foliage.
            }
            return Color.white;
        }
    }
}
