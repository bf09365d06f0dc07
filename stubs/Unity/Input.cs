// Stand-in for Unity's time, keyboard, mouse and screen. A host presses keys and clicks through the
// members marked as the host's; Frames ends each frame's presses.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledTime += seconds;
            frameCount++;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new();
        private static bool _click;

        // In pixels from the bottom-left, as Unity gives it.
        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        // The host's: a key that goes down in the next frame.
        public static void Press(KeyCode key) => Pressed.Add(key);

        // The host's: a left click at the mouse position in the next frame.
        public static void Click() => _click = true;

        internal static bool TakeClick()
        {
            var click = _click;
            _click = false;
            return click;
        }

        internal static void EndFrame() => Pressed.Clear();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }
}
