// Stand-in for MelonLoader: the mod base with its logger, the MelonInfo attribute, preferences kept in
// UserData/MelonPreferences.cfg, coroutines run on the host's frames, and the host side that loads a
// mod (creates it from MelonInfo, initialises it and applies its Harmony patches), raises scenes and runs frames.
using System.Collections;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using MelonLoader.Utils;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// Messages go to standard output with only the logger's name in front; MelonLoader
            /// also prefixes a timestamp and writes its log file.
            /// </summary>
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
        }
    }

    public abstract class MelonMod
    {
        private static readonly List<MelonMod> Loaded = new();

        public MelonLogger.Instance LoggerInstance { get; private set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }

        /// <summary>Host: starts a new game with the given UserData folder; nothing of an earlier one is kept.</summary>
        internal static void Reset(string userData)
        {
            MelonEnvironment.UserDataDirectory = userData;
            Directory.CreateDirectory(userData);
            Loaded.Clear();
            MelonCoroutines.Clear();
            MelonPreferences.Read();
            UnityEngine.Object.DestroyAll();
        }

        /// <summary>Host: creates the mod that the assembly's MelonInfo names, initialises it and applies its patches.</summary>
        internal static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Loaded.Add(mod);
            mod.OnInitializeMelon();
            if (!Harmony.HasAnyPatches(info.Name)) new Harmony(info.Name).PatchAll(assembly);
            return mod;
        }

        /// <summary>Host: a scene has loaded and then been initialised.</summary>
        internal static void Scene(int buildIndex, string name)
        {
            foreach (var mod in Loaded.ToList()) mod.OnSceneWasLoaded(buildIndex, name);
            foreach (var mod in Loaded.ToList()) mod.OnSceneWasInitialized(buildIndex, name);
        }

        /// <summary>Host: lets the given seconds pass in frames of a tenth of a second.</summary>
        internal static void Run(float seconds, float frame = 0.1f)
        {
            for (var left = seconds; left > 1e-4f; left -= frame)
            {
                Time.Frame(Math.Min(frame, left));
                foreach (var mod in Loaded.ToList()) mod.OnUpdate();
                MelonCoroutines.Step();
            }
        }
    }

    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new();
            public float ResumeAt;
        }

        private static readonly List<Routine> Running = new();

        /// <summary>Runs the coroutine up to its first yield now, then on the host's frames.</summary>
        public static object Start(IEnumerator routine)
        {
            var run = new Routine();
            run.Stack.Push(routine);
            Running.Add(run);
            Advance(run);
            return run;
        }

        internal static void Clear() => Running.Clear();

        internal static void Step()
        {
            foreach (var run in Running.ToList())
                if (Time.time >= run.ResumeAt) Advance(run);
        }

        private static void Advance(Routine run)
        {
            try
            {
                while (run.Stack.Count > 0)
                {
                    var top = run.Stack.Peek();
                    if (!top.MoveNext()) { run.Stack.Pop(); continue; }
                    switch (top.Current)
                    {
                        case WaitForSeconds wait: run.ResumeAt = Time.time + wait.Seconds; return;
                        case IEnumerator inner: run.Stack.Push(inner); continue;
                        default: return;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[MelonLoader] [Error] Coroutine failed: {e}");
                run.Stack.Clear();
            }
            Running.Remove(run);
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new();
        /// <summary>Values read from the file, by category and entry, until an entry claims them.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Stored = new();

        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            var category = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category is null)
            {
                category = new MelonPreferences_Category(identifier, displayName);
                Categories.Add(category);
            }
            return category;
        }

        internal static bool TryGetStored(string category, string entry, out string raw)
        {
            raw = null;
            return Stored.TryGetValue(category, out var values) && values.TryGetValue(entry, out raw);
        }

        /// <summary>Reads the file: "[Category]" lines, then "Name = value" lines; '#' starts a comment.</summary>
        internal static void Read()
        {
            Categories.Clear();
            Stored.Clear();
            if (!File.Exists(FilePath)) return;

            Dictionary<string, string> section = null;
            foreach (var line in File.ReadAllLines(FilePath).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    Stored[line[1..^1]] = section = new Dictionary<string, string>();
                    continue;
                }
                var equals = line.IndexOf('=');
                if (section is not null && equals > 0) section[line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        /// <summary>Writes every category, keeping what the file held for categories nobody created.</summary>
        internal static void Write()
        {
            var lines = new List<string>();
            foreach (var category in Categories)
            {
                lines.Add($"[{category.Identifier}]");
                foreach (var entry in category.Entries)
                {
                    if (entry.Description.Length > 0) lines.Add("# " + entry.Description);
                    lines.Add($"{entry.Identifier} = {entry.Raw}");
                }
                lines.Add("");
            }
            foreach (var (name, values) in Stored.Where(s => Categories.All(c => c.Identifier != s.Key)))
            {
                lines.Add($"[{name}]");
                lines.AddRange(values.Select(v => $"{v.Key} = {v.Value}"));
                lines.Add("");
            }
            File.WriteAllLines(FilePath, lines);
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(string identifier, string displayName) { Identifier = identifier; DisplayName = displayName; }

        public string Identifier { get; }
        public string DisplayName { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == identifier) is { } existing) return existing;

            var entry = new MelonPreferences_Entry<T>(identifier, description ?? "", default_value);
            if (MelonPreferences.TryGetStored(Identifier, identifier, out var raw) && MelonPreferences_Entry<T>.TryParse(raw, out var stored))
                entry.Value = stored;
            Entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true) => MelonPreferences.Write();
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier, string description) { Identifier = identifier; Description = description; }
        public string Identifier { get; }
        public string Description { get; }
        /// <summary>The value as the file holds it.</summary>
        internal abstract string Raw { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, string description, T value) : base(identifier, description) { Value = value; }

        public T Value { get; set; }

        internal override string Raw => Value switch
        {
            string text => $"\"{text}\"",
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => Value?.ToString() ?? ""
        };

        /// <summary>
        /// Only string, bool, int and float values are read back from the file in this stub, so an
        /// entry of any other type keeps its default; MelonLoader stores preferences as TOML and
        /// reads other types back too.
        /// </summary>
        internal static bool TryParse(string raw, out T value)
        {
            object parsed = null;
            if (typeof(T) == typeof(string)) parsed = raw.Trim('"');
            else if (typeof(T) == typeof(bool) && bool.TryParse(raw, out var flag)) parsed = flag;
            else if (typeof(T) == typeof(int) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole)) parsed = whole;
            else if (typeof(T) == typeof(float) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) parsed = number;
            value = parsed is T typed ? typed : default;
            return parsed is T;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
