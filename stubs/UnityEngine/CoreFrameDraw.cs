// Stand-in for the Unity engine: what a frame would draw, and the graphics card's time for it,
// which the next frame's present step (WaitForLastPresentationAndUpdateTime) waits out.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Engine
    {
        // The card's time per draw call and per triangle (a plain mid-range figure).
        const double GpuMsPerDraw = 0.01, GpuMsPerTriangle = 0.000001;
        static double s_gpuDone;
        internal static long s_draws, s_setPass, s_triangles;

        // At the end of the frame: a draw call per sub-mesh of every visible renderer, a SetPass
        // call per distinct material, and the card busy with them from now on.
        static void Draw()
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            long draws = 0, tris = 0;
            var mats = new HashSet<Material>();
            foreach (GameObject g in s_objects)
            {
                if (!g.activeInHierarchy) continue;
                foreach (Component c in g.m_components)
                {
                    if (c is not Renderer r || !r || !r.isVisible) continue;
                    Mesh m = r.LocalMesh;
                    draws += m.subMeshCount;
                    for (int i = 0; i < m.subMeshCount; i++) tris += m.GetIndexCount(i) / 3;
                    foreach (Material mat in r.sharedMaterials) if (mat != null) mats.Add(mat);
                }
            }
            s_draws = draws; s_setPass = mats.Count; s_triangles = tris;
            s_gpuDone = System.Math.Max(Now, s_gpuDone) + (draws * GpuMsPerDraw + tris * GpuMsPerTriangle) / 1000.0;
        }

        // The present step: waits until the card has finished the last frame.
        static void WaitForGpu() => WaitUntil(s_gpuDone);
    }
}
