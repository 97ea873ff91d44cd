/*
 * Drives a mesh-merging system for building pieces, one frame at a time. Tick runs fixed phases
 * under a time budget: arrived copies, build completion, validation, adoption of queued pieces,
 * warm-up, prep and new cell rebuilds. Harmony hooks on WearNTear queue each new piece. They
 * remove or suspend a piece when it is destroyed, changes health stage, or has its renderers
 * registered with MaterialMan. The remaining types carry state for cell builds and for the Unity
 * jobs that lay out, size and copy source mesh data into merged output meshes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace PerfMod {
	internal static partial class MergeRender {

		private partial class Driver : MonoBehaviour {

			/// <summary>
			/// The frame deadline is in clock ticks. While a loading screen is up, a larger loading
			/// budget replaces the frame budget, and s_boost holds the ratio. For example,
			/// FrameBudgetMs 2 and LoadingBudgetMs 10 give a 10 ms budget and s_boost 5. s_refused
			/// from the previous frame becomes this frame's s_reserve and is then cleared. If
			/// PrecompileStep returns false, no later phase runs this frame.
			/// </summary>
			private static void Tick() {
				float now = Time.unscaledTime;
				s_frameStart = Now;
				float budget = FrameBudgetMs;
				s_boost = 1f;
				if(FrameBudgetMs > 0f && LoadingBudgetMs > FrameBudgetMs && LoadingScreenUp()) {
					budget = LoadingBudgetMs;
					s_boost = LoadingBudgetMs / FrameBudgetMs;
				}
				s_frameEnd = s_frameStart + (long)(budget / Clock.TickMs);
				s_didWork = false;
				s_reserve = s_refused && FrameBudgetMs > 0f;
				s_refused = false;
				if(!PrecompileStep()) return;

				long t = Now;
				// Adds the ticks since the previous mark, in milliseconds, to the s_phaseMs slot
				// given, then restarts the timer. The slot numbers do not follow call order.
				void Mark(int phase) {
					long done = Now;
					s_phaseMs[phase] += (done - t) * Clock.TickMs;
					t = done;
				}

				TakeArrivedCopies();
				Mark(7);
				CheckWriteDone();
				FinishBuild();
				Mark(5);
				BuildOneCopy();
				StartCopies();
				Mark(0);
				Validate(now);
				Mark(2);
				// Walks backwards so that RemoveAt does not shift entries not yet visited. An
				// entry is enqueued once its time key has been reached.
				for(int i = s_later.Count - 1; i >= 0; i--) {
					if(s_later[i].Key <= now) {
						Enqueue(s_later[i].Value);
						s_later.RemoveAt(i);
					}
				}
				Adopt();
				Mark(1);
				WarmUpStep();
				Mark(3);
				PrepStep();
				Mark(4);
				Starts(now);
				Mark(6);
			}

			/// <summary>
			/// Both passes share one deadline. The first pass retries suspended pieces whose
			/// ResumeAt has passed. A piece resumes when WhyNotPlain reports nothing; otherwise it
			/// waits one more second. The negated comparison also treats a NaN ResumeAt as due.
			/// </summary>
			private static void Validate(float now) {
				long end = PhaseEnd(100f);
				for(int i = s_suspended.Count - 1; i >= 0 && Left(end); i--) {
					MPiece p = s_suspended[i];
					if(!(p.ResumeAt > now)) {
						if(WhyNotPlain(p) == null) {
							s_suspended.RemoveAt(i);
							Resume(p);
						} else {
							p.ResumeAt = now + 1f;
						}
					}
				}

				// Credit grows so that the whole list is checked about once per ValidateSweepSecs,
				// capped at ValidatePerFrame. Fractions carry over between frames. For example,
				// 600 pieces, a 0.016 s frame and a 10 s sweep add 0.96 per frame, so one piece is
				// checked on most frames.
				s_validateCredit = Mathf.Min(s_validateCredit + s_validateList.Count * Time.unscaledDeltaTime / ValidateSweepSecs, ValidatePerFrame);
				int count = (int)s_validateCredit;
				s_validateCredit -= count;
				for(int k = 0; k < count && s_validateList.Count > 0 && Left(end); k++) {
					// The cursor wraps to the start once it passes the end of the list, which can
					// also happen after the list shrinks.
					if(s_validateIndex >= s_validateList.Count) s_validateIndex = 0;
					MPiece p = s_validateList[s_validateIndex];
					if(p.Suspended) {
						s_validateIndex++;
					} else {
						string why = WhyNotPlain(p);
						if(why == null) {
							s_validateIndex++;
						} else if(why == "property block") {
							Suspend(p, 1f);
							s_validateIndex++;
						} else {
							Remove(p, "validate: " + why, why == "gone" ? -1f : 2f);
						}
					}
				}
			}

			/// <summary>
			/// At most one adoption is in progress at a time. When none is, the next queued
			/// WearNTear is taken, up to AdoptPerFrame per frame, and BeginAdopt creates its
			/// Collecting. Each loop pass advances that Collecting's Steps by one, so one adoption
			/// can span several frames. If BeginAdopt throws, the error is counted and the loop
			/// moves on to the next piece.
			/// </summary>
			private static void Adopt() {
				long end = PhaseEnd(AdoptBudgetMs);
				int begun = 0;
				while(Left(end)) {
					if(s_collecting == null) {
						if(s_queue.Count == 0 || begun >= AdoptPerFrame) break;
						WearNTear w = s_queue.Dequeue();
						s_queued.Remove(w);
						begun++;
						try {
							s_collecting = BeginAdopt(w);
						} catch(Exception e) {
							Count(s_rejects, "error " + e.GetType().Name);
						}
					} else {
						Collecting c = s_collecting;
						long started = Now;
						bool more;
						try {
							// A null W ends the adoption at once. A throwing step ends it as a
							// rejection with no piece, which EndAdopt then receives.
							more = c.W != null && c.Steps.MoveNext();
						} catch(Exception e) {
							more = false;
							c.Piece = null;
							c.Reject = "error " + e.GetType().Name;
						}
						double ms = (Now - started) * Clock.TickMs;
						c.Ms += ms;
						c.StepCount++;
						if(!more) {
							s_collecting = null;
							try {
								EndAdopt(c);
							} catch(Exception e) {
								Count(s_rejects, "error " + e.GetType().Name);
							}
						}
					}
				}
			}

			/// <summary>
			/// Each pass scans every cell for the stale one nearest the main camera, or the world
			/// origin when there is no camera. The cell must have no pending build and must have
			/// been unchanged for RebuildDelay.
			/// </summary>
			private static void Starts(float now) {
				long end = PhaseEnd(RebuildBudgetMs);
				Camera cam = Utils.GetMainCamera();
				Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
				int started = 0;
				while(Now < end && started < MaxStartsPerFrame) {
					Cell best = null;
					float bestDist = float.MaxValue;
					foreach(Cell cell in s_cells.Values) {
						if(cell.Stale && cell.Pending == null && !(now - cell.LastChange < RebuildDelay)) {
							float dist = (cell.Origin - eye).sqrMagnitude;
							if(dist < bestDist) {
								bestDist = dist;
								best = cell;
							}
						}
					}
					if(best == null) break;

					// If a job build cannot start, the frame stops unless warm-up state is 2. In
					// that case the cell is flagged NoJobs, so a later pass can pick it again and
					// rebuild it synchronously.
					if(UseJobs && !best.NoJobs) {
						if(StartBuild(best)) {
							started++;
						} else {
							if(s_warmState != 2) break;
							best.NoJobs = true;
						}
					} else {
						// A synchronous rebuild runs only if its running time estimate fits what
						// remains of the budget. The measured time then updates that estimate.
						if(!Fits(s_estRebuild)) break;
						long t = Now;
						try {
							Rebuild(best);
						} catch(Exception e) {
							Count(s_rejects, "rebuild error " + e.GetType().Name);
							Plugin.Log.LogWarning("MergeRender rebuild failed: " + e);
							// After a failed rebuild, every piece returns to vanilla rendering and
							// the cell objects are destroyed. Stale is cleared so this loop does
							// not pick the cell again straight away.
							foreach(MPiece p in best.Pieces) {
								RestoreVanilla(p);
								p.InMesh = false;
							}
							DestroyCellObjects(best);
							best.Stale = false;
						}
						double ms = (Now - t) * Clock.TickMs;
						s_estRebuild = Est(s_estRebuild, ms);
					}
				}
			}
		}

		private static class Hooks {

			[HarmonyPatch(typeof(WearNTear), "Awake")]
			[HarmonyPostfix]
			private static void Awake(WearNTear __instance) {
				if(Active) Enqueue(__instance);
			}

			[HarmonyPatch(typeof(WearNTear), "OnDestroy")]
			[HarmonyPrefix]
			private static void Destroyed(WearNTear __instance) {
				if(Active && s_pieces.TryGetValue(__instance, out MPiece p))
					Remove(p, "destroyed", -1f);
			}

			// Bit 0 new, bit 1 worn, bit 2 broken
			private static int Stage(WearNTear w) {
				int stage = w.m_new != null && w.m_new.activeSelf ? 1 : 0;
				return stage
					| (w.m_worn != null && w.m_worn.activeSelf ? 2 : 0)
					| (w.m_broken != null && w.m_broken.activeSelf ? 4 : 0);
			}

			[HarmonyPatch(typeof(WearNTear), "SetHealthVisual")]
			[HarmonyPrefix]
			private static void HealthVisualBefore(WearNTear __instance, out int __state) {
				__state = Active ? Stage(__instance) : -1;
			}

			[HarmonyPatch(typeof(WearNTear), "SetHealthVisual")]
			[HarmonyPostfix]
			private static void HealthVisualAfter(WearNTear __instance, int __state) {
				if(__state >= 0 && Active && Stage(__instance) != __state && s_pieces.TryGetValue(__instance, out MPiece p))
					Remove(p, "health stage changed", 0f);
			}

			[HarmonyPatch(typeof(MaterialMan), "RegisterRenderers")]
			[HarmonyPrefix]
			private static void MaterialValues(GameObject gameObject) {
				if(!Active || gameObject == null || s_pieces.Count == 0) return;
				WearNTear owner = gameObject.GetComponentInParent<WearNTear>();
				if(owner != null && s_pieces.TryGetValue(owner, out MPiece p))
					Suspend(p, 1f);
				foreach(WearNTear w in gameObject.GetComponentsInChildren<WearNTear>()) {
					if(w != owner && s_pieces.TryGetValue(w, out MPiece q))
						Suspend(q, 1f);
				}
			}
		}

		/// <summary>
		/// Holds state for one cell build. Its In data, per-chunk info and chunk jobs are filled
		/// step by step, with timing and step counts for statistics.
		/// </summary>
		private class Build {
			public Cell Cell;
			public Mesh.MeshDataArray In;
			public bool HaveIn;
			public float CullRatio;
			public long Started;
			public IEnumerator<bool> Prep;
			public readonly List<ChunkInfo> Info = new();
			public readonly List<ChunkJob> Jobs = new();
			public bool Failed;
			public double PrepMs;
			public int Serial;
			public int Steps;
		}

		private class ChunkJob {
			public Mesh.MeshDataArray Out;
			public NativeArray<PartDesc> Parts;
			public NativeArray<ChunkDesc> Desc;
			public NativeArray<int> Bases;
			public bool OutGone;
			public JobHandle Handle;
		}

		private class ChunkInfo {
			public GroupKey Key;
			public Material Mat;
			public MeshRenderer Src;
			public readonly List<KeyValuePair<MPiece, Part>> Parts = new();
			public long Expected;
		}

		private class MeshInfo {
			public int[] SubVerts;
			public long[] SubIndices;
			public bool Normal, Tangent, Color;
			public int[] Uv = new int[4];
		}

		private class Finishing {
			public Build Build;
			public Mesh[] Made;
			public Group[] Groups;
			public readonly List<Renderer> Renderers = new();
			public GameObject Go;
			public int Applied, Next;
		}

		private struct Tinted {
			public Material[] Orig;
			public Material[] Applied;
			public int Key;
		}

		internal enum VizMode {
			Off,
			Pieces,
			Cells,
			Far,
			Lod,
			Foliage,
		}

		internal enum FarPreset {
			Auto,
			Low,
			Medium,
			High,
		}

		internal enum FarSimplifier {
			Cluster,
			Quadric,
		}

		internal enum IndexWrites {
			Full,
			Partial,
			Rebuild,
		}

		private struct ChunkDesc {
			public bool Normal, Tangent, Color;
			public int Uv0, Uv1, Uv2, Uv3;
		}

		private struct PartDesc {
			public int Mesh;
			public int Sub;
			public int Chunk;
			public Matrix4x4 M;
		}

		private struct Part {
			public Mesh Mesh;
			public int Sub;
			public Matrix4x4 M;
			public GroupKey Key;
			public Material Mat;
			public MeshRenderer Src;
		}

		private struct DiskCell {
			public string Path;
			public Vector3 Origin;
			public bool Foliage;
			public float Cluster;
		}

		/// <summary>
		/// Both fields share offset 0, so a float's raw bit pattern can be read or written as a
		/// uint with no numeric conversion.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct FloatBits {
			[FieldOffset(0)]
			public float Value;
			[FieldOffset(0)]
			public uint Bits;
		}

		private struct FarPiece {
			public FarTemplate T;
			public Vector3 Pos;
			public Quaternion Rot;
			public Vector3 Scale;
			public float Snow;
		}

		/// <summary>
		/// Fields follow the Windows MEMORYSTATUSEX layout in order and size.
		/// </summary>
		private struct MemoryStatusEx {
			public uint Length;
			public uint MemoryLoad;
			public ulong TotalPhys;
			public ulong AvailPhys;
			public ulong TotalPageFile;
			public ulong AvailPageFile;
			public ulong TotalVirtual;
			public ulong AvailVirtual;
			public ulong AvailExtendedVirtual;
		}

		private struct Range {
			public Group G;
			public int Start, Count;
		}

		private struct BuildJob : IJob {
			[ReadOnly]
			public Mesh.MeshDataArray In;
			public Mesh.MeshDataArray Out;
			[ReadOnly]
			public NativeArray<PartDesc> Parts;
			[ReadOnly]
			public NativeArray<ChunkDesc> Chunks;

			/// <summary>
			/// Each chunk is caught separately, so one failing chunk does not stop the rest. The
			/// message names the chunk's source meshes.
			/// </summary>
			public void Execute() {
				for(int c = 0; c < Chunks.Length; c++) {
				  try {
					BuildChunk(c);
				  } catch(Exception e) {
					s_jobErrors.Enqueue($"chunk {c} ({Describe(c)}): {e.GetType().Name}: {e.Message} at {e.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}");
				  }
				}
			}

			internal static Matrix4x4 InverseTransposeOf(Matrix4x4 m) { return InverseTranspose3x3(m); }

			/// <summary>
			/// Scales the cofactor matrix of the upper-left 3x3 by 1/det, which gives its inverse
			/// transpose, the matrix used to transform normals. Translation is dropped. A singular
			/// matrix yields a zero 3x3 instead of throwing. For example, a uniform scale of 2
			/// gives det 8 and c00 4, so r.m00 is 0.5.
			/// </summary>
			private static Matrix4x4 InverseTranspose3x3(Matrix4x4 m) {
				float m00 = m.m00, m01 = m.m01, m02 = m.m02,
					  m10 = m.m10, m11 = m.m11, m12 = m.m12,
					  m20 = m.m20, m21 = m.m21, m22 = m.m22;
				float c00 =   m11 * m22 - m12 * m21;
				float c01 = -(m10 * m22 - m12 * m20);
				float c02 =   m10 * m21 - m11 * m20;
				float det = m00 * c00 + m01 * c01 + m02 * c02;
				float t = det != 0 ? 1 / det : 0;
				Matrix4x4 r = Matrix4x4.identity;
				r.m00 = c00 * t; r.m01 =  c01 * t; r.m02 =  c02 * t;
				r.m10 = -(m01 * m22 - m02 * m21) * t; r.m11 = (m00 * m22 - m02 * m20) * t; r.m12 = -(m00 * m21 - m01 * m20) * t;
				r.m20 = ( m01 * m12 - m02 * m11) * t; r.m21 = -(m00 * m12 - m02 * m10) * t; r.m22 = ( m00 * m11 - m01 * m10) * t;
				return r;
			}

			private string Describe(int ch) {
				StringBuilder sb = new();
				for(int i = 0; i < Parts.Length; i++)
					if(Parts[i].Chunk == ch) {
						Mesh.MeshData m = In[Parts[i].Mesh];
						sb.Append($"[mesh {Parts[i].Mesh} sub {Parts[i].Sub}/{m.subMeshCount} verts {m.vertexCount} streams {m.vertexBufferCount} index {m.indexFormat} attrs ");
						// Loops over the 14 values of Unity's VertexAttribute enum. Output stops
						// after roughly 600 characters.
						for(int a = 0; a < 14; a++)
							if(m.HasVertexAttribute((VertexAttribute)a)) sb.Append($"{(VertexAttribute)a}:{m.GetVertexAttributeFormat((VertexAttribute)a)}x{m.GetVertexAttributeDimension((VertexAttribute)a)}@{m.GetVertexAttributeStream((VertexAttribute)a)} ");
						sb.Append("] ");
						if(sb.Length > 600) break;
					}
				return sb.ToString();
			}

			private void BuildChunk(int ch) {
				// The Temp buffer is cleared and sized for two entries per part plus two. Layout
				// must fill it before Params sizes the output and Copy writes into it.
				var bases = new NativeArray<int>(Parts.Length * 2 + 2, Allocator.Temp, NativeArrayOptions.ClearMemory);
				Layout(In, Parts, bases, 0, Parts.Length);

				Params(Out, Chunks[0], bases, Parts.Length);
				Copy(In, Out, Parts, Chunks[0], bases, 0, Parts.Length);
			}
		}

		/// <summary>
		/// Layout, Params and Copy run here as separate jobs, so part ranges can be split across
		/// jobs. They share Bases, so Params must follow every Layout range and Copy must follow
		/// Params.
		/// </summary>
		private struct LayoutJob : IJob {
			[ReadOnly]
			public Mesh.MeshDataArray In;
			[ReadOnly]
			public NativeArray<PartDesc> Parts;
			public NativeArray<int> Bases;
			public int From, To;

			public void Execute() { try { Layout(In, Parts, Bases, From, To); } catch(Exception e) { s_jobErrors.Enqueue($"layout {From}-{To}: {e.GetType().Name}: {e.Message}"); } }
		}

		private struct ParamsJob : IJob {
			public Mesh.MeshDataArray Out;
			[ReadOnly]
			public NativeArray<ChunkDesc> Chunks;
			[ReadOnly]
			public NativeArray<int> Bases;
			public int Count;

			public void Execute() { try { Params(Out, Chunks[0], Bases, Count); } catch(Exception e) { s_jobErrors.Enqueue($"params: {e.GetType().Name}: {e.Message}"); } }
		}

		private struct CopyJob : IJob {
			[ReadOnly]
			public Mesh.MeshDataArray In;
			public Mesh.MeshDataArray Out;
			[ReadOnly]
			public NativeArray<PartDesc> Parts;
			[ReadOnly]
			public NativeArray<ChunkDesc> Chunks;
			[ReadOnly]
			public NativeArray<int> Bases;
			public int From, To;

			public void Execute() { try { Copy(In, Out, Parts, Chunks[0], Bases, From, To); } catch(Exception e) { s_jobErrors.Enqueue($"copy {From}-{To}: {e.GetType().Name}: {e.Message}"); } }
		}
	}
}
