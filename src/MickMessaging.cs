using UnityEngine;
using MelonLoader;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;

namespace PSYCHOPATH
{
    /// <summary>
    /// Mick's bottle-offer texts and the wine/whiskey choice buttons on his phone thread.
    ///
    /// The choice buttons use SendableMessage.onSelected with strongly referenced
    /// delegates; a periodic reconcile keeps the buttons in line with the current state.
    /// </summary>
    internal static class MickMessaging
    {
        /// <summary>Mick's exact opening text (player message, per the script).</summary>
        public const string BottleText =
            "Hey kid, got a weird delivery today with two old bottles.\n\nOne looks cleaner, might be easier to drink.\n\nThe other is some old dusty whiskey bottle... faded Egyptian markings, weird symbols. Nobody knows what's in it. Some say whoever opens either one starts seeing things... bad dreams, whispers and Never sleep easy ever again.\n\nI'm only offering you one.\n\nYour call... the easy wine bottle, or you wanna chance it with the hard whiskey bottle?";

        public const string WineLabel    = "The wine (easy path)";
        public const string WhiskeyLabel = "The whiskey (hard path)";
        /// <summary>
        /// Kept so that buttons carrying this label in existing threads are still stripped.
        /// </summary>
        private const string LegacyWhiskeyLabel = "Ol' Jimmy's whiskey (hard path)";   // earlier build label; removed on reconcile
        public const string ZahirGreeting =
            "Mortals never learn... I am Zahir, the Eternal One. You have freed me - and bound yourself to me. Accept my contract, or my curse rests upon you for eternity.";

        // Hell NO — win-state walk-away
        public const string WinOfferText =
            "Hey buddy, you blanked out there for a second... would you like this other bottle?";
        public const string HellNoLabel = "Hell NO";

        /// <summary>
        /// Each registration overwrites these, and the old buttons are removed before that happens.
        /// </summary>
        private static System.Action  _wineAction;      // strong-ref the delegates forever
        private static Il2CppSystem.Action  _il2cppWineAction;
        private static System.Action  _whiskeyAction;
        private static Il2CppSystem.Action  _il2cppWhiskeyAction;
        private static System.Action  _hellNoAction;
        private static Il2CppSystem.Action  _il2cppHellNoAction;

        private const float IntroRange = 8f;
        private const float IntroAutoSeconds   = 90f;

        private static float _timer;
        private static float _diagTimer;
        private static float _worldTimer;
        private static float _btnFailWarnAt;
        private static bool  _playerVisitedMick;
        private static bool  _introArmedThisSession;

        // periodic reconcile so the buttons always match the current state
        private static float _reconcileTimer;
        private static bool  _winOfferActive;       // Hell NO window open — must not reset

        /// <summary>
        /// Clears the once-per-session latch, so the next Tick tries the intro again.
        /// </summary>
        public static void Reset()
        {
            _playerVisitedMick = false;
            _introArmedThisSession = false;
            _winOfferActive = false;
            _timer = 0f;
            _diagTimer = 0f;
            _worldTimer = 0f;
        }

        /// <summary>Called every frame before the genie arrives. Every half second tries to send the bottle intro, once per session.</summary>
        public static void Tick(float dt)
        {
            // While the Hell NO window is open, the timers freeze too, and the intro is never
            // retried.
            if (_winOfferActive) return;                 // keep Hell NO button alive
            if (PsychoState.Phase >= PsychoPhase.ContractAccepted) return;
            if (_introArmedThisSession) return;          // latch — only once per session
            _worldTimer += dt;
            _timer += dt;
            // The timer resets only here, so a failing send is retried every half second until one
            // succeeds.
            if (_timer < 0.5f) return;
            _timer = 0f;

            if (TrySendBottleIntro())
            {
                // Both latches are set only after the wine button exists. A failed button leaves
                // the intro retrying.
                PsychoState.MickIntroSent = true;
                _introArmedThisSession = true;
                // Only moves the phase up from below 1, never back from a later phase.
                if (PsychoState.Phase < PsychoPhase.BottleOffered)
                    PsychoState.Phase = PsychoPhase.BottleOffered;
                PPLog.Debug("Bottle intro armed — SMS + 'Pick up the bottle' button ready on Mick's thread.");
            }
        }

        /// <summary>Distance from the player to Mick, or -1 if either is missing.</summary>
        private static float DistanceToMick()
        {
            try
            {
                var mick = ResolveMick();
                if (mick == null) return -1f;
                var player = Player.Local;
                if (player == null) return -1f;
                return Vector3.Distance(mick.transform.position, player.transform.position);
            }
            catch { return -1f; }
        }

        /// <summary>Resolve the loaded Mick NPC.</summary>
        public static NPC ResolveMick()
        {
            try
            {
                // Looks up by id first; if that throws or returns null, the registry scan by type
                // is the fallback.
                var fromMgr = NPCManager.GetNPC("mick");
                if (fromMgr != null) return fromMgr;
            }
            catch { }
            try
            {
                var reg = NPCManager.NPCRegistry;
                if (reg != null)
                    for (int i = 0; i < reg.Count; i++)
                    {
                        var n = reg[i];
                        if (n != null && n.TryCast<Mick>() != null) return n;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>Mick's phone thread, unlocked and made visible.</summary>
        public static MSGConversation ResolveConversation()
        {
            try
            {
                var mick = ResolveMick();
                if (mick == null) return null;

                try
                {
                    var rel = mick.RelationData;
                    if (rel != null && !rel.Unlocked)
                        rel.Unlock(NPCRelationData.EUnlockType.Recommendation, false);
                }
                catch { }

                var conv = mick.MSGConversation;
                if (conv != null)
                {
                    // Each call is guarded separately so that one failure does not skip the rest.
                    try { conv.EnsureUIExists(); } catch { }
                    try { conv.SetEntryVisibility(true); } catch { }
                    try { conv.SetIsKnown(true); } catch { }
                }
                return conv;
            }
            catch { return null; }
        }

        /// <summary>True while the phone is open.</summary>
        public static bool IsPhoneOpen()
        {
            try
            {
                var phone = PlayerSingleton<Phone>.Instance;
                return phone != null && phone.IsOpen;
            }
            catch { return false; }
        }

        // The one-time bottle SMS + Accept button. Returns true once sent.
        private static bool TrySendBottleIntro()
        {
            try
            {
                MSGConversation conv = ResolveConversation();
                if (conv == null) return false;

                // A loaded save that already holds the text gets only the buttons back, not a
                // second copy. This snippet must stay inside BottleText, because ReconcileButtons
                // matches on it too.
                if (ConversationContains(conv, "faded Egyptian markings")) return RegisterAcceptButton(conv);   // already sent (loaded save)

                bool notify = !IsPhoneOpen();

                // The server sends over the network; if that fails it falls back to the local path.
                bool wasServer = PsychoAuthority.IsServer;
                // On a non-server the exception reaches the outer catch, which returns false, and
                // Tick retries.
                try
                {
                    conv.SendMessage(new Message(BottleText,
                        Message.ESenderType.Other, false, -1), notify, wasServer);
                }
                catch (System.Exception ex) when (wasServer)
                {
                    PPLog.Debug("Mick send network path failed, local fallback: " + ex.Message);
                    conv.SendMessage(new Message(BottleText,
                        Message.ESenderType.Other, false, -1), notify, false);
                }

                // Success depends on the wine button alone. A missing whiskey button does not
                // block the latch.
                bool buttonOk = RegisterAcceptButton(conv);
                if (buttonOk) PPLog.Debug("Mick bottle SMS sent.");
                return buttonOk;
            }
            catch (System.Exception ex) { PPLog.Warn("MickMessaging.TrySendBottleIntro: " + ex.Message); return false; }
        }

        // Clear stale bottle buttons then re-add wine + whiskey choices
        private static bool RegisterAcceptButton(MSGConversation conv)
        {
            try
            {
                // Wiping first means the HasSendable checks below normally find nothing, which
                // leaves exactly one button per label.
                RemoveSendable(conv, WineLabel);
                RemoveSendable(conv, WhiskeyLabel);
                RemoveSendable(conv, LegacyWhiskeyLabel);
                RemoveSendable(conv, HellNoLabel);

                // WINE — easy path.
                _wineAction = () => {
                    // The finally strips the bottle buttons even when the handler throws or
                    // returns early on a client.
                    try { OnBottleAccepted(false); }
                    catch (System.Exception ex) { PPLog.Warn("Wine handler: " + ex.Message); }
                    finally { CleanupBottleButtons(); }
                };
                _il2cppWineAction = (Il2CppSystem.Action)_wineAction;
                if (!HasSendable(conv, WineLabel))
                {
                    var wineBtn = conv.CreateSendableMessage(WineLabel);
                    if (wineBtn == null)
                    {
                        // ScheduleOne's MSGConversation sometimes refuses to mint a
                        // SendableMessage for us.
                        if (Time.time - _btnFailWarnAt > 5f)
                        {
                            _btnFailWarnAt = Time.time;
                            PPLog.Warn("RegisterAcceptButton: CreateSendableMessage returned null — no bottle buttons (retrying).");
                        }
                        // Returning false keeps Tick retrying every 0.5 s. The warning is limited
                        // to once per 5 s.
                        return false;
                    }
                    try { wineBtn.disableDefaultSendBehaviour = true; } catch { }
                    wineBtn.onSelected = _il2cppWineAction;
                }

                // WHISKEY — same, hardcore.
                _whiskeyAction = () => {
                    try { OnBottleAccepted(true); }
                    catch (System.Exception ex) { PPLog.Warn("Whiskey handler: " + ex.Message); }
                    finally { CleanupBottleButtons(); }
                };
                _il2cppWhiskeyAction = (Il2CppSystem.Action)_whiskeyAction;
                if (!HasSendable(conv, WhiskeyLabel))
                {
                    var whiskeyBtn = conv.CreateSendableMessage(WhiskeyLabel);
                    // A null whiskey button is tolerated here. The next reconcile rebuilds the
                    // pair when its count is not 1.
                    if (whiskeyBtn != null)
                    {
                        try { whiskeyBtn.disableDefaultSendBehaviour = true; } catch { }
                        whiskeyBtn.onSelected = _il2cppWhiskeyAction;
                    }
                }

                // Force the UI to refresh.
                try
                {
                    conv.senderInterface?.UpdateSendables();
                }
                catch { }

                PPLog.Debug("Bottle choice (wine/whiskey) registered on Mick's thread.");
                // Only the wine button decides the result.
                return HasSendable(conv, WineLabel);
            }
            catch (System.Exception ex) { PPLog.Warn("RegisterAcceptButton: " + ex.Message); return false; }
        }

        /// <summary>Strip both bottle buttons — fires after a choice.</summary>
        private static void CleanupBottleButtons()
        {
            try
            {
                MSGConversation conv = ResolveConversation();
                // ResolveConversation may return null; RemoveSendable returns early on a null
                // thread.
                RemoveSendable(conv, WineLabel);
                RemoveSendable(conv, WhiskeyLabel);
                RemoveSendable(conv, LegacyWhiskeyLabel);
            }
            catch { }
        }

        /// <summary>Strip any lingering "Hell NO" button.</summary>
        public static void RemoveWinOffer()
        {
            // Clearing the flag first makes the next reconcile stop re-adding the button.
            _winOfferActive = false;
            try { RemoveSendable(ResolveConversation(), HellNoLabel); } catch { }
            _hellNoAction = null; _il2cppHellNoAction = null;
        }

        /// <summary>Open the "Hell NO" window on the win: Mick's offer text and its single button.</summary>
        public static void SendWinOffer()
        {
            try
            {
                // Set first so Tick and ReconcileButtons keep the button alive even if the send fails.
                _winOfferActive = true;
                MSGConversation conv = ResolveConversation();
                if (conv == null) return;
                bool notify = !IsPhoneOpen();
                bool wasServer = PsychoAuthority.IsServer;
                try
                {
                    conv.SendMessage(new Message(WinOfferText,
                        Message.ESenderType.Other, false, -1), notify, wasServer);
                }
                catch (System.Exception ex) when (wasServer)
                {
                    PPLog.Debug("Mick win offer network path failed, local fallback: " + ex.Message);
                    conv.SendMessage(new Message(WinOfferText,
                        Message.ESenderType.Other, false, -1), notify, false);
                }
                RegisterHellNoButton(conv);
                try { conv.senderInterface?.UpdateSendables(); } catch { }
            }
            catch (System.Exception ex) { PPLog.Warn("MickMessaging.SendWinOffer: " + ex.Message); }
        }

        /// <summary>Single "Hell NO" SMS button — keeps Zahir as companion, enters free-roam.</summary>
        private static void RegisterHellNoButton(MSGConversation conv)
        {
            try
            {
                // This path never removes the legacy label; ReconcileButtons strips it before
                // calling here.
                RemoveSendable(conv, HellNoLabel);
                RemoveSendable(conv, WineLabel);
                RemoveSendable(conv, WhiskeyLabel);

                _hellNoAction = () => {
                    // With the flag cleared, reconcile falls through to the bottle or clean-thread
                    // branch.
                    _winOfferActive = false;
                    try { RemoveSendable(ResolveConversation(), HellNoLabel); } catch { }
                    try
                    {
                        // Only the host changes the config. Clients still get the banner and the
                        // laugh.
                        if (PsychoAuthority.IsServer)
                        {
                            ModConfig.SetQuestKillMode(false);   // contract is done either way
                            ModConfig.SetCompanionMode(true);
                        }
                    }
                    catch (System.Exception ex) { PPLog.Warn("HellNo keep-companion: " + ex.Message); }
                    try { NotifyHelper.Banner("You keep the demon at your side. No more contracts... for now.", 7f); } catch { }
                    // The laugh goes through the voice policy, so it is silent in Off mode or
                    // inside the Partial throttle window.
                    try { ZahirVoice.Say(ZahirVoice.LaughShort, 1f); } catch { }   // sarcastic — he laughs at the offer
                };

                var hellNoBtn = conv.CreateSendableMessage(HellNoLabel);
                if (hellNoBtn == null) return;
                try { hellNoBtn.disableDefaultSendBehaviour = true; } catch { }
                _il2cppHellNoAction = (Il2CppSystem.Action)_hellNoAction;
                hellNoBtn.onSelected = _il2cppHellNoAction;
            }
            catch (System.Exception ex) { PPLog.Warn("RegisterHellNoButton: " + ex.Message); }
        }

        /// <summary>A bottle was chosen — set the run mode and spawn the bottle in front of the player.</summary>
        private static void OnBottleAccepted(bool hardcore)
        {
            // Clients stop here, but the button wrapper's finally still removes the bottle
            // buttons.
            if (!PsychoAuthority.IsServer) return;   // host-only stage handoff

            // Record the choice so the hardcore features follow it.
            try { PsychoState.HardcoreMode = hardcore; } catch { }

            // Kill mode on and companion off make OnAccepted take the cameo branch, unless the
            // config changes before pickup.
            try { ModConfig.SetQuestKillMode(true); }        // re-enable kill-mode for this run
            catch { }
            try { ModConfig.SetCompanionMode(false); }
            catch { }

            PPLog.Debug("Bottle chosen: " + (hardcore ? "WHISKEY (hardcore)" : "wine (easy)") +
                        " -> spawning it in front of the player.");

            // Close the gameplay menu before the spawn runs.
            try { Singleton<Il2CppScheduleOne.UI.GameplayMenu>.Instance?.Close(); } catch { }

            // Spawn the bottle first. When the player picks it up, IntroBottle
            // calls back into OnAccepted to kick off Zahir's cameo + demand.
            try { IntroBottle.Spawn(hardcore, OnAccepted); }
            catch (System.Exception ex) { PPLog.Warn("IntroBottle spawn: " + ex.Message); }
        }

        /// <summary>The bottle has been picked up — NOW Zahir appears and the demand is raised.</summary>
        private static void OnAccepted()
        {
            if (!PsychoAuthority.IsServer) return;   // host-only stage handoff

            // Set before the greeting, so Say's phase check sees the new phase.
            PsychoState.Phase = PsychoPhase.ContractAccepted;
            // clear the bottle options the moment the player chooses
            try { CleanupBottleButtons(); } catch { }

            // ===== COMPANION MODE: no cameo =====
            if (!ModConfig.QuestKillMode && ModConfig.CompanionMode)
            {
                PPLog.Debug("Contract accepted in COMPANION mode -> companion Zahir (prepare-to-die on appear, no master cameo).");
            }
            else
            {
                // Zahir greets the player and the intro cameo starts.
                try { ZahirVoice.Say(ZahirVoice.Greeting, 1f); } catch { }
                try { ZahirNPC.BeginIntroCameo(); }
                catch { }

                PPLog.Debug("Contract accepted -> Zahir intro cameo + kill loop armed.");
            }
        }

        // True when any message in the thread contains the given snippet.
        private static bool ConversationContains(MSGConversation conv, string snippet)
        {
            try
            {
                // Null messages and empty text are skipped. Contains is an ordinal, case-sensitive
                // match.
                var msgs = conv.messageHistory;
                if (msgs == null) return false;
                for (int i = 0; i < msgs.Count; i++)
                {
                    var m = msgs[i];
                    if (m == null) continue;
                    string txt = m.text;
                    if (!string.IsNullOrEmpty(txt) && txt.Contains(snippet)) return true;
                }
            }
            catch { }
            return false;
        }

        #region Button reconcile — state always matches buttons

        /// <summary>
        /// Every ~1.5 s: exactly one button set on the thread, and it must match the
        /// current phase/mode. Stops stuck bottle buttons after a choice, Hell NO,
        /// or save load. The bottle SMS itself is still gated by Tick().
        /// </summary>
        public static void ReconcileButtons(float dt)
        {
            // A countdown starting at 0, so the first call runs at once.
            _reconcileTimer -= dt;
            if (_reconcileTimer > 0f) return;
            _reconcileTimer = 1.5f;
            try
            {
                MSGConversation conv = ResolveConversation();
                if (conv == null) return;

                bool hasIntro = ConversationContains(conv, "faded Egyptian markings");
                // The Hell NO window outranks the bottle pair. The pair also needs a phase below 3,
                // the intro text in history and no chosen bottle still waiting to be opened.
                bool wantWinOffer = _winOfferActive;
                bool wantBottle   = !_winOfferActive &&
                                    PsychoState.Phase < PsychoPhase.ContractAccepted &&
                                    hasIntro && !IntroBottle.Active;

                if (wantWinOffer)
                {
                    if (CountSendable(conv, WineLabel) > 0 || CountSendable(conv, WhiskeyLabel) > 0
                        || CountSendable(conv, LegacyWhiskeyLabel) > 0)
                    {
                        RemoveSendable(conv, WineLabel);
                        RemoveSendable(conv, WhiskeyLabel);
                        RemoveSendable(conv, LegacyWhiskeyLabel);
                    }
                    // A count other than 1 covers both a missing button and duplicates; two copies
                    // are wiped and one is re-registered.
                    if (CountSendable(conv, HellNoLabel) != 1) { RemoveSendable(conv, HellNoLabel); RegisterHellNoButton(conv); }
                    return;
                }

                if (wantBottle)
                {
                    if (CountSendable(conv, HellNoLabel) > 0) RemoveSendable(conv, HellNoLabel);
                    // Rebuilds when wine or whiskey is missing or duplicated, or when the legacy
                    // label is still present.
                    if (CountSendable(conv, WineLabel) != 1 ||
                        CountSendable(conv, WhiskeyLabel) != 1 ||
                        CountSendable(conv, LegacyWhiskeyLabel) > 0)
                        RegisterAcceptButton(conv);   // wipes + rebuilds exactly once
                    return;
                }

                // no bottle pair wanted (Zahir already out, or the chosen bottle waits) — keep the thread clean
                if (CountSendable(conv, WineLabel) > 0 || CountSendable(conv, WhiskeyLabel) > 0
                    || CountSendable(conv, LegacyWhiskeyLabel) > 0 || CountSendable(conv, HellNoLabel) > 0)
                {
                    // Reached when the phase is 3 or later, or when no intro text is in the
                    // history.
                    RemoveSendable(conv, WineLabel);
                    RemoveSendable(conv, WhiskeyLabel);
                    RemoveSendable(conv, LegacyWhiskeyLabel);
                    RemoveSendable(conv, HellNoLabel);
                }
            }
            catch (System.Exception ex) { PPLog.Debug("ReconcileButtons: " + ex.Message); }
        }

        /// <summary>
        /// Exact, case-sensitive text match. A null thread counts as 0.
        /// </summary>
        private static int CountSendable(MSGConversation conv, string text)
        {
            int n = 0;
            try
            {
                var list = conv?.Sendables;
                if (list != null)
                    for (int i = 0; i < list.Count; i++)
                    {
                        var sm = list[i];
                        if (sm != null && sm.Text == text) n++;
                    }
            }
            catch { }
            return n;
        }

        /// <summary>True if a sendable with this exact text is already registered.</summary>
        private static bool HasSendable(MSGConversation conv, string text)
        {
            if (conv == null || string.IsNullOrEmpty(text)) return false;
            try
            {
                var list = conv.Sendables;
                if (list != null)
                    for (int i = 0; i < list.Count; i++)
                    {
                        var sm = list[i];
                        if (sm != null && sm.Text == text) return true;
                    }
            }
            catch { }
            return false;
        }

        /// <summary>Remove any sendable that exactly matches the given text from the thread.</summary>
        private static void RemoveSendable(MSGConversation conv, string text)
        {
            if (conv == null || string.IsNullOrEmpty(text)) return;
            try
            {
                var list = conv.Sendables;
                if (list != null)
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var sm = list[i];
                        if (sm != null && sm.Text == text) list.RemoveAt(i);
                    }
            }
            catch { }
            // The UI refresh runs even when nothing matched.
            try { conv.senderInterface?.UpdateSendables(); } catch { }
        }
        #endregion
    }
}
