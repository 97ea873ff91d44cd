// Stand-in for the FarLands plug-in: its settings, its live reach, and its piece hider, which hands
// the building pieces past its hand-off distance over to its own far buildings. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace FarLands
{
    [BepInPlugin("ru.ivest.farlands", "FarLands", "1.0.0")]
    public class FarLandsPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> Enabled, BuildingsEnabled;
        internal static ConfigEntry<float> TerrainDistance, ForestDistance, BuildingsDistance, HandoffDistance;
        DateTime m_written;
        float m_nextLook;

        void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Draw the land beyond the game's range.");
            TerrainDistance = Config.Bind("General", "TerrainDistance", 4000f, "How far the land is drawn (metres).");
            ForestDistance = Config.Bind("General", "ForestDistance", 2500f, "How far the trees are drawn (metres).");
            BuildingsEnabled = Config.Bind("Buildings", "Enabled", false, "Draw the buildings beyond the game's range too.");
            BuildingsDistance = Config.Bind("Buildings", "Distance", 2500f, "How far the buildings are drawn (metres).");
            HandoffDistance = Config.Bind("Buildings", "HandoffDistance", 250f,
                "From this distance on the far buildings draw the pieces, and the pieces' own renderers are switched off.");
            m_written = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            gameObject.AddComponent<PieceHider>();
        }

        // An edit of the settings file takes effect while the game runs: the file is looked at
        // once a second and read again when it was written.
        void Update()
        {
            if (Time.unscaledTime < m_nextLook) return;
            m_nextLook = Time.unscaledTime + 1f;
            DateTime written = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            if (written == m_written) return;
            m_written = written;
            Config.Reload();
            Logger.LogInfo("settings read again");
        }
    }

    // What is drawn now: the far land while it is on and there is a camera to draw around, over a
    // square of Size metres a side centred on it.
    public static class FarLandsReach
    {
        public static bool Active => FarLandsPlugin.Enabled.Value && Camera.main != null;
        public static float Size => FarLandsPlugin.TerrainDistance.Value * 2f;
    }

    // Pieces at or past the hand-off distance from the player are drawn by the far buildings, so
    // their own renderers are switched off; coming nearer, they are switched on again.
    public class PieceHider : MonoBehaviour
    {
        readonly HashSet<Renderer> m_off = new HashSet<Renderer>();
        readonly List<Renderer> m_back = new List<Renderer>();
        float m_next;

        void Update()
        {
            if (Time.unscaledTime < m_next) return;
            m_next = Time.unscaledTime + 0.5f;
            Transform eye = Player.m_localPlayer ? Player.m_localPlayer.transform : Camera.main ? Camera.main.transform : null;
            bool on = eye != null && FarLandsPlugin.BuildingsEnabled.Value && FarLandsReach.Active;
            m_off.RemoveWhere(r => r == null);
            m_back.Clear();
            foreach (WearNTear w in FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
                foreach (MeshRenderer r in w.GetComponentsInChildren<MeshRenderer>())
                {
                    if (on && Utils.DistanceXZ(r.transform.position, eye.position) >= FarLandsPlugin.HandoffDistance.Value)
                        SwitchOff(r);
                    else if (m_off.Contains(r))
                        m_back.Add(r);
                }
            if (m_back.Count > 0) RestoreSome(m_back);
        }

        // A renderer already off is someone else's: it is left to them.
        void SwitchOff(Renderer r)
        {
            if (m_off.Contains(r) || r.forceRenderingOff) return;
            r.forceRenderingOff = true;
            m_off.Add(r);
        }

        void RestoreSome(List<Renderer> back)
        {
            foreach (Renderer r in back)
            {
                r.forceRenderingOff = false;
                m_off.Remove(r);
            }
        }
    }
}
