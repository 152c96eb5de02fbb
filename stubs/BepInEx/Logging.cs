// Stand-in for BepInEx's logging (BepInEx.dll, BepInEx.Logging): one formatted line per call on Console.Out, also raised as an event.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        // Every formatted line from every source, for the host and tests.
        public static event Action<string> Lines;

        private static readonly object gate = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + Label(level).PadRight(7) + ":" + SourceName + "] " + (data == null ? "null" : data.ToString());
            Action<string> handlers;
            lock (gate)
            {
                Console.Out.WriteLine(line);
                handlers = Lines;
            }
            if (handlers != null) handlers(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        private static string Label(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Fatal: return "Fatal";
                case LogLevel.Error: return "Error";
                case LogLevel.Warning: return "Warning";
                case LogLevel.Message: return "Message";
                case LogLevel.Debug: return "Debug";
                default: return "Info";
            }
        }
    }

    /// <summary>
    /// Empty in this stub; in BepInEx this class keeps the log sources and listeners that carry
    /// each line to the console and the disk log.
    /// </summary>
    public static class Logger
    {
    }
}
