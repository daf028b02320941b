/*
 * Checks the language files under Folder/BrineRo/lang, one JSON file per language code. Printed
 * texts come from these files, an edited file is read back unchanged after a restart, and a
 * removed key falls back to the built-in text. Invalid JSON and an unknown code both warn and use
 * built-in English.
 */
using System.Text.Json;
using Xunit;

namespace BrineRo.Tests;

public class LanguageTests
{
    private static string LangFile(Mod mod, string code) => Path.Combine(mod.Folder, "BrineRo", "lang", code + ".json");

    private static Dictionary<string, string> Read(string file) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));

    [Fact]
    public void Texts_come_from_the_exported_files_and_switch_to_spanish()
    {
        using var mod = new Mod();
        Assert.True(File.Exists(LangFile(mod, "en")));
        Assert.True(File.Exists(LangFile(mod, "es")));

        var printed = mod.Run("heat unlock", "app", "messages");
        Assert.Contains("Crew heat: 0 (cold)", printed);
        // None of the keys in en.json appear in the output, so every key was turned into its text
        // rather than printed raw.
        Assert.All(Read(LangFile(mod, "en")).Keys, key => Assert.DoesNotContain(key, printed));

        mod.Run("close", "heat lang es");
        var spanish = Read(LangFile(mod, "es"));
        var app = mod.Run("app");
        Assert.Contains(spanish["line.history"], app);
        // line.heat is a format string that takes the heat value and a level name, here 0 and the
        // text for level.cold.
        Assert.Contains(string.Format(spanish["line.heat"], 0, spanish["level.cold"]), app);
    }

    [Fact]
    public void Edited_file_is_kept_and_a_deleted_key_shows_the_built_in_text()
    {
        using var mod = new Mod();
        var file = LangFile(mod, "en");
        var texts = Read(file);
        texts.Remove("line.history");
        texts["app.title"] = "Edited title";
        var edited = JsonSerializer.Serialize(texts);
        File.WriteAllText(file, edited);

        mod.Restart();
        var app = mod.Run("heat unlock", "app");

        // The file is byte-for-byte what was written, so the restart read it without rewriting it.
        Assert.Equal(edited, File.ReadAllText(file));
        Assert.Contains("Edited title", app);
        // line.history was deleted from the file, so the built-in English text is shown.
        Assert.Contains("Heat, last 7 days", app);
    }

    [Fact]
    public void Invalid_json_in_the_file_warns_and_keeps_the_built_in_text()
    {
        using var mod = new Mod();
        // A cut-off object. The restart must report it and keep the built-in texts.
        File.WriteAllText(LangFile(mod, "en"), "{ \"app.title\": ");

        mod.Restart();

        Assert.Contains("isn't valid JSON. Using the built-in text.", mod.Printed);
        Assert.Contains("Crew heat: 0 (cold)", mod.Run("heat unlock", "app"));
    }

    [Fact]
    public void Unknown_language_warns_and_stays_in_english()
    {
        using var mod = new Mod();
        var printed = mod.Run("heat unlock", "heat lang xx", "app");
        Assert.Contains("[Warning] No translations found for 'xx'. Using English.", printed);
        Assert.Contains("Heat, last 7 days", printed);
        // An unknown code does not create a file for it.
        Assert.False(File.Exists(LangFile(mod, "xx")));
    }
}
