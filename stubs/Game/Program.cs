// Stand-in for the game: its start, its options, and the console lines read from standard input.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

static class Program
{
    static void Main(string[] args)
    {
        GameMain.Boot(GameOptions.Parse(args));
        GameMain.Run(System.Console.In);
    }
}

public partial class GameOptions
{
    public bool Batch, NoGraphics;
    public int Port, GpuMemoryMB;
    public string Connect, World = "world", Root = "run";

    public static GameOptions Parse(string[] args)
    {
        var o = new GameOptions();
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "-batchmode": o.Batch = true; break;
                case "-nographics": o.NoGraphics = true; break;
                case "-port": o.Port = int.Parse(args[++i]); break;
                case "-connect": o.Connect = args[++i]; break;
                case "-world": o.World = args[++i]; break;
                case "--root": o.Root = args[++i]; break;
                case "-gpumem": o.GpuMemoryMB = int.Parse(args[++i]); break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        return o;
    }
}

public static partial class GameMain
{
    static readonly ConcurrentQueue<string> s_lines = new ConcurrentQueue<string>();
    static volatile bool s_inputDone;
    static bool s_quit;
    internal static float s_waitUntil;

    // Starts the game once per process: the settings the plug-in reads at load, the game folder,
    // the loader (each plug-in's Awake), the console, the world. Frames are left to the caller.
    public static void Boot(GameOptions o)
    {
        Application.isBatchMode = o.Batch;
        if (o.NoGraphics) SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        if (o.GpuMemoryMB > 0) SystemInfo.graphicsMemorySize = o.GpuMemoryMB;
        Paths.SetRoot(o.Root);
        foreach (string dir in new[] { Paths.PluginPath, Paths.ConfigPath, Paths.CachePath })
            Directory.CreateDirectory(dir);
        // The built plug-ins sit in plugins/ beside the game; a test has the plug-in beside itself.
        string here = AppContext.BaseDirectory, from = Path.Combine(here, "plugins");
        foreach (string f in Directory.Exists(from) ? Directory.GetFiles(from) : Directory.GetFiles(here, "PerfMod.dll"))
        {
            // A new file is moved into place, so a process that has the old one open keeps it.
            string to = Path.Combine(Paths.PluginPath, Path.GetFileName(f));
            File.Copy(f, to + ".new", true);
            File.Move(to + ".new", to, true);
        }
        Engine.BeforeUpdate += NextLine;
        Chainloader.Start();
        new GameObject("Console").AddComponent<Console>();
        if (!o.Batch)
        {
            var hud = new GameObject("Hud");
            hud.AddComponent<Hud>();
            hud.AddComponent<MessageHud>();
        }
        GameWorld.Create(o);
        Terminal.InitTerminal();
    }

    // A console line, run on a coming frame (one line a frame, in order).
    public static void Send(string line) => s_lines.Enqueue(line);

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Frame();
    }

    // Runs frames, taking console lines from input, until 'quit', or until the input has ended
    // and every line has run (a 'wait' included); then leaves the world.
    public static void Run(TextReader input)
    {
        s_quit = s_inputDone = false;
        new Thread(() =>
        {
            for (string line; (line = input.ReadLine()) != null;) s_lines.Enqueue(line);
            s_inputDone = true;
        }) { IsBackground = true, Name = "console input" }.Start();
        while (!s_quit && !(s_inputDone && s_lines.IsEmpty && Time.time >= s_waitUntil))
            Engine.Frame();
        // The world is left as logout leaves it before the process ends.
        GameWorld.Leave();
        Frames(2);
    }

    static void NextLine()
    {
        if (Time.time < s_waitUntil || !s_lines.TryDequeue(out string line)) return;
        line = line.Trim();
        if (line.Length == 0) return;
        System.Console.WriteLine("> " + line);
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (w[0])
            {
                case "quit": s_quit = true; return;
                case "wait": s_waitUntil = Time.time + float.Parse(w[1], CultureInfo.InvariantCulture); return;
                case "key": Input.Press(Enum.Parse<KeyCode>(w[1], true)); return;
                // What a player would read on screen: the text the last frame's GUI drew.
                case "screen": foreach (string l in Engine.GuiLabels.Distinct()) System.Console.WriteLine("[Screen] " + l.Replace("\n", "\n[Screen] ")); return;
            }
            if (!GameWorld.Command(line)) Console.instance.TryRunCommand(line);
        }
        catch (Exception e) { Console.instance.AddString(w[0] + ": " + e.Message); }
    }
}
