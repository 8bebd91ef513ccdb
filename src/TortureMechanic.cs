/*
 * Drives a curse sequence on the NPC currently named by PsychoState.CurrentTargetName. Tick is
 * polled with a frame delta: it finds that NPC in the registry, keeps it invincible, and replaces
 * its interaction with a "Curse your victim" key press. Pressing it on the server while holding
 * the brand item freezes the NPC, locks the player and starts a timing minigame that DrawMinigame
 * renders through IMGUI. Three hits start a dying countdown that blackens the skin and kills the
 * NPC; running out of time frees it to flee, raises the wanted level and fails the order. All
 * state is static and shared; Reset undoes it, and OnOrderRevealed calls Reset before handing out
 * the brand item.
 */
using System;
using Il2CppInterop.Runtime;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Map;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace PSYCHOPATH
{
    // The curse on the current target: interaction, timing minigame, and the lethal effect or failure.
    internal static class TortureMechanic
    {
        /// <summary>
        /// Number of successful presses in one minigame that triggers CurseSuccess.
        /// </summary>
        private const int HitsToWin = 3;
        /// <summary>
        /// Seconds allowed for the whole minigame; _miniTime counts down from this and reaching
        /// zero calls CurseFail.
        /// </summary>
        private const float MiniTimeLimit = 11f;
        /// <summary>
        /// Half-width of the green band that DrawMinigame draws around 0.5, so the band spans 0.43
        /// to 0.57 of the bar.
        /// </summary>
        private const float GreenHalf = 0.07f;
        private const float NearDist = 4.0f;
        /// <summary>
        /// The NPC matching the current target name; ResolveVictim refreshes it, and the minigame,
        /// dying phase and cleanup all act on it.
        /// </summary>
        private static NPC _victim;
        /// <summary>
        /// The interactable and dialogue controller that were rewired, kept so UnwireInteraction
        /// can restore them later.
        /// </summary>
        private static Il2CppScheduleOne.Interaction.InteractableObject _intObj;
        private static DialogueController _intDc;
        private static bool _intWired;
        /// <summary>
        /// The original events taken off the interactable during wiring, put back by
        /// UnwireInteraction.
        /// </summary>
        private static UnityEngine.Events.UnityEvent _intStart, _intHover;
        /// <summary>
        /// The delegate and its UnityAction wrapper are kept so UnwireInteraction can remove the
        /// same listener instance that was added.
        /// </summary>
        private static Action _onCurse;
        private static UnityEngine.Events.UnityAction _onCurseUnity;
        /// <summary>
        /// Minigame state: marker position in 0..1, its direction of +1 or -1, the speed
        /// multiplier, remaining seconds, and the Time.time until which a miss shows the marker
        /// red.
        /// </summary>
        private static bool _miniActive; private static int _miniDir = 1;
        private static float _miniMarker, _miniMult, _miniTime, _missFlash;
        private static int _miniHits;
        /// <summary>
        /// Position recorded by FreezeVictim; HoldVictim snaps the NPC back to it while _frozen is
        /// set.
        /// </summary>
        private static Vector3 _freezePos; private static bool _frozen;
        /// <summary>
        /// Set when the brand item could not be given; Tick retries every frame and repeats a
        /// banner every 4 seconds.
        /// </summary>
        private static bool _brandPending; private static float _brandBannerTimer;
        /// <summary>
        /// Records whether LockPlayer actually disabled movement, so UnlockPlayer only restores
        /// what was taken away.
        /// </summary>
        private static bool _playerLocked;
        private static bool _dying;
        private static float _dyingTimer;
        private static bool _skinBlackened;
        private const float DeathSeconds = 9f;
        /// <summary>
        /// Seconds into the dying phase at which the skin is blackened; with 9 seconds in total
        /// this fires once the timer drops to 6.5.
        /// </summary>
        private const float SkinBlackAt = 2.5f;
        public static bool MinigameActive => _miniActive;
        /// <summary>
        /// True while either the minigame or the dying countdown is running.
        /// </summary>
        public static bool Busy => _miniActive || _dying;

        /// <summary>
        /// Order matters: the player is unlocked and the interaction restored first, a frozen
        /// victim is released while _victim is still set, and only then are the flags cleared.
        /// Clearing _dying stops TickDying even though _dyingTimer keeps its old value.
        /// </summary>
        public static void Reset()
        {
            UnlockPlayer();
            UnwireInteraction();
            if (_frozen && _victim != null) { try { ReleaseVictim(_victim); } catch { } }
            // The invincibility that Tick kept on the victim is lifted.
            if (_victim != null) { try { NPCHealth h = _victim.Health; if (h != null) h.npc.NPCData.Health.Invincible = false; } catch { } }
            _victim = null; _miniActive = false; _frozen = false; _miniHits = 0; _brandPending = false; _brandBannerTimer = 0f; _dying = false; _skinBlackened = false;
        }

        /// <summary>
        /// A failed give, whether it returns false or throws, leaves _brandPending set so Tick
        /// keeps retrying; Reset has zeroed the banner timer, so the first failing frame shows the
        /// banner at once.
        /// </summary>
        public static void OnOrderRevealed() { Reset(); bool gave = false; try { gave = BrandItem.GiveToPlayer(); } catch { } _brandPending = !gave; }

        /// <summary>
        /// Checks run in priority order: the dying phase, then a pending brand item, which blocks
        /// everything below it, then the running minigame, then victim lookup and interaction
        /// wiring. Each branch returns early, so only one runs per call.
        /// </summary>
        public static void Tick(float dt)
        {
            try
            {
                if (_dying) { TickDying(dt); return; }
                if (_brandPending && !_miniActive)
                {
                    // HasBrand is checked first so an item the player already holds clears the
                    // flag without giving a second one.
                    if (BrandItem.HasBrand() || BrandItem.GiveToPlayer()) _brandPending = false;
                    else { _brandBannerTimer -= dt; if (_brandBannerTimer <= 0f) { _brandBannerTimer = 4f; NotifyHelper.Banner("Free an inventory slot to receive Zahir's Curse.", 4f); } return; }
                }
                // While the minigame runs, victim lookup and wiring are skipped, so the victim
                // cannot change in the middle of a game.
                if (_miniActive) { TickMinigame(dt); HoldVictim(); return; }

                ResolveVictim();
                if (_victim == null) return;
                KeepInvincible(_victim);
                EnsureInteraction();
            }
            catch (Exception ex) { PPLog.Debug("TortureMechanic.Tick: " + ex.Message); }
        }

        // ---- resolve the victim ----
        private static void ResolveVictim()
        {
            // The cached victim is kept while its object exists and still matches the target name;
            // an exception while reading it drops the cache. Otherwise the wiring flags are
            // cleared so EnsureInteraction wires the new victim, and the registry is scanned for
            // the first match. With no match _victim stays null and Tick stops there.
            try { if (_victim != null && _victim.gameObject != null && NpcIdentity.Matches(_victim, PsychoState.CurrentTargetName)) return; }
            catch { _victim = null; }
            _victim = null; _intWired = false; _intObj = null;
            try
            {
                var reg = NPCManager.NPCRegistry;
                if (reg == null) return;
                for (int i = 0; i < reg.Count; i++)
                {
                    var n = reg[i]; if (n == null) continue;
                    if (NpcIdentity.Matches(n, PsychoState.CurrentTargetName)) { _victim = n; return; }
                }
            }
            catch { }
        }

        /// <summary>
        /// The flag is written only when it is off, so on most frames this is just a read.
        /// </summary>
        private static void KeepInvincible(NPC npc)
        {
            try { NPCHealth h = npc.Health; if (h != null && !h.npc.NPCData.Health.Invincible) h.npc.NPCData.Health.Invincible = true; }
            catch { }
        }

        // ================= interaction: actually disable the dialogue, wire our own option ======
        private static void EnsureInteraction()
        {
            // Returns early once wired, until ResolveVictim clears _intWired for a new victim.
            if (_intWired && _intObj != null) return;
            try
            {
                NPC npc = _victim; if (npc == null) return;

                DialogueController dc = null;
                try { dc = npc.gameObject.GetComponentInChildren<DialogueController>(true); } catch { }

                // The dialogue controller's own interactable is preferred; otherwise the first
                // InteractableObject among the children is used, inactive ones included.
                Il2CppScheduleOne.Interaction.InteractableObject best = null;
                if (dc != null) { try { best = dc.IntObj; } catch { } }
                if (best == null) { try { var arr = npc.gameObject.GetComponentsInChildren<Il2CppScheduleOne.Interaction.InteractableObject>(true); if (arr != null && arr.Length > 0) best = arr[0]; } catch { } }
                if (best == null) return;

                // Existing listeners are set aside so the stock interaction does not run alongside
                // the curse trigger; UnwireInteraction puts them back.
                _intStart = best.onInteractStart; _intHover = best.onHovered;
                try { best.onInteractStart = new UnityEngine.Events.UnityEvent(); } catch { }
                try { best.onHovered = new UnityEngine.Events.UnityEvent(); } catch { }

                // With the dialogue controller disabled, the only listener left on the
                // interactable is OnCurseTrigger.
                if (dc != null) { try { dc.enabled = false; } catch { } }
                try { best.SetMessage("Curse your victim"); } catch { }
                try { best.SetInteractionType(Il2CppScheduleOne.Interaction.InteractableObject.EInteractionType.Key_Press); } catch { }
                try { best.MaxInteractionRange = NearDist; } catch { }
                try { best.SetInteractableState(Il2CppScheduleOne.Interaction.InteractableObject.EInteractableState.Default); } catch { }

                // Stored in fields so UnwireInteraction can pass the same UnityAction to
                // RemoveListener.
                _onCurse = OnCurseTrigger;
                _onCurseUnity = Il2CppDelegate.ToUnityAction(_onCurse);
                try { best.onInteractStart.AddListener(_onCurseUnity); } catch { }

                _intObj = best; _intDc = dc; _intWired = true;
                PPLog.Debug("Torture interaction wired on '" + PsychoState.CurrentTargetName + "'.");
            }
            catch (Exception ex) { PPLog.Debug("TortureMechanic.EnsureInteraction: " + ex.Message); }
        }

        /// <summary>
        /// Does nothing but clear the fields when nothing is wired. Each restore step has its own
        /// try, so one failure does not stop the rest, and the fields are cleared in every case.
        /// </summary>
        private static void UnwireInteraction()
        {
            try
            {
                var o = _intObj;
                if (o != null) { try { if (_onCurseUnity != null) o.onInteractStart.RemoveListener(_onCurseUnity); } catch { } try { o.SetMessage(""); } catch { } }
                if (o != null && _intStart != null) { try { o.onInteractStart = _intStart; o.onHovered = _intHover; } catch { } }
                var dc = _intDc;
                if (dc != null) { try { dc.enabled = true; } catch { } }
            }
            catch { }
            _intObj = null; _intDc = null; _intWired = false; _onCurse = null; _onCurseUnity = null; _intStart = null; _intHover = null;
        }

        /// <summary>
        /// Starts a round only on the server, only when none is running and only when the player
        /// holds the brand item. Each start resets the marker to 0 moving right, the multiplier to
        /// 1, hits to 0 and the timer to 11 seconds.
        /// </summary>
        private static void OnCurseTrigger()
        {
            try
            {
                if (!PsychoAuthority.IsServer || _miniActive || _victim == null) return;
                if (!BrandItem.HasBrand()) { NotifyHelper.Banner("You need Zahir's Curse to curse them.", 3f); return; }
                FreezeVictim(_victim);
                _miniActive = true; _miniMarker = 0f; _miniDir = 1; _miniMult = 1f; _miniHits = 0; _miniTime = MiniTimeLimit;
                LockPlayer();
                try { ZahirVoice.PlaySfx("torture_minigame", 1.0f); } catch { }
                NotifyHelper.Banner("Curse them — stop the marker on GREEN (SPACE).", 4f);
                PPLog.Debug("Curse minigame started on '" + PsychoState.CurrentTargetName + "'.");
            }
            catch (Exception ex) { PPLog.Warn("TortureMechanic.OnCurseTrigger: " + ex.Message); }
        }

        /// <summary>
        /// Per frame the marker moves by dt times the multiplier, and the multiplier grows by 1/18
        /// per second up to 2.2. Within the 11-second limit it reaches only about 1 + 11/18 ≈ 1.61,
        /// so one sweep across the bar takes roughly a second at first and about 0.6 seconds near
        /// the end.
        /// </summary>
        private static void TickMinigame(float dt)
        {
            // keep the player locked while the minigame runs (prevents any movement/inputs)
            try { PlayerMovement pm = PlayerSingleton<PlayerMovement>.Instance; if (pm != null) { if (pm.CanMove) pm.CanMove = false; if (pm.CanJump) pm.CanJump = false; } } catch { }
            _miniTime -= dt;
            if (_miniTime <= 0f) { CurseFail(); return; }
            _miniMult = Mathf.Clamp(_miniMult + dt / 18f, 1.0f, 2.2f);
            _miniMarker = Mathf.Clamp01(_miniMarker + (_miniDir * dt * _miniMult));
            // The marker is clamped to 0..1 and turns around at either end, so it bounces back and
            // forth.
            if (_miniMarker >= 1f) _miniDir = -1; else if (_miniMarker <= 0f) _miniDir = 1;
            bool press = false;
            // Presses are ignored while GameInput reports typing; any exception here counts as no
            // press.
            try { press = !Il2CppScheduleOne.GameInput.IsTyping && Il2CppScheduleOne.GameInput.GetButtonDown(Il2CppScheduleOne.GameInput.ButtonCode.Jump); } catch { }
            if (press)
            {
                // A press hits when the marker is within 0.08 of the centre: 0.57 hits, 0.59
                // misses. A miss takes no hits away and only flashes the marker red for 0.25
                // seconds.
                bool hit = Mathf.Abs(_miniMarker - 0.5f) <= 0.08f;
                if (hit) { _miniHits++; if (_miniHits >= HitsToWin) CurseSuccess(); }
                else _missFlash = Time.time + 0.25f;
            }
        }

        /// <summary>
        /// The brand item is used up and invincibility is lifted so the later Die call can take
        /// effect. _frozen stays set, so HoldVictim keeps the victim in place through the dying
        /// phase.
        /// </summary>
        private static void CurseSuccess()
        {
            NPC npc = _victim; _miniActive = false; UnlockPlayer();
            NotifyHelper.Banner("The curse takes hold — the lethal mark spreads through them.", 5f);
            try { BrandItem.RemoveFromPlayer(); } catch { }
            if (npc != null) { ApplyDrugEffect(npc); try { NPCHealth h = npc.Health; if (h != null) h.npc.NPCData.Health.Invincible = false; } catch { } }
            _dying = true; _dyingTimer = DeathSeconds;
            PPLog.Debug("Curse SUCCESS — victim afflicted by the lethal effect; dying over " + DeathSeconds + "s.");
        }

        // Counts down while the victim dies to the effect and slowly blackens; once the timer ends
        // the victim has "succumbed to the lethal effect" and stops being tracked anywhere.
        private static void TickDying(float dt)
        {
            // If the victim is gone, or has already died some other way, the phase ends; a dead
            // victim is also released from the freeze.
            NPC npc = _victim;
            if (npc == null) { _dying = false; return; }
            bool dead = false;
            try { dead = npc.Health != null && npc.Health.IsDead; } catch { }
            if (dead) { _dying = false; ReleaseVictim(npc); PPLog.Debug("Curse: victim succumbed to the lethal effect."); return; }

            HoldVictim();
            // keep the visible symptoms going
            try { Avatar av = npc.Avatar; if (av != null) av.Effects.TriggerSick(true); } catch { }
            _dyingTimer -= dt;
            // The guard makes this fire once, when 9 - 2.5 = 6.5 seconds remain.
            if (!_skinBlackened && _dyingTimer <= (DeathSeconds - SkinBlackAt))
            {
                _skinBlackened = true;
                BlackenSkin(npc);
                NotifyHelper.Banner("Their skin blackens as the curse devours them.", 4f);
            }
            // At zero the victim is released without restarting its schedule, taken out of any
            // building and unwired, then revival is disabled before Die is called.
            if (_dyingTimer <= 0f)
            {
                // the lethal effect has finished them; they are no longer tracked anywhere
                ReleaseForDeath(npc);
                EvictFromBuilding(npc);
                UnwireInteraction();
                try { NPCHealth h = npc.Health; if (h != null) { h.npc.NPCData.Health.Invincible = false; try { h.npc.NPCData.Health.CanRevive = false; } catch { } h.Die(); } }
                catch { }
                _dying = false;
                PPLog.Debug("Curse: the lethal effect finished the victim.");
            }
        }

        /// <summary>
        /// Ends the round with the brand item used up. The victim is released and made mortal
        /// again, and FearControl.MakeFlee gets the local player's position, or the NPC's own when
        /// there is no player. The victim also gets a 30-second scared override, the wanted level
        /// is raised and the order is failed.
        /// </summary>
        private static void CurseFail()
        {
            NPC npc = _victim; _miniActive = false; UnlockPlayer();
            NotifyHelper.Banner("The curse broke — they tear free and run. The police are hunting you.", 7f);
            try { BrandItem.RemoveFromPlayer(); } catch { }
            if (npc != null)
            {
                ReleaseVictim(npc);
                try { NPCHealth h = npc.Health; if (h != null) h.npc.NPCData.Health.Invincible = false; } catch { }
                try { Vector3 d = npc.transform.position; Player lp = Player.Local; if (lp != null && lp.transform != null) d = lp.transform.position; FearControl.MakeFlee(npc, d); } catch { }
                try { Avatar av = npc.Avatar; if (av != null) av.EmotionManager.AddEmotionOverride("Scared", "PSYCHOPATH_torturefail", 30f, 10); } catch { }
            }
            try { WantedControl.RaiseWanted(); } catch { }
            try { KillQuestManager.FailTorture(); } catch { }
            PPLog.Debug("Curse FAILED — victim flees, player wanted, order failed.");
        }

        // ================= player lock / restore ==========
        private static void LockPlayer()
        {
            // _playerLocked is set only once PlayerMovement is found, so a missing instance leaves
            // nothing for UnlockPlayer to undo.
            try
            {
                var pm = PlayerSingleton<PlayerMovement>.Instance;
                if (pm != null) { pm.CanMove = false; pm.CanJump = false; _playerLocked = true; }
            }
            catch { }
        }
        private static void UnlockPlayer()
        {
            // Skips when nothing was locked. The flag is cleared only after movement is actually
            // restored, so a later call can retry.
            if (!_playerLocked) return;
            try { var pm = PlayerSingleton<PlayerMovement>.Instance; if (pm != null) { pm.CanMove = true; pm.CanJump = true; _playerLocked = false; } } catch { }
        }

        // ================= victim freeze / release ==========
        private static void FreezeVictim(NPC npc)
        {
            // The NPC is stopped in every way shown here: its position is recorded, speed set to
            // zero, movement paused, behaviour and schedule disabled, then Pacify runs.
            // ReleaseVictim undoes each of these except the pacifying aggression change.
            try { _freezePos = npc.transform.position; } catch { }
            _frozen = true;
            try { NPCMovement m = npc.Movement; if (m != null) { m.MoveSpeedMultiplier = 0f; m.PauseMovement(); } } catch { }
            try { if (npc.Behaviour != null) npc.Behaviour.enabled = false; } catch { }
            try { NPCScheduleManager sched = npc.gameObject.GetComponentInChildren<NPCScheduleManager>(true); if (sched != null) { sched.DisableSchedule(); sched.enabled = false; } } catch { }
            Pacify(npc);
        }
        private static void HoldVictim()
        {
            // Does nothing unless frozen. Drift up to 0.5 units is tolerated (squared distance
            // 0.25), and the scared override lasts only 4 seconds, so it persists only while this
            // is called every frame.
            NPC npc = _victim; if (npc == null || !_frozen) return;
            try { if ((npc.transform.position - _freezePos).sqrMagnitude > (0.5f * 0.5f)) npc.transform.position = _freezePos; } catch { }
            try { Avatar av = npc.Avatar; if (av != null) av.EmotionManager.AddEmotionOverride("Scared", "PSYCHOPATH_curse", 4f, 10); } catch { }
        }
        private static void Pacify(NPC npc)
        {
            // Civilians are set to ignore threats and not call the police, default aggression is
            // zeroed, and any call-police or flee behaviour already running is disabled on the
            // server.
            try { NPCResponses r = npc.Responses;
                if (r is NPCResponses_Civilian cr) { cr.npc.NPCData.Behaviour.CanCallPolice = false; cr.OverrideThreatResponses = true; cr.ThreatResponseOverride = NPCResponses_Civilian.EAttackResponse.nothing; } } catch { }
            try { npc.NPCData.Behaviour.DefaultAggression = 0f; } catch { }
            try { NPCBehaviour b = npc.Behaviour; if (b != null) { var cp = b.CallPoliceBehaviour; if (cp != null && cp.Enabled) cp.Disable_Server(); var fl = b.FleeBehaviour; if (fl != null && fl.Enabled) fl.Disable_Server(); } } catch { }
        }

        // ================= lethal effects ==========
        private static void ApplyDrugEffect(NPC npc)
        {
            try
            {
                // Only visual symptoms and a 30-second concerned expression are applied; health is
                // not touched here.
                Avatar av = npc.Avatar; if (av == null) return;
                try { av.Effects.TriggerSick(true); } catch { }
                try { av.EmotionManager.AddEmotionOverride("Concerned", "PSYCHOPATH_lethal", 30f, 3); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// The tint goes on a copy of the avatar settings, never on CurrentSettings itself, and the
        /// copy is loaded back onto the avatar. The combined layer and its material are cloned too,
        /// and the skin colour is set to near-black.
        /// </summary>
        private static void BlackenSkin(NPC npc)
        {
            try
            {
                Avatar av = npc.Avatar; if (av == null) return;
                AvatarSettings current = av.CurrentSettings; if (current == null) return;
                var custom = UnityEngine.Object.Instantiate(current);
                // Isolate a cloned material on the instance; if that fails, skip the effect rather than
                // tinting the shared combined material that other NPCs use too.
                bool isolated = false;
                try
                {
                    var layer = custom.CombinedLayer;
                    if (layer != null)
                    {
                        var clonedLayer = UnityEngine.Object.Instantiate(layer);
                        if (clonedLayer.CombinedMaterial != null)
                            clonedLayer.CombinedMaterial = new UnityEngine.Material(clonedLayer.CombinedMaterial);
                        custom.CombinedLayer = clonedLayer;
                        isolated = true;
                    }
                }
                catch (Exception mex) { PPLog.Warn("BlackenSkin: layer isolation failed (" + mex.Message + ")"); }

                // When the avatar does not use the combined layer, a failed isolation does not
                // stop the tint.
                if (!isolated && custom.UseCombinedLayer)
                {
                    PPLog.Warn("BlackenSkin: shared material could not be isolated - skipping the skin effect to avoid tainting other NPCs.");
                    return;
                }

                try { custom.SkinColor = new Color(0.05f, 0.05f, 0.06f, 1f); } catch { }
                av.LoadAvatarSettings(custom);
                PPLog.Debug("Lethal effect: victim's skin turned black (isolated material).");
            }
            catch (Exception ex) { PPLog.Debug("BlackenSkin: " + ex.Message); }
        }

        // the lethal effect finished them - release everything without re-enabling normal behaviour
        private static void ReleaseForDeath(NPC npc)
        {
            // Unlike ReleaseVictim, the schedule manager is left disabled.
            _frozen = false;
            try { NPCMovement m = npc.Movement; if (m != null) { m.ResumeMovement(); m.MoveSpeedMultiplier = 1f; } } catch { }
            try { if (npc.Behaviour != null) npc.Behaviour.enabled = true; } catch { }
            try { var r = npc.Responses as NPCResponses_Civilian; if (r != null) { r.OverrideThreatResponses = false; r.npc.NPCData.Behaviour.CanCallPolice = true; } } catch { }
        }

        // take the body out of its room so they no longer show up as "in a building"
        private static void EvictFromBuilding(NPC npc)
        {
            // Leaves through the known building when there is one, otherwise through the overload
            // that takes an empty string, and then makes the NPC visible in either case.
            if (npc == null) return;
            try
            {
                if (npc.isInBuilding)
                {
                    var b = npc.CurrentBuilding;
                    if (b != null) { try { npc.ExitBuilding(b); } catch { } }
                    else { try { npc.ExitBuilding(""); } catch { } }
                }
            }
            catch { }
            try { npc.SetVisible(true, true); } catch { }
        }

        /// <summary>
        /// Clears _frozen first so HoldVictim stops snapping the NPC back, then restores movement,
        /// behaviour, the schedule and civilian threat handling.
        /// </summary>
        private static void ReleaseVictim(NPC npc)
        {
            _frozen = false;
            try { NPCMovement m = npc.Movement; if (m != null) { m.ResumeMovement(); m.MoveSpeedMultiplier = 1f; } } catch { }
            try { if (npc.Behaviour != null) npc.Behaviour.enabled = true; } catch { }
            try { NPCScheduleManager sched = npc.gameObject.GetComponentInChildren<NPCScheduleManager>(true); if (sched != null) { sched.enabled = true; sched.EnableSchedule(); } } catch { }
            try { var r = npc.Responses as NPCResponses_Civilian; if (r != null) { r.OverrideThreatResponses = false; r.npc.NPCData.Behaviour.CanCallPolice = true; } } catch { }
        }

        /// <summary>
        /// Draws only while a minigame runs. The bar is 440 by 28 pixels, centred horizontally at
        /// 62% of the screen height, and positions along it scale by its width: a marker at 0.5 is
        /// drawn 4 pixels wide, starting 218 pixels from the left edge. GUI.color is restored at
        /// the end.
        /// </summary>
        public static void DrawMinigame()
        {
            if (!_miniActive) return;
            try
            {
                float w = 440f, h = 28f; float x = (Screen.width - w) * 0.5f; float y = Screen.height * 0.62f;
                Color prev = GUI.color;
                GUI.color = new Color(1f, 0.85f, 0.1f, 1f);
                GUI.Label(new Rect(x, y - 30f, w, 24f), "CURSE — stop on GREEN (SPACE)   [" + _miniHits + "/" + HitsToWin + "]");
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                ImguiCompat.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
                // With GreenHalf at 0.07 the band starts 0.43 × 440 = 189.2 pixels in and is 61.6
                // pixels wide; the clamp keeps it inside the bar if the half-width grows.
                const float greenLo = 0.5f - GreenHalf, greenHi = 0.5f + GreenHalf;
                float zlo = Mathf.Clamp01(greenLo), zhi = Mathf.Clamp01(greenHi);
                GUI.color = new Color(0.2f, 0.8f, 0.25f, 0.9f);
                ImguiCompat.DrawTexture(new Rect(x + zlo * w, y, (zhi - zlo) * w, h), Texture2D.whiteTexture);
                GUI.color = Time.time < _missFlash ? Color.red : Color.white;
                ImguiCompat.DrawTexture(new Rect(x + Mathf.Clamp01(_miniMarker) * w - 2f, y - 4f, 4f, h + 8f), Texture2D.whiteTexture);
                GUI.color = prev;
            }
            catch { }
        }
    }
}
