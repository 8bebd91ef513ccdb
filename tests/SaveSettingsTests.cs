/*
 * Tests saving, loading and live settings. SaveSettingsTests drives a started host through HostRun
 * scripts with save, reload, newgame and cfg commands, then reads the log, the written preference
 * file and the saved mod state JSON. SaveSettingsRuleTests calls the save and config code
 * in-process and reaches private static fields and methods by reflection. The rule tests point
 * MelonEnvironment.UserDataDirectory at a new temp folder before ModConfig.Initialize, so
 * preferences are written there. Dispose restores that directory, the NPC registry, the current
 * culture and the mod state.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2CppScheduleOne.NPCs;
using MelonLoader.Utils;
using Newtonsoft.Json;
using PSYCHOPATH;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Issue 7 through a started host: save and load, a new game, live settings, the voice modes.</summary>
    public class SaveSettingsTests
    {
        private const string Wine = "The wine (easy path)";
        /// <summary>
        /// The shared opening: open the phone, choose the wine, open the bottle and talk to Zahir
        /// for the first order. Extra commands follow it.
        /// </summary>
        private static string[] Order(params string[] more) =>
            new[] { "wait 2", "phone", "tap " + Wine, "interact Open the bottle", "wait 6", "interact Talk to Zahir", "wait 3" }.Concat(more).ToArray();

        /// <summary>
        /// Output from the first occurrence of the marker on. A missing marker makes IndexOf return
        /// -1, and Substring then throws, which fails the test.
        /// </summary>
        private static string After(string output, string marker) => output.Substring(output.IndexOf(marker, StringComparison.Ordinal));
        /// <summary>
        /// Output from the last activation line on, i.e. only what follows the final reload or new
        /// game.
        /// </summary>
        private static string AfterLoad(string output) => output.Substring(output.LastIndexOf("[PSYCHOPATH] active in Main scene", StringComparison.Ordinal));
        /// <summary>
        /// The mod's state file as written by the last "save" under this run's directory.
        /// </summary>
        private static string SavedState(HostRun h) =>
            File.ReadAllText(Path.Combine(h.Dir, "Saves", "Save1", "Mods", "PSYCHOPATHSaveData", "psychopath_state.json"));

        // Seed 13: Jennifer Vance first (a hide kill, zone at (4.4, 134.8)), then Joyce Pike (a circle kill).
        [Fact]
        public void ReloadBringsBackTheMarkedBodyTheHiddenOneTheSurfaceAndTheNotice()
        {
            var h = new HostRun();
            // Finishes a hide kill, then kills the second target and sprays before saving and
            // reloading, then saves again and sprays a ring on the restored surface.
            string run = h.Run(13, Order("goto jennifer_vance", "attack jennifer_vance", "wait 3", "drag jennifer_vance 4.4 134.8",
                "wait 6", "interact Talk to Zahir", "wait 12", "goto joyce_pike", "attack joyce_pike", "wait 2", "spray scribble", "wait 1",
                "save", "reload", "npcs joyce", "wait 3", "quests", "npcs jennifer", "npcs joyce", "boards", "save",
                "give spraypaint", "spray ring", "wait 2"));
            Assert.True(File.Exists(Path.Combine(h.Dir, "Saves", "Save1", "Game.json")));
            string back = AfterLoad(run);
            // Right after the load the rebuilt world has her alive; the registry kills her again about 2 s later.
            Assert.Contains("joyce_pike \"Joyce Pike\" (-100.0, 0.0, 20.0) alive", back);
            Assert.Contains("DEAD joyce_pike", back);
            Assert.Contains("HIDDEN jennifer_vance", back);
            Assert.Contains("QUEST entry Mark the body", back);
            // The marker stands at the body's spot raised by 1: the body is at y 0 and the marker
            // at y 1.
            Assert.Contains("entry \"Mark the body\" Active marker (-100.0, 1.0, 20.0) shown", back);
            Assert.Matches("joyce_pike \"Joyce Pike\" \\(-100.0, 0.0, 20.0\\) dead visible", back);
            // The hidden body comes back dead and hidden, wherever it was dragged.
            Assert.Matches("jennifer_vance \"Jennifer Vance\" \\([^)]*\\) dead hidden", back);
            Assert.Contains("SPAWN PSYCHOPATH_FloorSpraySurface", back);
            Assert.Contains("VMSBoard1: <b>ATTENTION:</b> / JENNIFER VANCE / MISSING [red]", back);
            // The load must not replay the murder warning sound.
            Assert.DoesNotContain("SFX murder warning", back);
            // The restored surface, with the red blot painted before the save, was saved again; a ring on it completes the kill.
            Assert.Matches("\"Circles\": \"-100,0,20#(\\d+,\\d+,\\d+,\\d+,1,4;){2}\\d+,\\d+,\\d+,\\d+,1,4\"", SavedState(h));
            Assert.Contains("BANNER KILL ACCEPTABLE", back);
            Assert.Contains("QUEST done Mark the body", back);
        }

        // Seed 13: saved during Jennifer Vance's order; Joyce Pike, next in line, is put off the land, so Doris Rowe takes
        // her place. After a reload the saved order stands again: Joyce Pike follows Jennifer Vance.
        [Fact]
        public void ReloadTakesBackTheSavedTargetOrder()
        {
            string[] hide = { "goto jennifer_vance", "attack jennifer_vance", "wait 3", "drag jennifer_vance 4.4 134.8", "wait 6", "interact Talk to Zahir", "wait 3" };
            // Saves, moves the next target off the land and finishes the hide, so the replacement
            // target is offered. After the reload the same hide leads to the saved next target
            // again.
            string run = new HostRun().Run(13, Order(new[] { "save", "place joyce_pike 200 20" }.Concat(hide).Concat(new[] { "reload", "wait 3" }).Concat(hide).ToArray()));
            Assert.Contains("QUEST entry Kill Doris Rowe", run);
            Assert.Contains("QUEST entry Kill Joyce Pike", AfterLoad(run));
        }

        // Seed 1: first order Anna Chesterfield, a hide kill; saved before the body is dragged.
        [Fact]
        public void ReloadResumesAnUnfinishedHide()
        {
            // The save falls between the kill and the drag.
            string run = new HostRun().Run(1, Order("goto anna_chesterfield", "attack anna_chesterfield", "wait 2", "save", "reload", "wait 3", "quests", "npcs anna"));
            string back = AfterLoad(run);
            Assert.Contains("QUEST entry Hide the body", back);
            // The hide zone comes back at the saved spot, with y set to 0.7.
            Assert.Contains("SPAWN PSYCHOPATH_HideZone at (-77.9, 0.7, 47.8)", back);
            Assert.Contains("entry \"Hide the body\" Active marker (-77.9, 0.0, 47.8) shown", back);
            Assert.Matches("anna_chesterfield \"Anna Chesterfield\" \\(-100.0, 0.0, -60.0\\) dead visible", back);
        }

        // Seed 5: first order Chloe Bowers, a torture kill; saved once the order is revealed.
        [Fact]
        public void ReloadAndANewProcessGiveTheCurseBackOnce()
        {
            var h = new HostRun();
            // Saved and reloaded straight after the order is revealed; "status" must list the
            // brand once, not twice.
            string back = AfterLoad(h.Run(5, Order("save", "reload", "wait 1", "status")));
            Assert.Single(Regex.Matches(back, "psychopath_brand x1"));
            // A second Run on the same HostRun starts a new process that loads the save; the brand
            // must again appear once and the curse must complete the kill.
            string run = h.Run(5, "wait 1", "status", "goto chloe_bowers", "interact Curse your victim", "jump green", "jump green", "jump green", "wait 12");
            Assert.Single(Regex.Matches(run, "psychopath_brand x1"));
            Assert.Contains("BANNER The curse takes hold", run);
            Assert.Contains("DEAD chloe_bowers", run);
            Assert.Contains("BANNER KILL ACCEPTABLE", run);
        }

        // Seed 2: first order Kim Webb, a circle kill.
        [Fact]
        public void NewGameBringsBackTheDefaultsAndMicksOffer()
        {
            var h = new HostRun();
            // Saves mid-contract with CompanionMode on, then starts a new game.
            string run = h.Run(2, Order("goto kim_webb", "attack kim_webb", "wait 2", "save", "cfg CompanionMode true", "wait 3",
                "newgame", "wait 1", "quests", "npcs kim", "phone"));
            Assert.Contains("BANNER The contract rests. Zahir walks beside you.", run);
            string fresh = AfterLoad(run);
            Assert.Contains("BUTTONS Mick Lubbin: [The wine (easy path)] [The whiskey (hard path)]", fresh);
            Assert.Contains("conversation Mick Lubbin (1 messages)", fresh);
            Assert.DoesNotContain("quest \"", fresh);
            Assert.Contains("kim_webb \"Kim Webb\" (-20.0, 0.0, 20.0) alive", fresh);
            // A new game deletes the slot's Mods folder, so no old mod state can be read back.
            Assert.False(Directory.Exists(Path.Combine(h.Dir, "Saves", "Save1", "Mods")));
            // All three toggles are written back to their defaults in the preference file.
            Assert.Contains("QuestKillMode = true", h.Cfg);
            Assert.Contains("CompanionMode = false", h.Cfg);
            Assert.Contains("ReopenBottle = false", h.Cfg);
        }

        // Seed 2: first order Kim Webb, a circle kill.
        [Fact]
        public void CfgEditsRestResumeSwapModesAndReopenTheBottle()
        {
            var h = new HostRun();
            string run = h.Run(2, Order("cfg QuestKillMode false", "wait 3", "status", "quests",
                "cfg QuestKillMode true", "wait 3", "cfg CompanionMode true", "wait 3", "cfg QuestKillMode true", "wait 3", "quests",
                "goto kim_webb", "attack kim_webb", "wait 1", "spray ring", "wait 12", "cfg ReopenBottle true", "wait 3",
                "cfg ReopenBottle true", "wait 3", "boards", "npcs kim", "quests", "status", "phone", "save"));
            // Each slice starts at the log line for one cfg edit, so the banners are checked in
            // the order the edits happened.
            string rest = After(run, "cfg QuestKillMode = false");
            Assert.Contains("BANNER The contract rests. Zahir fades into the dark.", rest);
            Assert.Contains("zahir parked", rest);
            // While resting, the contract's quest entry stays but its marker is hidden.
            Assert.Contains("entry \"Kill Kim Webb\" Active marker (-20.0, 0.0, 20.0) hidden", rest);
            string resumed = After(rest, "cfg QuestKillMode = true");
            Assert.Contains("BANNER The contract resumes. Zahir expects his kills.", resumed);
            Assert.Contains("QUEST entry Kill Kim Webb", resumed);
            // Companion on while the contract runs rests it; the contract on again clears Companion.
            string swap = After(resumed, "cfg CompanionMode = true");
            Assert.Contains("BANNER The contract rests. Zahir walks beside you.", swap);
            Assert.Contains("BANNER The contract resumes. Zahir expects his kills.", After(swap, "cfg QuestKillMode = true"));
            string reopen = After(run, "cfg ReopenBottle = true");
            // Two ReopenBottle edits in a row give a single banner.
            Assert.Single(Regex.Matches(reopen, "BANNER The bottle turns up at Mick Lubbin's again. Check your messages."));
            Assert.Contains("REVIVED kim_webb", reopen);
            Assert.Contains("VMSBoard1: CURFEW / 9PM - 5AM [white]", reopen);
            Assert.Contains("kim_webb \"Kim Webb\" (-20.0, 0.0, 20.0) alive", reopen);
            Assert.Contains("QUEST cancelled The Contract", reopen);
            // Every quest entry line printed after the reopen ends in " hidden".
            Assert.All(HostRun.Lines(reopen).Where(l => l.StartsWith("  entry ")), l => Assert.EndsWith(" hidden", l));
            Assert.Contains("zahir parked", reopen);
            Assert.Contains("buttons: [The wine (easy path)] [The whiskey (hard path)]", reopen);
            // ReopenBottle is one-shot: after it acts, the preference file reads false again.
            Assert.Contains("ReopenBottle = false", h.Cfg);
            Assert.Contains("QuestKillMode = true", h.Cfg);
            Assert.Contains("CompanionMode = false", h.Cfg);
            // The reopen empties the saved circle and dead-NPC records.
            Assert.Contains("\"Circles\": \"\"", SavedState(h));
            Assert.Contains("\"DeadNpcs\": \"\"", SavedState(h));
        }

        // Seed 2: first order Kim Webb, a circle kill; the found-dead news plays the crows sting.
        [Theory]
        [InlineData("Off", 0, false, false)]
        [InlineData("Partial", 4, false, false)]
        [InlineData("Full", 4, true, false)]
        [InlineData("Bogus", 4, true, true)]
        public void VoiceModesGateZahirsLines(string mode, int voices, bool sting, bool warned)
        {
            // The audio mode is set before the order starts, so every voice line of the kill goes
            // through it.
            string run = new HostRun().Run(2, new[] { "cfg ZahirAudio " + mode, "wait 3" }.Concat(Order("goto kim_webb", "attack kim_webb", "wait 1", "spray ring", "wait 14")).ToArray());
            // Each row counts Zahir's voice lines: none for Off and four for every other mode;
            // only Full and the unknown value play the sting.
            Assert.Equal(voices, Regex.Matches(run, @"\] VOICE ").Count);
            Assert.Equal(sting, run.Contains("SFX crows-sound-effect"));
            // The unknown value falls back to Full and logs its warning exactly once.
            Assert.Equal(warned ? 1 : 0, Regex.Matches(run, "unknown ZahirAudio value 'Bogus'").Count);
            if (voices > 0) Assert.Contains("VOICE short sarcastic laugh", run);
        }
    }

    /// <summary>The rules the save and settings jobs rest on, against the mod's own code.</summary>
    [Collection("InProcess")]
    public class SaveSettingsRuleTests : IDisposable
    {
        private readonly string _userData = MelonEnvironment.UserDataDirectory;
        private readonly List<NPC> _registry = NPCManager.NPCRegistry.ToList();
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

        public SaveSettingsRuleTests()
        {
            // A unique temp folder per test instance, so preference writes never touch the real
            // user data or another test's file.
            MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "psycho-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            // Initialize runs after the directory change, so the preference file is created in the
            // temp folder.
            ModConfig.Initialize();
            NPCManager.NPCRegistry.Clear();
            Fresh();
        }

        public void Dispose()
        {
            Fresh();
            foreach (var go in _made) if (go != null) UnityEngine.Object.DestroyImmediate(go);
            NPCManager.NPCRegistry.Clear(); NPCManager.NPCRegistry.AddRange(_registry);
            MelonEnvironment.UserDataDirectory = _userData;
            CultureInfo.CurrentCulture = _culture;
        }

        private static void Fresh()
        {
            // ZahirIsYours is cleared separately from Reset here and in the snapshot test.
            PsychoState.Reset(); PsychoState.ZahirIsYours = false;
            KillRegistry.ClearAll(); CurfewNews.ClearNotice(); SandboxMode.Reset();
            // Clears GroundGraffiti's private pending-restore list so no parse from an earlier
            // test carries over.
            Set(typeof(GroundGraffiti), "_pendingRestore", null);
            ModConfig.SetQuestKillMode(true); ModConfig.SetCompanionMode(false); ModConfig.SetReopenBottle(false);
            // Sets the private audio entry straight to Full, the mode the tests expect by default.
            Entry<string>("_zahirAudio").Value = "Full";
        }

        /// <summary>
        /// Reads a private static field. A wrong name makes GetField return null, and the call then
        /// throws NullReferenceException.
        /// </summary>
        private static object Field(Type t, string name) => t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        private static void Set(Type t, string name, object v) => t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);
        /// <summary>
        /// Casts the private ModConfig field to its MelonPreferences entry so a test can set the
        /// raw string value.
        /// </summary>
        private static MelonLoader.MelonPreferences_Entry<T> Entry<T>(string name) => (MelonLoader.MelonPreferences_Entry<T>)Field(typeof(ModConfig), name);

        private NPC Npc(string id)
        {
            // A bare NPC that has only its ID set and is never added to the registry.
            var go = new GameObject(id); _made.Add(go);
            var npc = go.AddComponent<NPC>(); npc.ID = id;
            return npc;
        }

        /// <summary>
        /// Unloads the saveables, injects the snapshot into the private _data field and invokes the
        /// private OnLoaded, so the load path runs without any save file.
        /// </summary>
        private static void Load(PsychopathSnapshot d)
        {
            S1API.Saveables.Saveable.Unload();
            var save = new PSYCHOPATHSaveData();
            typeof(PSYCHOPATHSaveData).GetField("_data", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(save, d);
            typeof(PSYCHOPATHSaveData).GetMethod("OnLoaded", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(save, null);
        }

        [Fact]
        public void KillRegistryPacksInvariantKeepsOneEntryPerIdAndDropsBadRows()
        {
            // German culture writes decimals with a comma, yet the packed text below uses a point,
            // so packing ignores the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            NPC a = Npc("a_b"), c = Npc("c_d");
            KillRegistry.RecordDead(a, new Vector3(9f, 9f, 9f));
            // A second death for the same id replaces the first position; (9, 9, 9) does not
            // survive.
            KillRegistry.RecordDead(a, new Vector3(1.5f, 0f, -2.25f));
            KillRegistry.RecordDead(c, new Vector3(3f, 4f, 5f));
            // Format: id|x|y|z per entry, entries joined by ';'.
            Assert.Equal("a_b|1.5|0|-2.25;c_d|3|4|5", KillRegistry.PackDead());
            // Missing supersedes dead; a later death leaves the missing entry in place.
            KillRegistry.RecordMissing(c, new Vector3(7f, 0f, 7f));
            KillRegistry.RecordDead(c, new Vector3(8f, 0f, 8f));
            Assert.Equal("a_b|1.5|0|-2.25;c_d|8|0|8", KillRegistry.PackDead());
            Assert.Equal("c_d|7|0|7", KillRegistry.PackMissing());
            // IsContractDead holds for an NPC with a record and fails for an NPC that has none.
            Assert.True(KillRegistry.IsContractDead(c));
            Assert.False(KillRegistry.IsContractDead(Npc("e_f")));
            // Of the six rows only "ok" survives. The others have three fields, an empty id, a
            // comma decimal, no content or a non-number. "1E2" parses as 100. The null missing
            // list leaves nothing missing.
            KillRegistry.LoadPacked("x|1|2;|1|2|3;y|1,5|2|3;ok|-0.5|0|1E2;;z|a|0|0", null);
            Assert.Equal("ok|-0.5|0|100", KillRegistry.PackDead());
            Assert.Equal("", KillRegistry.PackMissing());
        }

        [Fact]
        public void GroundGraffitiParsesEntriesAndStrokesDroppingBadRows()
        {
            // Entries are split on '|', and the position from the strokes on '#'. Strokes split on
            // ';' and need six integers, so "bad" and the five-value stroke are dropped. The "x"
            // position and the empty entry drop whole entries. "3,4,5" and "7,8,9#" survive with
            // no strokes.
            GroundGraffiti.QueueRestore("1.5,0,-2#10,20,30,40,0,4;bad;1,2,3,4,5|x,0,0#1,1,1,1,1,1|3,4,5||7,8,9#");
            var list = ((System.Collections.IEnumerable)Field(typeof(GroundGraffiti), "_pendingRestore")).Cast<object>().ToList();
            Vector3 Pos(object e) => (Vector3)e.GetType().GetField("Pos").GetValue(e);
            List<int[]> Strokes(object e) => (List<int[]>)e.GetType().GetField("Strokes").GetValue(e);
            Assert.Equal(3, list.Count);
            Assert.Equal(new Vector3(1.5f, 0f, -2f), Pos(list[0]));
            Assert.Equal(new[] { 10, 20, 30, 40, 0, 4 }, Assert.Single(Strokes(list[0])));
            Assert.Equal(new Vector3(3f, 4f, 5f), Pos(list[1]));
            Assert.Empty(Strokes(list[1]));
            Assert.Equal(new Vector3(7f, 8f, 9f), Pos(list[2]));
        }

        [Fact]
        public void SnapshotRoundTripsThroughJson()
        {
            PsychoState.Phase = PsychoPhase.AwaitRitualSpray; PsychoState.KillCount = 3; PsychoState.CurrentKill = KillType.Hide;
            PsychoState.CurrentTargetName = "Kim Webb"; PsychoState.InstructionText = "Kill her."; PsychoState.MarkedPos = new Vector3(1.25f, 1f, -3f);
            PsychoState.HidePos = new Vector3(4f, 0f, 5f); PsychoState.PlayedOnce = "a|b"; PsychoState.KillBag = "3,2";
            PsychoState.HideAfter = true; PsychoState.ZahirIsYours = true; PsychoState.WinDay = 6; PsychoState.NagStage = 2;
            var s = new PsychopathSnapshot();
            PsychoState.CaptureToSnapshot(s);
            string json = JsonConvert.SerializeObject(s);
            // Both are cleared, so every value checked below must come from the JSON.
            PsychoState.Reset(); PsychoState.ZahirIsYours = false;
            PsychoState.ApplyFromSnapshot(JsonConvert.DeserializeObject<PsychopathSnapshot>(json));
            Assert.Equal(PsychoPhase.AwaitRitualSpray, PsychoState.Phase);
            Assert.Equal(3, PsychoState.KillCount);
            Assert.Equal(KillType.Hide, PsychoState.CurrentKill);
            Assert.Equal("Kim Webb", PsychoState.CurrentTargetName);
            Assert.Equal("Kill her.", PsychoState.InstructionText);
            Assert.Equal(new Vector3(1.25f, 1f, -3f), PsychoState.MarkedPos);
            Assert.Equal(new Vector3(4f, 0f, 5f), PsychoState.HidePos);
            Assert.Equal("a|b", PsychoState.PlayedOnce);
            Assert.Equal("3,2", PsychoState.KillBag);
            Assert.True(PsychoState.HideAfter && PsychoState.ZahirIsYours);
            Assert.Equal(6, PsychoState.WinDay);
            Assert.Equal(2, PsychoState.NagStage);
        }

        /// <summary>
        /// Rows pin the order in which load chooses the toggles. Example: with no marker and
        /// ZahirIsYours true, the result is QuestKillMode false and CompanionMode true, whatever
        /// the snapshot holds.
        /// </summary>
        [Theory]
        [InlineData(true, false, true, true, false, true)]   // the marker wins over ZahirIsYours
        [InlineData(true, true, false, false, true, false)]
        [InlineData(false, false, false, true, false, true)] // no marker: from ZahirIsYours
        [InlineData(false, true, true, false, true, false)]  // no marker, no ZahirIsYours: the defaults
        public void LoadTakesTheTogglesFromTheMarkerThenZahirIsYoursThenDefaults(bool marker, bool quest, bool companion, bool yours, bool wantQuest, bool wantCompanion)
        {
            // ReopenBottle starts on, so the load must turn it off in every row.
            ModConfig.SetReopenBottle(true);
            Load(new PsychopathSnapshot { HasModeToggles = marker, QuestKillModeCfg = quest, CompanionModeCfg = companion, ZahirIsYours = yours, Phase = 4 });
            Assert.Equal(wantQuest, ModConfig.QuestKillMode);
            Assert.Equal(wantCompanion, ModConfig.CompanionMode);
            Assert.False(ModConfig.ReopenBottle);
            // The chosen toggles are saved to the preference file, written in lower case.
            string cfg = File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"));
            Assert.Contains("QuestKillMode = " + wantQuest.ToString().ToLowerInvariant(), cfg);
            Assert.Contains("CompanionMode = " + wantCompanion.ToString().ToLowerInvariant(), cfg);
        }

        [Fact]
        public void LoadRestoresARecordedFirstVictimAndFinishesAPendingReset()
        {
            // The first order's body awaits its circle: KillCount is still 0, the victim is recorded.
            Load(new PsychopathSnapshot { Phase = (int)PsychoPhase.AwaitRitualSpray, KillCount = 0, DeadNpcs = "kim_webb|-20|1|20", TargetName = "Kim Webb" });
            Assert.Equal(PsychoPhase.AwaitRitualSpray, PsychoState.Phase);
            Assert.True((bool)Field(typeof(KillRegistry), "_restorePending"));
            Assert.False((bool)Field(typeof(KillRegistry), "_reviveMode"));
            Assert.Equal("kim_webb|-20|1|20", KillRegistry.PackDead());
            // After a win: the reset finishes on load, the victims queued for revival.
            Load(new PsychopathSnapshot { Phase = 4, KillCount = 34, ResetPending = true, ZahirIsYours = true, WinDay = 3,
                DeadNpcs = "kim_webb|-20|1|20", MissingSigns = "Kim Webb|D", HasModeToggles = true, CompanionModeCfg = true });
            Assert.Equal(PsychoPhase.Dormant, PsychoState.Phase);
            Assert.Equal(0, PsychoState.KillCount);
            Assert.False(PsychoState.ResetPending);
            Assert.Equal(-1, PsychoState.WinDay);
            Assert.True((bool)Field(typeof(KillRegistry), "_reviveMode"));
            Assert.Equal("", CurfewNews.PackNotice());
            Assert.True(ModConfig.CompanionMode);
        }

        [Theory]
        [InlineData("Off", "Off")]
        [InlineData("  AUS ", "Off")]
        [InlineData("partial", "Partial")]
        [InlineData("Teil", "Partial")]
        [InlineData(" FULL", "Full")]
        [InlineData("voll", "Full")]
        [InlineData("", "Full")]
        [InlineData("loud", "Full")]
        public void ZahirAudioParsesCaseSpacesAndBothSpellings(string raw, string want)
        {
            // The warned flag is reset so each row sees whether its own value warns.
            Set(typeof(ModConfig), "_audioWarned", false);
            Entry<string>("_zahirAudio").Value = raw;
            Assert.Equal(want, ModConfig.ZahirAudio.ToString());
            // Only the unknown "loud" warns. An empty value falls back to Full silently, and the
            // English and German words with any case or spacing parse quietly.
            Assert.Equal(raw == "loud", (bool)Field(typeof(ModConfig), "_audioWarned"));
        }

        [Fact]
        public void SandboxModeResolvesRisingEdgesAndGivesCompanionBackWhenZahirIsYours()
        {
            // The baseline pass takes the file's values as they are, so later passes can tell
            // which toggle was just turned on.
            SandboxMode.Tick(0.1f);                              // the baseline pass adopts the file
            // Turning Companion on turns the contract off.
            ModConfig.SetCompanionMode(true); SandboxMode.Tick(0.1f);
            Assert.False(ModConfig.QuestKillMode); Assert.True(ModConfig.CompanionMode);
            // Turning the contract back on turns Companion off.
            ModConfig.SetQuestKillMode(true); SandboxMode.Tick(0.1f);
            Assert.True(ModConfig.QuestKillMode); Assert.False(ModConfig.CompanionMode);
            // Both on with no edge since the last pass: Companion goes.
            ModConfig.SetCompanionMode(true); SandboxMode.Reset(); SandboxMode.Tick(0.1f); SandboxMode.Tick(0.1f);
            Assert.True(ModConfig.QuestKillMode); Assert.False(ModConfig.CompanionMode);
            // Both off while Zahir is yours: Companion comes back.
            PsychoState.ZahirIsYours = true;
            ModConfig.SetQuestKillMode(false); SandboxMode.Tick(0.1f);
            Assert.False(ModConfig.QuestKillMode); Assert.True(ModConfig.CompanionMode);
            // With the contract off and Zahir yours, Companion switched off by hand comes back on
            // the next pass.
            ModConfig.SetCompanionMode(false); SandboxMode.Tick(0.1f);
            Assert.True(ModConfig.CompanionMode);
        }
    }
}
