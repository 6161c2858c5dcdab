// Small working replacement of BepInEx's logging: log sources write to every listener; the
// host reads the lines back from Logger.Lines or a listener.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        static readonly List<string> lines = new List<string>();
        /// <summary>Raised for each line, with its level, source and text.</summary>
        public static event Action<LogLevel, string, string> LogEvent;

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
            LogEvent?.Invoke(level, source, text);
        }
    }
}
