// Stand-in for UnityEngine's Input, KeyCode and Screen (the host ends each frame's key presses; a fixed screen size).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { F8 = 289 }

    public static class Input
    {
        // Keys that went down this frame; the host clears them at the end of each frame.
        public static readonly HashSet<KeyCode> DownThisFrame = new HashSet<KeyCode>();
        public static void EndFrame() { DownThisFrame.Clear(); }
        public static bool GetKeyDown(KeyCode k) => DownThisFrame.Contains(k);
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }
}
