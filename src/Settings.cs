using System.Linq;
using MelonLoader;

namespace BrineRo;

internal static class Settings
{
    /// <summary>
    /// Assigned in Load; every property and helper here assumes Load has already run.
    /// </summary>
    private static MelonPreferences_Category _category = null!;
    private static MelonPreferences_Entry<bool> _debugLogs = null!;

    public static bool DebugLogs
    {
        get => _debugLogs.Value;
        set
        {
            _debugLogs.Value = value;
            // Each change is saved straight away so the toggle persists without waiting for
            // another save.
            _category.SaveToFile(false);
        }
    }

    // ----- Unlocking -----

    /// <summary>Unlock from the start of the save instead of waiting for a rank.</summary>
    public static bool UnlockAtStart { get; private set; }

    /// <summary>Rank index that unlocks the system.</summary>
    public static int UnlockRank { get; private set; }

    /// <summary>Tier of the unlock rank.</summary>
    public static int UnlockTier { get; private set; }

    // ----- Heat sources -----

    /// <summary>Heat added for every deal you sell yourself.</summary>
    public static float DealHeat { get; private set; }

    /// <summary>Heat added for every deal your dealers sell.</summary>
    public static float DealerDealHeat { get; private set; }

    /// <summary>Heat lost per in-game day.</summary>
    public static float HeatDecayPerDay { get; private set; }

    /// <summary>Crew heat at which Vance warns you, given as percentages.</summary>
    public static int[] WarningLevels { get; private set; } = [];

    /// <summary>Heat added each hour an employee's locker holds no cash.</summary>
    public static float EmployeeSnitchHeat { get; private set; }

    /// <summary>Days an employee is detained after a raid, lower bound.</summary>
    public static int DetainMinDays { get; private set; }

    /// <summary>Days an employee is detained after a raid, upper bound.</summary>
    public static int DetainMaxDays { get; private set; }

    // ----- Raid sweep -----

    /// <summary>Seconds of countdown before officers breach a property the player is inside.</summary>
    public static int RaidCountdown { get; private set; }

    /// <summary>Number of SWAT officers sent on a raid.</summary>
    public static int RaidOfficers { get; private set; }

    /// <summary>Maximum seconds a raid sweep lasts.</summary>
    public static int RaidDuration { get; private set; }

    // ----- Loyalty -----

    /// <summary>Days of work for staff and dealers to reach full loyalty.</summary>
    public static int LoyaltyDays { get; private set; }

    /// <summary>Highest chance a fully loyal worker keeps quiet, 0-1.</summary>
    public static float MaxLoyalty { get; private set; }

    /// <summary>
    /// Chance that someone leaving custody has done a deal, before loyalty is
    /// taken into account.
    /// </summary>
    public static float ReleaseInformantChance { get; private set; }

    // ----- Dealers -----

    /// <summary>Crew heat above which police may arrest dealers.</summary>
    public static float DealerArrestThreshold { get; private set; }

    /// <summary>Daily arrest chance per dealer at max heat.</summary>
    public static float DealerArrestChance { get; private set; }

    /// <summary>Cash to bail a detained dealer out before their stash is seized.</summary>
    public static float BailCost { get; private set; }

    // ----- Vance -----

    /// <summary>Chance Vance asks for a favour each day.</summary>
    public static float FavourChance { get; private set; }

    /// <summary>Cash Vance asks for as a favour.</summary>
    public static float FavourCost { get; private set; }

    /// <summary>Trust gained by doing Vance a favour.</summary>
    public static int FavourTrust { get; private set; }

    /// <summary>Trust at or below which Vance may turn on you at high heat.</summary>
    public static int BetrayTrust { get; private set; }

    /// <summary>Crew heat above which a low-trust Vance considers selling you out.</summary>
    public static float BetrayHeat { get; private set; }

    /// <summary>Days in a row at low trust and high heat before Vance actually sells you out.</summary>
    public static int BetrayDays { get; private set; }

    /// <summary>Cash for Vance to point the police at a rival.</summary>
    public static float TipOffCost { get; private set; }

    /// <summary>Crew heat removed by tipping police off onto a rival.</summary>
    public static float TipOffHeat { get; private set; }

    // ----- Police behaviour -----

    /// <summary>Crew heat above which patrols follow your evidence.</summary>
    public static float PatrolThreshold { get; private set; }

    /// <summary>Chance per hour of an extra patrol at max heat.</summary>
    public static float PatrolChance { get; private set; }

    /// <summary>Crew heat above which customers get nervous.</summary>
    public static float NervousThreshold { get; private set; }

    /// <summary>Share of customers that may stop ordering at max heat.</summary>
    public static float NervousChance { get; private set; }

    /// <summary>Crew heat above which undercover officers try to buy from you.</summary>
    public static float UndercoverThreshold { get; private set; }

    /// <summary>Chance per day an undercover officer is planted.</summary>
    public static float UndercoverChance { get; private set; }

    /// <summary>Days an undercover officer stays in place once planted.</summary>
    public static int UndercoverDays { get; private set; }

    /// <summary>Heat added when you sell to an undercover officer.</summary>
    public static float UndercoverHeat { get; private set; }

    /// <summary>Trust Vance needs before he warns you about undercover officers.</summary>
    public static int UndercoverWarnTrust { get; private set; }

    /// <summary>Heat added when a customer sees you deal.</summary>
    public static float WitnessHeat { get; private set; }

    /// <summary>Chance a witness starts informing on you.</summary>
    public static float WitnessInformantChance { get; private set; }

    /// <summary>Relationship below which a customer may snitch.</summary>
    public static float SnitchRelationship { get; private set; }

    /// <summary>Daily chance an unhappy customer starts snitching.</summary>
    public static float SnitchChancePerDay { get; private set; }

    /// <summary>Heat each informant adds per day.</summary>
    public static float InformantHeatPerDay { get; private set; }

    /// <summary>Days before an informant goes quiet on their own.</summary>
    public static int InformantQuietDays { get; private set; }

    /// <summary>Cash Vance wants to silence an informant.</summary>
    public static float PayOffCost { get; private set; }

    /// <summary>Days a deal spot stays traceable.</summary>
    public static int EvidenceLifetimeDays { get; private set; }

    /// <summary>Chance per hour police find fresh evidence.</summary>
    public static float EvidenceFindChance { get; private set; }

    /// <summary>Heat added when evidence is found.</summary>
    public static float EvidenceHeat { get; private set; }

    /// <summary>Cash per spot to have the evidence cleaned.</summary>
    public static float CleanerCost { get; private set; }

    /// <summary>Heat above which police start investigating you.</summary>
    public static float InvestigationThreshold { get; private set; }

    /// <summary>Chance per hour of an investigation at max heat.</summary>
    public static float InvestigationChance { get; private set; }

    /// <summary>Heat above which your properties can be raided.</summary>
    public static float RaidThreshold { get; private set; }

    /// <summary>Chance per day of a raid above the threshold.</summary>
    public static float RaidChancePerDay { get; private set; }

    /// <summary>Flat amount seized in a raid.</summary>
    public static float RaidFineBase { get; private set; }

    /// <summary>Share of bank balance seized in a raid.</summary>
    public static float RaidFinePercent { get; private set; }

    /// <summary>Heat removed after a raid.</summary>
    public static float RaidHeatRelief { get; private set; }

    /// <summary>Bribes needed before Vance warns you about raids.</summary>
    public static int RaidWarningTrust { get; private set; }
    /// <summary>Cash for Vance to lose your file.</summary>
    public static float LoseFileCost { get; private set; }

    /// <summary>Heat removed when your file is lost.</summary>
    public static float LoseFileHeat { get; private set; }

    /// <summary>Cash per wanted level to call off a pursuit.</summary>
    public static float BribeCostPerLevel { get; private set; }

    /// <summary>Chance a bribe turns out to be a sting.</summary>
    public static float StingChance { get; private set; }

    /// <summary>Sting chance removed per bribe paid.</summary>
    public static float StingTrustReduction { get; private set; }

    /// <summary>Lowest possible sting chance.</summary>
    public static float StingChanceMin { get; private set; }

    /// <summary>Heat added when a bribe is a sting.</summary>
    public static float StingHeat { get; private set; }

    /// <summary>
    /// Defaults to English until Load reads the preference.
    /// </summary>
    public static string Language { get; private set; } = "en";

    /// <summary>
    /// Creates every entry, validates it and caches the value. This must run before any property is
    /// read, since the category and debug entry are assigned only here.
    /// </summary>
    public static void Load()
    {
        _category = MelonPreferences.CreateCategory("BrineRo", "RENRENIA Heat");

        _debugLogs = _category.CreateEntry("DebugLogs", false,
            description: "Log heat events to the MelonLoader console.");
        // Read without a range check, since a bool has no invalid value.
        UnlockAtStart = _category
            .CreateEntry(
                "UnlockAtStart",
                false,
                description: "Unlock RENRENIA Heat from the start of a save instead of at the unlock rank."
            )
            .Value;
        // Rank and tier are only range-checked; whether they matter when UnlockAtStart is set is
        // up to the callers.
        UnlockRank = Int(
            "UnlockRank",
            0,
            0,
            10,
            "Rank that unlocks RENRENIA Heat (0 = Street Rat, 10 = Kingpin)."
        );
        UnlockTier = Int("UnlockTier", 3, 1, 5, "Tier of the unlock rank.");
        DealHeat = Float("DealHeat", 2f, 0f, 50f, "Heat added for every deal you complete.");
        DealerDealHeat = Float(
            "DealerDealHeat",
            1f,
            0f,
            50f,
            "Heat added for every deal your dealers complete."
        );
        HeatDecayPerDay = Float(
            "HeatDecayPerDay",
            8f,
            0f,
            100f,
            "Heat lost each in-game day."
        );
        // Stored sorted and without duplicates; on any bad entry the whole list reverts to the
        // default.
        WarningLevels = Levels(
            "WarningLevels",
            "25,50,75,90",
            "Heat levels at which Vance warns you, comma separated."
        );
        EmployeeSnitchHeat = Float(
            "EmployeeSnitchHeat",
            3f,
            0f,
            50f,
            "Heat added each hour an employee's locker has no cash."
        );
        DetainMinDays = Int(
            "DetainMinDays",
            3,
            1,
            30,
            "Fewest days employees are held after a raid."
        );
        DetainMaxDays = Int(
            "DetainMaxDays",
            5,
            1,
            30,
            "Most days employees are held after a raid."
        );
        // An inverted range from valid individual values is reset to the defaults as a pair, so a
        // later random draw between the bounds never gets a minimum above its maximum.
        if (DetainMaxDays < DetainMinDays)
        {
            Core.Log.Warning(
                $"DetainMaxDays ({DetainMaxDays}) is below DetainMinDays ({DetainMinDays}). Using 3 and 5."
            );
            DetainMinDays = 3;
            DetainMaxDays = 5;
        }

        RaidCountdown = Int(
            "RaidCountdown",
            5,
            1,
            30,
            "Seconds of warning before officers breach a property you're inside."
        );
        // The upper bound of 4 matches the four SwatOfficer subclasses, one per officer number.
        RaidOfficers = Int("RaidOfficers", 4, 1, 4, "SWAT officers sent on a raid.");
        RaidDuration = Int(
            "RaidDuration",
            90,
            15,
            600,
            "Longest a raid sweep lasts, in seconds."
        );
        // Trimmed and lower-cased so " EN " picks the same language files as "en". The value is
        // not checked against the listed languages here.
        Language = _category
            .CreateEntry(
                "Language",
                "en",
                description: "Text language: en or es. Files are in UserData/BrineRo/lang."
            )
            .Value.Trim()
            .ToLowerInvariant();

        LoyaltyDays = Int(
            "LoyaltyDays",
            7,
            1,
            60,
            "Days of service for staff and dealers to reach full loyalty."
        );
        MaxLoyalty = Float(
            "MaxLoyalty",
            0.75f,
            0f,
            1f,
            "Highest chance a loyal worker keeps quiet."
        );
        ReleaseInformantChance = Float(
            "ReleaseInformantChance",
            0.35f,
            0f,
            1f,
            "Chance someone leaving custody cuts a deal, before loyalty."
        );

        DealerArrestThreshold = Float(
            "DealerArrestThreshold",
            60f,
            0f,
            100f,
            "Crew heat at which your dealers can be arrested."
        );
        DealerArrestChance = Float(
            "DealerArrestChance",
            0.15f,
            0f,
            1f,
            "Daily arrest chance per dealer at max heat."
        );
        BailCost = Float(
            "BailCost",
            1500f,
            0f,
            1_000_000f,
            "Cash to bail a dealer out before their stash is seized."
        );

        FavourChance = Float(
            "FavourChance",
            0.15f,
            0f,
            1f,
            "Daily chance Vance asks for a cash favour."
        );
        FavourCost = Float("FavourCost", 1000f, 0f, 1_000_000f, "Cash Vance asks for as a favour.");
        FavourTrust = Int("FavourTrust", 2, 0, 20, "Trust gained by helping Vance out.");
        BetrayTrust = Int(
            "BetrayTrust",
            1,
            0,
            50,
            "Vance may sell you out while trust is at or below this."
        );
        BetrayHeat = Float(
            "BetrayHeat",
            80f,
            0f,
            100f,
            "Crew heat at which a distrustful Vance considers selling you out."
        );
        BetrayDays = Int(
            "BetrayDays",
            3,
            1,
            30,
            "Days in a row at low trust and high heat before Vance sells you out."
        );
        TipOffCost = Float(
            "TipOffCost",
            2500f,
            0f,
            1_000_000f,
            "Cash for Vance to point the police at a rival."
        );
        TipOffHeat = Float(
            "TipOffHeat",
            20f,
            0f,
            100f,
            "Crew heat removed by a rival tip-off."
        );

        PatrolThreshold = Float(
            "PatrolThreshold",
            40f,
            0f,
            100f,
            "Crew heat at which patrols follow your evidence."
        );
        PatrolChance = Float("PatrolChance", 0.25f, 0f, 1f, "Hourly chance of an extra patrol at max heat.");
        NervousThreshold = Float(
            "NervousThreshold",
            60f,
            0f,
            100f,
            "Crew heat at which customers get nervous."
        );
        NervousChance = Float("NervousChance", 0.4f, 0f, 1f, "Share of customers who stop ordering at max heat.");
        UndercoverThreshold = Float(
            "UndercoverThreshold",
            50f,
            0f,
            100f,
            "Crew heat at which undercover officers pose as customers."
        );
        UndercoverChance = Float(
            "UndercoverChance",
            0.2f,
            0f,
            1f,
            "Daily chance an undercover officer is planted."
        );
        UndercoverDays = Int("UndercoverDays", 3, 1, 30, "Days an undercover officer stays in place.");
        UndercoverHeat = Float(
            "UndercoverHeat",
            25f,
            0f,
            100f,
            "Heat added when you sell to an undercover officer."
        );
        UndercoverWarnTrust = Int(
            "UndercoverWarnTrust",
            4,
            0,
            50,
            "Trust needed for Vance to warn you about undercover officers."
        );

        WitnessHeat = Float("WitnessHeat", 4f, 0f, 50f, "Heat added when someone sees you deal.");
        WitnessInformantChance = Float(
            "WitnessInformantChance",
            0.15f,
            0f,
            1f,
            "Chance a witness starts informing on you."
        );
        SnitchRelationship = Float(
            "SnitchRelationship",
            0.25f,
            0f,
            1f,
            "Customers below this relationship (0-1) may snitch."
        );
        SnitchChancePerDay = Float(
            "SnitchChancePerDay",
            0.1f,
            0f,
            1f,
            "Daily chance an unhappy customer starts snitching."
        );
        InformantHeatPerDay = Float(
            "InformantHeatPerDay",
            6f,
            0f,
            50f,
            "Heat each informant adds per day."
        );
        InformantQuietDays = Int(
            "InformantQuietDays",
            5,
            1,
            30,
            "Days before an informant goes quiet on their own."
        );

        PayOffCost = Float("PayOffCost", 600f, 0f, 100_000f, "Cash Vance wants to silence an informant.");

        EvidenceLifetimeDays = Int(
            "EvidenceLifetimeDays",
            3,
            1,
            30,
            "Days a deal spot stays traceable."
        );
        EvidenceFindChance = Float(
            "EvidenceFindChance",
            0.04f,
            0f,
            1f,
            "Hourly chance police find fresh evidence."
        );
        EvidenceHeat = Float("EvidenceHeat", 10f, 0f, 100f, "Heat added when evidence is found.");
        CleanerCost = Float("CleanerCost", 150f, 0f, 100_000f, "Cash per deal spot to have it cleaned.");

        InvestigationThreshold = Float(
            "InvestigationThreshold",
            60f,
            0f,
            100f,
            "Heat at which police start investigating you."
        );
        InvestigationChance = Float(
            "InvestigationChance",
            0.05f,
            0f,
            1f,
            "Hourly chance of an investigation at max heat."
        );

        RaidThreshold = Float(
            "RaidThreshold",
            75f,
            0f,
            100f,
            "Heat at which your properties can be raided."
        );
        RaidChancePerDay = Float(
            "RaidChancePerDay",
            0.35f,
            0f,
            1f,
            "Daily chance of a raid above the threshold."
        );
        RaidFineBase = Float("RaidFineBase", 2000f, 0f, 1_000_000f, "Flat amount seized in a raid.");
        RaidFinePercent = Float(
            "RaidFinePercent",
            0.15f,
            0f,
            1f,
            "Share of your bank balance seized in a raid."
        );
        RaidHeatRelief = Float("RaidHeatRelief", 40f, 0f, 100f, "Heat removed after a raid.");
        RaidWarningTrust = Int(
            "RaidWarningTrust",
            3,
            0,
            50,
            "Bribes before Vance warns you about raids."
        );

        LoseFileCost = Float("LoseFileCost", 1500f, 0f, 1_000_000f, "Cash for Vance to lose your file.");
        LoseFileHeat = Float("LoseFileHeat", 25f, 0f, 100f, "Heat removed when your file is lost.");

        BribeCostPerLevel = Float(
            "BribeCostPerLevel",
            1000f,
            0f,
            1_000_000f,
            "Cash per wanted level to call off a pursuit."
        );
        StingChance = Float(
            "StingChance",
            0.15f,
            0f,
            1f,
            "Chance a bribe turns out to be a sting."
        );
        StingTrustReduction = Float(
            "StingTrustReduction",
            0.02f,
            0f,
            1f,
            "Sting chance removed per bribe paid."
        );
        StingChanceMin = Float("StingChanceMin", 0.02f, 0f, 1f, "Lowest possible sting chance.");
        StingHeat = Float("StingHeat", 20f, 0f, 100f, "Heat added when a bribe is a sting.");

        // Saving writes any entries created above that are not in the file yet,
        // so the newly-added preferences show up for users to edit.
        _category.SaveToFile(false);
    }

    /// <summary>
    /// Reads a float preference, creating it with the fallback if absent, and returns the fallback
    /// whenever the stored value is NaN or outside min..max inclusive.
    /// </summary>
    private static float Float(string id, float fallback, float min, float max, string description)
    {
        MelonPreferences_Entry<float> entry = _category.CreateEntry(id, fallback, description: description);
        // NaN fails every comparison, so without its own check it would slip past the range test
        // and be returned as a valid value.
        if (float.IsNaN(entry.Value) || entry.Value < min || entry.Value > max)
        {
            Core.Log.Warning($"{id} must be between {min} and {max}, got {entry.Value}. Using {fallback}.");
            // Writing the fallback back into the entry means the corrected value is saved to the
            // file by the final SaveToFile, not just used for this session.
            entry.Value = fallback;
        }
        return entry.Value;
    }

    /// <summary>
    /// Reads a comma-separated list of integer percentages in 1..100, empty parts and surrounding
    /// spaces ignored.
    /// </summary>
    private static int[] Levels(string id, string fallback, string description)
    {
        MelonPreferences_Entry<string> entry = _category.CreateEntry(id, fallback, description: description);
        int[] levels = entry.Value
            .Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Select(part => int.TryParse(part, out int level) ? level : -1)
            .ToArray();

        // One bad or unparsable entry rejects the whole list, because an unparsable part was
        // mapped to -1 and fails the range check. For example "25,abc,75" falls back to the
        // default instead of keeping 25 and 75.
        if (levels.Length == 0 || levels.Any(level => level < 1 || level > 100))
        {
            Core.Log.Warning($"{id} must be numbers between 1 and 100, got '{entry.Value}'. Using {fallback}.");
            entry.Value = fallback;
            // The fallback is parsed without the validation above, so it must always be a
            // well-formed list of integers or this throws.
            return fallback.Split(',').Select(int.Parse).ToArray();
        }
        // Duplicates are dropped and the rest sorted ascending, so "90,25,25" becomes [25, 90] and
        // callers can walk the levels in order.
        return levels.Distinct().OrderBy(level => level).ToArray();
    }

    /// <summary>
    /// Reads an int preference, creating it with the fallback if absent; values outside min..max
    /// inclusive are replaced by the fallback.
    /// </summary>
    private static int Int(string id, int fallback, int min, int max, string description)
    {
        MelonPreferences_Entry<int> entry = _category.CreateEntry(id, fallback, description: description);
        // Out-of-range values are replaced rather than clamped, so 0 officers becomes the default
        // of 4, not the minimum of 1.
        if (entry.Value < min || entry.Value > max)
        {
            Core.Log.Warning($"{id} must be between {min} and {max}, got {entry.Value}. Using {fallback}.");
            entry.Value = fallback;
        }
        return entry.Value;
    }
}
