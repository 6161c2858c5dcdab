// Stand-in for Unity's Time, Debug and Application. Time advances by the delta the host gives
// each frame (see PlayerLoop.RunFrame).
using System;

namespace UnityEngine
{
    public static partial class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        /// <summary>
        /// The whole exception text, stack included, goes out as the message with an empty stack
        /// trace, whereas Unity passes the trace separately.
        /// </summary>
        public static void LogException(Exception exception) => Send(exception.ToString(), LogType.Exception);
        static void Send(string text, LogType type) => Application.Raise(text ?? "Null", "", type);
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        public static bool isPlaying => true;
        internal static void Raise(string text, string stack, LogType type)
        {
            if (logMessageReceived != null) logMessageReceived(text, stack, type);
            else Console.WriteLine("[Unity " + type + "] " + text);
        }
    }
}
