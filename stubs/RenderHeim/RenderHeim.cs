// Stand-in for the RenderHeim plug-in: its settings, and the camera far plane it pushes out.
// Nothing is drawn.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RenderHeim
{
    [BepInPlugin("com.renderheim", "RenderHeim", "1.0.0")]
    public class RenderHeimPlugin : BaseUnityPlugin
    {
        ConfigEntry<bool> m_extend;
        ConfigEntry<float> m_far;

        void Awake()
        {
            Config.Bind("LOD", "Enable LOD", true, "Draw trees and rocks far away with their simple looks.");
            Config.Bind("LOD", "Tree Max Distance (m)", 1500f, "How far trees are drawn.");
            Config.Bind("LOD", "Rock Max Distance (m)", 2000f, "How far rocks are drawn.");
            Config.Bind("Fog", "Fog Density Multiplier", 1f, "The game's fog density is multiplied by this.");
            m_extend = Config.Bind("Camera", "Extend Camera Far Plane", true, "Push the camera's far plane out.");
            m_far = Config.Bind("Camera", "Camera Far Plane Distance", 3000f, "Where the far plane goes (metres).");
        }

        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (m_extend.Value && cam != null) cam.farClipPlane = m_far.Value;
        }
    }
}
