/*
 * Tests the mod's game patches in two ways. PatchTests runs scripted command lists against a
 * started host through HostRun and checks the printed event log. PatchRuleTests calls the rules
 * directly in-process and applies only the Harmony patch classes each test names. PatchRuleTests
 * captures the live globals (NPC registry, network manager, map, compass and curfew singletons) in
 * field initializers, clears them in the constructor, and puts them back in Dispose after
 * unpatching, so tests in the "InProcess" collection start from the same state. Every GameObject a
 * rule test creates goes into one list and is destroyed at the end.
 */
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.UI.Phone.Map;
using PSYCHOPATH;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The mod's patches on the game, the map cloak and the message cleanup through a started host.</summary>
    public class PatchTests
    {
        // --seed 1 (wine or whiskey): the first order is Anna Chesterfield (id anna_chesterfield, at (-100, 0, -60)),
        // a hide-the-body kill whose dark hide spot is at (-77.9, 47.8).
        private const int Seed = 1;
        /// <summary>
        /// Command fragment that taps the wine button, opens the bottle and waits four seconds for
        /// the first order to start.
        /// </summary>
        private static readonly string[] Open = { "wait 2", "tap The wine (easy path)", "interact Open the bottle", "wait 4" };
        /// <summary>
        /// Command fragment that talks to Zahir for the order, walks to the seed-1 victim and
        /// attacks; the three-second wait gives the death time to register before later commands
        /// run.
        /// </summary>
        private static readonly string[] Kill = { "interact Talk to Zahir", "wait 1", "goto anna_chesterfield", "attack anna_chesterfield", "wait 3" };

        /// <summary>
        /// Flattens fragments in argument order, so Cmds(Open, Kill, extra) runs them back to back
        /// as one script.
        /// </summary>
        private static string[] Cmds(params string[][] parts) => parts.SelectMany(p => p).ToArray();

        [Fact]
        public void ZahirTakesNoDamageAndHisVoiceLinesAreSilent()
        {
            // Zahir is attacked and then turned hostile along with another NPC. The log must show
            // him fighting the player but never dying. Only the other NPC's voice line may appear,
            // so the damage guard leaves combat running and the voice filter works per NPC id.
            string o = new HostRun().Run(Seed, Cmds(Open, new[] { "attack PSYCHOPATH_zahir", "hostile PSYCHOPATH_zahir", "hostile tom_reed", "wait 1", "npcs zahir" }));
            Assert.DoesNotContain("DEAD PSYCHOPATH_zahir", o);
            // The position inside the parentheses is left open because Zahir moves during the run;
            // only "alive visible" matters.
            Assert.Matches(@"PSYCHOPATH_zahir ""Zahir"" \([^)]*\) alive visible", o);
            Assert.Contains("COMBAT PSYCHOPATH_zahir -> Player", o);
            Assert.Contains("VO tom_reed Angry", o);
            Assert.DoesNotContain("VO PSYCHOPATH_zahir", o);
        }

        [Fact]
        public void ZahirStaysOutOfTheNpcRegistry()
        {
            // The two listings come ten seconds apart. Each prints Zahir with "(not in registry)",
            // so exactly two such lines, both his, show he stays out at both times and no other
            // NPC is missing.
            string o = new HostRun().Run(Seed, "wait 2", "npcs", "wait 12", "npcs zahir");
            var unregistered = HostRun.Lines(o).Where(l => l.EndsWith("(not in registry)")).ToArray();
            Assert.Equal(2, unregistered.Length);
            Assert.All(unregistered, l => Assert.StartsWith("PSYCHOPATH_zahir ", l));
        }

        [Fact]
        public void AContractBodyStaysDownOnSleepWhileAnotherKillIsTakenAndRevived()
        {
            // After the contract kill a second, non-contract NPC is killed, and "sleep" triggers
            // the nightly revive. Only the second body comes back; the contract body stays dead at
            // its original spot.
            string o = new HostRun().Run(Seed, Cmds(Open, Kill, new[] { "goto tom_reed", "attack tom_reed", "wait 1", "sleep", "wait 1", "npcs anna", "npcs tom" }));
            Assert.Contains("DEAD anna_chesterfield", o);
            Assert.Contains("REVIVED tom_reed", o);
            Assert.DoesNotContain("REVIVED anna_chesterfield", o);
            Assert.Contains("anna_chesterfield \"Anna Chesterfield\" (-100.0, 0.0, -60.0) dead visible", o);
            Assert.Contains("tom_reed \"Tom Reed\" (60.0, 0.0, -40.0) alive visible", o);
        }

        [Fact]
        public void AKillOrderPlaysToItsEndWithoutACompassException()
        {
            // Dragging the body to the seed's dark hide spot completes the hide step, and the
            // five-second wait lets the next order begin. No line may contain EXCEPTION, so the
            // compass guards keep the quest change from throwing.
            string o = new HostRun().Run(Seed, Cmds(Open, Kill, new[] { "drag anna_chesterfield -77.9 47.8", "wait 5", "quests" }));
            Assert.Contains("QUEST done Hide the body", o);
            Assert.Equal(2, HostRun.Lines(o).Count(l => l.EndsWith("QUEST created The Contract")));
            Assert.DoesNotContain("EXCEPTION", o);
        }

        [Fact]
        public void TheContactsAppListsCustomNpcTypesOnTheHostOnly()
        {
            // The same query runs as host and as a --client process; only the host lists the
            // custom ZahirNPC type.
            Assert.Contains("contacts app: lists custom NPC types (ZahirNPC)", new HostRun().Run(Seed, "contacts"));
            Assert.Contains("contacts app: vanilla contacts only", new HostRun().RunArgs(new[] { "--seed", "1", "--client" }, "wait 2", "contacts"));
        }

        [Fact]
        public void ModMessagesVanishFromEveryConversationAndOthersStay()
        {
            // Sends one mod message and one ordinary message to one NPC, and one mod message to
            // another NPC. The 40-second wait lets the cleanup run before the phone lists the
            // conversations.
            string o = new HostRun().Run(Seed, "sms mick \"I am Zahir, hear me\"", "sms mick See you at the shop", "sms tom_reed Mortals never learn, says Tom",
                "wait 40", "phone", "phone tom_reed");
            // The mod message still shows as an incoming SMS; only its stored copy is removed
            // afterwards.
            Assert.Contains("SMS Mick Lubbin: I am Zahir, hear me", o);
            // Two messages remain for this contact: the one it already held (the opening
            // conversation in a fresh game has 1 message) plus "See you at the shop".
            Assert.Contains("conversation Mick Lubbin (2 messages)", o);
            Assert.Contains("  Mick Lubbin: See you at the shop", o);
            Assert.DoesNotContain("  Mick Lubbin: I am Zahir", o);
            // This contact's only message held a snippet, so the conversation ends up empty.
            Assert.Contains("conversation Tom Reed (0 messages)", o);
        }
    }

    /// <summary>The rules under the patch jobs; each test applies only the patches it needs.</summary>
    [Collection("InProcess")]
    public class PatchRuleTests : IDisposable
    {
        /// <summary>
        /// A private Harmony id, so UnpatchAll in Dispose removes only the patches this class
        /// applied.
        /// </summary>
        private const string Id = "tests.patch-rules";
        private readonly Harmony _harmony = new Harmony(Id);
        /// <summary>
        /// Field initializers run before the constructor body, so these copies hold the live state
        /// before it is cleared.
        /// </summary>
        private readonly List<NPC> _registry = NPCManager.NPCRegistry.ToList();
        private readonly Il2CppFishNet.Managing.NetworkManager _net = InstanceFinder.NetworkManager;
        private readonly MapApp _map = PlayerSingleton<MapApp>.Instance;
        private readonly CompassManager _compass = Singleton<CompassManager>.Instance;
        private readonly CurfewManager _curfew = NetworkSingleton<CurfewManager>.Instance;
        /// <summary>
        /// Every GameObject a test creates, destroyed in Dispose whether or not the test passes.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        public PatchRuleTests()
        {
            // Clearing the registry means Zahir lookups and cloak sweeps see only the NPCs a test
            // makes itself.
            NPCManager.NPCRegistry.Clear();
            InstanceFinder.NetworkManager = null;
            Reset();
        }

        public void Dispose()
        {
            // Patches come off first, so the reset and cleanup below run on unpatched game methods
            // and the next test starts unpatched.
            _harmony.UnpatchAll(Id);
            Reset();
            foreach (var go in _made) if (go != null) UnityEngine.Object.DestroyImmediate(go);
            // The registry list is refilled in place rather than replaced, so code holding the
            // list still sees the restored NPCs.
            NPCManager.NPCRegistry.Clear(); NPCManager.NPCRegistry.AddRange(_registry);
            InstanceFinder.NetworkManager = _net;
            PlayerSingleton<MapApp>.Instance = _map; Singleton<CompassManager>.Instance = _compass; NetworkSingleton<CurfewManager>.Instance = _curfew;
        }

        /// <summary>
        /// Clears the mod's static state: kill records, curfew notice, cached Zahir lookups and
        /// message cleanup. It runs on entry and on exit.
        /// </summary>
        private static void Reset()
        {
            PsychoState.Reset(); ZahirNPC.ResetCaches(); KillRegistry.ClearAll();
            CurfewNews.ClearNotice(); CurfewNews.Reset(); MessageCleanup.Reset();
        }

        /// <summary>
        /// CreateClassProcessor reads each class's Harmony attributes to find its target, and
        /// records the patch under this class's id.
        /// </summary>
        private void Patch(params Type[] classes) { foreach (var t in classes) _harmony.CreateClassProcessor(t).Patch(); }

        /// <summary>
        /// Makes a tracked NPC at the origin and removes its conversation from MSGConversation.All,
        /// so the shared list holds only what it held before.
        /// </summary>
        private NPC Npc(string id, string first, string last)
        {
            var n = NPCFactory.Create<NPC>(id, first, last, Vector3.zero);
            _made.Add(n.gameObject);
            MSGConversation.All.Remove(n.MSGConversation);
            return n;
        }

        /// <summary>
        /// Adds a component of type T to a new tracked GameObject and returns it.
        /// </summary>
        private T Make<T>(string name) where T : Component { var go = new GameObject(name); _made.Add(go); return go.AddComponent<T>(); }

        [Fact]
        public void ZahirIsKnownByIdPointerOrNameAndHisHealthIsGuarded()
        {
            // A first name that differs from Zahir's does not matter: the NPC id alone identifies
            // him.
            var byId = Npc(ZahirNPC.NpcId, "Someone", "");
            var body = Npc("cast_member", "Cast", "Member");
            // " zahir" has a leading space and lower case, yet IsZahir accepts it, so the name
            // check trims and ignores case.
            var byName = Npc("zahir_clone", " zahir", "the Eternal");
            var tom = Npc("tom_reed", "Tom", "Reed");
            Assert.True(ZahirNPC.IsZahir(byId));
            Assert.False(ZahirNPC.IsZahir(body));
            // The registered body is gone; the cloaked map body is resolved instead, known by its pointer.
            NPCManager.NPCRegistry.Remove(byId);
            // Once the registered Zahir is destroyed, Apply marks a plain cast member as his map
            // body, and IsZahir then matches that object.
            UnityEngine.Object.DestroyImmediate(byId.gameObject);
            ZahirMapCloak.Apply(body);
            Assert.True(ZahirNPC.IsZahir(body));
            Assert.True(ZahirNPC.IsZahir(byName));
            Assert.False(ZahirNPC.IsZahir(tom));
            // A null NPC gives false rather than throwing.
            Assert.False(ZahirNPC.IsZahir(null));

            // All three health entry points are guarded; guarding only one would let knockout or
            // death through.
            Patch(typeof(ZahirTakeDamageGuard), typeof(ZahirDieGuard), typeof(ZahirKnockOutGuard));
            foreach (var z in new[] { body, byName })
            {
                z.Health.TakeDamage(30f, false);
                z.Health.KnockOut();
                z.Health.Die();
                // Damage, knockout and death all bounce off: health stays at its full 100 and
                // neither flag is set.
                Assert.Equal(100f, z.Health.Health);
                Assert.False(z.Health.IsKnockedOut);
                Assert.False(z.Health.IsDead);
            }
            tom.Health.TakeDamage(30f, false);
            // An ordinary NPC takes the 30 damage normally: 100 - 30 = 70.
            Assert.Equal(70f, tom.Health.Health);
            tom.Health.KnockOut();
            Assert.True(tom.Health.IsKnockedOut);
        }

        [Fact]
        public void TheCloakSweepsMarkersNamedAfterZahirAndTheResetReRegistersHim()
        {
            var map = Make<MapApp>("MapApp");
            var zahir = Npc(ZahirNPC.NpcId, "Zahir", "");
            Npc("tom_reed", "Tom", "Reed");
            Transform container = map.PoIContainer;
            Transform[] children() => Enumerable.Range(0, container.childCount).Select(container.GetChild).ToArray();
            // Sorted with ordinal comparison, so the order does not depend on the child order and
            // upper case sorts before lower case ("Zahir_arrow" before "map_Tom Reed").
            string[] Markers() => children().Select(c => c.name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            void AddMarker(string name) => new GameObject(name, typeof(RectTransform)).transform.SetParent(container, false);
            Assert.Equal(new[] { "Tom Reed", "Zahir" }, Markers());

            // Reset first, so the tick below starts a fresh search for Zahir.
            ZahirMapCloak.Reset();
            ZahirMapCloak.Tick(1f);   // finds him, takes him out of the registry and strips his own marker
            Assert.DoesNotContain(zahir, NPCManager.NPCRegistry);
            Assert.Equal(new[] { "Tom Reed" }, Markers());

            // Of these names, only "Zahir" and "poi_Zahir" are removed. "Zahir_arrow", "poiZahir"
            // and "map_Tom Reed" stay, so the sweep removes names equal to "Zahir" or ending in
            // "_Zahir".
            foreach (var n in new[] { "Zahir", "poi_Zahir", "Zahir_arrow", "poiZahir", "map_Tom Reed" }) AddMarker(n);
            ZahirMapCloak.Tick(1f);
            Assert.Equal(new[] { "Tom Reed", "Zahir_arrow", "map_Tom Reed", "poiZahir" }, Markers());

            // A marker swapped in without changing the child count goes by the full rescan within 10 ticks.
            UnityEngine.Object.DestroyImmediate(children().First(c => c.name == "poiZahir").gameObject);
            AddMarker("mapmod_Zahir");
            // The loop stops as soon as the marker is gone, so the next assertion passes only if
            // removal happened within ten ticks.
            for (int i = 0; i < 10 && Markers().Contains("mapmod_Zahir"); i++) ZahirMapCloak.Tick(1f);
            Assert.Equal(new[] { "Tom Reed", "Zahir_arrow", "map_Tom Reed" }, Markers());

            ZahirMapCloak.Reset();
            // Reset puts Zahir back in the registry exactly once, with no duplicate entry.
            Assert.Single(NPCManager.NPCRegistry, n => n == zahir);
        }

        [Fact]
        public void VanillaDeadBodyWorkRunsExceptForContractDeadWhileNoResetIsPending()
        {
            var anna = Npc("anna_chesterfield", "Anna", "Chesterfield");
            var jo = Npc("joyce_pike", "Joyce", "Pike");
            var tom = Npc("tom_reed", "Tom", "Reed");
            // One NPC is recorded dead and one missing; the third has no record.
            KillRegistry.RecordDead(anna, anna.transform.position);
            KillRegistry.RecordMissing(jo, jo.transform.position);
            // For a recorded dead or missing NPC, RunVanilla is false, so the game's own dead-body
            // work is skipped and the body stays down.
            Assert.False(KeepBodiesDown.RunVanilla(anna.Behaviour.DeadBehaviour));
            Assert.False(KeepBodiesDown.RunVanilla(jo.Behaviour.DeadBehaviour));
            Assert.True(KeepBodiesDown.RunVanilla(tom.Behaviour.DeadBehaviour));
            // While a reset is pending, every body goes back to the game's own handling, recorded
            // or not.
            PsychoState.ResetPending = true;
            Assert.True(KeepBodiesDown.RunVanilla(anna.Behaviour.DeadBehaviour));
            Assert.True(KeepBodiesDown.RunVanilla(jo.Behaviour.DeadBehaviour));
        }

        [Fact]
        public void TheCompassSkipsMissingTargetsAndPrunesElementsWhoseTargetOrRectIsGone()
        {
            var cm = Make<CompassManager>("Compass");
            GameObject Go(string name) { var go = new GameObject(name, typeof(RectTransform)); _made.Add(go); return go; }
            RectTransform Rect() => (RectTransform)Go("rect").transform;
            Transform Target() => Go("target").transform;
            var live = cm.AddElement(Target(), Rect(), true);
            var lostTarget = cm.AddElement(Target(), Rect(), true);
            var lostRect = cm.AddElement(Target(), Rect(), true);
            UnityEngine.Object.DestroyImmediate(lostTarget.TargetTransform.gameObject);
            UnityEngine.Object.DestroyImmediate(lostRect.Rect.gameObject);
            // A null entry sits alongside the destroyed target and the destroyed rect.
            cm.elements.Add(null);
            Assert.Throws<NullReferenceException>(() => cm.UpdateElements());   // the game's own loop

            Patch(typeof(Compass_AddElement_Guard), typeof(Compass_UpdateElements_Prune));
            // One patched update drops the null entry, the entry with the lost target and the
            // entry with the lost rect, and keeps the live element.
            cm.UpdateElements();
            Assert.Equal(new[] { live }, cm.elements.ToArray());
            var gone = Target();
            UnityEngine.Object.DestroyImmediate(gone.gameObject);
            // With the guard, a null or destroyed target returns null and adds nothing; the single
            // live element remains.
            Assert.Null(cm.AddElement(null, Rect(), true));
            Assert.Null(cm.AddElement(gone, Rect(), true));
            Assert.Single(cm.elements);
            // A valid target is still added normally, bringing the count to 2.
            Assert.NotNull(cm.AddElement(Target(), Rect(), true));
            Assert.Equal(2, cm.elements.Count);
        }

        private static void ForeignPrefix() { }
        private static void ForeignPostfix() { }
        private static IEnumerable<CodeInstruction> ForeignTranspiler(IEnumerable<CodeInstruction> code) => code;
        private static Exception ForeignFinalizer(Exception __exception) => __exception;

        [Theory]
        [InlineData(null, null, false)]
        [InlineData("SetText", "Prefix", true)]
        [InlineData("SetText", "Postfix", true)]
        [InlineData("OnUncappedMinPass", "Transpiler", true)]
        [InlineData("OnUncappedMinPass", "Finalizer", false)]
        public void AForeignCurfewPatchMakesOnUpdateReassertTheNoticeToo(string method, string kind, bool foreign)
        {
            // A null method means no foreign patch at all; that row expects ForeignPatchesActive
            // to be false.
            if (method != null)
            {
                var fix = new HarmonyMethod(AccessTools.Method(typeof(PatchRuleTests), "Foreign" + kind));
                // Applies the chosen method in only the matching slot, on VMSBoard.SetText or on
                // the named CurfewManager method.
                _harmony.Patch(AccessTools.Method(method == "SetText" ? typeof(VMSBoard) : typeof(CurfewManager), method),
                    kind == "Prefix" ? fix : null, kind == "Postfix" ? fix : null, kind == "Transpiler" ? fix : null, kind == "Finalizer" ? fix : null);
            }
            // Reset rescans the targets. Per the data, a prefix, postfix or transpiler counts as
            // foreign, while a finalizer does not.
            CurfewModCompat.Reset();
            Assert.Equal(foreign, CurfewModCompat.ForeignPatchesActive);

            // A news notice goes up (CurfewNews.Tick, from OnLateUpdate), then something else writes the boards.
            var curfew = Make<CurfewManager>("Curfew");
            curfew.VMSBoards = new[] { Make<VMSBoard>("VMSBoard1"), Make<VMSBoard>("VMSBoard2") };
            CurfewNews.LoadNotice("Kim Webb|D");
            // The first Tick puts the notice on the boards. Then SetText overwrites both with the
            // curfew text, as another writer would.
            CurfewNews.Tick();
            foreach (var b in curfew.VMSBoards) b.SetText("CURFEW\n9PM - 5AM");
            CurfewNews.ReassertEarly();   // from OnUpdate
            // The early reassert from OnUpdate restores the notice only when foreign patches are
            // active. With foreign false, the boards still read "CURFEW\n9PM - 5AM" here.
            Assert.All(curfew.VMSBoards, b => Assert.Equal(foreign ? "<b>NEWS FLASH</b>\nKIM WEBB\nFOUND DEAD" : "CURFEW\n9PM - 5AM", b.Label.text));
            CurfewNews.Tick();
            // The Tick from OnLateUpdate restores the notice in every case, so the early pass only
            // narrows the window in which another mod's text shows.
            Assert.All(curfew.VMSBoards, b => Assert.Equal("<b>NEWS FLASH</b>\nKIM WEBB\nFOUND DEAD", b.Label.text));
        }

        [Fact]
        public void TheCleanupRemovesMessagesHoldingASnippetInAnyCase()
        {
            var npcs = Enumerable.Range(0, 10).Select(i => Npc("npc_" + i, "Npc", i.ToString())).ToArray();
            // Each removed text contains a full snippet in some letter case, such as "i am ZAHIR".
            var removed = new[] { "I am Zahir, hear me", "i am ZAHIR", "Kim Webb must die.", "Now mark it.", "Mortals never learn...", "That is not the mark" };
            // The kept near misses, such as the line without its trailing period, a bare "Zahir",
            // "Now hide" and an empty text, show that matching needs a whole snippet, not a
            // keyword.
            var kept = new[] { "Kim Webb must die", "See you at the shop", "Zahir", "Now hide", "" };
            foreach (var t in removed.Concat(kept)) npcs[9].MSGConversation.messageHistory.Add(new Message(t, Message.ESenderType.Other));
            // A message the player sent holding a snippet goes too, so the sender type does not
            // protect a message.
            npcs[0].MSGConversation.messageHistory.Add(new Message("Now hide it", Message.ESenderType.Player));
            // A single pass cleans both conversations, including the tenth NPC's.
            MessageCleanup.PurgeTick(3f);
            // The kept messages remain in their original order, the empty one included.
            Assert.Equal(kept, npcs[9].MSGConversation.messageHistory.Select(m => m.text));
            Assert.Empty(npcs[0].MSGConversation.messageHistory);
        }
    }
}
