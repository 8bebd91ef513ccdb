/*
 * Runs one companion NPC through four states (parked off-map, intro cameo, following and
 * harassing) from a static Tick that takes a frame delta. All runtime state sits in static fields,
 * so the constructor and OnCreated only record Instance and reset those fields, and a setup
 * coroutine waits for the body before parking it and removing its schedule, fear reactions and
 * voice. While following, the native agent, movement, behaviour and locomotion animation are
 * switched off and the body is flown by writing its transform, with a once-per-second pass that
 * re-applies look, invincibility, muting, smoke, mugshot polling and talk wiring. Harassment hands
 * the body back to the native movement and combat stack for a few seconds, then EndHarass restores
 * flight mode. Helpers bind a mugshot sprite, wire a custom talk interaction that reaches the
 * quest manager on the server, and in companion mode ragdoll NPCs that attack or pursue the local
 * player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using MelonLoader;

using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.VoiceOver;
using S1API.Entities.Appearances;

namespace PSYCHOPATH
{
    /// <summary>
    /// Zahir companion NPC. Normally parked off-map (-2000); visible while the quest is flowing,
    /// while companion mode is on, or during the intro cameo.
    ///
    /// Harassment of co-op players goes through the native combat framework
    /// (CombatBehaviour.SetTargetAndEnable_Server). Counter-zaps on attackers use
    /// NPCMovement.ActivateRagdoll_Server and are rate-limited by a cooldown.
    /// </summary>
    public sealed class ZahirNPC : S1API.Entities.NPC
    {
        /// <summary>
        /// Registry key used by Resolve to find the body, by IsZahir as its first test, and by
        /// ZapPlayerAttackers to skip him.
        /// </summary>
        public const string NpcId = "PSYCHOPATH_zahir";
        const string NpcFirst = "Zahir";
        const string NpcLast  = "";
        /// <summary>
        /// Set by both the constructor and OnCreated and cleared by ResetCaches; ApplyLook reads
        /// its Appearance, and ExistsInWorld counts a non-null Instance as present even before a
        /// body resolves.
        /// </summary>
        public static ZahirNPC Instance { get; private set; }
        public override bool IsPhysical => true;

        /// <summary>
        /// Body returned by Resolve; reused for as long as its gameObject is non-null, then looked
        /// up again.
        /// </summary>
        private static Il2CppScheduleOne.NPCs.NPC _cached;
        /// <summary>
        /// Set by ApplyLook. RunFollow's reassert pass, RunCameo and BeginIntroCameo call ApplyLook
        /// only while this is false.
        /// </summary>
        private static bool _lookApplied = false;

        /// <summary>
        /// Cameo is tested first in Tick and overrides everything else. Following and Harassing run
        /// only while Tick's active test holds, and any state drops back to Parked as soon as that
        /// test fails.
        /// </summary>
        private enum ZState { Parked, Cameo, Following, Harassing }
        /// <summary>
        /// Tick moves Parked to Following on the first active frame; only BeginIntroCameo sets
        /// Cameo, only TryStartHarass sets Harassing, and Harassing returns to Following through
        /// EndHarass.
        /// </summary>
        private static ZState _state = ZState.Parked;

        /// <summary>
        /// Spawn position from ConfigurePrefab and target of Park. TryGetPosition treats any y at
        /// or below -1000 as parked, so this point never reads as a real location.
        /// </summary>
        private static readonly Vector3 HiddenSpawn = new Vector3(0f, -2000f, 0f);
        /// <summary>
        /// Near-black tint shared by skin, hair, face, clothing layers and eyelids.
        /// </summary>
        private static readonly Color ZahirBlack = new Color(0.03f, 0.03f, 0.04f, 1f);

        /// <summary>
        /// False means the next RunFollow call still has to do its one-time ReleaseNow, speed setup
        /// and interaction wiring. Parking and the end of a cameo clear it so that this start-up
        /// runs again.
        /// </summary>
        private static bool _followStarted = false;
        /// <summary>
        /// Counts down by dt inside RunFollow. It starts at zero, so the maintenance pass runs on
        /// the very first follow frame and then once per second.
        /// </summary>
        private static float _reassertTimer = 0f;

        /// <summary>
        /// True from BeginIntroCameo until RunCameo decides the cameo is over; EnsureInteractable
        /// refuses to wire while it is set.
        /// </summary>
        private static bool _cameoActive = false;
        /// <summary>
        /// Latched by RunCameo once the voice has been heard speaking, so silence after that point
        /// can end the cameo.
        /// </summary>
        private static bool _cameoHeardVoice = false;
        /// <summary>
        /// Seconds spent in the current cameo, compared against CameoMinSeconds and
        /// CameoMaxSeconds.
        /// </summary>
        private static float _cameoTimer = 0f;

        // ---------- tuning ----------
        const float CameoMinSeconds = 2.5f;
        /// <summary>
        /// Upper bound that ends the cameo even if the voice was never heard speaking.
        /// </summary>
        const float CameoMaxSeconds = 40f;
        /// <summary>
        /// Written to NPCMovement.MoveSpeedMultiplier when following starts and again when
        /// harassment ends.
        /// </summary>
        const float FollowSpeedMul  = 0.8f;
        /// <summary>
        /// Speed multiplier used while the native combat behaviour moves him toward a co-op player.
        /// </summary>
        const float HarassSpeedMul  = 1.6f;
        const float FollowStop      = 4.5f;
        // Follow distance from the player.
        const float FollowOffset    = 3.5f;
        // Only warp to the player when actually far off.
        const float FollowWarpFar   = 35f;
        /// <summary>
        /// Added to every sampled ground height, so the body hovers 0.35 units above the ground
        /// while following, during the cameo and after a reanchor.
        /// </summary>
        const float FloatHeight     = 0.35f;
        const float FlySpeed        = 5.5f;
        /// <summary>
        /// SmoothDamp smoothing time: roughly how long the glide takes to close on a moving follow
        /// point.
        /// </summary>
        const float FollowSmoothTime = 0.42f;
        /// <summary>
        /// Caps the SmoothDamp glide at 9 units per second. Anything farther than FollowWarpFar is
        /// warped rather than glided.
        /// </summary>
        const float FollowMaxSpeed   = 9f;
        /// <summary>
        /// SmoothDamp's velocity state, carried between frames. Every warp zeroes it so that old
        /// momentum doesn't fling him after a teleport.
        /// </summary>
        private static Vector3 _followVel;
        /// <summary>
        /// Forward pitch that LeanToward applies once his horizontal glide speed rises above 0.6
        /// units per second.
        /// </summary>
        const float LeanDegrees     = 16f;
        const int   GroundMask      = 1; // Default layer
        /// <summary>
        /// Extra particles per second that EmitExtraSmoke adds to each cached smoke system, on top
        /// of their own emission.
        /// </summary>
        const float SmokeExtraRate  = 45f;

        /// <summary>
        /// Seconds of following left before the next harassment attempt. It only counts down inside
        /// RunFollow, starts at 60–120 in OnCreated, is re-armed to 20–40 after a failed attempt,
        /// and to 60–120 after a harassment ends.
        /// </summary>
        private static float _harassCd    = 0f;
        /// <summary>
        /// Length of the current harassment, drawn as 3–6 seconds in TryStartHarass and counted
        /// down by RunHarass.
        /// </summary>
        private static float _harassTimer = 0f;
        /// <summary>
        /// Game time until which RunFollow re-applies the black smoke on every frame instead of
        /// only in the once-per-second pass. Warps set it to now plus CameoMinSeconds, so 2.5
        /// seconds.
        /// </summary>
        private static float _smokeBoostUntil = 0f;
        /// <summary>
        /// Interaction that EnsureInteractable wired; SetPrompt does nothing while this is null.
        /// </summary>
        private static InteractableObject _intObj;
        /// <summary>
        /// Guards EnsureInteractable against re-wiring; parking, the end of a cameo and the
        /// reassert pass clear it to force a rebuild.
        /// </summary>
        private static bool _intObjWired  = false;
        /// <summary>
        /// Last prompt state pushed by ApplyPrompt. Null means nothing has been pushed yet, so the
        /// next ApplyPrompt call writes its value even if it matches the previous one.
        /// </summary>
        private static bool? _promptOn;
        /// <summary>
        /// The managed delegate and its UnityAction wrapper are kept in static fields, so the
        /// listener added to onInteractStart stays referenced for as long as it is registered.
        /// </summary>
        private static Action _onTalkAction;
        private static UnityAction _onTalkUnity;
        private static AvatarLookController _lookCtl; // head tracking
        private static NPCAnimation _npcAnim;         // locomotion driver — disabled while flying
        private static AvatarAnimation _avatarAnim;   // avatar blend-tree driver — calmed while flying
        /// <summary>
        /// Animator cached by ResolveAnimator, which searches the avatar's children first.
        /// </summary>
        private static Animator _animator;
        /// <summary>
        /// NavMeshAgent cached by ResolveAgent. Park, EnsureAgent and WarpTo look the agent up
        /// again themselves instead of using this field.
        /// </summary>
        private static NavMeshAgent _agent;
        /// <summary>
        /// False makes EnsureFlightMode run the full ApplyFlightMode. True limits it to
        /// re-disabling the parts that tend to come back. EndHarass clears it, because harassment
        /// re-enables the whole movement stack.
        /// </summary>
        private static bool _flightApplied = false;
        /// <summary>
        /// Game time before which GroundY returns the cached height without sampling again.
        /// </summary>
        private static float _groundYThrottle = 0f;
        private static float _lastGroundY = 0f;
        /// <summary>
        /// Cleared before any warp, so the next GroundY call samples the new spot instead of
        /// returning a height from the old one.
        /// </summary>
        private static bool _haveGroundY = false;

        // --- Mugshot ---
        // The avatar's GetMugshot(Action<Texture2D>) delivers a texture asynchronously; we wrap
        // it in a Sprite and assign NPCData.Appearance.Mugshot.
        private static Sprite _mugshot;
        /// <summary>
        /// True while an avatar mugshot request is pending; RequestMugshot won't issue another one
        /// until this is cleared.
        /// </summary>
        private static bool _mugshotRequested = false;
        /// <summary>
        /// Game time of the last request. GetMugshot treats a request older than 4 seconds as lost.
        /// </summary>
        private static float _mugshotReqTime = 0f;
        /// <summary>
        /// Set by ReleaseNow to 3.5 seconds after a release; RequestMugshot waits until then.
        /// </summary>
        private static float _mugshotBakeAfter = 0f; // don't bake during spawn flicker
        /// <summary>
        /// Number of requests issued. Once it reaches 6, a lost request is no longer cleared, so
        /// requests stop.
        /// </summary>
        private static int _mugshotAttempts = 0;
        // Hold references to both delegates so the callback isn't collected while pending.
        private static Action<Texture2D> _mugshotCb;
        /// <summary>
        /// Native-side delegate that is actually handed to the avatar's GetMugshot.
        /// </summary>
        private static Il2CppSystem.Action<Texture2D> _mugshotCbIl2cpp;

        // --- Counter-zap (he's the player's ally — he burns hostiles back) ---
        const float ZapCooldown = 0.75f;      // min spacing between zap bursts
        /// <summary>
        /// Once true, IgnorePlayerCollision returns at once; only OnCreated and ResetCaches clear
        /// it.
        /// </summary>
        private static bool _collisionIgnored = false;
        /// <summary>
        /// Starts far in the past so the first zap check passes the ZapCooldown test immediately.
        /// </summary>
        private static float _lastZap = -999f;

        // --- Zap banter ---
        const float ZapQuipCooldown = 20f;
        /// <summary>
        /// Starts far in the past so the first successful zap can schedule a quip at once.
        /// </summary>
        private static float _lastZapQuip = -999f;
        /// <summary>
        /// Countdown for the 4 Hz attacker poll in CheckAggroZap.
        /// </summary>
        private static float _aggroPollTimer = 0f;

        // Throttled smoke top-up accumulator — we don't call ParticleSystem.Emit per frame.
        private static float _smokeEmitAccum = 0f;
        /// <summary>
        /// Particle systems of the foggy effect, filled by ForceBlackSmoke. EmitExtraSmoke does
        /// nothing until it has been filled.
        /// </summary>
        private static ParticleSystem[] _smokeSystems;

        /// <summary>
        /// Emitter found by MuteVoice, compared by native pointer in IsZahirEmitter.
        /// </summary>
        private static VOEmitter _voEmitter;

        // ---------- lifecycle ----------

        public ZahirNPC()
        {
            // Instance is set here and again in OnCreated.
            Instance = this;
        }

        protected override void ConfigurePrefab(S1API.Entities.NPCPrefabBuilder builder)
        {
            // Identity uses NpcId, so Resolve can find the body in the NPC registry; spawning at
            // HiddenSpawn keeps the new body out of sight until Tick releases it.
            builder
                .WithIdentity(NpcId, NpcFirst, NpcLast)
                .WithSpawnPosition(HiddenSpawn, Quaternion.identity);
        }

        /// <summary>
        /// Static fields outlive any one NPC object, so each new body resets the per-body state
        /// here before setup runs. The harassment countdown starts at 60–120 seconds, and because
        /// it only drains while following, the first harassment comes at least a minute into
        /// following.
        /// </summary>
        protected override void OnCreated()
        {
            base.OnCreated();
            Instance = this;
            _cached = null;
            _lookApplied = false;
            _agent = null;
            _animator = null;
            _lookCtl = null;
            _avatarAnim = null;
            _flightApplied = false;
            _haveGroundY = false;
            _state = ZState.Parked;
            _followStarted = false;
            _intObjWired = false;
            _intObj = null;
            _promptOn = null;
            _cameoActive = false;
            _cameoHeardVoice = false;
            _cameoTimer = 0f;
            _harassCd = UnityEngine.Random.Range(60f, 120f);
            _harassTimer = 0f;
            _voEmitter = null;
            _collisionIgnored = false;
            _mugshotBakeAfter = 0f;
            _mugshot = null;
            _mugshotRequested = false;
            _mugshotAttempts = 0;
            _mugshotReqTime = 0f;
            ZahirMapCloak.Reset();
            PPLog.Debug("ZahirNPC OnCreated");
            // Setup continues over later frames, so Tick can run before the body is parked; every
            // Tick path copes with Resolve returning null.
            MelonCoroutines.Start(SetupCoroutine());
        }

        private System.Collections.IEnumerator SetupCoroutine()
        {
            // Polls Resolve each frame for up to 12 seconds of frame time; if nothing appears,
            // setup is abandoned and Tick keeps trying to resolve on its own.
            float t = 0f;
            Il2CppScheduleOne.NPCs.NPC npc = null;
            while (t < 12f && (npc = Resolve()) == null) { t += Time.deltaTime; yield return null; }
            if (npc == null) { PPLog.Warn("Zahir never registered in NPCManager — setup aborted"); yield break; }

            // Swap the registry body for the map cast member before Park() warps him away.
            ZahirMapCloak.Apply(npc);

            // Park runs before the schedule is disabled, so whatever the schedule does next finds
            // the body already off-map with its agent and movement paused.
            Park(npc);
            DisableSchedule(npc);
            SuppressFear(npc);
            SetInvincible(npc);
            // The umbrella is turned off again in every reassert pass and cameo frame.
            try { npc.HasUmbrella = false; } catch { }

            // Give the avatar time to spawn before we start tinting.
            float tt = 0f;
            // Waits up to 6 seconds for the avatar. ApplyLook runs either way; without an avatar
            // it only sets appearance fields, yet it still marks the look as applied.
            while (tt < 6f && npc.Avatar == null) { tt += Time.deltaTime; yield return null; }
            ApplyLook(npc);
            MuteVoice(npc);
            PPLog.Debug("Zahir setup complete (parked).");
        }

        // ---------- per-frame ----------

        public static void Tick(float dt)
        {
            // Any exception ends this frame's work with a logged message; the next Tick starts
            // from the current static state again.
            try
            {
                // Can be null. RunCameo then only advances its timer, RunFollow returns, RunHarass
                // ends the harassment, and the parking branch skips Park.
                var npc = Resolve();

                // 1) cameo always overrides
                if (_state == ZState.Cameo) { RunCameo(npc, dt); return; }

                // 2) Zahir is active when the quest is flowing, or in companion mode.
                bool shouldShow = ModConfig.QuestKillMode
                                  && PsychoState.Phase >= PsychoPhase.ContractAccepted
                                  && !PsychoState.ResetPending;
                // shouldShow needs QuestKillMode on, while CompanionActive needs it off, so at
                // most one of the two is true. For example, quest mode past ContractAccepted shows
                // him through shouldShow; with quest mode off and companion mode on, he shows
                // through CompanionActive.
                bool active = shouldShow || CompanionActive;
                if (active)
                {
                    // Entering Following does not move him; the first RunFollow call sees
                    // _followStarted false and warps him via ReleaseNow.
                    if (_state == ZState.Parked)
                    {
                        _state = ZState.Following;
                        // Only the companion path plays the line here; the quest path is greeted
                        // by the cameo.
                        if (!shouldShow && CompanionActive)
                        {
                            try { ZahirVoice.Say("zahir prepare to die", 1f); } catch { }
                        }
                    }

                    // While harassing, all of RunFollow is skipped, including smoke, prompt
                    // updates, zaps and banter, until EndHarass switches back.
                    if (_state == ZState.Harassing) RunHarass(npc, dt);
                    else RunFollow(npc, dt);
                }
                else
                {
                    // Runs once per deactivation: combat is stopped, the body is parked, and the
                    // follow, prompt and wiring flags are cleared so the next activation repeats
                    // its start-up.
                    if (_state != ZState.Parked)
                    {
                        if (_state == ZState.Harassing) StopCombat(npc);
                        if (npc != null) Park(npc);
                        _state = ZState.Parked;
                        _followStarted = false;
                        _promptOn = null;
                        _intObjWired = false;
                        // Disables the interaction that was wired last; _intObj itself is kept.
                        SetPrompt(npc, false);
                    }
                }
            }
            catch (Exception e) { PPLog.Error("Zahir.Tick: " + e.Message); }
        }

        private static void RunFollow(Il2CppScheduleOne.NPCs.NPC npc, float dt)
        {
            // Without a body, nothing here runs, including the harassment countdown.
            if (npc == null) return;

            // Runs once per activation or cameo end. ReleaseNow revives him, applies flight mode
            // and warps him near the player; then the follow speed is set and the talk interaction
            // is wired.
            if (!_followStarted)
            {
                ReleaseNow(npc);
                try {
                    if (npc.Movement != null) npc.Movement.MoveSpeedMultiplier = FollowSpeedMul;
                } catch { }
                EnsureInteractable(npc);
                _followStarted = true;
            }

            // Inside the boost window the smoke is forced on every frame; the extra emission runs
            // on every frame regardless.
            if (Time.time < _smokeBoostUntil) ForceBlackSmoke(npc);
            EmitExtraSmoke(dt);

            _reassertTimer -= dt;
            // Maintenance pass, once per second. It repeats setup steps that the game's own
            // systems can undo, so a reset look, lid colour, health flag, fear response, voice or
            // smoke comes back within a second.
            if (_reassertTimer <= 0f)
            {
                _reassertTimer = 1f;
                if (!_lookApplied) ApplyLook(npc);
                ApplyEyeLids(npc, false);
                SetInvincible(npc);
                SuppressFear(npc);
                MuteVoice(npc);
                try { npc.HasUmbrella = false; } catch { }
                ForceBlackSmoke(npc);
                // Poll (every 1s) until the mugshot is bound.
                try { GetMugshot(); } catch { }
                // Recover the talk prompt wiring if it got lost.
                if (PsychoState.OrderPendingTalk && ModConfig.QuestKillMode)
                {
                    _intObjWired = false;
                    EnsureInteractable(npc);
                }
            }

            // Called every frame but only writes to the interaction when the wanted state changes.
            ApplyPrompt(npc);
            CheckAggroZap();
            CheckArrestZap();
            CompanionMood(dt);

            // When the countdown runs out, a successful TryStartHarass returns at once so that
            // flight mode and following don't fight the combat behaviour on this frame. A failure,
            // such as no other player being present, re-arms the countdown to 20–40 seconds.
            _harassCd -= dt;
            if (_harassCd <= 0f)
            {
                if (TryStartHarass(npc)) return;
                _harassCd = UnityEngine.Random.Range(20f, 40f);
            }

            // Must run before FollowPlayer: with the agent or movement component active, the
            // transform written next would be pulled back.
            EnsureFlightMode(npc);

            FollowPlayer(npc, dt);
        }

        private static void FollowPlayer(Il2CppScheduleOne.NPCs.NPC npc, float dt)
        {
            try
            {
                var player = Player.Local;
                if (player == null || player.transform == null) return;
                Vector3 ppos = player.transform.position;
                Vector3 npos = npc.transform.position;
                // Horizontal offset from the player to Zahir; vertical distance is ignored for
                // every range test.
                Vector3 fromPlayer = npos - ppos; fromPlayer.y = 0f;
                float dist = fromPlayer.magnitude;
                // Picks the point FollowOffset away from the player on Zahir's side. Example:
                // player at the origin and Zahir 10 units east gives a target 3.5 units east. At 2
                // units away he is already close enough, so the target is his own position.
                Vector3 target = dist > FollowOffset ? ppos + fromPlayer.normalized * FollowOffset : npos;
                // Only the height is replaced, giving the ground height under the target plus
                // FloatHeight.
                target.y = GroundY(target) + FloatHeight;

                // Too far: snap next to the player and blast smoke to mask the pop-in
                if (dist > FollowWarpFar)
                {
                    // The cached ground height belongs to the old spot, so it is cleared and the
                    // height resampled at the destination before he is teleported there.
                    _haveGroundY = false;
                    target.y = GroundY(target) + FloatHeight;
                    npc.transform.position = target;
                    _followVel = Vector3.zero;
                    _smokeBoostUntil = Time.time + CameoMinSeconds;
                    FacePlayer(npc);
                    return;
                }

                // Smooth glide towards the follow point.
                npc.transform.position = Vector3.SmoothDamp(npos, target, ref _followVel, FollowSmoothTime, FollowMaxSpeed, dt);
                // A horizontal speed above 0.6 units per second (0.36 squared) leans him toward
                // the player; slower than that, he stands upright and faces the player.
                Vector3 mv = _followVel; mv.y = 0f;
                if (mv.sqrMagnitude > 0.36f) LeanToward(npc, ppos);
                else FacePlayer(npc);
            }
            catch (Exception e) { PPLog.Debug("Zahir.FollowPlayer: " + e.Message); }
        }

        // Cached NavMesh/ground-Y so we don't sample every frame.
        private static float GroundY(Vector3 p)
        {
            // Within 0.15 seconds of the last sample, the cached height is returned whatever point
            // is asked for, which is why warps clear _haveGroundY first.
            if (_haveGroundY && Time.time < _groundYThrottle) return _lastGroundY;
            _groundYThrottle = Time.time + 0.15f;
            try
            {
                // First choice is the nearest NavMesh point within 6 units of the query point.
                if (NavMesh.SamplePosition(p, out NavMeshHit hit, 6f, NavMesh.AllAreas))
                {
                    _lastGroundY = hit.position.y;
                    _haveGroundY = true;
                    return _lastGroundY;
                }
            }
            catch { }
            try
            {
                // Second choice is a ray against GroundMask, starting 2 units above the point and
                // travelling 10 units down, so it finds ground between 2 above and 8 below;
                // trigger colliders are ignored.
                if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out RaycastHit rh, 10f, GroundMask, QueryTriggerInteraction.Ignore))
                {
                    _lastGroundY = rh.point.y;
                    _haveGroundY = true;
                    return _lastGroundY;
                }
            }
            catch { }
            // With neither hit, the query point's own height is used and still cached for the next
            // 0.15 seconds.
            _lastGroundY = p.y;
            _haveGroundY = true;
            return _lastGroundY;
        }

        private static void LeanToward(Il2CppScheduleOne.NPCs.NPC npc, Vector3 ppos)
        {
            try
            {
                Vector3 f = ppos - npc.transform.position; f.y = 0f;
                // When the player is nearly straight above or below, there is no usable horizontal
                // direction for LookRotation, so the upright facing path is used instead.
                if (f.sqrMagnitude < 0.01f) { FacePlayer(npc); return; }
                // Face the player and tilt forward by LeanDegrees.
                Quaternion look = Quaternion.LookRotation(f.normalized, Vector3.up);
                // The tilt is multiplied after the look rotation, so it pitches about his own
                // sideways axis rather than the world's.
                npc.transform.rotation = look * Quaternion.Euler(LeanDegrees, 0f, 0f);
            }
            catch { }
        }

        private static void HoverInPlace(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                // Keeps his horizontal position and only resets the height to ground plus
                // FloatHeight; used on every cameo frame.
                Vector3 p = npc.transform.position;
                p.y = GroundY(p) + FloatHeight;
                npc.transform.position = p;
            }
            catch { }
        }

        private static NavMeshAgent ResolveAgent(Il2CppScheduleOne.NPCs.NPC npc)
        {
            // Returns the cached agent once one has been found; a null result is searched for
            // again on the next call.
            if (_agent != null) return _agent;
            try { _agent = npc.gameObject.GetComponent<NavMeshAgent>(); } catch { }
            return _agent;
        }

        /// <summary>
        /// Our own flight mode. Turns off the NavMeshAgent, movement, root behaviour and NPC
        /// locomotion animation, keeps the Animator running and holds the avatar in an idle pose,
        /// so the body can be moved by writing the transform directly.
        /// </summary>
        private static void ApplyFlightMode(Il2CppScheduleOne.NPCs.NPC npc)
        {
            // Order matters: the agent and movement are stopped before the behaviour goes off, the
            // Animator stays on so the avatar keeps a pose, and only NPCAnimation is disabled so
            // it stops writing walk clips. The blend parameters are reset to idle and the head is
            // pointed forward before the flag is set.
            if (npc == null) return;
            // Agent off = x/z no longer get overridden while we fly him.
            try { var ag = ResolveAgent(npc); if (ag != null && ag.enabled) ag.enabled = false; } catch { }
            // The agent is turned off both directly and through NPCMovement, movement is paused,
            // and then the movement component itself is disabled.
            try { npc.Movement?.SetAgentEnabled(false); } catch { }
            try { npc.Movement?.PauseMovement(); } catch { }
            try { var m = npc.Movement; if (m != null && m.enabled) m.enabled = false; } catch { }
            // With the behaviour component disabled, native behaviours can't start moving him;
            // TryStartHarass turns it back on.
            try { var b = npc.Behaviour; if (b != null && b.enabled) b.enabled = false; } catch { }
            try
            {
                var anim = ResolveAnimator(npc);
                if (anim != null && !anim.enabled) anim.enabled = true;
            }
            catch { }
            try
            {
                var na = ResolveNpcAnimation(npc);
                if (na != null && na.enabled) na.enabled = false;
            }
            catch { }
            // Clears leftover animator state before HoldIdlePose writes the idle parameters.
            try { ResolveAvatarAnim(npc)?.ResetAnimatorState(); } catch { }
            // Calm the blend states back to idle while we fly.
            HoldIdlePose(npc);
            DisableHeadLook(npc);
            _flightApplied = true;
        }

        private static AvatarLookController ResolveLookController(Il2CppScheduleOne.NPCs.NPC npc)
        {
            // The LookController property is tried first; a search of the avatar's children,
            // including inactive ones, is the fallback. The result is cached once it is found.
            if (_lookCtl != null) return _lookCtl;
            try { var av = npc.Avatar; if (av != null) _lookCtl = av.LookController; } catch { }
            if (_lookCtl == null)
            {
                try
                {
                    var av = npc.Avatar;
                    if (av != null) _lookCtl = av.gameObject.GetComponentInChildren<AvatarLookController>(true);
                }
                catch { }
            }
            return _lookCtl;
        }

        /// <summary>
        /// Stop automatic look-at-player on the head while flying and make him look forward.
        /// </summary>
        private static void DisableHeadLook(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                var cont = ResolveLookController(npc);
                if (cont == null) return;
                // Automatic look-at is switched off, but the controller is kept enabled so that
                // LookForward can still turn the head.
                try { cont.AutoLookAtPlayer = false; } catch { }
                    try { if (!cont.enabled) cont.enabled = true; } catch { }
                try { cont.LookForward(); } catch { }
            }
            catch { }
        }

        private static NPCAnimation ResolveNpcAnimation(Il2CppScheduleOne.NPCs.NPC npc)
        {
            if (_npcAnim != null) return _npcAnim;
            // Searches inactive children as well; the result is cached.
            try { _npcAnim = npc.gameObject.GetComponentInChildren<NPCAnimation>(true); } catch { }
            return _npcAnim;
        }

        private static AvatarAnimation ResolveAvatarAnim(Il2CppScheduleOne.NPCs.NPC npc)
        {
            if (_avatarAnim != null) return _avatarAnim;
            try { var av = npc.Avatar; if (av != null) _avatarAnim = av.Animation; } catch { }
            return _avatarAnim;
        }

        /// <summary>
        /// Reset the avatar's blend-tree parameters to a calm, grounded idle so a stale
        /// walk/strafe/airborne state doesn't carry into flight.
        /// </summary>
        private static void HoldIdlePose(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                var anim = ResolveAvatarAnim(npc);
                if (anim == null) return;
                // Zero direction and strafe with grounded on and crouch off correspond to a
                // standing idle in the avatar's blend parameters.
                try { anim.SetDirection(0f); } catch { }
                try { anim.SetStrafe(0f); } catch { }
                try { anim.SetGrounded(true); } catch { }
                try { anim.SetCrouched(false); } catch { }
            }
            catch { }
        }
        private static void EnsureFlightMode(Il2CppScheduleOne.NPCs.NPC npc)
        {
            if (npc == null) return;
            // The first call does the full switch-over. Later calls, made on every follow or cameo
            // frame, only re-disable behaviour, movement, agent and locomotion animation and
            // re-apply the idle pose and forward gaze; movement is not paused again and the
            // animator state is not reset again.
            if (!_flightApplied) { ApplyFlightMode(npc); return; }

            // Re-disable whatever got switched back on since the last apply.
            try { var b = npc.Behaviour; if (b != null && b.enabled) b.enabled = false; } catch { }
            try { var mv = npc.Movement; if (mv != null && mv.enabled) mv.enabled = false; } catch { }
            try
            {
                var ag = _agent ?? ResolveAgent(npc);
                if (ag != null && ag.enabled) ag.enabled = false;
            }
            catch { }
            try
            {
                var na = _npcAnim ?? ResolveNpcAnimation(npc);
                if (na != null && na.enabled) na.enabled = false; // kill walk/idle clip writes
            }
            catch { }
            HoldIdlePose(npc);
            try { DisableHeadLook(npc); } catch { }
        }

        // ---- Harassment -----------------------------------------------------

        private static UnityEngine.Animator ResolveAnimator(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                // Searches the avatar's children before the rest of the NPC, then caches whichever
                // Animator it finds.
                if (_animator != null) return _animator;
                var av = npc.Avatar;
                if (av != null) { try { _animator = av.gameObject.GetComponentInChildren<UnityEngine.Animator>(true); } catch { } }
                if (_animator == null) { try { _animator = npc.gameObject.GetComponentInChildren<UnityEngine.Animator>(true); } catch { } }
            }
            catch { }
            return _animator;
        }

        private static bool TryStartHarass(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                // Requires a body, another player who isn't local, and that player's network
                // object, which the combat target call needs.
                if (npc == null) return false;
                var player = PickRemotePlayer();
                if (player == null) return false;
                var npObj = player.NetworkObject;
                if (npObj == null) return false;

                // Undoes flight mode: agent, movement, behaviour, animator and look controller are
                // switched back on so the native combat behaviour can move the body. NPCAnimation
                // is not touched here.
                EnsureAgent(npc);
                try { npc.Movement?.ResumeMovement(); } catch { }
                try { var b = npc.Behaviour; if (b != null && !b.enabled) b.enabled = true; } catch { }
                try { var a = ResolveAnimator(npc); if (a != null && !a.enabled) a.enabled = true; } catch { }
                try { var l = _lookCtl ?? ResolveLookController(npc); if (l != null && !l.enabled) l.enabled = true; } catch { }
                try { var m = npc.Movement; if (m != null) m.MoveSpeedMultiplier = HarassSpeedMul; } catch { }
                // Drive harassment purely through the native combat framework
                try
                {
                    // Without a CombatBehaviour, the state still becomes Harassing; he does not
                    // attack, and the harassment simply times out.
                    var cb = npc.Behaviour != null ? npc.Behaviour.CombatBehaviour : null;
                    if (cb != null) cb.SetTargetAndEnable_Server(npObj);
                }
                catch (Exception ce) { PPLog.Debug("harass combat: " + ce.Message); return false; }

                _state = ZState.Harassing;
                // Harassment lasts 3–6 seconds before EndHarass takes over.
                _harassTimer = UnityEngine.Random.Range(3f, 6f);
                PPLog.Debug("Zahir runs off to smack a co-op player.");
                return true;
            }
            catch { return false; }
        }

        private static void RunHarass(Il2CppScheduleOne.NPCs.NPC npc, float dt)
        {
            // A lost body ends the harassment at once; EndHarass copes with a null body.
            if (npc == null) { EndHarass(null); return; }
            // Invincibility and fear suppression are re-applied on every harassment frame, where
            // the follow path does this once per second.
            SetInvincible(npc);
            SuppressFear(npc);
            _harassTimer -= dt;
            if (_harassTimer <= 0f) EndHarass(npc);
        }

        private static void EndHarass(Il2CppScheduleOne.NPCs.NPC npc)
        {
            StopCombat(npc);
            try
            {
                if (npc != null)
                {
                    var m = npc.Movement;
                    if (m != null) m.MoveSpeedMultiplier = FollowSpeedMul;
                }
            }
            catch { }
            // Harassment re-enabled the movement stack, so the flag is cleared to make the next
            // EnsureFlightMode run the full ApplyFlightMode rather than the light reapply. He is
            // not warped; if combat carried him more than FollowWarpFar away, FollowPlayer warps
            // him back.
            _flightApplied = false;
            if (npc != null) EnsureFlightMode(npc);
            _state = ZState.Following;
            // A completed harassment waits longer, 60–120 seconds, than a failed attempt does.
            _harassCd = UnityEngine.Random.Range(60f, 120f);
            PPLog.Debug("Zahir returns to the bottle-opener.");
        }

        private static void StopCombat(Il2CppScheduleOne.NPCs.NPC npc)
        {
            if (npc == null) return;
            try
            {
                var cb = npc.Behaviour != null ? npc.Behaviour.CombatBehaviour : null;
                // The behaviour is deactivated first and then disabled.
                if (cb != null) { cb.Deactivate(); cb.Disable(); }
            }
            catch { }
        }

        private static Player PickRemotePlayer()
        {
            try
            {
                var all = Player.PlayerList;
                // In a solo session the list holds at most one entry, so no harassment target
                // exists.
                if (all == null || all.Count <= 1) return null;
                for (int i = 0; i < all.Count; i++)
                {
                    var p = all[i];
                    if (p == null) continue;
                    bool local = false;
                    // If IsLocalPlayer throws, the player counts as remote and can still be
                    // picked.
                    try { local = p.IsLocalPlayer; } catch { }
                    if (local) continue;
                    // Returns the first non-null remote player in list order, not a random one.
                    return p;
                }
            }
            catch { }
            return null;
        }


        // ---------- quest prompt ----------

        private static void EnsureInteractable(Il2CppScheduleOne.NPCs.NPC npc)
        {
            // Skipped once wired, and during the cameo, since SuppressTalk strips the interaction
            // on every cameo frame.
            if (_intObjWired) return;
            if (_cameoActive) return; // don't take ownership mid-cameo
            try
            {
                DialogueController dc = null;
                try { dc = npc.gameObject.GetComponentInChildren<DialogueController>(true); } catch { }

                InteractableObject io = null;
                // The dialogue controller's own interaction is preferred; ResolveTalkIntObj is
                // only searched when there is none.
                if (dc != null) { try { io = dc.IntObj; } catch { } }
                if (io == null) io = ResolveTalkIntObj(npc);

                // Returns without setting _intObjWired, so a later call can try again.
                if (io == null) { PPLog.Warn("Zahir: no talk InteractableObject — prompt unavailable."); return; }

                // All listeners are removed, including any the game added, so the only handler
                // left is OnTalk.
                try { io.onInteractStart.RemoveAllListeners(); } catch { }
                try { io.onHovered.RemoveAllListeners(); } catch { }

                // Suppress the game's vanilla talk: disable the native DialogueController so
                // interacting with Zahir only runs our own listener.
                if (dc != null) { try { dc.enabled = false; } catch { } }

                try { io.SetMessage("Talk to Zahir"); } catch { }
                // Key press within 4 units, one press per interaction, from any angle, at priority
                // 10.
                try { io.SetInteractionType(InteractableObject.EInteractionType.Key_Press); } catch { }
                try { io.MaxInteractionRange = 4f; } catch { }
                try { io.RequiresUniqueClick = true; } catch { }
                try { io.LimitInteractionAngle = false; } catch { }
                try { io.Priority = 10; } catch { }

                _onTalkAction = OnTalk;
                // Wraps the managed delegate as a UnityAction; both are kept in fields.
                _onTalkUnity = Il2CppDelegate.ToUnityAction(_onTalkAction);
                try { io.onInteractStart.AddListener(_onTalkUnity); }
                catch (Exception ae) { PPLog.Warn("Zahir talk AddListener: " + ae.Message); }

                _intObj = io;
                _intObjWired = true;
                PPLog.Debug("Zahir talk interaction wired (greeting suppressed).");
            }
            catch (Exception e) { PPLog.Warn("Zahir.EnsureInteractable: " + e.Message); }
        }

        private static InteractableObject ResolveTalkIntObj(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                InteractableObject best = null;
                // The inventory's own interactable is excluded so that the talk prompt never takes
                // over the inventory interaction.
                try { var inventory = npc.Inventory; if (inventory != null) best = inventory._interactable; } catch { }

                // First child InteractableObject that isn't the inventory's one.
                var all = npc.gameObject.GetComponentsInChildren<InteractableObject>(true);
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        var c = all[i];
                        if (c == null) continue;
                        // Components are compared by native pointer, which identifies the same
                        // object across wrappers.
                        if (best != null) { try { if (c.Pointer == best.Pointer) continue; } catch { } }
                        // Returns the first remaining interactable in hierarchy order; if only the
                        // inventory's one exists, the result is null.
                        return c;
                    }
                }
            }
            catch { }
            return null;
        }

        private static void ApplyPrompt(Il2CppScheduleOne.NPCs.NPC npc)
        {
            // The prompt shows while a talk order is pending in quest mode.
            bool want = PsychoState.OrderPendingTalk && ModConfig.QuestKillMode;

            // Example: after a cameo _promptOn is null, so even a wanted value of false is written
            // once and disables the interaction.
            if (_promptOn.HasValue && _promptOn.Value == want) return;
            _promptOn = want;
            SetPrompt(npc, want);
        }

        private static void SetPrompt(Il2CppScheduleOne.NPCs.NPC npc, bool on)
        {
            try
            {
                // Nothing happens until EnsureInteractable has succeeded at least once.
                if (_intObj == null) return;
                if (on)
                {
                    try { _intObj.SetMessage("Talk to Zahir"); } catch { }
                    try { _intObj.SetInteractableState(InteractableObject.EInteractableState.Default); } catch { }
                }
                else
                {
                    try { _intObj.SetInteractableState(InteractableObject.EInteractableState.Disabled); } catch { }
                }
            }
            catch { }
        }

        private static void OnTalk()
        {
            try
            {
                // Only the server forwards the talk to the quest manager; a client's press ends
                // here.
                if (!PsychoAuthority.IsServer) return;
                KillQuestManager.OnPlayerTalkedToZahir();
            }
            catch (Exception e) { PPLog.Warn("Zahir.OnTalk: " + e.Message); }
        }


        // ---------- cameo ----------

        // Strip the native talk prompt so interacting with Zahir doesn't pop his vanilla
        // greeting. Safe to call every frame.
        private static void SuppressTalk(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                // Runs on every cameo frame. It clears listeners, blanks the message and disables
                // the interaction, which is why RunCameo forces re-wiring when it ends.
                if (npc == null) return;
                DialogueController dc = null;
                try { dc = npc.gameObject.GetComponentInChildren<DialogueController>(true); } catch { }
                if (dc != null) { try { dc.enabled = false; } catch { } }

                InteractableObject io = null;
                if (dc != null) { try { io = dc.IntObj; } catch { } }
                if (io == null) io = ResolveTalkIntObj(npc);
                if (io != null)
                {
                    try { io.onHovered.RemoveAllListeners(); } catch { }
                    try { io.onInteractStart.RemoveAllListeners(); } catch { }
                    try { io.SetMessage(""); } catch { }
                    try { io.SetInteractableState(InteractableObject.EInteractableState.Disabled); } catch { }
                }
            }
            catch { }
        }

        private static void RunCameo(Il2CppScheduleOne.NPCs.NPC npc, float dt)
        {
            if (npc != null)
            {
                // Each frame re-applies flight mode and hover height, keeps him facing the player
                // and muted, strips the talk prompt, keeps the smoke on and polls the mugshot;
                // without a body, only the timer below advances.
                if (!_lookApplied) ApplyLook(npc);
                EnsureFlightMode(npc);
                HoverInPlace(npc);
                SetInvincible(npc);
                SuppressFear(npc);
                MuteVoice(npc);
                FacePlayer(npc);
                try { npc.HasUmbrella = false; } catch { }
                SuppressTalk(npc);
                ForceBlackSmoke(npc);
                EmitExtraSmoke(dt);
                try { GetMugshot(); } catch { }
            }

            _cameoTimer += dt;
            if (ZahirVoice.IsSpeaking) _cameoHeardVoice = true;
            // Example: the voice starts at 0.5 seconds and stops at 4 seconds, so the cameo ends
            // at 4 seconds. If it stops at 1.8 seconds, the cameo holds until 2.5 seconds. If the
            // voice is never heard, it ends at 40 seconds.
            bool done = (_cameoHeardVoice && !ZahirVoice.IsSpeaking && _cameoTimer >= CameoMinSeconds)
                        || _cameoTimer >= CameoMaxSeconds;   // WAV-unavailable fallback

            if (done)
            {
                _cameoActive = false;
                _cameoHeardVoice = false;
                _state = ZState.Following;
                _followStarted = false; // re-run ReleaseNow() and wire the prompt
                // The cameo stripped the talk prompt, so it is wired and pushed again.
                _intObjWired = false; _promptOn = null;
                // The timeout note is based on the timer reaching 40 seconds, even if the voice
                // was heard.
                PPLog.Debug("Zahir intro cameo finished -> now following" + (_cameoTimer >= CameoMaxSeconds ? " (WAV timeout)" : "") + ".");
            }
        }

        public static void BeginIntroCameo()
        {
            // Only the server starts the cameo; on a client the state is left unchanged.
            if (!PsychoAuthority.IsServer) return;
            _cameoActive = true;
            _cameoHeardVoice = false;
            _cameoTimer = 0f;
            // The state switches before the body is resolved, so Tick stays in cameo and runs its
            // timer even with no body.
            _state = ZState.Cameo;

            var npc = Resolve();
            if (npc != null)
            {
                // ReleaseNow leaves him in place if he is already within 6 units of the player,
                // and otherwise warps him beside the player.
                ReleaseNow(npc);
                if (!_lookApplied) ApplyLook(npc);
                try { GetMugshot(); } catch { }
                PPLog.Debug("Zahir intro cameo started.");
            }
            else
            {
                PPLog.Warn("Zahir intro cameo: body not resolved — greeting plays audio-only.");
            }
        }

        /// <summary>True while the introduction cameo is on screen.</summary>
        public static bool IsIntroCameoActive => _cameoActive;

        /// <summary>World position of Zahir's body. False when the body isn't resolved or is
        /// still parked off-map.</summary>
        public static bool TryGetPosition(out Vector3 pos)
        {
            // Stays zero when the result is false.
            pos = Vector3.zero;
            try
            {
                var npc = Resolve();
                if (npc != null && npc.transform != null)
                {
                    pos = npc.transform.position;
                    // Parked off-map at -2000 never counts as a usable position
                    return pos.y > -1000f;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Compat shim for callers from the old design.</summary>
        public static void ForceReleaseNearPlayer() => BeginIntroCameo();

        private static void FacePlayer(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                var player = Player.Local;
                if (player == null || player.transform == null) return;
                // Only the horizontal direction counts, so he turns to face the player without
                // tilting; within 0.1 units he keeps his current rotation.
                Vector3 dir = player.transform.position - npc.transform.position; dir.y = 0f;
                if (dir.sqrMagnitude > 0.01f)
                    npc.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
            }
            catch { }
        }

        // ---------- reset / helpers ----------

        public static void ResetCaches()
        {
            // Combat is stopped while the cached body is still known, before the caches are
            // cleared.
            try { StopCombat(Resolve()); } catch { }
            try { ZahirMapCloak.Reset(); } catch { }
            Instance = null; _cached = null; _lookApplied = false;
            _agent = null; _animator = null;
            _lookCtl = null; _avatarAnim = null;
            _flightApplied = false;
            _haveGroundY = false;
            _state = ZState.Parked;
            _followStarted = false;
            _intObjWired = false; _intObj = null; _promptOn = null;
            _cameoActive = false; _cameoHeardVoice = false; _cameoTimer = 0f;
            // The harassment countdown ends at zero here, whereas OnCreated draws it from 60–120.
            _harassCd = 0f; _harassTimer = 0f;
            _voEmitter = null;
            _collisionIgnored = false;
            _mugshotBakeAfter = 0f;
            _mugshot = null;
            _mugshotRequested = false;
            _mugshotAttempts = 0;
            _mugshotReqTime = 0f;
        }
        public static bool IsZahir(Il2CppScheduleOne.NPCs.NPC npc)
        {
            if (npc == null) return false;
            // Three tests in order: the registry ID, the same native object as the resolved body,
            // and a full name that starts with "Zahir", compared case-insensitively after
            // trimming.
            try { if (npc.ID == NpcId) return true; } catch { }
            try
            {
                var z = Resolve();
                if (z != null && z.Pointer == npc.Pointer) return true;
            }
            catch { }
            try
            {
                var fn = npc.FullName;
                if (!string.IsNullOrEmpty(fn) && fn.Trim().StartsWith(NpcFirst, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            return false;
        }

        // ============================================================================
        // Mugshot. A bound NPCData.Appearance.Mugshot is used for the icon.
        // ============================================================================
        private static string MugshotPath()
        {
            try
            {
                string ud = null;
                // The mod loader's UserData directory is preferred; the fallback is a UserData
                // folder next to the game's data folder. The result is null when neither can be
                // built.
                try { ud = MelonLoader.Utils.MelonEnvironment.UserDataDirectory; } catch { }
                if (string.IsNullOrEmpty(ud))
                    try { ud = System.IO.Path.GetFullPath(System.IO.Path.Combine(UnityEngine.Application.dataPath, "..", "UserData")); } catch { }
                if (string.IsNullOrEmpty(ud)) return null;
                return System.IO.Path.Combine(ud, "PSYCHOPATH", "zahir_mugshot.png");
            }
            catch { return null; }
        }

        public static Sprite GetMugshot()
        {
            try
            {
                // Sources in order: cached sprite, bundled icon, previously saved file, the body's
                // existing MugshotSprite, then an asynchronous request. The first two and the
                // callback also write into NPCData.Appearance.Mugshot; an existing MugshotSprite
                // is only cached.
                if (_mugshot != null) return _mugshot;
                // 1) Custom mugshot (bundled icon or previously baked file)
                try
                {
                    var custom = IconLoader.Load("zahir_mugshot.png");
                    if (custom != null)
                    {
                        _mugshot = custom;
                        try
                        {
                            var z = Resolve();
                            if (z != null) z.NPCData.Appearance.Mugshot = custom;
                        }
                        catch { }
                        return custom;
                    }
                }
                catch { }
                try
                {
                    // MugshotPath can be null; whatever LoadFromFile does then, the exception is
                    // caught and the search moves on.
                    var fileSpr = IconLoader.LoadFromFile(MugshotPath());
                    if (fileSpr != null)
                    {
                        _mugshot = fileSpr;
                        try
                        {
                            var z = Resolve();
                            if (z != null) z.NPCData.Appearance.Mugshot = fileSpr;
                        }
                        catch { }
                        return fileSpr;
                    }
                }
                catch { }
                // 2) Already-loaded game mugshot
                var n = Resolve();
                if (n == null) return null;
                try
                {
                    var ms = n.MugshotSprite;
                    if (ms != null) { _mugshot = ms; return ms; }
                }
                catch { }
                // 3) Async generation from avatar
                if (_mugshotRequested && _mugshotAttempts < 6 && Time.time - _mugshotReqTime > 4f)
                    _mugshotRequested = false;
                RequestMugshot(n);
                // Usually null on the first calls; the once-per-second follow pass and each cameo
                // frame keep polling until the callback fills the cache.
                return _mugshot; // null until GetMugshot lands
            }
            catch { return null; }
        }

        private static void RequestMugshot(Il2CppScheduleOne.NPCs.NPC n)
        {
            // No new request while one is pending, or before the delay set by ReleaseNow has
            // passed.
            if (_mugshotRequested) return;
            if (Time.time < _mugshotBakeAfter) return;   // still in spawn flicker — defer bake
            try
            {
                var av = n.Avatar;
                if (av == null) return;
                _mugshotRequested = true;
                _mugshotReqTime = Time.time;
                // Counted as soon as the request goes out, whether or not a texture ever arrives.
                _mugshotAttempts++;

                _mugshotCb = (Texture2D tex) =>
                {
                    try
                    {
                        // A null texture clears the pending flag, so the next poll asks again.
                        if (tex == null) { _mugshotRequested = false; return; } // retried later
                        // Uses the whole texture as the sprite with a centred pivot;
                        // DontUnloadUnusedAsset keeps the sprite alive through unused-asset
                        // unloads even though no scene object references it.
                        var spr = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                        spr.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        _mugshot = spr;
                        try
                        {
                            var z = Resolve();
                            if (z != null) z.NPCData.Appearance.Mugshot = spr;
                        }
                        catch { }
                        // Saving the texture lets later sessions load the file in the second step
                        // instead of generating it again.
                        try { IconLoader.SaveTexture(tex, MugshotPath()); } catch { }
                        try { KillQuest.ApplyIcon(); } catch { }
                        PPLog.Debug("Zahir mugshot generated from avatar.");
                    }
                    catch (Exception ee) { PPLog.Debug("mugshot cb: " + ee.Message); _mugshotRequested = false; }
                };

                // Build once into a field so the wrapper isn't collected while the request is pending.
                _mugshotCbIl2cpp = _mugshotCb; // Action<Texture2D> → Il2CppSystem.Action<Texture2D>
                av.GetMugshot(_mugshotCbIl2cpp);
            }
            catch (Exception e) { PPLog.Debug("RequestMugshot: " + e.Message); _mugshotRequested = false; }
        }

        private static Il2CppScheduleOne.NPCs.NPC Resolve()
        {
            // The cache is trusted only while its gameObject is non-null; otherwise the registry
            // is searched by NpcId, and failing that the cloak's body is used.
            if (_cached != null && _cached.gameObject != null) return _cached;
            try { _cached = Il2CppScheduleOne.NPCs.NPCManager.GetNPC(NpcId); } catch { _cached = null; }
            // Fall back to the swapped map body.
            if (_cached == null)
            {
                try { _cached = ZahirMapCloak.CloakedBody; } catch { }
            }
            return _cached;
        }

        public static bool ExistsInWorld()
        {
            // Counts as present once the NPC object exists, even if no body has resolved yet.
            try { if (Instance != null) return true; } catch { }
            try { return Resolve() != null; } catch { return false; }
        }

        private static void EnsureAgent(Il2CppScheduleOne.NPCs.NPC npc)
        {
            // Turns the agent back on both directly and through NPCMovement, then enables the
            // movement component.
            try { var ag = npc.gameObject.GetComponent<NavMeshAgent>(); if (ag != null && !ag.enabled) ag.enabled = true; try { npc.Movement?.SetAgentEnabled(true); } catch { } try { npc.Movement.enabled = true; } catch { } } catch { }
        }

        private static void ReleaseNow(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                // Revives and marks him invincible first, then enters flight mode, which disables
                // the agent so WarpTo falls through to NPCMovement.Warp or a direct transform
                // write.
                EnsureAlive(npc);
                // Flight mode stops the movement stack from pulling him back down when we
                // write transform.position directly.
                EnsureFlightMode(npc);

                // Warp next to the player — or stay put if the body is already in range.
                var p = Player.Local;
                bool nearPlayer = false;
                try
                {
                    if (p != null && p.transform != null)
                        nearPlayer = (npc.transform.position - p.transform.position).sqrMagnitude < 6f * 6f;
                }
                catch { }

                if (!nearPlayer)
                {
                    // Destination is 1.5 units in front of and 1 unit to the right of the player,
                    // snapped to the nearest NavMesh point within 6 units of a spot 1.5 units
                    // above it when one exists.
                    Vector3 dest = (p != null && p.transform != null)
                        ? p.transform.position + p.transform.forward * 1.5f + p.transform.right * 1.0f
                        : npc.transform.position;
                    if (NavMesh.SamplePosition(dest + Vector3.up * 1.5f, out var nh, 6f, NavMesh.AllAreas)) dest = nh.position;
                    WarpTo(npc, dest);
                }

                // Smoke is boosted for 2.5 seconds to hide the appearance, and mugshot baking is
                // held back for 3.5 seconds.
                _smokeBoostUntil = Time.time + CameoMinSeconds; // mask pop-in only; steady trickle in RunFollow
                _mugshotBakeAfter = Time.time + 3.5f;
                // Runs only once per reset.
                IgnorePlayerCollision(npc);
                PPLog.Debug(nearPlayer ? "Zahir already near the player (no warp)." : "Zahir released near the player.");
            }
            catch (Exception e) { PPLog.Error("Zahir.ReleaseNow: " + e.Message); }
        }

        private static void IgnorePlayerCollision(Il2CppScheduleOne.NPCs.NPC npc)
        {
            // Done once: only the local player's colliders present at that moment are paired with
            // Zahir's.
            if (_collisionIgnored) return;
            try
            {
                var player = Player.Local;
                if (player == null) return;
                var cn = npc.gameObject.GetComponentsInChildren<Collider>(true);
                var cp = player.gameObject.GetComponentsInChildren<Collider>(true);
                if (cn == null || cp == null) return;
                for (int i = 0; i < cn.Length; i++)
                    for (int j = 0; j < cp.Length; j++)
                    {
                        // Every collider on his body is paired with every collider on the player,
                        // including inactive ones, so a body with 5 colliders and a player with 8
                        // makes 40 pairs.
                        try { if (cn[i] != null && cp[j] != null) Physics.IgnoreCollision(cn[i], cp[j], true); }
                        catch { }
                    }
                _collisionIgnored = true;
                PPLog.Debug("Zahir<->player collision ignored.");
            }
            catch { }
        }

        private static void Park(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                // Movement and agent are stopped before the warp, so WarpTo skips the agent path.
                try { npc.Movement?.PauseMovement(); } catch { }
                try { npc.Movement?.SetAgentEnabled(false); } catch { }
                var ag = npc.gameObject.GetComponent<NavMeshAgent>();
                if (ag != null) ag.enabled = false;
                WarpTo(npc, HiddenSpawn);
                // Rotation is reset so that any lean or turn isn't carried into the next release.
                npc.transform.rotation = Quaternion.identity;
            }
            catch (Exception e) { PPLog.Debug("Zahir.Park: " + e.Message); }
        }

        private static void DisableSchedule(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                var sm = npc.gameObject.GetComponentInChildren<NPCScheduleManager>(true);
                if (sm != null)
                {
                    // The schedule is stopped, and then its manager component is disabled as well.
                    try { sm.DisableSchedule(); } catch { }
                    sm.enabled = false;
                }
            }
            catch (Exception e) { PPLog.Debug("Zahir.DisableSchedule: " + e.Message); }
        }

        private static void SuppressFear(Il2CppScheduleOne.NPCs.NPC npc)
        {
            // Disable the native cower/flinch/flee/call-police behaviours and override the
            // civilian threat response so Zahir never reacts with fear.
            try
            {
                var b = npc.Behaviour;
                if (b != null)
                {
                    try { b.CoweringBehaviour?.Disable(); } catch { }
                    try { b.HeavyFlinchBehaviour?.Disable(); } catch { }
                    try { b.FleeBehaviour?.Disable(); } catch { }
                    try
                    {
                        var cp = b.CallPoliceBehaviour;
                        if (cp != null && cp.Enabled) cp.Disable_Server();
                    }
                    catch { }
                }
                try
                {
                    var civ = npc.Responses as NPCResponses_Civilian;
                    if (civ != null)
                    {
                        // Police calling is also switched off in the NPC data, on top of disabling
                        // the call-police behaviour.
                        civ.npc.NPCData.Behaviour.CanCallPolice = false;
                        civ.OverrideThreatResponses = true;
                        civ.ThreatResponseOverride
                            = NPCResponses_Civilian.EAttackResponse.None;
                    }
                }
                catch { }
                // Always confident.
                try { npc.NPCData.Behaviour.DefaultAggression = 1f; } catch { }
            }
            catch (Exception e) { PPLog.Debug("Zahir.SuppressFear: " + e.Message); }
        }

        private static void SetInvincible(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                var h = npc.Health;
                // Marks invincibility through the health component's NPC data and ignores both
                // physics and combat impacts; re-applied every second while following and every
                // frame while harassing or in the cameo.
                if (h != null) h.npc.NPCData.Health.Invincible = true;
            }
            catch { }
            try { npc.NPCData.Behaviour.IgnorePhysicsImpacts = true; npc.NPCData.Behaviour.IgnoreCombatImpacts = true; } catch { }
        }

        private static void EnsureAlive(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                var h = npc.Health;
                if (h == null) return;
                // A dead or knocked-out body is revived and healed before invincibility is set.
                if (h.IsDead || h.IsKnockedOut)
                {
                    try { h.Revive(); } catch { }
                    try { h.RestoreHealth(); } catch { }
                }
                h.npc.NPCData.Health.Invincible = true;
            }
            catch { }
        }

        private static void ApplyLook(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                // Appearance values go through Instance's builder, not the npc argument; with no
                // Instance this part is skipped.
                var app = Instance?.Appearance;
                if (app != null)
                {
                    try { app.Set<CustomizationFields.Gender>(0f); } catch { }
                    try { app.Set<CustomizationFields.Height>(1f); } catch { }
                    try { app.Set<CustomizationFields.Weight>(0.5f); } catch { }
                    try { app.Set<CustomizationFields.SkinColor>(ZahirBlack); } catch { }
                    try { app.Set<CustomizationFields.EyeBallTint>(Color.red); } catch { }
                    try { app.Set<CustomizationFields.HairStyle>("Avatar/Hair/tony/Tony"); } catch { }
                    try { app.Set<CustomizationFields.HairColor>(ZahirBlack); } catch { }
                    try { app.Set<CustomizationFields.EyebrowRestingAngle>(20f); } catch { }
                    try { app.Set<CustomizationFields.EyebrowRestingHeight>(-0.25f); } catch { }
                    try { app.Set<CustomizationFields.EyebrowThickness>(1.3f); } catch { }
                    try { app.WithFaceLayer<FaceLayerFields.Face>("Avatar/Layers/Face/Face_Neutral", ZahirBlack); } catch { }
                    try { app.WithBodyLayer<BodyLayerFields.Pants>("Avatar/Layers/Bottom/Jeans", ZahirBlack); } catch { }
                    try { app.WithBodyLayer<BodyLayerFields.Shirts>("Avatar/Layers/Top/Buttonup", ZahirBlack); } catch { }
                }

                var avatar = npc.Avatar;
                if (avatar != null)
                {
                    // Culling is turned off, so the avatar keeps animating when off-screen.
                    try { var anim = avatar.Animation; if (anim != null) anim.AllowCulling = false; } catch { }
                    var fx = avatar.Effects;
                    if (fx != null)
                    {
                        try { fx.OverrideEyeColor(Color.red, 0.6f, true); } catch { }
                        try { fx.SetStinkParticlesActive(false, true); } catch { }
                    }
                    ForceBlackSmoke(npc);
                    // A full settings reload on first application; the reassert pass later uses
                    // the eyelid-only path.
                    ApplyEyeLids(npc, reloadAll: true);
                }
                // Set even when the avatar was missing or the setters threw, so the follow loop
                // won't call ApplyLook again for this body.
                _lookApplied = true;
                PPLog.Debug("Zahir look applied.");
            }
            catch (Exception e) { PPLog.Error("Zahir.ApplyLook: " + e.Message); }
        }

        /// <summary>
        /// Tints the eyelids black via the avatar settings (full reload or lid-only apply);
        /// falls back to the per-eye lid colour when that fails. Called again from the 1 Hz
        /// reassert loop because settings reloads can reset the lids.
        /// </summary>
        private static void ApplyEyeLids(Il2CppScheduleOne.NPCs.NPC npc, bool reloadAll)
        {
            try
            {
                var avatar = npc != null ? npc.Avatar : null;
                if (avatar == null) return;
                AvatarSettings settings = avatar.CurrentSettings;
                if (settings != null)
                {
                    try { settings.LeftEyeLidColor = ZahirBlack; settings.RightEyeLidColor = ZahirBlack; } catch { }
                    // With reloadAll, a successful full reload returns. Otherwise, or if the
                    // reload throws, the eyelid-only apply is tried. The per-eye fallback runs
                    // only when there are no settings or both calls throw.
                    if (reloadAll) { try { avatar.LoadAvatarSettings(settings); return; } catch { } } // lids + iris
                    try { avatar.ApplyEyeLidColorSettings(settings); return; } catch { }               // eyelids only
                }
                // Fallback: tint just the eyelid renderers per eye.
                var ec = avatar.Eyes;
                if (ec == null) return;
                try { if (ec.leftEye != null) ec.leftEye.SetLidColor(ZahirBlack); } catch { }
                try { if (ec.rightEye != null) ec.rightEye.SetLidColor(ZahirBlack); } catch { }
            }
            catch (Exception e) { PPLog.Debug("Zahir.ApplyEyeLids: " + e.Message); }
        }

        private static System.Collections.IEnumerator ZapQuipAfter(float delay)
        {
            float t = 0f;
            // Waits for the delay in frame time, then checks the mode again, because companion
            // mode may have been switched off meanwhile.
            while (t < delay) { t += Time.deltaTime; yield return null; }

            if (!CompanionActive) yield break;
            try { ZahirVoice.SayRandom("zahir prepare to die", "short sarcastic laugh", "long laugh", "your mom works for big pimp"); } catch { }
        }

        // ---------- companion banter ----------

        private static float _laughTimer = -1f;

        internal static bool CompanionActive => !ModConfig.QuestKillMode && ModConfig.CompanionMode;

        private static void CompanionMood(float dt)
        {
            // Turning companion mode off disarms the timer. The first companion frame arms it at
            // 90–240 seconds without counting, and each laugh re-arms it in the same range.
            if (!CompanionActive) { _laughTimer = -1f; return; }
            if (_laughTimer < 0f) { _laughTimer = UnityEngine.Random.Range(90f, 240f); return; }
            _laughTimer -= dt;
            if (_laughTimer <= 0f)
            {
                _laughTimer = UnityEngine.Random.Range(90f, 240f);
                try { ZahirVoice.SayRandom("short sarcastic laugh", "long laugh", "long laugh that turns into a cough"); } catch { }
            }
        }

        private static void CheckAggroZap()
        {
            // Uses Time.deltaTime rather than the follow dt and runs the scan four times a second.
            _aggroPollTimer -= Time.deltaTime;
            if (_aggroPollTimer > 0f) return;
            _aggroPollTimer = 0.25f; // 4 Hz poll
            try
            {
                var player = Player.Local;
                if (player != null) ZapPlayerAttackers(player.transform.position);
            }
            catch { }
        }

        private static void CheckArrestZap()
        {
            try
            {
                var player = Player.Local;
                if (player == null) return;
                var cd = player.CrimeData;
                if (cd == null) return;
                // Checked every frame. Once the pursuit level index is 2 or more, a scan is
                // requested; ZapPlayerAttackers' cooldown limits this to one burst per 0.75
                // seconds.
                if ((int)cd.CurrentPursuitLevel >= 2) ZapPlayerAttackers(player.transform.position);
            }
            catch { }
        }

        /// <summary>
        /// Counter-zap every NPC that is going after the local player: NPCs whose combat
        /// behaviour targets the player, and police in active pursuit. Zahir himself and dead
        /// NPCs are skipped.
        /// </summary>
        public static void ZapPlayerAttackers(Vector3 playerPos)
        {
            try
            {
                // Also requires companion mode and at least 0.75 seconds since the last zap burst.
                if (!PsychoAuthority.IsServer) return; // ragdoll/impact/combat are server authority
                if (!CompanionActive) return;
                if (Time.time - _lastZap < ZapCooldown) return;  // only one burst per cooldown
                var player = Player.Local;
                if (player == null) return;
                var reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
                if (reg == null) return;

                int zapped = 0;
                for (int i = 0; i < reg.Count; i++)
                {
                    var n = reg[i];
                    if (n == null) continue;
                    try { if (n.ID == NpcId) continue; } catch { }     // never zap Zahir himself
                    // Dead NPCs are skipped, and so is any NPC for which IsAggroOnPlayer finds
                    // neither an active combat target on this player nor an active pursuit.
                    try { var hn = n.Health; if (hn != null && hn.IsDead) continue; } catch { }
                    if (!IsAggroOnPlayer(n, player)) continue;

                    ZapNpc(n, playerPos);
                    zapped++;
                }
                // The cooldown starts only when something was zapped, so empty scans can repeat at
                // the poll rate.
                if (zapped > 0)
                {
                    _lastZap = Time.time;
                    // Max one line per ZapQuipCooldown.
                    if (Time.time - _lastZapQuip > ZapQuipCooldown)
                    {
                        _lastZapQuip = Time.time;
                        // The quip plays 2.2 seconds after the burst, at most once every 20
                        // seconds.
                        MelonLoader.MelonCoroutines.Start(ZapQuipAfter(2.2f));
                    }
                    PPLog.Debug("Zahir zapped " + zapped + " attacker(s).");
                }
            }
            catch (Exception e) { PPLog.Debug("ZapPlayerAttackers: " + e.Message); }
        }

        private static bool IsAggroOnPlayer(Il2CppScheduleOne.NPCs.NPC n, Il2CppScheduleOne.PlayerScripts.Player pl)
        {
            try
            {
                // Active combat behaviour aimed at the player.
                var b = n.Behaviour;
                var cb = b != null ? b.CombatBehaviour : null;
                // Counts only an active combat behaviour whose target is this exact player,
                // compared by native pointer.
                if (cb != null && cb.Active)
                {
                    var t = cb.Target;
                    if (t != null && t.IsPlayer)
                    {
                        var tp = t.AsPlayer;
                        if (tp != null && tp.Pointer == pl.Pointer) return true;
                    }
                }
                // Police in active pursuit count too.
                var officer = n.TryCast<Il2CppScheduleOne.Police.PoliceOfficer>();
                if (officer != null)
                {
                    var pbh = officer.PursuitBehaviour;
                    if (pbh != null && pbh.Active) return true;
                }
            }
            catch { }
            return false;
        }

        private static void ZapNpc(Il2CppScheduleOne.NPCs.NPC n, Vector3 playerPos)
        {
            try
            {
                // Zap visual on the target, cleared after a short delay.
                try
                {
                    var av = n.Avatar;
                    var fx = av != null ? av.Effects : null;
                    if (fx != null)
                    {
                        // The zapped effect goes on at once and a coroutine clears it 1.2 seconds
                        // later.
                        fx.SetZapped(true, true);
                        MelonLoader.MelonCoroutines.Start(ClearZapAfter(n, 1.2f));
                    }
                }
                catch { }

                // Ragdoll the target away from the player.
                try
                {
                    var mv = n.Movement;
                    if (mv != null)
                    {
                        // Knockback pushes horizontally away from the player and upward. Example:
                        // NPC at (3,0,4) and player at the origin gives away=(0.6,0,0.8) and a
                        // push of (0.6,0.6,0.8) with force 3.5, applied 0.4 units above the NPC's
                        // feet. When the two overlap, world forward is used.
                        Vector3 away = n.transform.position - playerPos; away.y = 0f;
                        away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                        mv.ActivateRagdoll_Server(n.transform.position + Vector3.up * 0.4f,
                                                  away + Vector3.up * 0.6f,
                                                  3.5f);
                    }
                }
                catch { }
            }
            catch { }
        }

        private static System.Collections.IEnumerator ClearZapAfter(Il2CppScheduleOne.NPCs.NPC n, float delay)
        {
            float t = 0f;
            while (t < delay) { t += Time.deltaTime; yield return null; }
            try
            {
                // The NPC may have been removed during the wait, so every step is null-checked.
                var av = n != null ? n.Avatar : null;
                var fx = av != null ? av.Effects : null;
                if (fx != null) fx.SetZapped(false, true);
            }
            catch { }
        }


        private static void ForceBlackSmoke(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                var av = npc.Avatar;
                if (av == null) return;
                // Culling off keeps the smoke and animation updating while off-screen.
                try { var anim = av.Animation; if (anim != null) anim.AllowCulling = false; } catch { }
                var fx = av.Effects;
                if (fx == null) return;
                try { fx.SetStinkParticlesActive(false, true); } catch { }

                var fog = fx.FoggyEffects;
                if (fog == null) return;
                // The foggy effect object is activated if needed, and the avatar's foggy switch is
                // turned on.
                try { if (!fog.gameObject.activeSelf) fog.gameObject.SetActive(true); } catch { }
                try { fx.SetFoggy(true, true); } catch { }

                // Tint and play every particle system of the foggy effect, and remember them
                // for the extra emission in EmitExtraSmoke.
                var all = fog.GetComponentsInChildren<ParticleSystem>(true);
                if (all != null && all.Length > 0)
                {
                    // Every call replaces the cached list, so EmitExtraSmoke always uses the
                    // systems found most recently.
                    _smokeSystems = all;
                    for (int i = 0; i < all.Length; i++) TintAndPlay(all[i]);
                }
                else
                {
                    _smokeSystems = new[] { fog };
                    TintAndPlay(fog);
                }
            }
            catch { }
        }

        /// <summary>
        /// Clone the first particle system of Zahir's foggy effect as a standalone world-space
        /// smoke prop, tinted black, small and sparse.
        /// </summary>
        public static GameObject TryCloneSmoke(Vector3 worldPos, float scale)
        {
            try
            {
                // Returns null when the body, avatar, effects, foggy effect or one of its particle
                // systems is missing.
                var npc = Resolve();
                if (npc == null) return null;
                var av = npc.Avatar;
                if (av == null) return null;
                var fx = av.Effects;
                if (fx == null) return null;
                var fog = fx.FoggyEffects;
                if (fog == null) return null;
                ParticleSystem src = null;
                try
                {
                    var all = fog.GetComponentsInChildren<ParticleSystem>(true);
                    if (all != null && all.Length > 0) src = all[0];
                }
                catch { }
                if (src == null) return null;

                var clone = UnityEngine.Object.Instantiate(src.gameObject, worldPos, Quaternion.identity);
                clone.name = "PSYCHOPATH_BottleSmoke";
                // Unparented and placed at worldPos, so it doesn't follow Zahir. Nothing here
                // destroys it; the returned object is the caller's to manage.
                try { clone.transform.SetParent(null); } catch { }
                clone.transform.localScale = Vector3.one * scale;
                try { clone.SetActive(true); } catch { }
                try
                {
                    var kids = clone.GetComponentsInChildren<ParticleSystem>(true);
                    for (int i = 0; i < kids.Length; i++)
                    {
                        var main = kids[i].main;
                        try { main.startColor = new ParticleSystem.MinMaxGradient(SmokeBlack); } catch { }
                        // Caps each particle system of the clone at 30 particles and a start size
                        // of 0.4, unlike Zahir's own smoke, which TintAndPlay raises to 600.
                        try { main.maxParticles = 30; } catch { }            // sparse + small
                        try { main.startSize = new ParticleSystem.MinMaxCurve(0.4f); } catch { }
                        try { kids[i].Play(); } catch { }
                    }
                }
                catch { }
                return clone;
            }
            catch (Exception e) { PPLog.Debug("TryCloneSmoke: " + e.Message); return null; }
        }

        /// <summary>
        /// Slightly darker than ZahirBlack; used for every smoke tint.
        /// </summary>
        private static readonly Color SmokeBlack = new Color(0.02f, 0.02f, 0.02f, 1f);

        private static void EmitExtraSmoke(float dt)
        {
            var systems = _smokeSystems;
            if (systems == null || systems.Length == 0) return;
            // Fractions carry over between frames. Example at 60 frames per second: each frame
            // adds 0.75, giving 0 then 1 then 1 then 1 particles, about 45 per second per system,
            // with one Emit call per emitting frame.
            _smokeEmitAccum += SmokeExtraRate * dt;
            int n = (int)_smokeEmitAccum;
            if (n <= 0) return;
            _smokeEmitAccum -= n;
            for (int i = 0; i < systems.Length; i++)
            {
                try
                {
                    var ps = systems[i];
                    if (ps != null) ps.Emit(n);
                }
                catch { }
            }
        }

        private static void TintAndPlay(ParticleSystem ps)
        {
            if (ps == null) return;
            try
            {
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(SmokeBlack);
                // Only raised, never lowered, so the extra emission isn't cut short by a small
                // particle cap.
                if (main.maxParticles < 600) main.maxParticles = 600;
            }
            catch { }
            // Inactive systems are activated and stopped ones started, so repeated calls cost
            // little once the smoke is running.
            try { if (!ps.gameObject.activeInHierarchy) ps.gameObject.SetActive(true); } catch { }
            try { if (!ps.isPlaying) ps.Play(); } catch { }
        }
        private static void MuteVoice(Il2CppScheduleOne.NPCs.NPC npc)
        {
            try
            {
                if (npc == null) return;
                // Resolve Zahir's VOEmitter
                VOEmitter vo = npc.VoiceOverEmitter;
                if (vo == null)
                {
                    try
                    {
                        var av = npc.Avatar;
                        if (av != null && av.HeadBone != null)
                            vo = av.HeadBone.GetComponentInChildren<VOEmitter>(true);
                    }
                    catch { }
                }
                if (vo == null) return;
                // Cache for IsZahirEmitter.
                _voEmitter = vo;

                try
                {
                    // Mutes the emitter's own AudioSource, every AudioSource below it, and the
                    // nearest one found from the emitter upward.
                    var mine = vo.GetComponent<AudioSource>();
                    if (mine != null) mine.mute = true;
                }
                catch { }
                try
                {
                    var subs = vo.GetComponentsInChildren<AudioSource>(true);
                    if (subs != null)
                        for (int i = 0; i < subs.Length; i++)
                            if (subs[i] != null) subs[i].mute = true;
                }
                catch { }
                // Also mute an AudioSource on a parent of the emitter
                try
                {
                    var parentSrc = vo.GetComponentInParent<AudioSource>();
                    if (parentSrc != null) parentSrc.mute = true;
                }
                catch { }
            }
            catch { }
        }

        /// <summary>True if this VOEmitter is Zahir's per the cached reference.</summary>
        public static bool IsZahirEmitter(Il2CppScheduleOne.VoiceOver.VOEmitter vo)
        {
            // Compared by native pointer; false until MuteVoice has cached an emitter.
            try { return _voEmitter != null && vo != null && _voEmitter.Pointer == vo.Pointer; }
            catch { return false; }
        }

        /// <summary>Move Zahir to just behind the player, at hover height.</summary>
        internal static void ReanchorToPlayer()
        {
            try
            {
                // Reads the cache directly rather than calling Resolve, so it does nothing until
                // Resolve has found a body.
                var npc = _cached;
                if (npc == null) return;
                var player = Player.Local;
                if (player == null) return;
                Vector3 pos = player.transform.position;
                // Target is 1.5 units behind the player; the ground cache is cleared so the height
                // comes from this spot.
                Vector3 dest = pos - player.transform.forward * 1.5f;
                _haveGroundY = false;
                try { dest.y = GroundY(dest) + FloatHeight; } catch { }
                WarpTo(npc, dest);
                _followVel = Vector3.zero;
            }
            catch { }
        }

        /// <summary>Warp via an enabled NavMeshAgent, else via NPCMovement.Warp, else by writing
        /// the transform directly.</summary>
        private static void WarpTo(Il2CppScheduleOne.NPCs.NPC npc, Vector3 pos)
        {
            try
            {
                // Only an enabled agent is warped; in flight mode it is disabled, so the next
                // choice is NPCMovement.Warp.
                var ag = npc.gameObject.GetComponent<NavMeshAgent>();
                if (ag != null && ag.enabled)
                {
                    ag.Warp(pos);
                    return;
                }
                try
                {
                    if (npc.Movement != null)
                    {
                        npc.Movement.Warp(pos);
                        return;
                    }
                }
                catch { }
            }
            catch { }
            // Reached when there is no enabled agent and no movement component, or when either
            // warp throws.
            npc.transform.position = pos;
        }

    }
}
