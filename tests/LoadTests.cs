/*
 * The first start writes MelonPreferences.cfg with the [BrineRo] defaults and the Spanish language
 * file. RaidOfficers is then set to 9, outside its range of 1 to 4. A second start on the same
 * folder must warn, use 4, and write 4 back to the file.
 */
using Xunit;

namespace BrineRo.Tests;

public class LoadTests
{
    [Fact]
    public void Loading_writes_the_defaults_and_corrects_a_value_out_of_range()
    {
        string folder;
        using (var mod = new Mod())
        {
            folder = mod.Folder;
            var config = File.ReadAllText(Path.Combine(folder, "MelonPreferences.cfg"));
            Assert.Contains("[BrineRo]", config);
            Assert.Contains("RaidOfficers = 4", config);
            Assert.Contains("WarningLevels = \"25,50,75,90\"", config);
            Assert.True(File.Exists(Path.Combine(folder, "BrineRo", "lang", "es.json")));
            File.WriteAllText(Path.Combine(folder, "MelonPreferences.cfg"), config.Replace("RaidOfficers = 4", "RaidOfficers = 9"));
        }

        // Passing the first folder as userData makes this start read the edited config instead of
        // making a new folder.
        using var again = new Mod(userData: folder);
        Assert.Equal(4, Settings.RaidOfficers);
        Assert.Contains("[Warning] RaidOfficers must be between 1 and 4, got 9. Using 4.", again.Printed);
        Assert.Contains("RaidOfficers = 4", File.ReadAllText(Path.Combine(folder, "MelonPreferences.cfg")));
    }
}
