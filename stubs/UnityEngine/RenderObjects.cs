// Stand-in for the Unity engine: renderers, materials, shaders, textures, LOD groups, GPU buffers and readbacks.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using Unity.Collections;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object }

    public partial class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        [NonSerialized] bool m_ownMaterial;
        Dictionary<int, object> m_block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        // Nothing is drawn: a renderer counts as seen when it would be drawn at all.
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy && LocalMesh != null;

        internal virtual Mesh LocalMesh => null;

        public Bounds bounds
        {
            get
            {
                Mesh m = LocalMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = m.bounds;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    c = transform.TransformPoint(c);
                    min = Vector3.Min(min, c); max = Vector3.Max(max, c);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { var a = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1]; a[0] = value; m_materials = a; m_ownMaterial = false; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set { m_materials = (Material[])value.Clone(); m_ownMaterial = false; } }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_materials); }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        // The renderer's own copy of its first material, made on first use.
        public Material material
        {
            get
            {
                Material s = sharedMaterial;
                if (s == null || m_ownMaterial) return s;
                sharedMaterial = new Material(s) { name = s.name + " (Instance)" };
                m_ownMaterial = true;
                return sharedMaterial;
            }
        }

        public bool HasPropertyBlock() => m_block != null;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties == null || properties.isEmpty ? null : new Dictionary<int, object>(properties.m_values);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_values.Clear();
            if (m_block != null) foreach (var kv in m_block) dest.m_values[kv.Key] = kv.Value;
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Mesh LocalMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        internal readonly HashSet<int> m_properties = new HashSet<int>();

        // The game's stand-in makes its shaders with the properties their materials offer.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            foreach (string p in properties) m_properties.Add(PropertyToID(p));
        }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }
    }

    public partial class Material : Object
    {
        Dictionary<int, object> m_values = new Dictionary<int, object>();
        HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Stays at 2000 whatever the shader, while Unity's renderQueue gives the shader's own
        /// queue unless the material sets one.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(int id) => shader != null && shader.m_properties.Contains(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int id, float value) => m_values[id] = value;
        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => m_values[Shader.PropertyToID(name)] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_values = new Dictionary<int, object>(mat.m_values);
            m_keywords = new HashSet<string>(mat.m_keywords);
        }
    }

    public partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public bool isEmpty => m_values.Count == 0;
        public void SetFloat(int id, float value) => m_values[id] = value;
    }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public partial class Texture2D : Texture
    {
        Color[] m_pixels;
        static Texture2D s_white;

        public Texture2D(int width, int height)
        {
            this.width = width; this.height = height;
            m_pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null) { s_white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(s_white.m_pixels, Color.white); }
                return s_white;
            }
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => m_pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        // Uploads to the GPU; there is none to upload to.
        public void Apply() { }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];

        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();

        // The reference point and size from the world bounds of every renderer in the levels.
        public void RecalculateBounds()
        {
            bool any = false;
            Vector3 min = default, max = default;
            foreach (LOD l in m_lods)
                foreach (Renderer r in l.renderers ?? new Renderer[0])
                {
                    if (r == null) continue;
                    Bounds b = r.bounds;
                    min = any ? Vector3.Min(min, b.min) : b.min;
                    max = any ? Vector3.Max(max, b.max) : b.max;
                    any = true;
                }
            if (!any) return;
            localReferencePoint = transform.InverseTransformPoint((min + max) * 0.5f);
            Vector3 s = transform.lossyScale, d = max - min;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            size = Math.Max(d.x, Math.Max(d.y, d.z)) / (scale > 0 ? scale : 1f);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum GraphicsDeviceType { Null, Vulkan }

    // A GPU buffer of a mesh: reads the mesh's current bytes when a readback runs.
    public partial class GraphicsBuffer : IDisposable
    {
        readonly Func<byte[]> m_bytes;
        internal bool m_disposed;

        internal GraphicsBuffer(Func<byte[]> bytes) => m_bytes = bytes;
        internal byte[] Bytes() => m_disposed ? null : m_bytes();
        public void Dispose() => m_disposed = true;
    }

    public partial struct AsyncGPUReadbackRequest
    {
        internal AsyncGPUReadback.Pending m_p;
        public bool done => m_p == null || m_p.Done;
        public bool hasError => m_p == null || m_p.Error;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_p == null || !m_p.Done || m_p.Error) throw new InvalidOperationException("Cannot access the data as it is not available");
            return NativeArray<T>.View(m_p.Data, m_p.Data.Length / System.Runtime.CompilerServices.Unsafe.SizeOf<T>());
        }
    }

    // Requests are answered at the next FrameTick, which the frame loop runs once a frame, so the
    // bytes come back on a later frame. There is nothing to read back without a graphics device.
    public static partial class AsyncGPUReadback
    {
        internal sealed class Pending { internal GraphicsBuffer Buffer; internal bool Done, Error; internal byte[] Data; }
        static readonly List<Pending> s_pending = new List<Pending>();

        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src)
        {
            var p = new Pending { Buffer = src };
            lock (s_pending) s_pending.Add(p);
            return new AsyncGPUReadbackRequest { m_p = p };
        }

        internal static void FrameTick()
        {
            Pending[] now;
            lock (s_pending) { now = s_pending.ToArray(); s_pending.Clear(); }
            foreach (Pending p in now)
            {
                byte[] b = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? null : p.Buffer.Bytes();
                if (b != null) { p.Data = MeshStore.Pinned(b.Length); b.CopyTo(p.Data, 0); }
                p.Error = b == null;
                p.Done = true;
            }
        }
    }
}
