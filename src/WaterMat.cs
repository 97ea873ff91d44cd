using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
namespace PerfMod
{
    // WaterVolume.UpdateMaterials pushes the global s_waterTime into the water
    // surface material. The getter of Renderer.material instantiates a
    // per-renderer copy on first access; here that copy is cached per
    // WaterVolume for 1 s and only the _WaterTime float is written.
    internal static class WaterMat
    {
        private static readonly int WaterTime = Shader.PropertyToID("_WaterTime");
        private static readonly AccessTools.FieldRef<float> SWaterTime =
            AccessTools.StaticFieldRefAccess<float>(AccessTools.Field(typeof(WaterVolume), "s_waterTime"));
        private static readonly Dictionary<WaterVolume, (Material m, float until)> Cache =
            new Dictionary<WaterVolume, (Material, float)>();
        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(WaterVolume), "UpdateMaterials"),
                prefix: new HarmonyMethod(typeof(WaterMat), nameof(Prefix)));
            h.Patch(AccessTools.Method(typeof(WaterVolume), "OnDestroy"),
                postfix: new HarmonyMethod(typeof(WaterMat), nameof(Forget)));
        }
        // Writes _WaterTime into the cached per-renderer copy. The copy is
        // refetched when missing, destroyed or older than 1 s; without a
        // surface or material the vanilla method runs instead.
        private static bool Prefix(WaterVolume __instance)
        {
            if (!Plugin.WaterMatOn.Value) return true;
            MeshRenderer w = __instance.m_waterSurface;
            if (w == null) return true;
            float now = Time.time;
            // A destroyed material compares equal to null under Unity's overloaded operator, so it
            // is refetched rather than written to.
            if (!Cache.TryGetValue(__instance, out var e) || e.m == null || now >= e.until)
            {
                // The material getter hands back the renderer's own copy, creating it only when
                // none exists, so refetching each second reuses it.
                Material m = w.material;
                if (m == null) return true;
                // With now at 12.4 s the copy is reused until 13.4 s.
                e = (m, now + 1f);
                Cache[__instance] = e;
            }
            e.m.SetFloat(WaterTime, SWaterTime());
            // Skips the vanilla method, whose material access is replaced by the cached copy.
            return false;
        }
        /// <summary>
        /// Removes the entry so the dictionary drops its reference to the destroyed volume.
        /// </summary>
        private static void Forget(WaterVolume __instance) => Cache.Remove(__instance);
    }
}
