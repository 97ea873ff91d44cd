/*
 * Replaces the game's per-volume float update with a Harmony prefix that sums the same wave
 * components itself and sets each floating object's liquid level, then skips the original method.
 * Private fields and statics of WaterVolume are reached through field references. The wind's
 * direction and tangent are cached and recomputed only when the global wind vectors change. Slots
 * one to nine of the game's wave direction tables are copied on each call, while slot zero comes
 * from the cached wind and is written back to those tables once a wave is computed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PerfMod {

    /// <summary>
    /// WaterVolume.UpdateFloaters works out the wave height for every floating object in a volume.
    /// The same ten-component wave is summed here directly, with the wind directions worked out only
    /// when the wind changes, and each object's liquid level is set from it.
    /// </summary>
    internal static class Floaters {
        private static readonly AccessTools.FieldRef<WaterVolume, List<IWaterInteractable>> InWater =
            AccessTools.FieldRefAccess<WaterVolume, List<IWaterInteractable>>("m_inWater");
        private static readonly AccessTools.FieldRef<WaterVolume, Collider> VCollider =
            AccessTools.FieldRefAccess<WaterVolume, Collider>("m_collider");
        private static readonly AccessTools.FieldRef<WaterVolume, float> OneDepth =
            AccessTools.FieldRefAccess<WaterVolume, float>("m_oneDepth");
        private static readonly AccessTools.FieldRef<WaterVolume, float[]> NormDepth =
            AccessTools.FieldRefAccess<WaterVolume, float[]>("m_normalizedDepth");
        private static readonly AccessTools.FieldRef<float> DayTime =
            AccessTools.StaticFieldRefAccess<float>(AccessTools.Field(typeof(WaterVolume), "s_wrappedDayTimeSeconds"));
        private static readonly AccessTools.FieldRef<Vector4> Wind1 =
            AccessTools.StaticFieldRefAccess<Vector4>(AccessTools.Field(typeof(WaterVolume), "s_globalWind1"));
        private static readonly AccessTools.FieldRef<Vector4> Wind2 =
            AccessTools.StaticFieldRefAccess<Vector4>(AccessTools.Field(typeof(WaterVolume), "s_globalWind2"));
        private static readonly AccessTools.FieldRef<float> WindAlpha =
            AccessTools.StaticFieldRefAccess<float>(AccessTools.Field(typeof(WaterVolume), "s_globalWindAlpha"));
        private static readonly AccessTools.FieldRef<Vector2[]> Directions =
            AccessTools.StaticFieldRefAccess<Vector2[]>(AccessTools.Field(typeof(WaterVolume), "s_createWaveDirections"));
        private static readonly AccessTools.FieldRef<Vector2[]> Tangents =
            AccessTools.StaticFieldRefAccess<Vector2[]>(AccessTools.Field(typeof(WaterVolume), "s_createWaveTangents"));

        /// <summary>
        /// Indices of dead entries, collected in ascending order during the pass and reused across
        /// calls so no list is allocated per update.
        /// </summary>
        private static readonly List<int> s_remove = new List<int>();
        /// <summary>
        /// Copies of the game's direction and tangent tables; slot zero is never read here, since
        /// the first component uses the wind's own direction instead.
        /// </summary>
        private static readonly Vector2[] s_dir = new Vector2[10];
        private static readonly Vector2[] s_tan = new Vector2[10];
        /// <summary>
        /// A NaN x marks the cache as empty, so the first call always computes the wind directions
        /// whatever the wind holds.
        /// </summary>
        private static Vector4 s_w1 = new Vector4(float.NaN, 0f, 0f, 0f);
        private static Vector4 s_w2 = new Vector4(float.NaN, 0f, 0f, 0f);
        private static Vector2 s_dir1, s_tan1, s_dir2, s_tan2;

        /// <summary>
        /// When set, each computed level is compared exactly with GetWaterSurface at the same
        /// point, and Checked, Mismatched and MaxDiff accumulate the results.
        /// </summary>
        internal static bool Verify; // check every height against the game's own answer
        internal static long Checked, Mismatched;
        internal static float MaxDiff;

        internal static void Patch(Harmony h) {
            h.Patch(AccessTools.Method(typeof(WaterVolume), nameof(WaterVolume.UpdateFloaters)),
                prefix: new HarmonyMethod(typeof(Floaters), nameof(Prefix)));
        }

        /// <summary>
        /// Returning true hands the update to the game's own method; returning false skips it,
        /// which happens after this pass has set every level, or when the volume holds nothing.
        /// </summary>
        private static bool Prefix(WaterVolume __instance) {
            if (!Plugin.FloatersOn.Value) {
                return true;
            }
            var list = InWater(__instance);
            int count = list.Count;
            if (count == 0) {
                return false;
            }
            var directions = Directions();
            var tangents = Tangents();
            // Without the game's tables the components cannot be matched, so the original runs
            // instead.
            if (directions == null || tangents == null) {
                return true;
            }
            // Starts at one because slot zero belongs to the wind direction and is filled after
            // the loop.
            for (int i = 1; i < 10; i++) {
                s_dir[i] = directions[i];
                s_tan[i] = tangents[i];
            }
            var vt = __instance.transform;
            float svLevel = vt.position.y;
            float offset = __instance.m_surfaceOffset;
            float oneDepth = OneDepth(__instance);
            bool globalWind = __instance.m_useGlobalWind;
            bool auto = __instance.m_forceDepth < 0f;
            var size = Vector3.zero;
            var normDepth = NormDepth(__instance);
            // The collider's size is needed only for the corner-depth interpolation, which runs
            // when no single depth is set, meaning oneDepth is at or below -1.
            if (globalWind && oneDepth <= -1f) {
                size = VCollider(__instance).bounds.size;
            }
            float dayTime = DayTime();
            float alpha = WindAlpha();
            var w1 = Wind1();
            var w2 = Wind2();
            // The wind only changes now and then: work out its directions once per change.
            if (w1 != s_w1 || float.IsNaN(s_w1.x)) {
                s_w1 = w1;
                WindDir(w1, out s_dir1, out s_tan1);
            }
            // The second wind is used only when the blend alpha is non-zero, so its directions are
            // left as they were otherwise.
            if (alpha != 0f && (w2 != s_w2 || float.IsNaN(s_w2.x))) {
                s_w2 = w2;
                WindDir(w2, out s_dir2, out s_tan2);
            }
            bool waveComputed = false;
            s_remove.Clear();
            for (int t = 0; t < count; t++) {
                var iw = list[t];
                if (iw == null) {
                    s_remove.Add(t);
                    continue;
                }
                var tr = iw.GetTransform();
                if (!tr) {
                    s_remove.Add(t);
                    continue;
                }
                var pos = tr.position;
                float wWave = 0f;
                if (globalWind) {
                    float depth = oneDepth > -1f ? oneDepth : Depth(vt, pos, size, normDepth);
                    // The deep north fades the big waves out.
                    float shelf = 1f - (float)WorldGenerator.DeepNorthWaveFade(pos.x, pos.z);
                    // A depth of zero gives zero wave strength anyway, so the wave is skipped and
                    // the object sits at the volume's surface plus offset.
                    if (depth != 0f) {
                        waveComputed = true;
                        // With alpha zero only the first wind counts; otherwise both winds' waves
                        // are computed and blended, so alpha 0.25 gives three quarters of the
                        // first plus a quarter of the second.
                        wWave = alpha == 0f ? Wave(pos, depth, w1.w, s_dir1, s_tan1, dayTime, shelf)
                            : Mathf.LerpUnclamped(Wave(pos, depth, w1.w, s_dir1, s_tan1, dayTime, shelf), Wave(pos, depth, w2.w, s_dir2, s_tan2, dayTime, shelf), alpha);
                    }
                }
                float level = svLevel + wWave + offset;
                // With automatic depth, points more than 10500 metres from the world origin on the
                // horizontal plane get a level 100 metres lower.
                if (auto && Utils.LengthXZ(pos) > 10500f) {
                    level -= 100f;
                }
                if (Verify) {
                    Checked++;
                    float surface = __instance.GetWaterSurface(pos, 1f);
                    if (level != surface) {
                        Mismatched++;
                        MaxDiff = Mathf.Max(MaxDiff, Mathf.Abs(level - surface));
                    }
                }
                iw.SetLiquidLevel(level, LiquidType.Water, __instance);
            }
            // Removing from the highest index down keeps the lower stored indices valid: with dead
            // entries at 2 and 5, removing 5 first leaves 2 pointing at the same object.
            for (int i = s_remove.Count - 1; i >= 0; i--) {
                list.RemoveAt(s_remove[i]);
            }
            // Ships share the game's own direction tables: put the current wind direction in their
            // first slot once a wave has been worked out.
            if (waveComputed) {
                // The blended case writes the second wind's direction, which the cache refreshes
                // only when alpha is non-zero.
                directions[0] = alpha == 0f ? s_dir1 : s_dir2;
                tangents[0] = alpha == 0f ? s_tan1 : s_tan2;
            }
            return false;
        }

        private static void WindDir(Vector4 wind, out Vector2 dir, out Vector2 tan) {
            dir = new Vector2(wind.x, wind.z);
            dir.Normalize();
            tan = new Vector2(-dir.y, dir.x);
        }

        /// <summary>The depth at a point, bilinear between the volume's four corner depths.</summary>
        private static float Depth(Transform vt, Vector3 point, Vector3 size, float[] nd) {
            // The point is moved into the volume's local space and mapped to 0..1 across the
            // collider's size; x blends corners 3 and 2 and corners 0 and 1, then z blends those
            // two results.
            var local = vt.InverseTransformPoint(point);
            float x = (local.x + size.x / 2f) / size.x;
            float z = (local.z + size.z / 2f) / size.z;
            float a = Mathf.Lerp(nd[3], nd[2], x);
            float b = Mathf.Lerp(nd[0], nd[1], x);
            return Mathf.Lerp(a, b, z);
        }

        /// <summary>
        /// The result always lies between 0 and 1: a sine halved and shifted up, with k bending the
        /// phase to sharpen the crests.
        /// </summary>
        private static float Troch(float x, float k) {
            return Mathf.Sin(x - Mathf.Cos(x) * k) * 0.5f + 0.5f;
        }

        /// <summary>One wave component taken at one instant.</summary>
        private static float One(Vector3 p, float time, float speed, float length, float height, Vector2 dir, Vector2 tan, float sharp) {
            // Projects the point onto the component's direction and tangent, so y runs along the
            // wave and x across it.
            var coord = -(p.z * dir + p.x * tan);
            // The product of two values in 0..1, less 0.2, times height ranges from -0.2 to 0.8 of
            // the height: for height 8, from -1.6 to 6.4.
            float t = time * speed;
            return ((Troch(t + coord.y * length, sharp) * Troch(t * 0.123f + coord.x * 0.13123f * length, sharp) - 0.2f) * height);
        }

        private static float Wave(Vector3 p, float depth, float windW, Vector2 d0, Vector2 t0, float dayTime, float big) {
            // Mathf.Lerp clamps depth to 0..1, so strength is the wind's w times depth and reaches
            // the full w only at a depth of one or more.
            float strength = Mathf.Lerp(0f, windW, depth);
            float s = dayTime / 20f;
            var d = s_dir; var t = s_tan;
            float w0 = One(p, s, 10f, 0.04f, 8f * big, d0, t0, 0.5f);
            float w1 = One(p, s, 14.123f, 0.08f, 6f * big, d[1], t[1], 0.5f);
            float w2 = One(p, s, 22.312f, 0.1f, 4f * big, d[2], t[2], 0.5f);
            float w3 = One(p, s, 31.42f, 0.2f, 2f * big, d[3], t[3], 0.5f);
            float w4 = One(p, s, 35.42f, 0.4f, 1f * big, d[4], t[4], 0.5f);
            float w5 = One(p, s, 38.1223f, 1f, 0.8f * big, d[5], t[5], 0.7f);
            // Only the first six components are scaled by big, so the deep-north fade flattens the
            // large swell while the short ripples stay.
            float w6 = One(p, s, 41.1223f, 1.2f, 0.6f, d[6], t[6], 0.8f);
            float w7 = One(p, s, 51.5123f, 1.3f, 0.4f, d[7], t[7], 0.9f);
            float w8 = One(p, s, 54.2f, 1.3f, 0.3f, d[8], t[8], 0.9f);
            float w9 = One(p, s, 56.123f, 1.5f, 0.2f, d[9], t[9], 0.9f);
            return (w0 + w1 + w2 + w3 + w4 + w5 + w6 + w7 + w8 + w9) * strength;
        }
    }
}
