// Stand-in for the BepInEx loader: the log, written to standard output and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public partial class ManualLogSource
    {
        static readonly object s_lock = new object();
        static StreamWriter s_file;
        static string s_filePath;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        // Any thread may log; lines never interleave. The file is started afresh once per run.
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (s_lock)
            {
                System.Console.WriteLine(line);
                string path = Paths.BepInExRootPath == null ? null : Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (path != s_filePath)
                {
                    s_file?.Dispose();
                    s_file = null;
                    s_filePath = path;
                    if (path != null)
                    {
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        s_file = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                    }
                }
                s_file?.WriteLine(line);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
