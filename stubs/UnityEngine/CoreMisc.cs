// Stand-in for the Unity engine: application, device, screen, camera, settings, logging, input and the few plain components.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's application, device, screen, settings, camera, collider, log and keyboard
    /// APIs with settable fixed defaults; system memory is read from /proc/meminfo, falling back to
    /// the GC's available-memory figure.
    /// </summary>
    public enum RuntimePlatform { WindowsEditor = 7, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static partial class Application
    {
        /// <summary>
        /// Always reports a Linux player here, unlike Unity, which reports the platform actually
        /// running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isBatchMode { get; set; }
        public static int targetFrameRate { get; set; } = -1;
    }

    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
        /// <summary>
        /// A fixed name here, unlike Unity, which reports the actual graphics device.
        /// </summary>
        public static string graphicsDeviceName { get; set; } = "Stand-in GPU";
        public static int graphicsMemorySize { get; set; } = 4096;
        public static int systemMemorySize
        {
            get
            {
                try
                {
                    foreach (string l in File.ReadLines("/proc/meminfo"))
                        if (l.StartsWith("MemTotal:")) return (int)(long.Parse(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
                }
                catch (IOException) { }
                return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
            }
        }
    }

    public static partial class Screen
    {
        public static int height { get; set; } = 1080;
        internal static int refreshRate = 60;
    }

    public static partial class QualitySettings
    {
        public static float lodBias { get; set; } = 1;
        public static int vSyncCount { get; set; }
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogEndDistance { get; set; } = 300;
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60;
        public float farClipPlane = 1000;
        public static Camera main
        {
            get
            {
                foreach (GameObject g in Engine.s_objects)
                    if (g && g.CompareTag("MainCamera") && g.activeInHierarchy && g.GetComponent<Camera>() is Camera c && c.enabled) return c;
                return null;
            }
        }
    }

    public partial class Rigidbody : Component { }
    public partial class Animator : Behaviour { }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha = 1;
    }

    public partial class Collider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        // The world box around the collider's local box.
        public Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 lo = m.MultiplyPoint3x4(center), hi = lo;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
                    lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    public static partial class Debug
    {
        static void Write(string level, object m) { lock (typeof(Debug)) Console.WriteLine($"[{level,-7}:Unity Log] {m}"); }
        public static void LogError(object m) => Write("Error", m);
        public static void LogException(Exception e) => Write("Error", e);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static partial class Input
    {
        static HashSet<KeyCode> s_pressed = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>();
        // Presses a key: it is down (and held) through the next frame's Update.
        public static void Press(KeyCode k) { lock (s_pressed) s_pressed.Add(k); }
        public static bool GetKeyDown(KeyCode k) => s_down.Contains(k);
        internal static void BeginFrame() { lock (s_pressed) { s_down = s_pressed; s_pressed = new HashSet<KeyCode>(); } }
        internal static void EndFrame() => s_down = new HashSet<KeyCode>();
    }
}

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager { }
}
