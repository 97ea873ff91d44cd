// Stand-in for the BepInEx loader: finds the plug-ins in BepInEx/plugins and starts each one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject s_manager;

        // Loads every plug-in assembly once and adds each plug-in class to the manager object (its
        // Awake runs now, its Start on the first frame).
        public static void Start()
        {
            if (s_manager != null) return;
            var log = new ManualLogSource("BepInEx");
            s_manager = new GameObject("BepInEx_Manager");
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p))
            {
                foreach (Type t in Load(path).GetTypes())
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    var info = new PluginInfo { Metadata = meta };
                    PluginInfos[meta.GUID] = info;
                    info.Instance = (BaseUnityPlugin)s_manager.AddComponent(t);
                }
            }
            log.LogInfo("Chainloader startup complete");
        }

        // An assembly of that name already in the process (or one it can find by name, as a test's
        // reference) is used, so one process never holds two copies of a plug-in.
        static Assembly Load(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(name); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
        }
    }
}
