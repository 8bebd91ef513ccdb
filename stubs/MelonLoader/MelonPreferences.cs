// Stand-in for MelonLoader's MelonPreferences: categories and entries kept in UserData/MelonPreferences.cfg (TOML).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader.Utils;
using Tomlyn;
using Tomlyn.Model;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        public static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        // What the file held at the last read; tables and keys the mod never created are written back unchanged.
        private static TomlTable _file;

        public static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            EnsureRead();
            var cat = GetCategory(identifier);
            if (cat != null) return cat;
            cat = new MelonPreferences_Category(identifier, display_name ?? identifier);
            Categories.Add(cat);
            return cat;
        }

        public static MelonPreferences_Category GetCategory(string identifier) => Categories.Find(c => c.Identifier == identifier);

        public static void Load()
        {
            _file = ReadFile();
            foreach (var cat in Categories)
                foreach (var e in cat.Entries)
                    if (TryFileValue(cat.Identifier, e.Identifier, e.ValueType, out object v)) e.BoxedValue = v;
        }

        public static void Save()
        {
            EnsureRead();
            var sb = new StringBuilder();
            var written = new HashSet<string>();
            foreach (var cat in Categories)
            {
                written.Add(cat.Identifier);
                var rest = _file.TryGetValue(cat.Identifier, out object t) && t is TomlTable tt ? tt : null;
                sb.Append('[').Append(TomlKey(cat.Identifier)).Append("]\n");
                var keys = new HashSet<string>();
                foreach (var e in cat.Entries)
                {
                    keys.Add(e.Identifier);
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("# ").Append(e.Description.Replace("\n", " ")).Append('\n');
                    sb.Append(TomlLine(e.Identifier, ToToml(e.BoxedValue)));
                }
                if (rest != null)
                    foreach (var kv in rest)
                        if (!keys.Contains(kv.Key)) sb.Append(TomlLine(kv.Key, kv.Value));
                sb.Append('\n');
            }
            foreach (var kv in _file)
            {
                if (written.Contains(kv.Key) || !(kv.Value is TomlTable other)) continue;
                sb.Append('[').Append(TomlKey(kv.Key)).Append("]\n");
                foreach (var okv in other) sb.Append(TomlLine(okv.Key, okv.Value));
                sb.Append('\n');
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, sb.ToString());
            _file = ReadFile();
        }

        internal static bool TryFileValue(string category, string key, Type type, out object value)
        {
            value = null;
            EnsureRead();
            if (!_file.TryGetValue(category, out object t) || !(t is TomlTable table)) return false;
            if (!table.TryGetValue(key, out object raw)) return false;
            try
            {
                if (type.IsEnum) value = Enum.Parse(type, raw.ToString(), true);
                else if (type == typeof(string) && !(raw is string)) return false;
                else if (type == typeof(bool) && !(raw is bool)) return false;
                else value = Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        private static void EnsureRead() { if (_file == null) _file = ReadFile(); }

        private static TomlTable ReadFile()
        {
            if (!File.Exists(FilePath)) return new TomlTable();
            var text = File.ReadAllText(FilePath);
            var doc = Toml.Parse(text, FilePath);
            if (doc.HasErrors)
            {
                MelonLogger.Error("Error reading " + FilePath + ": " + doc.Diagnostics);
                return new TomlTable();
            }
            return doc.ToModel();
        }

        private static object ToToml(object v)
        {
            switch (v)
            {
                case null: return "";
                case Enum en: return en.ToString();
                case int i: return (long)i;
                case float f: return (double)f;
                default: return v;
            }
        }

        private static string TomlLine(string key, object value) => Toml.FromModel(new TomlTable { [key] = value }).TrimEnd('\r', '\n') + "\n";

        private static string TomlKey(string key)
        {
            foreach (char c in key)
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-')) return "\"" + key.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            return key;
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        public readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var existing = Entries.Find(e => e.Identifier == identifier);
            if (existing != null) return (MelonPreferences_Entry<T>)existing;
            var entry = new MelonPreferences_Entry<T>(identifier, display_name ?? identifier, description, default_value);
            if (MelonPreferences.TryFileValue(Identifier, identifier, typeof(T), out object v)) entry.Value = (T)v;
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public abstract Type ValueType { get; }
        public abstract object BoxedValue { get; set; }

        protected MelonPreferences_Entry(string identifier, string displayName, string description)
        {
            Identifier = identifier;
            DisplayName = displayName;
            Description = description;
        }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        /// <summary>
        /// Value is a plain property in this stub, so setting it raises no change event, unlike
        /// MelonLoader's entries, which notify OnEntryValueChanged subscribers.
        /// </summary>
        public T Value { get; set; }
        public override Type ValueType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal MelonPreferences_Entry(string identifier, string displayName, string description, T defaultValue)
            : base(identifier, displayName, description)
        {
            Value = defaultValue;
        }
    }
}
