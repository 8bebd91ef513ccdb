/*
 * Runs the mod end to end through HostRun with scripted commands, and unit-tests its drag, curse
 * and search rules directly. In the first class, each test replays a seeded session from the text
 * commands that Order builds. It then checks the output's event lines, each stamped "[seconds]",
 * for banners, quests, spawns and positions. The second class calls BodyDragManager, HideZone,
 * TortureMechanic, BrandItem and HardcoreRules in-process, reaching private statics by reflection.
 * Because those are shared statics, each test gets a constructor that clears them and a Dispose
 * that puts back the navmesh areas, NPC registry, local player and singletons it found.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using PSYCHOPATH;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Tests
{
    /// <summary>Issue 6 through a started host: hide and altar drags, the curse minigame, hardcore body searches.</summary>
    public class DragTortureTests
    {
        /// <summary>
        /// Builds the script that every seeded run shares: open the phone, tap the chosen path
        /// button, open the bottle, wait 6 s, then talk to Zahir so the first order is revealed.
        /// The commands in more run after that, in the order given.
        /// </summary>
        private static string[] Order(string path, params string[] more) =>
            new[] { "wait 2", "phone", "tap " + path, "interact Open the bottle", "wait 6", "interact Talk to Zahir", "wait 1" }.Concat(more).ToArray();
        /// <summary>
        /// These are the exact button labels on the phone; the whiskey path is the one the hardcore
        /// search test expects to arrest an armed player.
        /// </summary>
        private const string Wine = "The wine (easy path)", Whiskey = "The whiskey (hard path)";

        /// <summary>Game time of the last event line with this text.</summary>
        private static float At(string output, string evt)
        {
            // Takes the last match, so a repeated event yields its latest time, to two decimals.
            // For example, "[12.34] BANNER x" gives 12.34.
            var m = Regex.Matches(output, @"\[(\d+\.\d\d)\] " + Regex.Escape(evt)).LastOrDefault();
            Assert.True(m != null, "no event: " + evt);
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // Seed 1: first order Anna Chesterfield, a hide kill. Seed 7: first order Kim Webb, an altar kill.
        [Theory]
        [InlineData(1, "anna_chesterfield", true)]
        [InlineData(7, "kim_webb", false)]
        public void HideAndAltarDragEndInTheZone(int seed, string id, bool hide)
        {
            // The quest entry text differs by kill type, but both kinds are expected to spawn
            // PSYCHOPATH_HideZone and to say "drag them".
            string entry = hide ? "Hide the body — drag it, unseen, into the DARK spot so it vanishes."
                                : "Drag the body, unseen, to Zahir's GREEN mark — leave it there.";
            // This first run only reads where the marker and the body lie. The same seed replays
            // the same session, so the second run can drag the body to these coordinates.
            string first = new HostRun().Run(seed, Order(Wine, "attack " + id, "wait 1", "quests", "npcs " + id));
            Assert.Contains("QUEST entry " + entry, first);
            Assert.Contains("VOICE drag them", first);
            Assert.Contains("SPAWN PSYCHOPATH_HideZone", first);
            // Takes x and z from the marker's "(x, y, z)" and skips y. The body regex below does
            // the same, so the distance is measured on the ground plane.
            var mk = Regex.Match(first, "entry \"" + Regex.Escape(entry) + @""" Active marker \((-?[\d.]+), [-\d.]+, (-?[\d.]+)\) shown");
            var body = Regex.Match(first, id + @" ""[^""]+"" \((-?[\d.]+), [-\d.]+, (-?[\d.]+)\) dead");
            Assert.True(mk.Success && body.Success, first);
            float F(Match m, int g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
            // The marker is expected to lie between 105 and 111 m from the body.
            float dist = new Vector2(F(mk, 1) - F(body, 1), F(mk, 2) - F(body, 2)).magnitude;
            Assert.InRange(dist, 105f, 111f);

            // Drags the body onto the marker read from the first run, then waits 15 s so the
            // boards show the news about the victim.
            string run = new HostRun().Run(seed, Order(Wine, "attack " + id, "wait 1",
                "drag " + id + " " + mk.Groups[1].Value + " " + mk.Groups[2].Value, "npcs " + id, "status", "wait 15", "boards", "quests"));
            Assert.Contains(hide ? "BANNER The body vanishes into the dark — they'll be reported MISSING." : "BANNER Left at Zahir's mark — they will be FOUND DEAD.", run);
            // Only a hide kill reports the victim HIDDEN; an altar body stays visible and is
            // reported found dead.
            Assert.Equal(hide, run.Contains("HIDDEN " + id));
            Assert.Contains("BANNER KILL ACCEPTABLE", run);
            Assert.Contains("ITEM +goldbar 1", run);
            Assert.Matches(id + @" "".*"" .* dead " + (hide ? "hidden" : "visible"), run);
            Assert.Contains(hide ? "/ MISSING [red]" : "/ FOUND DEAD [yellow]", run);
            Assert.Contains("QUEST done " + entry, run);
        }

        // Seed 1: first order Anna Chesterfield, a hide kill; her body goes into the water west of the land.
        [Fact]
        public void BodyDraggedIntoTheWaterFailsTheHide()
        {
            // The drag ends at x -160, z -60, which is water west of the land, so the hide has to
            // fail.
            string run = new HostRun().Run(1, Order(Wine, "attack anna_chesterfield", "wait 1", "drag anna_chesterfield -160 -60",
                "wait 6", "status", "quests", "wait 12", "boards"));
            Assert.Contains("BANNER The body was lost in the water — you failed to hide it.", run);
            Assert.Contains("QUEST done Order failed — the body was lost.", run);
            Assert.DoesNotContain("KILL ACCEPTABLE", run);
            Assert.DoesNotContain("+goldbar", run);
            Assert.Contains("ANNA CHESTERFIELD / FOUND DEAD [yellow]", run);
            // After a lost body, a new order is only offered once the failure banner has appeared.
            Assert.True(At(run, "QUEST entry Talk to Zahir for your orders") > At(run, "BANNER The body was lost"));
        }

        // Seed 5: first order Chloe Bowers, a torture kill.
        [Fact]
        public void CurseHeldThreeTimesOnGreenKillsTheVictim()
        {
            // Attacking the torture target must not kill her; the curse prompt starts the
            // minigame, and three presses on green finish it.
            string run = new HostRun().Run(5, Order(Wine, "status", "goto chloe_bowers", "look", "attack chloe_bowers",
                "interact Curse your victim", "wait 0.5", "status", "npcs chloe", "screen", "jump green", "jump green", "jump green", "wait 10", "npcs chloe", "wait 12", "boards"));
            Assert.Contains("[1:psychopath_brand x1 locked]", run);
            Assert.Contains("\"Curse your victim\"", run);
            // The victim has to die after the minigame's sound, which shows the attack beforehand
            // left her alive.
            Assert.True(At(run, "DEAD chloe_bowers") > At(run, "SFX torture_minigame"), "the target died before the curse");
            Assert.Contains("BANNER Curse them — stop the marker on GREEN (SPACE).", run);
            Assert.Contains("alive can't-move can't-jump", run);
            Assert.Matches(@"chloe_bowers .* alive visible speed=0 emotion=Scared", run);
            Assert.Contains("\"CURSE — stop on GREEN (SPACE)   [0/3]\"", run);
            Assert.Matches(@"style \d+,\d+ \d+x28 green", run);
            float hold = At(run, "BANNER The curse takes hold — the lethal mark spreads through them.");
            Assert.Contains("ITEM -psychopath_brand 1", run);
            // Times are taken from when the curse takes hold: the skin blackens about 2.5 s later,
            // and death comes about 9 s later.
            Assert.InRange(At(run, "BANNER Their skin blackens as the curse devours them.") - hold, 2.45f, 2.55f);
            Assert.InRange(At(run, "DEAD chloe_bowers") - hold, 8.95f, 9.05f);
            Assert.True(At(run, "BANNER KILL ACCEPTABLE") >= hold + 8.95f);
            Assert.Contains("CHLOE BOWERS / FOUND DEAD", run);
        }

        // Seed 5: first order Chloe Bowers, a torture kill; the bottle is reopened before the curse, then she is met
        // 3 m away, where only her talk prompt is in reach.
        [Fact]
        public void AReopenedBottleLeavesTheCurseTargetTalkingAndMortal()
        {
            // After ReopenBottle is set, the victim is placed at z 30 and the player at z 33. At 3
            // m, a bare "interact" reaches only her talk prompt, and the attack that follows is
            // expected to kill her.
            string run = new HostRun().Run(5, Order(Wine, "cfg ReopenBottle true", "wait 3", "place chloe_bowers 0 30", "goto 0 33",
                "interact", "attack chloe_bowers", "wait 1"));
            Assert.Contains("BANNER The bottle turns up at Mick Lubbin's again. Check your messages.", run);
            Assert.Contains("VO chloe_bowers Greeting", run);
            Assert.Contains("DEAD chloe_bowers", run);
        }

        // Seed 5: first order Chloe Bowers, a torture kill; the player lets the time run out.
        [Fact]
        public void CurseOutOfTimeBreaksAndTheVictimFlees()
        {
            // The player opens the curse but never presses, so the 12 s wait runs past the
            // minigame's time limit.
            string run = new HostRun().Run(5, Order(Wine, "goto chloe_bowers", "interact Curse your victim", "wait 12", "status", "npcs chloe", "quests", "wait 4"));
            float broke = At(run, "BANNER The curse broke — they tear free and run. The police are hunting you.");
            // The curse is expected to break about 11 s after the minigame sound.
            Assert.InRange(broke - At(run, "SFX torture_minigame"), 10.9f, 11.1f);
            Assert.Contains("FLEE chloe_bowers", run);
            Assert.Contains("PURSUIT Investigating", run);
            Assert.Contains("pursuit=Investigating", run);
            Assert.Contains("QUEST done Order failed — the curse broke.", run);
            Assert.Matches(@"chloe_bowers .* alive visible speed=1 emotion=Scared", run);
            Assert.DoesNotContain("KILL ACCEPTABLE", run);
            Assert.True(At(run, "QUEST entry Talk to Zahir for your orders") > broke);
        }

        // Seed 1: first order Anna Chesterfield, a hide kill (the search does not depend on it).
        [Theory]
        [InlineData(Whiskey, true)]
        [InlineData(Wine, false)]
        public void HardcoreSearchArrestsAnArmedPlayer(string path, bool hardcore)
        {
            // The player is searched once unarmed, then again after being given a bat.
            string run = new HostRun().Run(1, Order(path, "search", "give baseballbat", "search", "status"));
            int clear = Regex.Matches(run, "the search comes back clear").Count;
            // The unarmed search always comes back clear. Only the non-hardcore path clears the
            // armed search too, giving 2 clears against 1.
            Assert.Equal(hardcore ? 1 : 2, clear);
            Assert.Equal(hardcore, run.Contains("BANNER Carrying a weapon is illegal — you're under arrest."));
            Assert.Equal(hardcore, run.Contains("ARRESTED"));
        }
    }

    /// <summary>The rules the drag and curse jobs rest on, against the mod's own code.</summary>
    [Collection("InProcess")]
    public class DragTortureRuleTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these copies of the shared
        /// navmesh areas, NPC registry and local player are taken before the constructor clears
        /// them. Dispose restores them afterwards.
        /// </summary>
        private readonly List<Rect> _areas = NavMesh.Areas.ToList();
        private readonly List<NPC> _registry = NPCManager.NPCRegistry.ToList();
        private readonly Player _local = Player.Local;
        private readonly List<GameObject> _made = new List<GameObject>();

        /// <summary>
        /// The InProcess collection stops these tests running in parallel with others in that
        /// collection. That matters because all of them mutate the same static state.
        /// </summary>
        public DragTortureRuleTests()
        {
            NPCManager.NPCRegistry.Clear();
            Player.Local = null;
            PsychoState.Reset(); BodyDragManager.Reset(); TortureMechanic.Reset();
        }

        /// <summary>
        /// Destroys every GameObject the test made or registered in _made, then puts the shared
        /// lists, local player and singletons back.
        /// </summary>
        public void Dispose()
        {
            PsychoState.Reset(); BodyDragManager.Reset(); TortureMechanic.Reset();
            foreach (var go in _made) if (go != null) UnityEngine.Object.DestroyImmediate(go);
            NavMesh.Areas.Clear(); NavMesh.Areas.AddRange(_areas);
            NPCManager.NPCRegistry.Clear(); NPCManager.NPCRegistry.AddRange(_registry);
            Player.Local = _local;
            PlayerSingleton<PlayerInventory>.Instance = null; PlayerSingleton<PlayerMovement>.Instance = null;
            Singleton<Registry>.Instance = null; Singleton<HUD>.Instance = null;
        }

        /// <summary>
        /// Turns corner coordinates into a Rect of x, z, width and depth. For example, (-20, -100,
        /// 20, 100) gives a strip 40 wide and 200 deep.
        /// </summary>
        private static Rect Area(float x0, float z0, float x1, float z1) => new Rect(x0, z0, x1 - x0, z1 - z0);
        /// <summary>
        /// The component's GameObject is recorded in _made, so Dispose destroys it.
        /// </summary>
        private T Make<T>() where T : Component { var go = new GameObject("test-" + typeof(T).Name); _made.Add(go); return go.AddComponent<T>(); }
        /// <summary>
        /// Field, Set and Call reach private static members of the mod types by name; the tests
        /// depend on those names staying the same.
        /// </summary>
        private static object Field(Type t, string name) => t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        private static void Set(Type t, string name, object v) => t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);
        private static object Call(Type t, string name, params object[] args) => t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void HideZoneContainsUpToItsEdgesPlusTheMargin()
        {
            // The box sits on the ground with a half-width of 1.2. With a 0.5 margin, x and z are
            // contained up to 1.7, and y from -0.5 to 1.9.
            HideZone.Spawn(Vector3.zero, new Vector3(2.4f, 1.4f, 2.4f), HideZone.HideColor);
            _made.Add((GameObject)Field(typeof(HideZone), "_box"));
            // 1.69 is inside the 1.7 bound and 1.71 is outside, on x and on z alike.
            Assert.True(HideZone.Contains(new Vector3(1.69f, 0f, -1.69f), 0.5f));
            Assert.False(HideZone.Contains(new Vector3(1.71f, 0f, 0f), 0.5f));
            Assert.False(HideZone.Contains(new Vector3(0f, 0f, -1.71f), 0.5f));
            // The bottom bound is the ground minus the margin, so -0.49 is in and -0.51 is out.
            Assert.True(HideZone.Contains(new Vector3(0f, -0.49f, 0f), 0.5f));
            Assert.False(HideZone.Contains(new Vector3(0f, -0.51f, 0f), 0.5f));
            Assert.True(HideZone.Contains(new Vector3(0f, 1.89f, 0f), 0.5f));
            Assert.False(HideZone.Contains(new Vector3(0f, 1.91f, 0f), 0.5f));
            // With no margin, the plain box holds x up to 1.2 and y up to 1.4.
            Assert.True(HideZone.Contains(new Vector3(1.19f, 1.39f, 0f), 0f));
            Assert.False(HideZone.Contains(new Vector3(1.21f, 0f, 0f), 0f));
            // The glass box is checked for a mostly red, half-transparent colour.
            var box = (GameObject)Field(typeof(HideZone), "_box");
            Color c = box.GetComponent<Renderer>().material.color;
            Assert.True(c.r > 0.8f && c.g < 0.1f && c.a < 0.5f, "a red glass box");
            // After Remove, Contains is false even at the centre.
            HideZone.Remove();
            Assert.False(HideZone.Contains(Vector3.zero, 0.5f));
        }

        [Fact]
        public void HideSpotIsTheFarthestReachableOneWithACompletePathElseAFallback()
        {
            Vector3 death = new Vector3(0f, 1f, 0f);
            // A strip of land: the 110 m ring is all water, the 88 m ring reaches land straight ahead.
            NavMesh.Areas.Clear(); NavMesh.Areas.Add(Area(-20f, -100f, 20f, 100f));
            // The body lies at y 1, but the chosen spot is on the ground at y 0. The 110 m ring is
            // beyond the strip's z 100 edge, so the 88 m spot straight ahead is taken.
            Assert.Equal(new Vector3(0f, 0f, 88f), (Vector3)Call(typeof(BodyDragManager), "ChooseHideSpot", death));
            // Land far away is reachable but has no complete path from the body: 6 m straight away, on its island.
            NavMesh.Areas.Clear(); NavMesh.Areas.Add(Area(-5f, -5f, 5f, 5f)); NavMesh.Areas.Add(Area(-150f, 60f, 150f, 120f));
            // The far land is reachable but has no complete path from the body's island. The
            // chosen spot is therefore on the island's own edge at z 5.
            Assert.Equal(new Vector3(0f, 0f, 5f), (Vector3)Call(typeof(BodyDragManager), "ChooseHideSpot", death));
            // No mesh near the body at all: the body's own spot.
            NavMesh.Areas.RemoveAt(0);
            // Once the island is removed, nothing near the body has mesh, so the body's position
            // comes back unchanged.
            Assert.Equal(death, (Vector3)Call(typeof(BodyDragManager), "ChooseHideSpot", death));
        }

        [Fact]
        public void WaterTimerFailsAfterSixUnreachableSecondsAndResetsOnAReachableFrame()
        {
            // The area covers x -150 to 150, so x 200 lies off the mesh and counts as unreachable,
            // while 149 is on it.
            NavMesh.Areas.Clear(); NavMesh.Areas.Add(Area(-150f, -150f, 150f, 150f));
            var npc = NPCFactory.Create<NPC>("drag_test", "Dee", "Test", Vector3.zero);
            _made.Add(npc.gameObject);
            PsychoState.CurrentKill = KillType.Hide; PsychoState.CurrentTargetName = "Dee Test";
            BodyDragManager.Begin(npc, npc.Avatar.CenterPoint);
            Assert.True(HideZone.Active);
            Assert.True(npc.Movement.RagdollDraggable.enabled);
            // Five unreachable 1 s ticks reach 5 s; Tick keeps returning false, so the timer has
            // not failed yet.
            npc.transform.position = new Vector3(200f, 0f, 0f);
            for (int i = 0; i < 5; i++) Assert.False(BodyDragManager.Tick(1f));
            // One reachable 0.1 s frame is enough to reset the timer to zero.
            npc.transform.position = new Vector3(149f, 0f, 0f);
            BodyDragManager.Tick(0.1f);
            npc.transform.position = new Vector3(200f, 0f, 0f);
            // After the reset, five more unreachable seconds still do not fail. Only the next 1.01
            // s takes the total past 6 s.
            for (int i = 0; i < 5; i++) BodyDragManager.Tick(1f);
            Assert.False(BodyDragManager.Failed);
            Assert.True(BodyDragManager.Active);
            // A failure also ends the drag, so Failed and Active flip together.
            BodyDragManager.Tick(1.01f);
            Assert.True(BodyDragManager.Failed);
            Assert.False(BodyDragManager.Active);
        }

        [Fact]
        public void MinigameCountsPressesWithinTheHitWindowAndTimesOut()
        {
            var t = typeof(TortureMechanic);
            void Press(float marker)
            {
                // Each press forces an active minigame with 5 s left and the marker at a given
                // spot. The Jump press is then handled by a zero-time Tick.
                Set(t, "_miniActive", true); Set(t, "_miniMarker", marker); Set(t, "_miniTime", 5f);
                GameInput.PressButton(GameInput.ButtonCode.Jump);
                TortureMechanic.Tick(0f);
            }
            Set(t, "_miniHits", 0);
            // 0.41 and 0.59 fall just outside the hit window around 0.5, so no hit is counted.
            Press(0.41f); Press(0.59f);
            Assert.Equal(0, (int)Field(t, "_miniHits"));
            // 0.421 and 0.579 fall just inside, so both count.
            Press(0.421f); Press(0.579f);
            Assert.Equal(2, (int)Field(t, "_miniHits"));
            Assert.True(TortureMechanic.MinigameActive);
            // The third hit ends the minigame, but TortureMechanic stays Busy while the kill that
            // follows plays out.
            Press(0.5f);
            Assert.False(TortureMechanic.MinigameActive);
            Assert.True(TortureMechanic.Busy);
            TortureMechanic.Reset();

            // Out of time: a press on the frame the time runs out does not count, and the curse breaks.
            Set(t, "_miniActive", true); Set(t, "_miniMarker", 0.5f); Set(t, "_miniTime", 0.05f); Set(t, "_miniHits", 2);
            // The time left is 0.05 s and the tick advances 0.1 s, so the timer expires on the
            // same frame as the press and the press is not scored.
            GameInput.PressButton(GameInput.ButtonCode.Jump);
            TortureMechanic.Tick(0.1f);
            Assert.False(TortureMechanic.MinigameActive);
            Assert.False(TortureMechanic.Busy);
            Assert.Equal(PsychoPhase.Cooldown, PsychoState.Phase);
        }

        [Fact]
        public void CurseItemWaitsForAFreeSlotAndIsNeededToCurse()
        {
            // A Registry and a HUD are needed, so that the brand's definition can be registered
            // and its prompts read back.
            var registry = Make<Registry>();
            var hud = Make<HUD>();
            var bomb = ScriptableObject.CreateInstance<StorableItemDefinition>(); bomb.ID = "bomb"; bomb.Name = "Bomb";
            registry.AddToRegistry(bomb);
            var inv = Make<PlayerInventory>();
            // 80 bombs are added to fill the inventory, so that no slot is free for the curse
            // item.
            inv.AddItemToInventory(bomb.GetDefaultInstance(80));

            // When the order is revealed, the brand is due. Every Tick retries the grant until a
            // slot opens.
            TortureMechanic.OnOrderRevealed();
            TortureMechanic.Tick(0.1f);
            Assert.False(BrandItem.HasBrand());
            Assert.Equal("Free an inventory slot to receive Zahir's Curse.", hud.TopScreenText);
            // The HUD text is overwritten with "x" to watch when the reminder comes back. It has
            // not returned 3.9 s after it first showed, but has by 4.2 s.
            hud.ShowTopScreenText("x");
            TortureMechanic.Tick(3.8f);
            Assert.Equal("x", hud.TopScreenText);
            TortureMechanic.Tick(0.3f);
            Assert.Equal("Free an inventory slot to receive Zahir's Curse.", hud.TopScreenText);

            // Emptying hotbar slot 3 gives the brand a place; the next Tick puts it there and
            // locks the slot against removal.
            inv.hotbarSlots[3].ClearStoredInstance();
            TortureMechanic.Tick(0.1f);
            Assert.True(BrandItem.HasBrand());
            Assert.Equal("psychopath_brand", inv.hotbarSlots[3].ItemInstance.ID);
            Assert.Equal("Zahir's Curse", inv.hotbarSlots[3].ItemInstance.Definition.Name);
            Assert.True(inv.hotbarSlots[3].IsRemovalLocked);
            // Registering the brand leaves the bomb's existing definition unchanged.
            Assert.Equal("Bomb", bomb.Name);

            // Without the item the curse does not start.
            BrandItem.RemoveFromPlayer();
            // With no brand held, the curse trigger shows the "need" prompt and does not start the
            // minigame.
            var npc = NPCFactory.Create<NPC>("curse_test", "Cee", "Test", Vector3.zero);
            _made.Add(npc.gameObject);
            Set(typeof(TortureMechanic), "_victim", npc);
            // OnCurseTrigger is private and reads the victim from _victim, so the test sets that
            // field first.
            Call(typeof(TortureMechanic), "OnCurseTrigger");
            Assert.Equal("You need Zahir's Curse to curse them.", hud.TopScreenText);
            Assert.False(TortureMechanic.MinigameActive);
        }

        [Fact]
        public void PlayerHasWeaponInHandOrInTheHotbar()
        {
            // The first check runs against an empty inventory with nothing equipped.
            var inv = Make<PlayerInventory>();
            Assert.False(HardcoreRules.PlayerHasWeapon());
            inv.Equippable = Make<Equippable_MeleeWeapon>();
            Assert.True(HardcoreRules.PlayerHasWeapon());
            inv.Equippable = Make<Equippable_RangedWeapon>();
            Assert.True(HardcoreRules.PlayerHasWeapon());
            // A plain Equippable in hand is not a weapon; only the melee and ranged subclasses
            // count.
            inv.Equippable = Make<Equippable>();
            Assert.False(HardcoreRules.PlayerHasWeapon());

            // A hotbar item counts only when its definition's Equippable is a weapon subclass; the
            // bottle's plain Equippable does not.
            var bottle = ScriptableObject.CreateInstance<StorableItemDefinition>(); bottle.ID = "bottle"; bottle.Equippable = Make<Equippable>();
            inv.AddItemToInventory(bottle.GetDefaultInstance(1));
            Assert.False(HardcoreRules.PlayerHasWeapon());
            var gun = ScriptableObject.CreateInstance<StorableItemDefinition>(); gun.ID = "gun"; gun.Equippable = Make<Equippable_RangedWeapon>();
            inv.AddItemToInventory(gun.GetDefaultInstance(1));
            Assert.True(HardcoreRules.PlayerHasWeapon());
        }
    }
}
