/*
 * Checks the phone app's paid actions and Ray Vance's conversation by running console commands on
 * a fresh Mod, then reading both the printed screen and the Heat and Money values. Each Mod is
 * disposed by using at the end of its test.
 */
using System.Text.RegularExpressions;
using S1API.Law;
using Xunit;
using Money = S1API.Money.Money;

namespace BrineRo.Tests;

public class AppTests
{
    /// <summary>
    /// Both sting chances are 0 here, and the sting test forces one with the heat sting command
    /// instead.
    /// </summary>
    private static Mod Start() => new(settings: ["StingChance = 0", "StingChanceMin = 0"]);

    [Fact]
    public void Losing_the_file_in_the_app_charges_cools_and_notes_until_the_phone_closes()
    {
        using var mod = Start();
        var screen = mod.Run("heat unlock", "cash 10000", "heat evidence 3", "heat set 55", "app");
        // The button number is read off the screen rather than fixed, taking the digits in the
        // brackets before the label.
        var button = Regex.Match(screen, @"\[(\d+)\] Lose my file \(\$1,500\)").Groups[1].Value;

        var tapped = mod.Run("tap " + button);

        // Worked numbers: cash 10,000 - 1,500 = 8,500, and crew heat 55 falls to 30, a drop of 25.
        Assert.Contains("Cash: $8,500", tapped);
        Assert.Contains("Crew heat: 30", tapped);
        // The lost-file note ends the tapped screen but is gone once the phone is closed and the
        // app reopened.
        Assert.EndsWith(Lang.T("vance.file.lost"), tapped.TrimEnd());
        Assert.Equal(8500, Money.Cash);
        Assert.Equal(30, Heat.Value);
        Assert.DoesNotContain(Lang.T("vance.file.lost"), mod.Run("close", "app"));
    }

    [Fact]
    public void Vance_replies_pay_the_bribe_and_declining_a_favour_costs_trust()
    {
        using var mod = Start();
        // Wanted level 3 and one hour passing are what bring the bribe offer into the messages.
        mod.Run("heat unlock", "cash 10000", "heat wanted 3", "hours 1");
        var offer = mod.Run("messages");
        Assert.Contains("[1] Pay $3,000", offer);
        Assert.Contains("[2] Ignore", offer);

        Assert.Contains("Ray Vance: " + Lang.T("vance.cleared"), mod.Run("reply 1"));
        // Paying takes 3,000 off 10,000 and clears the wanted level.
        Assert.Equal(7000, Money.Cash);
        Assert.Contains("Wanted None", mod.Run("heat status"));

        mod.Run("heat trust 3", "heat favour");
        Assert.Contains("[2] Decline", mod.Run("messages"));
        Assert.Contains(Lang.T("vance.favour.declined"), mod.Run("reply 2"));
        // Declining the favour takes trust from 3 to 2 and costs no cash.
        Assert.Equal(2, Heat.Trust);
        Assert.Equal(7000, Money.Cash);
    }

    [Fact]
    public void Refused_actions_return_their_reason_and_charge_nothing()
    {
        using var mod = Start();
        mod.Run("heat unlock", "cash 10000");

        // Each refused action hands back its reason string, and the cash stays at 10,000
        // throughout.
        Assert.Equal(Strings.FileClean, Heat.LoseFile());
        Assert.Equal(Strings.AlreadyQuiet, Heat.PayOff("customer_kyle"));
        Assert.Equal(Strings.NotWanted, Heat.MakeItGoAway());
        Assert.Equal(Strings.NothingToClean, Heat.CallCleaner());
        Assert.Equal(Strings.FavourNone, Heat.DoFavour());
        Assert.Equal(Strings.DealerNotHeld, Heat.Bail("dealer_benji"));
        Assert.Equal(10000, Money.Cash);

        Assert.Equal(Strings.TipOffDone, Heat.TipOff());
        // Later cash checks compare against the amount after the tip-off, not 10,000, so any cost
        // of the tip itself does not matter.
        var afterTip = Money.Cash;
        Assert.Equal(Strings.TipOffCooldown, Heat.TipOff());

        // Once the held dealer is seized, bail is refused the same way as for a dealer never held.
        mod.Run("heat arrestdealer dealer_benji", "heat seize");
        Assert.Equal(Strings.DealerNotHeld, Heat.Bail("dealer_benji"));
        Assert.Equal(afterTip, Money.Cash);
    }

    [Fact]
    public void A_sting_on_losing_the_file_resets_trust_adds_heat_and_makes_you_wanted()
    {
        using var mod = Start();
        mod.Run("heat unlock", "cash 10000", "heat trust 3", "heat set 50", "heat sting");

        Assert.Equal(Strings.Sting, Heat.LoseFile());
        Assert.Equal(0, Heat.Trust);
        Assert.Equal(50 + Settings.StingHeat, Heat.Value);
        Assert.Equal(PursuitLevel.Arresting, Heat.WantedLevel);
    }

    [Fact]
    public void Losing_the_file_without_enough_cash_changes_nothing()
    {
        using var mod = Start();
        mod.Run("heat unlock", "cash 100", "heat set 55");

        // 100 is short of the 1,500 price, so the refusal names the price and neither cash nor
        // heat moves.
        Assert.Equal(Strings.NotEnoughCash(1500), Heat.LoseFile());
        Assert.Equal(100, Money.Cash);
        Assert.Equal(55, Heat.Value);
    }

    [Fact]
    public void Vance_conversation_is_hidden_until_unlock()
    {
        using var mod = Start();
        Assert.Contains("(hidden)", mod.Run("messages"));
        Assert.DoesNotContain("(hidden)", mod.Run("heat unlock", "messages"));
    }
}
