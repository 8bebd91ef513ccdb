using System;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;

namespace PSYCHOPATH
{
    /// <summary>
    /// Keeps the current contract order alive across a death or arrest. The phase and target in
    /// PsychoState are left untouched; only the transient execution state an interrupt can leave
    /// half-done is recovered here:
    ///
    ///   - Torture: the torture mechanic is reset, the done flag cleared, and the order re-armed
    ///     when the kill phase is already live.
    ///   - Zahir is re-anchored to the player.
    ///
    /// Only real incapacitation (death or arrest) triggers this; the game's own consequence
    /// system handles everything else.
    /// </summary>
    internal static class InterruptRecovery
    {
        /// <summary>
        /// Starts as alive, so an arrest or death seen before priming is still ignored.
        /// </summary>
        private static bool _wasAlive = true;
        private static bool _wasArrested;
        private static bool _primed;

        internal static void Reset()
        {
            _wasAlive = true;
            _wasArrested = false;
            _primed = false;
        }

        internal static void Tick(float dt)
        {
            try
            {
                Player p = Player.Local;
                // Losing the local player clears the baseline, so the next player to appear is
                // sampled fresh before any interrupt is detected.
                if (p == null) { _primed = false; return; }

                bool alive = true;
                bool arrested = false;
                try
                {
                    PlayerHealth h = p.Health;
                    if (h != null) alive = h.IsAlive;
                }
                catch { /* none yet - alive by default */ }
                try { arrested = p.IsArrested; } catch { }

                if (!_primed)
                {
                    // First frame a Local exists: just take note - don't treat an already-
                    // dead/arrested starting frame as an interrupt.
                    _wasAlive = alive;
                    _wasArrested = arrested;
                    _primed = true;
                    return;
                }

                // Only a change from alive to dead, or from free to arrested, counts. Staying dead
                // or arrested over later frames never triggers again.
                bool newlyDead = _wasAlive && !alive;
                bool newlyArrested = (!_wasArrested) && arrested;

                // The baseline is updated before Recover runs, so a failure inside Recover cannot
                // make the same interrupt fire on the next frame.
                _wasAlive = alive;
                _wasArrested = arrested;

                if (!(newlyDead || newlyArrested)) return;

                // If death and arrest happen in the same frame, Recover runs once and reports
                // death.
                Recover(newlyDead ? "death" : "arrest");
            }
            catch (Exception e)
            {
                PPLog.Warn("InterruptRecovery.Tick: " + e.Message);
            }
        }

        private static void Recover(string cause)
        {
            // Only while an order is live (AwaitKill, AwaitRitualSpray, AwaitDrag, AwaitTorture) -
            // in the other phases there's no order to interrupt.
            PsychoPhase phase = PsychoState.Phase;
            if (phase != PsychoPhase.AwaitKill && phase != PsychoPhase.AwaitRitualSpray && phase != PsychoPhase.AwaitDrag && phase != PsychoPhase.AwaitTorture) return;

            // An empty target changes only the log text and the banner wording.
            string target = PsychoState.CurrentTargetName ?? "";

            // Each step has its own try, so one failure does not skip the ones after it.
            try { TortureMechanic.Reset(); } catch (Exception e) { PPLog.Warn("InterruptRecovery: TortureMechanic.Reset failed: " + e.Message); }
            try
            {
                if (PsychoState.CurrentKill == KillType.Torture) PsychoState.TortureDone = false;
            }
            catch { }
            try
            {
                // The order is re-armed only if the kill phase is live and the order has already
                // been revealed. A pending talk re-arms it later elsewhere.
                if (PsychoState.Phase == PsychoPhase.AwaitKill && PsychoState.CurrentKill == KillType.Torture && !PsychoState.OrderPendingTalk)
                {
                    TortureMechanic.OnOrderRevealed();
                }
            }
            catch (Exception e) { PPLog.Warn("InterruptRecovery: re-arm torture failed: " + e.Message); }

            try { ZahirNPC.ReanchorToPlayer(); } catch (Exception e) { PPLog.Warn("InterruptRecovery: reanchor failed: " + e.Message); }

            PPLog.Info("InterruptRecovery: " + cause + " during phase " + PsychoState.Phase + " - order kept (target '" + target + "', kill " + PsychoState.CurrentKill + ").");
            try
            {
                NotifyHelper.Banner(string.IsNullOrEmpty(target)
                    ? "Zahir waited. The order still stands."
                    : "Zahir waited. The order still stands - " + target + " is still yours.", 6f);
            }
            catch { /* best effort */ }
        }
    }
    internal static class IntroBottle
    {
        public static bool Active { get { return _bottle != null; } }

        public static void Spawn(bool whiskey, Action onOpened)
        {
            // At most one bottle exists. A new spawn tears down the previous bottle and replaces
            // its callback.
            Remove();
            _openCallback = onOpened;
            try
            {
                Player p = Player.Local;
                if (p == null || p.transform == null) { PPLog.Warn("IntroBottle: no local player to place the bottle."); return; }

                // A step in front of the player, snapped onto the actual floor.
                Vector3 ground = p.transform.position + p.transform.forward * 1.0f;
                Vector3 hit;
                // If no floor is found, the bottle sits at the unsnapped point a metre ahead.
                if (!GroundGraffiti.TryGroundSnap(ground, out hit)) hit = ground;

                GameObject go = BuildBottleVisual(hit, whiskey);
                if (go == null) return;

                // Ensure a collider exists for the physics/interaction raycast.
                try
                {
                    if (go.GetComponent<Collider>() == null)
                    {
                        var bc = go.AddComponent<BoxCollider>();
                        // The box runs from the pivot up to 0.34, because its centre sits at half
                        // the height. It is added only when the model has no collider of its own;
                        // a primitive cylinder already brings one.
                        bc.size = new Vector3(0.14f, 0.34f, 0.14f);
                        bc.center = new Vector3(0f, 0.17f, 0f);
                    }
                }
                catch { }

                var io = go.AddComponent<Il2CppScheduleOne.Interaction.InteractableObject>();
                try { io.SetMessage("Open the bottle"); } catch { }
                try { io.SetInteractionType(Il2CppScheduleOne.Interaction.InteractableObject.EInteractionType.Key_Press); } catch { }
                try { io.MaxInteractionRange = 4f; } catch { }
                try { io.SetInteractableState(Il2CppScheduleOne.Interaction.InteractableObject.EInteractableState.Default); } catch { }

                // Both delegates are kept in fields so that Remove() can pass the same UnityAction
                // instance to RemoveListener.
                _onOpen = OnOpen;
                _onOpenUnity = Il2CppDelegate.ToUnityAction(_onOpen);
                try { io.onInteractStart.AddListener(_onOpenUnity); } catch { }

                _bottle = go;
                _io = io;

                // Smoke just above the bottle.
                Vector3 smokePos = go.transform.position + Vector3.up * 0.20f;
                CreateSmoke(smokePos);

                try { NotifyHelper.Banner(whiskey
                    ? "The dusty whiskey bottle rests at your feet — the hard path. Open it."
                    : "The wine bottle rests at your feet — the easy path. Open it.", 6f); } catch { }
                PPLog.Debug("Intro bottle spawned ~1 m in front of the player ('Open the bottle').");
            }
            catch (Exception e)
            {
                PPLog.Warn("IntroBottle.Spawn: " + e.Message);
            }
        }

        // Uses the game's real 'oldmanjimmys' bottle model when available (tinted red for the
        // wine path); falls back to a tinted cylinder so a missing model never breaks the intro.
        private static GameObject BuildBottleVisual(Vector3 groundPos, bool whiskey)
        {
            GameObject model = TryRealModel(groundPos, whiskey);
            if (model != null) return model;

            // Fallback: scaled cylinder + flat tint.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "PSYCHOPATH_IntroBottle";
            go.transform.localScale = new Vector3(0.09f, 0.16f, 0.09f);
            // A Unity primitive cylinder is 2 units tall with its pivot at the centre. At 0.16
            // scale it is 0.32 tall, so raising it by 0.16 puts its base on the ground.
            go.transform.position = groundPos + Vector3.up * (go.transform.localScale.y);
            try { PropVisuals.ApplyFlat(go, whiskey ? new Color(0.50f, 0.30f, 0.08f) : new Color(0.45f, 0.05f, 0.10f)); } catch { }
            return go;
        }

        private static GameObject TryRealModel(Vector3 groundPos, bool whiskey)
        {
            try
            {
                var item = Il2CppScheduleOne.Registry.GetItem("oldmanjimmys");
                if (item == null) return null;
                var equipBase = item.Equippable;
                if (equipBase == null || equipBase.gameObject == null) return null;

                GameObject clone = UnityEngine.Object.Instantiate(equipBase.gameObject);
                clone.name = "PSYCHOPATH_IntroBottle";
                // The equip component and the rigidbody are removed so the clone stays where it is
                // placed, as a static prop, instead of acting as a held item or being moved by
                // physics.
                try { var eq = clone.GetComponent<Il2CppScheduleOne.Equipping.Equippable>(); if (eq != null) UnityEngine.Object.Destroy(eq); } catch { }
                try { var rb = clone.GetComponent<Rigidbody>(); if (rb != null) UnityEngine.Object.Destroy(rb); } catch { }
                // Upright - not inherited from the equipped pose.
                try { clone.transform.rotation = Quaternion.identity; } catch { }
                try { clone.transform.position = groundPos; } catch { }
                try { if (!clone.activeSelf) clone.SetActive(true); } catch { }

                // Lift so the renderers' lowest point sits on the ground instead of being buried.
                try
                {
                    var rends = clone.GetComponentsInChildren<Renderer>(true);
                    if (rends != null && rends.Length > 0)
                    {
                        Bounds b = rends[0].bounds;
                        for (int i = 1; i < rends.Length; i++) b.Encapsulate(rends[i].bounds);
                        // The 0.01 keeps the model just clear of the floor. Example: ground at
                        // 10.0 and lowest renderer point at 9.8 give a lift of 0.21. A model
                        // already above the ground is never lowered.
                        float lift = groundPos.y - b.min.y + 0.01f;
                        if (lift > 0f) clone.transform.position += Vector3.up * lift;
                    }
                }
                catch { }

                // The wine path tints the shared model deep red so the two paths look distinct.
                if (!whiskey)
                {
                    try
                    {
                        var rends = clone.GetComponentsInChildren<Renderer>(true);
                        if (rends != null)
                        {
                            for (int i = 0; i < rends.Length; i++)
                            {
                                try
                                {
                                    // Reading .material gives each renderer its own material copy,
                                    // so the tint stays on this clone.
                                    Material m = rends[i].material;
                                    if (m != null) m.color = new Color(0.45f, 0.05f, 0.10f);
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }

                PPLog.Debug("Intro bottle: real 'oldmanjimmys' model seated (" + (whiskey ? "whiskey" : "wine-retint") + ").");
                return clone;
            }
            catch (Exception e)
            {
                PPLog.Debug("IntroBottle.TryRealModel: " + e.Message);
                return null;
            }
        }

        private static void OnOpen()
        {
            try
            {
                // Server-only; the callback is taken before Remove() clears the bottle.
                if (!PsychoAuthority.IsServer) return;
                NotifyHelper.Banner("You uncork the bottle...", 4f);
                Action cb = _openCallback;
                Remove();
                // Remove() runs before the callback, so anything the callback builds is not
                // cleared by it.
                try { cb?.Invoke(); } catch (Exception e) { PPLog.Warn("IntroBottle open callback: " + e.Message); }
                PPLog.Debug("Intro bottle opened -> summoning Zahir.");
            }
            catch (Exception e)
            {
                PPLog.Warn("IntroBottle.OnOpen: " + e.Message);
            }
        }

        /// <summary>Clones the game's torch smoke at the placed bottle.</summary>
        private static void CreateSmoke(Vector3 worldPos)
        {
            try
            {
                GameObject s = ZahirNPC.TryCloneSmoke(worldPos, 0.36f);
                if (s != null) _smokeGo = s;
            }
            catch (Exception e) { PPLog.Debug("IntroBottle.CreateSmoke: " + e.Message); }
        }

        public static void Remove()
        {
            // The listener is detached before the object is destroyed.
            try { if (_io != null && _onOpenUnity != null) _io.onInteractStart.RemoveListener(_onOpenUnity); } catch { }
            if (_smokeGo != null) { try { UnityEngine.Object.Destroy(_smokeGo); } catch { } }
            if (_bottle != null) { try { UnityEngine.Object.Destroy(_bottle); } catch { } }
            // The fields are nulled even if Destroy threw, so Active reports false afterwards.
            _bottle = null; _smokeGo = null; _io = null; _onOpen = null; _onOpenUnity = null;
        }

        private static GameObject _bottle;
        private static GameObject _smokeGo;
        private static Il2CppScheduleOne.Interaction.InteractableObject _io;
        private static Action _onOpen;
        private static UnityEngine.Events.UnityAction _onOpenUnity;
        private static Action _openCallback;
    }
    /// <summary>
    /// Strips leftover mod SMS out of every NPC's save-backed conversation history.
    ///
    /// The game persists each NPC's message history and replays it on load, so older mod
    /// messages survive across sessions. This runs a bounded number of passes once the NPC
    /// registry is populated, then disables itself.
    /// </summary>
    internal static class MessageCleanup
    {
        private static bool _done;
        private static int _attempts;
        private static int _totalRemoved;
        private static float _timer;

        // Narrow phrases (case-insensitive) that only appear in this mod's own messages.
        private static readonly string[] Snippets = new string[]
        {
            "That is not the mark",
            "Now mark it",
            "Now hide it",
            "circle the body in white spray paint",
            "drag the body into the marked",
            "Mortals never learn",
            "I am Zahir",
            " must die."
        };

        private const int MaxAttempts = 12;
        private const float AttemptEvery = 3f;

        public static void Reset()
        {
            _done = false;
            _attempts = 0;
            _totalRemoved = 0;
            _timer = 0f;
        }

        public static void PurgeTick(float dt)
        {
            if (_done) return;
            // Only start once the NPC registry is actually populated.
            var registry = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
            // A registry with fewer than 10 NPCs is treated as not yet populated, and the timer
            // does not start.
            if (registry == null || registry.Count < 10) return;

            _timer += dt;
            if (_timer < AttemptEvery) return;
            _timer = 0f;

            _totalRemoved += Scan();
            // 12 passes spaced 3 s apart give about 36 s of scanning after the registry fills.
            // After that the purge stays off until Reset.
            _attempts++;
            if (_attempts >= MaxAttempts)
            {
                _done = true;
                // The count adds up over all passes and is logged only once, at the end.
                if (_totalRemoved > 0)
                    PPLog.Debug("Purged " + _totalRemoved + " leftover mod SMS (old ZahirSms history).");
            }
        }

        /// <summary>Walks every NPC's conversation and removes entries we recognise as ours.</summary>
        private static int Scan()
        {
            int removed = 0;
            try
            {
                var reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
                if (reg == null) return 0;

                for (int i = 0; i < reg.Count; i++)
                {
                    var npc = reg[i];
                    if (npc == null) continue;

                    Il2CppScheduleOne.Messaging.MSGConversation conv = null;
                    try { conv = npc.MSGConversation; } catch { }
                    if (conv == null) continue;

                    var hist = conv.messageHistory;
                    if (hist == null) continue;

                    // Iterate backwards so RemoveAt doesn't shift the unvisited indices.
                    for (int m = hist.Count - 1; m >= 0; m--)
                    {
                        Il2CppScheduleOne.Messaging.Message msg = null;
                        try { msg = hist[m]; } catch { }
                        if (msg == null) continue;

                        string txt = null;
                        try { txt = msg.text; } catch { }
                        if (string.IsNullOrEmpty(txt)) continue;

                        if (IsModMessage(txt))
                        {
                            // Only a successful removal is counted.
                            try { hist.RemoveAt(m); removed++; } catch { }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PPLog.Warn("MessageCleanup.Scan: " + e.Message);
            }
            return removed;
        }

        private static bool IsModMessage(string text)
        {
            for (int i = 0; i < Snippets.Length; i++)
            {
                // This is a case-insensitive substring match. Any message containing a snippet
                // anywhere is removed, whoever sent it.
                if (text.IndexOf(Snippets[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Full teardown of the mod's overlay: the contract, ritual graffiti, body-drag state,
    /// suspicion, torture, bottles and the win offer are wiped and the player's pursuit level
    /// is cleared.
    /// </summary>
    internal static class PsychopathTeardown
    {
        /// <summary>
        /// Hell No - tears everything down to the pre-Zahir state and switches both modes off.
        /// </summary>
        public static void HellNo()
        {
            // On a client this does nothing.
            if (!PsychoAuthority.IsServer) return;
            PPLog.Info("Hell No — tearing PSYCHOPATH down to the pre-Zahir state (world normalized).");
            try { ZahirVoice.Say("long laugh that turns into a cough", 1f); } catch { }
            // The shared wipe runs first and the state reset runs last, so the wipe steps can
            // still read the current contract state.
            ResetCore();
            try { ModConfig.SetQuestKillMode(false); } catch { }
            try { ModConfig.SetCompanionMode(false); } catch { }
            try { PsychoState.HardcoreMode = false; } catch { }
            // Clearing ZahirIsYours stops SandboxMode's reconcile from switching Companion back on
            // after both modes are off.
            try { PsychoState.ZahirIsYours = false; } catch { }
            try { PsychoState.Reset(); } catch { }
            try { NotifyHelper.Banner("You turn the bottle down. The curse lifts — everything is as it was.", 9f); } catch { }
        }

        /// <summary>
        /// Reopen Bottle - a full reset as if the bottle was freshly uncorked with nothing done
        /// yet, with the automatic flow armed for a new attempt.
        /// </summary>
        public static void ReopenBottle()
        {
            if (!PsychoAuthority.IsServer) return;
            PPLog.Info("ReopenBottle — full reset: kill progress cleared, Zahir vanishes, the bottle returns to Mick's.");
            ResetCore();
            try { PsychoState.HardcoreMode = false; } catch { }
            try { PsychoState.ZahirIsYours = false; } catch { }
            try { PsychoState.Reset(); } catch { }
            try { MickMessaging.Reset(); } catch { }
            // Companion is cleared before Quest Kill Mode is set, so SandboxMode finds no conflict. If
            // Quest Kill Mode was off, its next pass sees a Quest Kill Mode rising edge and runs the resume
            // effects and banner.
            try { ModConfig.SetCompanionMode(false); } catch { }
            // Arm the automatic flow for the fresh attempt.
            try { ModConfig.SetQuestKillMode(true); } catch { }
            try { NotifyHelper.Banner("The bottle turns up at Mick Lubbin's again. Check your messages.", 8f); } catch { }
        }

        /// <summary>The shared wipe: the whole contract overlay, back to nothing.</summary>
        private static void ResetCore()
        {
            // This is raised before any wipe step runs.
            try { PsychoState.ResetPending = true; } catch { }
            // 1) The doomed stand-ins come back to life.
            try { KillRegistry.ReviveAllAndClear(); } catch { }
            // 2) The ritual graffiti and the news notice go.
            try { GroundGraffiti.ClearAll(); } catch { }
            try { CurfewNews.ClearNotice(); } catch { }
            try { CurfewNews.Reset(); } catch { }
            // 3) Quest gone, session latches back to the fresh-login state.
            try { KillQuest.Clear(); } catch { }
            try { KillQuestManager.ResetSessionFlags(); } catch { }
            // 4) Body drag, suspicion and torture state.
            try { BodyDragManager.Reset(); } catch { }
            try { SuspicionManager.Reset(); } catch { }
            try { TortureMechanic.Reset(); } catch { }
            // 5) The bottle item still on the player.
            try { BrandItem.RemoveFromPlayer(); } catch { }
            // 6) Any still-unopened intro bottle.
            try { IntroBottle.Remove(); } catch { }
            // 7) Mick's win offer, if still sitting in his conversation.
            try { MickMessaging.RemoveWinOffer(); } catch { }
            // De-escalate immediately.
            try
            {
                var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
                var crime = p != null ? p.CrimeData : null;
                // This is the local player only. With no player or no crime data, the pursuit
                // level is left as it is.
                if (crime != null) crime.SetPursuitLevel(Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.None);
            }
            catch { }
        }
    }
    /// <summary>
    /// Live settings handling: reloads MelonPreferences.cfg when it changes on disk, runs the
    /// Reopen Bottle toggle, and reconciles the Quest Kill Mode and Companion flags.
    /// </summary>
    internal static class SandboxMode
    {
        private static bool _lastCompanion;
        private static bool _haveLast;
        private static float _cfgReloadTimer;
        private static float _reopenCooldown;
        private static string _cfgPath;
        private static System.DateTime _cfgLastWrite;
        private static bool _cfgStampInit;

        /// <summary>
        /// Clears the Quest Kill Mode/Companion edge baseline so the next pass adopts the current flags
        /// instead of inferring a transition from stale values.
        /// </summary>
        public static void Reset()
        {
            _haveLast = false;
            _cfgReloadTimer = 0f;
            _reopenCooldown = 0f;
        }

        public static void Tick(float dt)
        {
            // Re-check the settings file's mtime every couple seconds so edits take effect in game.
            _cfgReloadTimer -= dt;
            if (_cfgReloadTimer <= 0f)
            {
                _cfgReloadTimer = 2f;
                try
                {
                    // The path is worked out once and then reused.
                    if (_cfgPath == null) _cfgPath = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
                    var stamp = System.IO.File.GetLastWriteTimeUtc(_cfgPath);
                    // The first stamp read only records a baseline, so the game does not reload
                    // the file on start.
                    if (!_cfgStampInit)
                    {
                        _cfgStampInit = true;
                        _cfgLastWrite = stamp;
                    }
                    else if (stamp != _cfgLastWrite)
                    {
                        _cfgLastWrite = stamp;
                        // If the file is missing or cannot be read, the exception is ignored and
                        // the check repeats in 2 s.
                        MelonLoader.MelonPreferences.Load();
                    }
                }
                catch { }
            }

            // Toggle-only "Reopen Bottle": a full reset back to a fresh attempt.
            _reopenCooldown -= dt;
            if (ModConfig.ReopenBottle)
            {
                // Presses that land during the cooldown are dropped, not queued.
                try { ModConfig.SetReopenBottle(false); } catch { }    // always clear, even on cooldown
                if (_reopenCooldown <= 0f)
                {
                    // Reopen Bottle runs at most once every 10 s.
                    _reopenCooldown = 10f;
                    try { PsychopathTeardown.ReopenBottle(); }
                    catch (Exception e) { PPLog.Warn("ReopenBottle reset: " + e.Message); }
                }
            }

            // Quest Kill Mode and Companion are independent flags; when both end up on, Companion wins
            // on a Companion rising edge and Quest Kill Mode wins otherwise, as below.
            bool questMode = ModConfig.QuestKillMode;       // the Quest Kill Mode flag
            bool companion = ModConfig.CompanionMode;       // the Companion flag

            // First reconcile pass since (re)load: adopt the file as the truth.
            if (!_haveLast)
            {
                // After Reset, the current flags become the baseline and no effects fire on this
                // pass.
                _haveLast = true;
                _lastQuestMode = questMode;
                _lastCompanion = companion;
            }
            else
            {
                bool questRising = questMode && !_lastQuestMode;            // Quest Kill Mode flag OFF -> ON
                bool companionRising = companion && !_lastCompanion;        // Companion flag OFF -> ON

                // Example: Quest Kill Mode goes from off to on while Companion is on, so Companion is
                // cleared. Companion going from off to on while Quest Kill Mode is on clears Quest Kill Mode
                // instead. With no edge, Quest Kill Mode wins.
                if (questRising && companion)
                {
                    // Quest Kill Mode turned on while Companion is on -> Companion is cleared.
                    try { ModConfig.SetCompanionMode(false); } catch { }
                    companion = false;
                }
                else if (companionRising && questMode)
                {
                    // Companion turned on while Quest Kill Mode is on -> Quest Kill Mode is cleared.
                    try { ModConfig.SetQuestKillMode(false); } catch { }
                    questMode = false;
                }
                else if (questMode && companion)
                {
                    // Both already on with no edge this frame -> Companion is cleared.
                    try { ModConfig.SetCompanionMode(false); } catch { }
                    companion = false;
                }

                // While Zahir is yours and both flags are off, Companion is switched back on.
                if (PsychoState.ZahirIsYours && !questMode && !companion)
                {
                    // This comes after the conflict rules, so when Zahir is yours Companion comes
                    // back whenever both end up off.
                    try { ModConfig.SetCompanionMode(true); } catch { }
                    companion = true;
                }

                // Only a change in Quest Kill Mode counts. A change to Companion alone fires no effects
                // or banner.
                bool modeChanged = questMode != _lastQuestMode;
                _lastQuestMode = questMode;
                _lastCompanion = companion;
                if (!modeChanged) return;
                // Effects fire on actual Quest Kill Mode transitions only.
                if (questMode)
                {
                    // Quest Kill Mode turned ON -> the contract resumes.
                    try { KillQuestManager.OnQuestKillModeChanged(true); } catch { }
                    try { NotifyHelper.Banner("The contract resumes. Zahir expects his kills.", 6f); } catch { }
                }
                else
                {
                    // Quest Kill Mode turned OFF -> the contract rests.
                    try { KillQuestManager.OnQuestKillModeChanged(false); } catch { }
                    try { NotifyHelper.Banner(companion ? "The contract rests. Zahir walks beside you." : "The contract rests. Zahir fades into the dark.", 6f); } catch { }
                }
            }
        }

        private static bool _lastQuestMode = true;
    }
    /// <summary>
    /// A contract body is checked for witnesses: every living, conscious NPC within WitnessRange
    /// of it (outdoors unless hardcore, with line of sight) counts. If a ritual circle is near the
    /// body, witnesses flee once per body; otherwise the first witness raises the wanted level,
    /// subject to a cooldown.
    /// </summary>
    internal static class SuspicionManager
    {
        private const float CircleRadius = 3.5f;
        private const float TickEvery = 1f;

        // Witness values are swapped each tick by ApplyDifficulty according to hardcore mode.
        public static bool Enabled = true;
        public static bool RequireLineOfSight = true;
        public static bool ExcludeIndoor = true;   // cleared by HardcoreMode
        public static float WitnessRange = 6f;     // normal mode
        public static float MaxBodyDist = 60f;      // ignore bodies this far from the player
        public static float ConsequenceCooldown = 30f; // normal mode
        /// <summary>
        /// A mask of 1 means only layer 0 blocks sight.
        /// </summary>
        public static int LosMask = 1;              // default Layer 0 (Default)

        private static float _timer;
        /// <summary>
        /// This starts at float.MaxValue so the first discovery is never held back by the cooldown.
        /// Adding dt to MaxValue leaves it at MaxValue, so it cannot overflow.
        /// </summary>
        private static float _sinceConsequence = float.MaxValue;
        private static readonly System.Collections.Generic.HashSet<int> _reported = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.HashSet<long> _scared = new System.Collections.Generic.HashSet<long>();   // (body,witness) flee-once keys
        private static readonly System.Collections.Generic.HashSet<int> _contractBodies = new System.Collections.Generic.HashSet<int>();

        /// <summary>Clears per-session state.</summary>
        public static void Reset()
        {
            _timer = 0f;
            _sinceConsequence = float.MaxValue;
            _reported.Clear();
            _scared.Clear();
            _contractBodies.Clear();
        }

        /// <summary>
        /// Hardcore mode widens the witness range, shortens the consequence cooldown and lets
        /// indoor NPCs count as witnesses.
        /// </summary>
        private static void ApplyDifficulty()
        {
            bool hard = false;
            try { hard = PsychoState.HardcoreMode; } catch { }
            // These values are rewritten on every tick, so setting the public fields directly
            // lasts only until the next tick.
            if (hard) { WitnessRange = 12f; ConsequenceCooldown = 10f; ExcludeIndoor = false; }
            else { WitnessRange = 6f; ConsequenceCooldown = 30f; ExcludeIndoor = true; }
        }

        /// <summary>Remembers an NPC as a contract-kill body; only these are checked for witnesses.</summary>
        public static void RegisterContractBody(Il2CppScheduleOne.NPCs.NPC npc)
        {
            // Bodies are keyed by instance id, so registering the same NPC twice has no extra
            // effect.
            try { if (npc != null) _contractBodies.Add(npc.GetInstanceID()); } catch { }
        }

        public static void Tick(float dt)
        {
            if (!Enabled) return;
            // This runs every frame, before the sweep timer, so a hardcore switch takes effect on
            // the next sweep.
            ApplyDifficulty();

            _sinceConsequence += dt;
            _timer -= dt;
            // A sweep runs at most once per TickEvery second. The timer is reset rather than
            // carried over, so a long frame doesn't queue extra sweeps.
            if (_timer > 0f) return;
            _timer = TickEvery;

            UnityEngine.Vector3 playerPos;
            try
            {
                var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
                if (player == null) return;
                playerPos = player.transform.position;
            }
            catch { return; }

            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.NPCs.NPC> reg;
            try { reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry; }
            catch { return; }
            if (reg == null) return;

            int count = reg.Count;
            // Squared distances are compared. A MaxBodyDist of 60 gives 3600.
            float maxDist2 = MaxBodyDist * MaxBodyDist;

            // Poll every registered NPC; dead, undisposed contract bodies near the player are
            // examined for witnesses.
            for (int i = 0; i < count; i++)
            {
                Il2CppScheduleOne.NPCs.NPC body;
                try { body = reg[i]; } catch { continue; }
                if (body == null) continue;

                if (ZahirNPC.IsZahir(body)) continue;
                bool dead = false;
                try { dead = body.Health != null && body.Health.IsDead; } catch { }
                if (!dead) continue;
                // Already disposed of by the body-drag flow.
                if (BodyDragManager.IsDisposed(body)) continue;
                int bodyId;
                try { bodyId = body.GetInstanceID(); } catch { continue; }
                // Only bodies passed to RegisterContractBody are ever checked. Other dead NPCs are
                // ignored.
                if (!_contractBodies.Contains(bodyId)) continue;
                UnityEngine.Vector3 bp = BodyPos(body);
                // Cheap early-out before the witness sweep.
                if ((bp - playerPos).sqrMagnitude > maxDist2) continue;

                // Each body scans the whole registry again, so the cost per sweep is roughly NPC
                // count squared.
                ProcessBody(reg, count, body, bp);
            }
        }

        private static void ProcessBody(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.NPCs.NPC> reg, int count,
            Il2CppScheduleOne.NPCs.NPC body, UnityEngine.Vector3 bodyPos)
        {
            int bodyId;
            try { bodyId = body.GetInstanceID(); } catch { return; }

            float witnessRange2 = WitnessRange * WitnessRange;

            // Circle check is evaluated lazily, once per body.
            bool? circled = null;
            bool hasWitness = false;
            Il2CppScheduleOne.NPCs.NPC witness = null;

            for (int j = 0; j < count; j++)
            {
                Il2CppScheduleOne.NPCs.NPC other;
                try { other = reg[j]; } catch { continue; }
                if (other == null) continue;
                // The native pointers are compared so the body is never counted as its own
                // witness.
                try { if (other.Pointer == body.Pointer) continue; } catch { continue; }
                // Zahir's stand-in is never a witness.
                if (ZahirNPC.IsZahir(other)) continue;
                bool alive = false;
                // A conscious NPC with no Health component counts as alive.
                try { alive = other.IsConscious && (other.Health == null || !other.Health.IsDead); } catch { }
                if (!alive) continue;

                UnityEngine.Vector3 op;
                try { op = other.transform.position; } catch { continue; }
                if ((op - bodyPos).sqrMagnitude > witnessRange2) continue;
                if (ExcludeIndoor)
                {
                    bool inBuilding = false;
                    try { inBuilding = other.isInBuilding; } catch { }
                    if (inBuilding) continue;
                }
                if (RequireLineOfSight && !CanSee(op, bodyPos)) continue;

                // The circle lookup runs only once a qualifying witness is found, and its result
                // is reused for the rest of this body. If the lookup throws, the body is treated
                // as uncircled.
                if (circled == null)
                {
                    try { circled = GroundGraffiti.RitualCircleNear(bodyPos, CircleRadius); }
                    catch { circled = false; }
                }
                // For a circled body, each witness is sent fleeing and the scan moves on without
                // raising the wanted level.
                if (circled.Value)
                {
                    int witnessId;
                    try { witnessId = other.GetInstanceID(); } catch { continue; }
                    // The body id fills the high 32 bits and the witness id the low 32; the uint
                    // cast stops a negative witness id from sign-extending over the body half.
                    // Example: body 5, witness 7 gives 0x0000000500000007.
                    long key = ((long)bodyId << 32) ^ (uint)witnessId;
                    // Each witness flees from a given body only once. The keys are cleared only in
                    // Reset.
                    if (_scared.Add(key)) FearControl.MakeFlee(other, bodyPos);
                    continue;
                }
                // Only an uncircled body sets hasWitness, so a circled body makes witnesses flee
                // but never raises the wanted level. The first qualifying witness ends the scan.
                hasWitness = true; witness = other; break;
            }

            if (!hasWitness) return;
            // One cooldown covers all bodies. A witnessed body stays registered, so it raises the
            // wanted level again each time the cooldown runs out while a witness can still see it.
            if (_sinceConsequence < ConsequenceCooldown) return;
            _sinceConsequence = 0f;

            try { WantedControl.RaiseWanted(); } catch { }
            try { NotifyHelper.Banner("A witness saw the body — the police are investigating.", 5f); } catch { }
            try { ZahirVoice.Say("rejecting my offer", 1f); } catch { }
            string witnessName = "?";
            try { witnessName = witness != null ? witness.FullName : "?"; } catch { }
            PPLog.Debug("Uncircled body discovered by witness '" + witnessName + "' -> investigation.");
        }

        /// <summary>
        /// Position of a body: the avatar's center point, else the NPC's transform.
        /// </summary>
        private static UnityEngine.Vector3 BodyPos(Il2CppScheduleOne.NPCs.NPC body)
        {
            try
            {
                var av = body.Avatar;
                if (av != null) return av.CenterPoint;
            }
            catch { }
            // If both lookups fail, the body is placed at the world origin.
            try { return body.transform.position; } catch { return UnityEngine.Vector3.zero; }
        }

        /// <summary>
        /// Eye-to-body line of sight via a physics linecast on LosMask, ignoring triggers.
        /// </summary>
        private static bool CanSee(UnityEngine.Vector3 witnessPos, UnityEngine.Vector3 bodyPos)
        {
            try
            {
                // The cast runs from a 1.6 m eye height to 0.4 m above the body point, so low
                // cover between them can block sight.
                UnityEngine.Vector3 eye = witnessPos + UnityEngine.Vector3.up * 1.6f;
                UnityEngine.Vector3 bodyEye = bodyPos + UnityEngine.Vector3.up * 0.4f;
                UnityEngine.Vector3 d = bodyEye - eye;
                float len = d.magnitude;
                // Each end of the linecast is trimmed below, 0.4 at the eye and 0.6 at the body,
                // 1.0 in total. At a distance of 1 or less nothing would be left to test, so the
                // pair counts as in sight. At 5 m the cast covers 4 m.
                if (len <= 1f) return true;
                d = d / len;
                UnityEngine.Vector3 start = eye + d * 0.4f;        // step past the NPC's own collider
                // The body end stops short so the body's own colliders don't count as blocking the
                // view.
                UnityEngine.Vector3 end = bodyEye - d * 0.6f;
                // Only layers in LosMask block sight, and trigger colliders never do.
                return !UnityEngine.Physics.Linecast(start, end, LosMask, UnityEngine.QueryTriggerInteraction.Ignore);
            }
            catch { return true; }
        }
    }
}
