// Stand-in for Unity: Time, Debug, Random, Application and PlayerPrefs, written from the game's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// maximumDeltaTime is read-only here and stays at its default. In Unity it can be set.
        /// </summary>
        public static float maximumDeltaTime { get; } = 0.3333333f;

        internal static void Reset()
        {
            deltaTime = time = unscaledTime = fixedTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>
        /// The context argument is ignored here. Unity uses it to link the message to that object
        /// in the Editor's console.
        /// </summary>
        private static void Write(LogType type, object message, Object context)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "" : type + ": ";
            Console.WriteLine(prefix + text);
            Application.RaiseLog(text, type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
        /// <summary>
        /// DrawLine draws nothing here. Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
    }

    public static class Random
    {
        // xorshift128, seeded by InitState.
        private static uint s0 = 1, s1 = 2, s2 = 3, s3 = 4;

        public static void InitState(int seed)
        {
            uint x = (uint)seed;
            s0 = x; s1 = s0 * 1812433253u + 1u; s2 = s1 * 1812433253u + 1u; s3 = s2 * 1812433253u + 1u;
            if ((s0 | s1 | s2 | s3) == 0) s0 = 1;
        }

        private static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        }
        public static Vector2 insideUnitCircle { get { while (true) { Vector2 v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); if (v.sqrMagnitude <= 1f) return v; } } }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// isPlaying is fixed at true. Unity gives false in the Editor outside Play Mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string persistentDataPath { get; internal set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lorrivex-save");

        // True once Quit was called; the host's loop reads it.
        public static bool quitRequested { get; internal set; }

        public static void Quit()
        {
            if (quitRequested) return;
            quitRequested = true;
            StandIn.Host.SendApplicationQuit();
        }

        /// <summary>
        /// The stackTrace argument is always an empty string here, while Unity passes the message's
        /// stack trace to logMessageReceived handlers.
        /// </summary>
        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Nothing in this class writes to values, so each getter returns its default and HasKey is
        /// false. Unity's PlayerPrefs stores values and keeps them between sessions.
        /// </summary>
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => values.ContainsKey(key);
    }
}
