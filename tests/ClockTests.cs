/*
 * Runs game hours with the hours command and checks what each day end does to heat and its
 * history, evidence, informants, held dealers, staff, trust and favours, raids and bribe offers.
 * Every Mod starts with the Calm chance settings at 0, and extra settings a test passes follow
 * them in the list. Results are read from the status line, the messages screen and the Heat and
 * save data.
 */
using Xunit;

namespace BrineRo.Tests;

public class ClockTests
{
    private static readonly string[] Calm =
    {
        "EvidenceFindChance = 0", "SnitchChancePerDay = 0", "FavourChance = 0", "UndercoverChance = 0", "RaidChancePerDay = 0",
        "DealerArrestChance = 0", "PatrolChance = 0", "InvestigationChance = 0", "ReleaseInformantChance = 0"
    };

    private static Mod Start(params string[] settings) => new(settings: Calm.Concat(settings).ToArray());

    /// <summary>
    /// Counts non-overlapping matches: "x|x".Split("x") gives three parts, so 2, and text without
    /// the part gives one part, so 0.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void A_day_records_history_decays_heat_and_adds_informant_heat()
    {
        using var mod = Start();
        mod.Run("heat unlock", "heat set 50", "heat informant customer_kyle", "hours 24");

        // History holds 50, the heat at that day end before the day's change, while heat itself is
        // now 48.
        Assert.Equal(new[] { 50f }, Heat.History);
        Assert.Contains("Crew heat 48 |", mod.Run("heat status"));
    }

    [Fact]
    public void History_keeps_the_last_seven_days_and_decay_stops_at_zero()
    {
        using var mod = Start("HeatDecayPerDay = 12");
        // 17 hours pass one day end and 168 more pass seven: 80, 68, 56, 44, 32, 20, 8, 0 are
        // recorded and only the last seven stay, so 80 drops out, and 8 - 12 stops at 0 rather
        // than -4.
        mod.Run("heat unlock", "heat set 80", "hours 17", "hours 168");

        Assert.Equal(new[] { 68f, 56, 44, 32, 20, 8, 0 }, Heat.History);
        Assert.Equal(0, Heat.Value);
    }

    [Fact]
    public void Evidence_and_informants_expire_after_their_days()
    {
        using var mod = Start();
        // After 41 hours two day ends have passed; evidence is gone after the third and informants
        // after the fifth.
        mod.Run("heat unlock", "heat evidence", "heat informant customer_kyle", "hours 41");
        Assert.Equal(1, Heat.EvidenceCount);

        mod.Run("hours 24");
        Assert.Equal(0, Heat.EvidenceCount);
        mod.Run("hours 24");
        Assert.Single(Heat.Informants);
        mod.Run("hours 24");
        Assert.Empty(Heat.Informants);
    }

    [Fact]
    public void Held_dealer_is_seized_the_next_day_and_returns_loyal_on_release_day()
    {
        using var mod = Start("DetainMinDays = 2", "DetainMaxDays = 2");
        mod.Run("heat unlock", "heat arrestdealer dealer_benji", "hours 17");
        // With detention fixed at 2 days, the first day end shows the dealer as seized with a
        // too-late message, and the second releases them.
        Assert.Contains("Held dealers Benji Cole (seized) |", mod.Run("heat status"));
        Assert.Contains("Too late for Benji Cole.", mod.Run("messages"));

        mod.Run("hours 24");
        Assert.Contains("Held dealers none |", mod.Run("heat status"));
        Assert.Contains("Benji Cole kept their mouth shut.", mod.Run("messages"));
        Assert.Equal(1 - 3, HeatSave.Instance.Data.StaffSince["dealer_benji"]);
    }

    [Fact]
    public void Unpaid_staff_snitch_until_paid_and_service_makes_them_loyal()
    {
        using var mod = Start("MaxLoyalty = 1", "LoyaltyDays = 1");
        // An empty locker paying 0 gives heat 6 and one snitching member after 2 hours, with the
        // empty-locker message sent only once.
        mod.Run("heat unlock", "locker employee_ana 0", "hours 2");
        Assert.Equal(6, Heat.Value);
        Assert.Equal(1, Heat.SnitchingCount);
        Assert.Equal(1, Count(mod.Run("messages"), "Ana Ruiz's locker at Bungalow is empty."));

        // Paying stops the snitching but does not take back the heat already added.
        mod.Run("locker employee_ana 500", "hours 1");
        Assert.Equal(0, Heat.SnitchingCount);
        Assert.Equal(6, Heat.Value);

        // By now 17 hours have passed, so a day end came while Ana was paid; with LoyaltyDays 1
        // and MaxLoyalty 1 an empty locker no longer makes her snitch.
        mod.Run("hours 14", "locker employee_ana 0", "hours 1");
        Assert.Equal(0, Heat.SnitchingCount);
    }

    [Fact]
    public void Three_hot_days_at_no_trust_bring_betrayal_and_a_cool_day_resets_the_count()
    {
        using var mod = Start("HeatDecayPerDay = 0");
        // With no decay, heat 80 counts as hot and 41 hours give a streak of 2; 79 at the next day
        // end resets it, and 80 must then hold for three day ends before the betrayal message.
        mod.Run("heat unlock", "heat set 80", "hours 41");
        Assert.Contains("Betray streak 2 |", mod.Run("heat status"));

        mod.Run("heat set 79", "hours 24", "heat set 80", "hours 48");
        Assert.DoesNotContain("gave them your name", mod.Run("messages"));

        mod.Run("hours 24");
        Assert.Contains("gave them your name", mod.Run("messages"));
        Assert.Contains("day 6 at 0100 |", mod.Run("heat status"));
    }

    [Fact]
    public void An_unanswered_favour_costs_one_trust_the_next_day()
    {
        using var mod = Start();
        // 16 hours leave the favour open; the 17th brings a day end, which costs one trust and
        // closes the favour.
        mod.Run("heat unlock", "heat trust 2", "heat favour", "hours 16");
        Assert.Equal(2, Heat.Trust);

        mod.Run("hours 1");
        Assert.Equal(1, Heat.Trust);
        Assert.False(Heat.FavourPending);
    }

    [Fact]
    public void Raid_is_warned_about_only_at_enough_trust()
    {
        using var mod = Start();
        // At trust 3 scheduling a raid sends the warning; at trust 2 another schedule adds no
        // warning, yet the raid still shows in the status.
        mod.Run("heat unlock", "heat trust 3", "heat schedule");
        Assert.Equal(1, Count(mod.Run("messages"), "at 08:00. Clear it out."));

        mod.Run("heat trust 2", "heat schedule");
        Assert.Equal(1, Count(mod.Run("messages"), "Clear it out."));
        Assert.Matches(@"Raid \w+ day 0 at 0800 \|", mod.Run("heat status"));
    }

    [Fact]
    public void Bribe_is_offered_once_per_pursuit_from_arresting_up()
    {
        using var mod = Start();
        const string offer = "They're on you.";
        // Wanted 1 brings no offer; at 3 the offer comes once over two hours, and dropping to 0
        // and back to 3 starts a new pursuit with a second offer.
        mod.Run("heat unlock", "heat wanted 1", "hours 1");
        Assert.Equal(0, Count(mod.Run("messages"), offer));

        mod.Run("heat wanted 3", "hours 1", "hours 1");
        Assert.Equal(1, Count(mod.Run("messages"), offer));

        mod.Run("heat wanted 0", "hours 1", "heat wanted 3", "hours 1");
        Assert.Equal(2, Count(mod.Run("messages"), offer));
    }
}
