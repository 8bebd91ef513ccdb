/*
 * Runs a repeating quest loop that hands the player one named NPC at a time to kill in a set way,
 * and moves the order through phases kept in PsychoState as the game ticks. Tick takes a frame
 * delta and branches on PsychoState.Phase: it issues the next order, counts down the cooldown,
 * polls for the ritual paint circle, polls the body drag, or watches the living target, and a
 * half-second timer refreshes the quest marker. Orders come from KillOrders through a saved random
 * permutation (OrderShuffle) indexed by KillCount, and the kill method comes from a saved shuffle
 * bag (KillBag), so both survive a save and load. NotifyNpcDied moves an order out of AwaitKill,
 * and CompleteKill, FailDrag, FailTorture and SkipStaleOrder each raise KillCount and enter
 * Cooldown. When AssignNext finds no order left it declares the win, and TickEndgame later resets
 * everything on a following morning.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.AI;

namespace PSYCHOPATH
{
    internal static class KillQuestManager
    {
        /// <summary>
        /// Gold bar value paid by CompleteKill; the failure and skip paths pay nothing.
        /// </summary>
        private const float RewardCash = 1000f;
        /// <summary>
        /// Radius around MarkedPos that is searched for the ritual circle and for stray paint.
        /// </summary>
        private const float RitualRadius = 3.5f;
        /// <summary>
        /// Seconds spent in Cooldown after an order ends before AssignNext is called again.
        /// </summary>
        private const float CooldownSeconds = 3f;
        /// <summary>
        /// UpdateMarker adds 0.5 per refresh, so 60 refreshes without reaching the target skip the
        /// order.
        /// </summary>
        private const float UnfindableSkipSeconds = 30f;
        /// <summary>
        /// Minimum seconds of ticking between two idle nags, even when several nag stages are
        /// overdue at once.
        /// </summary>
        private const float NagThrottleSeconds = 8f;
        /// <summary>
        /// Real seconds (Time.time) that must pass after the last kill, skip, reset or load rebuild
        /// before any nag, whatever the in-game day count says.
        /// </summary>
        private const float NagRealtimeFloor = 240f;
        public const string CurseReminder = "The only way to break the curse is to kill when I say, how I say.";

        /// <summary>
        /// Counted down only in the Cooldown phase; when it reaches zero or below, the next order
        /// is assigned.
        /// </summary>
        private static float _cooldown;
        /// <summary>
        /// Set on the win so Tick does nothing more until DoWinReset clears it.
        /// </summary>
        private static bool _allDone;
        /// <summary>
        /// False means the next active Tick calls RebuildAfterLoad once, and then it is set.
        /// </summary>
        private static bool _reissued;
        /// <summary>
        /// Countdown to the next UpdateMarker call, reloaded to 0.5 s.
        /// </summary>
        private static float _poiTimer;
        /// <summary>
        /// Countdown between ritual-circle polls, reloaded to 0.4 s.
        /// </summary>
        private static float _ritualTimer;
        /// <summary>
        /// Lets only one wrong-paint warning through per ritual; NotifyNpcDied clears it when a new
        /// body needs marking.
        /// </summary>
        private static bool _wrongMarkWarned;
        /// <summary>
        /// Seconds of ticking in which a revealed target could not be reached; reset whenever the
        /// target is reached or changes.
        /// </summary>
        private static float _unfindableTimer;
        /// <summary>
        /// Seconds since the last nag, checked against NagThrottleSeconds.
        /// </summary>
        private static float _sinceNag;
        /// <summary>
        /// Time.time of the last kill, skip, reset or rebuild, checked against NagRealtimeFloor.
        /// </summary>
        private static float _lastKillRealTime;
        /// <summary>
        /// Cached result of ResolveTargetNpc; set to null whenever the target changes so a stale
        /// NPC is not reused.
        /// </summary>
        private static NPC _targetNpc;
        /// <summary>
        /// In-memory copy of the saved permutation string; _shuffle[KillCount] is the KillOrders
        /// index of the current order.
        /// </summary>
        private static int[] _shuffle;
        /// <summary>
        /// Kill-type indices still to be drawn from the current bag; null until EnsureBag loads or
        /// refills it.
        /// </summary>
        private static List<int> _bag;
        /// <summary>
        /// Countdown between dead-target checks in AwaitKill.
        /// </summary>
        private static float _staleCheckTimer;
        /// <summary>
        /// Kill type drawn last, so RefillBag can avoid drawing the same type twice in a row across
        /// a bag boundary.
        /// </summary>
        private static KillType? _lastKill;
        /// <summary>
        /// KillBag stores indices into this array, so changing its order changes the meaning of
        /// saved bags.
        /// </summary>
        private static readonly KillType[] _killPool = new KillType[] { KillType.Circle, KillType.Hide, KillType.Altar, KillType.Torture };

        /// <summary>
        /// Clears the session-only fields. Setting _bag and _shuffle to null makes the next draw
        /// reload them from the saved strings, and setting _reissued to false makes the first
        /// active Tick rebuild the quest entry.
        /// </summary>
        public static void ResetSessionFlags()
        {
            _reissued = false;
            _allDone = false;
            _targetNpc = null;
            _poiTimer = 0f;
            _unfindableTimer = 0f;
            _sinceNag = 0f;
            _bag = null;
            _shuffle = null;
            _lastKill = null;
            _lastKillRealTime = Time.time;
            try { KillQuest.Clear(); } catch { }
        }

        public static void Tick(float dt)
        {
            // Enum values are compared by their declared order, so any phase declared before
            // ContractAccepted keeps the manager idle.
            if (PsychoState.Phase < PsychoPhase.ContractAccepted) return;
            if (ZahirNPC.IsIntroCameoActive) return;
            // The rebuild runs before the _allDone and QuestKillMode checks, so it happens once
            // per session even while quest mode is off.
            if (!_reissued)
            {
                _reissued = true;
                RebuildAfterLoad();
            }
            if (_allDone) return;
            // With quest mode off, the marker is hidden on every tick and no phase logic runs, so
            // the current order stays frozen until the mode is turned back on.
            if (!ModConfig.QuestKillMode)
            {
                try { KillQuest.SetMarkerVisible(false); } catch { }
                return;
            }

            TickNag(dt);
            switch (PsychoState.Phase)
            {
                // AssignNext moves the phase to AwaitKill, or to KillAcceptable on a win, so this
                // case fires for only one tick.
                case PsychoPhase.ContractAccepted:
                    AssignNext();
                    break;
                case PsychoPhase.Cooldown:
                    _cooldown -= dt;
                    if (_cooldown <= 0f) AssignNext();
                    break;
                case PsychoPhase.AwaitRitualSpray:
                    _ritualTimer -= dt;
                    if (_ritualTimer <= 0f)
                    {
                        // The body position is read again on every poll so that the circle check
                        // follows a body that has shifted; a zero result from ResolveBodyPos means
                        // the read failed, and the old MarkedPos is kept.
                        _ritualTimer = 0.4f;
                        try
                        {
                            NPC target = ResolveTargetNpc(PsychoState.CurrentTargetName);
                            if (target != null)
                            {
                                Vector3 bodyPos = ResolveBodyPos(target);
                                if (bodyPos != Vector3.zero) PsychoState.MarkedPos = bodyPos;
                            }
                        }
                        catch { }
                        // A full circle completes the kill; if there is paint but no circle, the
                        // player is warned once.
                        if (GroundGraffiti.RitualCircleNear(PsychoState.MarkedPos, RitualRadius))
                        {
                            CompleteKill();
                        }
                        else if (!_wrongMarkWarned && GroundGraffiti.HasPaintNear(PsychoState.MarkedPos, RitualRadius))
                        {
                            _wrongMarkWarned = true;
                            NotifyHelper.Banner("That is not the mark — a WHITE circle, all the way around the body.", 6f);
                        }
                    }
                    break;
                case PsychoPhase.AwaitDrag:
                    // Failed is checked only when Tick did not report success, so a success on the
                    // same tick wins.
                    if (BodyDragManager.Tick(dt)) CompleteKill();
                    else if (BodyDragManager.Failed) FailDrag();
                    break;
                case PsychoPhase.AwaitKill:
                    // While the order still waits on the talk, neither the torture mechanic nor
                    // the dead-target check runs, so the order cannot move forward before it is
                    // revealed.
                    if (!PsychoState.OrderPendingTalk && PsychoState.CurrentKill == KillType.Torture) TortureMechanic.Tick(dt);
                    if (!PsychoState.OrderPendingTalk) CheckStaleTarget(dt);
                    break;
            }

            // Marker work is limited to every 0.5 s of delta; the 0.5 that UpdateMarker adds to
            // _unfindableTimer depends on this interval.
            _poiTimer -= dt;
            if (_poiTimer <= 0f)
            {
                _poiTimer = 0.5f;
                UpdateMarker();
            }
        }

        /// <summary>
        /// Turning the mode on clears _reissued so the next Tick rebuilds the entry from the
        /// current state; turning it off clears the entry, and Tick then keeps the marker hidden.
        /// </summary>
        public static void OnQuestKillModeChanged(bool on)
        {
            if (on)
            {
                _reissued = false;
            }
            else
            {
                try { KillQuest.Clear(); } catch { }
            }
        }

        /// <summary>
        /// Reveals a pending order when the player talks to Zahir. It does nothing unless an order
        /// is pending and has a target name. It clears the pending flag, speaks the curse line only
        /// the first time it is revealed, and shows the instruction (or "Target: name" when there
        /// is none). It then points the marker at the target, or at the player if the target cannot
        /// be resolved. Torture orders start their mechanic here.
        /// </summary>
        public static void OnPlayerTalkedToZahir()
        {
            try
            {
                if (!PsychoState.OrderPendingTalk) return;
                if (string.IsNullOrEmpty(PsychoState.CurrentTargetName)) return;
                PsychoState.OrderPendingTalk = false;
                if (!PsychoState.CurseSpoken)
                {
                    PsychoState.CurseSpoken = true;
                    NotifyHelper.Banner(CurseReminder, 7f);
                    try { ZahirVoice.Say("kill for gold kill how i say", 1f); } catch { }
                }
                NotifyHelper.Banner(string.IsNullOrEmpty(PsychoState.InstructionText)
                    ? "Target: " + PsychoState.CurrentTargetName
                    : PsychoState.InstructionText, 9f);
                // The unreachable count restarts at the reveal, so a target that could not be
                // reached earlier gets a full 30 s.
                _unfindableTimer = 0f;
                KillQuest.SetMarkerVisible(true);
                NPC target = ResolveTargetNpc(PsychoState.CurrentTargetName);
                if (target != null)
                {
                    // May replace the stored name with the NPC's full name before
                    // KillObjectiveText builds the objective from it.
                    AdoptResolvedName(target);
                    try { KillQuest.MoveTo(target.transform.position); } catch { }
                }
                else
                {
                    ParkMarkerOnPlayer();
                }
                KillQuest.SetText(KillObjectiveText());
                KillQuest.ApplyIcon();
                if (PsychoState.CurrentKill == KillType.Torture)
                {
                    try { TortureMechanic.OnOrderRevealed(); } catch { }
                }
                PPLog.Debug("Order revealed by talk: " + PsychoState.CurrentTargetName);
            }
            catch (Exception ex)
            {
                PPLog.Error("OnPlayerTalkedToZahir: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the quest entry to match the loaded phase. ContractAccepted returns early
        /// because AssignNext creates the entry on the same tick. A pending talk takes priority, so
        /// a pending order shows the talk text and its torture setup is not re-armed until the
        /// talk. Any other phase creates no entry.
        /// </summary>
        private static void RebuildAfterLoad()
        {
            try
            {
                _lastKillRealTime = Time.time;
                // The nag floor is restarted before the phase checks, so a freshly loaded save
                // never nags in its first 240 seconds.
                if (PsychoState.Phase == PsychoPhase.ContractAccepted) return;
                string text;
                Vector3 pos = Vector3.zero;
                if (PsychoState.OrderPendingTalk)
                {
                    text = "Talk to Zahir for your orders";
                }
                else if (PsychoState.Phase == PsychoPhase.AwaitKill)
                {
                    text = KillObjectiveText();
                    NPC target = ResolveTargetNpc(PsychoState.CurrentTargetName);
                    if (target != null) pos = target.transform.position;
                    // A revealed torture order is re-armed, so the curse item is registered and
                    // given back where the load left the player without it.
                    if (PsychoState.CurrentKill == KillType.Torture)
                    {
                        try { TortureMechanic.OnOrderRevealed(); } catch { }
                    }
                }
                else if (PsychoState.Phase == PsychoPhase.AwaitRitualSpray)
                {
                    text = "Mark the body";
                    pos = PsychoState.MarkedPos;
                    try
                    {
                        NPC target = ResolveTargetNpc(PsychoState.CurrentTargetName);
                        // Registers the target's body with SuspicionManager again, as
                        // NotifyNpcDied did before the save.
                        if (target != null) SuspicionManager.RegisterContractBody(target);
                    }
                    catch { }
                }
                else if (PsychoState.Phase == PsychoPhase.AwaitDrag)
                {
                    text = "Hide the body";
                    pos = PsychoState.HidePos;
                    // Picks up the drag from the saved state; HidePos then gives the marker its
                    // position.
                    try { BodyDragManager.Resume(); } catch { }
                }
                else
                {
                    return;
                }
                // pos stays zero when the target cannot be resolved; the next UpdateMarker call
                // moves the marker.
                KillQuest.EnsureCreated(text, pos);
            }
            catch (Exception ex)
            {
                PPLog.Warn("RebuildAfterLoad: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the marker in step with the phase. In AwaitKill there are three outcomes: a
        /// supplier or employee target is skipped at once; a target on the navmesh is followed;
        /// otherwise, once the NPC registry looks loaded, the marker sits on the player and the
        /// unreachable timer grows until the order is skipped. While the registry is not loaded,
        /// none of this runs and the timer does not grow.
        /// </summary>
        private static void UpdateMarker()
        {
            try
            {
                if (PsychoState.OrderPendingTalk)
                {
                    KillQuest.SetMarkerVisible(false);
                    return;
                }
                KillQuest.SetMarkerVisible(true);
                if (PsychoState.Phase == PsychoPhase.AwaitKill)
                {
                    NPC target = ResolveTargetNpc(PsychoState.CurrentTargetName);
                    Vector3 targetPos = Vector3.zero;
                    bool onNavMesh = false;
                    if (target != null)
                    {
                        try { targetPos = target.transform.position; } catch { }
                        try
                        {
                            NavMeshHit hit;
                            // Sampling within 6 m on all areas (NavMesh.AllAreas) decides whether the
                            // player can path to the target.
                            onNavMesh = NavMesh.SamplePosition(targetPos, out hit, 6f, NavMesh.AllAreas);
                        }
                        catch { }
                    }

                    if (target != null && IsSupplierOrEmployee(target))
                    {
                        // Advances to the next slot with no reward, and without touching
                        // LastKillDay or the nag stage.
                        PPLog.Debug("Target '" + PsychoState.CurrentTargetName + "' is a supplier/employee -> skipping order.");
                        _unfindableTimer = 0f;
                        PsychoState.KillCount++;
                        AssignNext();
                    }
                    else if (target != null && onNavMesh)
                    {
                        _unfindableTimer = 0f;
                        // The objective text is rewritten only when the resolved name actually
                        // differs from the stored one.
                        if (AdoptResolvedName(target)) KillQuest.SetText(KillObjectiveText());
                        try { KillQuest.MoveTo(targetPos); } catch { }
                    }
                    else if (WorldNpcsLoaded())
                    {
                        if (target != null)
                        {
                            PPLog.Debug("Target '" + PsychoState.CurrentTargetName + "' resolved off-navmesh at " + targetPos.ToString() + " -> counting toward skip.");
                        }
                        ParkMarkerOnPlayer();
                        // 0.5 matches the _poiTimer interval, so the total tracks seconds: after
                        // 60 refreshes it reaches 30 and the order is skipped.
                        _unfindableTimer += 0.5f;
                        if (_unfindableTimer >= UnfindableSkipSeconds)
                        {
                            PPLog.Warn("Target '" + PsychoState.CurrentTargetName + "' unreachable for " + UnfindableSkipSeconds.ToString() + "s -> skipping order.");
                            _unfindableTimer = 0f;
                            PsychoState.KillCount++;
                            AssignNext();
                        }
                    }
                }
                else if (PsychoState.Phase == PsychoPhase.AwaitRitualSpray)
                {
                    try { KillQuest.MoveTo(PsychoState.MarkedPos); } catch { }
                }
                else if (PsychoState.Phase == PsychoPhase.AwaitDrag)
                {
                    try { KillQuest.MoveTo(PsychoState.HidePos); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reminds the idle player with a growing gap between reminders. _sinceNag always grows; a
        /// nag also needs no pending reset, 240 real seconds since the last kill, valid day
        /// numbers, at least one idle day, idle days at or above the current stage's threshold, and
        /// the throttle to have passed. Example: last kill on day 5, today day 8, stage 0: 3 ≥ 1
        /// fires and moves to stage 1, then 3 ≥ 3 fires again 8 s later, and stage 2 needs 6 days,
        /// so the nags stop.
        /// </summary>
        private static void TickNag(float dt)
        {
            _sinceNag += dt;
            if (PsychoState.ResetPending) return;
            if (Time.time - _lastKillRealTime < NagRealtimeFloor) return;
            int today = CurrentElapsedDays();
            // Negative values mean the day is not known yet, or no idle clock has started before
            // the first order is issued.
            if (today < 0 || PsychoState.LastKillDay < 0) return;
            int idleDays = today - PsychoState.LastKillDay;
            if (idleDays < 1) return;
            if (idleDays < NagThreshold(PsychoState.NagStage)) return;
            if (_sinceNag < NagThrottleSeconds) return;
            _sinceNag = 0f;
            PsychoState.NagStage++;
            NotifyHelper.Banner(CurseReminder, 7f);
            try { ZahirVoice.Say("kill kill kill_T", 1f); } catch { }
            PPLog.Debug("Idle nag — " + idleDays.ToString() + " day(s) without a kill (stage " + PsychoState.NagStage.ToString() + ").");
        }

        /// <summary>
        /// Idle days needed before the nag at each stage: 1, 3, 6, 12, and after that 12 for each
        /// stage above 2 (stage 4 needs 24, stage 5 needs 36).
        /// </summary>
        private static int NagThreshold(int stage)
        {
            switch (stage)
            {
                case 0: return 1;
                case 1: return 3;
                case 2: return 6;
                case 3: return 12;
                default: return 12 * (stage - 2);
            }
        }

        /// <summary>
        /// Treats the world as loaded only when the registry holds more than 10 NPCs, so a partly
        /// filled registry during a load does not count a target as unreachable. Any exception also
        /// reads as not loaded.
        /// </summary>
        private static bool WorldNpcsLoaded()
        {
            try
            {
                var registry = NPCManager.NPCRegistry;
                return registry != null && registry.Count > 10;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the cached NPC while its GameObject still exists and its name still matches. An
        /// exception while checking the cache (such as a destroyed object) clears the cache.
        /// Otherwise it scans the registry and caches the first match. It returns null for an empty
        /// name or no match.
        /// </summary>
        private static NPC ResolveTargetNpc(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            try
            {
                if (_targetNpc != null && _targetNpc.gameObject != null && NameMatches(_targetNpc, fullName)) return _targetNpc;
            }
            catch
            {
                _targetNpc = null;
            }
            try
            {
                var registry = NPCManager.NPCRegistry;
                if (registry != null)
                {
                    for (int i = 0; i < registry.Count; i++)
                    {
                        NPC npc = registry[i];
                        if (npc != null && NameMatches(npc, fullName))
                        {
                            _targetNpc = npc;
                            return npc;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Picks the next order by walking the shuffled slots from KillCount, making at most one
        /// attempt per order. A target already dead or missing raises KillCount and moves on. A
        /// null order ends the search and leads to the win branch. If the candidate cannot be
        /// reached, a later reachable order may be swapped into its slot.
        /// </summary>
        private static void AssignNext()
        {
            KillOrder next = null;
            for (int attempt = 0; attempt < KillOrders.Count; attempt++)
            {
                KillOrder order = KillOrders.Get(ShuffledIndex(PsychoState.KillCount));
                if (order == null) break;
                if (KillRegistry.IsNameDeadOrMissing(order.FullName))
                {
                    PPLog.Debug("AssignNext: '" + order.FullName + "' already dead/missing -> skipping order #" + PsychoState.KillCount.ToString() + ".");
                    PsychoState.KillCount++;
                    continue;
                }
                // The order is read again only if the swap happened; otherwise the unreachable
                // order is still issued, and UpdateMarker's skip timer deals with it.
                if (!IsCandidateReachable(order) && TrySwapForwardReachable(PsychoState.KillCount))
                    order = KillOrders.Get(ShuffledIndex(PsychoState.KillCount));
                next = order;
                break;
            }

            // No order left: the contract is won. Quest mode is turned off, companion mode on, and
            // ResetPending with WinDay set lets TickEndgame reset everything on a later morning.
            if (next == null)
            {
                _allDone = true;
                try { KillQuest.CompleteEntry(true); } catch { }
                NotifyHelper.Banner("Zahir is satisfied. The contract is complete. The gold is yours.", 10f);
                try { MickMessaging.SendWinOffer(); } catch { }
                PsychoState.ZahirIsYours = true;
                try { ModConfig.SetQuestKillMode(false); } catch { }
                try { ModConfig.SetCompanionMode(true); } catch { }
                try { FinalEvent.Play(); } catch { }
                PsychoState.ResetPending = true;
                PsychoState.WinDay = CurrentElapsedDays();
                PsychoState.Phase = PsychoPhase.KillAcceptable;
                PPLog.Info("WIN — all kill orders complete (" + PsychoState.KillCount.ToString() + "). Zahir is YOURS now. Reset pending (winDay=" + PsychoState.WinDay.ToString() + ").");
                return;
            }

            _targetNpc = null;
            _unfindableTimer = 0f;
            PsychoState.CurrentTargetName = next.FullName;
            // The kill type is drawn first because ApplyKillTypeFlags and ComposeInstruction read
            // CurrentKill; a torture order may then replace both the target name and the
            // instruction.
            PsychoState.CurrentKill = RollKillType();
            ApplyKillTypeFlags();
            PsychoState.InstructionText = ComposeInstruction(next);
            if (PsychoState.CurrentKill == KillType.Torture) RetargetTortureToActive();
            PsychoState.Phase = PsychoPhase.AwaitKill;
            PsychoState.OrderPendingTalk = true;
            // A negative LastKillDay means no idle clock is running yet, so the first order starts
            // it today at nag stage 0.
            if (PsychoState.LastKillDay < 0)
            {
                PsychoState.LastKillDay = CurrentElapsedDays();
                PsychoState.NagStage = 0;
                _lastKillRealTime = Time.time;
            }
            // The entry starts with the talk text and the marker hidden; OnPlayerTalkedToZahir
            // later shows the real objective and position.
            KillQuest.EnsureCreated("Talk to Zahir for your orders", Vector3.zero);
            KillQuest.SetMarkerVisible(false);
            NotifyHelper.Banner("Zahir has new orders. Find him and talk.", 6f);
            PPLog.Debug("Kill order #" + PsychoState.KillCount.ToString() + " pending talk: " + next.FullName + " (type=" + PsychoState.CurrentKill.ToString() + ", hideAfter=" + PsychoState.HideAfter.ToString() + ")");
        }

        /// <summary>
        /// Maps a kill count to an order index through the permutation. Counts outside it pass
        /// through unchanged: with 12 orders, count 12 returns 12, and that goes straight to
        /// KillOrders.Get.
        /// </summary>
        private static int ShuffledIndex(int killCount)
        {
            EnsureShuffle();
            if (_shuffle != null && killCount >= 0 && killCount < _shuffle.Length) return _shuffle[killCount];
            return killCount;
        }

        /// <summary>
        /// Keeps the cached permutation while the saved string is non-empty and the length still
        /// matches the order count. Otherwise it accepts the saved string only if it is a true
        /// permutation of 0..count-1: "2,0,1" passes for 3 orders, while "2,2,1" (a duplicate) or
        /// any entry count other than 3 fails. On failure it rolls a fresh shuffle and saves it.
        /// </summary>
        private static void EnsureShuffle()
        {
            int count = KillOrders.Count;
            // An empty saved string drops the cached array, so a cleared state always gets a newly
            // rolled order.
            if (string.IsNullOrEmpty(PsychoState.OrderShuffle)) _shuffle = null;
            if (_shuffle != null && _shuffle.Length == count) return;

            if (!string.IsNullOrEmpty(PsychoState.OrderShuffle))
            {
                string[] parts = PsychoState.OrderShuffle.Split(',');
                if (parts.Length == count)
                {
                    int[] parsed = new int[count];
                    HashSet<int> seen = new HashSet<int>();
                    bool valid = true;
                    for (int i = 0; i < count; i++)
                    {
                        if (!int.TryParse(parts[i], out parsed[i]) || parsed[i] < 0 || parsed[i] >= count || !seen.Add(parsed[i]))
                        {
                            valid = false;
                            break;
                        }
                    }
                    if (valid)
                    {
                        _shuffle = parsed;
                        return;
                    }
                }
            }

            int[] order = new int[count];
            for (int i = 0; i < count; i++) order[i] = i;
            // Fisher–Yates shuffle; the integer Random.Range excludes its upper bound, so j falls
            // in 0..i and every permutation is equally likely.
            for (int i = count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int tmp = order[i];
                order[i] = order[j];
                order[j] = tmp;
            }
            _shuffle = order;
            PsychoState.OrderShuffle = string.Join(",", order);
            PPLog.Debug("Rolled a fresh random target order (" + count.ToString() + " targets).");
        }

        /// <summary>
        /// False for a null order, no matching NPC, a supplier or employee, an unreadable
        /// transform, or no navmesh within 6 m. Unlike IsNpcActiveReachable, it does not reject
        /// dead NPCs or NPCs inside buildings.
        /// </summary>
        private static bool IsCandidateReachable(KillOrder candidate)
        {
            try
            {
                if (candidate == null) return false;
                NPC npc = FindNpcByName(candidate.FullName);
                if (npc == null) return false;
                if (IsSupplierOrEmployee(npc)) return false;
                Vector3 pos;
                try
                {
                    pos = npc.transform.position;
                }
                catch
                {
                    return false;
                }
                NavMeshHit hit;
                return NavMesh.SamplePosition(pos, out hit, 6f, NavMesh.AllAreas);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the first later slot whose order is alive and reachable, swaps it into slot, and
        /// saves the new permutation. Earlier slots are never touched, so finished orders keep
        /// their places. Example: if slot 3 is unreachable and slot 5 is reachable, they swap, and
        /// the unreachable order comes up again at slot 5.
        /// </summary>
        private static bool TrySwapForwardReachable(int slot)
        {
            try
            {
                EnsureShuffle();
                if (_shuffle == null || slot < 0 || slot >= _shuffle.Length) return false;
                for (int i = slot + 1; i < _shuffle.Length; i++)
                {
                    KillOrder order = KillOrders.Get(_shuffle[i]);
                    if (order == null || KillRegistry.IsNameDeadOrMissing(order.FullName)) continue;
                    if (!IsCandidateReachable(order)) continue;
                    int tmp = _shuffle[slot];
                    _shuffle[slot] = _shuffle[i];
                    _shuffle[i] = tmp;
                    PsychoState.OrderShuffle = string.Join(",", _shuffle);
                    PPLog.Debug("AssignNext: deferred an unreachable target; pulled a reachable order into slot " + slot.ToString() + ".");
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// An uncached registry scan; unlike ResolveTargetNpc it leaves _targetNpc alone, so
        /// checking candidates does not replace the current target.
        /// </summary>
        private static NPC FindNpcByName(string name)
        {
            try
            {
                var registry = NPCManager.NPCRegistry;
                if (registry != null)
                {
                    for (int i = 0; i < registry.Count; i++)
                    {
                        NPC npc = registry[i];
                        if (npc != null && NameMatches(npc, name)) return npc;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A stricter reachability test used for torture: it also rejects dead NPCs and NPCs inside
        /// a building. If reading Health or isInBuilding throws, that check is skipped rather than
        /// rejecting the NPC.
        /// </summary>
        private static bool IsNpcActiveReachable(NPC npc)
        {
            try
            {
                if (npc == null) return false;
                if (IsSupplierOrEmployee(npc)) return false;
                try
                {
                    NPCHealth health = npc.Health;
                    if (health != null && health.IsDead) return false;
                }
                catch { }
                try
                {
                    if (npc.isInBuilding) return false;
                }
                catch { }
                Vector3 pos;
                try
                {
                    pos = npc.transform.position;
                }
                catch
                {
                    return false;
                }
                NavMeshHit hit;
                return NavMesh.SamplePosition(pos, out hit, 6f, NavMesh.AllAreas);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsSupplierOrEmployee(NPC npc)
        {
            if (npc == null) return false;
            try
            {
                if (npc.TryCast<Supplier>() != null) return true;
            }
            catch { }
            try
            {
                if (npc.TryCast<Employee>() != null) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Torture needs a victim who is out and about. From the current slot onward, it picks the
        /// list NPC that is active, reachable and closest to the player, and swaps that NPC into
        /// the current slot. If there is none, it falls back to the closest active world NPC that
        /// is not Zahir and not already dead or missing; in that case the shuffle is left as it is
        /// and only the name and instruction change. If nothing qualifies, the original target
        /// stays.
        /// </summary>
        private static void RetargetTortureToActive()
        {
            try
            {
                Player player = Player.Local;
                // With no local player, distances are measured from the world origin.
                Vector3 playerPos = (player != null && player.transform != null) ? player.transform.position : Vector3.zero;
                EnsureShuffle();

                int bestSlot = -1;
                float bestDistance = float.MaxValue;
                if (_shuffle != null)
                {
                    for (int slot = PsychoState.KillCount; slot < _shuffle.Length; slot++)
                    {
                        KillOrder order = KillOrders.Get(_shuffle[slot]);
                        if (order == null || KillRegistry.IsNameDeadOrMissing(order.FullName)) continue;
                        NPC npc = FindNpcByName(order.FullName);
                        if (!IsNpcActiveReachable(npc)) continue;
                        float distance = Vector3.Distance(npc.transform.position, playerPos);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            bestSlot = slot;
                        }
                    }
                }

                // bestSlot can equal the current slot, in which case the swap changes nothing but
                // the permutation is still saved.
                if (bestSlot >= 0)
                {
                    int current = PsychoState.KillCount;
                    int tmp = _shuffle[current];
                    _shuffle[current] = _shuffle[bestSlot];
                    _shuffle[bestSlot] = tmp;
                    PsychoState.OrderShuffle = string.Join(",", _shuffle);
                    KillOrder chosen = KillOrders.Get(_shuffle[current]);
                    if (chosen != null)
                    {
                        PsychoState.CurrentTargetName = chosen.FullName;
                        PsychoState.InstructionText = ComposeInstruction(chosen);
                    }
                    PPLog.Debug("Torture -> closest active LIST victim '" + PsychoState.CurrentTargetName + "' (" + bestDistance.ToString("0") + " m).");
                    return;
                }

                var registry = NPCManager.NPCRegistry;
                NPC closest = null;
                float closestDistance = float.MaxValue;
                if (registry != null)
                {
                    for (int i = 0; i < registry.Count; i++)
                    {
                        NPC npc = registry[i];
                        if (!IsNpcActiveReachable(npc)) continue;
                        try
                        {
                            if (npc.ID == "PSYCHOPATH_zahir") continue;
                        }
                        catch { }
                        if (KillRegistry.IsNameDeadOrMissing(NpcIdentity.FullName(npc))) continue;
                        float distance = Vector3.Distance(npc.transform.position, playerPos);
                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            closest = npc;
                        }
                    }
                }

                if (closest != null)
                {
                    string name = NpcIdentity.FullName(closest);
                    if (!string.IsNullOrEmpty(name))
                    {
                        PsychoState.CurrentTargetName = name;
                        PsychoState.InstructionText = "Zahir's mark burns for " + name + ". They're still out — get close and curse them where they stand.";
                        PPLog.Debug("Torture -> no active list NPC; fallback to closest active world NPC '" + name + "' (" + closestDistance.ToString("0") + " m, late-night shop).");
                    }
                }
                else
                {
                    PPLog.Debug("Torture: no active reachable NPC found at all -> keeping the original target.");
                }
            }
            catch (Exception ex)
            {
                PPLog.Warn("RetargetTortureToActive: " + ex.Message);
            }
        }

        /// <summary>
        /// Draws the head of the bag and saves what remains. After a load, _lastKill is seeded from
        /// the saved CurrentKill (when any kill has happened), so a refill can still avoid
        /// repeating it.
        /// </summary>
        private static KillType RollKillType()
        {
            if (_lastKill == null && PsychoState.KillCount > 0) _lastKill = PsychoState.CurrentKill;
            EnsureBag();
            int index = _bag[0];
            _bag.RemoveAt(0);
            PsychoState.KillBag = string.Join(",", _bag);
            KillType kill = _killPool[index];
            _lastKill = kill;
            return kill;
        }

        /// <summary>
        /// Loads the bag from KillBag on first use, dropping any entries that do not parse or fall
        /// outside the pool; an empty result is refilled.
        /// </summary>
        private static void EnsureBag()
        {
            if (_bag == null)
            {
                _bag = new List<int>();
                if (!string.IsNullOrEmpty(PsychoState.KillBag))
                {
                    foreach (string part in PsychoState.KillBag.Split(','))
                    {
                        int index;
                        if (int.TryParse(part, out index) && index >= 0 && index < _killPool.Length) _bag.Add(index);
                    }
                }
            }
            if (_bag.Count == 0) RefillBag();
        }

        /// <summary>
        /// Builds a shuffled bag holding each kill type once, so every full bag of four draws gives
        /// each method exactly once. If the first entry repeats the last kill, it is swapped with
        /// the second: after Torture, [Torture, Hide, Circle, Altar] becomes [Hide, Torture,
        /// Circle, Altar].
        /// </summary>
        private static void RefillBag()
        {
            List<int> bag = new List<int>();
            for (int i = 0; i < _killPool.Length; i++) bag.Add(i);
            for (int i = bag.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int tmp = bag[i];
                bag[i] = bag[j];
                bag[j] = tmp;
            }
            if (_lastKill != null && bag.Count > 1 && _killPool[bag[0]] == _lastKill)
            {
                int tmp = bag[0];
                bag[0] = bag[1];
                bag[1] = tmp;
            }
            _bag = bag;
            PsychoState.KillBag = string.Join(",", _bag);
        }

        /// <summary>
        /// Circle needs the ritual and Hide and Altar need the drag, while Torture needs neither
        /// and completes on death. HideAfter is cleared for every new order before
        /// ComposeInstruction reads it.
        /// </summary>
        private static void ApplyKillTypeFlags()
        {
            KillType kill = PsychoState.CurrentKill;
            PsychoState.TortureDone = false;
            PsychoState.HideAfter = false;
            PsychoState.RitualRequired = kill == KillType.Circle;
            PsychoState.DragRequired = kill == KillType.Hide || kill == KillType.Altar;
        }

        /// <summary>
        /// Keeps only the order's first sentence (up to the first ". ") and adds the method line
        /// after two spaces. "Find him at the docks. He owes me." becomes "Find him at the docks."
        /// plus the method. A null order or instruction gives only the method line, and text that
        /// begins with ". " is kept whole.
        /// </summary>
        private static string ComposeInstruction(KillOrder order)
        {
            string text = order?.Instruction ?? "";
            int sentenceEnd = text.IndexOf(". ", StringComparison.Ordinal);
            if (sentenceEnd > 0) text = text.Substring(0, sentenceEnd + 1);
            return text.Trim() + "  " + MethodLine(PsychoState.CurrentKill);
        }

        private static string KillObjectiveText()
        {
            return PsychoState.CurrentKill == KillType.Torture
                ? "Torture " + PsychoState.CurrentTargetName + " to death"
                : "Kill " + PsychoState.CurrentTargetName;
        }

        private static string MethodLine(KillType kill)
        {
            switch (kill)
            {
                case KillType.Circle:
                    return "Kill them — then ring the body in white spray paint.";
                case KillType.Hide:
                    return "Kill them — then drag the body somewhere it will NEVER be found.";
                case KillType.Altar:
                    return "Kill them — then drag the body, unseen, to my green mark.";
                case KillType.Torture:
                    return PsychoState.HideAfter
                        ? "Brand them and make them suffer before they die — then hide the body."
                        : "Brand them and make them suffer before they die. Leave them where they fall.";
                default:
                    return "Kill them.";
            }
        }

        /// <summary>
        /// Turns the target's death during AwaitKill into the next phase. Deaths while KillRegistry
        /// is restoring, deaths outside AwaitKill, and non-target deaths (unless DebugAnyKill is
        /// set) are ignored. Clearing OrderPendingTalk lets a kill made before the talk still
        /// count. The body is recorded; then the ritual leads to the spray phase with three cans,
        /// the drag leads to the drag phase, and anything else completes at once.
        /// </summary>
        public static void NotifyNpcDied(NPC npc)
        {
            try
            {
                if (KillRegistry.Restoring) return;
                if (npc == null) return;
                if (PsychoState.Phase != PsychoPhase.AwaitKill) return;
                bool isTarget = NameMatches(npc, PsychoState.CurrentTargetName);
                if (!isTarget && !ModConfig.DebugAnyKill) return;
                if (!isTarget) PPLog.Debug("DebugAnyKill: accepting non-target kill as the current order.");
                PsychoState.OrderPendingTalk = false;
                try { SuspicionManager.RegisterContractBody(npc); } catch { }
                Vector3 bodyPos = ResolveBodyPos(npc);
                try { KillRegistry.RecordDead(npc, bodyPos); } catch { }

                if (PsychoState.RitualRequired)
                {
                    PsychoState.MarkedPos = bodyPos;
                    PsychoState.Phase = PsychoPhase.AwaitRitualSpray;
                    _wrongMarkWarned = false;
                    KillQuest.SetText("Mark the body — circle it in white spray paint.");
                    try { KillQuest.MoveTo(bodyPos); } catch { }
                    try { RewardHelper.GiveSprayCan(3); } catch { }
                    try { ZahirVoice.Say("spraypaint a circle", 1f); } catch { }
                    PPLog.Debug("Target down; awaiting ritual circle at " + bodyPos.ToString());
                }
                else if (PsychoState.DragRequired)
                {
                    PsychoState.MarkedPos = bodyPos;
                    PsychoState.Phase = PsychoPhase.AwaitDrag;
                    BodyDragManager.Begin(npc, bodyPos);
                    // The marker moves to HidePos only after Begin, so it uses whatever HidePos
                    // holds once the drag has started.
                    KillQuest.SetText(PsychoState.CurrentKill == KillType.Altar
                        ? "Drag the body, unseen, to Zahir's GREEN mark — leave it there."
                        : "Hide the body — drag it, unseen, into the DARK spot so it vanishes.");
                    try { KillQuest.MoveTo(PsychoState.HidePos); } catch { }
                    try { ZahirVoice.Say("drag them", 1f); } catch { }
                    PPLog.Debug("Target down; awaiting body hide at " + bodyPos.ToString());
                }
                else
                {
                    CompleteKill();
                }
            }
            catch (Exception ex)
            {
                PPLog.Error("NotifyNpcDied: " + ex.Message);
            }
        }

        /// <summary>
        /// Every 1.5 s, unless torture is in progress, it checks whether the named target is
        /// already dead while the order is still open; if so, the order is skipped instead of being
        /// left impossible to finish.
        /// </summary>
        private static void CheckStaleTarget(float dt)
        {
            if (PsychoState.CurrentKill == KillType.Torture && TortureMechanic.Busy) return;
            _staleCheckTimer -= dt;
            if (_staleCheckTimer > 0f) return;
            _staleCheckTimer = 1.5f;
            if (string.IsNullOrEmpty(PsychoState.CurrentTargetName)) return;
            NPC target = ResolveTargetNpc(PsychoState.CurrentTargetName);
            if (target == null) return;
            bool dead = false;
            try
            {
                dead = target.Health != null && target.Health.IsDead;
            }
            catch { }
            if (dead) SkipStaleOrder();
        }

        /// <summary>
        /// Ends the order like a completion but gives no reward, no news and no new LastKillDay. It
        /// also clears CurrentTargetId, MarkedPos and the pending talk, and sets a 2 s pause before
        /// the next dead-target check.
        /// </summary>
        private static void SkipStaleOrder()
        {
            string name = PsychoState.CurrentTargetName;
            try
            {
                NPC target = ResolveTargetNpc(name);
                if (target != null) KillRegistry.RecordDead(target, ResolveBodyPos(target));
            }
            catch { }
            try { TortureMechanic.Reset(); } catch { }
            try { BrandItem.RemoveFromPlayer(); } catch { }
            try { BodyDragManager.Cancel(); } catch { }
            PsychoState.KillCount++;
            PsychoState.NagStage = 0;
            _lastKillRealTime = Time.time;
            PsychoState.RitualRequired = false;
            PsychoState.DragRequired = false;
            PsychoState.HidePos = Vector3.zero;
            PsychoState.MarkedPos = Vector3.zero;
            PsychoState.CurrentTargetName = "";
            PsychoState.CurrentTargetId = "";
            PsychoState.InstructionText = "";
            PsychoState.OrderPendingTalk = false;
            PsychoState.Phase = PsychoPhase.Cooldown;
            _cooldown = CooldownSeconds;
            _targetNpc = null;
            _staleCheckTimer = 2f;
            try { KillQuest.SetText("That one was already cold. Zahir will name another."); } catch { }
            PPLog.Debug("Stale order skipped: '" + name + "' was already dead -> advancing to a live target.");
        }

        /// <summary>
        /// Reads ritual, kill and name before the state is cleared below, because the reward, the
        /// wanted clear and the news depend on them.
        /// </summary>
        private static void CompleteKill()
        {
            bool ritual = PsychoState.RitualRequired;
            KillType kill = PsychoState.CurrentKill;
            string name = PsychoState.CurrentTargetName;
            try
            {
                NPC target = ResolveTargetNpc(name);
                if (target != null) KillRegistry.RecordDead(target, ResolveBodyPos(target));
            }
            catch { }
            NotifyHelper.Banner("KILL ACCEPTABLE", 5f);
            try
            {
                ZahirVoice.SayRandom(new string[] { "take the gold", "yes yes", "short sarcastic laugh", "long laugh", "long laugh that turns into a cough" });
            }
            catch { }
            try { RewardHelper.GiveGoldBar(RewardCash); } catch { }
            if (ritual)
            {
                try { WantedControl.ClearWanted(); } catch { }
            }

            // Circle, Altar, and Torture left where the victim fell are reported as found dead;
            // Hide, and Torture with HideAfter, are reported as missing.
            bool bodyFound = kill == KillType.Circle
                || kill == KillType.Altar
                || (kill == KillType.Torture && !PsychoState.HideAfter);
            if (bodyFound)
            {
                try { CurfewNews.ScheduleFoundDead(name, CurfewNews.NewsDelay); } catch { }
            }
            else
            {
                try { CurfewNews.ScheduleMissing(name, CurfewNews.NewsDelay); } catch { }
            }

            try { BodyDragManager.Cancel(); } catch { }
            try { TortureMechanic.Reset(); } catch { }
            try { BrandItem.RemoveFromPlayer(); } catch { }
            // Raising KillCount moves to the next shuffled slot; after CooldownSeconds, Tick calls
            // AssignNext.
            PsychoState.KillCount++;
            PsychoState.LastKillDay = CurrentElapsedDays();
            PsychoState.NagStage = 0;
            _lastKillRealTime = Time.time;
            PsychoState.RitualRequired = false;
            PsychoState.DragRequired = false;
            PsychoState.HidePos = Vector3.zero;
            PsychoState.CurrentTargetName = "";
            PsychoState.InstructionText = "";
            PsychoState.Phase = PsychoPhase.Cooldown;
            _cooldown = CooldownSeconds;
            try { KillQuest.CompleteEntry(false); } catch { }
            _targetNpc = null;
            PPLog.Debug("KILL ACCEPTABLE — total " + PsychoState.KillCount.ToString());
        }

        /// <summary>
        /// Abandons a drag that failed: no reward, news of a body found, and the order still counts
        /// as the day's kill for the nag clock.
        /// </summary>
        private static void FailDrag()
        {
            string name = PsychoState.CurrentTargetName;
            NotifyHelper.Banner("The body was lost in the water — you failed to hide it.", 7f);
            try { ZahirVoice.Say("rejecting my offer", 1f); } catch { }
            try { CurfewNews.ScheduleFoundDead(name, CurfewNews.NewsDelay); } catch { }
            try { BodyDragManager.Cancel(); } catch { }
            PsychoState.KillCount++;
            PsychoState.LastKillDay = CurrentElapsedDays();
            PsychoState.NagStage = 0;
            _lastKillRealTime = Time.time;
            PsychoState.RitualRequired = false;
            PsychoState.DragRequired = false;
            PsychoState.HidePos = Vector3.zero;
            PsychoState.CurrentTargetName = "";
            PsychoState.InstructionText = "";
            PsychoState.Phase = PsychoPhase.Cooldown;
            _cooldown = CooldownSeconds;
            try { KillQuest.SetText("Order failed — the body was lost."); } catch { }
            try { KillQuest.CompleteEntry(false); } catch { }
            _targetNpc = null;
            PPLog.Debug("Drag FAILED (body lost in water) for '" + name + "' -> order abandoned (no reward).");
        }

        /// <summary>
        /// Abandons a torture order with no reward and no news; it still counts as the day's kill,
        /// so nagging restarts from stage 0.
        /// </summary>
        public static void FailTorture()
        {
            string name = PsychoState.CurrentTargetName;
            try { ZahirVoice.Say("rejecting my offer", 1f); } catch { }
            try { TortureMechanic.Reset(); } catch { }
            PsychoState.KillCount++;
            PsychoState.LastKillDay = CurrentElapsedDays();
            PsychoState.NagStage = 0;
            _lastKillRealTime = Time.time;
            PsychoState.RitualRequired = false;
            PsychoState.DragRequired = false;
            PsychoState.HidePos = Vector3.zero;
            PsychoState.CurrentTargetName = "";
            PsychoState.InstructionText = "";
            PsychoState.Phase = PsychoPhase.Cooldown;
            _cooldown = CooldownSeconds;
            try { KillQuest.SetText("Order failed — the curse broke."); } catch { }
            try { KillQuest.CompleteEntry(false); } catch { }
            _targetNpc = null;
            PPLog.Debug("Torture FAILED for '" + name + "' -> order abandoned (victim fled, player wanted).");
        }

        private static bool NameMatches(NPC npc, string target) => NpcIdentity.Matches(npc, target);

        /// <summary>
        /// Stores the NPC's full name as the target name and returns true only when it differs in
        /// an ordinal comparison, so callers rewrite the text only on a real change.
        /// </summary>
        private static bool AdoptResolvedName(NPC npc)
        {
            try
            {
                string name = NpcIdentity.FullName(npc);
                if (string.IsNullOrEmpty(name)) return false;
                if (string.Equals(name, PsychoState.CurrentTargetName, StringComparison.Ordinal)) return false;
                PPLog.Debug("Target name resolved: '" + PsychoState.CurrentTargetName + "' -> '" + name + "'.");
                PsychoState.CurrentTargetName = name;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Used when the target cannot be placed, so the marker never points at a stale position.
        /// </summary>
        private static void ParkMarkerOnPlayer()
        {
            try
            {
                Player player = Player.Local;
                if (player != null) KillQuest.MoveTo(player.transform.position);
            }
            catch { }
        }

        /// <summary>
        /// Prefers the avatar's center point over the root transform and falls back to the root;
        /// Vector3.zero means both reads failed, and the ritual poll treats it that way.
        /// </summary>
        private static Vector3 ResolveBodyPos(NPC npc)
        {
            try
            {
                Il2CppScheduleOne.AvatarFramework.Avatar avatar = npc.Avatar;
                if (avatar != null)
                {
                    Transform center = avatar.CenterPointTransform;
                    if (center != null) return center.position;
                }
            }
            catch { }
            try
            {
                return npc.transform.position;
            }
            catch
            {
                return Vector3.zero;
            }
        }

        /// <summary>
        /// After a win, it resets on the first tick of a later day with a time of at least 700 and
        /// no sleep in progress. With WinDay 10, a reset can happen on day 11 or later, never on
        /// day 10.
        /// </summary>
        public static void TickEndgame()
        {
            if (!PsychoState.ResetPending) return;
            int day = CurrentElapsedDays();
            int time = CurrentTime();
            if (day < 0 || time < 0) return;
            if (day > PsychoState.WinDay && time >= 700 && !SleepInProgress()) DoWinReset();
        }

        /// <summary>
        /// Clears the quest, the drag, the dead registry and the news, then PsychoState. _reissued
        /// is set to true so Tick does not rebuild an entry from the cleared state, and the reset
        /// is saved right away.
        /// </summary>
        private static void DoWinReset()
        {
            PPLog.Debug("Endgame reset: a new day — the pawn shop is back to normal, the bottle awaits again.");
            try { KillQuest.Clear(); } catch { }
            try { BodyDragManager.Cancel(); } catch { }
            try { KillRegistry.ReviveAllAndClear(); } catch { }
            try { CurfewNews.ClearNotice(); } catch { }
            PsychoState.Reset();
            _allDone = false;
            _reissued = true;
            _targetNpc = null;
            _unfindableTimer = 0f;
            _sinceNag = 0f;
            try { MickMessaging.RemoveWinOffer(); } catch { }
            try { MickMessaging.Reset(); } catch { }
            try { ZahirNPC.ResetCaches(); } catch { }
            try { PSYCHOPATHSaveData.Instance?.PushNow(); } catch { }
        }

        /// <summary>
        /// Returns -1 when the TimeManager is missing or throws; every caller treats a negative
        /// value as "unknown" and holds off.
        /// </summary>
        private static int CurrentElapsedDays()
        {
            try
            {
                TimeManager timeManager = NetworkSingleton<TimeManager>.Instance;
                return timeManager != null ? timeManager.ElapsedDays : -1;
            }
            catch
            {
                return -1;
            }
        }

        private static int CurrentTime()
        {
            try
            {
                TimeManager timeManager = NetworkSingleton<TimeManager>.Instance;
                return timeManager != null ? timeManager.CurrentTime : -1;
            }
            catch
            {
                return -1;
            }
        }

        private static bool SleepInProgress()
        {
            try
            {
                TimeManager timeManager = NetworkSingleton<TimeManager>.Instance;
                return timeManager != null && timeManager.IsSleepInProgress;
            }
            catch
            {
                return false;
            }
        }
    }
}
