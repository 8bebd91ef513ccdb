/*
 * Plays Zahir's voice lines from WAV files embedded in the assembly. Say and PlaySfx pass each
 * name through the pre-contract phase gate, the play-once record kept in PsychoState and the
 * AllowedNow audio-mode policy. EnsureSource then builds one persistent GameObject holding two 2D
 * AudioSources. Get loads the clip from the embedded resource, converts it with ParseWav and
 * caches it. Say stops and replaces the current voice line, while PlaySfx plays one-shots on the
 * second source so effects overlap the voice.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace PSYCHOPATH
{
    /// <summary>
    /// Embedded, selectively-played Zahir voice lines (resource assets/&lt;name&gt;.wav,
    /// compiled into the DLL). Played via Unity AudioClip + AudioSource from a persistent
    /// GameObject.
    /// A handful of PLAY-ONCE lines mark themselves played and never repeat; the rest
    /// (drag, yes yes, laughs, crows) play selectively as gameplay beats.
    ///
    /// Build action must be EmbeddedResource for these wavs.
    /// </summary>
    internal static class ZahirVoice
    {
        /// <summary>
        /// Each constant is both the stem of the embedded wav that Get loads and the key given to
        /// PsychoState.MarkPlayed and HasPlayed, so renaming one means renaming the resource file
        /// too.
        /// </summary>
        public const string Greeting          = "Gin greeting upon bottle open";

        // kill-mode orders
        public const string KillOrder         = "kill for gold kill how i say";
        public const string SprayCircle       = "spraypaint a circle";
        public const string Drag              = "drag them";
        public const string TakeGold          = "take the gold";
        public const string YesYes            = "yes yes";
        // others
        public const string Reject            = "rejecting my offer";
        public const string KillKillKill      = "kill kill kill_T";
        public const string LaughLong         = "long laugh";
        public const string LaughShort        = "short sarcastic laugh";
        public const string LaughCough        = "long laugh that turns into a cough";
        public const string ServantJinn       = "servant jinn";
        public const string PrepareToDie      = "zahir prepare to die";
        public const string YourMomBigPimp    = "your mom works for big pimp";
        public const string Crows             = "crows-sound-effect";
        public const string MurderWarning     = "murder warning";
        public const string TortureMinigame   = "torture_minigame";

        /// <summary>Lines only ever played once (gated by PsychoState.HasPlayed).</summary>
        private static readonly string[] PlayOnce = {
            Greeting, KillOrder, KillKillKill,
            Reject, SprayCircle, TakeGold
        };

        /// <summary>
        /// Linear scan with ordinal string equality over the six play-once names.
        /// </summary>
        private static bool IsPlayOnce(string name)
        {
            for (int i = 0; i < PlayOnce.Length; i++) if (PlayOnce[i] == name) return true;
            return false;
        }

        /// <summary>Quest-instruction lines: the play-once lines plus the drag order.</summary>
        private static bool IsInstruction(string name) =>
            IsPlayOnce(name) || name == Drag;

        /// <summary>
        /// In Partial mode, lines that are neither story beats nor instructions share this one
        /// throttle, so at most one plays per 240 seconds of real time.
        /// </summary>
        private const float FlavourGapSeconds = 240f;          // laughs/bark throttle (Partial)
        /// <summary>
        /// Starts far in the past so that now minus this value is at least 240 on the first check,
        /// and the first ambience line is allowed.
        /// </summary>
        private static float _lastFlavourTime = -9999f;

        /// <summary>Story beats always play in Partial mode.</summary>
        private static bool IsStoryBeat(string name) =>
            name == ServantJinn || name == Greeting;

        /// <summary>After a PlayOnce line truly plays. Quest-instruction lines also lock in Partial.</summary>
        private static void MarkPlayedIfNeeded(string name)
        {
            try
            {
                // Play-once lines are recorded in every mode. Drag is recorded only in Partial, so
                // in other enabled modes it can repeat.
                if (IsPlayOnce(name)) { PsychoState.MarkPlayed(name); return; }
                if (ModConfig.ZahirAudio == ModConfig.AudioMode.Partial && IsInstruction(name))
                    PsychoState.MarkPlayed(name);
            }
            catch { }
        }

        /// <summary>Voice-mode policy. Callers decide *when*; policy decides *whether*.</summary>
        private static bool AllowedNow(string name)
        {
            // Off blocks every line. Partial applies the rules below. Any other mode value allows
            // everything. PlaySfx goes through this same gate.
            switch (ModConfig.ZahirAudio)
            {
                case ModConfig.AudioMode.Off:
                    return false;
                case ModConfig.AudioMode.Partial:
                    // Story intro line stays on-story in Partial
                    if (IsStoryBeat(name)) return true;

                    // Quest instructions stay audible until the player has heard them
                    // once; then the mod runs silent on repeats.
                    if (IsInstruction(name))
                        return !PsychoState.HasPlayed(name);

                    // throttled ambience — not on every call
                    float now = Time.realtimeSinceStartup;
                    if (now - _lastFlavourTime < FlavourGapSeconds) return false;
                    // The throttle slot is taken here, before the clip is loaded, so a line that
                    // then fails to load still delays the next ambience line by the full gap.
                    _lastFlavourTime = now;
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Only clips that parsed successfully are stored, so a missing or bad resource is looked
        /// up again, and warned about again, on every call.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _clips =
            new Dictionary<string, AudioClip>();

        /// <summary>
        /// Created lazily by EnsureSource and kept across scene loads by DontDestroyOnLoad.
        /// </summary>
        private static GameObject _root;
        private static AudioSource _src;

        /// <summary>Independent channel for one-shot effects — never cuts the voice.</summary>
        private static AudioSource _sfxSrc;

        /// <summary>
        /// Reports only the main voice source; one-shot effects on _sfxSrc do not count.
        /// </summary>
        public static bool IsSpeaking
        {
            get { try { return _src != null && _src.isPlaying; } catch { return false; } }
        }

        /// <summary>Fire-and-forget one-shot — never cuts the main voice.</summary>
        public static void PlaySfx(string name, float volume = 1f)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return;
                // Before ContractAccepted, only companion mode lets Zahir make a sound.
                if (PsychoState.Phase < PsychoPhase.ContractAccepted && !ZahirNPC.CompanionActive) return;
                if (!AllowedNow(name)) return;
                if (!EnsureSource()) return;
                AudioClip clip = Get(name);
                if (clip == null) return;
                // PlayOneShot layers over earlier one-shots and leaves the main voice clip
                // untouched.
                _sfxSrc.PlayOneShot(clip, volume);
                PPLog.Debug("ZahirVoice SFX: " + name);
            }
            catch (Exception e) { PPLog.Warn("ZahirVoice.PlaySfx " + name + ": " + e.Message); }
        }

        /// <summary>Play a line. Replaces anything currently speaking.</summary>
        public static void Say(string name, float volume = 1f)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return;
                if (PsychoState.Phase < PsychoPhase.ContractAccepted && !ZahirNPC.CompanionActive) return; // Zahir silent before the genie arrives
                // Skips play-once lines already heard this run. In Partial mode the drag order is
                // also blocked later, by AllowedNow.
                if (IsPlayOnce(name) && PsychoState.HasPlayed(name)) return; // already spoken this run
                if (!AllowedNow(name)) return;
                if (!EnsureSource()) return;

                AudioClip clip = Get(name);
                if (clip == null) return;
                // Stopping before swapping the clip makes the new line start from its beginning
                // and replace the old one.
                try { if (_src.isPlaying) _src.Stop(); } catch { }
                _src.clip   = clip;
                _src.volume = volume;
                _src.Play();
                // Marking happens only after Play, so a line whose clip failed to load stays
                // unplayed and can be tried again.
                MarkPlayedIfNeeded(name);
                PPLog.Debug("ZahirVoice: " + name);
            }
            catch (Exception e) { PPLog.Warn("ZahirVoice.Say " + name + ": " + e.Message); }
        }

        /// <summary>Play one of the named lines at random (skips already-played once-lines).</summary>
        public static void SayRandom(params string[] names)
        {
            try
            {
                if (names == null || names.Length == 0) return;
                List<string> pool = new List<string>();
                for (int i = 0; i < names.Length; i++)
                    if (!IsPlayOnce(names[i]) || !PsychoState.HasPlayed(names[i])) pool.Add(names[i]);
                if (pool.Count == 0) return;
                // The integer overload of Random.Range excludes its upper bound, so the index runs
                // from 0 to Count-1.
                Say(pool[UnityEngine.Random.Range(0, pool.Count)], 1f);
            }
            catch { }
        }

        private static bool EnsureSource()
        {
            try
            {
                // When all three objects exist, nothing is created. Otherwise only the missing
                // pieces are added, because Unity objects that were destroyed compare equal to
                // null.
                if (_root != null && _src != null && _sfxSrc != null) return true;
                if (_root == null)
                {
                    _root = new GameObject("PSYCHOPATH_ZahirVoice");
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
                if (_src == null)
                {
                    _src = _root.AddComponent<AudioSource>();
                    _src.playOnAwake  = false;
                    // Spatial blend 0 makes both sources fully 2D, so loudness does not depend on
                    // where the listener stands.
                    _src.spatialBlend = 0f;   // 2D — heard by the player
                    _src.loop         = false;
                }
                if (_sfxSrc == null)
                {
                    _sfxSrc = _root.AddComponent<AudioSource>();
                    _sfxSrc.playOnAwake  = false;
                    _sfxSrc.spatialBlend = 0f;
                    _sfxSrc.loop         = false;
                }
                return true;
            }
            catch (Exception e) { PPLog.Warn("ZahirVoice.EnsureSource: " + e.Message); return false; }
        }

        private static AudioClip Get(string name)
        {
            try
            {
                AudioClip cached;
                if (_clips.TryGetValue(name, out cached) && cached != null) return cached;

                Assembly asm = typeof(ZahirVoice).Assembly;
                byte[] data;
                // The manifest name is the root namespace, then the folder, then the file, joined
                // with dots. The wav must use the EmbeddedResource build action to be found.
                using (Stream s = asm.GetManifestResourceStream("PSYCHOPATH.assets." + name + ".wav"))
                {
                    if (s == null)
                    {
                        PPLog.Warn("ZahirVoice: embedded resource not found: " + name + ".wav");
                        return null;
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        data = ms.ToArray();
                    }
                }

                AudioClip clip = ParseWav(data, name);
                if (clip != null) _clips[name] = clip;
                return clip;
            }
            catch (Exception e) { PPLog.Warn("ZahirVoice.Get " + name + ": " + e.Message); return null; }
        }

        /// <summary>Parse a RIFF/WAVE byte blob into an AudioClip (PCM16/8/32-bit, mono or stereo).</summary>
        private static AudioClip ParseWav(byte[] d, string name)
        {
            try
            {
                // 44 bytes is the canonical header size. The fixed offsets assume the fmt chunk
                // comes first: channel count at 22, sample rate at 24 and bits per sample at 34.
                if (d == null || d.Length < 44) return null;
                int channels   = BitConverter.ToInt16(d, 22);
                int sampleRate = BitConverter.ToInt32(d, 24);
                int bits       = BitConverter.ToInt16(d, 34);
                // Clamps a zero or negative channel count to 1, so the later division by channels
                // cannot divide by zero.
                if (channels < 1) channels = 1;

                // find the 'data' chunk
                int i = 12, dataStart = -1, dataLen = 0;
                // The chunk walk starts at 12, after the RIFF id, its size and the WAVE tag. Each
                // chunk is a 4-byte id, a 4-byte size and the payload; a standard 16-byte fmt
                // chunk moves i from 12 to 36.
                while (i + 8 <= d.Length)
                {
                    string id  = System.Text.Encoding.ASCII.GetString(d, i, 4);
                    int    sz  = BitConverter.ToInt32(d, i + 4);
                    if (id == "data") { dataStart = i + 8; dataLen = sz; break; }
                    // Odd-sized chunks carry one pad byte, so a chunk with sz 17 advances i by 26
                    // rather than 25.
                    i += 8 + sz + (sz & 1);
                }
                if (dataStart < 0) return null;
                // A declared data size that runs past the buffer is cut down to the bytes present,
                // so truncated files still load.
                if (dataStart + dataLen > d.Length) dataLen = d.Length - dataStart;

                int bytesPerSample = bits / 8;
                if (bytesPerSample < 1) return null;
                // Integer division drops any trailing partial sample.
                int sampleCount = dataLen / bytesPerSample;
                float[] samples = new float[sampleCount];

                if (bits == 16)
                {
                    // Signed little-endian 16-bit values are divided by 32768, giving the range -1
                    // to just under 1. For example, -32768 becomes -1.0 and 16384 becomes 0.5.
                    for (int s = 0; s < sampleCount; s++)
                        samples[s] = BitConverter.ToInt16(d, dataStart + s * 2) / 32768f;
                }
                else if (bits == 8)
                {
                    // 8-bit WAV data is unsigned with silence at 128, so 0 maps to -1.0 and 255 to
                    // about 0.992.
                    for (int s = 0; s < sampleCount; s++)
                        samples[s] = (d[dataStart + s] - 128) / 128f;
                }
                else if (bits == 32)
                {
                    // 32-bit data is read as signed integer PCM; IEEE float samples would be
                    // misread.
                    for (int s = 0; s < sampleCount; s++)
                        samples[s] = BitConverter.ToInt32(d, dataStart + s * 4) / 2147483648f;
                }
                else { PPLog.Warn("ZahirVoice " + name + ": unsupported bits=" + bits); return null; }

                // The length argument counts frames per channel. For example, 88200 interleaved
                // stereo samples make 44100 frames, and SetData takes the interleaved array as it
                // is.
                AudioClip clip = AudioClip.Create(name, sampleCount / channels, channels, sampleRate, false);
                clip.SetData(samples, 0);
                PPLog.Debug("ZahirVoice loaded '" + name + "' (" + channels + "ch " + sampleRate + "Hz " + bits + "bit).");
                return clip;
            }
            catch (Exception e) { PPLog.Warn("ZahirVoice.ParseWav " + name + ": " + e.Message); return null; }
        }
    }
}
