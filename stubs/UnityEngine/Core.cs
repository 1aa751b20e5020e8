// Stand-in for Unity's Time, Input, Debug, Application and Screen, fed by the host through Engine.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Time
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static float lastFrame;
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
        public static float time { get; internal set; }
        public static float unscaledTime { get { return time; } }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        /// <summary>
        /// GetKeyDown is true whenever the key is held, the same as GetKey; Unity's is true only in
        /// the frame the key went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return Held.Contains(key); }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are fixed at 1920 by 1080 in this stub; Unity reports the real size of
        /// the window.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static class Application
    {
        public static string dataPath { get; internal set; } = string.Empty;
        public static string version { get { return "1.22.0.3"; } }
        public static event LogCallback logMessageReceived;
        public static void Quit() { Engine.Quit(); }

        internal static void Publish(string condition, string stack, LogType type)
        {
            var h = logMessageReceived;
            if (h != null) h(condition, stack, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Application.Publish(Str(message), string.Empty, LogType.Log); }
        public static void LogWarning(object message) { Application.Publish(Str(message), string.Empty, LogType.Warning); }
        public static void LogError(object message) { Application.Publish(Str(message), string.Empty, LogType.Error); }
        public static void LogException(Exception e)
        {
            Application.Publish(e.GetType().Name + ": " + e.Message, e.StackTrace ?? string.Empty, LogType.Exception);
        }
        private static string Str(object o) { return o == null ? "Null" : o.ToString(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }
}
