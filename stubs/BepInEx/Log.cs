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

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        // Any thread may log; lines never interleave. The file is started afresh once per run.
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (s_lock)
            {
                System.Console.WriteLine(line);
                if (s_file == null && Paths.BepInExRootPath != null)
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    s_file = new StreamWriter(new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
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
