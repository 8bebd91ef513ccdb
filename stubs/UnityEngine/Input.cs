// Stand-in for UnityEngine's Input, KeyCode and Screen (the host presses keys and sets the screen size).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        // Host: keys held now, and the ones that went down / up this frame.
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> DownThisFrame = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> UpThisFrame = new HashSet<KeyCode>();
        public static Vector3 mousePosition;

        public static void Press(KeyCode k) { if (Held.Add(k)) DownThisFrame.Add(k); }
        public static void Release(KeyCode k) { if (Held.Remove(k)) UpThisFrame.Add(k); }
        // Host: at the end of each frame.
        public static void EndFrame() { DownThisFrame.Clear(); UpThisFrame.Clear(); }

        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => DownThisFrame.Contains(k);
        public static bool GetKeyUp(KeyCode k) => UpThisFrame.Contains(k);
        public static bool anyKeyDown => DownThisFrame.Count > 0;
        public static bool anyKey => Held.Count > 0;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }
}
