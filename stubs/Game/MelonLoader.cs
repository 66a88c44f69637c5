// Stand-in for MelonLoader: the mod base class, its logger, the preferences kept in UserData/MelonPreferences.cfg,
// and the loading MelonLoader does (mods folder, MelonInfo, Harmony PatchAll, initialisation).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Version and author are dropped in this stub; MelonLoader's attribute keeps both as
        /// properties of its own.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }

        // Loads every assembly of the folder, then starts each one's MelonInfo type: logger, Harmony patches,
        // OnInitializeMelon; OnLateInitializeMelon once all are started. Preferences are saved after that.
        internal static List<MelonMod> LoadAll(string folder)
        {
            Directory.CreateDirectory(folder);
            List<Assembly> assemblies = Directory.GetFiles(folder, "*.dll").OrderBy(f => f).Select(f => Assembly.LoadFrom(Path.GetFullPath(f))).ToList();
            var mods = new List<MelonMod>();
            foreach (Assembly asm in assemblies)
            {
                MelonInfoAttribute info = asm.GetCustomAttribute<MelonInfoAttribute>();
                if (info == null) continue;
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mod.LoggerInstance = new MelonLogger.Instance(info.Name);
                new Harmony(info.Name).PatchAll(asm);
                mod.OnInitializeMelon();
                mods.Add(mod);
            }
            foreach (MelonMod mod in mods) mod.OnLateInitializeMelon();
            MelonPreferences.Save();
            return mods;
        }
    }

    public static class MelonLogger
    {
        // Writes to standard output, marking warnings and errors.
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
            public void Warning(string txt) => Msg("[Warning] " + txt);
            public void Error(string txt) => Msg("[Error] " + txt);
        }
    }

    // A [Category] section of Name = value lines; values stored there replace the defaults.
    public static class MelonPreferences
    {
        private const string FilePath = "UserData/MelonPreferences.cfg";
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static Dictionary<string, string> _stored;

        /// <summary>
        /// The display name is ignored here, whereas MelonLoader stores it on the category it
        /// creates.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            var category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        internal static string Stored(string category, string entry)
        {
            if (_stored == null)
            {
                _stored = new Dictionary<string, string>();
                string section = "";
                // The file is read here as plain Name = value lines under [section] headers, with
                // the surrounding quotes trimmed; MelonLoader parses it as TOML, with escapes and
                // typed values.
                foreach (string line in File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0])
                {
                    string l = line.Trim();
                    int eq = l.IndexOf('=');
                    if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2);
                    else if (eq > 0) _stored[section + "." + l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim().Trim('"');
                }
            }
            return _stored.TryGetValue(category + "." + entry, out string value) ? value : null;
        }

        internal static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, Categories.SelectMany(c => c.Entries.Select(e => e.Line).Prepend($"[{c.Identifier}]").Append("")));
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly string Identifier;
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// <summary>
        /// Display name and description are ignored in this stub; MelonLoader keeps both on the
        /// entry as its DisplayName and Description.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            string stored = MelonPreferences.Stored(Identifier, identifier);
            try
            {
                if (stored != null) entry.Value = (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public abstract object BoxedValue { get; }
        internal string Line => BoxedValue is string s ? $"{Identifier} = \"{s}\""
            : $"{Identifier} = {Convert.ToString(BoxedValue, CultureInfo.InvariantCulture).ToLowerInvariant()}";
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }
}
