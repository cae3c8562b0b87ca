// Stand-in for BepInEx (logging), written for this project's tests; it is not BepInEx's code.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        // Stand-in: every line logged, as (level, source, text).
        public static event Action<string, string, string> LogEvent;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string name = level.ToString(), text = data?.ToString() ?? "";
            Console.WriteLine($"[{name,-7}:{SourceName}] {text}");
            LogEvent?.Invoke(name, SourceName, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
