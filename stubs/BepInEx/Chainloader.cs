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
                Type[] types;
                try { types = Types(Load(path)); }
                catch (Exception e) { log.LogError("Could not load " + Path.GetFileName(path) + ": " + e.Message); continue; }
                foreach (Type t in types)
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    if (PluginInfos.ContainsKey(meta.GUID)) { log.LogWarning("Skipping [" + meta.Name + "]: its GUID is already loaded"); continue; }
                    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    var info = new PluginInfo { Metadata = meta };
                    PluginInfos[meta.GUID] = info;
                    try { info.Instance = (BaseUnityPlugin)s_manager.AddComponent(t); }
                    catch (Exception e)
                    {
                        PluginInfos.Remove(meta.GUID);
                        log.LogError("Error loading [" + meta.Name + "]: " + e);
                    }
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

        static Type[] Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }
    }
}
