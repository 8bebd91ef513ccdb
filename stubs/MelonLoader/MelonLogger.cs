// Stand-in for MelonLoader's MelonLogger: prints `[ModName] text` to the console as the loader does.
using System;

namespace MelonLoader
{
    public static class MelonLogger
    {
        // Set by the host from the mod's MelonInfo name.
        public static string ModName = "MelonLoader";

        public static void Msg(string txt) => Write(null, txt);
        public static void Warning(string txt) => Write("[WARNING] ", txt);
        public static void Error(string txt) => Write("[ERROR] ", txt);

        private static void Write(string mark, string txt)
        {
            lock (typeof(MelonLogger)) Console.Out.WriteLine("[" + ModName + "] " + mark + txt);
        }
    }
}
