/*
 * Checks the win, the endgame reset, companion mode, co-op harassment and death or arrest
 * recovery. It does this through seeded HostRun sessions and through direct in-process calls.
 * WithSave plants a psychopath_state.json under the run's save folder before start-up, so a
 * session can begin mid-contract. The helpers read the output's "[seconds] KIND text" event lines,
 * and they return -1 when nothing matches. The rule tests drive coroutines by stepping time in
 * 1/30 s frames. They save and restore every static they touch, such as ModConfig modes,
 * Player.Local, PlayerList and singletons, in finally blocks.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI;
using MelonLoader;
using PSYCHOPATH;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Tests
{
    /// <summary>The win and the endgame, companion mode, co-op and interrupt recovery through a started host.</summary>
    public class EndgameTests
    {
        // A save that stands in the cooldown with every order used (it holds no order, so no seed yields one).
        private const string CooldownSave = "{\"Phase\":8,\"KillCount\":34,\"MickIntroSent\":true,\"CurseSpoken\":true,\"LastKillDay\":1,"
            + "\"HasModeToggles\":true,\"QuestKillModeCfg\":true,\"CompanionModeCfg\":false}";
        /// <summary>
        /// Turning quest mode off and companion mode on, then waiting 5 s, gives Zahir time to
        /// switch into companion behaviour.
        /// </summary>
        private static readonly string[] Companion = { "wait 1", "cfg QuestKillMode false", "cfg CompanionMode true", "wait 5" };

        /// <summary>
        /// The state file has to exist before Run starts, which is why the HostRun is returned
        /// without being run.
        /// </summary>
        private static HostRun WithSave(string json)
        {
            var h = new HostRun();
            // This is the path the mod reads its saved state from, under
            // Saves/Save1/Mods/PSYCHOPATHSaveData.
            string dir = Path.Combine(h.Dir, "Saves", "Save1", "Mods", "PSYCHOPATHSaveData");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "psychopath_state.json"), json);
            return h;
        }

        /// <summary>
        /// Parses the number between the leading '[' and the first ']'. For example, "[3.40] BANNER
        /// x" gives 3.4.
        /// </summary>
        private static float Time(string l) => float.Parse(l.Substring(1, l.IndexOf(']') - 1), CultureInfo.InvariantCulture);
        /// <summary>
        /// Keeps only event lines, which start with '[' followed by a digit; other output, such as
        /// status dumps, is skipped.
        /// </summary>
        private static IEnumerable<string> Events(string o) => HostRun.Lines(o).Where(l => l.Length > 1 && l[0] == '[' && char.IsDigit(l[1]));
        /// <summary>The game time of the first event line "KIND text..." after from, or -1.</summary>
        private static float At(string o, string ev, float from = -1f) =>
            Events(o).Where(l => Time(l) > from && l.Substring(l.IndexOf(']') + 2).StartsWith(ev)).Select(Time).DefaultIfEmpty(-1f).First();
        /// <summary>
        /// Returns every matching time in output order, so repeated events such as zaps can be
        /// spaced and counted.
        /// </summary>
        private static float[] All(string o, string ev) => Events(o).Where(l => l.Substring(l.IndexOf(']') + 2).StartsWith(ev)).Select(Time).ToArray();

        [Fact]
        public void WinFromACooldownSaveThenHellNo()
        {
            // Loading the cooldown save with all orders used makes the win fire within the first 4
            // s, without any kill.
            var h = WithSave(CooldownSave);
            string o = h.Run(1, "wait 4", "status", "phone", "tap Hell NO", "wait 1", "phone");
            float win = At(o, "BANNER Zahir is satisfied. The contract is complete. The gold is yours.");
            Assert.True(win >= 0, o);
            // The win banner, the SMS with the win offer and its button all carry the same time,
            // so they fire in one step.
            Assert.Equal(win, At(o, "SMS Mick Lubbin: " + MickMessaging.WinOfferText));
            Assert.Equal(win, At(o, "BUTTONS Mick Lubbin: [Hell NO]"));
            // Eyes shut over 1.2 s, then the pawn shop front snapped onto the walkable ground (y 0, not 1.01).
            float tp = At(o, "TELEPORT (-67.23, 0.00, 55.03)");
            // The teleport lands about 1.2 s after the win, once the eyes are shut.
            Assert.InRange(tp - win, 1.15f, 1.3f);
            // The 1.4 s beat and 2 s of opening eyes, then the servant line.
            Assert.InRange(At(o, "VOICE servant jinn") - tp, 3.3f, 3.5f);
            Assert.Contains("player (-67.2, 0.0, 55.0) alive pursuit=None", o);
            float no = At(o, "BANNER You keep the demon at your side. No more contracts... for now.");
            Assert.True(no > tp, o);
            // Passing tp as the lower bound skips the laugh that may have played earlier in the
            // run.
            Assert.Equal(no, At(o, "VOICE short sarcastic laugh", tp));
            Assert.Equal(no, At(o, "BUTTONS Mick Lubbin: (none)"));
            // After "Hell NO", the last status listing shows no buttons left on the thread.
            Assert.Equal("  buttons: (none)", HostRun.Lines(o).Last(l => l.StartsWith("  buttons:")));
            // Refusing writes the new modes to the config file: quest mode off, companion mode on.
            Assert.Contains("QuestKillMode = false", h.Cfg);
            Assert.Contains("CompanionMode = true", h.Cfg);
        }

        [Fact]
        public void TheLastKillWinsAndTheNextMorningResetsTheWorld()
        {
            // The last order (identity shuffle, slot 33) is Mick Lubbin, a circle kill; --seed 1.
            var h = WithSave("{\"Phase\":4,\"KillCount\":33,\"KillTypeCode\":1,\"RitualRequired\":true,\"TargetName\":\"Mick Lubbin\",\"MickIntroSent\":true,"
                + "\"CurseSpoken\":true,\"LastKillDay\":1,\"HasModeToggles\":true,\"QuestKillModeCfg\":true,\"OrderShuffle\":\""
                + string.Join(",", Enumerable.Range(0, 34)) + "\"}");
            // The ring is sprayed around Mick's body for the circle kill. Sleeping through to the
            // next morning triggers the world reset, and the final save writes the reset state.
            string o = h.Run(1, "goto mick", "give spraypaint", "attack mick", "wait 1", "spray ring", "wait 15", "boards",
                "sleep", "wait 2", "npcs mick", "boards", "phone", "save");
            float win = At(o, "BANNER Zahir is satisfied.");
            Assert.True(win > 0, o);
            Assert.True(At(o, "QUEST completed The Contract") > 0, o);
            Assert.True(At(o, "BOARD VMSBoard1: <b>NEWS FLASH</b> / MICK LUBBIN / FOUND DEAD") > win, o);
            float revived = At(o, "REVIVED mick");
            Assert.True(revived > win, o);
            // Mick's revival and the clearing of his buttons carry the same time; they are looked
            // up after the win so that earlier button events are ignored.
            Assert.Equal(revived, At(o, "BUTTONS Mick Lubbin: (none)", win));
            Assert.Matches("mick \"Mick Lubbin\" .* alive visible", o);
            Assert.Equal(3, HostRun.Lines(o).Count(l => l.EndsWith(": CURFEW / 9PM - 5AM [white]")));
            // The bottle text's first line is re-sent after the revival, so a new contract can
            // start.
            Assert.True(At(o, "SMS Mick Lubbin: " + MickMessaging.BottleText.Split('\n')[0], revived) > revived, o);
            Assert.Equal("  buttons: [The wine (easy path)] [The whiskey (hard path)]", HostRun.Lines(o).Last(l => l.StartsWith("  buttons:")));
            var s = Newtonsoft.Json.JsonConvert.DeserializeObject<PsychopathSnapshot>(
                File.ReadAllText(Path.Combine(h.Dir, "Saves", "Save1", "Mods", "PSYCHOPATHSaveData", "psychopath_state.json")));
            // The saved state is back to zero kills, no reset pending, no win day, no dead NPCs
            // and Zahir not kept.
            Assert.Equal((0, false, -1, "", false), (s.KillCount, s.ResetPending, s.WinDay, s.DeadNpcs, s.ZahirIsYours));
        }

        [Fact]
        public void CompanionZahirZapsWhoeverAttacksThePlayer()
        {
            // No bottle is taken, so --seed 1 yields no order.
            string o = new HostRun().Run(1, Companion.Concat(new[] { "place kim_webb 3 3", "hostile kim_webb", "wait 3", "npcs kim",
                "place officer_howard 5 0", "pursuit arresting", "wait 1", "cfg QuestKillMode true", "wait 3" }).ToArray());
            // Companion mode is expected to announce Zahir with this voice line.
            Assert.True(At(o, "VOICE zahir prepare to die") > 0, o);
            float hostile = At(o, "COMBAT kim_webb -> Player");
            float[] zaps = All(o, "ZAP kim_webb");
            // The first zap must come within 0.25 s of the NPC turning hostile.
            Assert.InRange(zaps[0] - hostile, 0f, 0.25f);
            // Consecutive zaps on the same NPC are at least 0.74 s apart.
            Assert.All(zaps.Zip(zaps.Skip(1), (a, b) => b - a), d => Assert.True(d >= 0.74f, d.ToString()));
            // One quip 2.2 s after the first burst, none more within 20 s.
            var quips = Events(o).Where(l => Time(l) > zaps[0] && Regex.IsMatch(l, "VOICE (zahir prepare to die|short sarcastic laugh|long laugh|your mom works for big pimp)$")).ToArray();
            Assert.Single(quips);
            Assert.InRange(Time(quips[0]) - zaps[0], 2.15f, 2.3f);
            // Pushed away: placed 4.2 m from the player.
            float dist = float.Parse(Regex.Match(o, "kim_webb .* dist=([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            // Kim starts at (3, 3), about 4.2 m from the player. A distance above 6 m later shows
            // the zap pushed her away.
            Assert.True(dist > 6f, o);
            Assert.True(At(o, "ZAP officer_howard") > At(o, "PURSUIT Arresting"), o);
            // Quest mode back on: nobody is zapped any more.
            float quest = At(o, "BANNER The contract resumes. Zahir expects his kills.");
            Assert.True(quest > 0, o);
            // Once the contract resumes, no zap is logged at all.
            Assert.True(At(o, "ZAP", quest) < 0, o);
        }

        [Fact]
        public void CoopZahirHarassesTheRemotePlayerAndComesBack()
        {
            // Companion mode, no order; --seed 1.
            var cmds = Companion.Concat(new[] { "coop" }).Concat(Enumerable.Range(0, 130).SelectMany(_ => new[] { "wait 1", "status" })).ToArray();
            // The 130 one-second waits, each followed by a status, sample Zahir's distance from
            // the local player about once a second.
            string o = new HostRun().Run(1, cmds);
            Assert.Contains("a remote player joined", o);
            // Only the status lines after Zahir's first attack on the remote player are checked.
            var after = HostRun.Lines(o).SkipWhile(l => !l.Contains("COMBAT PSYCHOPATH_zahir -> RemotePlayer")).ToArray();
            Assert.NotEmpty(after);
            // Pulls the metres figure from each "zahir ... m from the player" status line.
            float[] d = after.Select(l => Regex.Match(l, @"^zahir .* ([0-9.]+) m from the player")).Where(m => m.Success)
                .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
            // Zahir must have gone more than 10 m away to chase the remote player, and must end
            // within 5 m of the local player.
            Assert.True(d.Max() > 10f, o);
            Assert.True(d.Last() < 5f, o);
        }

        [Fact]
        public void AClientOnlyRestoresAndNotifies()
        {
            var h = WithSave(CooldownSave);
            // With --client the session is not the host, so nothing may be restored or sent: no
            // SMS, no quest, no win and no teleport.
            string o = h.RunArgs(new[] { "--seed", "1", "--client" }, "wait 10", "phone", "status", "quests");
            Assert.Contains("host=False", o);
            Assert.Contains("zahir none", o);
            Assert.Contains("  buttons: (none)", o);
            Assert.DoesNotContain("SMS", o);
            Assert.DoesNotContain("QUEST", o);
            Assert.DoesNotContain("Zahir is satisfied", o);
            Assert.DoesNotContain("TELEPORT", o);
        }

        [Fact]
        public void DyingOrArrestedMidOrderKeepsTheOrder()
        {
            // --seed 5 (wine): the first order is Chloe Bowers (chloe_bowers, at (20, 0, -20)), a torture kill.
            string o = new HostRun().Run(5, "die", "wait 1", "respawn", "wait 1",
                "phone", "tap The wine (easy path)", "interact Open the bottle", "wait 6", "interact Talk to Zahir",
                "goto chloe_bowers", "wait 1", "interact Curse", "wait 1", "screen", "die", "wait 1", "screen", "status",
                "respawn", "wait 1", "look", "arrest", "wait 1");
            // The recovery banner must appear twice: once after the death and once after the
            // arrest.
            const string kept = "BANNER Zahir waited. The order still stands - Chloe Bowers is still yours.";
            Assert.Equal(2, All(o, kept).Length);
            Assert.True(All(o, kept)[0] > At(o, "QUEST entry Torture Chloe Bowers to death"), o);
            var lines = HostRun.Lines(o);
            // Finds the first player death after 5 s, so the "die" at the very start of the script
            // is skipped.
            int die = Array.FindIndex(lines, l => l.Contains("] DEAD Player") && Time(l) > 5f);
            Assert.True(die > 0, o);
            // The curse bar was drawn before the death and not after it, so dying closes the
            // minigame.
            Assert.Contains(lines.Take(die), l => l.Contains("CURSE — stop on GREEN"));
            Assert.Contains("(nothing drawn)", lines.Skip(die));
            // Zahir 1.5 m behind the player (who faces +z) at (20.5, 0, -21.5); the curse still in the hotbar.
            Assert.Matches(@"zahir \(20\.5, [0-9.]+, -23\.0\) 1\.5 m from the player", o);
            Assert.Contains("[1:psychopath_brand x1 locked]", o);
            Assert.Contains("\"Curse your victim\" 2.2 m enabled", o);
            // The second recovery follows the arrest.
            Assert.True(All(o, kept)[1] > At(o, "ARRESTED Player"), o);
        }
    }

    /// <summary>The rules under the endgame, companion mode, co-op and interrupt recovery, on the mod's own code.</summary>
    [Collection("InProcess")]
    public class EndgameRuleTests
    {
        /// <summary>
        /// Advances Unity time in 1/30 s steps and steps MelonLoader coroutines after each one, so
        /// timed sequences play out without a real game loop.
        /// </summary>
        private static void RunFrames(float seconds)
        {
            // Because the float loop adds 1/30 each pass, the frame count can end up one above
            // seconds × 30.
            for (float t = 0; t < seconds; t += 1f / 30f) { UnityEngine.Time.Advance(1f / 30f); MelonCoroutines.Step(); }
        }

        private static Player NewPlayer(string name) => new GameObject(name).AddComponent<Player>();

        [Theory]
        [InlineData(1, 1200, false, false)]  // the win's own day
        [InlineData(2, 659, false, false)]   // a later day, before 07:00
        [InlineData(2, 700, true, false)]    // still asleep
        [InlineData(2, 700, false, true)]
        [InlineData(4, 1800, false, true)]
        public void TheEndgameResetWaitsForALaterMorning(int day, int time, bool sleeping, bool resets)
        {
            // The test puts its own TimeManager in place and sets back the previous one
            // afterwards, so other tests keep their clock.
            var prev = NetworkSingleton<TimeManager>.Instance;
            var tm = new GameObject("EndgameClock").AddComponent<TimeManager>();
            try
            {
                // SetTime takes an HHMM value: 659 is 06:59 and 1800 is 18:00. The reset needs a
                // day after WinDay, a time of 07:00 or later, and no sleep in progress.
                tm.ElapsedDays = day; tm.SetTime(time); tm.IsSleepInProgress = sleeping;
                PsychoState.Reset();
                PsychoState.ResetPending = true; PsychoState.WinDay = 1; PsychoState.KillCount = 34;
                KillQuestManager.TickEndgame();
                // A reset clears ResetPending and zeroes KillCount; when it does not happen, both
                // keep their values.
                Assert.Equal(resets, !PsychoState.ResetPending);
                Assert.Equal(resets ? 0 : 34, PsychoState.KillCount);
            }
            finally { NetworkSingleton<TimeManager>.Instance = prev; PsychoState.Reset(); MickMessaging.Reset(); }
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void TheWinComesWhenNoOrderIsLeft(int left, bool wins)
        {
            // The mode settings are saved first, because the test forces quest mode on and must
            // restore both modes in finally.
            bool q = ModConfig.QuestKillMode, c = ModConfig.CompanionMode;
            try
            {
                PsychoState.Reset(); KillQuestManager.ResetSessionFlags(); ModConfig.SetQuestKillMode(true);
                // An identity shuffle makes order i the i-th entry of KillOrders.
                PsychoState.OrderShuffle = string.Join(",", Enumerable.Range(0, KillOrders.Count));
                PsychoState.Phase = PsychoPhase.Cooldown;
                // With left at 0, every order is used. With left at 1, the last order is still
                // open and goes to Mick Lubbin, so the phase moves to AwaitKill.
                PsychoState.KillCount = KillOrders.Count - left;
                // One 5 s tick from Cooldown is enough either to win or to hand out the next
                // order.
                KillQuestManager.Tick(5f);
                Assert.Equal(wins, PsychoState.ResetPending);
                Assert.Equal(wins, PsychoState.ZahirIsYours);
                Assert.Equal(wins ? PsychoPhase.KillAcceptable : PsychoPhase.AwaitKill, PsychoState.Phase);
                if (!wins) Assert.Equal("Mick Lubbin", PsychoState.CurrentTargetName);
                // The win starts the final event as a coroutine, so frames are run for it to
                // finish before state is reset in finally.
                RunFrames(5f);  // lets the final event finish
            }
            finally
            {
                // Clears the win offer and Zahir ownership as well, so the next test does not
                // start with a finished contract.
                PsychoState.Reset(); PsychoState.ZahirIsYours = false; KillQuestManager.ResetSessionFlags(); MickMessaging.RemoveWinOffer();
                ModConfig.SetQuestKillMode(q); ModConfig.SetCompanionMode(c);
            }
        }

        [Fact]
        public void TheFinalEventShutsTheEyesMovesAndMendsThePlayerThenOpensThem()
        {
            // The local player, the eyelid overlay and the PlayerMovement singleton are saved,
            // since the final event reads and changes them.
            var prevLocal = Player.Local; var prevLid = Singleton<EyelidOverlay>.Instance; var prevPm = PlayerSingleton<PlayerMovement>.Instance;
            Player.Local = null;
            var p = NewPlayer("FinalEventPlayer");
            var lid = new GameObject("Lids").AddComponent<EyelidOverlay>();
            p.gameObject.AddComponent<PlayerMovement>();
            var land = new Rect(-150f, -150f, 300f, 300f);
            NavMesh.Areas.Add(land);
            try
            {
                // The player is made unconscious, ragdolled, hurt to 30 health, with the collider
                // off and lethal pursuit, so the event has everything to mend.
                p.IsUnconscious = true; p.SetRagdolled(true); p.Health.TakeDamage(70f); p.CapCol.enabled = false;
                p.CrimeData.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.Lethal);
                FinalEvent.Play();
                // 1.1 s into the 1.2 s eye-close the lids are almost shut, and the player has not
                // moved yet.
                RunFrames(1.1f);
                Assert.False(lid.AutoUpdate);
                Assert.InRange(lid.CurrentOpen, 0.01f, 0.2f);
                Assert.Equal(Vector3.zero, p.transform.position);
                // At 1.3 s the lids are shut, the player stands at the pawn shop front and has
                // been restored.
                RunFrames(0.2f);
                Assert.Equal(0f, lid.CurrentOpen);
                Assert.Equal(new Vector3(-67.23f, 0f, 55.03f), p.transform.position);
                Assert.False(p.IsUnconscious || p.IsRagdolled || !p.CapCol.enabled);
                Assert.Equal(100f, p.Health.CurrentHealth);
                Assert.Equal(PlayerCrimeData.EPursuitLevel.None, p.CrimeData.CurrentPursuitLevel);
                // At 2.3 s the lids stay shut, because the 1.4 s beat runs until 2.6 s.
                RunFrames(1f);      // the 1.4 s beat
                Assert.Equal(0f, lid.CurrentOpen);
                // At 3.6 s the lids are about 1.0 s into the 2 s of opening, so about half open.
                RunFrames(1.3f);    // halfway through the 2 s of opening
                Assert.InRange(lid.CurrentOpen, 0.3f, 0.7f);
                // At 4.8 s the opening, which ends at 4.6 s, is done, and the overlay is back on
                // AutoUpdate.
                RunFrames(1.2f);
                Assert.Equal((1f, true), (lid.CurrentOpen, lid.AutoUpdate));
            }
            finally
            {
                NavMesh.Areas.Remove(land); Player.PlayerList.Remove(p);
                Player.Local = prevLocal; Singleton<EyelidOverlay>.Instance = prevLid; PlayerSingleton<PlayerMovement>.Instance = prevPm;
            }
        }

        [Fact]
        public void OnlyThoseGoingAfterThePlayerAreZappedAndOnlyInCompanionMode()
        {
            // ModConfig.Initialize needs a user data directory. When no preferences file exists
            // there, the test uses a fresh temp directory instead.
            if (!File.Exists(Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg")))
            {
                MelonLoader.Utils.MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "psycho-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(MelonLoader.Utils.MelonEnvironment.UserDataDirectory);
            }
            // These six NPCs cover each case: attacking this player, attacking another player,
            // combat disabled, dead, a cop in pursuit and an idle cop.
            ModConfig.Initialize();
            bool q = ModConfig.QuestKillMode, c = ModConfig.CompanionMode;
            var prevLocal = Player.Local;
            Player.Local = null;
            var me = NewPlayer("ZapLocal"); var other = NewPlayer("ZapRemote");
            NPC Npc(string id, Vector3 pos) => NPCFactory.Create<NPC>(id, "Z", id, pos);
            NPC onMe = Npc("zap_on_me", new Vector3(2, 0, 0)), onOther = Npc("zap_on_other", new Vector3(0, 0, 2)),
                stopped = Npc("zap_stopped", new Vector3(-2, 0, 0)), dead = Npc("zap_dead", new Vector3(0, 0, -2));
            PoliceOfficer chasing = NPCFactory.Create<PoliceOfficer>("zap_cop", "Z", "cop", new Vector3(3, 0, 3));
            PoliceOfficer idle = NPCFactory.Create<PoliceOfficer>("zap_idle_cop", "Z", "idle", new Vector3(-3, 0, 3));
            var all = new NPC[] { onMe, onOther, stopped, dead, chasing, idle };
            try
            {
                // Combat is enabled and then disabled on this NPC, so a target that is set but
                // inactive does not count.
                onMe.Behaviour.CombatBehaviour.SetTargetAndEnable_Server(me.NetworkObject);
                onOther.Behaviour.CombatBehaviour.SetTargetAndEnable_Server(other.NetworkObject);
                stopped.Behaviour.CombatBehaviour.SetTargetAndEnable_Server(me.NetworkObject);
                stopped.Behaviour.CombatBehaviour.Disable();
                dead.Behaviour.CombatBehaviour.SetTargetAndEnable_Server(me.NetworkObject);
                dead.Health.Die();
                chasing.PursuitBehaviour.Enable();
                bool[] Zapped() => all.Select(n => n.Avatar.Effects.Zapped).ToArray();

                // With quest mode also on, companion zapping does not apply and nobody is hit.
                ModConfig.SetQuestKillMode(true); ModConfig.SetCompanionMode(true);
                RunFrames(1f);
                ZahirNPC.ZapPlayerAttackers(me.transform.position);
                Assert.All(Zapped(), z => Assert.False(z));

                // With quest mode off, only the live attacker of this player and the pursuing cop
                // are zapped.
                ModConfig.SetQuestKillMode(false);
                ZahirNPC.ZapPlayerAttackers(me.transform.position);
                Assert.Equal(new[] { true, false, false, false, true, false }, Zapped());
                // The ragdoll force points away from the player: its dot product with the
                // player-to-NPC direction is positive.
                Assert.True(Vector3.Dot(onMe.Movement.LastRagdollForce, onMe.transform.position - me.transform.position) > 0f);
                RunFrames(3f);  // the zaps clear and the quip plays
            }
            finally
            {
                foreach (var n in all) NPCManager.NPCRegistry.Remove(n);
                Player.PlayerList.Remove(me); Player.PlayerList.Remove(other); Player.Local = prevLocal;
                ModConfig.SetQuestKillMode(q); ModConfig.SetCompanionMode(c);
            }
        }

        [Fact]
        public void ZahirOnlyHarassesARemotePlayer()
        {
            // PickRemotePlayer is private, so it is called through reflection.
            var pick = typeof(ZahirNPC).GetMethod("PickRemotePlayer", BindingFlags.NonPublic | BindingFlags.Static);
            var saved = Player.PlayerList.ToList(); var prevLocal = Player.Local;
            try
            {
                Player.PlayerList.Clear(); Player.Local = null;
                var me = NewPlayer("SoloLocal");
                // With only one player present, there is no remote player to harass, so the pick
                // is null.
                Assert.Null(pick.Invoke(null, null));
                var remote = NewPlayer("Remote");
                Assert.False(remote.IsLocalPlayer);
                Assert.Same(remote, pick.Invoke(null, null));
            }
            finally { Player.PlayerList.Clear(); Player.PlayerList.AddRange(saved); Player.Local = prevLocal; }
        }

        [Fact]
        public void RecoveryRunsOnANewDeathOrArrestMidContractOnly()
        {
            var prevLocal = Player.Local;
            Player.Local = null;
            var p = NewPlayer("InterruptPlayer");
            // Recovery clears TortureDone on a torture order: that is what these checks read.
            bool Recovers(Action change, PsychoPhase phase = PsychoPhase.AwaitKill)
            {
                // Each check sets the phase, marks the torture as done, applies the change and
                // ticks once. A cleared TortureDone shows that recovery ran.
                PsychoState.Phase = phase; PsychoState.TortureDone = true;
                change();
                InterruptRecovery.Tick(0.1f);
                return !PsychoState.TortureDone;
            }
            try
            {
                // Recovery compares each tick with the last one it saw, so Reset clears that
                // memory before the checks.
                PsychoState.Reset(); InterruptRecovery.Reset();
                PsychoState.CurrentKill = KillType.Torture; PsychoState.OrderPendingTalk = true; PsychoState.CurrentTargetName = "Kim";
                // The first tick only records the current state, so an already-dead player does
                // not count as a new death.
                Assert.False(Recovers(() => p.Health.Die()));           // priming: already dead on the first look
                Assert.False(Recovers(() => p.Health.Revive()));
                Assert.True(Recovers(() => p.Health.Die()));            // alive to dead
                Assert.False(Recovers(() => { }));                      // staying dead
                Assert.False(Recovers(() => p.Health.Revive()));
                Assert.True(Recovers(() => p.IsArrested = true));       // free to arrested
                Assert.False(Recovers(() => { }));
                Assert.False(Recovers(() => p.IsArrested = false));
                // Arrests and deaths in ContractAccepted, Cooldown and KillAcceptable do not
                // recover; AwaitKill, AwaitDrag and AwaitTorture do.
                Assert.False(Recovers(() => p.IsArrested = true, PsychoPhase.ContractAccepted));  // before the first order
                Assert.False(Recovers(() => p.IsArrested = false));
                Assert.False(Recovers(() => p.IsArrested = true, PsychoPhase.Cooldown));         // no live order after a kill
                Assert.False(Recovers(() => p.IsArrested = false));
                Assert.False(Recovers(() => p.Health.Die(), PsychoPhase.KillAcceptable));
                Assert.False(Recovers(() => p.Health.Revive()));
                Assert.True(Recovers(() => p.IsArrested = true, PsychoPhase.AwaitDrag));
                Assert.False(Recovers(() => p.IsArrested = false));
                Assert.True(Recovers(() => p.Health.Die(), PsychoPhase.AwaitTorture));
            }
            finally { PsychoState.Reset(); InterruptRecovery.Reset(); Player.PlayerList.Remove(p); Player.Local = prevLocal; }
        }
    }
}
