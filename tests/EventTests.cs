/*
 * Checks how game events change the heat figures: deals, dealer deals, witnesses, the undercover
 * buyer, nervous customers and held dealers. Each test starts a fresh Mod, runs example commands,
 * and reads "heat status", "messages" or the yes/no replies to orders and contracts. Tests that
 * count witness heat exactly pass WitnessInformantChance = 0 as a setting.
 */
using Xunit;

namespace BrineRo.Tests;

public class EventTests
{
    /// <summary>
    /// Splitting on part gives one more piece than there are occurrences. For example, "a!b!" split
    /// on "!" gives three pieces, which means two warnings.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    /// <summary>
    /// Asks four customers for an order and returns one line for each. The tests read each line's
    /// ending, "yes" or "no", as whether that customer ordered.
    /// </summary>
    private static string[] Orders(Mod mod) =>
        mod.Run("order customer_kyle", "order customer_jess", "order customer_otto", "order customer_lena")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void Deals_and_witnesses_raise_heat_evidence_and_personal_heat()
    {
        using var mod = new Mod(settings: "WitnessInformantChance = 0");
        mod.Run("heat unlock");

        // A deal adds 2 to crew heat and 2 to your heat. The dealer deal below adds 1 to crew heat
        // only.
        Assert.Contains("Crew heat 2 | Your heat 2 |", mod.Run("deal customer_kyle", "heat status"));
        Assert.Contains("Crew heat 3 | Your heat 2 |", mod.Run("dealerdeal dealer_benji", "heat status"));
        var status = mod.Run("see customer_otto", "heat status");
        // After the three events, crew heat is 2 + 1 + 4 = 7 and your heat is 2 + 4 = 6. So a
        // sighting adds 4 to each.
        Assert.Contains("Crew heat 7 | Your heat 6 |", status);
        Assert.Contains("Evidence 2 |", status);
    }

    [Fact]
    public void Far_deals_and_unrecruited_dealers_add_nothing()
    {
        using var mod = new Mod();
        mod.Run("heat unlock", "deal customer_otto", "dealerdeal dealer_molly");

        // Neither event changes heat or evidence, even though the mod is unlocked.
        Assert.Equal(0, Heat.Value);
        Assert.Equal(0, Heat.EvidenceCount);
    }

    [Fact]
    public void Witness_heat_counts_once_an_hour()
    {
        using var mod = new Mod(settings: "WitnessInformantChance = 0");
        mod.Run("heat unlock", "see customer_kyle", "see customer_kyle");
        // Two sightings of Kyle in the same hour count once, giving 4. An hour later a new
        // sighting adds another 4, giving 8.
        Assert.Equal(4, Heat.Value);

        mod.Run("hours 1", "see customer_kyle");
        Assert.Equal(8, Heat.Value);
    }

    [Fact]
    public void Warning_comes_once_per_level_and_rearms_ten_below_it()
    {
        using var mod = new Mod();
        const string warning = "People are starting to notice you.";
        // Heat goes from 24 to 26, crossing the 25 level, and then to 28. The warning appears only
        // once.
        mod.Run("heat unlock", "heat set 24", "deal customer_kyle", "deal customer_kyle");
        Assert.Equal(1, Count(mod.Run("messages"), warning));

        // 16 is not ten below 25, so the warning is not armed again and climbing back to 26 stays
        // silent.
        mod.Run("heat set 16", "heat set 26");
        Assert.Equal(1, Count(mod.Run("messages"), warning));

        // 14 is more than ten below 25, so the warning rearms and the climb to 26 shows it a
        // second time.
        mod.Run("heat set 14", "heat set 26");
        Assert.Equal(2, Count(mod.Run("messages"), warning));
    }

    [Fact]
    public void Selling_to_the_undercover_buyer_burns_him()
    {
        using var mod = new Mod();
        // Marks Kyle as the undercover buyer and then sells to him. The status below shows heat
        // 27, an Arresting wanted level and no undercover buyer left.
        mod.Run("heat unlock", "heat undercover customer_kyle", "deal customer_kyle");

        var status = mod.Run("heat status");
        Assert.Contains("Crew heat 27 |", status);
        Assert.Contains("Wanted Arresting |", status);
        Assert.Contains("Undercover none |", status);
        Assert.Contains("You just sold to Kyle Cooley. That was a cop.", mod.Run("messages"));
    }

    [Fact]
    public void Nervous_customers_hold_all_day_and_only_at_high_heat()
    {
        using var mod = new Mod();
        mod.Run("heat unlock", "heat set 100");
        var first = Orders(mod);

        // At heat 100 the same customers refuse on the second call, so each customer's answer is
        // held for the day. The nervous count equals the number of "no" lines.
        Assert.Equal(first, Orders(mod));
        Assert.Contains(first, line => line.EndsWith("no"));
        Assert.Contains($"{first.Count(line => line.EndsWith("no"))} customers are too nervous", mod.Run("heat nervous"));

        mod.Run("heat set 59");
        // At 59 every customer orders again.
        Assert.All(Orders(mod), line => Assert.EndsWith("yes", line));
    }

    [Fact]
    public void Held_dealer_refuses_contracts_until_released()
    {
        using var mod = new Mod();
        mod.Run("heat unlock", "heat arrestdealer dealer_benji");
        // While Benji is held, contracts are refused. After heat release the same request is
        // accepted.
        Assert.EndsWith("no", mod.Run("contract dealer_benji").Trim());

        mod.Run("heat release");
        Assert.EndsWith("yes", mod.Run("contract dealer_benji").Trim());
    }
}
