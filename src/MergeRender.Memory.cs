/*
 * Works out how much graphics memory the far chunks may hold and frees chunks or detail levels to
 * stay under it. It also turns packed vertex data back into per-attribute arrays and writes one
 * memory report line for the log. PressureTick turns the card's reported budget and usage into
 * s_budget, and SuperBudget spends it once a second. SuperBudget frees chunk detail levels when
 * memory is tight and lets go of chunks that are unneeded or not drawn. FarSuperBytes is the
 * running total behind all these checks and is kept right by pairing SuperUncounted with
 * SuperCounted. The file ends with the frame-time checks (PhaseEnd, Fits, Left, Est) that work
 * against s_frameEnd, s_didWork and s_reserve.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace PerfMod { internal static partial class MergeRender {

        /// <summary>
        /// Rebuilds Pos, Nrm, Tan, Col and U[0..3] from g.Packed, an interleaved vertex buffer
        /// stored as 4-byte elements. Each attribute in g.Layout sits at a running byte offset
        /// inside each vertex's stride, and each vertex i starts at i * stride. Vertex attributes
        /// other than position, normal, tangent, colour and TexCoord0 to TexCoord3 are skipped, but
        /// their bytes still move the offset on.
        /// </summary>
        private static void Unpack(FarGroup g) {
            if (g.Pos != null || g.Packed == null) return; // a group that came this way straight from the worker was never packed
            int n = g.VertexCount, stride = StrideBytes(g.Layout);
            // Packed holds 4-byte elements, so the byte copy is four times its length. Every read
            // below works on these bytes.
            var b = new byte[g.Packed.Length * 4];
            Buffer.BlockCopy(g.Packed, 0, b, 0, b.Length);
            g.Pos = new Vector3[n];
            int o = 0;
            foreach (var a in g.Layout) {
                int off = o;
                // Distance from TexCoord0; only 0 to 3 are kept below, so TexCoord4 and above, or
                // any attribute before TexCoord0, fall through.
                int si = (int)a.attribute - (int)VertexAttribute.TexCoord0;
                var at = a.attribute;
                if (at == VertexAttribute.Position) {
                    // Position is always read as three 32-bit floats at 4-byte steps, whatever
                    // format its descriptor names.
                    for (int i = 0; i < n; i++) { int k = i * stride + off; g.Pos[i] = new Vector3(GetF(b, k), GetF(b, k + 4), GetF(b, k + 8)); }
                } else if (at == VertexAttribute.Normal) {
                    g.Nrm = new Vector3[n];
                    // Normals take three components, each ComponentBytes wide, through Get so that
                    // SNorm16, Float16 and UNorm8 data decode too.
                    for (int i = 0; i < n; i++) { int k = i * stride + off; g.Nrm[i] = new Vector3(Get(b, k, a.format), Get(b, k + ComponentBytes(a), a.format), Get(b, k + 2 * ComponentBytes(a), a.format)); }
                } else if (at == VertexAttribute.Tangent) {
                    g.Tan = new Vector4[n];
                    for (int i = 0; i < n; i++) { int k = i * stride + off; g.Tan[i] = new Vector4(Get(b, k, a.format), Get(b, k + ComponentBytes(a), a.format), Get(b, k + 2 * ComponentBytes(a), a.format), Get(b, k + 3 * ComponentBytes(a), a.format)); }
                } else if (at == VertexAttribute.Color) {
                    g.Col = new Color[n];
                    for (int i = 0; i < n; i++) { int k = i * stride + off; g.Col[i] = new Color(Get(b, k, a.format), Get(b, k + ComponentBytes(a), a.format), Get(b, k + 2 * ComponentBytes(a), a.format), Get(b, k + 3 * ComponentBytes(a), a.format)); }
                } else if (si >= 0 && si < 4) {
                    g.U[si] = new Vector4[n];
                    // UV sets keep their real dimension: a 2-component set gets z and w of 0, and
                    // a 3-component set gets w of 0.
                    for (int i = 0; i < n; i++) { int k = i * stride + off; g.U[si][i] = new Vector4(Get(b, k, a.format), Get(b, k + ComponentBytes(a), a.format), a.dimension > 2 ? Get(b, k + 2 * ComponentBytes(a), a.format) : 0, a.dimension > 3 ? Get(b, k + 3 * ComponentBytes(a), a.format) : 0); }
                }
                // The offset grows by the attribute's full size, so a Float16 UV with dimension 2
                // moves the next attribute 4 bytes on.
                o += FormatBytes(a.format) * a.dimension;
            }
        }
        private static int ComponentBytes(VertexAttributeDescriptor a) { return FormatBytes(a.format); }
        // little endian, into a stream instead of at a known offset
        private static void PutF(byte[] b, ref int w, float v) { var u = new FloatBits { Value = v }.Bits; b[w++] = (byte)u; b[w++] = (byte)(u >> 8); b[w++] = (byte)(u >> 16); b[w++] = (byte)(u >> 24); }
        /// <summary>
        /// Clamps to [-1, 1] and scales by 32767, low byte first. 0.5 gives 16383.5, which
        /// Mathf.Round takes to the even 16384.
        /// </summary>
        private static void PutS(byte[] b, ref int w, float v) { short h = (short)Mathf.Round(Mathf.Clamp(v, -1f, 1f) * 32767f); b[w++] = (byte)h; b[w++] = (byte)(h >> 8); }
        /// <summary>
        /// Clamps to [0, 1] and scales by 255, so 0.5 becomes 127.5 and rounds to the even 128.
        /// </summary>
        private static void PutB(byte[] b, ref int w, float v) { b[w++] = (byte)Mathf.Round(Mathf.Clamp01(v) * 255f); }
        /// <summary>
        /// Writes the IEEE half-precision bits from ToHalf, low byte first.
        /// </summary>
        private static void PutH(byte[] b, ref int w, float v) { ushort h = ToHalf(v); b[w++] = (byte)h; b[w++] = (byte)(h >> 8); }
        private static float GetF(byte[] b, int k) { return BitConverter.ToSingle(b, k); }
        /// <summary>
        /// Decodes one component at byte k in the given format, and gives 0 for any format not
        /// listed. SNorm16 is clamped at -1 because -32768 / 32767 would land just below it.
        /// </summary>
        private static float Get(byte[] b, int k, VertexAttributeFormat f) {
            switch (f) {
            case VertexAttributeFormat.Float32: return BitConverter.ToSingle(b, k);
            case VertexAttributeFormat.SNorm16: return Mathf.Max(-1f, BitConverter.ToInt16(b, k) / 32767f);
            case VertexAttributeFormat.Float16: return FromHalf(BitConverter.ToUInt16(b, k));
            case VertexAttributeFormat.UNorm8: return b[k] / 255f;
            default: return 0f;
            }
        }
        /// <summary>
        /// Turns a 32-bit float into IEEE binary16 bits by moving the exponent from bias 127 to
        /// bias 15 and keeping the top 10 mantissa bits. For example, 1.0f has bits 0x3F800000,
        /// which gives exponent 15 and mantissa 0, so the result is 0x3C00.
        /// </summary>
        private static ushort ToHalf(float f) {
            uint x = new FloatBits { Value = f }.Bits, sign = (x >> 16) & 0x8000u; int e = (int)(x >> 23 & 0xff) - 127 + 15; uint m = x & 0x7fffffu;
            // Too small for a normal half. Below 2^-24 it becomes a signed zero. Otherwise the
            // hidden bit is added back and the mantissa is shifted into subnormal form, then
            // rounded up when the bit just below the kept part is set.
            if (e <= 0) { if (e < -10) return (ushort)sign; m |= 0x800000u; uint s = (uint)(14 - e); uint h = m >> (int)s; if ((m >> ((int)s - 1) & 1) != 0) h++; return (ushort)(sign | h); }
            // Exponent too large for a half: saturates to a signed infinity, 0x7C00.
            if (e >= 31) return (ushort)(sign | 0x7c00u);
            // Keeps 10 mantissa bits and rounds up on bit 12, the highest bit dropped. A carry out
            // of the mantissa moves into the exponent.
            uint r = sign | (uint)(e << 10) | (m >> 13); if ((m & 0x1000u) != 0) r++; return (ushort)r;
        }
        /// <summary>
        /// Turns half bits back into a float by rebiasing the exponent from 15 to 127, which adds
        /// 112, and widening the mantissa by 13 bits. Exponent 31 maps to float infinity or NaN.
        /// </summary>
        private static float FromHalf(ushort h) {
            uint sign = (uint)(h & 0x8000) << 16, e = (uint)(h >> 10 & 0x1f), m = (uint)(h & 0x3ff); uint x;
            // A subnormal half is normalised by shifting until the hidden bit 0x400 appears,
            // lowering the exponent by one per extra shift. For example, m = 0x200 needs one
            // shift, so i = 0 and the exponent is 112, which is 2^-15.
            if (e == 0) { if (m == 0) x = sign; else { int i = -1; do { i++; m <<= 1; } while ((m & 0x400) == 0); x = sign | (uint)(112 - i) << 23 | ((m & 0x3ff) << 13); } }
            else if (e == 31) x = sign | 0x7f800000u | (m << 13);
            else x = sign | (e - 15 + 127) << 23 | (m << 13);
            return new FloatBits { Bits = x }.Value;
        }
        // Every mesh a super cell carries, including the ones no level uses
        private static long MeshBytes(List<Mesh> meshes) {
            long sum = 0;
            foreach (var m in meshes) sum += MeshBytes(m);
            return sum;
        }
        /// <summary>
        /// The budget used when the card's usage can't be read: a FarVramShare part of the card's
        /// memory in MB, capped at FarVramCapMb and never under VramFloor. For example, a share of
        /// 0.25 on an 8192 MB card gives 2048 MB before the cap.
        /// </summary>
        private static long BaseBudget { get { return Math.Max(VramFloor, Math.Min((long)(SystemInfo.graphicsMemorySize * 1024L * 1024L * FarVramShare), FarVramCapMb << 20)); } }
        /// <summary>
        /// s_budget is -1 until PressureTick reads the card, and again whenever the card's figures
        /// are unavailable.
        /// </summary>
        private static long VramBudget { get { return s_budget < 0 ? BaseBudget : s_budget; } }
        // Everything the far chunks together hold, built plus drawn
        private static long FarBytes { get { return FarSuperBytes + FarCellBytes; } }
        /// <summary>
        /// Tight memory starts at 60% of the budget. SuperBudget then frees finer detail levels
        /// instead of waiting for the full budget to be reached.
        /// </summary>
        internal static bool FarRoomy { get { return FarBytes < VramBudget / 10 * 6; } }
        /// <summary>
        /// Works out the live budget as what the card offers, minus a reserve, minus what
        /// everything but the far chunks already uses. Only FarBytes is subtracted from the usage,
        /// so the far chunks' own memory is never taken out of the budget.
        /// </summary>
        private static void PressureTick() {
            GpuMemory.Update();
            if (!GpuMemory.Available) { s_budget = -1; return; }
            long card = GpuMemory.BudgetBytes, total = GpuMemory.UsageBytes;
            long reserve = Math.Max(1024L << 20, card / 100 * 15); // bigger on a big card: what Windows keeps itself is not the game's to take
            long othersBytes = Math.Max(0, total - FarBytes); // what is in it that the far chunks did not put there
            // For example, on an 8192 MB card, 15% is 1228 MB and so beats the 1024 MB minimum.
            // With 5000 MB in use and 1000 MB of far chunks, the others use 4000 MB. The budget is
            // then 8192 - 1228 - 4000 = 2964 MB, before the cap and the floor.
            s_budget = Math.Max(VramFloor, Math.Min(FarVramCapMb << 20, card - reserve - othersBytes));
            // Logs the first budget and then only moves of more than a quarter of the last logged
            // value, so a budget that wanders every second stays quiet.
            if (s_budgetLogged == 0 || Math.Abs(s_budget - s_budgetLogged) > s_budgetLogged / 4) {
                s_budgetLogged = s_budget;
                Plugin.Log.LogInfo("far builds: graphics budget " + (s_budget >> 20) + " MB (Windows gives the game " + (card >> 20) + " MB, the rest of the game uses " + (othersBytes >> 20) + " MB, " + (reserve >> 20) + " MB kept free; ceiling " + FarVramCapMb + " MB)");
            }
        }
        /// <summary>
        /// SuperCounted and SuperUncounted must alternate for each super cell. Uncounting takes
        /// away the stored Bytes, and counting measures the meshes again, so counting twice in a
        /// row would add the cell twice to FarSuperBytes.
        /// </summary>
        private static void SuperCounted(SuperCell sc) { sc.Bytes = MeshBytes(sc.Meshes); FarSuperBytes += sc.Bytes; }
        private static void SuperUncounted(SuperCell sc) { FarSuperBytes -= sc.Bytes; sc.Bytes = 0; }
        private static bool ChunkUnneeded(SuperCell sc, float d, float clear, float bandInner, Vector3 refPos, bool resident) {
            return ChunkUnneeded(sc.Tier, sc.Origin, d, clear, bandInner, refPos, resident);
        }
        // Inside the simulated area, or under a big chunk that is itself drawn; a chunk already held gets a wider margin than one about to be built
        private static bool ChunkUnneeded(int tier, Vector3 origin, float d, float clear, float bandInner, Vector3 refPos, bool resident) {
            // With a debug view on, nothing counts as unneeded, so no chunk is let go.
            if (FarDebug != 0) return false;
            // Tier 0 chunks only depend on the clear distance; the resident flag picks
            // InsideMargin for a held chunk and InsideBack for one not yet built.
            if (tier == 0) return d < clear - (resident ? InsideMargin : InsideBack);
            if (d < bandInner - (resident ? AreaMargin : AreaBack)) return true;
            // Other tiers are only unneeded beyond the inner band when the tier 0 chunk at the
            // same origin is built and drawn. The key SuperKey(origin, 0) finds that chunk.
            if (!s_supers.TryGetValue(SuperKey(origin, 0), out SuperCell big) || !big.Built || !big.Drawn) return false;
            return ChunkNear(big, refPos) > clear + (resident ? UnderMargin : UnderBack);
        }
        /// <summary>
        /// Both distances come from the game's near simulation distance, counted in zones. For
        /// example, with a near distance of 2, 64 m zones and 32 m cells, bandInner is 1.5 * 64 =
        /// 96 m and the clear distance is 3.5 * 64 + 32 = 256 m.
        /// </summary>
        private static float ClearDistance(out float bandInner) {
            var sim = ZNet.instance.GetSyncedSimulationDistance();
            float zone = ZoneSystem.instance.m_zoneSize;
            bandInner = (sim.NearSimulationDistance - 0.5f) * zone;
            return (sim.NearSimulationDistance + 1.5f) * zone + CellSize;
        }
        // The coarsest level whose detail is still finer than one pixel at the chunk's distance, measured from a point this much nearer
        private static int LevelNeeded(SuperCell sc, float ahead) {
            Camera cam = Utils.GetMainCamera();
            // With no camera or screen, the finest level, 0, is returned.
            if (cam == null || Screen.height <= 0) return 0;
            float dist = ChunkNear(sc, cam.transform.position) - ahead;
            // Size of one screen pixel in metres at that distance: 2 * d * tan(fov / 2) / screen
            // height, scaled by s_lodScale. 0.008726646 is π/360, which halves the field of view
            // and turns its degrees into radians. For example, 1000 m at 60° on 1080 lines gives
            // about 1.07 m. The loop then takes the last level whose FarLevels entry is no more
            // than that size.
            float pixel = 2f * Mathf.Max(dist, 1f) * Mathf.Tan(0.008726646f * cam.fieldOfView) / Screen.height * s_lodScale;
            int l = 0;
            while (l + 1 < FarLevels.Length && FarLevels[l + 1] <= pixel) l++;
            return l;
        }
        // Frees every level finer than the one kept, unless a later level still uses the same object
        private static void DropLevels(SuperCell sc, int keep) {
            // One list is reused for the mesh filters of every level object freed.
            var mfs = new List<MeshFilter>();
            for (int l = 0; l < keep; l++) {
                GameObject go = sc.Levels[l];
                sc.Levels[l] = null;
                // The slot is cleared before the checks, so a level object shared with the kept
                // level, or a null one, only loses its reference here.
                if (go == null || go == sc.Levels[keep]) continue;
                bool shared = false;
                // Only later slots are looked at, because earlier ones have already been cleared
                // in this loop. An object found there stays alive for that later level.
                for (int k = l + 1; k < sc.Levels.Length; k++) if (sc.Levels[k] == go) shared = true;
                if (shared) continue;
                go.GetComponentsInChildren(true, mfs);
                foreach (var mf in mfs) {
                    Mesh m = mf.sharedMesh;
                    if (m == null) continue;
                    // The mesh is removed from sc.Meshes as well as destroyed, so the recount
                    // below no longer includes it.
                    sc.Meshes.Remove(m);
                    UnityEngine.Object.Destroy(m);
                }
                s_trisOf.Remove(go);
                UnityEngine.Object.Destroy(go);
            }
            // A chunk drawn at a freed level is left with no level to draw, -1, until it is built
            // again.
            if (sc.Level >= 0 && sc.Level < keep) sc.Level = -1;
            sc.Min = keep;
            // Uncount then count so that FarSuperBytes loses exactly the freed meshes.
            SuperUncounted(sc);
            SuperCounted(sc);
            FarLevelsAway++;
        }
        /// <summary>
        /// Runs at most once per unscaled second. It reloads chunks that are close again, asks for
        /// finer levels where they are needed, and frees finer levels when memory is tight. It lets
        /// go of undrawn chunks that are not needed, then, if still over budget, undrawn chunks
        /// oldest-drawn first until 90% of the budget.
        /// </summary>
        private static void SuperBudget(Vector3 refPos) {
            float now = Time.unscaledTime;
            if (now < s_vramNext) return;
            s_vramNext = now + 1f;
            PressureTick();
            float clear = ClearDistance(out float bandInner);
            long budget = VramBudget;
            List<SuperCell> undrawn = null;
            int gone = 0, back = 0;
            foreach (var sc in s_supers.Values) {
                float near = ChunkNear(sc, refPos);
                // A chunk let go for the budget (BudgetOut) only comes back within ShowRange + 64,
                // and then only inside ShowRange or while far memory is under 80% of the budget. A
                // chunk let go as unneeded comes back within max(BuildRange, ShowRange) + 128.
                // Either way it must also pass the tighter, not-yet-held unneeded test. It is then
                // marked dirty with a time SettleSeconds in the past.
                if (sc.Unloaded) {
                    // let go to spare the card: read in again only once it is close and there is room
                    if ((sc.BudgetOut ? near < ShowRange + 64 && (near < ShowRange || FarBytes < budget * 8 / 10) : near < Mathf.Max(BuildRange, ShowRange) + 128) && !ChunkUnneeded(sc, near, clear, bandInner, refPos, false)) { sc.Unloaded = sc.BudgetOut = false; s_superDirty[sc.Key] = now - SettleSeconds; back++; }
                    continue;
                }
                // Chunks that are not built, are being built, or are the current build job are
                // left alone, so their levels and meshes are not changed under the builder.
                if (!sc.Built || sc.Building || (s_superMaking != null && s_superMaking.Super == sc)) continue;
                // The wanted level is finer than the finest one held, so the chunk is queued for a
                // rebuild once; FarLevelsBack counts those requests.
                if (LevelNeeded(sc, LevelAhead) < sc.Min) {
                    if (!s_superDirty.ContainsKey(sc.Key)) { s_superDirty[sc.Key] = now - SettleSeconds; FarLevelsBack++; }
                } else if (!FarRoomy) {
                    // Keeps what would be needed from 300 m nearer, so a camera moving in does not
                    // at once need the levels just freed.
                    int keep = LevelNeeded(sc, 300);
                    if (keep > sc.Min) DropLevels(sc, keep);
                }
                // An undrawn chunk inside the unneeded area is freed and marked Unloaded without
                // BudgetOut, so the distance rule brings it back later. The assignment in the else
                // condition creates the candidate list the first time and always tests true.
                if (!sc.Drawn) {
                    // Only chunks that are not drawn (Drawn false) are let go, or become
                    // candidates, and only when more than ShowRange + 128 away.
                    if (ChunkUnneeded(sc, near, clear, bandInner, refPos, true)) { SuperClear(sc); sc.Unloaded = true; gone++; }
                    else if (near > ShowRange + 128 && (undrawn = undrawn ?? new List<SuperCell>()) != null) undrawn.Add(sc);
                }
            }
            // Counts chunks let go and read in again during this pass.
            if (gone > 0 || back > 0) Plugin.Log.LogDebug("far builds: " + gone + " chunks let go (can't be drawn from here), " + back + " read in again");
            FarChunksAway += gone;
            // Under budget: the over-budget message may be logged again the next time the budget
            // is passed.
            if (FarBytes <= budget) { s_vramOverLogged = false; return; }
            int freed = 0;
            if (undrawn != null) {
                // Oldest LastDrawn first; on a tie the farther chunk comes first, because the
                // comparison takes b before a.
                undrawn.Sort((a, b) => a.LastDrawn != b.LastDrawn ? a.LastDrawn.CompareTo(b.LastDrawn)
                    : ChunkNear(b, refPos).CompareTo(ChunkNear(a, refPos))); // the one drawn longest ago first, then the farthest
                foreach (var sc in undrawn) {
                    // Freeing starts above 100% of the budget and stops at 90%, so the next pass
                    // does not start again at once.
                    if (FarBytes <= budget * 9 / 10) break;
                    SuperClear(sc); sc.Unloaded = sc.BudgetOut = true; freed++;
                }
            }
            // The over-budget message is logged only once until memory falls back under the
            // budget.
            if (freed > 0) Plugin.Log.LogInfo("far builds: " + freed + " chunks not drawn let go from the graphics card (" + (FarBytes >> 20) + " MB of " + (budget >> 20) + " MB now)");
            else if (FarBytes > budget && !s_vramOverLogged) { s_vramOverLogged = true; Plugin.Log.LogInfo("far builds: what is drawn takes " + (FarBytes >> 20) + " MB on the graphics card, over its " + (budget >> 20) + " MB budget (nothing undrawn left to let go)"); }
        }
        /// <summary>
        /// Flat (x, z) distance from p to the chunk's square, Origin to Origin + Size; it is 0
        /// inside. For example, with origin x = 0, size 256 and p.x = 300, dx is 44.
        /// </summary>
        private static float ChunkNear(SuperCell sc, Vector3 p) {
            float dx = Mathf.Max(sc.Origin.x - p.x, 0, p.x - (sc.Origin.x + sc.Size));
            float dz = Mathf.Max(sc.Origin.z - p.z, 0, p.z - (sc.Origin.z + sc.Size));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
        // A mesh's own size in bytes, from its own layout rather than a guess at one.
        private static long MeshBytes(Mesh m) {
            // Counts vertex buffer stream 0 and the indices, at 2 or 4 bytes each. For example,
            // 1000 vertices at stride 32 plus 3000 16-bit indices comes to 38000 bytes.
            if (m == null) return 0;
            long b = (long)m.vertexCount * m.GetVertexBufferStride(0);
            for (int s = 0; s < m.subMeshCount; s++) b += (long)m.GetIndexCount(s) * (m.indexFormat == IndexFormat.UInt32 ? 4 : 2);
            return b;
        }
        // A mesh already counted is not counted again
        private static long OneMeshBytes(Mesh m, ref long idx16, ref long idx32) {
            // s_statSeen must be cleared before each report, or meshes from an earlier report are
            // skipped. A mesh shared by several objects is counted where it is first met.
            if (m == null || !s_statSeen.Add(m)) return 0;
            long b = (long)m.vertexCount * m.GetVertexBufferStride(0);
            int stride = m.GetVertexBufferStride(0);
            // Adds this mesh's vertex bytes to the total for its stride, shown per stride in the
            // report.
            s_statStride.TryGetValue(stride, out long same); s_statStride[stride] = same + (long)m.vertexCount * stride;
            for (int s = 0; s < m.subMeshCount; s++) {
                long ib = (long)m.GetIndexCount(s) * (m.indexFormat == IndexFormat.UInt32 ? 4 : 2);
                b += ib;
                if (m.indexFormat == IndexFormat.UInt16) idx16 += ib; else idx32 += ib;
            }
            return b;
        }
        private static long ObjBytes(GameObject go, ref long idx16, ref long idx32) {
            if (go == null) return 0;
            // Fills the shared s_statMf list with the object's mesh filters, inactive children
            // included, so calls to ObjBytes must not overlap.
            long sum = 0; go.GetComponentsInChildren<MeshFilter>(true, s_statMf);
            foreach (var f in s_statMf) sum += OneMeshBytes(f.sharedMesh, ref idx16, ref idx32);
            return sum;
        }
        // Which levels of detail the big chunks are drawn at, and how many megabytes there are in each
        private static string LevelList(long[] b, int[] at) {
            var sb = new StringBuilder();
            // Each level shows as " L<i> <MB> (<chunks drawn at it>)"; its MB include levels held
            // but not drawn.
            for (int i = 0; i < b.Length; i++) sb.Append(" L" + i + " " + (b[i] / 1048576.0).ToString("0.0") + " (" + at[i] + ")");
            return sb.ToString();
        }
        // What the same chunks would cost handed to Unity's instancing instead of to a draw call each.
        private static string InstancingEstimate() {
            // The estimate is worked out at most every 20 s; between runs the last line is
            // returned as it is.
            float now = Time.unscaledTime;
            if (now < s_instNext) return s_instLine;
            s_instNext = now + 20;
            Vector3 refp = ZNet.instance.GetReferencePosition();
            Vector2s zone = ZoneSystem.GetZone(refp);
            float lim = ShowRange;
            var seen = new HashSet<Mesh>();
            var draws = new Dictionary<(long, Mesh, int), int>(); // each super chunk is its own batch, so a mesh counts once per one it is drawn in
            long tris = 0, parts = 0, pieces = 0, foliageTris = 0;
            foreach (var kv in s_worldCells) foreach (var p in kv.Value) {
                // Counts only pieces that have a template, lie outside the game's active area
                // around the reference zone, and are within ShowRange in (x, z).
                if (p.T == null || ZNetScene.InActiveArea(p.Pos, zone) || Utils.DistanceXZ(p.Pos, refp) > lim) continue;
                pieces++;
                long key = SuperKey(p.Pos, 0);
                foreach (var pt in p.T.Parts) {
                    if (pt.Mesh == null) continue;
                    seen.Add(pt.Mesh); parts++;
                    for (int s = 0; s < pt.Mesh.subMeshCount; s++) {
                        long n = pt.Mesh.GetIndexCount(s) / 3; tris += n; if (p.T.Foliage) foliageTris += n;
                        // Instances group by big chunk, mesh and submesh, as one group per draw.
                        var dk = (key, pt.Mesh, s);
                        draws.TryGetValue(dk, out int c); draws[dk] = c + 1;
                    }
                }
            }
            long meshBytes = 0;
            // Assumes 20 bytes per vertex and 16-bit indices, and counts each distinct mesh once.
            foreach (var m in seen) { meshBytes += m.vertexCount * 20L; for (int s = 0; s < m.subMeshCount; s++) meshBytes += m.GetIndexCount(s) * 2L; }
            long batches = 0;
            // Unity's DrawMeshInstanced takes at most 1023 instances per call, so a group of 1024
            // needs two draws.
            foreach (int g in draws.Values) batches += (g + 1022) / 1023;
            // Each part adds one 4x4 float matrix, 64 bytes, to the memory figure.
            s_instLine = " | as instances: " + pieces + " pieces, " + parts + " parts, " + seen.Count + " meshes " + ((meshBytes + parts * 16L * 4) / 1048576.0).ToString("0.0") + " MB (meshes " + (meshBytes / 1048576.0).ToString("0.0") + " + matrices " + (parts * 16L * 4 / 1048576.0).ToString("0.0") + "), " + (tris / 1e6).ToString("0.00") + " M triangles (" + (foliageTris / 1e6).ToString("0.00") + " M trees and rocks), " + batches + " draws";
            return s_instLine;
        }
        internal static string FarVramLine() {
            string Mb(long b) { return (b / 1048576.0).ToString("0.0"); }
            // Starts a fresh dedupe for this report, so each mesh's bytes land in exactly one
            // bucket.
            s_statSeen.Clear(); s_statStride.Clear(); long idx16 = 0, idx32 = 0;
            long[] pathB = new long[2], pathOther = new long[2], pathUndrawn = new long[2];
            int[] pathN = new int[2], pathDrawn = new int[2], pathOtherN = new int[2];
            long[] lvl = new long[FarLevels.Length]; int[] lvlN = new int[FarLevels.Length];
            foreach (var s in s_supers.Values) { // by path as well: big chunks and small chunks
                int p = s.Tier;
                if (!s.Built) continue;
                // A chunk counts as shown only while drawn at a valid level; its current level
                // object is the drawn bucket, and only tier 0 is broken down by level.
                pathN[p]++; bool show = s.Drawn && s.Level >= 0; GameObject cur = show ? s.Levels[s.Level] : null;
                if (show) { pathDrawn[p]++; long db = ObjBytes(cur, ref idx16, ref idx32); pathB[p] += db; if (p == 0) { lvl[s.Level] += db; lvlN[s.Level]++; } }
                // every other created level as well, not just the next one down
                for (int l = 0; l < s.Levels.Length; l++) if (s.Levels[l] != null && (l == 0 || s.Levels[l] != s.Levels[l - 1])) {
                    // Only a level object that differs from the one just before it counts, and the
                    // shown one counts too. So "levels each" averages distinct level objects
                    // including the drawn one.
                    pathOtherN[p]++;
                    // The drawn object has already been measured above. The other levels go to
                    // "other levels" when the chunk is shown and to "undrawn" when it is not.
                    if (s.Levels[l] == cur) continue;
                        { long b = ObjBytes(s.Levels[l], ref idx16, ref idx32); if (show) { pathOther[p] += b; } else { pathUndrawn[p] += b; } if (p == 0) lvl[l] += b; }
                }
            }
            long heldDrawn = 0, heldHeld = 0; int heldDrawnN = 0, heldHeldN = 0;
            // Cells are split by whether their object is active, as drawn or held.
            foreach (var c in s_far.Values) {
                if (c.Go == null) continue;
                long b = ObjBytes(c.Go, ref idx16, ref idx32);
                if (c.Go.activeSelf) { heldDrawn += b; heldDrawnN++; } else { heldHeld += b; heldHeldN++; }
            }
            long movB = 0; foreach (var m in s_movers.Values) movB += ObjBytes(m.Go, ref idx16, ref idx32);
            foreach (var p in s_moverProtos.Values) movB += ObjBytes(p, ref idx16, ref idx32);
            long total = pathB[0] + pathOther[0] + pathUndrawn[0] + pathB[1] + pathOther[1] + pathUndrawn[1] + heldDrawn + heldHeld + movB;
            var strides = new StringBuilder(); foreach (var kvp in s_statStride) strides.Append(" " + kvp.Key + "B:" + (kvp.Value >> 20) + "MB");
            // The working set is read in a try, because reading it can fail on some platforms. A
            // failure leaves -1.
            long rss = -1; try { rss = Process.GetCurrentProcess().WorkingSet64; } catch { }
            // Cleared again so the set does not keep meshes alive between reports.
            s_statSeen.Clear();
            return "far vram: total " + Mb(total)
                + " MB | big chunks " + pathN[0] + " (" + pathDrawn[0] + " drawn, " + (pathN[0] > 0 ? (float)pathOtherN[0] / pathN[0] : 0f).ToString("0.0") + " levels each): drawn " + Mb(pathB[0]) + ", other levels " + Mb(pathOther[0]) + ", undrawn " + Mb(pathUndrawn[0])
                + " | small chunks " + pathN[1] + " (" + pathDrawn[1] + " drawn, " + (pathN[1] > 0 ? (float)pathOtherN[1] / pathN[1] : 0f).ToString("0.0") + " levels each): drawn " + Mb(pathB[1]) + ", other levels " + Mb(pathOther[1]) + ", undrawn " + Mb(pathUndrawn[1])
                + " | big chunks by level (MB, drawn at):" + LevelList(lvl, lvlN) + " | cells " + heldDrawnN + " drawn " + Mb(heldDrawn) + ", " + heldHeldN + " held " + Mb(heldHeld) + " | movers " + Mb(movB) + " | vertices" + strides
                + " | indices 16-bit " + Mb(idx16) + " MB, 32-bit " + Mb(idx32) + " MB | "
                + "counted " + (FarSuperBytes >> 20) + " + " + (FarCellBytes >> 20) + " MB of a " + (VramBudget >> 20) + " MB budget | game on the card " + (GpuMemory.Available ? GpuMemory.UsageBytes / 1048576 + " of " + GpuMemory.BudgetBytes / 1048576 + " MB" : "unknown") + " | mono used " + (Profiler.GetMonoUsedSizeLong() >> 20) + " MB of " + (Profiler.GetMonoHeapSizeLong() >> 20) + " MB" + " | RSS " + (rss >> 20) + " MB"
                + " | gfx driver " + (Profiler.GetAllocatedMemoryForGraphicsDriver() >> 20) + " MB" + InstancingEstimate();
        }
        /// <summary>
        /// Set only through MergeRender's own code; Plugin.Update switches it on and off.
        /// </summary>
        internal static bool Active { get; private set; }
        private static long Now { get { return Stopwatch.GetTimestamp(); } }
        /// <summary>
        /// Deadline in Stopwatch ticks: ownMs times s_boost, divided by the milliseconds per tick,
        /// capped at s_frameEnd when there is a frame budget. For example, 2 ms at a 10 MHz clock
        /// is 20000 ticks.
        /// </summary>
        private static long PhaseEnd(float ownMs) { var e = Now + (long)(ownMs * s_boost / Clock.TickMs); return FrameBudgetMs > 0 ? Math.Min(e, s_frameEnd) : e; }
        /// <summary>
        /// The first job of a frame is always let in. After that, a job whose estimate exceeds the
        /// time left to s_frameEnd is refused and s_refused is set. Taking a job also clears
        /// s_reserve.
        /// </summary>
        private static bool Fits(double estMs) { if (FrameBudgetMs > 0 && s_didWork && (s_frameEnd - Now) * Clock.TickMs < estMs) { s_refused = true; return false; } s_didWork = true; s_reserve = false; return true; }
        /// <summary>
        /// False once the deadline has passed or time has been set aside through s_reserve;
        /// otherwise counts as work done this frame.
        /// </summary>
        private static bool Left(long end) { if (Now >= end || s_reserve) return false; s_didWork = true; return true; }
        /// <summary>
        /// An estimate rises at once to a slower measurement but falls by at most 10% per sample:
        /// 10 ms followed by a 2 ms run gives 9 ms.
        /// </summary>
        private static double Est(double est, double ms) { return Math.Max(ms, est * 0.9); }
        /// <summary>
        /// Whether a type's simple name is in s_allowed, cached per Type so the name check runs
        /// once.
        /// </summary>
        private static bool Allowed(Type t) { if (!s_allowedType.TryGetValue(t, out bool b)) s_allowedType[t] = b = s_allowed.Contains(t.Name); return b; }
        /// <summary>
        /// True if t or any parent below root is in roots; root itself and anything above it are
        /// never checked.
        /// </summary>
        private static bool Under(Transform t, Transform root, ICollection<Transform> roots) { for (Transform x = t; x != null && x != root; x = x.parent) if (roots.Contains(x)) return true; return false; }
        private static System.Reflection.FieldInfo[] SwitchedFields(Type t) {
            // Looks up the listed field names once per type and drops names the type lacks. A type
            // not in s_switched caches null.
            if (!s_switchedFields.TryGetValue(t, out var fi)) s_switchedFields[t] = fi = s_switched.TryGetValue(t, out var names) ? names.Select(n => AccessTools.Field(t, n)).Where(x => x != null).ToArray() : null;
            return fi;
        }
    }
}
