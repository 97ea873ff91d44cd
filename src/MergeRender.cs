/*
 * Runs the per-frame update for far builds and holds the shared state for the whole partial class:
 * settings, queues, caches and timing counters. FarTick times FarTickInner and passes that time to
 * FarBudget. FarTickInner runs its steps in a fixed order. It gates on FarOn, then sets up and
 * reloads the far view, then runs the foliage ticks and the idle check. After that it captures one
 * settled cell, makes cells taken from the ready queue under a lock, runs residency and disk
 * upkeep, visibility, realizing and streaming, then the server world work or the client remote
 * work, and finally chunk and quadric work. It closes by logging slow frames and per-interval
 * averages. FarBuilt feeds the capture schedule that this tick drains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Jobs;
using HarmonyLib;
using Jobs = Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace PerfMod;

internal static partial class MergeRender
{
    /// <summary>
    /// Computed once when the type is initialised, so later use only compares an int.
    /// </summary>
    private static readonly int SnowLevelId = "_SnowLevel".GetStableHashCode();

    // =================================================================
    // far builds
    // =================================================================

    private static readonly Dictionary<long, FarCell> s_far = new();
    /// <summary>
    /// FIFO of finished cells that FarTickInner dequeues under s_farLock. The MaxRuns count, the
    /// upload allowance and the frame deadline together limit how many are taken per tick.
    /// </summary>
    private static readonly Queue<FarCell> s_farReady = new();
    /// <summary>
    /// Guards s_farReady and s_worldDone. In FarTickInner it is held only around the dequeue or
    /// clear, never while FarMake runs.
    /// </summary>
    private static readonly object s_farLock = new();
    /// <summary>
    /// Maps a cell id to the unscaled time when its capture falls due. FarBuilt overwrites the
    /// entry on every build, so a cell that keeps rebuilding keeps pushing its capture back.
    /// </summary>
    private static readonly Dictionary<long, float> s_farCapture = new();
    private static readonly Dictionary<string, Material> s_farMats = new();
    private static GameObject s_farRoot;
    private static string s_farDir;
    /// <summary>
    /// Cell size the loaded far view was made with. When it differs from CellSize, FarTickInner
    /// calls FarReset before anything else runs.
    /// </summary>
    private static float s_farCellSize;
    /// <summary>
    /// Time of the next full visibility pass. Setting it to 0 makes a pass start on the next tick.
    /// </summary>
    private static float s_farNextVis;
    private static bool s_farLoaded;
    private static int s_farShownLogged;
    internal static int FarDebug;
    internal static float FarCluster;
    internal static float FarDistance = 4000f;
    internal static float FarMainBudgetMs;
    /// <summary>
    /// Frame deadline in Clock ticks, set at the start of each active tick. FarBudgetLeft compares
    /// Now against it.
    /// </summary>
    private static long s_farDeadline;
    /// <summary>
    /// Per-section time totals in Clock ticks. FarTickInner adds to them every active tick and
    /// zeroes them every SettleSeconds.
    /// </summary>
    private static long s_tMake, s_tVis, s_tStream, s_tWater, s_tWorld, s_tSuper, s_tFrames;
    private static int s_tMade, s_tLoads;
    private static int s_tSuperBuilds, s_tSuperRead;
    /// <summary>
    /// Both start at 0. The first periodic report only schedules the next one, because the log line
    /// needs s_tNext &gt; 0.
    /// </summary>
    private static float s_tNext, s_slowNext;
    private static long s_tickStart;
    private static long s_tPickEnd;
    private static readonly List<KeyValuePair<float, FarCell>> s_realizeQueue = new();
    private static bool s_realizeSorted;
    private static readonly Dictionary<long, float> s_cullK = new();
    private static readonly List<FarCell> s_visList = new();
    /// <summary>
    /// Index into the running visibility pass; a negative value means no pass is in progress. While
    /// it is non-negative, visibility runs every frame and ignores s_farNextVis.
    /// </summary>
    private static int s_visAt;
    private static readonly List<FarCell> s_visGone = new();
    private const double VisSliceMs = 1d;
    private static float s_visStatsNext;
    private static readonly Dictionary<long, DiskCell> s_farDisk = new();
    private static readonly HashSet<long> s_farLoading = new();
    private static float s_farNextLoad;
    private const float FarLoadMargin = 256f;
    private static readonly List<KeyValuePair<float, long>> s_streamWant = new();
    private const int FarMagic = 0x42524146; // "FARB"
    /// <summary>
    /// Harmony field reference to ZDOMan's private m_objectsByID dictionary. Reading through it
    /// avoids a reflection lookup on every access.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ZdosById =
        HarmonyLib.AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    private static readonly Dictionary<int, FarTemplate> s_farTemplates = new();
    private static readonly Dictionary<Mesh, FarMeshData> s_farMeshData = new();
    private static readonly Dictionary<long, List<FarPiece>> s_worldCells = new();
    private static readonly HashSet<long> s_worldBuilt = new();
    private static List<ZDO> s_scanList;
    private static int s_scanAt;
    private static float s_worldNextPick;
    // "nothing picked" is a value no cell id can have: cell (0,0) has the id 0
    private const long NoPick = long.MinValue;
    private static long s_worldPick = NoPick;
    private const int WorldQueueSize = 32;
    private static readonly List<KeyValuePair<float, long>> s_worldQueue = new();
    private static int s_worldQueueAt;
    internal static float FoliageDistance;
    private static float s_fogLimit;
    private static float s_fogNext;
    private const float DefaultReach = 2000f;
    private const float MaxReach = 4000f;
    private const float FarLandsMaxReach = 6000f;
    private const float FogShowMargin = 1.3f;
    private static bool s_farIdle;
    private const float FarCpuBudgetMs = 1.5f;
    private const long FarTriBudget = 12000000L;
    private static float s_lodScale;
    private static float s_farCpuMs;
    private static float s_farBudgetNext;
    private static float s_lodNextUp;
    private static float s_underSince;
    internal static long FarTrisShown;
    internal static int FarDrawsShown;
    private const int FarDrawBudget = 6000;
    private const int FarUploadVertsMax = 40000;
    private static readonly Dictionary<GameObject, int> s_trisOf = new();
    private const long FoliageOffset = 2305843009213693952L;
    private static int s_worldInFlight;
    private static readonly HashSet<Vector2s> s_indexed = new();
    private static readonly Dictionary<Vector2s, float> s_zoneSeen = new();
    private static HashSet<Vector2s> s_rescanFor;
    private static HashSet<Vector2s> s_rescanPending;
    private static float s_newZonesNext;
    private static int WorkersInFlight;
    private static Vector3 s_heading;
    private static Vector3 s_lastRef;
    private static float s_lastPickAt;
    private static readonly List<Vector3> s_bases = new();
    private static readonly List<long> s_worldScan = new();
    private static int s_worldScanAt;
    private static readonly List<KeyValuePair<float, long>> s_worldQueueNext = new();
    private static float s_scanWorst;
    private static float s_scanAhead;
    private static float s_scanReach;
    private static float s_scanFolReach;
    private static Vector3 s_scanDir;
    private static Vector3 s_scanRef;
    private const double WorldSliceMs = 1d;
    private static readonly Queue<long> s_worldDone = new();
    private static int s_worldIdleCells;
    private static int s_worldIdleBuilt;
    private static Vector3 s_worldIdleAt;
    private const int SuperCells = 8;
    internal static readonly float[] FarLevels;
    private static readonly Dictionary<long, SuperCell> s_supers = new();
    private static readonly Dictionary<long, float> s_superDirty = new();
    private static int s_superBuilding;
    private static float s_superNextPick;
    private static SuperResult s_superMaking;
    private static int s_superMakingLevel;
    private static int s_superGroupAt;
    private static int s_superMakingMin;
    private static readonly Queue<SuperResult> s_superReady = new();
    private const int SmallCells = 2;
    private const long SmallOffset = 1152921504606846976L;
    private static readonly Dictionary<long, (int tier, int gx, int gz)> s_superMeta = new();
    internal static int FarUploadVertsPerFrame;
    private const int FarLoadsPerSecond = 48;
    private const int RealizeVertsPerPass = 150000;
    private static int s_realizeLeft;
    private static int s_farUploadLeft;
    private const int MaxRuns = 64;
    private static Dictionary<long, bool> s_chunkMissing;
    private static Dictionary<long, bool> s_chunkMissingNext;
    private static readonly List<long> s_missScan = new();
    private static int s_missAt;
    private static bool s_missEver;
    private static readonly List<FarCell> s_members = new();
    private static int SuperBuildsInFlight;
    private static readonly GameObject[] s_superNew;
    private static readonly List<Mesh> s_superNewMeshes = new();
    private static readonly Dictionary<int, GameObject> s_moverProtos = new();
    private static readonly Dictionary<ZDOID, FarMover> s_movers = new();
    private static readonly List<ZDO> s_moverZdos = new();
    private static readonly HashSet<int> s_moverPrefabs = new();
    private static float s_moverNext;
    private static readonly Dictionary<Material, Material> s_frozen = new();
    private static readonly int[] SwayProps;
    /// <summary>
    /// One buffer per thread. As with any [ThreadStatic] field it starts out null on every thread,
    /// so each thread has to create its own before use.
    /// </summary>
    [ThreadStatic]
    private static byte[] t_bytes;
    private const int SuperMagic = 1112560979;
    private const float MinLevelSaving = 0.85f;
    internal static long FarCacheLimitMB;
    private const int FarCacheDays = 60;
    internal static long FarDiskMaxMB;
    private static long s_diskCap;
    private static float s_diskNext;
    private static bool s_diskScanning;
    private static bool s_farNoWrite;
    private static DiskScan s_diskScan;
    internal static long FarDiskBytes;
    private static readonly HashSet<long> s_foliageGone = new();
    private static float s_foliageGoneAt;
    private static readonly Dictionary<long, long> s_folSig = new();
    private static bool s_folSigDirty;
    private static float s_folSigSaveNext;
    private const int FolSigMagic = 1195987782;
    private static readonly HarmonyLib.AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> SceneInstances;
    private static readonly Dictionary<string, Material> s_liveMat = new();
    private static readonly HashSet<int> s_liveSeen = new();
    private static float s_lookNext;
    private static readonly Dictionary<MeshRenderer, string> s_partPath = new();
    internal static FarPreset FarPresetNow;
    private static float s_presetReach;
    internal static bool UseQuadric;
    private static readonly HashSet<long> s_quadLater = new();
    private static int s_quadBuilding;
    private const long QuadricSig = 349322691666L;
    private const float QuadricErrorPx = 0.75f;
    private const float SoftWeldCos = 0.7071f;
    private const float SoftWeldUv = 0.015625f;
    private static readonly float[] QuadricBounds;
    private static float s_quadLastEnd;
    private static readonly Dictionary<long, uint> s_remoteBuilt = new();
    private static readonly Dictionary<long, (uint hash, HashSet<long> waiting, HashSet<long> listed)> s_remotePending = new();
    private static readonly Dictionary<long, float> s_remoteAsked = new();
    private static readonly HashSet<long> s_remoteStale = new();
    private static readonly Dictionary<long, uint> s_remoteTerrain = new();
    private static bool s_remoteLoaded;
    private static bool s_remoteDirty;
    private static float s_remoteSaveNext;
    private const float RemoteAskAgain = 30f;
    private static readonly List<long> s_areaCells = new();
    private static readonly Dictionary<long, long> s_pendingArea = new();
    private static readonly List<long> s_wantRes = new();
    private static readonly List<KeyValuePair<float, long>> s_wantCand = new();
    private static readonly Comparison<KeyValuePair<float, long>> s_byKey;
    private static readonly Queue<(long area, uint hash, List<FarEntry> list)> s_areaQueue = new();
    private static float s_remoteForgetNext;
    private const float SettleSeconds = 10f;
    private static readonly HashSet<long> s_refilling = new();
    private static readonly Dictionary<long, float> s_superWait = new();
    private static int s_tSuperWaits;
    private static int s_tRefills;
    private static int s_tNoFile;
    private static int s_tRealized;
    private static long s_tRefillBytes;
    private static readonly Queue<FarCell> s_refilled = new();
    private static float s_evictNext;
    internal static int FarStubs;
    internal static int FarResident;
    private static float s_memLogNext;
    internal static float FarNearRing;
    internal static float CoarseCluster;
    private const float RingMargin = 200f;
    private static readonly HashSet<long> s_fineQueued = new();
    private static readonly HashSet<long> s_refetched = new();
    private static float s_ringNext;
    internal static bool CompactVertices;
    private const int InlineCompactVerts = 8192;
    /// <summary>
    /// Per-thread scratch like t_bytes: null on each thread until that thread assigns it.
    /// </summary>
    [ThreadStatic]
    private static byte[] t_compactSrc;
    internal static float FarVramShare;
    internal static long FarVramCapMb;
    private const long VramFloor = 67108864L;
    internal static long FarSuperBytes;
    internal static long FarCellBytes;
    private static float s_vramNext;
    private static bool s_vramOverLogged;
    private static long s_budget;
    private static long s_budgetLogged;
    private const float InsideMargin = 160f;
    private const float InsideBack = 96f;
    private const float UnderMargin = 192f;
    private const float UnderBack = 128f;
    private const float AreaMargin = 64f;
    private const float AreaBack = 32f;
    internal static int FarChunksAway;
    internal static int FarLevelsAway;
    internal static int FarLevelsBack;
    private const float LevelAhead = 150f;
    private static readonly HashSet<Mesh> s_statSeen = new();
    private static readonly List<MeshFilter> s_statMf = new();
    private static readonly Dictionary<int, long> s_statStride = new();
    private static float s_instNext;
    private static string s_instLine;
    internal static float CellSize;
    internal static float RebuildDelay;
    internal static int AdoptPerFrame;
    internal static float AdoptBudgetMs;
    internal static int ValidatePerFrame;
    internal static float ValidateSweepSecs;
    private static float s_validateCredit;
    internal static float RebuildBudgetMs;
    internal static float FrameBudgetMs;
    internal static float LoadingBudgetMs;
    private static float s_boost;
    private static long s_frameStart;
    private static long s_frameEnd;
    private static bool s_didWork;
    private static bool s_refused;
    private static bool s_reserve;
    private static readonly double[] s_phaseMs;
    private static readonly HashSet<string> s_allowed = new();
    private static readonly List<Rigidbody> s_bRigid = new();
    private static readonly List<MonoBehaviour> s_bScripts = new();
    private static readonly List<Component> s_bComps = new();
    private static readonly List<Animator> s_bAnims = new();
    private static readonly List<Renderer> s_bWet = new();
    private static readonly List<LODGroup> s_bLods = new();
    private static readonly List<MeshRenderer> s_bRenderers = new();
    private static readonly List<Transform> s_bExcluded = new();
    private static readonly HashSet<Transform> s_bExcludedSet = new();
    private static readonly HashSet<Renderer> s_bSkip = new();
    private static readonly Dictionary<Renderer, ulong> s_bLodMask = new();
    private static readonly Dictionary<Type, bool> s_allowedType = new();
    private static readonly Dictionary<Type, string[]> s_switched = new();
    private static readonly Dictionary<Type, FieldInfo[]> s_switchedFields = new();
    private static readonly Dictionary<WearNTear, MPiece> s_pieces = new();
    private static readonly Dictionary<long, Cell> s_cells = new();
    private static readonly Queue<WearNTear> s_queue = new();
    private static readonly HashSet<WearNTear> s_queued = new();
    private static readonly List<KeyValuePair<float, WearNTear>> s_later = new();
    private static readonly List<MPiece> s_suspended = new();
    private static readonly List<MPiece> s_validateList = new();
    private static int s_validateIndex;
    private static readonly Dictionary<string, int> s_rejects = new();
    private static readonly Dictionary<string, int> s_removeWhy = new();
    private static readonly List<Material> s_tmpMats = new();
    private static MaterialPropertyBlock s_tmpBlock;
    private static GameObject s_root;
    private static bool s_noPartialIndexWrites;
    internal static IndexWrites IndexWriteMode;
    private static readonly List<Group> s_dirtyGroups = new();
    private static ushort[] s_zero16;
    private static uint[] s_zero32;
    private static int s_rebuilds;
    private static int s_cuts;
    private static double s_rebuildMs;
    private static double s_rebuildMaxMs;
    internal static bool Paused;
    private static bool s_keepCopies;
    private static Collecting s_collecting;
    private const string WaitingForCopy = "waiting for a readable copy";
    private const string WaitingForVisibility = "waiting for visible renderers";
    private static readonly Dictionary<Mesh, Mesh> s_readable = new();
    private static readonly Queue<Mesh> s_copyQueue = new();
    private static readonly HashSet<Mesh> s_copyQueued = new();
    private static int s_copies;
    private static int s_copyFails;
    private static double s_copyMs;
    private static double s_copyMaxMs;
    private static readonly List<PendingCopy> s_pending = new();
    private const int MaxInFlight = 2;
    private static double s_copyBuildMaxMs;
    private static double s_estCopyBuild;
    private static Type s_lyngbakrBody;
    private static bool s_lyngbakrLooked;
    private static readonly Dictionary<(int, int, bool), string> s_prefabRejects = new();
    private static readonly Dictionary<(int, string), bool> s_fromPrefab = new();
    private static List<Action> s_toCompile;
    private static int s_compiled;
    private static bool s_writeChecked;
    private static AsyncGPUReadbackRequest s_writeCheck;
    private static GraphicsBuffer s_writeCheckBuf;
    private static Range s_writeCheckRange;
    private static int s_writeCheckTries;
    internal static bool UseJobs;
    internal static int MaxStartsPerFrame;
    private const int ChunkVertices = 60000;
    private const int SliceVertices = 4000;
    private static readonly List<Build> s_builds = new();
    private static readonly Dictionary<GroupKey, List<KeyValuePair<MPiece, Part>>> s_pByKey = new();
    private static readonly Stack<List<KeyValuePair<MPiece, Part>>> s_pListPool = new();
    private static readonly List<Mesh> s_pMeshes = new();
    private static readonly Dictionary<Mesh, int> s_pMeshIndex = new();
    private static readonly List<List<PartDesc>> s_pChunkParts = new();
    private static readonly Stack<List<PartDesc>> s_pPartsPool = new();
    private static readonly HashSet<MPiece> s_swapPieces = new();
    private static int s_buildSerial;
    private static readonly string[] StageNames;
    private static int s_jobBuilds;
    private static int s_jobFallbacks;
    private static int s_jobDiscarded;
    private static double s_finishMaxMs;
    private static double s_startMaxMs;
    private static double s_firstStartMs;
    private static double s_prepMaxMs;
    private static double s_acquireMaxMs;
    private static double s_warmMs;
    internal static float PrepBudgetMs;
    private static readonly ConcurrentQueue<string> s_jobErrors = new();
    private static readonly HashSet<string> s_loggedErrors = new();
    private static readonly Dictionary<Mesh, MeshInfo> s_meshInfo = new();
    private static int s_warmState;
    private static Mesh s_warmSrc;
    private static Mesh.MeshDataArray s_warmIn;
    private static Mesh.MeshDataArray s_warmOut;
    private static NativeArray<PartDesc> s_warmParts;
    private static NativeArray<ChunkDesc> s_warmDesc;
    private static JobHandle s_warmHandle;
    private static Mesh s_warmMade;
    private static double s_estWarm;
    private static int s_prepStage;
    internal static readonly double[] PrepStageMax;
    private static Finishing s_finishing;
    internal static float FinishBudgetMs;
    private static double s_applyMaxMs;
    private static double s_objectsMaxMs;
    private static double s_swapMaxMs;
    private static double s_estApply;
    private static double s_estSwap;
    internal static string VizLine;
    private static readonly Dictionary<Renderer, Tinted> s_viz = new();
    private static readonly Dictionary<(Material, int), Material> s_vizMats = new();
    private static readonly Dictionary<WearNTear, Renderer[]> s_vizPieceRenderers = new();
    private static readonly Dictionary<GameObject, MeshRenderer[]> s_vizChildren = new();
    private static readonly Dictionary<Renderer, int> s_vizWant = new();
    private static readonly List<Renderer> s_vizDrop = new();
    private static readonly HashSet<Renderer> s_vizSkip = new();
    private static readonly List<Renderer> s_vizTmp = new();
    private static List<WearNTear> s_allPieces;
    private static bool s_allPiecesLooked;
    private static float s_vizNext;
    private static bool s_vizPaused;
    private const int PaletteSize = 24;
    private const int KeyFar = 1000;
    private static readonly VizMode[] s_vizCycle;
    private static readonly List<(Color Colour, string Label)> s_legend = new();

    /// <summary>
    /// Binds the Windows memory-status call, so it works only on Windows. Windows requires the
    /// structure's length field to be filled in before the call, and the result reports whether the
    /// call succeeded.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    // vertex colours and the four UV channels of a mesh, null where the mesh has none
    private static void ReadAttributes(Mesh m, out Color[] col, Vector4[][] u)
    {
        // Colours come back as null, not as an empty array, when the mesh has no colour attribute.
        // Callers therefore test for null to tell "absent" apart from "present".
        col = m.HasVertexAttribute(VertexAttribute.Color) ? m.colors : null;
        // One list is reused for all four channels. ToArray gives each channel its own array, so
        // later channels do not overwrite earlier ones.
        var uvs = new List<Vector4>();
        // TexCoord0 + ch works because TexCoord0 to TexCoord3 are consecutive values in Unity's
        // VertexAttribute enum. The caller has to pass a u with at least four slots.
        for (int ch = 0; ch < 4; ch++)
        {
            if (!m.HasVertexAttribute(VertexAttribute.TexCoord0 + ch))
            {
                // The slot is set explicitly, so a reused u array never keeps a channel from an
                // earlier mesh.
                u[ch] = null;
            }
            else
            {
                m.GetUVs(ch, uvs);
                u[ch] = uvs.ToArray();
            }
        }
    }

    /// <summary>
    /// Any non-zero FarDebug value turns debug display on.
    /// </summary>
    private static bool FarDebugShow => FarDebug != 0;
    /// <summary>
    /// Only meaningful after FarTickInner has set s_farDeadline for the current frame. Outside the
    /// tick it still compares against the last deadline that was set.
    /// </summary>
    private static bool FarBudgetLeft => Now < s_farDeadline;

    internal static int FarCount => s_far.Count;

    /// <summary>
    /// True only when the config entry exists and is enabled, networking and a world exist, and one
    /// more condition holds: this peer is the server, the remote link is ready, or the
    /// visited-areas option is on.
    /// </summary>
    private static bool FarOn => Plugin.FarOn != null && Plugin.FarOn.Value
        && ZNet.instance != null && ZNet.World != null
        && (ZNet.instance.IsServer() || FarNet.RemoteReady || (Plugin.FarVisitedOn != null && Plugin.FarVisitedOn.Value));

    /// <summary>
    /// Key is "material name|shader name", and a null material gives "". For example, a material
    /// "wood" using shader "Custom/Piece" gives "wood|Custom/Piece". Two materials with the same
    /// name and shader share one key.
    /// </summary>
    private static string MatKey(Material m) => m == null ? "" : $"{m.name}|{(m.shader != null ? m.shader.name : "")}";

    private static void FarBuilt(Cell c)
    {
        // Anchored cells are never queued for capture.
        if (!FarOn || c.Anchored) return;
        // A server with far world builds enabled skips capture from local cells entirely.
        if (ZNet.instance.IsServer() && Plugin.FarWorldOn != null && Plugin.FarWorldOn.Value) return;
        // A client's build comes from the server, not from here.
        if (FarNet.RemoteReady) return;
        // Measure once a cell has settled, about three seconds after the last build.
        s_farCapture[c.Id] = UnityEngine.Time.unscaledTime + 3f;
    }

    private static void FarTick()
    {
        // Only FarTickInner is timed, and the elapsed time is reported to FarBudget only while far
        // builds are on and not idle. Otherwise the shown triangle and draw counts are zeroed, so
        // stale figures are not reported.
        long dt0 = Now;
        FarTickInner();
        if (FarOn && !s_farIdle) FarBudget((float)((Now - dt0) * Clock.TickMs));
        else { FarTrisShown = 0; FarDrawsShown = 0; }
    }

    private static void FarTickInner()
    {
        if (!FarOn)
        {
            // The root is only deactivated, not destroyed, so the cells under it survive until far
            // builds come back on.
            if (s_farRoot != null) s_farRoot.SetActive(false);
            return;
        }
        if (s_farRoot == null)
        {
            // Created once and kept across scene loads by DontDestroyOnLoad, so every far cell
            // shares one parent for its whole lifetime.
            s_farRoot = new GameObject("Valheim Enhanced Edition far builds");
            UnityEngine.Object.DontDestroyOnLoad(s_farRoot);
        }
        // The s_farLoaded check keeps the very first load from being treated as a size change.
        if (s_farLoaded && s_farCellSize != CellSize)
        {
            // Folders are per cell size: the cached far view is the old size's
            Plugin.Log.LogInfo($"far builds: cell size {s_farCellSize:0} -> {CellSize:0} m, far view reloads");
            FarReset();
        }
        // Runs on any tick where s_farLoaded is false, including the tick right after a reset.
        if (!s_farLoaded) FarLoadAll();
        float now = UnityEngine.Time.unscaledTime;
        // The foliage ticks run before the idle check, so they keep running even while the far
        // view is hidden.
        FoliageGoneTick(now);
        FoliageLookTick(now);
        if (Player.m_localPlayer != null) FarLandsLink.WarnBuildings();
        // Once the idle check passes, the root is hidden and the message is logged only on the
        // first idle tick, because the activeSelf check stops repeats. Nothing after this point
        // runs while idle.
        if (FarIdle())
        {
            if (s_farRoot.activeSelf)
            {
                s_farRoot.SetActive(false);
                Plugin.Log.LogInfo($"far builds: idle, the fog hides everything past the loaded area ({FogLimit:0} m)");
            }
            return;
        }

        s_tickStart = Now;
        // Converts the millisecond budget to Clock ticks. For example, a budget of 2 ms with a
        // Clock.TickMs of 0.0001 puts the deadline 20000 ticks after the start.
        s_farDeadline = s_tickStart + (long)(FarMainBudgetMs / Clock.TickMs);
        // On reactivation s_farNextVis is reset to 0, so a visibility pass starts this same tick
        // and the view does not show old visibility.
        if (!s_farRoot.activeSelf) { s_farRoot.SetActive(true); s_farNextVis = 0f; Plugin.Log.LogInfo($"far builds: active, seen to {FogLimit:0} m"); }

        // settled cells get captured, one per tick
        foreach (var kv in s_farCapture)
            if (kv.Value <= now)
            {
                s_farCapture.Remove(kv.Key);
                // A due cell is captured only if it still exists, has no pending build, is not
                // stale and has at least one group. Otherwise the entry is dropped, and the cell
                // waits for a later FarBuilt.
                if (s_cells.TryGetValue(kv.Key, out Cell cc) && cc.Pending == null && !cc.Stale && cc.Groups.Count > 0)
                    FarCapture(cc);
                break; // pending changes, iterate over the next tick
            }

        // The upload allowance is refilled each tick, and the drain loop below stops as soon as it
        // is used up.
        s_farUploadLeft = FarUploadVertsPerFrame;
        long a = Now;
        // drain finished cells first
        for (int i = 0; i < MaxRuns && s_farUploadLeft > 0 && FarBudgetLeft; i++)
        {
            FarCell c;
            // Only the dequeue happens inside the lock, so other users of s_farLock never wait
            // while FarMake runs.
            lock (s_farLock) { if (s_farReady.Count == 0) break; c = s_farReady.Dequeue(); }
            FarMake(c);
            s_tMade++;
        }
        ResidencyTick(now);
        DiskTick(now);
        // c2 marks the end of making cells. Together with a, e, f and the world markers it splits
        // the tick into the sections used in the log lines below.
        long c2 = Now;
        // a visibility pass in progress goes on every frame, otherwise a full pass every 0.2 s
        if (s_visAt >= 0 || now >= s_farNextVis)
        {
            // The next full pass is scheduled only when a new pass begins. For example, a pass
            // starting at t = 5.0 s sets the next one for 5.2 s, even if this pass needs several
            // frames to finish.
            if (s_visAt < 0) s_farNextVis = now + 0.2f;
            FarVisibility(now);
        }
        RealizeSome();
        long e = Now;
        FarStream(now);
        long f = Now;
        long worldStart = Now;
        if (ZNet.instance.IsServer())
        {
            // The server clears s_worldDone under the lock before FarWorldTick runs.
            lock (s_farLock) s_worldDone.Clear();
            FarWorldTick();
            // Movers are updated only when s_scanList is null and s_scanAt is not negative.
            if (s_scanList == null && s_scanAt >= 0) MoverTick(now);
        }
        // On the server, and on a client without a remote link, both markers stay at worldStart,
        // so the lists and pick sections log as zero.
        long worldDetail = worldStart;
        long worldPick = worldStart;
        if (!ZNet.instance.IsServer() && FarNet.RemoteReady)
        {
            RemoteAreaDrain();
            RemoteTick(now);
            RingTick(now);
            worldDetail = Now;
            // True when the config entry is missing or set to true; only an explicit false skips
            // FarWorldBuild.
            if (Plugin.FarWorldOn?.Value != false)
            {
                // Zeroed first so that the code can tell whether FarWorldBuild recorded a pick
                // end. If it stays 0, the whole build counts as pick time up to Now.
                s_tPickEnd = 0;
                FarWorldBuild();
                worldPick = s_tPickEnd != 0 ? s_tPickEnd : Now;
            }
        }
        long worldBuild = Now;
        SuperTick();
        QuadricIdle(now);
        long e2 = Now;
        double ms = (e2 - s_tickStart) * Clock.TickMs;
        // The slow-frame report appears only for ticks over 4 ms, and at most once per second.
        if (ms > 4 && now >= s_slowNext)
        {
            s_slowNext = now + 1f;
            double q = Clock.TickMs;
            // On a client without a world build, worldPick stays at worldStart. Taking the larger
            // value keeps the pick section from going negative.
            long pickEnd = Math.Max(worldPick, worldDetail);
            Plugin.Log.LogInfo($"far builds: slow frame {ms:0.0} ms (captures {(a - s_tickStart) * q:0.0}, made {(c2 - a) * q:0.0}, visibility and meshes {(e - c2) * q:0.0}, loading {(f - e) * q:0.0}, world {(worldBuild - worldStart) * q:0.0} [lists {(worldDetail - worldStart) * q:0.0}, pick {(pickEnd - worldDetail) * q:0.0}, build {(worldBuild - pickEnd) * q:0.0}], chunks {(e2 - worldBuild) * q:0.0})");
        }
        s_tMake += c2 - a; s_tVis += e - c2; s_tStream += f - e; s_tWater += worldStart - f; s_tWorld += worldBuild - worldStart; s_tSuper += e2 - worldBuild; s_tFrames++;
        // Every SettleSeconds the totals are turned into per-frame averages. For example, 600
        // frames and s_tMake = 6,000,000 ticks at 0.0001 ms per tick log 1.00 ms of make per
        // frame. Math.Max keeps the division safe when no frames were counted.
        if (now >= s_tNext)
        {
            double perFrame = Clock.TickMs / Math.Max(1L, s_tFrames);
            if (s_tFrames > 0 && s_tNext > 0)
                Plugin.Log.LogDebug($"far builds: per frame make {s_tMake * perFrame:0.00} ms ({s_tMade} cells made), visibility {s_tVis * perFrame:0.00}, loading {s_tStream * perFrame:0.00} ({s_tLoads} loads), water {s_tWater * perFrame:0.00}, world {s_tWorld * perFrame:0.00}, chunks {s_tSuper * perFrame:0.00} ({s_tSuperBuilds} built, {s_tSuperRead} from disk); {s_far.Count} cells, {s_supers.Count} chunks");
            s_tNext = now + SettleSeconds;
            // Every counter is zeroed together, so each report covers exactly one interval.
            s_tFrames = s_tMake = s_tVis = s_tStream = s_tWater = s_tWorld = s_tSuper = 0;
            s_tMade = s_tLoads = s_tSuperBuilds = s_tSuperRead = 0;
        }
    }
}
