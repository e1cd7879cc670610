// Stand-in for BepInEx.Logging: a named log source writing to the console.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public class ManualLogSource
    {
        // Stand-in only: every line logged by any source, as (level, source, data), for tests.
        public static event Action<string, string, object> Logged;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level}:{SourceName}] {data}");
            Logged?.Invoke(level.ToString(), SourceName, data);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
