/*
 * Shows a frame-time readout drawn with IMGUI. Update records each unscaled frame time into a
 * fixed ring buffer and rebuilds the text twice a second, and OnGUI only draws the strings it
 * leaves behind. The small line gives mean FPS, the 1% low and the mean frame time. The big mode
 * adds render counters from profiler recorders, which run only while Big is set. A colour-view
 * legend from MergeRender is drawn whenever a view is on, whether or not the readout is shown.
 */
using System;
using BepInEx.Configuration;
using Unity.Profiling;
using UnityEngine;

namespace PerfMod {
    /// <summary>The FPS readout: recent frames kept, redrawn in place, nothing collected.</summary>
    internal class FpsReadout : MonoBehaviour {
        internal static bool Shown, Big;
        /// <summary>
        /// Room for 4096 frames, which at 60 FPS is over a minute, more than the ten-second window
        /// the stats read.
        /// </summary>
        private const int Size = 4096;
        private readonly float[] m_ms = new float[Size];
        /// <summary>
        /// A scratch copy for sorting, so the ring's order is never disturbed.
        /// </summary>
        private readonly float[] m_sorted = new float[Size];
        private int m_next, m_count;
        private float m_nextText;
        private string m_text = "";
        private string m_big = "";
        private GUIStyle m_style, m_bigStyle;
        private ProfilerRecorder m_draws, m_batches, m_setPass, m_tris;
        private bool m_recording;
        private GUIStyle m_legendStyle;

        private void Update() {
            MergeRender.VizTick();
            // Recorders are started or disposed only when Big changes, so none run while the big
            // readout is off.
            if (Big != m_recording) {
                Record(Big);
            }
            if (!Shown) {
                // Emptying the ring while hidden keeps frames from before the readout was hidden
                // out of the stats once it returns.
                m_count = 0;
                return;
            }
            m_ms[m_next] = Time.unscaledDeltaTime * 1000f;
            // m_next always points at the oldest slot, which the next frame overwrites once the
            // ring is full.
            m_next = (m_next + 1) % Size;
            if (m_count < Size) {
                m_count++;
            }
            if (Time.unscaledTime < m_nextText) {
                return;
            }
            m_nextText = Time.unscaledTime + 0.5f;
            float total = 0f;
            int n = 0;
            // Walks back from the newest frame and stops before the total passes 10000 ms, so the
            // stats cover the last ten seconds or fewer.
            for (int i = 1; i <= m_count; i++) {
                float v = m_ms[(m_next - i + Size) % Size];
                if (total + v > 10000f) {
                    break;
                }
                m_sorted[n++] = v;
                total += v;
            }
            if (n == 0) {
                return;
            }
            Array.Sort(m_sorted, 0, n);
            float mean = total / n;
            // The 1% low takes the frame at index n-1-n/100 of the ascending sort: with 600 frames
            // that is index 593, the seventh slowest, and a 25 ms frame there reads as 40 FPS.
            float p99 = m_sorted[Mathf.Clamp(n - 1 - n / 100, 0, n - 1)];
            m_text = $"{1000f / mean:0} fps   1% low {1000f / p99:0}   {mean:0.0} ms   (last {total / 1000f:0} s)";
            if (Big) {
                // The last half second of frames for the headline, so the numbers cover the
                // same span whatever the frame rate.
                float span = 0f;
                // Frames are added until they span half a second: at 16.7 ms each, 30 frames give
                // 501 ms, a 16.7 ms mean and 60 FPS.
                int recent = 0;
                for (int i = 1; i <= m_count && span < 500f; i++) {
                    span += m_ms[(m_next - i + Size) % Size];
                    recent++;
                }
                float frame = span / Mathf.Max(recent, 1);
                // The merged-cells line shows only when the merge setting is on and MergeRender
                // reports itself active.
                bool inMode = Plugin.MergeOn.Value && MergeRender.Active;
                bool colourView = MergeRender.Viz != MergeRender.VizMode.Off;
                m_big = (colourView
                        ? "Frame rate: not meaningful in a colour view\n"
                        : $"{1000f / frame:0} FPS    {frame:0.0} ms\n1% low {1000f / p99:0} FPS\n")
                    + $"Draw calls {Stat(m_draws)}\nBatches {Stat(m_batches)}    SetPass {Stat(m_setPass)}\nTriangles {Tris(m_tris)}\n"
                    + (inMode
                        ? $"Valheim Enhanced Edition: on, {MergeRender.PieceCount:N0} pieces in {MergeRender.CellCount:N0} merged cells"
                        : "Valheim Enhanced Edition: off (vanilla)")
                    + (Plugin.FarOn.Value ? $"\nFar view: on, {MergeRender.FarCount:N0} far cells" : "")
                    + (MergeRender.Viz != MergeRender.VizMode.Off ? "\nView: " + MergeRender.Viz.ToString().ToLowerInvariant() + ": " + MergeRender.VizLine : "");
            }
        }

        /// <summary>
        /// Reports n/a when the recorder is not valid, otherwise its last sample with thousands
        /// separators.
        /// </summary>
        private static string Stat(ProfilerRecorder r) { return r.Valid ? r.LastValue.ToString("N0") : "n/a"; }

        private static string Tris(ProfilerRecorder r) {
            if (!r.Valid) {
                return "n/a";
            }
            // Millions get one decimal and smaller counts whole thousands: 2,345,678 shows as 2.3
            // M and 456,789 as 457 k.
            return r.LastValue >= 1000000 ? $"{r.LastValue / 1e6:0.0} M" : $"{r.LastValue / 1000.0:0} k";
        }

        private void Record(bool on) {
            m_recording = on;
            if (on) {
                // Each recorder holds a capacity of one sample, since only LastValue is read.
                m_draws = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default);
                m_batches = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count", 1, ProfilerRecorderOptions.Default);
                m_setPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.Default);
                m_tris = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default);
            } else {
                m_draws.Dispose(); m_batches.Dispose(); m_setPass.Dispose(); m_tris.Dispose();
            }
        }

        /// <summary>
        /// Disposes the recorders if the component is destroyed while they are still recording.
        /// </summary>
        private void OnDestroy() { if (m_recording) Record(false); }

        private void OnGUI() {
            if (MergeRender.Viz != MergeRender.VizMode.Off) {
                DrawLegend();
            }
            // m_text stays empty until Update has built the stats at least once.
            if (!Shown || m_text.Length == 0) {
                return;
            }
            if (Big) {
                DrawBig();
                return;
            }
            // The style is built on first draw because GUI.skin can only be read inside OnGUI.
            if (m_style == null) {
                m_style = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            }
            var rect = new Rect(12, 8, 600, 24);
            m_style.normal.textColor = Color.black;
            // A black copy one pixel down and right gives the yellow text a shadow.
            GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), m_text, m_style);
            m_style.normal.textColor = Color.yellow;
            GUI.Label(rect, m_text, m_style);
        }

        /// <summary>The view drawn as a key, bottom left, scaled to the screen and readable against pale pieces or the dark hull.</summary>
        private void DrawLegend() {
            var legend = MergeRender.VizLegend();
            // Everything scales from 1080 lines: at 2160 the font is 34 and a row 48 pixels.
            float scale = Screen.height / 1080f;
            if (m_legendStyle == null) {
                m_legendStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false };
            }
            var s = m_legendStyle;
            s.fontSize = Mathf.RoundToInt(17f * scale);
            float row = 24f * scale, swatch = 16f * scale, pad = 10f * scale;
            string title = "View: " + MergeRender.Viz.ToString().ToLowerInvariant() + "   " + MergeRender.VizLine;
            // The box is as wide as the widest of the title and each swatch, gap and label.
            float width = s.CalcSize(new GUIContent(title)).x;
            foreach (var item in legend) {
                width = Mathf.Max(width, swatch + 8f * scale + s.CalcSize(new GUIContent(item.Label)).x);
            }
            float height = row * (legend.Count + 1);
            // Anchored bottom left, the box sits six paddings above the screen's bottom edge, with
            // one row for the title plus one per legend entry.
            var box = new Rect(pad * 2, Screen.height - height - pad * 6, width + pad * 2, height + pad);
            var prev = GUI.color;
            // GUI.color tints the white texture into a translucent black box, and is restored
            // before the labels so the text is not tinted.
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            s.normal.textColor = Color.white;
            GUI.color = prev;
            GUI.Label(new Rect(box.x + pad, box.y + pad * 0.5f, width, row), title, s);
            for (int i = 0; i < legend.Count; i++) {
                float y = box.y + pad * 0.5f + row * (i + 1);
                // Each swatch is the white texture tinted with the entry's colour, then the colour
                // is put back for its label.
                GUI.color = legend[i].Colour;
                GUI.DrawTexture(new Rect(box.x + pad, y + (row - swatch) * 0.5f, swatch, swatch), Texture2D.whiteTexture);
                GUI.color = prev;
                GUI.Label(new Rect(box.x + pad + swatch + 8f * scale, y, width, row), legend[i].Label, s);
            }
        }

        /// <summary>The big readout, scaled to the screen: 26 pixels at 1080p, so it stays legible at 4K.</summary>
        private void DrawBig() {
            // Nothing is drawn before Update has built the big text.
            if (m_big.Length == 0) {
                return;
            }
            float scale = Screen.height / 1080f;
            if (m_bigStyle == null) {
                m_bigStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false, richText = false };
            }
            m_bigStyle.fontSize = Mathf.RoundToInt(26f * scale);
            var content = new GUIContent(m_big);
            // The rectangle fits the measured text plus four pixels each way.
            var size = m_bigStyle.CalcSize(content);
            var rect = new Rect(24 * scale, 20 * scale, size.x + 4, size.y + 4);
            // A dark plate under the numbers, so they read against a sunlit sky too.
            var prev = GUI.color;
            // The plate reaches 12 scaled pixels past the text on each side and 8 above and below.
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(new Rect(rect.x - 12 * scale, rect.y - 8 * scale, rect.width + 24 * scale, rect.height + 16 * scale), Texture2D.whiteTexture);
            GUI.color = prev;
            m_bigStyle.normal.textColor = Color.black;
            // A black copy two pixels down and right, then white on top, keeps the text readable
            // on any background.
            GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), content, m_bigStyle);
            m_bigStyle.normal.textColor = Color.white;
            GUI.Label(rect, content, m_bigStyle);
        }
    }
}
