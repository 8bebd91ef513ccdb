using System;
using MelonLoader;
using UnityEngine;

namespace PSYCHOPATH
{
    /// <summary>
    /// Persisted configuration via MelonPreferences, plus fixed core switches.
    ///
    /// Config file: UserData/MelonPreferences.cfg  ->  [PSYCHOPATH]
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>
        /// _init is set only after every entry exists, so a failed Initialize can be retried.
        /// </summary>
        private static bool _init;
        private static MelonPreferences_Category _cat;
        /// <summary>
        /// These entries stay null until Initialize succeeds. Until then the getters return their
        /// built-in defaults (QuestKillMode true, the others false) and the setters do nothing.
        /// </summary>
        private static MelonPreferences_Entry<bool> _questKillMode;
        private static MelonPreferences_Entry<bool> _companionMode;
        private static MelonPreferences_Entry<bool> _reopenBottle;
        /// <summary>Whether Zahir speaks Full / Partial / Off.</summary>
        private static MelonPreferences_Entry<string> _zahirAudio;
        /// <summary>Limits the unknown-value warning to once.</summary>
        private static bool _audioWarned;

        // Core switches (fixed, not in the menu)

        /// <summary>Always on.</summary>
        public static bool Enabled { get { return true; } }
        /// <summary>Always on.</summary>
        public static bool SpawnOnDeath { get { return true; } }
        /// <summary>Always on.</summary>
        public static bool KeepBodiesDown { get { return true; } }
        /// <summary>Debug key: F8.</summary>
        public static KeyCode DebugKey { get { return KeyCode.F8; } }
        /// <summary>Always off.</summary>
        public static bool DebugAnyKill { get { return false; } }
        /// <summary>Always off.</summary>
        public static bool Debug { get { return false; } }

        /// <summary>Quest Kill Mode (menu): the serial-killer contract run. Default from the config file.</summary>
        public static bool QuestKillMode { get { return _questKillMode != null ? _questKillMode.Value : true; } }
        /// <summary>Companion Mode (menu): friendly defensive variant. Only used while QuestKillMode is off.</summary>
        public static bool CompanionMode { get { return _companionMode != null ? _companionMode.Value : false; } }
        /// <summary>Reopen Bottle (menu, resets to off): trigger a full reset.</summary>
        public static bool ReopenBottle { get { return _reopenBottle != null ? _reopenBottle.Value : false; } }

        /// <summary>How much Zahir speaks. Unknown or empty values fall back to <see cref="AudioMode.Full"/> so a typo in the config
        /// can't silently mute him; the fallback is warned about once, not every line.</summary>
        public static AudioMode ZahirAudio
        {
            get
            {
                // A failing read is treated as Full.
                string raw = null;
                try { raw = _zahirAudio != null ? _zahirAudio.Value : null; } catch { }
                if (string.IsNullOrWhiteSpace(raw)) return AudioMode.Full;
                // Matching ignores case and surrounding spaces. Each mode accepts two spellings.
                switch (raw.Trim().ToLowerInvariant())
                {
                    case "off":
                    case "aus":
                        return AudioMode.Off;
                    case "partial":
                    case "teil":
                        return AudioMode.Partial;
                    case "full":
                    case "voll":
                        return AudioMode.Full;
                    default:
                        // The flag is never reset, so only the first unknown value in a session is
                        // logged.
                        if (!_audioWarned)
                        {
                            _audioWarned = true;
                            PPLog.Warn("ModConfig: unknown ZahirAudio value '" + raw + "' - falling back to Full. Valid: Full, Partial, Off.");
                        }
                        return AudioMode.Full;
                }
            }
        }

        /// <summary>How much Zahir speaks.</summary>
        public enum AudioMode
        {
            /// <summary>Every line.</summary>
            Full,
            /// <summary>The intro and each new instruction once; remarks and ambient lines only occasionally.</summary>
            Partial,
            /// <summary>Zahir stays silent.</summary>
            Off
        }

        /// <summary>Sets Quest Kill Mode and saves the preferences.</summary>
        public static void SetQuestKillMode(bool on)
        {
            try
            {
                // Every set saves the preferences file immediately, so a change survives a crash.
                if (_questKillMode != null) { _questKillMode.Value = on; MelonPreferences.Save(); }
            }
            catch { }
        }

        /// <summary>Sets Companion Mode and saves the preferences.</summary>
        public static void SetCompanionMode(bool on)
        {
            try
            {
                if (_companionMode != null) { _companionMode.Value = on; MelonPreferences.Save(); }
            }
            catch { }
        }

        public static void SetReopenBottle(bool on)
        {
            try
            {
                // The bottle reset flag is stored and saved like the other toggles.
                if (_reopenBottle != null) { _reopenBottle.Value = on; MelonPreferences.Save(); }
            }
            catch { }
        }

        /// <summary>Register the config category (editable in <b>UserData/MelonPreferences.cfg</b>).</summary>
        public static void Initialize()
        {
            // Repeated calls are no-ops once initialization has succeeded.
            if (_init) return;
            try
            {
                _cat = MelonPreferences.CreateCategory("PSYCHOPATH", "PSYCHOPATH");
                // CreateEntry returns the value already stored in the cfg file. The default given
                // here only applies when the key is absent.
                _questKillMode = _cat.CreateEntry<bool>("QuestKillMode", true,
                    "Quest Kill Mode",
                    "On = serial killer mode: Zahir gives kill orders (no defense magic, no dark humor). This is the default start of the mod with the bottle message. Off = kill quest paused (progress saved) and Zahir disappears until Companion Mode is enabled. Automatically switches Off when you beat the game.");
                _companionMode = _cat.CreateEntry<bool>("CompanionMode", false,
                    "Companion Mode",
                    "Only functional while Quest Kill Mode is Off. On = Zahir appears as a friendly, defensive companion with dark humor - he zaps whoever attacks you and gives NO kill orders. Off = Zahir is gone. Automatically switches On when you beat the game.");
                _reopenBottle = _cat.CreateEntry<bool>("ReopenBottle", false,
                    "Reopen Bottle (Reset)",
                    "Set to On to trigger a FULL reset: clears all kill progress (do this first if a kill or quest is broken), makes Zahir vanish and re-offers the cursed bottle at Mick Lubbin's. The toggle turns itself back Off after the reset.");
                _zahirAudio = _cat.CreateEntry<string>("ZahirAudio", "Full",
                    "Zahir Audio",
                    "How much Zahir talks. Full = every line, as before. Partial = you still hear the intro and each new instruction once, but the laughs, quips and ambient stings only come around occasionally. Off = Zahir stays silent (his vanilla voice is muted either way). Valid values: Full, Partial, Off.");
                // So the values appear in UserData/MelonPreferences.cfg on a fresh profile too.
                try { MelonPreferences.Save(); } catch { }
                _init = true;
            }
            catch (Exception ex)
            {
                PPLog.Error("ModConfig.Initialize failed: " + ex.Message);
            }
        }
    }
}
