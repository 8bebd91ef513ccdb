// The start: a console host that does MelonLoader's part (find, create and patch the mod, call
// its hooks every frame) and the game's part (the world, its clock, saves and the player's
// actions as typed commands). See README.md for the flags and commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using MelonLoader.Utils;

namespace Example
{
    public static class Program
    {
        public const float FrameSeconds = 1f / 30f;
        public static MelonMod Mod;
        public static string GameDir;
        public static bool Client;
        /// <summary>SPACE goes down in the next frame.</summary>
        public static bool PressJump;

        public static int Main(string[] args)
        {
            GameDir = Directory.GetCurrentDirectory();
            int seed = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--dir" && i + 1 < args.Length) GameDir = Path.GetFullPath(args[++i]);
                else if (a == "--seed" && i + 1 < args.Length && int.TryParse(args[++i], out int s)) seed = s;
                else if (a == "--client") Client = true;
                else { Console.WriteLine("usage: Example [--dir DIR] [--seed N] [--client]"); return 2; }
            }
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            MelonEnvironment.UserDataDirectory = Path.Combine(GameDir, "UserData");
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            UnityEngine.Random.InitState(seed);
            Events.Attach();
            Game.SetNetwork(!Client);

            LoadMod();
            Game.BuildWorld();
            Game.LoadSave(newGame: false);
            Game.LoadScene("Main");
            Game.LoadingScreen();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                Commands.Run(line);
            }
            return 0;
        }

        // MelonLoader's part: the mod type named by MelonInfo, Harmony PatchAll, OnInitializeMelon.
        private static void LoadMod()
        {
            Assembly asm = typeof(PSYCHOPATH.PSYCHOPATHMod).Assembly;
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            MelonLogger.ModName = info.Name;
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.Info = info;
            new HarmonyLib.Harmony(info.Name).PatchAll(asm);
            Mod.OnInitializeMelon();
        }

        /// <summary>One frame of 1/30 s: the mod's hooks, coroutines and the game's own work.</summary>
        public static void Frame()
        {
            UnityEngine.Time.Advance(FrameSeconds);
            if (PressJump)
            {
                PressJump = false;
                Il2CppScheduleOne.GameInput.PressButton(Il2CppScheduleOne.GameInput.ButtonCode.Jump);
            }
            if (Game.Scene != null)
            {
                Safe(() => Mod.OnUpdate());
                Safe(MelonCoroutines.Step);
                Game.Tick(FrameSeconds);
                Safe(() => Mod.OnLateUpdate());
                Game.Gui(() => Mod.OnGUI());
            }
            Game.EndFrame();
        }

        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameSeconds);
            for (int i = 0; i < frames; i++) Frame();
        }

        private static void Safe(Action a)
        {
            try { a(); } catch (Exception e) { Events.Print("EXCEPTION", e.GetType().Name + ": " + e.Message); }
        }
    }
}
