using System.Globalization;

namespace BrineRo;

/// <summary>
/// All text shown in Vance's messages, the HUD, the app and its menus. Text
/// comes from the language files.
/// </summary>
internal static class Strings
{
    // ----- App GUI -----

    public static string AppTitle => Lang.T("app.title");
    public static string VanceTitle => Lang.T("app.vance");
    public static string SeizureTitle => Lang.T("seizure.title");

    public static string HistoryLine => Lang.T("line.history");
    public static string SyncedLine => Lang.T("line.synced");

    // ----- Vance messages -----

    /// <summary>Intro message.</summary>
    public static string Intro => Lang.T("vance.intro");

    /// <summary>Sent when a bribe turned out to be a sting.</summary>
    public static string Sting => Lang.T("vance.sting");

    /// <summary>Sent when the player pays to clean their file.</summary>
    public static string FileClean => Lang.T("vance.file.clean");

    /// <summary>Sent when the player pays to lose their file.</summary>
    public static string FileLost => Lang.T("vance.file.lost");

    /// <summary>Sent when Vance holds no file on the player.</summary>
    public static string NotWanted => Lang.T("vance.not.wanted");

    /// <summary>Sent when a pursuit is bribed away.</summary>
    public static string Cleared => Lang.T("vance.cleared");

    /// <summary>Sent when there is no deal record to clean.</summary>
    public static string NothingToClean => Lang.T("vance.nothing.clean");

    /// <summary>Sent when deal spots are cleaned.</summary>
    public static string Cleaned => Lang.T("vance.cleaned");

    /// <summary>Sent when nothing is sniffing around.</summary>
    public static string AlreadyQuiet => Lang.T("vance.already.quiet");

    /// <summary>Sent when a bribe is declined.</summary>
    public static string Ignored => Lang.T("vance.ignored");

    /// <summary>Sent when Vance asks for a favour. {0} is the amount.</summary>
    public static string FavourAsk(float cost) => Lang.T("vance.favour.ask", Cash(cost));

    /// <summary>Sent when Vance has nothing to ask for.</summary>
    public static string FavourNone => Lang.T("vance.favour.none");

    /// <summary>Sent when the player helps Vance.</summary>
    public static string FavourThanks => Lang.T("vance.favour.thanks");

    /// <summary>Sent when the player refuses a favour.</summary>
    public static string FavourDeclined => Lang.T("vance.favour.declined");

    /// <summary>Sent when Vance points the police at a rival.</summary>
    public static string TipOffDone => Lang.T("vance.tipoff.done");

    /// <summary>Sent when a tip-off is not available yet.</summary>
    public static string TipOffCooldown => Lang.T("vance.tipoff.cooldown");

    /// <summary>Sent when a dealer has been arrested. {0} is the name, {1} the bail cost.</summary>
    public static string DealerArrested(string name, float cost) => Lang.T("vance.dealer.arrested", name, Cash(cost));

    /// <summary>Sent when a detained dealer is bailed out. {0} is the name.</summary>
    public static string DealerBailed(string name) => Lang.T("vance.dealer.bailed", name);

    /// <summary>Sent when no dealer is held in custody.</summary>
    public static string DealerNotHeld => Lang.T("vance.dealer.notheld");

    /// <summary>Sent when a dealer is cut off and seized. {0} is the name.</summary>
    public static string DealerSeized(string name) => Lang.T("vance.dealer.seized", name);

    /// <summary>Sent when a worker stays silent while police sniff around. {0} is the name.</summary>
    public static string StaffLoyal(string name) => Lang.T("vance.staff.loyal", name);

    /// <summary>Sent when cash is seized in a raid. {0} is the property, {1} the amount.</summary>
    public static string RaidSeized(string property, float amount, int detained) =>
        Lang.T("vance.raid.seized", property, Cash(amount)) + Detained(detained);

    /// <summary>Sent when an employee turns out to have been informing. {0} is the name, {1} the property.</summary>
    public static string EmployeeSnitch(string name, string property) =>
        Lang.T("vance.employee.snitch", name, property);

    /// <summary>Bribe offer from Vance. {0} is the amount.</summary>
    public static string BribeOffer(float cost) => Lang.T("vance.bribe.offer", Cash(cost));

    public static string StaffTurned(string name) => Lang.T("vance.staff.turned", name);

    public static string Betrayal => Lang.T("vance.betrayal");

    /// <summary>Sent when an undercover officer poses as a customer. {0} is the name.</summary>
    public static string UndercoverWarning(string name) => Lang.T("vance.undercover.warning", name);

    /// <summary>Sent when the player sells to an undercover officer. {0} is the name.</summary>
    public static string UndercoverBurned(string name) => Lang.T("vance.undercover.burned", name);

    public static string RequestSent => Lang.T("app.request.sent");

    // ----- Evidence -----

    /// <summary>Label shown on a deal spot recorded for a specific dealer. {0} is the dealer's name.</summary>
    public static string DealerTurf(string name) => Lang.T("evidence.turf", name);

    // ----- Raids -----

    public static string RaidBreach => Lang.T("hud.breach");

    /// <summary>Sent when a raid hits a property the player is inside. {0} is the property.</summary>
    public static string RaidInside(string property, int detained) =>
        Lang.T("vance.raid.inside", property) + Detained(detained);

    /// <summary>Warning of a coming raid. {0} is the property, {1} the time.</summary>
    public static string RaidWarning(string property, int time) =>
        Lang.T("vance.raid.warning", property, Clock(time));

    /// <summary>Header shown above the raid countdown.</summary>
    public static string RaidCountdown(string property, int seconds) =>
        Lang.T("hud.countdown", property.ToUpperInvariant(), seconds);

    /// <summary>Warning based on the crew's heat, for the phone pop-up.</summary>
    public static string Warning(int level) => level switch
    {
        >= 90 => Lang.T("vance.warning.90"),
        >= 75 => Lang.T("vance.warning.75"),
        >= 50 => Lang.T("vance.warning.50"),
        _ => Lang.T("vance.warning.25"),
    };

    public static string IgnoreButton => Lang.T("button.ignore");

    /// <summary>Short reply text under a Vance reply.</summary>
    public static string ReplyText(string label) => label switch
    {
        "bribe" => PayButton(Heat.BribeCost),
        "favour" => PayButton(Settings.FavourCost),
        "decline" => Lang.T("button.decline"),
        not null when label.StartsWith("payoff:") => PayButton(Settings.PayOffCost),
        not null when label.StartsWith("bail:") => PayButton(Settings.BailCost),
        _ => IgnoreButton,
    };

    public static string LoseFileButton(float cost) =>
        Lang.T("button.losefile", Cash(cost));

    public static string GoAwayButton(float cost) =>
        Lang.T("button.goaway", Cash(cost));

    public static string PayButton(float cost) => Lang.T("button.pay", Cash(cost));

    public static string CleanerButton(float cost) => Lang.T("button.cleaner", Cash(cost));

    /// <summary>Message when a customer starts informing on the player. {0} is the customer's name, {1} the cost.</summary>
    public static string InformantTip(string name, float cost) =>
        Lang.T("vance.informant", name, Cash(cost));

    public static string TipOffButton(float cost) => Lang.T("button.tipoff", Cash(cost));

    public static string FavourButton(float cost) => Lang.T("button.favour", Cash(cost));

    /// <summary>Sent when an informant has been paid off. {0} is the customer's name.</summary>
    public static string PaidOff(string name) => Lang.T("vance.paid.off", name);

    /// <summary>Sent when the player cannot afford a payment. {0} is the cost.</summary>
    public static string NotEnoughCash(float cost) => Lang.T("vance.not.enough", Cash(cost));

    /// <summary>Pay-off prompt shown under a Vance reply. {0} is the name, {1} the cost.</summary>
    public static string PayOffButton(string name, float cost) =>
        Lang.T("button.payoff", name, Cash(cost));

    /// <summary>Sent when police find evidence. {0} is the place.</summary>
    public static string EvidenceFound(string region) => Lang.T("vance.evidence.found", region);

    /// <summary>Bail prompt shown under a Vance reply. {0} is the name, {1} the cost.</summary>
    public static string BailButton(string name, float cost) =>
        Lang.T("button.bail", name, Cash(cost));

    // ----- HUD -----

    public static string HeatLine(float heat)
    {
        string level = Level(heat);
        // Heat is rounded to a whole number with invariant formatting, so 67.6 shows as 68.
        return Lang.T("line.heat", heat.ToString("0", CultureInfo.InvariantCulture), level);
    }

    public static string PersonalLine(float heat) =>
        Lang.T("line.personal", heat.ToString("0", CultureInfo.InvariantCulture));

    public static string TrustLine(int trust) => Lang.T("line.trust", trust);

    public static string WantedLine(string level) => Lang.T("line.wanted", level);

    public static string CashLine(float cash) => Lang.T("line.cash", Cash(cash));

    public static string RaidLine(Raid raid) => Lang.T("line.raid", raid.Property, Clock(raid.Time));

    public static string InformantsLine(int count) => Count("line.informants", count);

    public static string EvidenceLine(int count) => Count("line.evidence", count);

    public static string SnitchingLine(int count) => Count("line.snitching", count);

    public static string DetainedLine(int count) => Count("line.detained", count);

    public static string HeldLine(int count) => Count("line.held", count);

    /// <summary>Vance's name for the player's heat, shown on the info line.</summary>
    private static string Level(float heat)
    {
        // Bands are half-open: 19.9 is cold, 20 is noticed, and 70 or more is hot, including
        // values above 100.
        return heat switch
        {
            < 20f => Lang.T("level.cold"),
            < 45f => Lang.T("level.noticed"),
            < 70f => Lang.T("level.watched"),
            _ => Lang.T("level.hot"),
        };
    }

    /// <summary>
    /// Zero detained adds nothing, so the raid messages read the same as without detentions;
    /// otherwise a space-led sentence is appended.
    /// </summary>
    private static string Detained(int count) => count switch
    {
        0 => "",
        1 => " " + Lang.T("vance.raid.detained.one"),
        _ => " " + Lang.T("vance.raid.detained.many", count),
    };

    /// <summary>
    /// Only exactly one takes the singular key; zero and all other counts use the plural key with
    /// the number.
    /// </summary>
    private static string Count(string key, int count) =>
        count == 1 ? Lang.T(key + ".one") : Lang.T(key + ".many", count);

    /// <summary>
    /// Invariant culture keeps the dollar format the same in every language: 1500 becomes "$1,500",
    /// and fractions are rounded away.
    /// </summary>
    private static string Cash(float amount) =>
        "$" + amount.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Time is packed as hours times 100 plus minutes, so 1430 shows as "14:30" and 905 as "09:05".
    /// </summary>
    private static string Clock(int time) => $"{time / 100:00}:{time % 100:00}";
}
