// Stand-in for MelonLoader's MelonPreferences (MelonLoader.dll), kept as "[Category]" + "Key = value" lines in <UserData>/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelonLoader
{
    public static partial class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }

    public static partial class MelonPreferences
    {
        public static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        // Values as read from the file or set by the host, by category then key; live entries are kept in step.
        internal static readonly Dictionary<string, Dictionary<string, string>> Raw = new Dictionary<string, Dictionary<string, string>>();
        internal static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static bool _loaded;

        /// <summary>
        /// display_name is ignored here. MelonLoader keeps it on the category as its DisplayName.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            EnsureLoaded();
            var cat = GetCategory(identifier);
            if (cat != null) return cat;
            cat = new MelonPreferences_Category(identifier);
            Categories.Add(cat);
            return cat;
        }

        public static MelonPreferences_Category GetCategory(string identifier) => Categories.Find(c => c.Identifier == identifier);

        public static MelonPreferences_Entry GetEntry(string category, string identifier) => GetCategory(category)?.GetEntry(identifier);

        // Host's `pref CATEGORY KEY VALUE`: sets the live entry if it exists, and the stored value either way.
        public static void Set(string category, string identifier, string value)
        {
            EnsureLoaded();
            RawCategory(category)[identifier] = value;
            GetEntry(category, identifier)?.SetFromString(value);
        }

        // Reads the file again (e.g. after the host changed UserDataDirectory) and applies it to the live entries.
        public static void Load()
        {
            Raw.Clear();
            _loaded = true;
            if (File.Exists(FilePath))
            {
                Dictionary<string, string> cur = null;
                foreach (var l in File.ReadAllLines(FilePath))
                {
                    var line = l.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { cur = RawCategory(line.Substring(1, line.Length - 2)); continue; }
                    int eq = line.IndexOf('=');
                    if (cur == null || eq < 0) continue;
                    // Values are kept exactly as written between the '=' and the line end.
                    // MelonLoader reads this file as TOML, so there quoted strings lose their
                    // quotes and arrays are parsed, while here the quotes stay part of the value.
                    cur[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            foreach (var cat in Categories)
                foreach (var e in cat.Entries)
                    if (Raw.TryGetValue(cat.Identifier, out var vals) && vals.TryGetValue(e.Identifier, out var v))
                        try { e.SetFromString(v); } catch { }
        }

        public static void Save()
        {
            EnsureLoaded();
            foreach (var cat in Categories)
                foreach (var e in cat.Entries)
                    RawCategory(cat.Identifier)[e.Identifier] = e.GetValueAsString();
            var sb = new StringBuilder();
            foreach (var kv in Raw)
            {
                sb.Append('[').Append(kv.Key).Append("]\n");
                foreach (var v in kv.Value) sb.Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, sb.ToString());
        }

        internal static void EnsureLoaded()
        {
            if (!_loaded) Load();
        }

        internal static Dictionary<string, string> RawCategory(string category)
        {
            if (!Raw.TryGetValue(category, out var d)) Raw[category] = d = new Dictionary<string, string>();
            return d;
        }
    }

    public partial class MelonPreferences_Category
    {
        public string Identifier { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        public MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// <summary>
        /// display_name and description are dropped here. MelonLoader keeps them on the entry as
        /// DisplayName and Description.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (GetEntry(identifier) is MelonPreferences_Entry<T> existing) return existing;
            Entries.RemoveAll(e => e.Identifier == identifier);
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            Entries.Add(entry);
            MelonPreferences.EnsureLoaded();
            if (MelonPreferences.RawCategory(Identifier).TryGetValue(identifier, out var stored))
                try { entry.SetFromString(stored); } catch { }  // a bad stored value leaves the default
            return entry;
        }

        public MelonPreferences_Entry GetEntry(string identifier) => Entries.Find(e => e.Identifier == identifier);

        public bool DeleteEntry(string identifier)
        {
            MelonPreferences.RawCategory(Identifier).Remove(identifier);
            return Entries.RemoveAll(e => e.Identifier == identifier) > 0;
        }
    }

    public abstract partial class MelonPreferences_Entry
    {
        public string Identifier { get; }

        protected MelonPreferences_Entry(string identifier) { Identifier = identifier; }

        public abstract object BoxedValue { get; set; }

        public void SetFromString(string text)
        {
            var t = ValueType;
            BoxedValue = t == typeof(string) ? text
                : t.IsEnum ? Enum.Parse(t, text, true)
                : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        public string GetValueAsString()
        {
            var v = BoxedValue;
            if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (v is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public abstract Type ValueType { get; }
    }

    public partial class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        public MelonPreferences_Entry(string identifier, T defaultValue) : base(identifier) { Value = defaultValue; }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type ValueType => typeof(T);
    }
}
