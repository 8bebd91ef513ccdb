// Stand-in for S1API's Saveable: [SaveableField] fields kept as JSON files in the loaded save's folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using Newtonsoft.Json;

namespace S1API.Saveables
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SaveableField : Attribute
    {
        public string SaveName { get; }

        public SaveableField(string saveName)
        {
            SaveName = saveName;
        }
    }

    public abstract class Saveable
    {
        private static readonly List<Saveable> _all = new List<Saveable>();

        // The save folder now loaded (null while none is).
        public static string SaveFolder { get; private set; }

        protected Saveable()
        {
            _all.Add(this);
            if (SaveFolder != null) Load();
        }

        // Host: a save was loaded from this folder; every Saveable reads its data (OnLoaded, or OnCreated when it holds none).
        public static void LoadAll(string saveFolder)
        {
            SaveFolder = saveFolder;
            foreach (var s in _all.ToArray()) s.Load();
        }

        // Host: the game saves into the loaded folder; every Saveable writes its fields, then OnSaved.
        public static void SaveAll()
        {
            if (SaveFolder == null) return;
            foreach (var s in _all.ToArray()) s.Save();
        }

        // Host: back to the menu, no save loaded.
        public static void Unload() { SaveFolder = null; }

        public string DataFolder => Path.Combine(SaveFolder, "Mods", GetType().Name);

        private IEnumerable<(FieldInfo Field, string Name)> Fields()
        {
            for (var t = GetType(); t != null && t != typeof(Saveable); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = f.GetCustomAttribute<SaveableField>();
                    if (a != null) yield return (f, a.SaveName);
                }
        }

        private void Load()
        {
            bool any = false;
            foreach (var (f, name) in Fields())
            {
                var path = Path.Combine(DataFolder, name + ".json");
                if (!File.Exists(path)) continue;
                try
                {
                    f.SetValue(this, JsonConvert.DeserializeObject(File.ReadAllText(path), f.FieldType));
                    any = true;
                }
                catch (Exception e) { MelonLogger.Error("[S1API] Failed to load " + path + ": " + e.Message); }
            }
            try
            {
                if (any) OnLoaded();
                else OnCreated();
            }
            catch (Exception e) { MelonLogger.Error("[S1API] " + GetType().Name + (any ? ".OnLoaded: " : ".OnCreated: ") + e); }
        }

        private void Save()
        {
            Directory.CreateDirectory(DataFolder);
            foreach (var (f, name) in Fields())
                File.WriteAllText(Path.Combine(DataFolder, name + ".json"), JsonConvert.SerializeObject(f.GetValue(this), Formatting.Indented));
            try { OnSaved(); }
            catch (Exception e) { MelonLogger.Error("[S1API] " + GetType().Name + ".OnSaved: " + e); }
        }

        protected virtual void OnLoaded() { }
        protected virtual void OnSaved() { }
        protected virtual void OnCreated() { }
    }
}
