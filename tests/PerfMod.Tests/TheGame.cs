using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PerfMod.Tests
{
    // The game, started once per test run as its Main starts it (the plug-in's state is static and
    // Harmony patches the whole process), with an old settings file in its config folder.
    static class TheGame
    {
        static readonly StringWriter s_out = new StringWriter();
        static readonly TextWriter s_sync = TextWriter.Synchronized(s_out);
        static readonly Lazy<string> s_root = new Lazy<string>(Boot);

        public static string Root => s_root.Value;
        public static string Config => Path.Combine(Root, "BepInEx", "config");

        static string Boot()
        {
            string root = Path.Combine(Path.GetTempPath(), "perfmod-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.example.perfmod.cfg"),
                "[Tune]\nLastResult = from the old file\n");
            System.Console.SetOut(s_sync);
            GameMain.Boot(GameOptions.Parse(new[] { "--root", root }));
            GameMain.Frames(5);
            return root;
        }

        public static string Output() { lock (s_sync) return s_out.ToString(); }

        // Types the lines into the console, runs frames, and gives back what was written meanwhile.
        public static string Type(params string[] lines)
        {
            _ = Root;
            int from = Output().Length;
            foreach (string line in lines) GameMain.Send(line);
            GameMain.Frames(lines.Length + 3);
            return Output().Substring(from);
        }

        // Runs frames until the game's clock has moved on by the given seconds.
        public static void Wait(float seconds)
        {
            _ = Root;
            float until = UnityEngine.Time.time + seconds;
            while (UnityEngine.Time.time < until) GameMain.Frames(1);
        }
    }
}
