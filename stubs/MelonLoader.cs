// Stand-in for MelonLoader, the mod loader (not served): the melon with its callbacks, logger and
// registration, and the preferences, saved to UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The version and author arguments are dropped in this stub, whereas MelonLoader's
        /// MelonInfoAttribute keeps them as Version and Author.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; }
        public Type SystemType { get; }
        public string Name { get; }
    }

    public sealed class MelonEvent
    {
        private Action _subscribers;
        public void Subscribe(Action action) => _subscribers += action;
        internal void Invoke() => _subscribers?.Invoke();
    }

    public abstract class MelonMod
    {
        private static readonly List<MelonMod> Registered = new();
        private MelonLogger.Instance _logger;
        private HarmonyLib.Harmony _harmony;

        public static IReadOnlyList<MelonMod> RegisteredMelons => Registered;
        public MelonInfoAttribute Info { get; protected set; }
        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Info?.Name);
        public HarmonyLib.Harmony HarmonyInstance => _harmony ??= new HarmonyLib.Harmony(Info?.Name ?? GetType().FullName);
        public MelonEvent OnUnregister { get; } = new();

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }

        /// <summary>Creates the melon that the assembly's MelonInfo names, as the loader does.</summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            return mod;
        }

        public void Register() { if (!Registered.Contains(this)) Registered.Add(this); }
        public void Unregister() { if (Registered.Remove(this)) OnUnregister.Invoke(); }
    }

    public static class MelonLogger
    {
        /// <summary>Prints "[Mod name] text" to the console, warnings and errors marked.</summary>
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; init; }
        public abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; init; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        /// <summary>A value saved on an earlier run wins over the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T value, string displayName = null, string description = null)
        {
            // Only a FormatException is swallowed here; displayName and description are ignored,
            // while MelonLoader stores both on the entry.
            try { if (MelonPreferences.Saved(Identifier + "." + identifier) is string s) value = (T)Convert.ChangeType(s, typeof(T)); }
            catch (FormatException) { }
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = value };
            Entries.Add(entry);
            return entry;
        }
    }

    /// <summary>Each line of the file is "Category.Entry = value". A category is made anew on each start.</summary>
    public static class MelonPreferences
    {
        public const string Path = "UserData/MelonPreferences.cfg";
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
            => Categories[identifier] = new MelonPreferences_Category { Identifier = identifier };
        public static MelonPreferences_Category GetCategory(string identifier) => Categories.GetValueOrDefault(identifier);

        public static void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            // MelonLoader writes this file as TOML with one [Category] table per category; this
            // stub writes the flat lines instead.
            File.WriteAllLines(Path, Categories.Values.SelectMany(c => c.Entries.Select(e => $"{c.Identifier}.{e.Identifier} = {e.BoxedValue}")));
        }

        internal static string Saved(string key)
            => File.Exists(Path) ? File.ReadLines(Path).Select(l => l.Split(" = ", 2)).FirstOrDefault(p => p.Length == 2 && p[0] == key)?[1] : null;
    }
}
