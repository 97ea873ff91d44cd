using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace PerfMod {
	internal static partial class MergeRender {

		// A mesh the game keeps on the GPU only is read back from there and rebuilt as a readable
		// copy: asked for once, read back a few at a time, built one a frame. s_readable then holds
		// the copy, or null when none could be made.
		private static void RequestCopy(Mesh m) {
			if(m == null || s_readable.ContainsKey(m) || !s_copyQueued.Add(m)) return;
			s_copyQueue.Enqueue(m);
		}

		// At most MaxInFlight meshes are between their readback and their copy. Each reads back
		// its vertex streams and, last, its index buffer.
		private static void StartCopies() {
			while(s_pending.Count < MaxInFlight && s_copyQueue.Count > 0) {
				Mesh m = s_copyQueue.Dequeue();
				// A mesh destroyed while it waited needs no copy.
				if(m == null) { s_copyQueued.Remove(m); continue; }
				var pc = new PendingCopy { Src = m, Started = Now };
				try {
					int n = m.vertexBufferCount;
					pc.Buffers = new GraphicsBuffer[n + 1];
					pc.Requests = new AsyncGPUReadbackRequest[n + 1];
					for(int i = 0; i <= n; i++) {
						pc.Buffers[i] = i < n ? m.GetVertexBuffer(i) : m.GetIndexBuffer();
						pc.Requests[i] = AsyncGPUReadback.Request(pc.Buffers[i]);
					}
				} catch(Exception e) {
					pc.Failed = true;
					if(s_copyFails == 0) Plugin.Log.LogInfo("MergeRender: readable copy of " + m.name + " not possible: " + e.Message);
				}
				s_pending.Add(pc);
			}
		}

		// Readbacks that have all come back give up their bytes and their buffers. A copy is taken
		// when Buffers is null.
		private static void TakeArrivedCopies() {
			foreach(PendingCopy pc in s_pending) {
				if(pc.Buffers == null) continue;
				if(!pc.Failed) {
					bool done = true;
					foreach(AsyncGPUReadbackRequest r in pc.Requests) done &= r.done;
					if(!done) continue;
					try {
						int n = pc.Requests.Length - 1;
						pc.Streams = new byte[n][];
						for(int i = 0; i <= n && !pc.Failed; i++) {
							if(pc.Requests[i].hasError) pc.Failed = true;
							else if(i < n) pc.Streams[i] = pc.Requests[i].GetData<byte>().ToArray();
							else pc.Index = pc.Requests[i].GetData<byte>().ToArray();
						}
					} catch(Exception) {
						pc.Failed = true;
					}
					double ms = (Now - pc.Started) * Clock.TickMs;
					s_copyMs += ms;
					s_copyMaxMs = Math.Max(s_copyMaxMs, ms);
				}
				foreach(GraphicsBuffer b in pc.Buffers) if(b != null) b.Dispose();
				pc.Buffers = null;
			}
		}

		// One readable mesh a frame from the bytes that came back: the same vertex layout, index
		// format, submeshes and bounds as the original.
		private static void BuildOneCopy() {
			PendingCopy pc = null;
			foreach(PendingCopy x in s_pending) if(x.Buffers == null) { pc = x; break; }
			if(pc == null || !Fits(s_estCopyBuild)) return;
			s_pending.Remove(pc);
			s_copyQueued.Remove(pc.Src);
			Mesh m = pc.Src;
			if(m == null) return;
			long t0 = Now;
			Mesh copy = null;
			if(!pc.Failed) {
				try {
					const MeshUpdateFlags fl = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds
						| MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds;
					copy = new Mesh { name = m.name + " (readable)" };
					copy.SetVertexBufferParams(m.vertexCount, m.GetVertexAttributes());
					for(int s = 0; s < pc.Streams.Length; s++) copy.SetVertexBufferData(pc.Streams[s], 0, 0, pc.Streams[s].Length, s, fl);
					if(m.indexFormat == IndexFormat.UInt32) {
						var ix = new uint[pc.Index.Length / 4];
						Buffer.BlockCopy(pc.Index, 0, ix, 0, ix.Length * 4);
						copy.SetIndexBufferParams(ix.Length, IndexFormat.UInt32);
						copy.SetIndexBufferData(ix, 0, 0, ix.Length, fl);
					} else {
						var ix = new ushort[pc.Index.Length / 2];
						Buffer.BlockCopy(pc.Index, 0, ix, 0, ix.Length * 2);
						copy.SetIndexBufferParams(ix.Length, IndexFormat.UInt16);
						copy.SetIndexBufferData(ix, 0, 0, ix.Length, fl);
					}
					copy.subMeshCount = m.subMeshCount;
					for(int s = 0; s < m.subMeshCount; s++) copy.SetSubMesh(s, m.GetSubMesh(s), fl);
					copy.bounds = m.bounds;
					s_copies++;
				} catch(Exception e) {
					if(copy != null) UnityEngine.Object.Destroy(copy);
					copy = null;
					Plugin.Log.LogWarning("MergeRender: readable copy of " + m.name + " failed: " + e.Message);
				}
			}
			if(copy == null) s_copyFails++;
			s_readable[m] = copy;
			double ms = (Now - t0) * Clock.TickMs;
			s_copyBuildMaxMs = Math.Max(s_copyBuildMaxMs, ms);
			s_estCopyBuild = Est(s_estCopyBuild, ms);
		}
	}
}
