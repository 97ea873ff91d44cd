using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PerfMod {
	internal static partial class MergeRender {

		internal static int PieceCount => s_pieces.Count;
		internal static int CellCount => s_cells.Count;

		// Nothing left to do: no piece waiting or being collected, no build, copy or stale cell.
		internal static bool Settled => s_queue.Count == 0 && s_collecting == null && s_builds.Count == 0 && s_finishing == null
			&& s_copyQueue.Count == 0 && s_pending.Count == 0 && !s_cells.Values.Any(c => c.Stale);

		// The hooks, and the behaviour that runs the merging every frame.
		internal static void Patch(Harmony h) {
			h.CreateClassProcessor(typeof(Hooks)).Patch();
			h.CreateClassProcessor(typeof(FoliageHooks)).Patch();
			s_tmpBlock = new MaterialPropertyBlock();
			GameObject go = new GameObject("merged builds driver");
			UnityEngine.Object.DontDestroyOnLoad(go);
			go.AddComponent<Driver>();
		}

		// On, every piece already in the world is queued; off, the game draws its pieces again.
		internal static void SetActive(bool on) {
			Active = on;
			if(on) {
				QueueAll();
			} else {
				DropPieces();
				FarReset();
			}
		}

		// Cells are keyed at the current CellSize, so every piece is adopted again.
		internal static void RebuildAll() {
			if(!Active) return;
			DropPieces();
			QueueAll();
		}

		// True pauses the merging and lets the game draw the pieces; false puts the cells back.
		internal static void ShowVanilla(bool on) {
			Paused = on;
			foreach(Cell c in s_cells.Values)
				if(c.Go != null) c.Go.SetActive(!on);
			foreach(MPiece p in s_pieces.Values) {
				if(on) RestoreVanilla(p);
				else if(p.InMesh && !p.Suspended)
					foreach(Renderer r in p.Taken) if(r != null) r.forceRenderingOff = true;
			}
		}

		private static void Enqueue(WearNTear w) {
			if(w != null && s_queued.Add(w)) s_queue.Enqueue(w);
		}

		private static void QueueAll() {
			foreach(WearNTear w in AllPieces()) Enqueue(w);
		}

		// Every piece back to its own renderers and forgotten, and the cells destroyed.
		private static void DropPieces() {
			foreach(MPiece p in s_pieces.Values) RestoreVanilla(p);
			s_collecting = null;
			DestroyCells();
			s_pieces.Clear();
			s_queue.Clear();
			s_queued.Clear();
			s_later.Clear();
			s_suspended.Clear();
			s_validateList.Clear();
		}

		// Adds one to a tally.
		private static void Count(Dictionary<string, int> d, string key) {
			d.TryGetValue(key, out int n);
			d[key] = n + 1;
		}
	}
}
