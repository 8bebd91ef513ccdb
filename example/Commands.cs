// The player's actions and the host's queries, one typed command a line (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dragging;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Static command table: `Run` splits a typed line and hands it to `Dispatch`, and the only
    /// state it keeps between commands is `_shownConversation`, which `phone` sets and `tap` reads.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Numbers are always parsed and printed with the invariant culture, so "1.5" means one and
        /// a half whatever the machine's locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Set by `Phone` and read by `tap`. It is cleared on `reload` and `newgame` because the
        /// conversation it points at is destroyed with the world. While it is null, `tap` falls
        /// back to the conversation of the npc with id "mick".
        /// </summary>
        private static MSGConversation _shownConversation;

        /// <summary>
        /// The keys also serve as the list of known commands: an unknown command prints every key
        /// joined by " | ", and a command with bad arguments prints only its own entry.
        /// </summary>
        private static readonly Dictionary<string, string> Usage = new Dictionary<string, string>
        {
            ["wait"] = "wait [seconds]", ["status"] = "status", ["npcs"] = "npcs [text]", ["quests"] = "quests",
            ["phone"] = "phone [npc-id]", ["tap"] = "tap <button text>", ["sms"] = "sms <npc-id> <text>",
            ["look"] = "look", ["interact"] = "interact [text]", ["goto"] = "goto <npc-id>|<x> <z>",
            ["place"] = "place <npc-id> <x> <z> [indoors]", ["attack"] = "attack <npc-id>", ["hostile"] = "hostile <npc-id>",
            ["spray"] = "spray ring|scribble [colour]", ["drag"] = "drag <npc-id> <x> <z>", ["jump"] = "jump [green]",
            ["screen"] = "screen", ["give"] = "give <item-id> [n]", ["pursuit"] = "pursuit <none|investigating|arresting|lethal>",
            ["search"] = "search", ["die"] = "die", ["arrest"] = "arrest", ["respawn"] = "respawn", ["sleep"] = "sleep",
            ["time"] = "time <hhmm>", ["boards"] = "boards", ["contacts"] = "contacts", ["coop"] = "coop",
            ["save"] = "save", ["reload"] = "reload", ["newgame"] = "newgame", ["cfg"] = "cfg <key> <value>",
        };

        /// <summary>
        /// The first word is the command. `rest` is the raw remainder, which keeps inner spaces for
        /// `sms`, `tap` and `interact`, and `a` holds its space-separated tokens; for example "sms
        /// mick hi there" gives cmd "sms", rest "mick hi there" and a = [mick, hi, there].
        /// </summary>
        public static void Run(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            // RemoveEmptyEntries stops repeated spaces from adding empty tokens, which would
            // otherwise change the argument counts that every case checks.
            string[] a = rest.Length == 0 ? new string[0] : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool ok;
            // An exception is printed as an EXCEPTION event and counted as handled, so a command
            // that parsed correctly but failed inside the game does not also print its usage.
            try { ok = Dispatch(cmd, rest, a); }
            catch (Exception e) { Events.Print("EXCEPTION", e.GetType().Name + ": " + e.Message); ok = true; }
            // Dispatch returns false only for bad arguments or an unknown command; this is the
            // single place usage text is printed.
            if (!ok) Console.WriteLine("usage: " + (Usage.TryGetValue(cmd, out var u) ? u : string.Join(" | ", Usage.Keys) + " | quit"));
        }

        /// <summary>
        /// Each case checks its token count and format first and returns false if they do not fit.
        /// Outcomes that are valid but unproductive, such as "nothing to interact with", print a
        /// message and return true.
        /// </summary>
        private static bool Dispatch(string cmd, string rest, string[] a)
        {
            var player = Player.Local;
            switch (cmd)
            {
                case "wait":
                    // With no argument the wait is 1 second; "wait 2.5" runs 2.5 s of world time
                    // through `Program.Run`. A negative or unparsable value makes the command
                    // return false.
                    float s = 1f;
                    if (a.Length > 1 || (a.Length == 1 && (!float.TryParse(a[0], NumberStyles.Float, Inv, out s) || s < 0))) return false;
                    Program.Run(s);
                    return true;
                case "status": if (a.Length > 0) return false; Status(); return true;
                case "npcs": Npcs(rest); return true;
                case "quests": if (a.Length > 0) return false; Quests(); return true;
                case "phone":
                {
                    if (a.Length > 1) return false;
                    // With no argument the command opens the conversation of the npc with id
                    // "mick"; an unknown id, or an npc without a conversation, returns false.
                    var npc = Game.FindNpc(a.Length == 0 ? "mick" : a[0]);
                    if (npc == null || npc.MSGConversation == null) return false;
                    Phone(npc.MSGConversation);
                    return true;
                }
                case "tap":
                {
                    // `??=` keeps the conversation that `phone` last showed and looks up the
                    // default one only when none has been shown yet.
                    _shownConversation ??= Game.FindNpc("mick")?.MSGConversation;
                    // The button text must equal `rest` exactly, using ordinal, case-sensitive
                    // comparison against the trimmed remainder of the line.
                    var sm = _shownConversation?.Sendables.FirstOrDefault(b => b.Text == rest);
                    if (sm == null) return false;
                    _shownConversation.SelectSendable(sm);
                    // Reporting straight away makes the reply visible now instead of only at
                    // `Game.EndFrame`.
                    MSGConversation.ReportChanges();
                    return true;
                }
                case "sms":
                {
                    // At least two tokens are needed: the npc id and one or more words of text.
                    var npc = a.Length >= 2 ? Game.FindNpc(a[0]) : null;
                    if (npc == null || npc.MSGConversation == null) return false;
                    // The text is `rest` with the leading id cut off, then trimmed and stripped of
                    // surrounding quotes, so `sms mick "hello"` sends `hello`. It is sent as
                    // sender Other, the contact's side of the conversation. Cutting by
                    // `a[0].Length` works because `rest` was trimmed and so begins with that
                    // token.
                    npc.MSGConversation.SendMessage(new Message(rest.Substring(a[0].Length).Trim().Trim('"'), Message.ESenderType.Other));
                    return true;
                }
                case "look": if (a.Length > 0) return false; Look(); return true;
                case "interact":
                {
                    // Candidates must be enabled, within their own MaxInteractionRange, and have a
                    // message containing `rest` in any letter case. An empty `rest` matches every
                    // message, so a bare `interact` picks the nearest usable object.
                    var io = Interactables().Where(i => i.Item1.IsInteractable && i.Item2 <= i.Item1.MaxInteractionRange
                                                        && i.Item1.Message.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0)
                                            .OrderBy(i => i.Item2).Select(i => i.Item1).FirstOrDefault();
                    if (io == null) { Console.WriteLine("nothing to interact with"); return true; }
                    io.StartInteract();
                    return true;
                }
                case "goto":
                {
                    Vector3 to;
                    // A single token is an npc id. The target point is 1.5 m behind the npc and
                    // 0.5 m along world +x, so an npc at (10,0,10) facing +z gives (10.5, 0, 8.5).
                    // Two tokens are x and z.
                    if (a.Length == 1) { var npc = Game.FindNpc(a[0]); if (npc == null) return false; to = npc.transform.position - npc.transform.forward * 1.5f + Vector3.right * 0.5f; }
                    else if (a.Length == 2 && TryXZ(a[0], a[1], out to)) { }
                    else return false;
                    // Height is forced to 0, so the teleport always lands at ground level whatever
                    // y the npc has.
                    PlayerSingleton<PlayerMovement>.Instance.Teleport(new Vector3(to.x, 0f, to.z));
                    return true;
                }
                case "place":
                {
                    var npc = a.Length >= 3 ? Game.FindNpc(a[0]) : null;
                    // The npc lookup runs only when there are at least three tokens, so `a[1]` and
                    // `a[2]` exist before `TryXZ` reads them. A fourth token is accepted only when
                    // it is exactly "indoors".
                    if (npc == null || !TryXZ(a[1], a[2], out var to) || a.Length > 4 || (a.Length == 4 && a[3] != "indoors")) return false;
                    npc.Movement.Warp(to);
                    // Leaving out "indoors" clears the flag as well, so every `place` sets
                    // `isInBuilding` one way or the other.
                    npc.isInBuilding = a.Length == 4;
                    return true;
                }
                case "attack":
                {
                    var npc = a.Length == 1 ? Game.FindNpc(a[0]) : null;
                    if (npc == null) return false;
                    // A fixed, large amount of damage is applied in one call.
                    npc.Health.TakeDamage(1000f, true);
                    return true;
                }
                case "hostile":
                {
                    var npc = a.Length == 1 ? Game.FindNpc(a[0]) : null;
                    if (npc == null) return false;
                    // The npc's combat behaviour is given the local player's network object as its
                    // target and enabled, through its server-side call.
                    npc.Behaviour.CombatBehaviour.SetTargetAndEnable_Server(player.NetworkObject);
                    return true;
                }
                case "spray": return Spray(a);
                case "drag":
                {
                    var npc = a.Length == 3 ? Game.FindNpc(a[0]) : null;
                    if (npc == null || !TryXZ(a[1], a[2], out var to)) return false;
                    var dm = NetworkSingleton<DragManager>.Instance;
                    // A body the drag manager refuses counts as a handled outcome, not a usage
                    // error.
                    if (!dm.StartDragging(npc.Movement.RagdollDraggable)) { Console.WriteLine("that body can't be dragged"); return true; }
                    // `Game.Tick` moves the dragged body toward `DragTarget` each frame and stops
                    // the drag when `DragTo` reports arrival.
                    Game.DragTarget = to;
                    // Frames keep running until the drag ends, with a cap of 9000 frames so a
                    // target that is never reached cannot hang the command.
                    for (int f = 0; f < 30 * 300 && dm.IsDragging; f++) Program.Frame();
                    return true;
                }
                case "jump":
                    // Only a bare `jump` or `jump green` is accepted. With "green" the command
                    // first runs up to 600 frames waiting for the marker to be on the green band,
                    // then jumps whether or not it got there.
                    if (a.Length > 1 || (a.Length == 1 && a[0] != "green")) return false;
                    if (a.Length == 1)
                        for (int f = 0; f < 30 * 20 && !MarkerOnGreen(); f++) Program.Frame();
                    // The flag is set before the single `Frame` call so that the press is
                    // delivered in that frame.
                    Program.PressJump = true;
                    Program.Frame();
                    return true;
                case "screen": if (a.Length > 0) return false; Screen(); return true;
                case "give":
                {
                    int n = 1;
                    var def = a.Length >= 1 && a.Length <= 2 ? Registry.GetItem(a[0]) : null;
                    // The count must be a whole number of at least 1; an unparsable count leaves
                    // `n` at 0 and so is rejected too.
                    if (def == null || (a.Length == 2 && (!int.TryParse(a[1], out n) || n < 1))) return false;
                    PlayerSingleton<PlayerInventory>.Instance.AddItemToInventory(def.GetDefaultInstance(n));
                    return true;
                }
                case "pursuit":
                {
                    // `Enum.TryParse` also accepts numeric strings, so digit-only input is
                    // rejected to allow level names only, in any letter case.
                    if (a.Length != 1 || !Enum.TryParse(a[0], true, out PlayerCrimeData.EPursuitLevel level) || a[0].All(char.IsDigit)) return false;
                    player.CrimeData.SetPursuitLevel(level);
                    return true;
                }
                case "search":
                {
                    if (a.Length > 0) return false;
                    // `First()` throws when the scene has no officer; `Run` catches that and
                    // prints it as an EXCEPTION.
                    var cop = Game.AllNpcs().OfType<PoliceOfficer>().First();
                    cop.BodySearchBehaviour.TargetPlayer = player;
                    // The arrest state is compared before and after the search, so a player who
                    // was already arrested is reported as "clear".
                    bool wasArrested = player.IsArrested;
                    cop.BodySearchBehaviour.ConcludeSearch(true);
                    Console.WriteLine(player.IsArrested && !wasArrested ? "the search failed" : "the search comes back clear");
                    return true;
                }
                case "die": if (a.Length > 0) return false; player.Health.Die(); return true;
                case "arrest": if (a.Length > 0) return false; player.Arrest(); return true;
                case "respawn": if (a.Length > 0) return false; player.Respawn(); return true;
                case "sleep":
                {
                    if (a.Length > 0) return false;
                    var tm = NetworkSingleton<TimeManager>.Instance;
                    tm.StartSleep();
                    // Dead npcs get their sleep-start handling between `StartSleep` and
                    // `EndSleep`, with one frame run before sleep ends and another run after it.
                    foreach (var npc in Game.AllNpcs())
                        if (npc.Health.IsDead) npc.Behaviour.DeadBehaviour.SleepStart();
                    Program.Frame();
                    tm.EndSleep(700);
                    Program.Frame();
                    return true;
                }
                case "time":
                {
                    // Exactly four characters in hhmm form: "0930" parses to 930, 930/100 = 9
                    // hours and 930%100 = 30 minutes. "2460" is rejected because its minutes
                    // exceed 59.
                    if (a.Length != 1 || a[0].Length != 4 || !int.TryParse(a[0], out int t) || t / 100 > 23 || t % 100 > 59) return false;
                    NetworkSingleton<TimeManager>.Instance.SetTime(t);
                    return true;
                }
                case "boards":
                    if (a.Length > 0) return false;
                    // Null boards are skipped, and newlines in a label become " / " so each board
                    // prints on one line.
                    foreach (var b in VMSBoard.All.Where(b => b != null))
                        Console.WriteLine(b.name + ": " + b.Label.text.Replace("\n", " / ") + " [" + ColorName(b.Label.color) + "]");
                    return true;
                case "contacts":
                    if (a.Length > 0) return false;
                    // The answer comes from the S1API contacts-app patch: whether it has custom
                    // npc types, and if so their type names.
                    Console.WriteLine("contacts app: " + (S1API.Internal.Patches.ContactsAppPatches.HasCustomNpcTypes()
                        ? "lists custom NPC types (" + string.Join(", ", S1API.Internal.Patches.ContactsAppPatches.CustomNpcTypes().Select(t => t.Name)) + ")"
                        : "vanilla contacts only"));
                    return true;
                case "coop":
                {
                    if (a.Length > 0) return false;
                    // A second player is simulated by putting a `Player` component on a new object
                    // placed 20 m along +x from the local player.
                    var go = new GameObject("RemotePlayer");
                    go.transform.position = player.transform.position + new Vector3(20f, 0f, 0f);
                    go.AddComponent<Player>().PlayerName = "Friend";
                    Console.WriteLine("a remote player joined at " + Game.Fmt(go.transform.position));
                    return true;
                }
                case "save": if (a.Length > 0) return false; Game.Save(); Console.WriteLine("saved"); return true;
                case "reload":
                case "newgame":
                    if (a.Length > 0) return false;
                    // `reload` and `newgame` share one sequence. The Menu scene is entered first
                    // so the mod sees the scene change, then the world is destroyed and the shown
                    // conversation is forgotten. Next the S1API saveables are unloaded, the world
                    // is rebuilt and the save is loaded (`newgame` wipes it first). Finally the
                    // Main scene is entered and the loading screen runs.
                    Game.LoadScene("Menu");
                    Game.DestroyWorld();
                    _shownConversation = null;
                    S1API.Saveables.Saveable.Unload();
                    Game.BuildWorld();
                    Game.LoadSave(cmd == "newgame");
                    Game.LoadScene("Main");
                    Game.LoadingScreen();
                    return true;
                case "cfg": return Cfg(a);
                default: return false;
            }
        }

        /// <summary>
        /// Both values are parsed with the invariant culture and y is always 0. If either value
        /// fails to parse, `v` is zero and the result is false.
        /// </summary>
        private static bool TryXZ(string x, string z, out Vector3 v)
        {
            v = Vector3.zero;
            if (!float.TryParse(x, NumberStyles.Float, Inv, out float fx) || !float.TryParse(z, NumberStyles.Float, Inv, out float fz)) return false;
            v = new Vector3(fx, 0f, fz);
            return true;
        }

        // ---------- queries ----------

        private static void Status()
        {
            // Prints four lines: player state, hotbar, top-screen banner and the position of the
            // npc whose id is `PSYCHOPATH.ZahirNPC.NpcId`.
            var p = Player.Local;
            var tm = NetworkSingleton<TimeManager>.Instance;
            var hud = Singleton<HUD>.Instance;
            // Cash is rounded to whole units, and the time is zero-padded to four digits, so 800
            // prints as "0800".
            Console.WriteLine("player " + Game.Fmt(p.transform.position) + (p.Health.IsAlive ? " alive" : " dead") + (p.IsArrested ? " arrested" : "")
                + (PlayerSingleton<PlayerMovement>.Instance.CanMove ? "" : " can't-move") + (PlayerSingleton<PlayerMovement>.Instance.CanJump ? "" : " can't-jump")
                + " pursuit=" + p.CrimeData.CurrentPursuitLevel + " cash=" + NetworkSingleton<MoneyManager>.Instance.cashBalance.ToString("0", Inv)
                + " day=" + tm.ElapsedDays + " time=" + tm.CurrentTime.ToString("0000"));
            var slots = PlayerSingleton<PlayerInventory>.Instance.hotbarSlots;
            // Slots are numbered from 1 and an empty slot prints "-"; for example "[1:goldbar x2
            // locked]".
            Console.WriteLine("hotbar " + string.Join(" ", slots.Select((s, i) => "[" + (i + 1) + ":" + (s.ItemInstance == null ? "-" : s.ItemInstance.ID + " x" + s.Quantity + (s.IsRemovalLocked ? " locked" : "")) + "]")));
            Console.WriteLine("banner " + (hud.TopScreenTextShown ? hud.TopScreenText.Replace("\n", " / ") : "(none)"));
            var z = Game.FindNpc(PSYCHOPATH.ZahirNPC.NpcId);
            // A y below -1000 is printed as "parked" instead of a position and distance.
            Console.WriteLine("zahir " + (z == null ? "none" : z.transform.position.y < -1000f ? "parked" : Game.Fmt(z.transform.position)
                + " " + Vector3.Distance(z.transform.position, p.transform.position).ToString("0.0", Inv) + " m from the player"));
        }

        /// <summary>
        /// The filter is matched against the whole formatted line. It can therefore pick out ids,
        /// names or state words such as "dead" or "indoors", and an empty filter lists every npc.
        /// </summary>
        private static void Npcs(string filter)
        {
            var p = Player.Local.transform.position;
            foreach (var n in Game.AllNpcs())
            {
                // `AllNpcs` scans scene objects, so the line ends with a flag when an npc is
                // present but missing from `NPCManager.NPCRegistry`. A missing avatar or emotion
                // manager prints emotion "-".
                string line = n.ID + " \"" + n.FullName + "\" " + Game.Fmt(n.transform.position)
                    + (n.Health.IsDead ? " dead" : n.Health.IsKnockedOut ? " knocked-out" : " alive")
                    + (n.IsVisible ? " visible" : " hidden") + (n.isInBuilding ? " indoors" : "")
                    + " speed=" + n.Movement.MoveSpeedMultiplier.ToString("0.##", Inv)
                    + " emotion=" + (n.Avatar?.EmotionManager?.CurrentEmotion ?? "-")
                    + " dist=" + Vector3.Distance(n.transform.position, p).ToString("0.0", Inv)
                    + (NPCManager.NPCRegistry.Contains(n) ? "" : " (not in registry)");
                if (line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) Console.WriteLine(line);
            }
        }

        private static void Quests()
        {
            // Null quests and null entries are skipped, not printed.
            foreach (var q in Quest.Quests.Where(q => q != null))
            {
                Console.WriteLine("quest \"" + q.title + "\" " + q.QuestState);
                foreach (var e in q.Entries.Where(e => e != null))
                {
                    // The marker position comes from the PoI object when one exists, otherwise
                    // from `PoILocation`.
                    Vector3 m = e.PoI != null ? e.PoI.transform.position : e.PoILocation.position;
                    Console.WriteLine("  entry \"" + e.Title + "\" " + e.State + (e.State == EQuestState.Completed ? " done" : "")
                        + " marker " + Game.Fmt(m) + (e.IsShown ? " shown" : " hidden"));
                }
            }
        }

        private static void Phone(MSGConversation c)
        {
            // Remembered so that a later `tap` presses buttons in this conversation.
            _shownConversation = c;
            Console.WriteLine("conversation " + c.contactName + " (" + c.messageHistory.Count + " messages)");
            // Only Player-sent messages show as "you"; every other sender shows the contact name.
            foreach (var m in c.messageHistory) Console.WriteLine("  " + (m.sender == Message.ESenderType.Player ? "you" : c.contactName) + ": " + m.text.Replace("\n", " / "));
            Console.WriteLine("  buttons: " + (c.Sendables.Count == 0 ? "(none)" : string.Join(" ", c.Sendables.Select(b => "[" + b.Text + "]"))));
        }

        /// <summary>
        /// Every InteractableObject in the scene is paired with its straight-line distance to the
        /// player. The list is unsorted and is filtered by `look` and `interact` in different ways.
        /// </summary>
        private static List<Tuple<InteractableObject, float>> Interactables()
        {
            var p = Player.Local.transform.position;
            return UnityEngine.Object.FindObjectsOfType<InteractableObject>()
                .Select(i => Tuple.Create(i, Vector3.Distance(p, i.transform.position))).ToList();
        }

        private static void Look()
        {
            // `look` uses a fixed 5 m radius and lists disabled objects too, nearest first;
            // `interact` uses each object's own range instead.
            foreach (var i in Interactables().Where(i => i.Item2 <= 5f).OrderBy(i => i.Item2))
                Console.WriteLine("\"" + i.Item1.Message + "\" " + i.Item2.ToString("0.0", Inv) + " m " + (i.Item1.IsInteractable ? "enabled" : "disabled"));
        }

        private static void Screen()
        {
            // `GUI.Drawn` is cleared at the start of each `Game.Gui`, so this lists only what the
            // latest GUI pass drew.
            if (GUI.Drawn.Count == 0) { Console.WriteLine("(nothing drawn)"); return; }
            foreach (var d in GUI.Drawn)
                Console.WriteLine(d.Kind + " " + d.Rect.x.ToString("0", Inv) + "," + d.Rect.y.ToString("0", Inv) + " " + d.Rect.width.ToString("0", Inv) + "x" + d.Rect.height.ToString("0", Inv)
                    + " " + ColorName(d.Color) + (d.Text != null ? " \"" + d.Text + "\"" : ""));
        }

        /// <summary>The minigame's marker (4 px wide) stands inside its green band.</summary>
        private static bool MarkerOnGreen()
        {
            // The band is the first drawn rectangle that is mostly green and wider than 4 px; the
            // marker is the first one exactly 4 px wide.
            var green = GUI.Drawn.FirstOrDefault(d => d.Color.g > 0.6f && d.Color.r < 0.4f && d.Rect.width > 4f);
            var marker = GUI.Drawn.FirstOrDefault(d => Mathf.Approximately(d.Rect.width, 4f));
            if (green == null || marker == null) return false;
            // The marker's centre is its x plus 2. It must lie more than 2 px inside both edges of
            // the band: with a band at x 100 and width 50, a marker at 99 (centre 101) fails and
            // one at 110 (centre 112) passes.
            float mx = marker.Rect.x + 2f;
            return mx > green.Rect.x + 2f && mx < green.Rect.xMax - 2f;
        }

        private static string ColorName(Color c)
        {
            // Colours are named by fixed thresholds tested in this order. Any colour that matches
            // none of them prints as rgba with up to two decimals.
            if (c.r > 0.8f && c.g > 0.8f && c.b > 0.8f) return "white";
            if (c.r > 0.8f && c.g > 0.6f && c.b < 0.4f) return "yellow";
            if (c.r > 0.7f && c.g < 0.4f && c.b < 0.4f) return "red";
            if (c.g > 0.6f && c.r < 0.4f) return "green";
            return "rgba(" + c.r.ToString("0.##", Inv) + "," + c.g.ToString("0.##", Inv) + "," + c.b.ToString("0.##", Inv) + "," + c.a.ToString("0.##", Inv) + ")";
        }

        // ---------- painting ----------

        private static bool Spray(string[] a)
        {
            // The shape comes first. The default colour is White for a ring and Red for a
            // scribble, and an optional colour name overrides it; digit-only names are rejected as
            // in `pursuit`.
            if (a.Length < 1 || a.Length > 2 || (a[0] != "ring" && a[0] != "scribble")) return false;
            ESprayColor color = a[0] == "ring" ? ESprayColor.White : ESprayColor.Red;
            if (a.Length == 2 && (!Enum.TryParse(a[1], true, out color) || a[1].All(char.IsDigit))) return false;
            // A spray can only has to be somewhere in the hotbar; nothing here removes it.
            if (!PlayerSingleton<PlayerInventory>.Instance.hotbarSlots.Any(s => s.ItemInstance != null && s.ItemInstance.ID == "spraypaint"))
            { Console.WriteLine("you need a spray can in the hotbar"); return true; }
            var p = Player.Local.transform.position;
            // Only surfaces whose BottomLeftPoint faces mostly upward count as floors (dot with up
            // above 0.7, within about 46°). The nearest is chosen by its centre.
            var surf = UnityEngine.Object.FindObjectsOfType<WorldSpraySurface>()
                .Where(s => s.BottomLeftPoint != null && Vector3.Dot(s.BottomLeftPoint.forward, Vector3.up) > 0.7f)
                .OrderBy(s => Vector3.Distance(s.CenterPoint, p)).FirstOrDefault();
            // A missing surface, or one more than 3 m away, is reported as an outcome, not a usage
            // error.
            if (surf == null || Vector3.Distance(surf.CenterPoint, p) > 3f) { Console.WriteLine("no floor surface within 3 m"); return true; }
            // The centre is in the same units as Width and Height, the units `Px` rounds into
            // stroke points.
            float cx = surf.Width * 0.5f, cy = surf.Height * 0.5f;
            if (a[0] == "ring")
            {
                // The radius is 40% of the shorter side, drawn as 16 chords. For a 20×10 surface
                // the radius is 4 around (10,5), and the first chord runs from (14,5) to about
                // (13.7,6.5), which rounds to (14,7).
                float r = Mathf.Min(surf.Width, surf.Height) * 0.4f;
                for (int i = 0; i < 16; i++)
                {
                    float t0 = i * Mathf.PI * 2f / 16f, t1 = (i + 1) * Mathf.PI * 2f / 16f;
                    surf.AddStroke(new SprayStroke(Px(cx + r * Mathf.Cos(t0), cy + r * Mathf.Sin(t0)), Px(cx + r * Mathf.Cos(t1), cy + r * Mathf.Sin(t1)), color, 4));
                }
            }
            else
            {
                // Three short diagonal strokes, 3 units apart, each from (cx-3+3i, cy-2) to
                // (cx-2+3i, cy+2).
                for (int i = 0; i < 3; i++)
                    surf.AddStroke(new SprayStroke(Px(cx - 3 + i * 3, cy - 2), Px(cx - 2 + i * 3, cy + 2), color, 4));
            }
            Console.WriteLine("painted a " + color.ToString().ToLowerInvariant() + " " + a[0] + " on " + surf.name + " at " + Game.Fmt(surf.CenterPoint));
            return true;
        }

        /// <summary>
        /// Each coordinate is rounded to the nearest integer before becoming a stroke point.
        /// </summary>
        private static UShort2 Px(float x, float y) => new UShort2((ushort)Mathf.RoundToInt(x), (ushort)Mathf.RoundToInt(y));

        // ---------- settings ----------

        /// <summary>Edits the one `key = value` line of UserData/MelonPreferences.cfg, as a player would.</summary>
        private static bool Cfg(string[] a)
        {
            // The file lives in MelonLoader's user-data directory. If it is missing, or the
            // argument count is not two, the command returns false.
            string path = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
            if (a.Length != 2 || !File.Exists(path)) return false;
            var lines = File.ReadAllLines(path).ToList();
            // The key is the text before the first '=' on a line, trimmed; only the first matching
            // line is changed, and an unknown key returns false.
            int i = lines.FindIndex(l => l.Split('=')[0].Trim() == a[0]);
            if (i < 0) return false;
            // true and false are written bare and any other value is quoted, with existing quotes
            // stripped first, so `cfg Name "x"` writes `Name = "x"`. The value is a single token
            // because arguments are split on spaces.
            string value = a[1] == "true" || a[1] == "false" ? a[1] : "\"" + a[1].Trim('"') + "\"";
            // The matched line is rewritten in full as "key = value"; every other line is written
            // back unchanged.
            lines[i] = a[0] + " = " + value;
            File.WriteAllLines(path, lines);
            // A new stamp even within the same clock tick of the last write.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(1));
            Console.WriteLine("cfg " + a[0] + " = " + value);
            return true;
        }
    }
}
