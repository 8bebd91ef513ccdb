using System;
using S1API.Saveables;

namespace PSYCHOPATH
{
    /// <summary>
    /// PSYCHOPATHSaveData -- S1API per-game Saveable.
    ///
    /// Lifecycle:
    ///   OnCreated      fresh save / New Game -> reset the mod's statics to
    ///                  defaults (PsychoState, KillRegistry, CurfewNews,
    ///                  GroundGraffiti, KillQuest, BodyDragManager,
    ///                  SuspicionManager, ZahirNPC caches) and the config toggles.
    ///   OnLoaded       blob present -> push every field back into the live
    ///                  managers, including killed-NPC revive/restore and the
    ///                  curfew notice.
    ///   OnSaved        after each game save -> re-capture the live state.
    ///
    /// Convenience accessor used by other code: PSYCHOPATHSaveData.Instance.
    /// </summary>
    public sealed class PSYCHOPATHSaveData : Saveable
    {
        public static PSYCHOPATHSaveData? Instance { get; private set; }

        [SaveableField("psychopath_state")] private PsychopathSnapshot _data = new PsychopathSnapshot();

        public PSYCHOPATHSaveData()
        {
            try
            {
                // Capturing here means _data reflects live state even if no save has run yet. If
                // capture fails, the field keeps its new-snapshot defaults, and Instance is still
                // set.
                _data = CaptureFromLiveState();
            }
            catch
            {
                // Keep defaults if the live state cannot be captured yet.
            }
            Instance = this;
        }

        /// <summary>
        /// Push the live mod state into _data right now.
        /// </summary>
        public void PushNow()
        {
            try
            {
                _data = CaptureFromLiveState();
            }
            catch (Exception ex)
            {
                // On failure _data keeps its previous capture.
                PPLog.Debug("PushNow: " + ex.Message);
            }
        }

        protected override void OnCreated()
        {
            // Each step is isolated so one failing manager does not stop the remaining resets.
            try { base.OnCreated(); } catch { }

            // No mod blob in this save: reset every mod static and the config
            // toggles to New-Game defaults.
            try { PsychoState.Reset(); } catch { }
            try { KillRegistry.ClearAll(); } catch { }
            try { CurfewNews.ClearNotice(); } catch { }
            try { CurfewNews.Reset(); } catch { }
            try { GroundGraffiti.ClearAll(); } catch { }
            try { KillQuest.Clear(); } catch { }
            try { KillQuestManager.ResetSessionFlags(); } catch { }
            try { BodyDragManager.Reset(); } catch { }
            try { SuspicionManager.Reset(); } catch { }
            try { ZahirNPC.ResetCaches(); } catch { }
            try { ModConfig.SetQuestKillMode(true); } catch { }
            try { ModConfig.SetCompanionMode(false); } catch { }
            try { ModConfig.SetReopenBottle(false); } catch { }
            PPLog.Debug("SaveData OnCreated: no mod blob -> mod statics + config toggles reset to New-Game defaults.");
        }

        protected override void OnLoaded()
        {
            try
            {
                // A null payload is treated as a fresh snapshot, so it follows the no-kill revive
                // path.
                PsychopathSnapshot d = _data ?? new PsychopathSnapshot();
                PPLog.Debug($"SaveData OnLoaded: phase={d.Phase} kills={d.KillCount}");
                PsychoState.ApplyFromSnapshot(d);

                // Payloads with the HasModeToggles marker restore exactly what
                // the player had set. Markerless payloads are pre-persistence
                // saves: derive the toggles from ZahirIsYours.
                bool questKillMode, companionMode;
                // Precedence is: a saved marker, then ZahirIsYours, then QuestKillMode on and
                // CompanionMode off. Only captures made by this class set the marker.
                if (d.HasModeToggles)
                {
                    questKillMode = d.QuestKillModeCfg;
                    companionMode = d.CompanionModeCfg;
                }
                else if (d.ZahirIsYours)
                {
                    questKillMode = false; companionMode = true;
                }
                else
                {
                    questKillMode = true; companionMode = false;
                }
                try { ModConfig.SetQuestKillMode(questKillMode); } catch { }
                try { ModConfig.SetCompanionMode(companionMode); } catch { }
                try { ModConfig.SetReopenBottle(false); } catch { }   // not persisted; default off on every load
                PPLog.Debug($"OnLoaded: mode toggles restored -> QuestKillMode={questKillMode} CompanionMode={companionMode}"
                          + (d.HasModeToggles ? "" : " (derived; pre-persistence save)"));
                // Circles are queued on every load, including the revive and reset paths below.
                try { GroundGraffiti.QueueRestore(d.Circles); } catch { }

                bool resetNow = d.ResetPending;
                // Zero or negative KillCount with no recorded victim takes this branch, and so does
                // a null payload. The first order's victim is recorded before KillCount counts it,
                // so a body awaiting its circle or its hiding is restored, not revived. A pending
                // reset wins even mid-campaign, so its dead and missing NPCs are revived rather
                // than kept.
                bool noKills = d.KillCount <= 0 && string.IsNullOrEmpty(d.DeadNpcs) && string.IsNullOrEmpty(d.MissingNpcs);
                if (noKills || resetNow)
                {
                    // No kills (or a pending reset): revive any body a prior
                    // save left dead/separated and take down the curfew notice.
                    try { KillRegistry.LoadForRevive(d.DeadNpcs, d.MissingNpcs); } catch { }
                    try { CurfewNews.ClearNotice(); } catch { }

                    // Reset deferred by the win path: finish it here.
                    if (resetNow)
                    {
                        // This must stay after ApplyFromSnapshot above so it overrides the loaded
                        // state. The mode toggles set earlier are not touched by it.
                        try { PsychoState.Reset(); } catch { }
                        try { MickMessaging.RemoveWinOffer(); } catch { }
                        PPLog.Debug("OnLoaded: post-win reset was pending -> finalized on reload (contract replays, Hell No removed).");
                    }
                    else
                    {
                        PPLog.Debug("OnLoaded: KillCount=0 -> reviving stale corpses + clearing curfew notices (reset).");
                    }
                }
                else
                {
                    // Mid-campaign reload: corpses + body-exile + curfew notice
                    // all resume.
                    try { KillRegistry.LoadPacked(d.DeadNpcs, d.MissingNpcs); } catch { }
                    try { CurfewNews.LoadNotice(d.MissingSigns); } catch { }
                }
            }
            catch (Exception e)
            {
                PPLog.Warn("OnLoaded: " + e.Message);
            }
        }

        protected override void OnSaved()
        {
            try
            {
                // On failure _data keeps its previous capture, which may be stale.
                _data = CaptureFromLiveState();
            }
            catch { }
        }

        private static PsychopathSnapshot CaptureFromLiveState()
        {
            // The packed strings are captured before CaptureToSnapshot, which fills the remaining
            // fields.
            PsychopathSnapshot d = new PsychopathSnapshot();
            d.Circles = GroundGraffiti.SnapshotPacked();
            d.DeadNpcs = KillRegistry.PackDead();
            d.MissingNpcs = KillRegistry.PackMissing();
            d.MissingSigns = CurfewNews.PackNotice();
            PsychoState.CaptureToSnapshot(d);
            // Mark this capture as toggle-carrying so OnLoaded restores both
            // bools verbatim instead of deriving them.
            d.HasModeToggles = true;
            d.QuestKillModeCfg = ModConfig.QuestKillMode;
            // ReopenBottle is not persisted.
            d.CompanionModeCfg = ModConfig.CompanionMode;
            return d;
        }
    }

    /// <summary>
    /// Flat DTO -- every mod-state field persisted by PSYCHOPATHSaveData.
    /// </summary>
    [Serializable]
    public sealed class PsychopathSnapshot
    {
        // flags
        public bool HideAfter;
        public bool TortureDone;
        public bool RitualRequired;
        public bool DragRequired;
        public bool MickIntroSent;
        public bool ResetPending;
        public bool HardcoreMode;
        public bool ZahirIsYours;         // also fallback input for the missing-toggles mode derivation
        // Mode toggles
        public bool HasModeToggles;       // true when both toggle bools below are authoritative
        /// <summary>
        /// Defaults true to match the New-Game toggle set in OnCreated.
        /// </summary>
        public bool QuestKillModeCfg = true;
        public bool CompanionModeCfg;
        public bool OrderPendingTalk;
        public bool CurseSpoken;
        // State
        public int Phase;                 // PsychoPhase enum as int
        public int IntroStage;
        public int KillCount;
        public int MethodCode;
        public int KillTypeCode;          // KillType as int
        public int NagStage;
        public float MarkedX, MarkedY, MarkedZ;
        public float HideX, HideY, HideZ;
        public int WinDay = -1;
        public int LastKillDay = -1;
        // Opaque packed-string payloads
        public string Circles = "";       // GroundGraffiti.SnapshotPacked
        public string DeadNpcs = "";      // KillRegistry.PackDead
        public string MissingNpcs = "";   // KillRegistry.PackMissing
        public string MissingSigns = "";  // CurfewNews.PackNotice
        public string PlayedOnce = "";
        public string OrderShuffle = "";
        public string KillBag = "";
        public string TargetId = "";
        public string TargetName = "";
        public string InstructionText = "";
    }

    /// <summary>
    /// Saved as an int in PsychopathSnapshot.Phase with implicit numbering, so reordering or
    /// inserting members changes how existing saves load. 0 is Dormant, the value a new snapshot
    /// holds.
    /// </summary>
    internal enum PsychoPhase
    {
        Dormant,
        BottleOffered,
        ZahirReleased,
        ContractAccepted,
        AwaitKill,
        AwaitRitualSpray,
        AwaitDrag,
        KillAcceptable,
        Cooldown,
        AwaitTorture
    }

    /// <summary>
    /// Saved as an int in KillTypeCode, so these explicit values must not be renumbered.
    /// </summary>
    internal enum KillType
    {
        Hide = 0,
        Circle = 1,
        Torture = 2,
        Altar = 3
    }
}
