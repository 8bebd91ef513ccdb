using System;
using UnityEngine;
using MelonLoader;

namespace PSYCHOPATH
{
    // The "news flash" -- all in one place so it's easy to disable.
    //
    // FOUND DEAD : the in-map curfew boards switch from the curfew text to
    //      "NEWS FLASH <PLAYER> FOUND DEAD" in yellow (crows-sound-effect).
    // MISSING    : the boards show "ATTENTION: <PLAYER> MISSING" in red (murder warning sting).
    // Both blink for the first seconds, then settle to a steady colour, and are re-asserted
    //      every frame while up so the curfew manager's own board updates can't overwrite them.
    //      The notice stays until ClearNotice.
    // PANIC      : every flash makes conscious NPCs briefly flee (+speed, "Scared" emote).
    // NOTICE     : the current notice can be packed into a string and restored on load.
    internal static class CurfewNews
    {
        private const float BlinkSeconds = 3f;
        /// <summary>
        /// (int)(Time.time * 2.5) changes every 0.4 s. Over BlinkSeconds that gives about 7 swaps
        /// between the colour and white.
        /// </summary>
        private const float BlinkHz = 2.5f;
        private const float PanicRange = 25f;
        private const float PanicSeconds = 60f;
        /// <summary>
        /// This multiplies the NPC's own multiplier, so 1.0 becomes 1.6 and 1.25 becomes 2.0.
        /// </summary>
        private const float SpeedMult = 1.6f;
        private const string PanicLabel = "PSYCHOPATH_panic";

        // Plain red for the missing alert.
        private static readonly Color NewsRed = new Color(1f, 0.18f, 0.18f);
        // Vivid YELLOW for the found-dead headline -- distinct from the red missing alert.
        private static readonly Color NewsYellow = new Color(1f, 0.85f, 0.1f);

        // How long the FOUND DEAD flash waits after the death before it fires (s).
        public static float NewsDelay = 10f;

        private enum NewsKind { FoundDead, Missing }

        private struct Pending
        {
            public string Name;
            public NewsKind Kind;
            public float At;
            public long Seq;
        }
        /// <summary>
        /// Keyed by board GetInstanceID. A non-empty map means a baseline is held.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Color> _origColors
            = new System.Collections.Generic.Dictionary<int, Color>();
        private static readonly System.Collections.Generic.List<Pending> _pending
            = new System.Collections.Generic.List<Pending>();
        /// <summary>
        /// The highest Seq fired so far. It starts at -1 so that the first stamp, 0, passes.
        /// </summary>
        private static long _lastAppliedSeq = -1;
        private static bool _flashing;
        private static bool _contested;
        private static float _flashStart;
        private static string _flashMsg;
        private static Color _flashColor;

        // The CURRENT notice the boards should show -- "ATTENTION: <NAME> MISSING" /
        // "NEWS FLASH <NAME> FOUND DEAD". Only ClearNotice drops it.
        private static string _noticeName;
        private static bool _noticeFoundDead;
        private static bool _hasNotice;

        /// <summary>
        /// The notice fields survive this. Tick later re-announces the notice silently once the
        /// curfew manager exists.
        /// </summary>
        public static void Reset()
        {
            _flashing = false;
            _contested = false;
            _flashMsg = null;
            _origColors.Clear();
            _pending.Clear();
            RevertAllPanic();
            try { CurfewModCompat.Reset(); } catch { }
        }

        // The CURRENT notice serialised for saving: "name" + "|D" / "|M", and nothing when
        // there is none.
        public static string PackNotice()
        {
            try
            {
                // An empty result round-trips: LoadNotice reads it as no notice.
                if (!_hasNotice || string.IsNullOrEmpty(_noticeName)) return "";
                return _noticeName + "|" + (_noticeFoundDead ? "D" : "M");
            }
            catch { return ""; }
        }

        // Restore a notice that was being announced at save time.
        public static void LoadNotice(string packed)
        {
            try
            {
                // Everything is cleared first, and _hasNotice is only set at the very end. Empty,
                // malformed or throwing input therefore leaves no notice rather than the previous
                // one.
                _hasNotice = false;
                _noticeName = null;
                _noticeFoundDead = false;
                if (string.IsNullOrEmpty(packed)) return;
                if (packed.IndexOf('|') >= 0)
                {
                    // The split is at the LAST bar, so a name that contains '|' round-trips. For
                    // example, "A|B|M" restores the name "A|B" as missing.
                    int bar = packed.LastIndexOf('|');
                    _noticeName = packed.Substring(0, bar);
                    // Only the first letter after the last bar counts, in any case. "D", "d" or
                    // "Dead" means found dead; anything else, including nothing, means missing.
                    _noticeFoundDead = packed.Substring(bar + 1).Trim().ToUpperInvariant().StartsWith("D");
                }
                else
                {
                    // tolerate an old ';'-packed or plain-name value left by an earlier build
                    string[] parts = packed.Split(';');
                    // The last non-empty segment wins, so "a;b;" gives "b". Values in this form
                    // always restore as missing.
                    for (int i = parts.Length - 1; i >= 0; i--)
                        if (!string.IsNullOrEmpty(parts[i])) { _noticeName = parts[i]; break; }
                    _noticeFoundDead = false;
                }
                // A bar with an empty name, such as "|D", leaves no notice.
                _hasNotice = !string.IsNullOrEmpty(_noticeName);
            }
            catch { }
        }

        // Drop the remembered text and stop the flash.
        public static void ClearNotice()
        {
            _hasNotice = false;
            _noticeName = null;
            _noticeFoundDead = false;
            // This only stops the per-frame repaint. Board text is not written back here.
            _flashing = false;
            // Restore the saved "before" board colours so the next flash captures a clean baseline.
            try { RestoreBoardColors(); } catch { }
        }

        public static void ScheduleFoundDead(string name, float delaySeconds)
        {
            try { _pending.Add(new Pending { Name = name, Kind = NewsKind.FoundDead, At = Time.time + delaySeconds, Seq = _seq++ }); }
            catch { }
        }

        public static void ScheduleMissing(string name, float delaySeconds)
        {
            try { _pending.Add(new Pending { Name = name, Kind = NewsKind.Missing, At = Time.time + delaySeconds, Seq = _seq++ }); }
            catch { }
        }

        /// <summary>
        /// Reset touches neither _seq nor _lastAppliedSeq, so stamps keep rising across resets.
        /// </summary>
        private static long _seq;

        private static void FoundDead(string name)
        {
            SetNotice(name, true);
            Announce(true);
        }

        private static void Missing(string name, bool playSfx = true)
        {
            SetNotice(name, false);
            Announce(playSfx);
        }

        private static void SetNotice(string name, bool foundDead)
        {
            _noticeName = name;
            _noticeFoundDead = foundDead;
            _hasNotice = true;
        }

        // "NEWS FLASH <PLAYER> FOUND DEAD" / "ATTENTION: <PLAYER> MISSING" -- names rendered
        // UPPERCASE like the rest of the boards.
        private static string NoticeText()
        {
            // For the name "jo" this gives "<b>NEWS FLASH</b>\nJO\nFOUND DEAD". The tags are
            // TextMeshPro rich text.
            return _noticeFoundDead
                ? "<b>NEWS FLASH</b>\n" + Up(_noticeName) + "\nFOUND DEAD"
                : "<b>ATTENTION:</b>\n" + Up(_noticeName) + "\nMISSING";
        }

        // Put the current notice on the boards, with its sting only when playSfx is set.
        private static void Announce(bool playSfx)
        {
            if (!_hasNotice) return;
            string sfx = playSfx ? (_noticeFoundDead ? "crows-sound-effect" : "murder warning") : null;
            TriggerNews(NoticeText(), sfx, _noticeFoundDead ? NewsYellow : NewsRed);
        }

        // Every flash colours the boards (re-asserted every frame -- see ReassertBoards) and
        // also panics NPCs (see PanicNpcs). The board colours are captured FIRST so they
        // can be restored later.
        private static void TriggerNews(string text, string sfx, Color color)
        {
            // This is a snapshot taken at each flash. Only while it is true does ReassertEarly
            // repaint as well.
            try { _contested = CurfewModCompat.ForeignPatchesActive; } catch { _contested = false; }
            // This runs before the first paint. While a baseline is held, capture is skipped, so a
            // second flash never records the first flash's colour as the "original".
            CaptureBoardColors();
            _flashMsg = text;
            _flashColor = color;
            // The start time is reset on every flash, so each new notice blinks again from the
            // start.
            _flashStart = Time.time;
            _flashing = true;
            try { ZahirVoice.PlaySfx(sfx, 1f); } catch { }
            // This also runs for the silent re-announce in Tick, so a notice restored from a save
            // panics NPCs as well.
            PanicNpcs();
            PPLog.Debug("Curfew news: " + text.Replace("\n", " ") + (_contested ? " [contested]" : ""));
        }

        public static void Tick()
        {
            // Deferred NEWS FLASHes -- fire at their scheduled moment. Each Pending carries a
            // sequence stamp, and one carrying an OLDER stamp than the newest already applied
            // just drops, so the board always shows the latest death/disappearance.
            if (_pending.Count > 0)
            {
                float now = Time.time;
                int j = 0;
                // This compacts in place. Entries that are not yet due are copied forward to index
                // j in their original order. Entries that fired or were dropped are overwritten,
                // and the leftover tail is trimmed below.
                for (int i = 0; i < _pending.Count; i++)
                {
                    Pending it = _pending[i];
                    if (now < it.At) { _pending[j++] = it; continue; }
                    // A due entry whose stamp is older than the newest one already fired is
                    // dropped. Example: A is scheduled with Seq 3 and a 10 s delay, then B with
                    // Seq 4 and a 2 s delay. B fires first, and A is dropped when it comes due
                    // because 3 < 4. Scheduling order decides which notice wins, not firing time.
                    if (it.Seq < _lastAppliedSeq) continue;           // superseded by a newer application
                    _lastAppliedSeq = it.Seq;
                    if (it.Kind == NewsKind.FoundDead) FoundDead(it.Name);
                    else Missing(it.Name, playSfx: true);
                }
                if (j < _pending.Count) _pending.RemoveRange(j, _pending.Count - j);
            }
            // A notice that is set but not on the boards (e.g. restored from a save) is put back
            // up, without its sting, once the curfew manager exists.
            if (_hasNotice && !_flashing
                && Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Law.CurfewManager>.InstanceExists)
                Announce(playSfx: false);
            // A flash is up -> re-assert it every frame so nothing can sneak the old text or the
            // default colour back.
            if (_flashing) ReassertBoards();
            if (_panicked.Count > 0) RevertExpiredPanic();
        }

        // --- board re-assertion ---------------------------------------------------
        // An announcement is a coloured notice, not static text:
        //   first ~3s after a fresh flash = a blink between its colour and white so it's unmissable;
        //   then it SETTLES to its steady colour so it's still a warning you see every time you
        //   glance at a board until it's cleared.

        // When other mods patch the curfew boards, re-assert them here too.
        public static void ReassertEarly()
        {
            if (_flashing && _contested) ReassertBoards();
        }

        private static void ReassertBoards()
        {
            if (!_flashing) return;
            float age = Time.time - _flashStart;
            // Live colour read every frame: blink for the first secs, then steady.
            Color live = (age < BlinkSeconds)
                ? ((((int)(Time.time * BlinkHz)) % 2 == 0) ? _flashColor : Color.white)
                : _flashColor;
            // Text and colour are written every frame, including after the colour has settled.
            SetAllBoards(_flashMsg, live);
        }

        // Write msg AND colour onto every board, skipping any board without a Label.
        private static void SetAllBoards(string msg, Color color)
        {
            try
            {
                // Without a manager nothing is painted, but _flashing stays set, so painting
                // resumes once the manager exists.
                if (!Il2CppScheduleOne.DevUtilities.NetworkSingleton<
                        Il2CppScheduleOne.Law.CurfewManager>.InstanceExists) return;
                var cm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<
                         Il2CppScheduleOne.Law.CurfewManager>.Instance;
                var arr = cm != null ? cm.VMSBoards : null;
                if (arr == null) return;
                for (int i = 0; i < arr.Length; i++)
                {
                    Il2CppScheduleOne.ObjectScripts.VMSBoard b = null;
                    try { b = arr[i]; } catch { continue; }          // empty / stale array slot → skip
                    if (b == null || b.Label == null) continue;
                    try
                    {
                        // Cast throws if the label is not a TMP_Text. The catch confines that to
                        // this board.
                        Il2CppTMPro.TMP_Text tmp = b.Label.Cast<Il2CppTMPro.TMP_Text>();
                        tmp.text = msg;
                        tmp.color = color;
                    }
                    catch { /* a severed label / bad pointer must not kill the pass */ }
                }
            }
            catch (Exception e) { PPLog.Debug("CurfewNews.SetAllBoards: " + e.Message); }
        }

        // Record every board label's ORIGINAL colour the first time we paint, so revert can
        // put it back. Skipped while colours are already captured.
        private static void CaptureBoardColors()
        {
            try
            {
                if (_origColors.Count > 0) return;
                if (!Il2CppScheduleOne.DevUtilities.NetworkSingleton<
                        Il2CppScheduleOne.Law.CurfewManager>.InstanceExists) return;
                var arr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<
                          Il2CppScheduleOne.Law.CurfewManager>.Instance?.VMSBoards;
                if (arr == null) return;
                for (int i = 0; i < arr.Length; i++)
                {
                    Il2CppScheduleOne.ObjectScripts.VMSBoard b = null;
                    try { b = arr[i]; } catch { continue; }
                    if (b == null || b.Label == null) continue;
                    try
                    {
                        Il2CppTMPro.TMP_Text tmp = b.Label.Cast<Il2CppTMPro.TMP_Text>();
                        // Boards missing at capture time get no entry, and RestoreBoardColors
                        // leaves them as they are.
                        _origColors[b.GetInstanceID()] = tmp.color;
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Restore the saved colours on all boards. Called from ClearNotice.
        private static void RestoreBoardColors()
        {
            try
            {
                // Without a manager or a board array, the baseline is dropped so that the next
                // flash captures a fresh one.
                if (!Il2CppScheduleOne.DevUtilities.NetworkSingleton<
                        Il2CppScheduleOne.Law.CurfewManager>.InstanceExists) { _origColors.Clear(); return; }
                var arr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<
                          Il2CppScheduleOne.Law.CurfewManager>.Instance?.VMSBoards;
                if (arr == null) { _origColors.Clear(); return; }
                for (int i = 0; i < arr.Length; i++)
                {
                    Il2CppScheduleOne.ObjectScripts.VMSBoard b = null;
                    try { b = arr[i]; } catch { continue; }
                    if (b == null || b.Label == null) continue;
                    try
                    {
                        Color c;
                        if (!_origColors.TryGetValue(b.GetInstanceID(), out c)) continue;
                        Il2CppTMPro.TMP_Text tmp = b.Label.Cast<Il2CppTMPro.TMP_Text>();
                        tmp.color = c;
                    }
                    catch { }
                }
            }
            catch { }
            // The map is emptied after every restore, so the next CaptureBoardColors re-reads live
            // colours.
            _origColors.Clear();
        }

        // World positions of every curfew news board. Empty if unavailable.
        private static System.Collections.Generic.List<Vector3> BoardPositions()
        {
            var list = new System.Collections.Generic.List<Vector3>();
            try
                {
                if (!Il2CppScheduleOne.DevUtilities.NetworkSingleton<
                        Il2CppScheduleOne.Law.CurfewManager>.InstanceExists) return list;
                var arr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<
                          Il2CppScheduleOne.Law.CurfewManager>.Instance?.VMSBoards;
                if (arr == null) return list;
                for (int i = 0; i < arr.Length; i++)
                    {
                    Il2CppScheduleOne.ObjectScripts.VMSBoard b = null;
                    try { b = arr[i]; } catch { continue; }
                    // Unlike the painting passes, boards without a Label are still listed here.
                    if (b == null) continue;
                    try { list.Add(b.transform.position); } catch { }
                }
            }
            catch { }
            return list;
        }

        // --- panic ----------------------------------------------------------------
        // Every conscious NPC (jinn and employees excepted) gets faster and briefly "Scared"
        // (PanicSeconds). The old speed is captured BEFORE changing it and restored when the
        // timer runs out, so nothing is left modified.

        private struct PanicState
        {
            public Il2CppScheduleOne.NPCs.NPC Npc;
            public Il2CppScheduleOne.NPCs.NPCMovement Mv;
            public float OldMul;
            public float Expiry;
        }
        private static readonly System.Collections.Generic.Dictionary<int, PanicState> _panicked
            = new System.Collections.Generic.Dictionary<int, PanicState>();

        private static string _scaredEmotion;
        private static float _emoteReassert;

        private static void PanicNpcs()
        {
            try
            {
                var reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
                if (reg == null) return;
                if (_scaredEmotion == null)
                {
                    try { _scaredEmotion = Il2CppScheduleOne.AvatarFramework.Emotions.DefaultEmotions.Scared; }
                    catch { }
                }
                int n = reg.Count;
                float until = Time.time + PanicSeconds;
                for (int i = 0; i < n; i++)
                {
                    Il2CppScheduleOne.NPCs.NPC np = null;
                    try { np = reg[i]; } catch { continue; }
                    if (np == null) continue;
                    // Jinn and employees must NOT flee the news.
                    if (ZahirNPC.IsZahir(np)) continue;
                    try
                    {
                        if (np.TryCast<Il2CppScheduleOne.Employees.Employee>() != null) continue;
                    }
                    catch { }
                    bool conscious = false;
                    // An NPC with no Health component counts as alive.
                    try { conscious = np.IsConscious && (np.Health == null || !np.Health.IsDead); }
                    catch { }
                    if (!conscious) continue;
                    int id;
                    try { id = np.GetInstanceID(); } catch { continue; }

                    // An NPC that is already panicking only gets its expiry pushed out. The boost
                    // is not stacked, and OldMul stays the pre-panic value.
                    if (_panicked.ContainsKey(id))
                    {
                        // Already panicking -> keep it alive a bit longer (refreshed on each news).
                        var s = _panicked[id]; s.Expiry = until; _panicked[id] = s;
                        continue;
                    }

                    Panic(np, id, until);
                }
            }
            catch (Exception e) { PPLog.Debug("CurfewNews.PanicNpcs: " + e.Message); }
        }

        private static void Panic(Il2CppScheduleOne.NPCs.NPC npc, int id, float expiry)
        {
            Il2CppScheduleOne.NPCs.NPCMovement mv = null;
            // This stays 1 when Movement is missing or unreadable. With mv null, RevertOne
            // restores no speed.
            float old = 1f;
            try
            {
                mv = npc.Movement;
                if (mv != null)
                {
                    old = mv.MoveSpeedMultiplier;
                    mv.MoveSpeedMultiplier = old * SpeedMult;
                }
            }
            catch { }
            try
            {
                var em = npc.Avatar != null ? npc.Avatar.EmotionManager : null;
                if (em != null) em.AddEmotionOverride(PanicEmotion, PanicLabel, PanicSeconds, 10);
            }
            catch { }
            // The NPC is recorded even if the speed or emote step failed, so its id is not
            // re-panicked until it expires.
            _panicked[id] = new PanicState { Npc = npc, Mv = mv, OldMul = old, Expiry = expiry };
        }

        // The emotion shown while panicking.
        private const string PanicEmotion = "Scared";

        private static void RevertExpiredPanic()
        {
            float now = Time.time;
            // This runs every frame, so the scared emote is only renewed every 0.5 s to avoid
            // restarting the face pose's blend constantly.
            _emoteReassert -= Time.deltaTime;
            // With _emoteReassert starting at 0, the first pass renews. After that it renews at
            // most every 0.5 s, whatever the frame rate.
            bool renewEmote = _emoteReassert <= 0f;
            if (renewEmote) _emoteReassert = 0.5f;
            System.Collections.Generic.List<int> done = null;
            foreach (var kv in _panicked)
            {
                var s = kv.Value;
                if (now >= s.Expiry)
                {
                    (done ?? (done = new System.Collections.Generic.List<int>())).Add(kv.Key);
                    RevertOne(s);
                }
                else
                {
                    // Keep the flee-speed boost applied (cheap idempotent write)...
                    try { if (s.Mv != null) s.Mv.MoveSpeedMultiplier = s.OldMul * SpeedMult; }
                    catch { }
                    // ...and keep the Scared emote up for the whole panic window, renewed only
                    // when the gate above allows it.
                    if (renewEmote)
                    {
                        try
                        {
                            var em = (s.Npc != null && s.Npc.Avatar != null) ? s.Npc.Avatar.EmotionManager : null;
                            if (em != null) em.AddEmotionOverride(PanicEmotion, PanicLabel, PanicSeconds, 10);
                        }
                        catch { }
                    }
                }
            }
            if (done != null)
            {
                for (int i = 0; i < done.Count; i++) _panicked.Remove(done[i]);
            }
        }

        private static void RevertAllPanic()
        {
            foreach (var kv in _panicked) RevertOne(kv.Value);
            _panicked.Clear();
        }

        private static void RevertOne(PanicState s)
        {
            // The pre-panic value is written back absolutely. Any change the game made during the
            // panic is overwritten.
            try { if (s.Mv != null) s.Mv.MoveSpeedMultiplier = s.OldMul; }
            catch { }
            try
            {
                var em = (s.Npc != null && s.Npc.Avatar != null) ? s.Npc.Avatar.EmotionManager : null;
                if (em != null) em.RemoveEmotionOverride(PanicLabel);
            }
            catch { }
        }

        // Board text carries the name uppercase, like the rest of the in-world boards.
        private static string Up(string s)
        {
            // A null or empty name shows "AN NPC". Invariant casing keeps the output the same
            // under every culture.
            try { return string.IsNullOrEmpty(s) ? "AN NPC" : s.ToUpperInvariant(); }
            catch { return s; }
        }
    }
}
