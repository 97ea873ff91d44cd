// Stand-in for the Unity engine: meshes with real vertex streams, indices and sub-meshes, and mesh data for jobs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    // What a mesh holds on the "GPU": the vertex streams as laid out by the descriptors, the index
    // buffer and the sub-meshes. A Mesh owns one; writable MeshData fills a fresh one.
    internal sealed class MeshStore
    {
        internal VertexAttributeDescriptor[] Layout = new VertexAttributeDescriptor[0];
        internal int[] Offset = new int[0];
        internal int[] Stride = new int[4];
        internal byte[][] Streams = new byte[4][];
        internal int VertexCount;
        internal IndexFormat Format;
        internal byte[] Index = Pinned(0);
        internal int IndexCount;
        internal List<SubMeshDescriptor> Subs = new List<SubMeshDescriptor>();
        internal Bounds Bounds;

        // Pinned, so NativeArray views and readbacks can point into them.
        internal static byte[] Pinned(int n) => GC.AllocateArray<byte>(n, pinned: true);
        internal static int Size(VertexAttributeFormat f) => f == VertexAttributeFormat.Float32 ? 4 : f == VertexAttributeFormat.UNorm8 || f == VertexAttributeFormat.SNorm8 ? 1 : 2;
        internal int IndexSize => Format == IndexFormat.UInt32 ? 4 : 2;
        internal int Find(VertexAttribute a) => Array.FindIndex(Layout, d => d.attribute == a);

        internal void SetVertexParams(int n, ReadOnlySpan<VertexAttributeDescriptor> layout)
        {
            var lay = layout.ToArray();
            var off = new int[lay.Length];
            var stride = new int[4];
            for (int i = 0; i < lay.Length; i++)
            {
                var d = lay[i];
                int bytes = Size(d.format) * d.dimension;
                if (d.dimension < 1 || d.dimension > 4 || bytes % 4 != 0 || d.stream < 0 || d.stream > 3 || Array.FindIndex(lay, e => e.attribute == d.attribute) != i)
                    throw new ArgumentException($"Invalid vertex attribute {d.attribute} {d.format}x{d.dimension} in stream {d.stream}");
                off[i] = stride[d.stream];
                stride[d.stream] += bytes;
            }
            Layout = lay; Offset = off; Stride = stride; VertexCount = n;
            for (int s = 0; s < 4; s++) Streams[s] = stride[s] > 0 ? Pinned(n * stride[s]) : null;
        }

        internal void SetIndexParams(int count, IndexFormat f)
        {
            Format = f; IndexCount = count;
            Index = Pinned(count * IndexSize);
        }

        internal int GetIndex(int i) => Format == IndexFormat.UInt32 ? (int)MemoryMarshal.Read<uint>(Index.AsSpan(i * 4)) : MemoryMarshal.Read<ushort>(Index.AsSpan(i * 2));

        static float Get(byte[] b, int k, VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(b, k);
                case VertexAttributeFormat.Float16: return (float)BitConverter.ToHalf(b, k);
                case VertexAttributeFormat.UNorm8: return b[k] / 255f;
                case VertexAttributeFormat.SNorm8: return Math.Max(-1f, (sbyte)b[k] / 127f);
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(b, k) / 65535f;
                default: return Math.Max(-1f, BitConverter.ToInt16(b, k) / 32767f);
            }
        }

        static void Put(byte[] b, int k, VertexAttributeFormat f, float v)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: BitConverter.TryWriteBytes(b.AsSpan(k), v); break;
                case VertexAttributeFormat.Float16: BitConverter.TryWriteBytes(b.AsSpan(k), (Half)v); break;
                case VertexAttributeFormat.UNorm8: b[k] = (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f); break;
                case VertexAttributeFormat.SNorm8: b[k] = (byte)(sbyte)MathF.Round(Math.Clamp(v, -1f, 1f) * 127f); break;
                case VertexAttributeFormat.UNorm16: BitConverter.TryWriteBytes(b.AsSpan(k), (ushort)MathF.Round(Math.Clamp(v, 0f, 1f) * 65535f)); break;
                default: BitConverter.TryWriteBytes(b.AsSpan(k), (short)MathF.Round(Math.Clamp(v, -1f, 1f) * 32767f)); break;
            }
        }

        // The attribute decoded to dim floats a vertex; components it lacks read as 0, w as 1
        // for tangents and alpha as 1 for colours. Null when the mesh has no such attribute.
        internal float[] Read(VertexAttribute a, int dim)
        {
            int i = Find(a);
            if (i < 0) return null;
            var d = Layout[i];
            var r = new float[VertexCount * dim];
            byte[] s = Streams[d.stream];
            int size = Size(d.format), stride = Stride[d.stream];
            for (int v = 0; v < VertexCount; v++)
                for (int c = 0; c < dim; c++)
                    r[v * dim + c] = c < d.dimension ? Get(s, v * stride + Offset[i] + c * size, d.format)
                        : c == 3 && (a == VertexAttribute.Tangent || a == VertexAttribute.Color) ? 1f : 0f;
            return r;
        }

        // Sets one attribute from dim floats a vertex (null removes it) with n vertices; the
        // others keep their formats and streams and are cut or zero-padded to n.
        internal void Write(VertexAttribute a, VertexAttributeFormat f, int dim, float[] data, int n)
        {
            var keep = new List<(VertexAttributeDescriptor d, float[] v)>();
            foreach (var d in Layout)
                if (d.attribute != a) keep.Add((d, Read(d.attribute, d.dimension)));
            if (data != null) keep.Add((new VertexAttributeDescriptor(a, f, dim, 0), data));
            keep.Sort((x, y) => x.d.attribute.CompareTo(y.d.attribute));
            SetVertexParams(n, keep.ConvertAll(k => k.d).ToArray());
            for (int i = 0; i < Layout.Length; i++)
            {
                var d = Layout[i];
                int size = Size(d.format), stride = Stride[d.stream];
                float[] v = keep[i].v;
                for (int k = 0; k < Math.Min(n * d.dimension, v.Length); k++)
                    Put(Streams[d.stream], k / d.dimension * stride + Offset[i] + k % d.dimension * size, d.format, v[k]);
            }
        }

        internal int[] Indices(int sub)
        {
            var d = Subs[sub];
            var r = new int[d.indexCount];
            for (int i = 0; i < r.Length; i++) r[i] = GetIndex(d.indexStart + i) + d.baseVertex;
            return r;
        }

        internal void SetSub(int i, SubMeshDescriptor d, MeshUpdateFlags fl)
        {
            if (d.indexStart < 0 || d.indexCount < 0 || d.indexStart + d.indexCount > IndexCount)
                throw new ArgumentException($"Sub-mesh {i} indices {d.indexStart}+{d.indexCount} are outside the index buffer ({IndexCount})");
            int lo = int.MaxValue, hi = -1;
            for (int k = d.indexStart; k < d.indexStart + d.indexCount; k++)
            {
                int v = GetIndex(k) + d.baseVertex;
                if ((fl & MeshUpdateFlags.DontValidateIndices) == 0 && (v < 0 || v >= VertexCount))
                    throw new ArgumentException($"Sub-mesh {i} index {v} is outside the {VertexCount} vertices");
                lo = Math.Min(lo, v); hi = Math.Max(hi, v);
            }
            if ((fl & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                d.firstVertex = hi < 0 ? 0 : lo;
                d.vertexCount = hi < 0 ? 0 : hi - lo + 1;
                d.bounds = BoundsOf(d.firstVertex, d.vertexCount);
            }
            Subs[i] = d;
            if ((fl & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds(false);
        }

        internal Bounds BoundsOf(int first, int count)
        {
            float[] p = Read(VertexAttribute.Position, 3);
            if (p == null || count <= 0) return default;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            for (int v = first; v < first + count && v < VertexCount; v++)
            {
                var q = new Vector3(p[v * 3], p[v * 3 + 1], p[v * 3 + 2]);
                min = Vector3.Min(min, q); max = Vector3.Max(max, q);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        internal void RecalculateBounds(bool subs)
        {
            if (subs)
                for (int i = 0; i < Subs.Count; i++)
                {
                    var d = Subs[i];
                    d.bounds = BoundsOf(d.firstVertex, d.vertexCount);
                    Subs[i] = d;
                }
            Bounds = BoundsOf(0, VertexCount);
        }

        internal NativeArray<T> View<T>(byte[] b, int bytes) where T : struct
            => NativeArray<T>.View(b, bytes / Unsafe.SizeOf<T>());
    }

    public partial class Mesh : Object
    {
        internal MeshStore m_store = new MeshStore();
        bool m_readable = true;

        public bool isReadable => m_readable;
        public int vertexCount => m_store.VertexCount;
        public int vertexBufferCount { get { int n = 0; for (int s = 0; s < 4; s++) if (m_store.Stride[s] > 0) n = s + 1; return n; } }
        public int subMeshCount
        {
            get => m_store.Subs.Count;
            set { var l = m_store.Subs; while (l.Count > value) l.RemoveAt(l.Count - 1); while (l.Count < value) l.Add(default); }
        }
        public IndexFormat indexFormat
        {
            get => m_store.Format;
            set
            {
                var s = m_store;
                if (value == s.Format) return;
                var idx = new int[s.IndexCount];
                for (int i = 0; i < idx.Length; i++) idx[i] = s.GetIndex(i);
                s.SetIndexParams(idx.Length, value);
                WriteIndices(s, idx);
            }
        }
        public Bounds bounds { get => m_store.Bounds; set => m_store.Bounds = value; }

        static void WriteIndices(MeshStore s, int[] idx)
        {
            for (int i = 0; i < idx.Length; i++)
                if (s.Format == IndexFormat.UInt32) MemoryMarshal.Write(s.Index.AsSpan(i * 4), (uint)idx[i]);
                else MemoryMarshal.Write(s.Index.AsSpan(i * 2), (ushort)idx[i]);
        }

        // CPU reads of an unreadable mesh fail as the engine's do: an error and nothing read.
        bool CanRead(string what)
        {
            if (m_readable) return true;
            Debug.LogError($"Not allowed to access {what} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        T[] Get<T>(VertexAttribute a, int dim, string what) where T : struct
        {
            if (!CanRead(what)) return new T[0];
            float[] f = m_store.Read(a, dim);
            return f == null ? new T[0] : MemoryMarshal.Cast<float, T>(f).ToArray();
        }

        void Set<T>(VertexAttribute a, int dim, T[] v) where T : struct
        {
            float[] f = v == null || v.Length == 0 ? null : MemoryMarshal.Cast<T, float>(v).ToArray();
            int n = a == VertexAttribute.Position ? (v?.Length ?? 0) : m_store.VertexCount;
            if (f != null && v.Length != n) { Debug.LogError($"Mesh.{a}: {v.Length} values for {n} vertices"); return; }
            m_store.Write(a, VertexAttributeFormat.Float32, dim, f, n);
        }

        public Vector3[] vertices { get => Get<Vector3>(VertexAttribute.Position, 3, "vertices"); set => Set(VertexAttribute.Position, 3, value); }
        public Vector3[] normals { get => Get<Vector3>(VertexAttribute.Normal, 3, "normals"); set => Set(VertexAttribute.Normal, 3, value); }
        public Vector4[] tangents { get => Get<Vector4>(VertexAttribute.Tangent, 4, "tangents"); set => Set(VertexAttribute.Tangent, 4, value); }
        public Color[] colors { get => Get<Color>(VertexAttribute.Color, 4, "colors"); set => Set(VertexAttribute.Color, 4, value); }
        public Vector2[] uv { get => Get<Vector2>(VertexAttribute.TexCoord0, 2, "uv"); set => Set(VertexAttribute.TexCoord0, 2, value); }
        public void SetUVs(int channel, Vector4[] uvs) => Set(VertexAttribute.TexCoord0 + channel, 4, uvs);
        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            uvs.AddRange(Get<Vector4>(VertexAttribute.TexCoord0 + channel, 4, "uv"));
        }

        public int[] triangles
        {
            get
            {
                if (!CanRead("triangles")) return new int[0];
                var all = new List<int>();
                for (int i = 0; i < subMeshCount; i++) all.AddRange(m_store.Indices(i));
                return all.ToArray();
            }
            set
            {
                // Only the index range is checked here; Unity also rejects an index count that is
                // not a multiple of three with an error and leaves the triangles unchanged.
                foreach (int i in value)
                    if (i < 0 || i >= vertexCount || (i > 65535 && indexFormat == IndexFormat.UInt16))
                    { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                m_store.SetIndexParams(value.Length, indexFormat);
                WriteIndices(m_store, value);
                subMeshCount = 1;
                m_store.SetSub(0, new SubMeshDescriptor(0, value.Length), MeshUpdateFlags.Default);
            }
        }

        public int[] GetTriangles(int submesh) => GetIndices(submesh);
        /// <summary>
        /// A sub-mesh index out of range throws from the list here, while Unity logs an error and
        /// returns an empty array.
        /// </summary>
        public int[] GetIndices(int submesh) => CanRead("indices") ? m_store.Indices(submesh) : new int[0];
        public uint GetIndexCount(int submesh) => (uint)m_store.Subs[submesh].indexCount;
        public SubMeshDescriptor GetSubMesh(int index) => m_store.Subs[index];
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) => m_store.SetSub(index, desc, flags);
        public bool HasVertexAttribute(VertexAttribute a) => m_store.Find(a) >= 0;
        public int GetVertexAttributeDimension(VertexAttribute a) { int i = m_store.Find(a); return i < 0 ? 0 : m_store.Layout[i].dimension; }
        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])m_store.Layout.Clone();
        public int GetVertexBufferStride(int stream) => m_store.Stride[stream];
        public void RecalculateBounds() => m_store.RecalculateBounds(true);

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) => m_store.SetVertexParams(vertexCount, attributes);
        public void SetIndexBufferParams(int indexCount, IndexFormat format) => m_store.SetIndexParams(indexCount, format);
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)).CopyTo(m_store.Streams[stream].AsSpan(meshBufferStart * Unsafe.SizeOf<T>()));
        /// <summary>
        /// The flags are ignored and no index is checked, unlike Unity, which checks the index
        /// values unless DontValidateIndices is set.
        /// </summary>
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)).CopyTo(m_store.Index.AsSpan(meshBufferStart * Unsafe.SizeOf<T>()));

        // The GPU side stays after this; only CPU access ends.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_readable = false; }

        public GraphicsBuffer GetIndexBuffer() { var s = m_store; return new GraphicsBuffer(() => s.Index); }
        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            if (stream < 0 || stream >= vertexBufferCount) throw new ArgumentOutOfRangeException(nameof(stream));
            var s = m_store;
            return new GraphicsBuffer(() => s.Streams[stream]);
        }

        // One sub-mesh from each instance, all vertices of each mesh, moved by its matrix, merged into
        // one sub-mesh (the plug-in always merges and uses the matrices).
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var attrs = new[] { VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.Tangent, VertexAttribute.Color,
                VertexAttribute.TexCoord0, VertexAttribute.TexCoord1, VertexAttribute.TexCoord2, VertexAttribute.TexCoord3 };
            var data = new List<float>[attrs.Length];
            var idx = new List<int>();
            int n = 0;
            foreach (var ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                if (!m.m_readable) { Debug.LogError($"Cannot combine mesh that does not allow access: {m.name}"); continue; }
                Matrix4x4 t = ci.transform, iv = t.inverse;
                for (int a = 0; a < attrs.Length; a++)
                {
                    float[] f = m.m_store.Read(attrs[a], a == 0 || a == 1 ? 3 : 4);
                    if (f == null) { if (data[a] != null) data[a].AddRange(new float[m.vertexCount * (a < 2 ? 3 : 4)]); continue; }
                    if (data[a] == null) data[a] = new List<float>(new float[n * (a < 2 ? 3 : 4)]);
                    for (int v = 0; a < 3 && v < m.vertexCount; v++)
                    {
                        int k = v * (a < 2 ? 3 : 4);
                        var p = new Vector3(f[k], f[k + 1], f[k + 2]);
                        p = a == 0 ? t.MultiplyPoint3x4(p) : a == 1 ? new Vector3(iv.m00 * p.x + iv.m10 * p.y + iv.m20 * p.z, iv.m01 * p.x + iv.m11 * p.y + iv.m21 * p.z, iv.m02 * p.x + iv.m12 * p.y + iv.m22 * p.z).normalized : t.MultiplyVector(p).normalized;
                        f[k] = p.x; f[k + 1] = p.y; f[k + 2] = p.z;
                    }
                    data[a].AddRange(f);
                }
                foreach (int i in m.m_store.Indices(ci.subMeshIndex)) idx.Add(i + n);
                n += m.vertexCount;
            }
            var st = m_store = new MeshStore { Format = indexFormat };
            for (int a = 0; a < attrs.Length; a++)
                if (data[a] != null) st.Write(attrs[a], VertexAttributeFormat.Float32, a < 2 ? 3 : 4, data[a].ToArray(), n);
            st.SetIndexParams(idx.Count, st.Format);
            WriteIndices(st, idx.ToArray());
            subMeshCount = 1;
            st.SetSub(0, new SubMeshDescriptor(0, idx.Count), MeshUpdateFlags.Default);
        }

        public static MeshDataArray AcquireReadOnlyMeshData(List<Mesh> meshes)
        {
            var s = new MeshStore[meshes.Count];
            for (int i = 0; i < s.Length; i++)
            {
                if (!meshes[i].m_readable) throw new InvalidOperationException($"Not allowed to access vertex data on mesh '{meshes[i].name}' (isReadable is false; Read/Write must be enabled in import settings)");
                s[i] = meshes[i].m_store;
            }
            return new MeshDataArray(s, false);
        }

        public static MeshDataArray AllocateWritableMeshData(int meshCount)
        {
            var s = new MeshStore[meshCount];
            for (int i = 0; i < s.Length; i++) s[i] = new MeshStore();
            return new MeshDataArray(s, true);
        }

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (data.Length != 1) throw new ArgumentException("Mesh data array length must be 1");
            data.Check(true);
            mesh.m_store = data.m_stores[0];
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) mesh.m_store.RecalculateBounds(true);
            data.Dispose();
        }

        public partial struct MeshDataArray : IDisposable
        {
            internal MeshStore[] m_stores;
            bool m_writable;
            NativeLife m_life;

            internal MeshDataArray(MeshStore[] s, bool writable) { m_stores = s; m_writable = writable; m_life = new NativeLife(); }
            internal void Check(bool writable)
            {
                if (m_life == null || m_life.Gone) throw new ObjectDisposedException("MeshDataArray", "The MeshDataArray has been disposed");
                if (writable && !m_writable) throw new InvalidOperationException("The MeshDataArray is read-only");
            }
            public int Length => m_stores.Length;
            public MeshData this[int index] { get { Check(false); return new MeshData(m_stores[index], m_writable, m_life); } }
            public void Dispose() { Check(false); m_life.Gone = true; }
        }

        public partial struct MeshData
        {
            readonly MeshStore m_s;
            readonly bool m_writable;
            readonly NativeLife m_life;

            internal MeshData(MeshStore s, bool writable, NativeLife life) { m_s = s; m_writable = writable; m_life = life; }
            MeshStore R { get { if (m_life.Gone) throw new ObjectDisposedException("MeshData"); return m_s; } }
            MeshStore W { get { if (!m_writable) throw new InvalidOperationException("The MeshData is read-only"); return R; } }

            public int vertexCount => R.VertexCount;
            public int vertexBufferCount { get { int n = 0; for (int s = 0; s < 4; s++) if (R.Stride[s] > 0) n = s + 1; return n; } }
            public IndexFormat indexFormat => R.Format;
            public int subMeshCount
            {
                get => R.Subs.Count;
                set { var l = W.Subs; while (l.Count > value) l.RemoveAt(l.Count - 1); while (l.Count < value) l.Add(default); }
            }
            public bool HasVertexAttribute(VertexAttribute a) => R.Find(a) >= 0;
            VertexAttributeDescriptor Desc(VertexAttribute a) { int i = R.Find(a); return i < 0 ? default : m_s.Layout[i]; }
            public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => Desc(a).format;
            public int GetVertexAttributeDimension(VertexAttribute a) => HasVertexAttribute(a) ? Desc(a).dimension : 0;
            public int GetVertexAttributeStream(VertexAttribute a) => HasVertexAttribute(a) ? Desc(a).stream : -1;
            public SubMeshDescriptor GetSubMesh(int index) => R.Subs[index];
            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) => W.SetSub(index, desc, flags);
            public void SetVertexBufferParams(int vertexCount, NativeArray<VertexAttributeDescriptor> attributes) => W.SetVertexParams(vertexCount, attributes.Span);
            public void SetIndexBufferParams(int indexCount, IndexFormat format) => W.SetIndexParams(indexCount, format);
            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct => R.View<T>(m_s.Streams[stream], m_s.VertexCount * m_s.Stride[stream]);
            public NativeArray<T> GetIndexData<T>() where T : struct => R.View<T>(m_s.Index, m_s.IndexCount * m_s.IndexSize);

            public void GetIndices(NativeArray<int> outIndices, int submesh) => Fill(outIndices, R.Indices(submesh));
            public void GetVertices(NativeArray<Vector3> outVertices) => Fill(outVertices, VertexAttribute.Position, 3);
            public void GetNormals(NativeArray<Vector3> outNormals) => Fill(outNormals, VertexAttribute.Normal, 3);
            public void GetTangents(NativeArray<Vector4> outTangents) => Fill(outTangents, VertexAttribute.Tangent, 4);
            public void GetColors(NativeArray<Color> outColors) => Fill(outColors, VertexAttribute.Color, 4);
            public void GetUVs(int channel, NativeArray<Vector4> outUVs) => Fill(outUVs, VertexAttribute.TexCoord0 + channel, 4);

            void Fill<T>(NativeArray<T> dst, VertexAttribute a, int dim) where T : struct
            {
                float[] f = R.Read(a, dim) ?? throw new InvalidOperationException($"The mesh data has no {a}");
                Fill(dst, MemoryMarshal.Cast<float, T>(f).ToArray());
            }
            static void Fill<T>(NativeArray<T> dst, T[] src) where T : struct
            {
                if (dst.Length != src.Length) throw new ArgumentException($"Array has {dst.Length} elements, {src.Length} needed");
                dst.CopyFrom(src);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16 }
    public enum IndexFormat { UInt16, UInt32 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public partial struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }
    }

    public partial struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount;
            baseVertex = firstVertex = vertexCount = 0; bounds = default;
        }
    }
}
