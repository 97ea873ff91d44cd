using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PerfMod.Tests
{
    // A game of its own, started as a user starts it, typed into and read as a player would.
    sealed class GameProcess : IDisposable
    {
        readonly Process m_p;
        readonly StringBuilder m_out = new StringBuilder();
        public readonly string Root;

        // A game started from the built Game.dll; with plugIn false from a copy of the game
        // without the plug-in beside it, so its plugins folder stays empty.
        public GameProcess(string root, string settings, bool plugIn, params string[] args)
        {
            Root = root;
            string dir = AppContext.BaseDirectory;
            if (!plugIn)
            {
                dir = Path.Combine(root, "game");
                Directory.CreateDirectory(dir);
                foreach (string f in new[] { "Game.dll", "Game.deps.json", "Game.runtimeconfig.json", "UnityEngine.dll", "BepInEx.dll", "0Harmony.dll" })
                    File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(dir, f), true);
            }
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", Plugin.Guid + ".cfg"), settings);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(dir, "Game.dll"), "--root", root }.Concat(args)) psi.ArgumentList.Add(a);
            m_p = Process.Start(psi);
            m_p.OutputDataReceived += (_, e) => { lock (m_out) m_out.Append(e.Data).Append('\n'); };
            m_p.BeginOutputReadLine();
        }

        public string Output { get { lock (m_out) return m_out.ToString(); } }

        public void Type(params string[] lines) { foreach (string l in lines) m_p.StandardInput.WriteLine(l); }

        // Waits until the output after the given point matches; gives back the match.
        public Match WaitFor(string pattern, int from = 0, int seconds = 40)
        {
            for (int i = 0; i < seconds * 10; i++, Thread.Sleep(100))
            {
                Match m = new Regex(pattern).Match(Output, Math.Min(from, Output.Length));
                if (m.Success) return m;
            }
            throw new TimeoutException("no '" + pattern + "' in:\n" + Output);
        }

        public string[] FarFiles => Directory.Exists(Path.Combine(Root, "BepInEx", "cache"))
            ? Directory.GetFiles(Path.Combine(Root, "BepInEx", "cache"), "*.far", SearchOption.AllDirectories).Select(Path.GetFileName).ToArray()
            : new string[0];

        public void Dispose()
        {
            try { m_p.StandardInput.WriteLine("quit"); m_p.StandardInput.Close(); } catch (IOException) { }
            if (!m_p.WaitForExit(30000)) m_p.Kill(true);
            m_p.Dispose();
        }
    }
}
