/*
 * Checks police raids started with "heat raid". It covers the seizure amount, SWAT units
 * withdrawing and the front door closing, an arrest inside the property, one raid at a time, and
 * the countdown banner. The "wait" lines let a raid run before "npcs", "messages" or "screen" show
 * its effects.
 */
using System.Text.RegularExpressions;
using MelonLoader;
using Xunit;
using Money = S1API.Money.Money;

namespace BrineRo.Tests;

public class RaidTests
{
    [Fact]
    public void A_raid_on_an_empty_property_seizes_money_and_withdraws()
    {
        using var mod = new Mod();
        // Heat 90 and $10,000 in the bank before the raid.
        mod.Run("heat unlock", "heat set 90", "bank 10000", "heat raid Warehouse");

        var during = mod.Run("wait 10", "npcs");
        Assert.Matches("Warehouse front door +open", during);
        // Ten seconds in, the door is open and no SWAT unit is hidden yet.
        Assert.DoesNotMatch(@"SWAT Unit \d.*hidden", during);

        var after = mod.Run("wait 120", "npcs");
        // $10,000 minus the $3,500 seized leaves $6,500. Crew heat then drops from 90 to 50, and
        // four units are hidden again.
        Assert.Contains("bank 6500;", after);
        Assert.Equal(4, Regex.Matches(after, @"SWAT Unit \d.*hidden").Count);
        Assert.Matches("Warehouse front door +closed", after);
        Assert.Contains("Crew heat 50", mod.Run("heat status"));
        Assert.Contains("They hit Warehouse and seized $3,500", mod.Run("messages"));
    }

    [Fact]
    public void The_fine_never_exceeds_the_balance_and_an_empty_account_loses_nothing()
    {
        using var mod = new Mod();
        // With only $1,000 in the bank, the seizure takes $1,000 and leaves 0.
        Assert.Contains("bank 0;", mod.Run("heat unlock", "bank 1000", "heat raid Warehouse", "wait 120", "npcs"));
        Assert.Contains("They hit Warehouse and seized $1,000", mod.Run("messages"));

        mod.Run("heat raid Warehouse", "wait 120");
        // The second raid finds an empty account and adds no seizure transaction, so exactly one
        // exists.
        Assert.Single(Money.Transactions, t => t.Name == "Police seizure");
    }

    [Fact]
    public void Only_one_raid_runs_at_a_time()
    {
        using var mod = new Mod();
        // The second raid order comes ten seconds into the first one and does not start another
        // raid.
        mod.Run("heat unlock", "heat raid Warehouse", "wait 10", "heat raid Warehouse", "wait 120");
        Assert.Single(Regex.Matches(mod.Run("messages"), "They hit"));
    }

    [Fact]
    public void A_player_inside_the_raided_property_is_arrested_and_its_staff_detained()
    {
        using var mod = new Mod();
        // With no property named, the raid hits Bungalow, where the player is standing, as the
        // message below confirms.
        mod.Run("heat unlock", "goto Bungalow", "heat raid", "wait 120");

        Assert.Contains("arrested; cash 5000, bank 20000;", mod.Run("npcs"));
        Assert.Contains("They hit Bungalow with you inside. Get out of there. They took 2 of your people in.", mod.Run("messages"));
        // One detained worker shows a day number and the other shows none.
        Assert.Matches(@"Detained Ana Ruiz \(day \d\), Tom Hart", mod.Run("heat status"));
    }

    [Fact]
    public void The_banner_counts_down_the_raid_on_the_players_property()
    {
        using var mod = new Mod();
        Assert.Matches(@"RAID ON BUNGALOW IN \ds", mod.Run("heat unlock", "goto Bungalow", "heat raid", "wait 2", "screen"));
        // The raid must end here: one left running blocks the raids of later tests.
        mod.Run("wait 120");
    }

    [Fact]
    public void A_newer_countdown_takes_over_the_banner_until_it_finishes()
    {
        using var mod = new Mod(settings: "RaidCountdown = 5");
        // MelonMod.Run advances time in seconds. Countdowns start at 0, 1.5 and 7.5.
        mod.Run("heat countdown");
        MelonMod.Run(1.5f);
        mod.Run("heat countdown");
        MelonMod.Run(0.7f);
        // At 2.2 the older countdown has 2.8 s left and the newer one 4.3 s, so "5s" is the newer
        // one, with the seconds rounded up.
        Assert.Contains("RAID ON TEST IN 5s", mod.Run("screen"));
        MelonMod.Run(5.3f);
        mod.Run("heat countdown");
        MelonMod.Run(1.5f);
        // At 9.0 both earlier countdowns have ended (at 5 and 6.5), and the third has 3.5 s left,
        // shown as "4s".
        Assert.Contains("RAID ON TEST IN 4s", mod.Run("screen"));
        Assert.Contains("(nothing on screen)", mod.Run("wait 7", "screen"));
    }
}
