// Stand-in for Unity's Input, Time, Debug, Application and KeyCode: key state is set by the host
// (Press holds a key for the coming frame); Debug writes to the console.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> once = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }
        public static string inputString { get; set; } = "";

        /// <summary>The host presses a key: it goes down on the next frame and is let go after it.</summary>
        public static void Press(KeyCode key) { held.Add(key); down.Add(key); once.Add(key); }
        public static void Hold(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            foreach (KeyCode k in once) { held.Remove(k); up.Add(k); }
            once.Clear();
            inputString = "";
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Engine.Tick ignores this value and gives time and deltaTime the unscaled step, whereas
        /// Unity scales them by timeScale.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("Exception: " + exception); }
    }

    public static class Application
    {
        /// <summary>
        /// Fixed values: Unity gives the build's version string and reports batch mode only when
        /// the player is started in that mode.
        /// </summary>
        public static string version => "stand-in";
        public static bool isBatchMode => true;
    }
}
