/*
 * Sets up the shared static state for merged and far-distance rendering and declares the data
 * types that state holds. The static constructor fills every collection, budget and setting before
 * any other member runs. The nested classes carry data between stages: building pieces (MPiece)
 * are grouped into cells (Cell, Group); far cells (FarCell, FarGroup) are assembled and later
 * merged into tiered super cells (SuperCell, SuperResult). A Harmony prefix keeps the world
 * foliage index in step with destroyed objects. The Driver component runs the per-frame work from
 * LateUpdate and always flushes pending shadow groups afterwards, even when the frame throws.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace PerfMod
{
    internal static partial class MergeRender
    {
        /// <summary>
        /// Runs once before first use of the class. It runs after any static field initializers in
        /// the other partial files, so it can read them (DefaultReach, WorldQueueSize,
        /// FarCpuBudgetMs and the like). Order inside matters: FarLevels must be assigned before
        /// s_superNew and QuadricBounds, which read it.
        /// </summary>
        static MergeRender()
        {
            // Caches the integer shader property ID so ApplyRenderer can set the snow value
            // without looking the string up on every call.
            SnowLevelId = Shader.PropertyToID("_SnowLevel");
            s_far = new Dictionary<long, FarCell>();
            s_farReady = new Queue<FarCell>();
            s_farLock = new object();
            s_farCapture = new Dictionary<long, float>();
            s_farMats = new Dictionary<string, Material>();
            s_farShownLogged = -1;
            FarCluster = 0.12f;
            FarDistance = DefaultReach;
            FarMainBudgetMs = 1f;
            s_realizeQueue = new List<KeyValuePair<float, FarCell>>();
            s_cullK = new Dictionary<long, float>();
            s_visList = new List<FarCell>();
            s_visAt = -1;
            s_visGone = new List<FarCell>();
            s_farDisk = new Dictionary<long, DiskCell>();
            s_farLoading = new HashSet<long>();
            s_streamWant = new List<KeyValuePair<float, long>>();
            // FieldRefAccess builds a delegate, resolved once here, that returns the private
            // m_objectsByID field of a given ZDOMan by reference.
            ZdosById = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
            s_farTemplates = new Dictionary<int, FarTemplate>();
            s_farMeshData = new Dictionary<Mesh, FarMeshData>();
            s_worldCells = new Dictionary<long, List<FarPiece>>();
            s_worldBuilt = new HashSet<long>();
            s_scanAt = -1;
            // The capacity of WorldQueueSize + 1 is only an initial size. The list still grows past it.
            s_worldQueue = new List<KeyValuePair<float, long>>(WorldQueueSize + 1);
            FoliageDistance = DefaultReach;
            s_fogLimit = float.MaxValue;
            s_lodScale = 1f;
            s_underSince = -1f;
            s_trisOf = new Dictionary<GameObject, int>();
            s_indexed = new HashSet<Vector2s>();
            s_zoneSeen = new Dictionary<Vector2s, float>();
            // Two concurrent workers on machines with eight or more logical processors, otherwise
            // one; a 16-thread CPU gets 2 and a 4-thread CPU gets 1.
            WorkersInFlight = Environment.ProcessorCount >= 8 ? 2 : 1;
            s_bases = new List<Vector3>();
            s_worldScan = new List<long>();
            s_worldScanAt = -1;
            s_worldQueueNext = new List<KeyValuePair<float, long>>(WorldQueueSize + 1);
            s_worldDone = new Queue<long>();
            s_worldIdleCells = -1;
            s_worldIdleBuilt = -1;
            // Four far detail levels. SuperCell.Levels and s_superNew are sized from this array's
            // length, so adding a level grows them too.
            FarLevels = new[] { 0.3f, 0.6f, 1.2f, 2.4f };
            s_supers = new Dictionary<long, SuperCell>();
            s_superDirty = new Dictionary<long, float>();
            s_superReady = new Queue<SuperResult>();
            s_superMeta = new Dictionary<long, (int, int, int)>();
            FarUploadVertsPerFrame = FarUploadVertsMax;
            s_chunkMissing = new Dictionary<long, bool>();
            s_chunkMissingNext = new Dictionary<long, bool>();
            s_missScan = new List<long>();
            s_missAt = -1;
            s_members = new List<FarCell>();
            // A quarter of the logical processors, clamped to 2..6: 4 threads gives 1, raised to
            // 2; 12 gives 3; 32 gives 8, capped at 6.
            SuperBuildsInFlight = Mathf.Clamp(Environment.ProcessorCount / 4, 2, 6);
            s_superNew = new GameObject[FarLevels.Length];
            s_superNewMeshes = new List<Mesh>();
            s_moverProtos = new Dictionary<int, GameObject>();
            s_movers = new Dictionary<ZDOID, FarMover>();
            s_moverZdos = new List<ZDO>();
            s_moverPrefabs = new HashSet<int>();
            s_frozen = new Dictionary<Material, Material>();
            SwayProps = new[] { Shader.PropertyToID("_SwaySpeed"), Shader.PropertyToID("_SwayDistance"), Shader.PropertyToID("_SwayAmount"), Shader.PropertyToID("_RippleSpeed"), Shader.PropertyToID("_RippleDistance") };
            FarCacheLimitMB = 16384L;
            FarDiskMaxMB = 16384L;
            s_diskCap = -1L;
            s_foliageGone = new HashSet<long>();
            s_folSig = new Dictionary<long, long>();
            // Same accessor technique as ZdosById, here for ZNetScene's private m_instances map
            // from ZDO to ZNetView.
            SceneInstances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
            s_liveMat = new Dictionary<string, Material>();
            s_liveSeen = new HashSet<int>();
            s_partPath = new Dictionary<MeshRenderer, string>();
            FarPresetNow = FarPreset.High;
            s_presetReach = float.MaxValue;
            UseQuadric = true;
            s_quadLater = new HashSet<long>();
            // Derived from FarLevels, so this line must stay after that array is assigned.
            QuadricBounds = BoundsOf(FarLevels);
            s_remoteBuilt = new Dictionary<long, uint>();
            s_remotePending = new Dictionary<long, (uint hash, HashSet<long> waiting, HashSet<long> listed)>();
            s_remoteAsked = new Dictionary<long, float>();
            s_remoteStale = new HashSet<long>();
            s_remoteTerrain = new Dictionary<long, uint>();
            s_areaCells = new List<long>(16);
            s_pendingArea = new Dictionary<long, long>();
            s_wantRes = new List<long>();
            s_wantCand = new List<KeyValuePair<float, long>>();
            // Orders key/value pairs by ascending Key. Holding the comparison in a field lets
            // sorts reuse one delegate instead of making a new one per call.
            s_byKey = (a, b) => a.Key.CompareTo(b.Key);
            s_areaQueue = new Queue<(long, uint, List<FarEntry>)>();
            s_refilling = new HashSet<long>();
            s_superWait = new Dictionary<long, float>();
            s_refilled = new Queue<FarCell>();
            FarNearRing = 1500f;
            CoarseCluster = 1.2f;
            s_fineQueued = new HashSet<long>();
            s_refetched = new HashSet<long>();
            CompactVertices = true;
            FarVramShare = 0.12f;
            FarVramCapMb = 6144L;
            s_budget = -1L;
            s_statSeen = new HashSet<Mesh>();
            s_statMf = new List<MeshFilter>();
            s_statStride = new Dictionary<int, long>();
            s_instLine = "";
            CellSize = AreaBack;
            RebuildDelay = 1f;
            AdoptPerFrame = 512;
            AdoptBudgetMs = FarCpuBudgetMs;
            ValidatePerFrame = 128;
            ValidateSweepSecs = 0.4f;
            RebuildBudgetMs = 4f;
            FrameBudgetMs = 2f;
            LoadingBudgetMs = 8f;
            s_boost = 1f;
            s_phaseMs = new double[8];
            // Component type names matched as plain strings. The set uses the default ordinal
            // string comparison, so case must match exactly.
            s_allowed = new HashSet<string>
            {
                "WearNTear", "Piece", "ZNetView", "MaterialManNotifier", "SimpleMeshCombine", "SimpleMeshCombineMaster",
                "RandomPieceRotation", "AutoJumpLedge", "Container", "Fireplace", "BakedRipple", "StationExtension",
                "CraftingStation", "Sign", "ItemStand", "Door"
            };
            s_bRigid = new List<Rigidbody>();
            s_bScripts = new List<MonoBehaviour>();
            s_bComps = new List<Component>();
            s_bAnims = new List<Animator>();
            s_bWet = new List<Renderer>();
            s_bLods = new List<LODGroup>();
            s_bRenderers = new List<MeshRenderer>();
            s_bExcluded = new List<Transform>();
            s_bExcludedSet = new HashSet<Transform>();
            s_bSkip = new HashSet<Renderer>();
            s_bLodMask = new Dictionary<Renderer, ulong>();
            s_allowedType = new Dictionary<Type, bool>();
            // For each listed component type, the names of its fields that refer to switchable
            // child objects. The names are strings, so they are checked only when reflected at run
            // time.
            s_switched = new Dictionary<Type, string[]>
            {
                { typeof(Container), new[] { "m_open", "m_closed" } },
                { typeof(Fireplace), new[] { "m_enabledObject", "m_enabledObjectLow", "m_enabledObjectHigh", "m_fullObject", "m_halfObject", "m_emptyObject", "m_playerBaseObject", "m_snowMelter" } },
                { typeof(CraftingStation), new[] { "m_areaMarker", "m_inUseObject", "m_haveFireObject" } },
                { typeof(Sign), new[] { "m_textWidget" } },
                { typeof(ItemStand), new[] { "m_attachOther" } },
                { typeof(Door), new[] { "m_openEnable" } },
            };
            s_switchedFields = new Dictionary<Type, FieldInfo[]>();
            s_pieces = new Dictionary<WearNTear, MPiece>();
            s_cells = new Dictionary<long, Cell>();
            s_queue = new Queue<WearNTear>();
            s_queued = new HashSet<WearNTear>();
            s_later = new List<KeyValuePair<float, WearNTear>>();
            s_suspended = new List<MPiece>();
            s_validateList = new List<MPiece>();
            s_rejects = new Dictionary<string, int>();
            s_removeWhy = new Dictionary<string, int>();
            s_tmpMats = new List<Material>();
            IndexWriteMode = IndexWrites.Full;
            s_dirtyGroups = new List<Group>();
            // Zero-length arrays kept as shared empty index buffers, so no new empty array is made
            // each time one is needed.
            s_zero16 = new ushort[0];
            s_zero32 = new uint[0];
            s_readable = new Dictionary<Mesh, Mesh>();
            s_copyQueue = new Queue<Mesh>();
            s_copyQueued = new HashSet<Mesh>();
            s_pending = new List<PendingCopy>();
            s_prefabRejects = new Dictionary<(int, int, bool), string>();
            s_fromPrefab = new Dictionary<(int, string), bool>();
            UseJobs = true;
            MaxStartsPerFrame = 2;
            s_builds = new List<Build>();
            s_pByKey = new Dictionary<GroupKey, List<KeyValuePair<MPiece, Part>>>();
            s_pListPool = new Stack<List<KeyValuePair<MPiece, Part>>>();
            s_pMeshes = new List<Mesh>();
            s_pMeshIndex = new Dictionary<Mesh, int>();
            s_pChunkParts = new List<List<PartDesc>>();
            s_pPartsPool = new Stack<List<PartDesc>>();
            s_swapPieces = new HashSet<MPiece>();
            // Four stage labels; PrepStageMax below also has four slots, one per stage.
            StageNames = new[] { "grouping", "chunking", "reading meshes", "scheduling" };
            s_firstStartMs = -1d;
            PrepBudgetMs = FarCpuBudgetMs;
            s_jobErrors = new ConcurrentQueue<string>();
            s_loggedErrors = new HashSet<string>();
            s_meshInfo = new Dictionary<Mesh, MeshInfo>();
            PrepStageMax = new double[4];
            FinishBudgetMs = FarCpuBudgetMs;
            VizLine = "";
            s_viz = new Dictionary<Renderer, Tinted>();
            s_vizMats = new Dictionary<(Material, int), Material>();
            s_vizPieceRenderers = new Dictionary<WearNTear, Renderer[]>();
            s_vizChildren = new Dictionary<GameObject, MeshRenderer[]>();
            s_vizWant = new Dictionary<Renderer, int>();
            s_vizDrop = new List<Renderer>();
            s_vizSkip = new HashSet<Renderer>();
            s_vizTmp = new List<Renderer>();
            // The order in which the visualisation modes are cycled, starting from Off.
            s_vizCycle = new[] { VizMode.Off, VizMode.Pieces, VizMode.Cells, VizMode.Far, VizMode.Lod, VizMode.Foliage };
            s_legend = new List<(Color Colour, string Label)>();
        }

        /// <summary>
        /// Sums the length of each group's Tri array, so the result counts index entries (three per
        /// triangle in a triangle list). Groups of 300 and 600 entries give 900; an empty list
        /// gives 0.
        /// </summary>
        private static long FarTriTotal(List<FarGroup> groups)
        {
            long n = 0L;
            foreach (var g in groups) n += g.Tri.Length;
            return n;
        }

        #region Jobs
        /// <summary>
        /// Vertex streams read from one source mesh. Sub holds one index array per submesh, and U
        /// holds up to four UV channels as Vector4.
        /// </summary>
        private class FarMeshData { public Vector3[] V; public Vector3[] N; public Vector4[] T; public Color[] C; public int[][] Sub; public Vector4[][] U = new Vector4[4][]; }
        /// <summary>
        /// One unit of far-mesh work pairing a placed piece with its mesh data, materials and local
        /// transform. Proto and Keys are created with each job.
        /// </summary>
        private class FarJob { public FarPiece Piece; public FarMeshData Data; public Material[] Mats; public Matrix4x4 Local; public readonly FarGroup Proto = new FarGroup(); public readonly List<string> Keys = new List<string>(); }
        #endregion
        #region Per-cell assembly
        /// <summary>
        /// One far-distance cell: its origin, scene object and the material groups merged into it.
        /// Shown, Want, Queued, Culled and Evicted are state flags, and the float fields are
        /// timestamps that use -1 for "not set".
        /// </summary>
        private class FarCell
        {
            public long Id;
            public Vector3 Origin;
            public GameObject Go;
            public readonly List<FarGroup> Groups = new List<FarGroup>();
            public bool Shown, Foliage, Want, Queued, Culled, Evicted;
            public float MissingSince = -1f, ReadyAt, SeenSince = -1f, HiddenSince = -1f;
            /// <summary>
            /// Reads FarCluster when the cell is constructed, so a later change to FarCluster
            /// affects only cells created afterwards.
            /// </summary>
            public float Cluster = FarCluster;
            public long Bytes;
            /// <summary>
            /// Volatile, so a write made on one thread is seen by reads on other threads without a
            /// stale cached value.
            /// </summary>
            public volatile bool Compacting;
            /// <summary>
            /// Adds GroupVerts over every group and returns at least 1, so dividing by this value
            /// never divides by zero, even for a cell with no groups.
            /// </summary>
            public int VertexTotal { get { int n = 0; foreach (var g in Groups) n += GroupVerts(g); return Math.Max(n, 1); } }
        }
        /// <summary>
        /// One merged batch in a far cell: the geometry for a single material plus the renderer
        /// settings it is drawn with. Groups whose settings match produce the same Key.
        /// </summary>
        private class FarGroup
        {
            public string MatKey;
            public int Layer, Shadow = (int)ShadowCastingMode.On, LightProbe = (int)LightProbeUsage.BlendProbes;
            public int ReflProbe = (int)ReflectionProbeUsage.BlendProbes;
            public bool Receive = true;
            public float SnowLevel = -1f;
            /// <summary>
            /// Joins the settings into one string. MatKey "stone", layer 10, shadows On (1),
            /// receive on, both probe modes BlendProbes (1) and SnowLevel -1 give
            /// "stone#10#1r11#-1.0"; a frozen group adds "#f".
            /// </summary>
            public string Key { get { return MatKey + "#" + Layer + "#" + Shadow + (Receive ? "r" : "-") + LightProbe + ReflProbe + "#" + SnowLevel.ToString("0.0") + (Frozen ? "#f" : ""); } }
            public Vector3[] Pos; public Vector3[] Nrm; public Vector4[] Tan; public Color[] Col; public Vector4[][] U = new Vector4[4][]; public int[] Tri;
            public Mesh Mesh;
            public bool Frozen;
            public float GpuScale = 1f;
            /// <summary>
            /// Alternative compact vertex forms: Packed holds floats laid out by Layout, and Gpu
            /// holds raw bytes laid out by GpuLayout, with GpuMin and GpuScale.
            /// </summary>
            public float[] Packed; public int VertexCount; public VertexAttributeDescriptor[] Layout; public Bounds PackedBounds;
            public byte[] Gpu; public VertexAttributeDescriptor[] GpuLayout; public Vector3 GpuMin;
            /// <summary>Takes the renderer settings (later pieces overwrite).</summary>
            public void TakeRenderer(Renderer r) { Shadow = (int)r.shadowCastingMode; Receive = r.receiveShadows; LightProbe = (int)r.lightProbeUsage; ReflProbe = (int)r.reflectionProbeUsage; }
            /// <summary>
            /// Copies the stored settings back onto a renderer, the reverse of TakeRenderer.
            /// </summary>
            public void ApplyRenderer(MeshRenderer r)
            {
                r.shadowCastingMode = (ShadowCastingMode)Shadow; r.receiveShadows = Receive;
                r.lightProbeUsage = (LightProbeUsage)LightProbe; r.reflectionProbeUsage = (ReflectionProbeUsage)ReflProbe;
                // A negative SnowLevel, the default -1, means no property block is set. Otherwise
                // a new block carrying only the snow value is made for this renderer.
                if (SnowLevel >= 0f) { var m = new MaterialPropertyBlock(); m.SetFloat(SnowLevelId, SnowLevel); r.SetPropertyBlock(m); }
            }
        }
        /// <summary>
        /// Cached description of a prefab for far rendering: scale handling, whether it is foliage,
        /// a cull factor and one entry per mesh part with its materials, local matrix, layer,
        /// source renderer and snow flag.
        /// </summary>
        private class FarTemplate
        {
            public Vector3 Scale;
            public bool SyncScale;
            public bool Foliage;
            public float CullK;
            public readonly List<(Mesh Mesh, Material[] Mats, Matrix4x4 Local, int Layer, MeshRenderer Renderer, bool Snow)> Parts = new List<(Mesh Mesh, Material[] Mats, Matrix4x4 Local, int Layer, MeshRenderer Renderer, bool Snow)>();
        }
        #endregion
        #region Results
        /// <summary>
        /// Grows one FarGroup's vertex and index lists while pieces are appended. HasC, HasU and
        /// Attrs record which optional streams have been seen.
        /// </summary>
        private class FarAcc
        {
            public FarGroup G;
            public readonly List<Vector3> V, N;
            public readonly List<Vector4> T;
            public readonly List<Color> C;
            public readonly List<Vector4>[] U;
            public bool HasC;
            public int Attrs;
            public readonly bool[] HasU = new bool[4];
            public readonly List<int> Tri;
            /// <summary>
            /// Starts every list at zero capacity; the other constructor pre-sizes the position,
            /// normal, tangent and index lists, while colours and UVs always start empty.
            /// </summary>
            public FarAcc() : this(0, 0) { }
            public FarAcc(int verts, int tris) { V = new List<Vector3>(verts); N = new List<Vector3>(verts); T = new List<Vector4>(verts); C = new List<Color>(); U = new[] { new List<Vector4>(), new List<Vector4>(), new List<Vector4>(), new List<Vector4>() }; Tri = new List<int>(tris); }
        }
        /// <summary>
        /// A larger merged tile holding one GameObject per far level, plus its foliage object, its
        /// meshes and budget flags. Level -1 means no level is shown yet.
        /// </summary>
        private class SuperCell
        {
            public long Key;
            public Vector3 Origin;
            public long Sig;
            public int Tier;
            public float Size;
            public bool Building;
            public bool Drawn;
            public GameObject FoliageObj;
            public long Bytes;
            public bool Unloaded;
            public int Min;
            public bool BudgetOut;
            public float LastDrawn;
            public GameObject[] Levels = new GameObject[FarLevels.Length];
            public int Level = -1;
            public readonly List<Mesh> Meshes = new List<Mesh>();
            public bool FoliageOn = true;
            /// <summary>
            /// True once the coarsest slot, the last entry of Levels, holds an object.
            /// </summary>
            public bool Built { get { return Levels[Levels.Length - 1] != null; } }
        }
        /// <summary>
        /// Output of one super-cell build handed back through s_superReady: fine groups, groups per
        /// level and the signature it was built from.
        /// </summary>
        private class SuperResult
        {
            public SuperCell Super;
            public List<FarGroup> Fine;
            public List<FarGroup>[] Levels;
            public long Sig;
            public bool Retry;
            public bool Interim;
            public int MakeMin;
        }
        /// <summary>
        /// A moving world object drawn at far range, tied to its ZDO and its proxy GameObject.
        /// </summary>
        private class FarMover
        {
            public ZDO Zdo;
            public GameObject Go;
            public float SeenSince = -1f;
        }
        /// <summary>
        /// Cache files found on disk together with free, total and drive sizes.
        /// </summary>
        private class DiskScan
        {
            public List<FileInfo> Files;
            public long Free;
            public long Total;
            public long Drive;
        }
        #endregion

        /// <summary>
        /// As a Harmony prefix, this runs before ZDOMan.HandleDestroyedZDO, while the ZDO can still
        /// be fetched.
        /// </summary>
        private static class FoliageHooks
        {
            [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
            [HarmonyPrefix]
            private static void Destroyed(ZDOMan __instance, ZDOID uid)
            {
                // Nothing to update before any world cell exists.
                if (s_worldCells.Count == 0) return;
                try
                {
                    ZDO zdo = __instance.GetZDO(uid);
                    if (zdo == null) return;
                    FarTemplate t;
                    // The template key is the prefab id XOR a fixed constant. Objects with no
                    // template, or with a null one, are not far foliage and are ignored.
                    if (!s_farTemplates.TryGetValue(zdo.GetPrefab() ^ 1594497646, out t) || t == null) return;
                    Vector3 pos = zdo.GetPosition();
                    // Adding FoliageOffset to the cell key points the lookup at the foliage
                    // entries in s_worldCells.
                    long cell = CellOf(pos) + FoliageOffset;
                    List<FarPiece> pieces;
                    if (!s_worldCells.TryGetValue(cell, out pieces)) return;
                    // Matches the same template within 0.01 units (squared distance under 0.0001).
                    // Only the first match is removed, so two identical entries at one spot need
                    // two destroy events.
                    int i = pieces.FindIndex(p => p.T == t && (p.Pos - pos).sqrMagnitude < 0.0001f);
                    if (i < 0) return;
                    pieces.RemoveAt(i);
                    // Marks the cell as changed and records the time of the change.
                    s_foliageGone.Add(cell);
                    s_foliageGoneAt = Time.unscaledTime;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A building piece taken into a merged cell. The Taken lists hold what was removed from
        /// the piece, and Parts, Ranges and LocalPose hold where its geometry lives in the cell
        /// meshes.
        /// </summary>
        private class MPiece
        {
            public WearNTear W;
            public Cell Cell;
            public float CullRatio;
            public bool InMesh;
            public bool Suspended;
            public float ResumeAt;
            public Transform Anchor;
            public bool Anchored;
            public readonly List<Renderer> Taken = new List<Renderer>();
            public readonly List<Transform> TakenT = new List<Transform>();
            public readonly List<GameObject> TakenGo = new List<GameObject>();
            public readonly List<Material> Mats = new List<Material>();
            public readonly List<MeshFilter> Filters = new List<MeshFilter>();
            public readonly List<Mesh> Meshes = new List<Mesh>();
            public readonly List<Part> Parts = new List<Part>();
            public readonly List<Range> Ranges = new List<Range>();
            public readonly List<Matrix4x4> LocalPose = new List<Matrix4x4>();
        }

        /// <summary>
        /// Batching key: pieces whose material, layer, flags and rendering layer mask are all equal
        /// share one group.
        /// </summary>
        private struct GroupKey : IEquatable<GroupKey>
        {
            public int Mat;
            public int Layer;
            public int Flags;
            public uint RLayers;
            public bool Equals(GroupKey o) { return Mat == o.Mat && Layer == o.Layer && Flags == o.Flags && RLayers == o.RLayers; }
            public override bool Equals(object o) { return o is GroupKey && Equals((GroupKey)o); }
            /// <summary>
            /// Multiplication binds tighter than XOR, so this is (Mat*397) ^ (Layer*31) ^ (Flags*7)
            /// ^ RLayers; with Mat 1 and everything else 0 it is 397.
            /// </summary>
            public override int GetHashCode() { return Mat * 397 ^ Layer * 31 ^ Flags * 7 ^ (int)RLayers; }
        }

        /// <summary>
        /// One merged mesh and its renderer. Is32 selects which index pair is in use: Orig keeps
        /// the full indices and Cur the ones currently applied. Dirty marks the group for the
        /// shadow flush.
        /// </summary>
        private class Group
        {
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public bool Is32;
            public ushort[] Orig16;
            public uint[] Orig32;
            public ushort[] Cur16;
            public uint[] Cur32;
            public bool Dirty;
        }

        /// <summary>
        /// A spatial cell of merged pieces. Stale and LastChange drive rebuilds, and Pending holds
        /// a build still in progress.
        /// </summary>
        private class Cell
        {
            public long Id;
            public Vector3 Origin;
            public GameObject Go;
            public bool Stale;
            public float LastChange;
            public Build Pending;
            public Transform Anchor;
            public bool Anchored;
            public bool NoJobs;
            public readonly List<Group> Groups = new List<Group>();
            public readonly HashSet<MPiece> Pieces = new HashSet<MPiece>();
        }

        /// <summary>
        /// State for examining one piece over several frames. Steps is advanced bit by bit, Ms and
        /// StepCount total the cost, and Stage names the current step.
        /// </summary>
        private class Collecting
        {
            public WearNTear W;
            public string Reject;
            public (int, int, bool) Key;
            public List<Transform> Excluded;
            public MPiece Piece;
            public IEnumerator<bool> Steps;
            public double Ms;
            public int StepCount;
            public string Stage = "start";
        }

        /// <summary>
        /// An asynchronous GPU readback of a mesh's vertex and index buffers. Streams and Index
        /// receive the bytes, and Failed marks a readback that did not complete.
        /// </summary>
        private class PendingCopy
        {
            public Mesh Src;
            public GraphicsBuffer[] Buffers;
            public AsyncGPUReadbackRequest[] Requests;
            public long Started;
            public byte[][] Streams;
            public byte[] Index;
            public bool Failed;
        }

        [DefaultExecutionOrder(30000)]
        private partial class Driver : MonoBehaviour
        {
            private static double s_estRebuild;

            /// <summary>
            /// DefaultExecutionOrder(30000) makes this LateUpdate run after scripts with a lower
            /// order value.
            /// </summary>
            private void LateUpdate()
            {
                try
                {
                    Frame();
                }
                finally
                {
                    // In finally, so dirty groups still get their shadows flushed even if Frame
                    // throws.
                    if (s_dirtyGroups.Count > 0) FlushShadows();
                }
            }

            private void Frame()
            {
                // With no ZNetScene instance, merged pieces are dropped and far state is reset
                // before returning.
                if (!Active || Paused) return;
                if (ZNetScene.instance == null)
                {
                    DropPieces();
                    FarReset();
                    return;
                }
                // Phase timings are cleared each frame so they measure only this frame's work.
                Array.Clear(s_phaseMs, 0, s_phaseMs.Length);
                Tick();
                // FarTick errors are logged as warnings and not rethrown. An exception from Tick
                // is not caught here and goes straight to LateUpdate's finally.
                try
                {
                    FarTick();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("far builds: " + e.Message);
                }
            }

            /// <summary>
            /// True only when the HUD exists and its loading screen object is active and at least
            /// 0.999 opaque.
            /// </summary>
            private static bool LoadingScreenUp()
            {
                Hud hud = Hud.instance;
                CanvasGroup screen = hud != null ? hud.m_loadingScreen : null;
                return screen != null && screen.gameObject.activeSelf && screen.alpha >= 0.999f;
            }
        }
    }
}
