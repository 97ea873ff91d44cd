using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PerfMod {
	internal static partial class MergeRender {

		// A piece already merged, or gone before its turn, starts no collection.
		private static Collecting BeginAdopt(WearNTear w) {
			if(w == null || s_pieces.ContainsKey(w)) return null;
			Collecting c = new Collecting { W = w };
			c.Steps = Collect(c);
			return c;
		}

		// The steps of one adoption. The s_b* scratch lists are shared, which holds because only
		// one collection runs at a time (s_collecting). The steps end with a Reject, or with Piece
		// holding everything the validation, the builds and the restore read later.
		private static IEnumerator<bool> Collect(Collecting c) {
			WearNTear w = c.W;
			Transform root = w.transform;
			c.Stage = "checks";
			ZNetView nview = w.GetComponent<ZNetView>();
			ZDO zdo = nview != null ? nview.GetZDO() : null;
			// A piece with no network object is a placement ghost or a prefab, never a built piece.
			if(zdo == null) { c.Reject = "no network object"; yield break; }
			if(!w.gameObject.activeInHierarchy) { c.Reject = "inactive"; yield break; }
			// A piece standing on a body (a ship, a cart) moves with it: its cell hangs under the
			// body and its pose is kept relative to it.
			Rigidbody body = root.parent != null ? root.parent.GetComponentInParent<Rigidbody>() : null;
			MPiece p = new MPiece { W = w, Anchor = body != null ? body.transform : null, Anchored = body != null };

			// The objects the piece's own scripts switch on and off are left to the game.
			s_bExcluded.Clear();
			w.GetComponentsInChildren(true, s_bScripts);
			foreach(MonoBehaviour s in s_bScripts) {
				if(s == null) continue;
				FieldInfo[] fields = SwitchedFields(s.GetType());
				if(fields == null) continue;
				foreach(FieldInfo f in fields) {
					object v = f.GetValue(s);
					if(v is GameObject go && go != null) s_bExcluded.Add(go.transform);
					else if(v is Component co && co != null) s_bExcluded.Add(co.transform);
				}
			}
			s_bExcludedSet.Clear();
			foreach(Transform t in s_bExcluded) s_bExcludedSet.Add(t);
			c.Excluded = s_bExcluded;

			// The verdict on the components is the same for every instance of a prefab with the
			// same components, so it is worked out once.
			w.GetComponentsInChildren(true, s_bComps);
			c.Key = (zdo.GetPrefab(), s_bComps.Count, p.Anchored);
			if(!s_prefabRejects.TryGetValue(c.Key, out string why)) {
				w.GetComponentsInChildren(true, s_bRigid);
				foreach(Rigidbody b in s_bRigid)
					if(why == null && !Under(b.transform, root, s_bExcludedSet)) why = "moves";
				w.GetComponentsInChildren(true, s_bAnims);
				foreach(Animator a in s_bAnims)
					if(why == null && !Under(a.transform, root, s_bExcludedSet)) why = "animated";
				foreach(MonoBehaviour s in s_bScripts)
					if(why == null && s != null && !Allowed(s.GetType()) && !Under(s.transform, root, s_bExcludedSet)) why = "component " + s.GetType().Name;
				s_prefabRejects[c.Key] = why;
			}
			if(why != null) { c.Reject = why; yield break; }
			yield return true;

			c.Stage = "renderers";
			// Bit n of a renderer's mask says it is in level n of one of the piece's LOD groups.
			// Level 0 is merged; a renderer only in coarser levels is switched off with the piece,
			// so the merged mesh stands for every level until the piece would be culled.
			s_bLodMask.Clear();
			float cull = float.MaxValue;
			w.GetComponentsInChildren(true, s_bLods);
			foreach(LODGroup lg in s_bLods) {
				if(Under(lg.transform, root, s_bExcludedSet)) continue;
				LOD[] lods = lg.GetLODs();
				for(int li = 0; li < lods.Length && li < 64; li++)
					foreach(Renderer r in lods[li].renderers)
						if(r != null) { s_bLodMask.TryGetValue(r, out ulong m); s_bLodMask[r] = m | 1UL << li; }
				// The piece's cull height, turned into the height that culls at the same distance
				// a group of the cell's size (AddCellLod).
				Vector3 ls = lg.transform.lossyScale;
				float size = lg.size * Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z));
				if(lods.Length > 0 && size > 0f) cull = Mathf.Min(cull, lods[lods.Length - 1].screenRelativeTransitionHeight * CellSize / size);
			}
			// Snow overlays and the dripping water are switched by the weather: left to the game.
			s_bSkip.Clear();
			if(w.m_snow != null) s_bSkip.Add(w.m_snow);
			if(w.m_snowWorn != null) s_bSkip.Add(w.m_snowWorn);
			if(w.m_snowBroken != null) s_bSkip.Add(w.m_snowBroken);
			if(w.m_wet != null) { w.m_wet.GetComponentsInChildren(true, s_bWet); foreach(Renderer r in s_bWet) s_bSkip.Add(r); }
			// Only what is drawn now: the inactive health states come back through SetHealthVisual.
			w.GetComponentsInChildren(false, s_bRenderers);
			Matrix4x4 toAnchor = p.Anchored ? p.Anchor.worldToLocalMatrix : Matrix4x4.identity;
			var merged = new List<(int at, Material[] mats)>();
			bool uncull = false;
			foreach(MeshRenderer r in s_bRenderers) {
				if(r == null || !r.enabled || s_bSkip.Contains(r) || Under(r.transform, root, s_bExcludedSet)) continue;
				// A piece inside this one keeps its own renderers.
				if(r.GetComponentInParent<WearNTear>() != w) continue;
				MeshFilter mf = r.GetComponent<MeshFilter>();
				Mesh mesh = mf != null ? mf.sharedMesh : null;
				if(mesh == null) continue;
				s_bLodMask.TryGetValue(r, out ulong mask);
				bool merge = mask == 0 || (mask & 1UL) != 0;
				Material[] mats = null;
				if(merge) {
					// Opaque materials only, one for each submesh; anything else stays drawn by the
					// game.
					mats = r.sharedMaterials;
					if(mats.Length != mesh.subMeshCount) continue;
					bool opaque = true;
					foreach(Material mat in mats)
						if(mat == null || mat.renderQueue >= 2500) { opaque = false; break; }
					if(!opaque) continue;
				}
				if(FarLandsLink.BuildingHidden(r)) { c.Reject = WaitingForVisibility; yield break; }
				if(merge) { merged.Add((p.Taken.Count, mats)); uncull |= mask == 0; }
				p.Taken.Add(r);
				p.TakenT.Add(r.transform);
				p.TakenGo.Add(r.gameObject);
				p.Mats.Add(r.sharedMaterial);
				p.Filters.Add(mf);
				p.Meshes.Add(mesh);
				p.LocalPose.Add(toAnchor * r.localToWorldMatrix);
			}
			if(merged.Count == 0) { c.Reject = "nothing to merge"; yield break; }
			// A merged renderer outside every LOD group is never culled, nor is its cell.
			p.CullRatio = uncull || cull == float.MaxValue ? 0f : cull;
			yield return true;

			c.Stage = "meshes";
			// An unreadable mesh is merged from its readable copy; all missing copies are asked for
			// at once and the piece comes back when they may be there.
			foreach(var (i, _) in merged) {
				Mesh m = p.Meshes[i];
				if(m.isReadable) continue;
				if(!s_readable.TryGetValue(m, out Mesh copy)) { RequestCopy(m); c.Reject = WaitingForCopy; }
				else if(copy == null) { c.Reject = "no readable copy"; yield break; }
			}
			if(c.Reject != null) yield break;
			int n = 0;
			foreach(var (i, mats) in merged) {
				Renderer r = p.Taken[i];
				if(r == null) { c.Reject = "renderer gone"; yield break; }
				Mesh m = p.Meshes[i].isReadable ? p.Meshes[i] : s_readable[p.Meshes[i]];
				Prime(m);
				// Parts with the same material and the same renderer settings share a group, which
				// takes those settings from its first part's renderer.
				int flags = (int)r.shadowCastingMode | (r.receiveShadows ? 8 : 0) | (int)r.lightProbeUsage << 4
					| (int)r.reflectionProbeUsage << 8 | (int)r.motionVectorGenerationMode << 12 | (r.allowOcclusionWhenDynamic ? 1 << 16 : 0);
				Matrix4x4 pose = p.Anchored ? p.LocalPose[i] : r.localToWorldMatrix;
				for(int s = 0; s < mats.Length; s++)
					p.Parts.Add(new Part { Mesh = m, Sub = s, M = pose, Mat = mats[s], Src = (MeshRenderer)r,
						Key = new GroupKey { Mat = mats[s].GetInstanceID(), Layer = r.gameObject.layer, Flags = flags, RLayers = r.renderingLayerMask } });
				if(++n % 8 == 0) yield return true;
			}
			// The validation reads a move as a change since this point.
			foreach(Transform t in p.TakenT) if(t != null) t.hasChanged = false;
			c.Stage = "done";
			c.Piece = p;
		}

		// A collected piece joins its cell, which is rebuilt once it settles. A piece waiting for
		// something is tried again later; other refusals are only counted.
		private static void EndAdopt(Collecting c) {
			WearNTear w = c.W;
			if(w == null || s_pieces.ContainsKey(w)) return;
			MPiece p = c.Piece;
			if(p == null || c.Reject != null) {
				string why = c.Reject ?? "nothing to merge";
				Count(s_rejects, why);
				float again = why == WaitingForCopy ? 1f : why == WaitingForVisibility ? 2f : why == "inactive" ? 5f : -1f;
				if(again >= 0f) s_later.Add(new KeyValuePair<float, WearNTear>(Time.unscaledTime + again, w));
				return;
			}
			// The pieces on one body share a cell keyed by the body, at its origin; bit 62 keeps
			// those keys apart from the ground cells.
			long id = p.Anchored ? 1L << 62 | (uint)p.Anchor.GetInstanceID() : CellOf(w.transform.position);
			if(!s_cells.TryGetValue(id, out Cell cell))
				s_cells[id] = cell = new Cell { Id = id, Origin = p.Anchored ? Vector3.zero : OriginOf(id, false), Anchor = p.Anchor, Anchored = p.Anchored };
			p.Cell = cell;
			cell.Pieces.Add(p);
			cell.Stale = true;
			cell.LastChange = Time.unscaledTime;
			s_pieces[w] = p;
			s_validateList.Add(p);
		}

		// The cell holding a point: floor(x / CellSize) in the high 32 bits, floor(z / CellSize)
		// as uint in the low ones, so a negative z does not spill into x. OriginOf undoes it.
		private static long CellOf(Vector3 p) {
			return (long)Mathf.FloorToInt(p.x / CellSize) << 32 | (uint)Mathf.FloorToInt(p.z / CellSize);
		}

		// The merged vertices are relative to the cell's origin, so the cell object sits there,
		// under its body or under the root of all merged cells.
		private static void PlaceCell(Cell c, GameObject go) {
			Transform parent;
			if(c.Anchored && c.Anchor != null) {
				parent = c.Anchor;
			} else {
				if(s_root == null) {
					s_root = new GameObject("merged builds");
					UnityEngine.Object.DontDestroyOnLoad(s_root);
				}
				parent = s_root.transform;
			}
			go.transform.SetParent(parent, false);
			go.transform.localPosition = c.Origin;
			go.transform.localRotation = Quaternion.identity;
			go.transform.localScale = Vector3.one;
		}

		// One LOD over the cell's merged renderers. Its size is the cell size, which the pieces'
		// cull ratios are scaled to, and it is measured from the middle of the cell's pieces.
		private static void AddCellLod(Cell c, List<Renderer> renderers, float cullRatio) {
			LODGroup lg = c.Go.AddComponent<LODGroup>();
			Vector3 sum = Vector3.zero;
			int n = 0;
			foreach(MPiece p in c.Pieces)
				if(p.W != null) { sum += p.W.transform.position; n++; }
			lg.localReferencePoint = n > 0 ? c.Go.transform.InverseTransformPoint(sum / n) : new Vector3(CellSize * 0.5f, 0f, CellSize * 0.5f);
			lg.size = CellSize;
			lg.SetLODs(new[] { new LOD(Mathf.Clamp01(cullRatio), renderers.ToArray()) });
		}

		private static void DestroyCellObjects(Cell c) {
			foreach(Group g in c.Groups)
				if(g.Mesh != null) UnityEngine.Object.Destroy(g.Mesh);
			c.Groups.Clear();
			if(c.Go != null) UnityEngine.Object.Destroy(c.Go);
			c.Go = null;
		}

		// Builds in flight hold the cells' meshes and native data, so they go first.
		private static void DestroyCells() {
			CancelBuilds();
			foreach(Cell c in s_cells.Values) DestroyCellObjects(c);
			s_cells.Clear();
		}

		// The first use of each generic the builds need is compiled here, two actions a frame,
		// before anything else runs.
		private static bool PrecompileStep() {
			if(s_toCompile == null) s_toCompile = WarmGenerics().ToList();
			for(int n = 0; n < 2 && s_compiled < s_toCompile.Count; n++) {
				try {
					s_toCompile[s_compiled++]();
				} catch(Exception e) {
					Plugin.Log.LogWarning("MergeRender warm-up: " + e.Message);
				}
			}
			return s_compiled >= s_toCompile.Count;
		}
	}
}
