// Stand-in for UnityEngine.Time and Debug (UnityEngine.CoreModule).
using System;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        /// <summary>
        /// This follows the simulated steps given to Advance, not the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
        public static float timeSinceLevelLoad { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            timeSinceLevelLoad += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    public enum LogType { Error, Log = 3, Exception }

    public static partial class Debug
    {
        public static Action<LogType, string> LogHandler = (t, m) => Console.WriteLine((t == LogType.Log ? "" : "[" + t + "] ") + m);
        public static void Log(object message) => LogHandler(LogType.Log, message?.ToString() ?? "Null");
        public static void LogError(object message) => LogHandler(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => LogHandler(LogType.Exception, exception?.ToString());
    }
}
