/*
 * Tests the kill orders in two ways. End-to-end tests start the host with a fixed seed, script the
 * order reveal, the kill and the follow-up commands, then parse the timestamped event lines the
 * host prints. Most checks compare timestamps, so they assert that effects land on the same tick
 * or a set number of seconds apart. Rule tests instead call the mod's private static helpers by
 * reflection on bare scene objects. Those helpers share static state, so the rule tests reset it
 * before and after each test and sit in one xUnit collection, which keeps them from running in
 * parallel with each other.
 */
using System.Globalization;
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using PSYCHOPATH;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Kill orders, the circle kill, rewards, curfew news, witnesses and idle nags through a started host.</summary>
    public class KillOrderTests
    {
        // --seed 2 (wine or whiskey): the first order is "Kim" (Kim Webb, id kim_webb, at (-20, 0, 20)), a circle kill.
        private const int CircleSeed = 2;
        /// <summary>
        /// Script that reaches the first order: it opens the phone, picks the easy-path bottle,
        /// opens it and talks to the order giver, with fixed waits so each step finishes before the
        /// next command.
        /// </summary>
        private static readonly string[] Order =
        {
            "wait 2", "phone", "tap The wine (easy path)", "interact Open the bottle", "wait 6", "interact Talk to Zahir", "wait 1",
        };
        /// <summary>
        /// Walks to the seed's first target and attacks it, then waits three seconds so the death
        /// and its immediate effects are printed.
        /// </summary>
        private static readonly string[] Kill = { "goto kim_webb", "attack kim_webb", "wait 3" };

        /// <summary>
        /// Flattens the command groups in the order given, so a test appends its own steps after
        /// `Order` and `Kill`.
        /// </summary>
        private static string[] Cmds(params string[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>The game time of the first event line of that kind whose text starts with text, after time from.</summary>
        private static float At(string output, string kind, string text, float from = -1f)
        {
            foreach (var l in HostRun.Lines(output))
            {
                // Event lines look like `[12.5] KIND text`. The number between the brackets is the
                // game time, and the kind starts two characters past the closing bracket.
                int close = l.IndexOf(']');
                // Status and quest listings don't start with a bracket, so they are skipped; the
                // time is parsed with the invariant culture so a decimal point always reads the
                // same way.
                if (!l.StartsWith("[") || !float.TryParse(l.Substring(1, close - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float t)) continue;
                // The comparison is strict, so passing an earlier event's time as `from` finds the
                // next matching event rather than the same one.
                if (t > from && l.Substring(close + 2).StartsWith(kind + " " + text)) return t;
            }
            // -1 means no match. Tests first check that an anchor time is positive before
            // comparing other events to it.
            return -1f;
        }

        /// <summary>
        /// Counts matching lines, not occurrences, so a line that holds the text twice counts once.
        /// </summary>
        private static int Count(string output, string line) => HostRun.Lines(output).Count(l => l.Contains(line));

        /// <summary>
        /// Everything printed after the first line that contains `marker`, excluding that line; the
        /// result is empty if the marker never appears.
        /// </summary>
        private static string[] After(string output, string marker) =>
            HostRun.Lines(output).SkipWhile(l => !l.Contains(marker)).Skip(1).ToArray();

        [Fact]
        public void TalkingToZahirRevealsTheOrderAndAnUnreachableTargetIsSkipped()
        {
            // Placing the target at (200, 20) takes it off reachable ground; the quest list is
            // printed 29 s and 34 s later, on either side of the 30-second limit.
            string o = new HostRun().Run(CircleSeed, Cmds(Order, new[] { "quests", "place kim_webb 200 20", "wait 29", "quests", "wait 5", "quests" }));
            // The reveal issues the curse reminder, the voice line, the target banner and the
            // quest entry together, so all four must carry the same timestamp.
            float curse = At(o, "BANNER", KillQuestManager.CurseReminder);
            Assert.True(curse > 0, o);
            Assert.Equal(curse, At(o, "VOICE", "kill for gold kill how i say"));
            Assert.Equal(curse, At(o, "BANNER", "Kim smiles like she is hiding a body count already.  Kill them — then ring the body in white spray paint."));
            Assert.Equal(curse, At(o, "QUEST", "entry Kill Kim Webb"));
            Assert.Contains("  entry \"Kill Kim Webb\" Active marker (-20.0, 0.0, 20.0) shown", o);
            // Off the land: still the order after 29 s, skipped after 30 s.
            Assert.Equal(2, Count(o, "  entry \"Kill Kim Webb\" Active"));
            Assert.Contains("unreachable for 30s -> skipping order", o);
            // After the skip, the last quest entry listed is the talk-to-get-orders one again, so
            // the quest is back to waiting for a talk.
            Assert.Contains("  entry \"Talk to Zahir for your orders\" Active", After(o, "unreachable for 30s").Last(l => l.StartsWith("  entry")));
        }

        [Fact]
        public void CircleKillWantsAWhiteRingThenPaysAGoldBarAndClearsThePursuit()
        {
            // Two red scribbles, then a forced investigating pursuit, then a white ring; the
            // status lines show the hotbar before the reward and after it.
            string o = new HostRun().Run(CircleSeed, Cmds(Order, Kill, new[]
            {
                "status", "spray scribble", "wait 1", "spray scribble", "wait 1", "pursuit investigating",
                "spray ring", "wait 1", "status", "wait 3",
            }));
            float dead = At(o, "DEAD", "kim_webb");
            // The spray cans, the voice cue and the mark-the-body entry all arrive on the death
            // tick.
            Assert.Equal(dead, At(o, "ITEM", "+spraypaint 3"));
            Assert.Equal(dead, At(o, "VOICE", "spraypaint a circle"));
            Assert.Equal(dead, At(o, "QUEST", "entry Mark the body — circle it in white spray paint."));
            float spawn = At(o, "SPAWN", "PSYCHOPATH_FloorSpraySurface");
            // The floor surface to paint on spawns within three seconds of the death.
            Assert.InRange(spawn - dead, 0f, 3f);
            Assert.Contains("painted a red scribble on PSYCHOPATH_FloorSpraySurface at (-20.0, 0.0, 20.0)", o);
            // Two wrong drawings produce only one wrong-mark banner.
            Assert.Equal(1, Count(o, "BANNER That is not the mark — a WHITE circle, all the way around the body."));
            float ok = At(o, "BANNER", "KILL ACCEPTABLE");
            Assert.True(ok > spawn, o);
            Assert.Equal(ok, At(o, "ITEM", "+goldbar 1"));
            // Acceptance, the gold bar and the pursuit dropping to None share one tick, even
            // though a pursuit was forced on before the ring.
            Assert.Equal(ok, At(o, "PURSUIT", "None"));
            // The first hotbar listed after acceptance shows three spray cans in slot 1 and the
            // gold bar in slot 2.
            Assert.Contains(After(o, "BANNER KILL ACCEPTABLE"), l => l.StartsWith("hotbar [1:spraypaint x3] [2:goldbar x1]"));
            // The next-orders prompt follows acceptance by about three seconds; passing `ok` makes
            // `At` skip any earlier banner with that text.
            Assert.InRange(At(o, "BANNER", "Zahir has new orders. Find him and talk.", ok) - ok, 2.9f, 3.2f);
        }

        [Fact]
        public void WithAFullHotbarTheGoldBarGoesToThePawnShopDeadDrop()
        {
            // Giving 70 bombs fills the hotbar, so the reward cannot go into the inventory.
            string o = new HostRun().Run(CircleSeed, Cmds(Order, Kill, new[] { "give bomb 70", "spray ring", "wait 1", "status" }));
            float ok = At(o, "BANNER", "KILL ACCEPTABLE");
            Assert.True(ok > 0, o);
            Assert.Equal(ok, At(o, "TOAST", "Bag full — Your Gold Bar was left at Pawn shop dead drop."));
            Assert.Equal(ok, At(o, "BANNER", "Gold Bar left at the pawn-shop dead drop"));
            // Neither an inventory gold bar nor a cash payment appears when the bar goes to the
            // dead drop.
            Assert.DoesNotContain("ITEM +goldbar", o);
            Assert.DoesNotContain("CASH", o);
        }

        [Fact]
        public void TenSecondsAfterTheKillTheBoardsFlashTheNewsAndTownsfolkPanicForAMinute()
        {
            // Eight board readouts 0.2 s apart sample the blinking window.
            var blink = Enumerable.Range(0, 8).SelectMany(_ => new[] { "boards", "wait 0.2" });
            // The timeline runs: ring, 8 s, one readout before the news, 2.5 s, the blink samples,
            // 3 s and another readout, then the clock set to 20:45 and a last readout with the NPC
            // list, and after 60 s a second NPC listing.
            string o = new HostRun().Run(CircleSeed, Cmds(Order, Kill, new[] { "spray ring", "wait 8", "boards", "wait 2.5" }, blink.ToArray(),
                new[] { "wait 3", "boards", "time 2045", "wait 1", "boards", "npcs", "wait 60", "npcs jerry" }));
            float ok = At(o, "BANNER", "KILL ACCEPTABLE");
            float news = At(o, "BOARD", "VMSBoard1: <b>NEWS FLASH</b> / KIM WEBB / FOUND DEAD");
            // The news appears ten seconds after acceptance, compared to one decimal place.
            Assert.Equal(ok + 10f, news, 1);
            Assert.Equal(news, At(o, "SFX", "crows-sound-effect"));
            // Before the news, the board shows the curfew notice in white.
            Assert.Contains("VMSBoard1: CURFEW / 9PM - 5AM [white]", o);
            var lines = HostRun.Lines(o);
            var flash = lines.Where(l => l.StartsWith("VMSBoard1: <b>NEWS FLASH</b> / KIM WEBB / FOUND DEAD")).ToArray();
            // Ten flash lines: eight from the blink loop, one after the extra three seconds and
            // one after the clock jump.
            Assert.Equal(10, flash.Length);
            // Blinking with white for 3 s, then steady yellow, also after the curfew manager's own update at 20:30.
            Assert.Contains(flash.Take(8), l => l.EndsWith("[white]"));
            Assert.Contains(flash.Take(8), l => l.EndsWith("[yellow]"));
            // The two readouts after the blink window, including the one after the clock change,
            // stay yellow.
            Assert.All(flash.Skip(8), l => Assert.EndsWith("[yellow]", l));
            // Right after the news, one listed townsperson runs scared at speed 1.6, another stays
            // neutral at normal speed, and the order giver shows no fear.
            Assert.Contains(lines, l => l.StartsWith("jerry_flint ") && l.Contains(" speed=1.6 emotion=Scared"));
            Assert.Contains(lines, l => l.StartsWith("fiona_hale ") && l.Contains(" speed=1 emotion=Neutral"));
            Assert.Contains(lines, l => l.StartsWith("PSYCHOPATH_zahir ") && !l.Contains("Scared"));
            // The last listing, taken 60 s later, has the scared townsperson back to normal speed
            // and a neutral emotion.
            Assert.Contains(" speed=1 emotion=Neutral", lines.Last(l => l.StartsWith("jerry_flint ")));
        }

        [Fact]
        public void AWitnessBesideAnUncircledBodyCallsThePoliceAndFleesACircledOne()
        {
            // The witness stands 4 m from the uncircled body, is moved away while the ring is
            // sprayed, then returns 3 m from the circled body.
            string o = new HostRun().Run(CircleSeed, Cmds(Order, Kill, new[]
            {
                "place jerry_flint -24 20", "wait 2", "status", "pursuit none", "place jerry_flint -60 20",
                "spray ring", "wait 1", "place jerry_flint -23 20", "wait 5", "status",
            }));
            float seen = At(o, "PURSUIT", "Investigating");
            Assert.True(seen > 0, o);
            Assert.Equal(seen, At(o, "BANNER", "A witness saw the body — the police are investigating."));
            float ok = At(o, "BANNER", "KILL ACCEPTABLE");
            // Only a flight after acceptance counts, and it must share a tick with that witness's
            // scared voice line.
            Assert.True(At(o, "FLEE", "jerry_flint", ok) > ok, o);
            Assert.Equal(At(o, "FLEE", "jerry_flint", ok), At(o, "VO", "jerry_flint Scared", ok));
            Assert.Equal(1, Count(o, "FLEE jerry_flint"));
            // One flight and one investigation in total: near a circled body the witness flees
            // instead of calling the police again.
            Assert.Equal(1, Count(o, "PURSUIT Investigating"));
            // The first status after the flight finds the player alive with no pursuit.
            Assert.StartsWith("player (-19.5, 0.0, 18.5) alive pursuit=None", After(o, "FLEE jerry_flint").First(l => l.StartsWith("player ")));
        }

        // Seed 2 on either path: Kim Webb at (-20, 0, 20), a circle kill, left uncircled. Normal: within 6 m,
        // outdoors, 30 s apart; whiskey (hardcore): within 12 m, indoors too, 10 s apart.
        [Theory]
        [InlineData("The wine (easy path)", "-30 20;-22 20 indoors", "-24 20", 30)]
        [InlineData("The whiskey (hard path)", "-33 20;-20 33", "-30 20 indoors", 10)]
        public void WitnessRangeAndCooldownFollowThePath(string bottle, string unseen, string seen, int cooldown)
        {
            // Swaps the chosen bottle into the reveal script, places the witness at each spot that
            // must go unnoticed, then at the spot that must be noticed, spending two seconds at
            // each.
            var cmds = Order.Select(c => c.StartsWith("tap ") ? "tap " + bottle : c).Concat(Kill)
                .Concat(unseen.Split(';').SelectMany(p => new[] { "place jerry_flint " + p, "wait 2" }))
                .Concat(new[] { "place jerry_flint " + seen, "wait 2", "pursuit none", "wait " + (cooldown - 3), "pursuit none", "wait 4" });
            string o = new HostRun().Run(CircleSeed, cmds.ToArray());
            float first = At(o, "PURSUIT", "Investigating");
            // Two unnoticed placements of two seconds each follow the kill's three-second wait, so
            // the first sighting comes 7 to 8.1 seconds after the death.
            Assert.InRange(first - (At(o, "DEAD", "kim_webb") + 7f), 0f, 1.1f);
            // The second sighting comes one cooldown after the first: 30 s on the normal path, 10
            // s on the hard path.
            Assert.InRange(At(o, "PURSUIT", "Investigating", first) - first, cooldown, cooldown + 1.1f);
            Assert.Equal(2, Count(o, "PURSUIT Investigating"));
        }

        [Fact]
        public void IdleDaysBringTheCurseBackAt1_3_6_12And24Days()
        {
            // The order is issued on day 1; no nag within 240 s of it, even a day later.
            var cmds = Order.Concat(new[] { "status", "sleep", "wait 9", "status", "wait 240", "status" })
                .Concat(Enumerable.Range(0, 23).SelectMany(_ => new[] { "sleep", "wait 9", "status" }));
            string o = new HostRun().Run(CircleSeed, cmds.ToArray());
            var nagDays = new List<int>();
            // Each curse banner is paired with the next status line, whose `day=` field gives the
            // day it fired on.
            bool pending = false;
            foreach (var l in HostRun.Lines(o))
            {
                if (l.Contains("BANNER " + KillQuestManager.CurseReminder)) pending = true;
                else if (l.StartsWith("player ") && pending)
                {
                    pending = false;
                    // Reads the digits after `day=` up to the next space; for example, `day=7 ...`
                    // gives 7.
                    nagDays.Add(int.Parse(l.Substring(l.IndexOf("day=") + 4).Split(' ')[0]));
                }
            }
            // The first entry is the reveal's curse line (day 1).
            Assert.Equal(new[] { 1, 2, 4, 7, 13, 25 }, nagDays);
            // The cursed voice line first plays after more than 240 s of game time.
            Assert.True(At(o, "VOICE", "kill kill kill_T") > 240f, o);
        }
    }

    /// <summary>The rules under the kill orders, on the mod's own code.</summary>
    [Collection("InProcess")]
    public class KillOrderRuleTests : IDisposable
    {
        /// <summary>
        /// Rule tests reach private static members of the quest manager by name.
        /// </summary>
        private static readonly Type Kqm = typeof(KillQuestManager);
        /// <summary>
        /// Only non-public static methods are found; with any other name, `GetMethod` returns null
        /// and the call throws.
        /// </summary>
        private static object Call(Type t, string name, params object[] args) =>
            t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        private static void SetField(Type t, string name, object value) =>
            t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        /// <summary>
        /// Objects each test creates, destroyed immediately in `Dispose` so nothing outlives its
        /// test in the scene.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        public KillOrderRuleTests() => Reset();

        public void Dispose()
        {
            foreach (var go in _made) UnityEngine.Object.DestroyImmediate(go);
            Reset();
        }

        /// <summary>
        /// Clears saved state, the cached shuffle, session flags and the news notice, which are all
        /// static and shared across tests.
        /// </summary>
        private static void Reset()
        {
            PsychoState.Reset();
            SetField(Kqm, "_shuffle", null);
            KillQuestManager.ResetSessionFlags();
            CurfewNews.ClearNotice();
            CurfewNews.Reset();
        }

        /// <summary>
        /// A bare scene object with an NPC component, with only its id and names set, tracked for
        /// disposal.
        /// </summary>
        private NPC Npc(string id, string first, string last)
        {
            var go = new GameObject(id);
            _made.Add(go);
            var n = go.AddComponent<NPC>();
            n.ID = id; n.FirstName = first; n.LastName = last;
            return n;
        }

        [Fact]
        public void NpcIdentityMatchesIdsAndNamesAndBuildsTheFullName()
        {
            var kim = Npc("kim_webb", "Kim", "Webb");
            Assert.True(NpcIdentity.Matches(kim, "Kim Webb"));
            Assert.True(NpcIdentity.Matches(kim, " kim webb "));
            Assert.True(NpcIdentity.Matches(kim, "Kim"));
            // A partial first name doesn't match, and neither does the right first name with a
            // wrong last name.
            Assert.False(NpcIdentity.Matches(kim, "Ki"));
            Assert.False(NpcIdentity.Matches(kim, "Kim Stone"));
            Assert.False(NpcIdentity.Matches(kim, ""));
            Assert.False(NpcIdentity.Matches(null, "Kim"));
            var kimmy = Npc("kimmy_doe", "Kimmy", "Doe");
            // A name that only starts with the query is not a match.
            Assert.False(NpcIdentity.Matches(kimmy, "Kim"));
            var odd = Npc("npc42", "Geraldine", "Moss");
            Assert.True(NpcIdentity.Matches(odd, "Geraldine"));
            Assert.True(NpcIdentity.Matches(odd, "geraldine moss"));
            Assert.False(NpcIdentity.Matches(odd, "Geraldine Stone"));

            Assert.Equal("Kim Webb", NpcIdentity.FullName(kim));
            // An id with underscores wins over the set names, so `a__b` gives "A B"; an id without
            // one, such as `npc42`, falls back to the first and last names.
            Assert.Equal("A B", NpcIdentity.FullName(Npc("a__b", "X", "Y")));
            Assert.Equal("Geraldine Moss", NpcIdentity.FullName(odd));
            Assert.Equal("Doris", NpcIdentity.FullName(Npc("doris", "Doris", null)));
            Assert.Null(NpcIdentity.FullName(null));
        }

        /// <summary>
        /// A stroke between two points, truncated to whole pixels, in colour `c`, with the same
        /// last argument for every stroke.
        /// </summary>
        private static SprayStroke S(float x0, float y0, float x1, float y1, ESprayColor c) =>
            new SprayStroke(new UShort2((ushort)x0, (ushort)y0), new UShort2((ushort)x1, (ushort)y1), c, 4);

        /// <summary>
        /// Builds `n` straight strokes that chain around a circle of radius `r` about (`cx`, `cy`),
        /// each ending where the next begins; `n` = 4 gives a square.
        /// </summary>
        private static IEnumerable<SprayStroke> Ring(int n, float cx, float cy, float r, ESprayColor c) =>
            Enumerable.Range(0, n).Select(i => S(cx + r * MathF.Cos(i * 2 * MathF.PI / n), cy + r * MathF.Sin(i * 2 * MathF.PI / n),
                cx + r * MathF.Cos((i + 1) * 2 * MathF.PI / n), cy + r * MathF.Sin((i + 1) * 2 * MathF.PI / n), c));

        [Theory]
        [InlineData("ring", 200, 100, true)]
        [InlineData("ring over a red scribble", 200, 100, true)]
        [InlineData("scribble", 200, 100, false)]
        [InlineData("white blot", 200, 100, false)]
        [InlineData("four strokes", 200, 100, false)]
        [InlineData("red ring", 200, 100, false)]
        [InlineData("ring", 250, 100, false)]
        [InlineData("ring", 200, 30, false)]
        public void OnlyAWhiteRingAroundTheMiddleIsTheMark(string drawing, int w, int h, bool mark)
        {
            var go = new GameObject("surface");
            _made.Add(go);
            var surf = go.AddComponent<WorldSpraySurface>();
            surf.Width = w; surf.Height = h;
            // The ring is centred with a radius of 40% of the shorter side: 200 by 100 gives
            // centre (100, 50) and r = 40.
            float cx = w / 2f, cy = h / 2f, r = Math.Min(w, h) * 0.4f;
            // Six short red strokes in a small patch at the centre, which never go around it.
            var blot = Enumerable.Range(0, 6).Select(i => S(cx - 3 + i, cy - 2, cx - 2 + i, cy + 2, ESprayColor.Red)).ToList();
            surf.Strokes.AddRange(drawing switch
            {
                "ring" => Ring(16, cx, cy, r, ESprayColor.White),
                "ring over a red scribble" => blot.Concat(Ring(16, cx, cy, r, ESprayColor.White)),
                "scribble" => blot,
                "white blot" => blot.Select(s => { s.Color = ESprayColor.White; return s; }),
                "four strokes" => Ring(4, cx, cy, r, ESprayColor.White),
                _ => Ring(16, cx, cy, r, ESprayColor.Red),
            });
            // The same good ring fails on the 250 by 100 surface (centre (125, 50), r = 40) and on
            // the 200 by 30 surface (centre (100, 15), r = 12).
            Assert.Equal(mark, (bool)Call(typeof(GroundGraffiti), "IsWhiteRitualCircle", surf));
        }

        [Fact]
        public void TheSavedOrderShuffleIsKeptOnlyWhenItIsAFullPermutation()
        {
            int n = KillOrders.Count;
            // The reversed order is a full permutation, so slot 0 maps to the last order, n − 1.
            string reversed = string.Join(",", Enumerable.Range(0, n).Reverse());
            // The rejected cases are a repeated value, one entry short, values shifted up by one
            // so 0 is missing and n appears, and a non-number in front.
            foreach (var (saved, kept) in new[]
            {
                (reversed, true),
                (string.Join(",", Enumerable.Repeat(1, n)), false),
                (string.Join(",", Enumerable.Range(0, n - 1)), false),
                (string.Join(",", Enumerable.Range(1, n)), false),
                ("x," + string.Join(",", Enumerable.Range(1, n - 1)), false),
            })
            {
                SetField(Kqm, "_shuffle", null);
                PsychoState.OrderShuffle = saved;
                // A fixed seed makes any reshuffle repeatable.
                UnityEngine.Random.InitState(7);
                int first = (int)Call(Kqm, "ShuffledIndex", 0);
                if (kept) Assert.Equal(n - 1, first);
                var now = PsychoState.OrderShuffle.Split(',').Select(int.Parse).ToArray();
                // Whatever was loaded, the stored shuffle ends as a permutation of 0 to n − 1, and
                // it equals the saved string only when that string was kept.
                Assert.Equal(Enumerable.Range(0, n), now.OrderBy(i => i));
                Assert.Equal(kept, PsychoState.OrderShuffle == saved);
            }
        }

        [Fact]
        public void KillTypesComeFromBagsOfAllFourAndNeverRepeatBackToBack()
        {
            // For 40 seeds, twelve rolls starting from an empty bag and no last kill.
            for (int seed = 0; seed < 40; seed++)
            {
                UnityEngine.Random.InitState(seed);
                SetField(Kqm, "_bag", null);
                SetField(Kqm, "_lastKill", null);
                PsychoState.KillBag = "";
                var rolls = Enumerable.Range(0, 12).Select(_ => (KillType)Call(Kqm, "RollKillType")).ToList();
                // Each group of four rolls holds all four kill types, so one bag is used up before
                // the next is drawn.
                for (int b = 0; b < 12; b += 4) Assert.Equal(4, rolls.Skip(b).Take(4).Distinct().Count());
                // No roll equals the one before it, including across the seam between two bags.
                for (int i = 1; i < rolls.Count; i++) Assert.NotEqual(rolls[i - 1], rolls[i]);
            }
            // A saved bag is used first; after a load the last kill comes from the saved CurrentKill.
            SetField(Kqm, "_bag", null);
            PsychoState.KillBag = "3,1";
            // The first entry of the saved bag is drawn, and the rest stays saved.
            Assert.Equal(KillType.Torture, (KillType)Call(Kqm, "RollKillType"));
            Assert.Equal("1", PsychoState.KillBag);
            PsychoState.KillCount = 1;
            // With one kill done and its type saved as Circle, the first roll from a fresh bag
            // never repeats Circle, across 20 seeds.
            PsychoState.CurrentKill = KillType.Circle;
            for (int seed = 0; seed < 20; seed++)
            {
                UnityEngine.Random.InitState(seed);
                SetField(Kqm, "_bag", null);
                SetField(Kqm, "_lastKill", null);
                PsychoState.KillBag = "";
                Assert.NotEqual(KillType.Circle, (KillType)Call(Kqm, "RollKillType"));
            }
        }

        [Fact]
        public void ADeadTargetAndASupplierTargetAreSkipped()
        {
            // One plain NPC and one supplier, both registered through the factory, placed inside
            // the navigable area added below.
            var made = new List<NPC>
            {
                NPCFactory.Create<NPC>("kyle_cooley", "Kyle", "Cooley", new Vector3(10f, 0f, 10f)),
                NPCFactory.Create<Il2CppScheduleOne.Economy.Supplier>("austin_steiner", "Austin", "Steiner", new Vector3(20f, 0f, 10f)),
            };
            // The area list is copied so the finally block can restore it exactly.
            var areas = UnityEngine.AI.NavMesh.Areas.ToList();
            try
            {
                // A 300 m square centred on the origin makes both positions reachable.
                UnityEngine.AI.NavMesh.Areas.Add(new Rect(-150f, -150f, 300f, 300f));
                made.ForEach(n => _made.Add(n.gameObject));
                // The first target dies before its order starts.
                made[0].Health.Die();
                // An identity shuffle makes slot k the k-th order.
                PsychoState.OrderShuffle = string.Join(",", Enumerable.Range(0, KillOrders.Count));
                PsychoState.Phase = PsychoPhase.AwaitKill;
                PsychoState.CurrentTargetName = "Kyle Cooley";
                // One tick with the named target already dead ends the order with no kill day,
                // raises the count and moves to cooldown.
                KillQuestManager.Tick(0.1f);
                Assert.Equal(PsychoPhase.Cooldown, PsychoState.Phase);
                Assert.Equal(1, PsychoState.KillCount);
                Assert.Equal(-1, PsychoState.LastKillDay);
                Assert.Equal("That one was already cold. Zahir will name another.", KillQuest.Instance.EntryMain.Title);

                // Slot 1 is Austin Steiner, here a supplier (and no other order reachable): once revealed,
                // his order is used up and slot 2 named.
                for (int i = 0; i < 40 && PsychoState.Phase == PsychoPhase.Cooldown; i++) KillQuestManager.Tick(0.1f);
                Assert.Equal("Austin Steiner", PsychoState.CurrentTargetName);
                // Talking reveals the order; the next tick finds a supplier, counts that order as
                // used, names slot 2 and waits for another talk.
                KillQuestManager.OnPlayerTalkedToZahir();
                KillQuestManager.Tick(0.6f);
                Assert.Equal(2, PsychoState.KillCount);
                Assert.Equal("Kathy Henderson", PsychoState.CurrentTargetName);
                Assert.True(PsychoState.OrderPendingTalk);
            }
            finally
            {
                // Removes the test NPCs from the shared registry; their objects are destroyed in
                // `Dispose`.
                made.ForEach(n => NPCManager.NPCRegistry.Remove(n));
                UnityEngine.AI.NavMesh.Areas.Clear();
                UnityEngine.AI.NavMesh.Areas.AddRange(areas);
            }
        }

        [Fact]
        public void TheNewerDeathsNoticeWinsAndNoticesPackAndLoad()
        {
            // Game time is set by hand below and put back in the finally block.
            float t0 = UnityEngine.Time.time;
            try
            {
                // The found-dead notice is scheduled first but falls due later (10 s) than the
                // missing notice (2 s).
                CurfewNews.ScheduleFoundDead("Older One", 10f);
                CurfewNews.ScheduleMissing("Newer One", 2f);
                UnityEngine.Time.time = t0 + 3f;
                CurfewNews.Tick();
                Assert.Equal("Newer One|M", CurfewNews.PackNotice());
                UnityEngine.Time.time = t0 + 11f;
                // At 11 s the found-dead notice is due, but it doesn't replace the newer missing
                // notice.
                CurfewNews.Tick();
                Assert.Equal("Newer One|M", CurfewNews.PackNotice());
            }
            finally { UnityEngine.Time.time = t0; CurfewNews.Reset(); }

            // On load, only the last bar separates the kind, the word `dead` becomes D, a
            // semicolon list keeps its last non-empty name, a bare name defaults to missing, and
            // an empty name packs to an empty string.
            foreach (var (packed, expect) in new[]
            {
                ("Kim Webb|D", "Kim Webb|D"), ("Kim Webb|M", "Kim Webb|M"), ("Kim Webb|dead", "Kim Webb|D"),
                ("A|B|M", "A|B|M"), ("Old;Kim Webb", "Kim Webb|M"), ("a;b;", "b|M"), ("Peggy", "Peggy|M"),
                ("|D", ""), ("", ""),
            })
            {
                CurfewNews.LoadNotice(packed);
                Assert.Equal(expect, CurfewNews.PackNotice());
            }
        }

        [Fact]
        public void WithoutAGoldBarInTheRegistryTheRewardIsCash()
        {
            // The registry, money and network singletons are replaced during the test, so the
            // originals are kept for the finally block.
            var oldReg = Singleton<Registry>.Instance;
            var oldMoney = NetworkSingleton<MoneyManager>.Instance;
            var oldNet = Il2CppFishNet.InstanceFinder.NetworkManager;
            try
            {
                Il2CppFishNet.InstanceFinder.NetworkManager = null;
                var go = new GameObject("Managers");
                _made.Add(go);
                var money = go.AddComponent<MoneyManager>();
                var reg = go.AddComponent<Registry>();
                // Only a gold item under another id is registered, so the gold bar lookup misses
                // and 1000 cash is paid instead.
                var ingot = ScriptableObject.CreateInstance<StorableItemDefinition>();
                ingot.ID = "goldingot"; ingot.Name = "Gold Ingots";
                reg.AddToRegistry(ingot);
                RewardHelper.GiveGoldBar(1000f);
                Assert.Equal(1000f, money.cashBalance);
                // With no registry at all, the same call pays cash again, bringing the balance to
                // 2000.
                Singleton<Registry>.Instance = null;
                RewardHelper.GiveGoldBar(1000f);
                Assert.Equal(2000f, money.cashBalance);
            }
            finally
            {
                Singleton<Registry>.Instance = oldReg;
                NetworkSingleton<MoneyManager>.Instance = oldMoney;
                Il2CppFishNet.InstanceFinder.NetworkManager = oldNet;
            }
        }
    }
}
