/*
 * End-to-end tests run a started host with seed 1 and a list of console commands, then read its
 * timestamped output lines and saved files to check the bottle offer, the choice, the opening and
 * the voice lines. The helpers At, Count and After search those lines by prefix, by substring or
 * from a marker on. BottleRuleTests instead runs the mod's code in this process. Its constructor
 * empties the NPC registry, clears the network manager and resets PsychoState, MickMessaging and
 * ZahirNPC before building a fresh Mick, and Dispose resets them again and puts the saved registry
 * and network manager back. Being in the InProcess collection keeps these tests from running at
 * the same time as the other tests in that collection.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Il2CppFishNet;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using PSYCHOPATH;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Mick's bottle offer, the choice, the opening, Zahir's arrival and his voice lines through a started host.</summary>
    public class BottleTests
    {
        // --seed 1 (wine or whiskey): the first order is Anna Chesterfield (id anna_chesterfield, at (-100, 0, -60)),
        // a hide-the-body kill; her hide spot is at (-77.9, 47.8).
        private const int Seed = 1;

        /// <summary>The game time of the first event line "KIND text...", or -1.</summary>
        private static float At(string output, string kind, string text) => HostRun.Lines(output)
            .Select(l => Regex.Match(l, @"^\[(\d+\.\d\d)\] " + Regex.Escape(kind + " " + text))).Where(m => m.Success)
            .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).DefaultIfEmpty(-1f).First();

        /// <summary>
        /// This is a substring count, so any line that holds the text counts, whatever its kind or
        /// time.
        /// </summary>
        private static int Count(string output, string text) => HostRun.Lines(output).Count(l => l.Contains(text));

        /// <summary>
        /// Returns every line after the first one that contains marker, without the marker line
        /// itself, and an empty array when no line contains it; callers therefore see all later
        /// output, not just the next block.
        /// </summary>
        private static string[] After(string output, string marker) =>
            HostRun.Lines(output).SkipWhile(l => !l.Contains(marker)).Skip(1).ToArray();

        [Fact]
        public void MicksBottleOfferArrivesWithinASecondWithExactlyTwoButtons()
        {
            // Only the phone command runs, so the offer must be sent within the first second of
            // game time without any waiting.
            string o = new HostRun().Run(Seed, "phone");
            float sms = At(o, "SMS", "Mick Lubbin: Hey kid, got a weird delivery");
            Assert.InRange(sms, 0f, 1f);
            Assert.Contains("conversation Mick Lubbin (1 messages)", o);
            // The dump prints a message on one line, with its newlines shown as " / ".
            Assert.Contains("  Mick Lubbin: " + MickMessaging.BottleText.Replace("\n", " / "), o);
            Assert.Contains("  buttons: [The wine (easy path)] [The whiskey (hard path)]", o);
        }

        [Fact]
        public void ChoosingTheWhiskeyTakesTheHardPathAndSeatsTheBottleAMetreAhead()
        {
            // The host is kept so the save files under host.Dir can be read after the run.
            var host = new HostRun();
            // Zahir, whose foggy effect the smoke is cloned from, is made 3 s after "Main": `wait 2` past the 2 s load screen.
            string o = host.Run(Seed, "wait 2", "tap The whiskey (hard path)", "phone", "look", "wait 2", "phone", "save");
            Assert.True(At(o, "BANNER", "The dusty whiskey bottle rests at your feet — the hard path. Open it.") > 0, o);
            // After returns all later output, so this holds if any later buttons line is empty;
            // the next assertion pins down the last one.
            Assert.Contains("  buttons: (none)", After(o, "conversation Mick Lubbin"));
            // The choice is not offered again while the bottle waits to be opened.
            Assert.Equal("  buttons: (none)", HostRun.Lines(o).Last(l => l.StartsWith("  buttons:")));
            // The open prompt is offered from 1.0 m, the bottle spawns at (0, 0.2, 1.0) and the
            // smoke spawns 0.2 higher at the same x and z.
            Assert.Contains("\"Open the bottle\" 1.0 m enabled", o);
            Assert.True(At(o, "SPAWN", "PSYCHOPATH_IntroBottle at (0.0, 0.2, 1.0)") > 0, o);
            Assert.True(At(o, "SPAWN", "PSYCHOPATH_BottleSmoke at (0.0, 0.4, 1.0)") > 0, o);
            // The save command writes the mod's state into the first save slot, and choosing the
            // whiskey sets HardcoreMode there.
            string state = File.ReadAllText(Path.Combine(host.Dir, "Saves", "Save1", "Mods", "PSYCHOPATHSaveData", "psychopath_state.json"));
            Assert.Contains("\"HardcoreMode\": true", state);
        }

        [Fact]
        public void OpeningTheBottleBringsZahirForTheCameoThenHeFollowsWithTheContract()
        {
            // npcs zahir runs once before the choice, to see him parked, and again after the
            // bottle is opened.
            string o = new HostRun().Run(Seed, "wait 2", "npcs zahir", "tap The wine (easy path)", "interact Open the bottle", "look", "npcs zahir",
                "wait 4", "quests", "look", "goto 40 40", "wait 2", "status");
            // Parked off the map and out of the registry before the bottle is opened.
            Assert.Matches(@"PSYCHOPATH_zahir ""Zahir"" \(0\.0, -2000\.0, 0\.0\) .* \(not in registry\)", o);
            Assert.True(At(o, "BANNER", "The wine bottle rests at your feet — the easy path. Open it.") > 0, o);
            float open = At(o, "BANNER", "You uncork the bottle...");
            Assert.True(open > 0, o);
            // The greeting starts at the same logged time as the uncork banner.
            Assert.Equal(open, At(o, "VOICE", "Gin greeting upon bottle open"));
            string[] afterOpen = After(o, "VOICE Gin greeting upon bottle open");
            Assert.DoesNotContain(afterOpen, l => l.Contains("Open the bottle"));
            // The first Zahir line after the greeting that reports a dist= value must put him
            // within 4 m of the player.
            var near = Regex.Match(string.Join("\n", afterOpen), @"PSYCHOPATH_zahir .* dist=([\d.]+)");
            Assert.InRange(float.Parse(near.Groups[1].Value, CultureInfo.InvariantCulture), 0f, 4f);
            // The cameo lasts until the greeting has stopped and 2.5 s have passed.
            float orders = At(o, "BANNER", "Zahir has new orders. Find him and talk.");
            // If the bottle opened at 5.00, the orders banner must fall between 7.50 and 8.00.
            Assert.InRange(orders - open, 2.5f, 3f);
            // The banner, the quest creation and its first entry all share one logged time.
            Assert.Equal(orders, At(o, "QUEST", "created The Contract"));
            Assert.Equal(orders, At(o, "QUEST", "entry Talk to Zahir for your orders"));
            Assert.Contains("\"Talk to Zahir\"", string.Join("\n", After(o, "entry \"Talk to Zahir for your orders\" Active")));
            // The status command reports how far Zahir follows, which must lie between 3 and 4 m.
            var follow = Regex.Match(o, @"zahir \([^)]*\) ([\d.]+) m from the player");
            Assert.InRange(float.Parse(follow.Groups[1].Value, CultureInfo.InvariantCulture), 3f, 4f);
        }

        [Fact]
        public void ZahirsLinesPlayFromTheEmbeddedWavsAndAPlayOnceLineIsHeardOnce()
        {
            // Whiskey path, then the first order: Anna is attacked, Tom is placed 4 m from her at
            // (-104, -60) so he sees the body, and after 25 s she is dragged to her hide spot.
            string o = new HostRun().Run(Seed, "wait 2", "tap The whiskey (hard path)", "interact Open the bottle", "wait 4", "interact Talk to Zahir", "wait 1",
                "goto anna_chesterfield", "attack anna_chesterfield", "place tom_reed -104 -60", "wait 25",
                "drag anna_chesterfield -77.9 47.8", "wait 15");
            // Each of these lines is heard exactly once over the whole run.
            Assert.Equal(1, Count(o, "VOICE Gin greeting upon bottle open"));
            Assert.Equal(1, Count(o, "VOICE kill for gold kill how i say"));
            // Tom keeps seeing the body: the witness beat repeats, its play-once line does not.
            Assert.True(Count(o, "BANNER A witness saw the body") >= 2, o);
            Assert.Equal(1, Count(o, "VOICE rejecting my offer"));
            // The missing-person news stings through the SFX channel.
            Assert.Equal(1, Count(o, "SFX murder warning"));
            // None of the voice lines failed to load from the embedded resources.
            Assert.DoesNotContain("embedded resource not found", o);
        }
    }

    /// <summary>The rules under the bottle jobs.</summary>
    [Collection("InProcess")]
    public class BottleRuleTests : IDisposable
    {
        /// <summary>
        /// A button label that reconciliation must remove.
        /// </summary>
        private const string Legacy = "Ol' Jimmy's whiskey (hard path)";
        /// <summary>
        /// The shared registry and network manager are saved here so Dispose can restore them.
        /// </summary>
        private readonly List<NPC> _registry = NPCManager.NPCRegistry.ToList();
        private readonly Il2CppFishNet.Managing.NetworkManager _net = InstanceFinder.NetworkManager;
        private readonly Mick _mick;
        private readonly MSGConversation _conv;

        /// <summary>
        /// Every test starts with nothing else in the registry, no network manager and reset mod
        /// state, plus a new Mick whose conversation the tests drive.
        /// </summary>
        public BottleRuleTests()
        {
            NPCManager.NPCRegistry.Clear();
            InstanceFinder.NetworkManager = null;
            PsychoState.Reset(); MickMessaging.Reset(); ZahirNPC.ResetCaches();
            _mick = NPCFactory.Create<Mick>("mick", "Mick", "Lubbin", Vector3.zero);
            _conv = _mick.MSGConversation;
        }

        public void Dispose()
        {
            PsychoState.Reset(); MickMessaging.Reset(); ZahirNPC.ResetCaches();
            // Removed from the static conversation list so the next test does not find this Mick's
            // thread.
            MSGConversation.All.Remove(_conv);
            UnityEngine.Object.DestroyImmediate(_mick.gameObject);
            NPCManager.NPCRegistry.Clear(); NPCManager.NPCRegistry.AddRange(_registry);
            InstanceFinder.NetworkManager = _net;
        }

        private int Buttons(string text) => _conv.Sendables.Count(b => b.Text == text);

        [Fact]
        public void ReconcileRebuildsAMissingOrDuplicatedPairAndStripsTheLegacyLabel()
        {
            // Set up as if the offer had already been texted: the phase and the bottle message are
            // in place, and only the buttons vary between steps.
            PsychoState.Phase = PsychoPhase.BottleOffered;
            _conv.messageHistory.Add(new Message(MickMessaging.BottleText, Message.ESenderType.Other));
            // Missing.
            MickMessaging.ReconcileButtons(1.5f);
            Assert.Equal(1, Buttons(MickMessaging.WineLabel));
            Assert.Equal(1, Buttons(MickMessaging.WhiskeyLabel));
            // Duplicated.
            _conv.CreateSendableMessage(MickMessaging.WineLabel);
            MickMessaging.ReconcileButtons(1.5f);
            Assert.Equal(1, Buttons(MickMessaging.WineLabel));
            Assert.Equal(1, Buttons(MickMessaging.WhiskeyLabel));
            // Rebuilt buttons keep their selection handlers.
            Assert.All(_conv.Sendables, b => Assert.NotNull(b.onSelected));
            // Legacy label.
            _conv.CreateSendableMessage(Legacy);
            MickMessaging.ReconcileButtons(1.5f);
            Assert.Equal(0, Buttons(Legacy));
            // After stripping, exactly wine then whiskey remain, in that order.
            Assert.Equal(new[] { MickMessaging.WineLabel, MickMessaging.WhiskeyLabel }, _conv.Sendables.Select(b => b.Text));
        }

        [Fact]
        public void AFailedButtonCreationIsRetriedWithoutASecondMessage()
        {
            var buttons = _conv.Sendables;
            _conv.Sendables = null;   // the thread can't take buttons yet
            // The offer text is sent, but with no buttons the intro is not marked as sent.
            MickMessaging.Tick(0.5f);
            Assert.Single(_conv.messageHistory);
            Assert.False(PsychoState.MickIntroSent);
            _conv.Sendables = buttons;
            // 0.3 s after the failure is too soon for a retry; by 0.6 s it has run.
            MickMessaging.Tick(0.3f);
            Assert.Empty(_conv.Sendables);   // retries every half second
            MickMessaging.Tick(0.3f);
            Assert.True(PsychoState.MickIntroSent);
            Assert.Equal(PsychoPhase.BottleOffered, PsychoState.Phase);
            // The retry added buttons only; the bottle text was not sent twice.
            Assert.Single(_conv.messageHistory);
            Assert.Equal(new[] { MickMessaging.WineLabel, MickMessaging.WhiskeyLabel }, _conv.Sendables.Select(b => b.Text));
        }

        /// <summary>Seconds of frames until the cameo is over.</summary>
        private static float CameoLength(bool voice)
        {
            // Starts a cameo, with or without the greeting, then steps the global Time and
            // ZahirNPC in 1/30 s frames until the cameo ends; the 60 s cap stops a cameo that
            // never ends.
            PsychoState.Phase = PsychoPhase.ContractAccepted;
            ZahirNPC.BeginIntroCameo();
            if (voice) ZahirVoice.Say(ZahirVoice.Greeting);
            Assert.Equal(voice, ZahirVoice.IsSpeaking);
            float t = 0f;
            while (ZahirNPC.IsIntroCameoActive && t < 60f)
            {
                Time.Advance(1f / 30f);
                t += 1f / 30f;
                ZahirNPC.Tick(1f / 30f);
            }
            return t;
        }

        [Fact]
        public void TheCameoEndsAfterTheHeardVoiceStopsAndTwoAndAHalfSecondsOrAtFortySeconds()
        {
            // 75 frames of 1/30 s make 2.5 s, and the range allows for float drift and one extra
            // frame; without a voice the cameo runs to its 40 s limit.
            Assert.InRange(CameoLength(voice: true), 2.49f, 2.55f);
            Assert.False(ZahirVoice.IsSpeaking);
            // Cleared between the two runs so the second cameo starts fresh.
            ZahirNPC.ResetCaches();
            Assert.InRange(CameoLength(voice: false), 39.99f, 40.05f);
        }

        [Fact]
        public void PlayedOnceNamesMatchWholeEntriesOnly()
        {
            // Entries are joined with '|' in the order they were first marked; the repeat, the
            // empty name and null add nothing.
            PsychoState.MarkPlayed(ZahirVoice.KillKillKill);
            PsychoState.MarkPlayed("Kim");
            PsychoState.MarkPlayed("Kim");
            PsychoState.MarkPlayed("");
            PsychoState.MarkPlayed(null);
            Assert.Equal("kill kill kill_T|Kim", PsychoState.PlayedOnce);
            Assert.True(PsychoState.HasPlayed("Kim"));
            Assert.True(PsychoState.HasPlayed(ZahirVoice.KillKillKill));
            // Only whole entries match: a prefix, a name without its suffix, or text across the
            // separator does not count.
            Assert.False(PsychoState.HasPlayed("Ki"));
            Assert.False(PsychoState.HasPlayed("kill kill kill"));
            Assert.False(PsychoState.HasPlayed("T|Kim"));
            Assert.False(PsychoState.HasPlayed(""));
            Assert.False(PsychoState.HasPlayed(null));
        }
    }
}
