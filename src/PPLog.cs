using MelonLoader;

namespace PSYCHOPATH
{
    /// <summary>
    /// Technical logging through MelonLogger.
    /// <c>Info</c>, <c>Warn</c> and <c>Error</c> always write; <c>Debug</c> only writes while
    /// <see cref="DebugLogging"/> is set.
    /// </summary>
    internal static class PPLog
    {
        /// <summary>
        /// Enables <see cref="Debug"/> output. Off by default.
        /// </summary>
        public static bool DebugLogging;

        public static void Info(string msg) => MelonLogger.Msg(msg);
        public static void Warn(string msg) => MelonLogger.Warning(msg);
        public static void Error(string msg) => MelonLogger.Error(msg);

        /// <summary>Diagnostic line, prefixed <c>[DBG]</c>. Silent while
        /// <see cref="DebugLogging"/> is false.</summary>
        public static void Debug(string msg)
        {
            // Callers still build the message string even while debug logging is off.
            if (DebugLogging) MelonLogger.Msg("[DBG] " + msg);
        }
    }
}
