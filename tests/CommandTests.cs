/*
 * Checks the heat console command: each option's change in the status line, its refusals and
 * warnings, how numbers are parsed, and the unlock at load from the saved rank.
 */
using Xunit;

namespace BrineRo.Tests;

public class CommandTests
{
    [Fact]
    public void Heat_command_options_show_their_change_in_the_status_line()
    {
        using var mod = new Mod();
        Assert.Contains("Unlocked | Crew heat 0 |", mod.Run("heat unlock"));
        Assert.Contains("Crew heat 80 |", mod.Run("heat set 80"));
        Assert.Contains("Crew heat 90 |", mod.Run("heat add 10"));
        Assert.Contains("Trust 3 |", mod.Run("heat trust 3"));
        Assert.Contains("Evidence 2 |", mod.Run("heat evidence 2"));
        Assert.Contains("Informants Kyle Cooley |", mod.Run("heat informant customer_kyle"));
        Assert.Contains("Held dealers Benji Cole |", mod.Run("heat arrestdealer dealer_benji"));
    }

    [Fact]
    public void Without_a_local_player_the_command_refuses_and_changes_nothing()
    {
        using var mod = new Mod();
        mod.Run("heat unlock", "heat set 20");
        // Object.Destroy acts at once here, so the very next command already finds no local
        // player.
        UnityEngine.Object.Destroy(Il2CppScheduleOne.PlayerScripts.Player.Local.gameObject);

        var printed = mod.Run("heat set 50");

        Assert.Contains("[Warning] Load a save first.", printed);
        // The refused command prints no status line and leaves heat at 20.
        Assert.DoesNotContain("Crew heat", printed);
        Assert.Equal(20f, Heat.Value);
    }

    [Fact]
    public void Unknown_option_warns_and_sync_answers_outside_a_lobby()
    {
        using var mod = new Mod();
        var printed = mod.Run("heat bogus");
        Assert.Contains("[Warning] Unknown option 'bogus'. Type 'heat help'.", printed);
        Assert.DoesNotContain("Crew heat", printed);
        Assert.Contains("Not in a lobby.", mod.Run("heat sync"));
    }

    [Fact]
    public void Numbers_take_a_decimal_point_and_bad_input_counts_as_zero()
    {
        using var mod = new Mod();
        Assert.Contains("Crew heat 1.5 |", mod.Run("heat set 1.5"));
        mod.Run("heat set 80");
        // "abc" does not parse, so heat becomes 0 rather than staying at 80.
        Assert.Contains("Crew heat 0 |", mod.Run("heat set abc"));
    }

    [Fact]
    public void Mod_unlocks_at_load_once_the_rank_reaches_the_unlock_rank()
    {
        using var mod = new Mod();
        // The rank is saved and the Mod restarted because the unlock is checked at load.
        mod.Run("rank 0 2", "save");
        mod.Restart();
        Assert.Contains("Locked |", mod.Run("heat status"));
        Assert.Contains("The app's icon is not on the home screen.", mod.Run("app"));

        mod.Run("rank 1", "save");
        mod.Restart();
        Assert.Contains("Unlocked |", mod.Run("heat status"));
        Assert.Contains("Vance: This is Vance.", mod.Run("messages"));
    }
}
