/*
 * Checks what survives a save and a return to the menu. The figures, informants and held dealers
 * load back from the save folder. A save without HeatSave/brinero.json loads fresh and locked.
 * heat reset clears the state. A new Mod started after another one quit begins clean.
 */
using Xunit;

namespace BrineRo.Tests;

public class SaveTests
{
    [Fact]
    public void A_saved_game_loads_with_its_figures_and_a_working_bail_reply()
    {
        using var mod = new Mod();
        // The save must come before Restart, which loads the same save folder again.
        mod.Run("heat unlock", "heat set 70", "heat trust 2", "heat evidence 2", "heat informant customer_kyle",
            "heat arrestdealer dealer_benji", "save");
        mod.Restart();

        var status = mod.Run("heat status");
        Assert.Contains("Unlocked | Crew heat 70 | Your heat 0 | Trust 2 | Wanted None | Evidence 2 | Informants Kyle Cooley", status);
        Assert.Contains("Held dealers Benji Cole", status);
        // The held dealer's bail offer comes back as option 1, and replying 1 pays it and frees
        // Benji.
        Assert.Contains("[1] Pay $1,500", mod.Run("messages"));
        Assert.Contains("Benji Cole is out", mod.Run("reply 1"));
        Assert.Contains("Held dealers none", mod.Run("heat status"));
    }

    [Fact]
    public void A_save_without_a_brinero_entry_loads_fresh_and_locked()
    {
        using var mod = new Mod();
        mod.Run("heat unlock", "heat set 70", "save");
        // Removes only the mod's entry and keeps the rest of the save.
        File.Delete(Path.Combine(mod.Host.SaveFolder, "HeatSave", "brinero.json"));
        mod.Restart();

        // Data is still created when the entry is missing, so later calls have a state to work on.
        Assert.NotNull(HeatSave.Instance.Data);
        Assert.Contains("Locked | Crew heat 0 | Your heat 0 | Trust 0", mod.Run("heat status"));
    }

    [Fact]
    public void Heat_reset_clears_the_state()
    {
        using var mod = new Mod();
        mod.Run("heat unlock", "heat set 70", "heat informant customer_kyle", "heat arrestdealer dealer_benji");

        var status = mod.Run("heat reset");
        Assert.Contains("Locked | Crew heat 0", status);
        Assert.Contains("Informants none", status);
        Assert.Contains("Held dealers none", status);
    }

    [Fact]
    public void Leaving_to_the_menu_forgets_the_save_so_another_save_starts_clean()
    {
        using (var first = new Mod(settings: "WitnessInformantChance = 0"))
            Assert.Contains("Crew heat 4", first.Run("heat unlock", "see customer_kyle", "heat status"));

        using var second = new Mod(settings: "WitnessInformantChance = 0");
        // The earlier Mod's heat of 4 did not carry over. The same steps give 4 again, not 8.
        Assert.Contains("Locked | Crew heat 0", second.Run("heat status"));
        Assert.Contains("Crew heat 4", second.Run("heat unlock", "see customer_kyle", "heat status"));
    }
}
