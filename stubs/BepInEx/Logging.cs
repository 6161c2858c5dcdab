// Small working replacement of BepInEx's logging: log sources write their lines to Logger.Lines,
// where the host reads them back.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        static readonly List<string> lines = new List<string>();
        /// <summary>Every line logged so far, formatted as BepInEx's console shows it.</summary>
        public static IReadOnlyList<string> Lines { get { lock (lines) return lines.ToArray(); } }

        static Logger()
        {
            // Unity's own log goes to BepInEx too, as under the real loader.
            var unity = new ManualLogSource("Unity Log");
            UnityEngine.Application.logMessageReceived += (text, stack, type) =>
                unity.Log(type == UnityEngine.LogType.Log ? LogLevel.Info : type == UnityEngine.LogType.Warning ? LogLevel.Warning : LogLevel.Error, text);
        }

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string text = data?.ToString() ?? "null";
            lock (lines) lines.Add("[" + level + " : " + source + "] " + text);
        }
    }
}
