/*
 * Builds successively coarser triangle lists for one mesh by moving points onto neighbouring
 * points. Each move is scored by summed squared distances to the planes of the original faces,
 * plus extra planes that hold open edges and attribute seams in place. Levels loads a Run once,
 * then for each error bound repeats passes until they stall and snapshots the faces, so each level
 * starts from the one before. Positions merge into points by exact float value, while faces keep
 * vertex indices so attributes survive, and a collapse rewrites vertices through a per-point wedge
 * map. WeldExact and WeldSoft build optional vertex-to-representative maps that Levels can apply
 * first, and Scratch objects carry reusable buffers through a shared pool.
 */
using System;
using System.Collections.Generic;

namespace PerfMod
{
    internal static class FarQuadric
    {
        // Weight of the plane that holds an open edge in place.
        private const double BorderWeight = 10;
        // Weight of the plane along an edge whose two faces use different vertices (an attribute seam).
        private const double SeamWeight = 1;
        // Passes repeat until a pass removes less than 1% of the triangles, at most this many per level.
        private const int MaxPassesPerLevel = 64;

        // Returns one face list per bound, each a further simplification of the one before.
        internal static int[][] Levels(float[] pos, int vertexCount, int[] tri, float[] bounds, out Stats stats,
            int[] weld = null, Scratch scratch = null)
        {
            var s = scratch ?? Rent();
            var r = s.R;
            r.Init(pos, vertexCount, tri, weld);
            var levels = new int[bounds.Length][];
            for (int l = 0; l < bounds.Length; l++)
            {
                // Squared because Cost yields an area-averaged squared distance: a bound of 0.5
                // admits costs up to 0.25.
                double bd = (double)bounds[l] * bounds[l];
                for (int p = 0; p < MaxPassesPerLevel; p++)
                {
                    int before = r.TriCount;
                    r.Pass(bd);
                    // Stop rule example: with 1000 triangles a pass must remove at least 10 to go
                    // on; below 200 triangles the threshold is 1, so passes continue until one
                    // removes nothing.
                    if (before - r.TriCount < Math.Max(1, before / 100)) break;
                }
                // Faces copies the live list, and the Run keeps its state, so the next bound
                // continues from this level and never restores removed faces.
                levels[l] = r.Faces();
            }
            // Pass resets the counters at its start, so these describe only the last pass run,
            // while Passes totals the passes of every level.
            stats = new Stats { Points = r.PointCount, Passes = r.Passes,
                                Free = r.Free, Border = r.Border, NonManifold = r.NonManifold,
                                OddBorder = r.OddBorder, NoWedge = r.NoWedge, Flip = r.Flip,
                                OverBound = r.OverBound };
            if (scratch == null) Return(s);
            return levels;
        }

        // ---- pooled scratch ------------------------------------------------
        internal static Scratch Rent() => s_pool.TryTake(out var s) ? s : new Scratch();
        /// <summary>
        /// Nothing is cleared on return, so the next Rent reuses the Scratch's grown buffers.
        /// </summary>
        internal static void Return(Scratch s) => s_pool.Add(s);

        /// <summary>
        /// Drains the pool so its Scratch objects can be collected; ones still held by callers are
        /// unaffected.
        /// </summary>
        internal static void ReleaseAll()
        {
            while (s_pool.TryTake(out _)) { }
        }
        internal static bool Pooled { get { return !s_pool.IsEmpty; } }

        // Maps every vertex to the first vertex whose attributes are bit-identical.
        internal static int[] WeldExact(float[] attrs, int stride, int n)
        {
            // rep[i] is never greater than i, and the representatives are exactly the vertices
            // mapped to themselves.
            var rep = new int[n];
            var head = new Dictionary<ulong, int>(n);
            var next = new int[n];
            for (int i = 0; i < n; i++)
            {
                ulong h = 14695981039346656037UL;
                for (int k = 0; k < stride; k++)
                {
                    h ^= (uint)(attrs[i * stride + k] + 0f).GetHashCode();
                    h *= 1099511628211UL;
                }
                next[i] = -1;
                if (!head.TryGetValue(h, out int j))
                {
                    head[h] = i;
                    rep[i] = i;
                    continue;
                }

                // The chain holds only representatives, so a match makes rep[i] a root
                // (rep[rep[i]] == rep[i]); last tracks the tail for appending i when nothing
                // matches.
                int last = j;
                while (j >= 0)
                {
                    bool eq = true;
                    for (int k = 0; k < stride && eq; k++)
                        eq = attrs[i * stride + k] + 0f == attrs[j * stride + k] + 0f;
                    if (eq) break;
                    last = j;
                    j = next[j];
                }
                if (j >= 0) rep[i] = j;
                else { rep[i] = i; next[last] = i; }
            }
            return rep;
        }

        // Maps every vertex to an earlier vertex at the same position whose normal and UV are close enough.
        internal static int[] WeldSoft(float[] pos, float[] nrm, float[] uv, int n, float cosAngle, float uvTol,
            int[] rep = null, Scratch scratch = null)
        {
            // A caller's rep array is reused when it is long enough, with entries from n on left
            // as they were; without a scratch a whole new Scratch is allocated.
            if (rep == null || rep.Length < n) rep = new int[n];
            var s = scratch ?? new Scratch();
            // Buckets are keyed by exact position and cleared before and after use, so no keys
            // carry over between calls.
            var head = s.WeldHead;
            head.Clear();
            var next = Grow(ref s.WeldNext, n);
            for (int i = 0; i < n; i++)
            {
                var k = new Key { X = pos[i * 3] + 0f, Y = pos[i * 3 + 1] + 0f, Z = pos[i * 3 + 2] + 0f };
                rep[i] = i;
                next[i] = -1;
                if (!head.TryGetValue(k, out int j))
                {
                    head[k] = i;
                    continue;
                }

                int last = j;
                // The chain lists earlier representatives at this exact position in index order,
                // and the first that passes both tests wins. Example: with cosAngle 0.9, normals
                // 30 degrees apart give a dot of about 0.866, so they stay separate.
                while (j >= 0)
                {
                    float dot = nrm[i * 3] * nrm[j * 3] + nrm[i * 3 + 1] * nrm[j * 3 + 1] + nrm[i * 3 + 2] * nrm[j * 3 + 2];
                    // Written as negated strict comparisons, so a dot equal to cosAngle or a UV
                    // gap equal to uvTol still merges; with uv null only normals are compared.
                    if (!(dot < cosAngle)
                        && (uv == null || (!(Math.Abs(uv[i * 2] - uv[j * 2]) > uvTol)
                                           && !(Math.Abs(uv[i * 2 + 1] - uv[j * 2 + 1]) > uvTol))))
                    {
                        rep[i] = j;
                        break;
                    }
                    last = j;
                    j = next[j];
                }
                // Only unmatched vertices join the chain, so later vertices are compared against
                // representatives alone.
                if (rep[i] == i) next[last] = i;
            }
            head.Clear();
            return rep;
        }

        // Ensures capacity n, growing by at least a quarter; contents are not preserved.
        internal static T[] Grow<T>(ref T[] a, int n)
        {
            // Example: length 100 and n 101 gives 125; n 300 gives 300; a null array gives n. The
            // long product keeps the quarter growth from overflowing near int.MaxValue.
            if (a == null || a.Length < n)
                a = new T[Math.Max(n, (int)Math.Min(int.MaxValue, (a?.Length ?? 0) * 5L / 4))];
            return a;
        }

        /// <summary>
        /// Static and read by Flips in every Run; when true, a collapse may not remove all faces of
        /// the moving point.
        /// </summary>
        internal static bool KeepParts = true;

        /// <summary>
        /// A concurrent bag, so Rent and Return may be called from several threads.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentBag<Scratch> s_pool
            = new System.Collections.Concurrent.ConcurrentBag<Scratch>();

        /// <summary>
        /// Holds all per-call state, including the Run, so two calls working at once each need
        /// their own Scratch.
        /// </summary>
        internal sealed class Scratch
        {
            internal readonly Run R = new Run();
            internal readonly Dictionary<Key, int> WeldHead = new Dictionary<Key, int>();
            internal readonly Dictionary<(int, int, int, int, int), int> SimKey
                = new Dictionary<(int, int, int, int, int), int>();
            internal readonly List<int> SimKeep = new List<int>();
            internal int[] WeldNext, Rep;
            internal float[] Pos, Nrm, Uv;
            internal int[] SimMap, SimTri;
        }

        /// <summary>
        /// Equality uses float ==, so +0 and -0 are equal; callers add 0f so that such keys also
        /// hash alike.
        /// </summary>
        internal struct Key : IEquatable<Key>
        {
            public float X, Y, Z;
            public bool Equals(Key o) { return X == o.X && Y == o.Y && Z == o.Z; }
            public override bool Equals(object o) { return o is Key k && Equals(k); }
            public override int GetHashCode()
            {
                // Combines the three component hashes, then folds the upper 17 bits into the lower
                // ones.
                int h = X.GetHashCode() * 73856093 ^ Y.GetHashCode() * 19349663 ^ Z.GetHashCode() * 83492791;
                return h ^ (int)((uint)h >> 15);
            }
        }

        /// <summary>
        /// One mesh under simplification: unique points with centred double positions, faces as
        /// vertex triples, a quadric and area weight per point, and a point-to-face adjacency
        /// rebuilt each pass. Init must run before Pass or Faces.
        /// </summary>
        internal sealed class Run
        {
            // ---- topology ---------------------------------------------------
            private readonly Dictionary<Key, int> m_map = new Dictionary<Key, int>();
            // Vertex -> point (one point per distinct position).
            private int[] m_pt;
            /// <summary>
            /// m_q keeps 10 coefficients per point of a symmetric 4x4 quadric; m_w is the face area
            /// gathered at the point.
            /// </summary>
            private double[] m_px, m_py, m_pz, m_q, m_w;
            /// <summary>
            /// Faces are vertex triples in the first m_tn * 3 entries; m_off and m_adj index them
            /// by point, and m_remap is the identity between passes.
            /// </summary>
            private int[] m_tri;
            private int m_tn, m_np;
            private int[] m_off, m_adj, m_remap, m_fill;
            /// <summary>
            /// 0 for free, 1 for border, 2 for points that are never moved.
            /// </summary>
            private byte[] m_kind;
            private bool[] m_locked;
            private int[] m_candU, m_candV, m_order;
            private double[] m_keys, m_candCost;
            /// <summary>
            /// Vertices remapped in the current pass, so only those are reset afterwards.
            /// </summary>
            private readonly List<int> m_moved = new List<int>();
            /// <summary>
            /// Output of WedgeMap, read by Pass right after a successful call.
            /// </summary>
            private readonly List<int> m_mapFrom = new List<int>(8);
            private readonly List<int> m_mapTo = new List<int>(8);

            internal int TriCount { get { return m_tn; } }
            internal int PointCount { get { return m_np; } }
            internal int Passes;
            internal long Free, Border, NonManifold, OddBorder, NoWedge, Flip, OverBound;

            internal void Init(float[] pos, int n, int[] tri, int[] weld)
            {
                Passes = 0;
                m_tn = 0;

                // Translate about the mesh centre.
                double cx = 0, cy = 0, cz = 0;
                // The centroid covers all n vertices, duplicates and unreferenced ones included;
                // subtracting it keeps coordinates small, which limits rounding in the squared
                // plane offsets the quadrics sum.
                for (int i = 0; i < n; i++) { cx += pos[i * 3]; cy += pos[i * 3 + 1]; cz += pos[i * 3 + 2]; }
                if (n > 0) { cx /= n; cy /= n; cz /= n; }

                m_pt = Grow(ref m_pt, n);
                m_px = Grow(ref m_px, n); m_py = Grow(ref m_py, n); m_pz = Grow(ref m_pz, n);
                m_map.Clear();
                m_np = 0;
                for (int i = 0; i < n; i++)
                {
                    // The first vertex at a position decides that point's number.
                    var k = new Key { X = pos[i * 3] + 0f, Y = pos[i * 3 + 1] + 0f, Z = pos[i * 3 + 2] + 0f };
                    if (!m_map.TryGetValue(k, out var p))
                    {
                        p = m_np++;
                        m_map[k] = p;
                        m_px[p] = k.X - cx; m_py[p] = k.Y - cy; m_pz[p] = k.Z - cz;
                    }
                    m_pt[i] = p;
                }

                // Grow keeps stale contents on reuse, so only the m_np live quadrics and weights
                // are zeroed.
                m_q = Grow(ref m_q, m_np * 10);
                m_w = Grow(ref m_w, m_np);
                Array.Clear(m_q, 0, m_np * 10);
                Array.Clear(m_w, 0, m_np);

                m_off = Grow(ref m_off, m_np + 1);
                // Sized by the input corner count, which bounds 3 * m_tn.
                m_adj = Grow(ref m_adj, tri.Length);
                m_kind = Grow(ref m_kind, m_np); m_locked = Grow(ref m_locked, m_np);
                m_fill = Grow(ref m_fill, m_np);
                m_remap = Grow(ref m_remap, n);
                for (int i = 0; i < n; i++) m_remap[i] = i;
                m_tri = Grow(ref m_tri, tri.Length);
                for (int t = 0; t + 2 < tri.Length; t += 3)
                {
                    int a = tri[t], b = tri[t + 1], c = tri[t + 2];
                    // The weld is applied before the point lookup and the welded index is stored,
                    // so welded-away vertices never reach the output.
                    if (weld != null) { a = weld[a]; b = weld[b]; c = weld[c]; }
                    var (u, v, w) = (m_pt[a], m_pt[b], m_pt[c]);
                    // Faces with two corners at one position are dropped here, so every stored
                    // face has three distinct points, as CornerOf and BuildAdjacency rely on.
                    if (u == v || v == w || u == w) continue;

                    m_tri[m_tn * 3] = a;
                    m_tri[m_tn * 3 + 1] = b;
                    m_tri[m_tn * 3 + 2] = c;
                    m_tn++;
                }

                // Quadrics come from the starting faces only; passes merge them but never
                // recompute them.
                InitQuadrics();
            }

            internal int[] Faces()
            {
                var o = new int[m_tn * 3];
                Array.Copy(m_tri, o, o.Length);
                return o;
            }

            // ---- per-pass build ---------------------------------------------

            private void BuildAdjacency()
            {
                // Counting sort: with faces (0,1,2) and (0,2,3), the counts give m_off =
                // [0,2,3,5,6], and point 0 lists faces 0 and 1.
                Array.Clear(m_off, 0, m_np + 1);
                for (int t = 0; t < m_tn * 3; t++) m_off[m_pt[m_tri[t]] + 1]++;
                for (int p = 1; p <= m_np; p++) m_off[p] += m_off[p - 1];
                // m_fill serves as the write cursor for each point; afterwards cur[p] equals
                // m_off[p + 1].
                var cur = m_fill;
                Array.Copy(m_off, cur, m_np);
                for (int t = 0; t < m_tn; t++)
                    for (int k = 0; k < 3; k++)
                        m_adj[cur[P(t, k)]++] = t;
            }

            private int P(int t, int k) { return m_pt[m_tri[t * 3 + k]]; }

            // Number of faces of `a` that hold the directed edge a->b.
            private int EdgeCount(int a, int b)
            {
                // Only a's faces are scanned, since any face with a->b contains a; a consistently
                // wound manifold edge gives 1.
                int n = 0;
                for (int j = m_off[a]; j < m_off[a + 1]; j++)
                {
                    int t = m_adj[j]; int p = P(t, 0), q = P(t, 1), r = P(t, 2);
                    if (p == a && q == b || q == a && r == b || r == a && p == b) n++;
                }
                return n;
            }

            /// <summary>
            /// Finds the first face holding b-&gt;a, the neighbour across a-&gt;b when windings
            /// agree; -1 means the edge is open on that side.
            /// </summary>
            private int Opposite(int a, int b)
            {
                for (int j = m_off[b]; j < m_off[b + 1]; j++)
                {
                    int t = m_adj[j]; int p = P(t, 0), q = P(t, 1), r = P(t, 2);
                    if (p == b && q == a || q == b && r == a || r == b && p == a) return t;
                }
                return -1;
            }

            /// <summary>
            /// Falls through to 2 when p is not at corner 0 or 1, so callers pass a point of t.
            /// </summary>
            private int CornerOf(int t, int p)
            {
                return P(t, 0) == p ? 0 : (P(t, 1) == p ? 1 : 2);
            }

            // ---- quadrics ---------------------------------------------------

            private void AddPlane(int p, double q1, double q2, double q3, double q4, double w)
            {
                // Layout: 0-2 xx, yy, zz; 3-5 xy, xz, yz; 6-8 x, y, z times the offset; 9 offset
                // squared. Cost evaluates this as v^T Q v with v = (x, y, z, 1).
                int o = p * 10;
                m_q[o + 0] += w * q1 * q1; m_q[o + 1] += w * q2 * q2; m_q[o + 2] += w * q3 * q3;
                m_q[o + 3] += w * q1 * q2; m_q[o + 4] += w * q1 * q3; m_q[o + 5] += w * q2 * q3;
                m_q[o + 6] += w * q1 * q4; m_q[o + 7] += w * q2 * q4; m_q[o + 8] += w * q3 * q4;
                m_q[o + 9] += w * q4 * q4;
            }

            private bool FaceNormal(int t, out double nx, out double ny, out double nz,
                                    out double len)
            {
                // len is twice the triangle area; on failure the normal is left unnormalised and
                // callers skip the face.
                int a = P(t, 0), b = P(t, 1), c = P(t, 2);
                double x1 = m_px[b] - m_px[a], y1 = m_py[b] - m_py[a], z1 = m_pz[b] - m_pz[a];
                double x2 = m_px[c] - m_px[a], y2 = m_py[c] - m_py[a], z2 = m_pz[c] - m_pz[a];
                nx = y1 * z2 - z1 * y2;
                ny = z1 * x2 - x1 * z2;
                nz = x1 * y2 - y1 * x2;
                len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (len <= 1e-12) return false;
                nx /= len; ny /= len; nz /= len;
                return true;
            }

            private void InitQuadrics()
            {
                // Opposite below needs the adjacency.
                BuildAdjacency();
                for (int t = 0; t < m_tn; t++)
                {
                    // A degenerate face adds nothing, not even its edge planes.
                    if (!FaceNormal(t, out double nx, out double ny, out double nz, out double area)) continue;

                    // Weighted by area, so m_w[p] is the total area of p's faces and Cost can
                    // divide it back out.
                    double wf = area * 0.5;
                    int a0 = P(t, 0);
                    double pd = -(nx * m_px[a0] + ny * m_py[a0] + nz * m_pz[a0]);
                    for (int k = 0; k < 3; k++)
                    {
                        int p = P(t, k);
                        AddPlane(p, nx, ny, nz, pd, wf);
                        m_w[p] += wf;
                    }

                    // A plane through each open or seam edge, perpendicular to the face.
                    for (int k = 0; k < 3; k++)
                    {
                        int p = P(t, k), q = P(t, (k + 1) % 3);
                        // Directed edge p->q; a seam edge is met from both faces, so each adds its
                        // own perpendicular plane.
                        int opposite = Opposite(p, q);
                        double bw;
                        if (opposite < 0) bw = BorderWeight;
                        else
                        {
                            int ia = m_tri[t * 3 + k], ib = m_tri[t * 3 + (k + 1) % 3];
                            int ja = m_tri[opposite * 3 + CornerOf(opposite, p)];
                            int jb = m_tri[opposite * 3 + CornerOf(opposite, q)];
                            if (ia == ja && ib == jb) continue;   // both faces share the vertices: no seam
                            bw = SeamWeight;
                        }

                        double ex = m_px[q] - m_px[p], ey = m_py[q] - m_py[p], ez = m_pz[q] - m_pz[p];
                        double l2 = ex * ex + ey * ey + ez * ez;
                        if (l2 <= 1e-12) continue;

                        // r = e x n lies in the face plane at right angles to the edge, so the
                        // plane contains the edge and the face normal and charges sideways drift
                        // off the edge. Weight example: a border edge of length 2 gives 4 * 10 =
                        // 40.
                        double rx = ey * nz - ez * ny, ry = ez * nx - ex * nz, rz = ex * ny - ey * nx;
                        double rl = Math.Sqrt(rx * rx + ry * ry + rz * rz);
                        if (rl <= 1e-12) continue;

                        rx /= rl; ry /= rl; rz /= rl;
                        double rd = -(rx * m_px[p] + ry * m_py[p] + rz * m_pz[p]);
                        double ww = l2 * bw;
                        AddPlane(p, rx, ry, rz, rd, ww);
                        AddPlane(q, rx, ry, rz, rd, ww);
                    }
                }
            }

            // Cost of collapsing p into v.
            private double Cost(int p, int v)
            {
                // Only p's quadric is used, because p moves onto v's position and v stays where it
                // is.
                int o = p * 10;
                double vx = m_px[v], vy = m_py[v], vz = m_pz[v];
                double d = m_q[o + 0] * vx * vx + m_q[o + 1] * vy * vy + m_q[o + 2] * vz * vz
                         + 2 * (m_q[o + 3] * vx * vy + m_q[o + 4] * vx * vz + m_q[o + 5] * vy * vz)
                         + 2 * (m_q[o + 6] * vx + m_q[o + 7] * vy + m_q[o + 8] * vz)
                         + m_q[o + 9];
                // Example: a lone plane z = 0 with area 2 and v at z = 0.5 gives 2 * 0.25 / 2 =
                // 0.25, which is 0.5 squared. The clamp removes small negatives from rounding, and
                // the floor covers points with no area.
                return Math.Max(0, d) / Math.Max(m_w[p], 1e-12);
            }

            // ---- book-keeping -----------------------------------------------

            // Facts about a point's own neighbourhood, computed once per pass:
            //   Free        — not a vertex of any boundary edge
            //   Border      — exactly one boundary edge leaving and one arriving
            //   OddBorder   — any other boundary arrangement; never moved
            //   NonManifold — some directed edge of the point has more than one face; never moved
            private void Classify()
            {
                // For each face of v, the edge v->q leaves v and r->v arrives, following the face
                // winding.
                for (int v = 0; v < m_np; v++)
                {
                    int bn = 0, bp = 0; bool cross = false;
                    for (int j = m_off[v]; j < m_off[v + 1] && !cross; j++)
                    {
                        int t = m_adj[j]; int c = CornerOf(t, v);
                        int q = P(t, (c + 1) % 3), r = P(t, (c + 2) % 3);
                        // A directed edge held by two faces makes the point non-manifold, and the
                        // scan stops.
                        if (EdgeCount(v, q) > 1 || EdgeCount(r, v) > 1) { cross = true; break; }
                        if (Opposite(v, q) < 0) bn++;
                        if (Opposite(r, v) < 0) bp++;
                    }
                    // One open boundary through the point gives one outgoing and one incoming open
                    // edge, so kind 1; two boundary loops touching there give two of each, so kind
                    // 2.
                    m_kind[v] = cross ? (byte)2 : bn == 0 && bp == 0 ? (byte)0 : bn == 1 && bp == 1 ? (byte)1 : (byte)2;
                    // Points with no faces get kind 0 but are left out of the counts.
                    if (m_off[v] == m_off[v + 1]) continue;

                    if (cross) NonManifold++; else if (m_kind[v] == 2) OddBorder++; else if (m_kind[v] == 1) Border++; else Free++;
                }
            }

            // True when the edge between a and b is a boundary edge in either direction.
            private bool Open(int a, int b)
            {
                // EdgeCount confirms that the edge exists in that direction before its missing
                // opposite counts as open.
                return (Opposite(a, b) < 0 && EdgeCount(a, b) > 0)
                    || (Opposite(b, a) < 0 && EdgeCount(b, a) > 0);
            }

            // For each vertex at u, the one vertex at v that shares a face with it.
            // Fails when a vertex at u meets none or more than one vertex at v.
            private bool WedgeMap(int u, int v)
            {
                // Example: u carries seam vertices 5 and 6, v carries 8 and 9; if faces with 5
                // reach 8 and faces with 6 reach 9, the map is 5->8, 6->9.
                m_mapFrom.Clear();
                m_mapTo.Clear();
                for (int j = m_off[u]; j < m_off[u + 1]; j++)
                {
                    int t = m_adj[j];
                    int from = m_tri[t * 3 + CornerOf(t, u)];
                    // Linear search, since a point has only a few vertices.
                    int i = m_mapFrom.IndexOf(from);
                    if (i < 0)
                    {
                        m_mapFrom.Add(from);
                        m_mapTo.Add(-1);
                        i = m_mapFrom.Count - 1;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        if (P(t, k) != v) continue;
                        int to = m_tri[t * 3 + k];
                        if (m_mapTo[i] < 0) m_mapTo[i] = to;
                        else if (m_mapTo[i] != to) return false;
                    }
                }
                // A vertex at u that shares no face with v would have no target.
                for (int i = 0; i < m_mapTo.Count; i++)
                    if (m_mapTo[i] < 0) return false;
                return true;
            }

            // One pass: every movable point proposes its cheapest admissible collapse,
            // proposals are taken cheapest first, and each accepted collapse locks the
            // ring around its source for the rest of the pass.
            internal void Pass(double bound2)
            {
                Passes++;
                Free = Border = NonManifold = OddBorder = NoWedge = Flip = OverBound = 0;

                // Rebuilt because the previous pass rewrote the faces.
                BuildAdjacency();
                Classify();

                FarQuadric.Grow(ref m_candU, m_np); FarQuadric.Grow(ref m_candV, m_np);
                FarQuadric.Grow(ref m_candCost, m_np);
                int cn = 0;
                for (int u = 0; u < m_np; u++)
                {
                    if (m_kind[u] == 2) continue;   // NonManifold and OddBorder are never moved
                    if (m_off[u] == m_off[u + 1]) continue;

                    // Starting bestCost at bound2 admits only costs at or below the bound.
                    double bestCost = bound2; int bestV = -1; bool overBound = false, wedgeMissed = false;
                    for (int j = m_off[u]; j < m_off[u + 1]; j++)
                    {
                        int t = m_adj[j];
                        for (int k = 0; k < 3; k++)
                        {
                            int v;
                            if ((v = P(t, k)) == u) continue;
                            // A border point may only slide along an open edge onto another border
                            // point; a free point may take any neighbour.
                            if (m_kind[u] == 1 && !(m_kind[v] == 1 && Open(u, v))) continue;
                            double c = Cost(u, v);
                            if (c > bound2) { overBound = true; continue; }
                            // The first cheapest neighbour wins ties, and repeats of the chosen
                            // neighbour from other faces are skipped; WedgeMap runs last because
                            // it scans the ring.
                            if (c > bestCost || (c == bestCost && bestV >= 0)) continue;
                            if (!WedgeMap(u, v)) { wedgeMissed = true; continue; }
                            bestCost = c; bestV = v;
                        }
                    }

                    // A missed wedge is counted ahead of an exceeded bound.
                    if (bestV < 0)
                    { if (wedgeMissed) NoWedge++; else if (overBound) OverBound++; continue; }
                    m_candU[cn] = u; m_candV[cn] = bestV; m_candCost[cn] = bestCost; cn++;
                }

                var ord = FarQuadric.Grow(ref m_order, cn);
                for (int i = 0; i < cn; i++) ord[i] = i;
                var keys = FarQuadric.Grow(ref m_keys, cn);
                Array.Copy(m_candCost, keys, cn);
                // Orders candidate indices by cost; Array.Sort is not stable, so equal costs come
                // in no fixed order.
                Array.Sort(keys, ord, 0, cn);

                Array.Clear(m_locked, 0, m_np);
                for (int qi = 0; qi < cn; qi++)
                {
                    int i = ord[qi], u = m_candU[i], v = m_candV[i];
                    if (m_locked[u] || m_locked[v]) continue;
                    // Flips reads the faces as built at the start of the pass, since faces are
                    // rewritten only after this loop.
                    if (Flips(u, v)) { Flip++; continue; }

                    // Run again to refill the map lists, which later candidates overwrote during
                    // the proposal loop.
                    if (!WedgeMap(u, v)) continue;

                    {
                        // Each vertex at u will be redirected to its partner at v when faces are
                        // rewritten.
                        for (int a = 0; a < m_mapFrom.Count; a++)
                        { m_remap[m_mapFrom[a]] = m_mapTo[a]; m_moved.Add(m_mapFrom[a]); }
                    }

                    // Lock every point of the source ring.
                    for (int j = m_off[u]; j < m_off[u + 1]; j++)
                    {
                        // The ring includes u and v, so neither can take part in another collapse
                        // this pass.
                        int t = m_adj[j];
                        m_locked[P(t, 0)] = m_locked[P(t, 1)] = m_locked[P(t, 2)] = true;
                    }

                    // v takes over u's quadric and area, so later costs from v still count u's
                    // planes.
                    int ou = u * 10, ov = v * 10;
                    for (int k = 0; k < 10; k++) m_q[ov + k] += m_q[ou + k];
                    m_w[v] += m_w[u];
                }

                // One remap per corner, dropping what turns degenerate.
                int fn = 0;
                // Compaction in place is possible because fn never passes t.
                for (int t = 0; t < m_tn; t++)
                {
                    int a = m_remap[m_tri[t * 3]];
                    int b = m_remap[m_tri[t * 3 + 1]];
                    int c = m_remap[m_tri[t * 3 + 2]];
                    int pa = m_pt[a], pb = m_pt[b], pc = m_pt[c];
                    // Faces that had both u and v now hold one point twice and are dropped.
                    if (pa == pb || pb == pc || pa == pc) continue;

                    m_tri[fn * 3] = a; m_tri[fn * 3 + 1] = b; m_tri[fn * 3 + 2] = c; fn++;
                }
                m_tn = fn;
                // Restores the identity for the next pass.
                foreach (int v in m_moved) m_remap[v] = v;
                m_moved.Clear();
            }

            // Would collapsing u into v remove every face of u, or fold or flatten any face that keeps u.
            private bool Flips(int u, int v)
            {
                // Example: a lone triangle collapsing one corner onto another would leave u with
                // no face, so the move is refused.
                if (KeepParts)
                {
                 // some face of u must not touch v.
                 bool hasOther = false;
                 for (int j = m_off[u]; j < m_off[u + 1] && !hasOther; j++) { int t = m_adj[j]; hasOther |= P(t, 0) != v && P(t, 1) != v && P(t, 2) != v; }
                 if (!hasOther) return true;
                }
                for (int j = m_off[u]; j < m_off[u + 1]; j++)
                {
                    int t = m_adj[j]; int c = CornerOf(t, u);
                    int p = P(t, (c + 1) % 3), q = P(t, (c + 2) % 3);
                    // Faces holding v vanish in the collapse and need no test.
                    if (p == v || q == v) continue;

                    double ax = m_px[p], ay = m_py[p], az = m_pz[p];
                    double bx = m_px[q], by = m_py[q], bz = m_pz[q];
                    // Old and new normals keep the face's corner order, so their signs compare
                    // directly.
                    Cross(m_px[u], m_py[u], m_pz[u], ax, ay, az, bx, by, bz, out var ox, out var oy, out var oz);
                    Cross(m_px[v], m_py[v], m_pz[v], ax, ay, az, bx, by, bz, out var nx, out var ny, out var nz);

                    // 1e-24 on the squared length matches a length of 1e-12, the threshold used in
                    // FaceNormal.
                    if (nx * nx + ny * ny + nz * nz <= 1e-24) return true;
                    // A non-positive dot means the face normal turned by 90 degrees or more.
                    if (ox * nx + oy * ny + oz * nz <= 0) return true;
                }
                return false;
            }

            // (b - a) x (c - a)
            private static void Cross(double ax, double ay, double az,
                                      double bx, double by, double bz,
                                      double cx, double cy, double cz,
                                      out double nx, out double ny, out double nz)
            {
                double x1 = bx - ax, y1 = by - ay, z1 = bz - az;
                double x2 = cx - ax, y2 = cy - ay, z2 = cz - az;
                nx = y1 * z2 - z1 * y2;
                ny = z1 * x2 - x1 * z2;
                nz = x1 * y2 - y1 * x2;
            }
        }

        /// <summary>
        /// Filled from the Run when Levels finishes.
        /// </summary>
        internal struct Stats
        {
            public int Points, Passes;
            public long Free, Border, NonManifold, OddBorder, NoWedge, Flip, OverBound;
        }
    }
}
