// The game's part of the host: the world, its per-frame work, scenes and the save folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dragging;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Static host for the game side: it builds the world, runs the game's per-frame work, switches
    /// scenes and reads and writes the single save slot.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// The navmesh covers a square from -150 to +150 on both x and z.
        /// </summary>
        public const float LandHalf = 150f;
        /// <summary>
        /// Places the shop, its dead drop and the npc with id "mick", and the town grid leaves
        /// empty the slots that lie close to it.
        /// </summary>
        public static readonly Vector3 PawnShopFront = new Vector3(-67f, 0f, 55f);
        public static string Scene;
        /// <summary>
        /// There is always one fixed save folder under `Program.GameDir`.
        /// </summary>
        public static string SaveFolder => Path.Combine(Program.GameDir, "Saves", "Save1");
        /// <summary>The body being dragged and where to, while `drag` runs.</summary>
        public static Vector3 DragTarget;

        // The people of the town: one per kill order (ids first_last), Mick, and the rest.
        private static readonly string[] Townsfolk =
        {
            "Kyle Cooley", "Austin Steiner", "Kathy Henderson", "Jackie Stevenson", "Trent Sherman", "Carl Bundy",
            "Anna Chesterfield", "Jessi Waters", "Jack Knight", "Alison Knight", "Beth Penn", "Ludwig Brandt",
            "Peggy Carver", "Donna Martin", "Sam Thompson", "Chloe Bowers", "Elizabeth Homley", "Geraldine Moss",
            "Joyce Pike", "Keith Stone", "Kim Webb", "Jerry Flint", "Doris Rowe", "Billy Kramer", "Bruce Norton",
            "Charles Rowland", "Dean Hart", "George Lake", "Harold Colt", "Jennifer Vance", "Lucy Quill",
            "Louis Dale", "Meg Frost",
        };

        /// <summary>
        /// The network manager is marked DontDestroyOnLoad, so `DestroyWorld` leaves it in place.
        /// The installed factory lets S1API create npcs through `NPCFactory` and then applies the
        /// requested rotation.
        /// </summary>
        public static void SetNetwork(bool server)
        {
            var nm = new GameObject("NetworkManager").AddComponent<Il2CppFishNet.Managing.NetworkManager>();
            nm.IsServer = server;
            Object.DontDestroyOnLoad(nm.gameObject);
            Il2CppFishNet.InstanceFinder.NetworkManager = nm;
            S1API.Entities.NPC.GameNpcFactory = (id, first, last, pos, rot) =>
            {
                var npc = NPCFactory.Create<NPC>(id, first, last, pos);
                npc.transform.rotation = rot;
                return npc;
            };
        }

        // ---------- the world ----------

        public static void BuildWorld()
        {
            // Clearing first keeps a rebuild from stacking a second area on top; the area is the
            // 300×300 square centred on the origin.
            NavMesh.Areas.Clear();
            NavMesh.Areas.Add(new Rect(-LandHalf, -LandHalf, 2 * LandHalf, 2 * LandHalf));

            // Every singleton manager sits on one root object, so `DestroyWorld` removes all of
            // them together.
            var managers = new GameObject("Managers");
            var registry = managers.AddComponent<Registry>();
            managers.AddComponent<HUD>().topScreenText_Background = new GameObject("TopScreenBg").AddComponent<RectTransform>();
            managers.AddComponent<NotificationsManager>();
            managers.AddComponent<MoneyManager>();
            var time = managers.AddComponent<TimeManager>();
            // A new world starts on day 1 at 800; `LoadSave` overwrites both when a save file
            // exists.
            time.ElapsedDays = 1; time.SetTime(800);
            managers.AddComponent<DragManager>();
            managers.AddComponent<EyelidOverlay>().Canvas = new GameObject("EyelidCanvas").AddComponent<Canvas>();
            managers.AddComponent<GameplayMenu>();
            managers.AddComponent<CompassManager>();
            managers.AddComponent<GraffitiManager>();
            managers.AddComponent<Phone>();
            managers.AddComponent<MapApp>().PoIContainer = new GameObject("PoIContainer").AddComponent<RectTransform>();

            var player = new GameObject("Player");
            player.AddComponent<Player>();
            player.AddComponent<PlayerMovement>();
            player.AddComponent<PlayerInventory>();

            AddItem<StorableItemDefinition>(registry, "goldbar", "Gold Bar", null);
            AddItem<StorableItemDefinition>(registry, "spraypaint", "Spray Paint", null);
            AddItem<StorableItemDefinition>(registry, "bomb", "Bomb", null);
            // The equippable object is a small cylinder with a Rigidbody. It is kept inactive, so
            // `Tick` skips it and never calls Update on it.
            var bottle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            bottle.name = "OldManJimmys";
            bottle.transform.localScale = new Vector3(0.08f, 0.15f, 0.08f);
            bottle.AddComponent<Rigidbody>();
            bottle.SetActive(false);
            AddItem<StorableItemDefinition>(registry, "oldmanjimmys", "Old Man Jimmy's", bottle.AddComponent<Equippable>());
            var bat = new GameObject("BaseballBat");
            bat.SetActive(false);
            AddItem<StorableItemDefinition>(registry, "baseballbat", "Baseball Bat", bat.AddComponent<Equippable_MeleeWeapon>());

            // Land people on a 40 m grid, skipping the slot beside the pawn shop.
            int slot = 0;
            // People are placed on a grid of 6 columns, 40 m apart, starting at (-100,-100): slot
            // 0 is (-100,0,-100) and slot 6 is (-100,0,-60). The slot counter also advances past
            // skipped slots, so (-60,0,60), only 8.6 m from the shop front, stays empty.
            foreach (string name in Townsfolk)
            {
                Vector3 pos;
                do { pos = new Vector3(-100f + 40f * (slot % 6), 0f, -100f + 40f * (slot / 6)); slot++; }
                while (Vector3.Distance(pos, PawnShopFront) < 20f);
                string[] parts = name.Split(' ');
                // The id is the full name in lower case with an underscore for the space.
                NPCFactory.Create<NPC>(name.ToLowerInvariant().Replace(' ', '_'), parts[0], parts[1], pos);
            }
            // Placed 2 m along +z from the shop front, and passed to the pawn-shop interface
            // below.
            var mick = NPCFactory.Create<Mick>("mick", "Mick", "Lubbin", PawnShopFront + new Vector3(0f, 0f, 2f));
            NPCFactory.Create<Supplier>("shirley_watts", "Shirley", "Watts", new Vector3(130f, 0f, -130f));
            NPCFactory.Create<Employee>("fiona_hale", "Fiona", "Hale", new Vector3(130f, 0f, 130f));
            var cop = NPCFactory.Create<PoliceOfficer>("officer_howard", "Greg", "Howard", new Vector3(0f, 0f, -130f));
            NPCFactory.Create<NPC>("tom_reed", "Tom", "Reed", new Vector3(-130f, 0f, 0f));
            NPCFactory.Create<NPC>("nora_lane", "Nora", "Lane", new Vector3(130f, 0f, 0f));

            // Pawn shop front with its dead drop.
            var shop = new GameObject("PawnShop");
            shop.transform.position = PawnShopFront;
            shop.AddComponent<PawnShopInterface>().PawnShopNPC = mick;
            var drop = new GameObject("PawnShopDeadDrop");
            drop.transform.position = PawnShopFront + new Vector3(2f, 0f, 0f);
            drop.AddComponent<DeadDrop>().DeadDropName = "Pawn shop dead drop";

            // A wall the game paints on: the template the mod clones for floor surfaces.
            var wall = new GameObject("GraffitiWall");
            wall.transform.position = new Vector3(30f, 0f, 10f);
            wall.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            var bl = new GameObject("BottomLeftPoint");
            bl.transform.SetParent(wall.transform, false);
            wall.AddComponent<WorldSpraySurface>().BottomLeftPoint = bl.transform;

            // Curfew boards.
            var boards = new List<VMSBoard>();
            // Three boards, 50 m apart along x at z 30, each with a white TextMeshPro label.
            for (int i = 0; i < 3; i++)
            {
                var b = new GameObject("VMSBoard" + (i + 1));
                b.transform.position = new Vector3(-50f + 50f * i, 0f, 30f);
                b.AddComponent<TextMeshPro>().color = Color.white;
                boards.Add(b.AddComponent<VMSBoard>());
            }
            var curfew = managers.AddComponent<CurfewManager>();
            curfew.VMSBoards = boards.ToArray();
            // One minute pass is run so the boards get their first text, then board and
            // conversation changes are reported.
            curfew.OnUncappedMinPass();
            VMSBoard.ReportChanges();
            MSGConversation.ReportChanges();
        }

        /// <summary>
        /// Creates a definition asset, fills its id, name and equippable (which may be null) and
        /// adds it to the registry that `Registry.GetItem` searches.
        /// </summary>
        private static void AddItem<T>(Registry registry, string id, string name, Equippable equippable) where T : ItemDefinition
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.ID = id; def.Name = name; def.Equippable = equippable;
            registry.AddToRegistry(def);
        }

        /// <summary>The Main scene unloads: every scene object goes, as do the game's registries.</summary>
        public static void DestroyWorld()
        {
            // Only root objects not marked DontDestroyOnLoad are destroyed, and their children go
            // with them. The array copy is needed because destroying objects changes
            // `GameObject.All` while it is being walked.
            foreach (var go in GameObject.All.ToArray())
                if (go != null && go.transform.parent == null && !go.dontDestroyOnLoad) Object.DestroyImmediate(go);
            // The static registries would otherwise keep destroyed objects. Clearing `_spawned`
            // means SPAWN events are printed again for the new world.
            NPCManager.NPCRegistry.Clear();
            Player.PlayerList.Clear();
            Player.Local = null;
            VMSBoard.All.Clear();
            DeadDrop.DeadDrops.Clear();
            MSGConversation.All.Clear();
            Quest.Quests.Clear();
            _spawned.Clear();
        }

        public static void LoadScene(string name)
        {
            Scene = name;
            // Main is scene index 1 and every other name is 0. An exception thrown by the mod is
            // printed, not passed on to the caller.
            int index = name == "Main" ? 1 : 0;
            try { Program.Mod.OnSceneWasLoaded(index, name); }
            catch (Exception e) { Events.Print("EXCEPTION", e.Message); }
        }

        /// <summary>The load screen: the world runs 2 s before the player takes control.</summary>
        public static void LoadingScreen() => Program.Run(2f);

        // ---------- saves ----------

        private sealed class GameSave
        {
            /// <summary>
            /// The JSON shape of Game.json; property names are written as they appear here.
            /// </summary>
            public int Day { get; set; }
            public int Time { get; set; }
            public float Cash { get; set; }
            /// <summary>
            /// The player's position as x, y, z.
            /// </summary>
            public float[] Player { get; set; }
            /// <summary>
            /// One entry per hotbar slot, "id|quantity" for a filled slot and an empty string for
            /// an empty one.
            /// </summary>
            public List<string> Hotbar { get; set; } = new List<string>();
            /// <summary>
            /// Message history keyed by npc id, each message prefixed "P:" for the player or "O:"
            /// for the other side.
            /// </summary>
            public Dictionary<string, List<string>> Messages { get; set; } = new Dictionary<string, List<string>>();
        }

        private static string GameFile => Path.Combine(SaveFolder, "Game.json");

        /// <summary>Loads the save folder (a new one when there is none, or for a new game).</summary>
        public static void LoadSave(bool newGame)
        {
            // A new game deletes the whole folder, S1API saveable data included, before recreating
            // it empty.
            if (newGame && Directory.Exists(SaveFolder)) Directory.Delete(SaveFolder, true);
            Directory.CreateDirectory(SaveFolder);
            if (File.Exists(GameFile))
            {
                var s = JsonSerializer.Deserialize<GameSave>(File.ReadAllText(GameFile));
                var tm = NetworkSingleton<TimeManager>.Instance;
                tm.ElapsedDays = s.Day; tm.SetTime(s.Time);
                NetworkSingleton<MoneyManager>.Instance.cashBalance = s.Cash;
                // A save without a position leaves the player where the world placed them.
                if (s.Player != null) Player.Local.transform.position = new Vector3(s.Player[0], s.Player[1], s.Player[2]);
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                // Slots are matched by index up to the shorter of the two lists, and ids the
                // registry does not know are skipped.
                for (int i = 0; i < s.Hotbar.Count && i < inv.hotbarSlots.Count; i++)
                {
                    string[] p = s.Hotbar[i].Split('|');
                    var def = Registry.GetItem(p[0]);
                    if (def != null) inv.hotbarSlots[i].SetStoredItem(def.GetDefaultInstance(int.Parse(p[1])));
                }
                foreach (var npc in NPCManager.NPCRegistry)
                    if (npc.MSGConversation != null && s.Messages.TryGetValue(npc.ID, out var msgs))
                        foreach (string m in msgs)
                            npc.MSGConversation.messageHistory.Add(new Message(m.Substring(2), m[0] == 'P' ? Message.ESenderType.Player : Message.ESenderType.Other));
                MSGConversation.ReportChanges();
            }
            // S1API saveables load on every call, even when Game.json does not exist.
            S1API.Saveables.Saveable.LoadAll(SaveFolder);
        }

        public static void Save()
        {
            // The game state is written to Game.json first, then S1API saves its own data.
            Directory.CreateDirectory(SaveFolder);
            var tm = NetworkSingleton<TimeManager>.Instance;
            var p = Player.Local.transform.position;
            var s = new GameSave
            {
                Day = tm.ElapsedDays, Time = tm.CurrentTime,
                Cash = NetworkSingleton<MoneyManager>.Instance.cashBalance,
                Player = new[] { p.x, p.y, p.z },
            };
            foreach (var slot in PlayerSingleton<PlayerInventory>.Instance.hotbarSlots)
                s.Hotbar.Add(slot.ItemInstance != null ? slot.ItemInstance.ID + "|" + slot.Quantity : "");
            foreach (var npc in NPCManager.NPCRegistry)
                if (npc.MSGConversation != null && npc.MSGConversation.messageHistory.Count > 0)
                    s.Messages[npc.ID] = npc.MSGConversation.messageHistory.Select(m => (m.sender == Message.ESenderType.Player ? "P:" : "O:") + m.text).ToList();
            File.WriteAllText(GameFile, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
            S1API.Saveables.Saveable.SaveAll();
        }

        // ---------- frames ----------

        private static readonly HashSet<GameObject> _spawned = new HashSet<GameObject>();
        /// <summary>
        /// Caches the reflected Update method per component type, including null for types that
        /// have none, so each type is looked up only once.
        /// </summary>
        private static readonly Dictionary<Type, System.Reflection.MethodInfo> _updates = new Dictionary<Type, System.Reflection.MethodInfo>();

        /// <summary>The game's own per-frame work.</summary>
        public static void Tick(float dt)
        {
            // Order within a frame: time, compass, dead-npc ticks, Update on every active
            // component, then drag movement.
            Safe(() => NetworkSingleton<TimeManager>.Instance?.Tick(dt));
            Safe(() => Singleton<CompassManager>.Instance?.UpdateElements());
            // Only npcs that are dead and have a dead behaviour get its active tick.
            foreach (var npc in AllNpcs())
                if (npc.Health != null && npc.Health.IsDead && npc.Behaviour?.DeadBehaviour != null)
                    Safe(() => npc.Behaviour.DeadBehaviour.OnActiveTick());
            // Unity's Update on every active component that has one.
            foreach (var go in GameObject.All.ToArray())
            {
                // Objects that are inactive in the hierarchy and disabled components are skipped,
                // as Unity does for Update.
                if (go == null || !go.activeInHierarchy) continue;
                foreach (var c in go.GetComponents<MonoBehaviour>())
                {
                    if (c == null || !c.enabled) continue;
                    var t = c.GetType();
                    if (!_updates.TryGetValue(t, out var m))
                        _updates[t] = m = t.GetMethod("Update", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    // Each call goes through `Safe`, so a component that throws does not stop the
                    // rest of the frame.
                    if (m != null) Safe(() => m.Invoke(c, null));
                }
            }
            var dm = NetworkSingleton<DragManager>.Instance;
            // When `DragTo` reports arrival the drag stops, which ends the frame loop in the
            // `drag` command.
            if (dm != null && dm.IsDragging && dm.DragTo(DragTarget)) dm.StopDragging(Vector3.zero);
        }

        /// <summary>
        /// Drawing records are cleared and a Repaint event is set before the callback runs, so
        /// `GUI.Drawn` holds only this pass for `screen` and `MarkerOnGreen`.
        /// </summary>
        public static void Gui(Action onGui)
        {
            GUI.Drawn.Clear();
            Event.current = new Event(EventType.Repaint);
            try { onGui(); } catch (Exception e) { Events.Print("EXCEPTION", e.Message); }
        }

        public static void EndFrame()
        {
            // Closes the frame: input state is advanced, board and conversation changes are
            // reported, and new objects whose names start with "PSYCHOPATH_" are announced.
            Input.EndFrame();
            VMSBoard.ReportChanges();
            MSGConversation.ReportChanges();
            foreach (var go in GameObject.All.ToArray())
                if (go != null && go.name.StartsWith("PSYCHOPATH_") && _spawned.Add(go))
                    Events.Print("SPAWN", go.name + " at " + Fmt(go.transform.position));
            // Destroyed objects compare equal to null and are dropped here, so the set does not
            // keep them.
            _spawned.RemoveWhere(g => g == null);
        }

        private static void Safe(Action a)
        {
            try { a(); }
            catch (System.Reflection.TargetInvocationException e) { Events.Print("EXCEPTION", e.InnerException?.GetType().Name + ": " + e.InnerException?.Message); }
            catch (Exception e) { Events.Print("EXCEPTION", e.GetType().Name + ": " + e.Message); }
        }

        // ---------- lookups ----------

        /// <summary>Every NPC in the scene, registered or not.</summary>
        public static List<NPC> AllNpcs() =>
            GameObject.All.Where(g => g != null).Select(g => g.GetComponent<NPC>()).Where(n => n != null).ToList();

        /// <summary>
        /// The first npc whose id matches in any letter case, or null when there is none.
        /// </summary>
        public static NPC FindNpc(string id) =>
            AllNpcs().FirstOrDefault(n => string.Equals(n.ID, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Prints a vector with one decimal per axis, using the invariant culture.
        /// </summary>
        public static string Fmt(Vector3 v) =>
            "(" + v.x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ", "
                + v.y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ", "
                + v.z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}
