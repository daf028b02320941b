/*
 * Loads tables of chat text, keyed by name, from JSON resources built into the assembly, overlaid
 * by files of the same name in the user data folder. Load writes the built-in English and Spanish
 * files out when they are missing. It then reads English as the fallback and the requested
 * language as the active table. T looks a key up in the active table, then in English, and
 * otherwise returns the key itself, so before Load runs it returns bare keys.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Utils;

namespace BrineRo;

/// <summary>
/// Chat text, translated. Languages live as JSON in UserData\BrineRo\lang — one file per language,
/// named for its code — so a translation is a text file anyone can edit, with no recompiling.
/// </summary>
internal static class Lang
{
    const string Fallback = "en";

    private static Dictionary<string, string> _fallback = new();
    private static Dictionary<string, string> _active = new();

    /// <summary>Where translation files live.</summary>
    public static string Folder => Path.Combine(MelonEnvironment.UserDataDirectory, "BrineRo", "lang");

    /// <summary>
    /// True if either a user file or a built-in resource exists for the code.
    /// </summary>
    public static bool Exists(string language)
    {
        return File.Exists(Path.Combine(Folder, $"{language}.json"))
            || Embedded(language) is not null;
    }

    public static void Load(string language)
    {
        Directory.CreateDirectory(Folder);

        // ship English and Español so there's files to edit; missing keys fall back to English
        foreach (string shipped in new[] { Fallback, "es" })
            Export(shipped);

        _fallback = Read(Fallback);
        // For English, both fields point at one dictionary.
        _active = language == Fallback ? _fallback : Read(language);

        // The table is empty when there is no file and no resource, or when both are empty.
        if (_active.Count == 0)
        {
            Core.Log.Warning($"No translations found for '{language}'. Using English.");
            _active = _fallback;
        }
    }

    /// <summary>
    /// For a key that is only in English while Spanish is active, this returns the English text;
    /// for an unknown key it returns the key.
    /// </summary>
    public static string T(string key) => _active.TryGetValue(key, out var text)
        ? text
        : _fallback.TryGetValue(key, out text)
            ? text
            : key;

    /// <summary>
    /// The invariant culture keeps number formatting the same on every system locale.
    /// </summary>
    public static string T(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, T(key), args);

    private static Dictionary<string, string> Read(string language)
    {
        // Built-in text comes first, and file entries override it key by key, so a file missing
        // some keys still keeps the built-in text for them.
        var dictionary = Parse(Embedded(language)) ?? new();

        string file = Path.Combine(Folder, $"{language}.json");
        if (File.Exists(file))
        {
            var parsed = Parse(File.ReadAllText(file));
            if (parsed is null)
                Core.Log.Warning($"{file} isn't valid JSON. Using the built-in text.");
            else
                foreach (var (key, value) in parsed)
                    dictionary[key] = value;
        }

        return dictionary;
    }

    private static void Export(string language)
    {
        string file = Path.Combine(Folder, $"{language}.json");
        // An existing file is never overwritten, so user edits survive.
        if (!File.Exists(file))
        {
            string text = Embedded(language);
            if (text is not null) File.WriteAllText(file, text);
        }
    }

    private static string Embedded(string language)
    {
        using var stream = typeof(Lang).Assembly.GetManifestResourceStream($"BrineRo.lang.{language}.json");
        return stream is null ? null : new StreamReader(stream).ReadToEnd();
    }

    private static Dictionary<string, string> Parse(string json)
    {
        return string.IsNullOrEmpty(json) ? null : Json.Read<Dictionary<string, string>>(json);
    }
}
