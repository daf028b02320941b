/*
 * Tracks a crew-wide Heat score alongside per-player heat, evidence, informants, detained staff,
 * held dealers, raids, favours and an undercover customer, all kept in the save's HeatData. Game
 * hooks (witnessed dealing, customer and dealer deals) and the hourly and daily ticks feed Add,
 * AddPersonal and new evidence; these paths change state only on the host, while clients read
 * everything through the public properties, which switch to Sync.Mirror. Player actions go through
 * Perform, which checks the readable state and takes cash, then either applies the action locally
 * through Apply or sends a request that the host runs through HandleRequest. Effects aimed at one
 * player travel as Vance.Notify calls whose third argument names a case of ApplyEffect, which runs
 * on the instance that has that player. State changes finish with NotifyChanged, which marks sync
 * dirty and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using S1API.Entities;
using S1API.Law;
using S1API.Money;
using S1API.Leveling;
using S1API.GameTime;
using Il2CppScheduleOne.Property;
using Il2CppInterop.Runtime;

namespace BrineRo;

/// <summary>
/// The shared rules of Heat. Runs on whoever owns the save, serving the host and its clients alike.
/// </summary>
internal static class Heat
{
    /// <summary>
    /// Fired whenever Heat's state changes, so the app can redraw and updates can be sent.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Upper bound for crew and personal heat. Add, AddPersonal and the setters clamp into 0..Max,
    /// and Pressure scales against it.
    /// </summary>
    public const float Max = 100f;

    /// <summary>
    /// How far Heat must fall below the last warned level before CheckWarnings re-arms. For
    /// example, after a warning at 50, Heat has to drop under 40.
    /// </summary>
    private const float WarningReset = 10f;
    /// <summary>
    /// Radius within which a player is credited with a customer's deal in OnCustomerDeal. A deal
    /// with no player this close adds no heat and no evidence.
    /// </summary>
    private const float DealProximity = 8f;

    /// <summary>
    /// Daily Heat samples kept in History. OnDay drops the oldest sample once there are more than
    /// seven.
    /// </summary>
    private const int HistoryDays = 7;
    /// <summary>
    /// Days taken off an NPC's StaffSince when they return from custody without turning, so Loyalty
    /// counts them as three days longer in service.
    /// </summary>
    private const int LoyaltyBonusDays = 3;
    /// <summary>
    /// Each piece of evidence sourced from a dealer adds 25% to that dealer's arrest roll. With
    /// four pieces the multiplier is 1 + 4 * 0.25 = 2.
    /// </summary>
    private const float TurfEvidenceWeight = 0.25f;
    /// <summary>
    /// Officers per foot patrol started by SendPatrol.
    /// </summary>
    private const int PatrolSize = 2;

    /// <summary>
    /// One shared random source for every roll, property pick, raid time, detention length and NPC
    /// shuffle.
    /// </summary>
    private static readonly System.Random Rng = new();

    /// <summary>
    /// NPCs already subscribed to, so HookNpcs can run every hour without attaching duplicate
    /// handlers.
    /// </summary>
    private static readonly HashSet<NPC> Hooked = new();
    /// <summary>
    /// Per NPC id, the hour stamp (day * 24 + hour) of its last counted witness event. It limits
    /// each witness to one heat hit per in-game hour.
    /// </summary>
    private static readonly Dictionary<string, int> LastWitnessed = new();

    /// <summary>
    /// Set once a bribe offer has been sent for the current pursuit. It is cleared when the wanted
    /// level returns to None, and by ForceBribeOffer, Detach and ResetSave.
    /// </summary>
    private static bool _bribeOffered;
    /// <summary>
    /// Debug flag that the next Sting call consumes and clears.
    /// </summary>
    private static bool _forceSting;

    /// <summary>
    /// Null when no save is loaded. Most host-side methods return early in that case.
    /// </summary>
    private static HeatData Data => HeatSave.Instance?.Data;

    /// <summary>
    /// A standalone game is not a client, so it counts as the host too.
    /// </summary>
    private static bool IsHost => !Sync.IsClient;
    /// <summary>
    /// Day counter behind evidence ages, release days, the tip-off cooldown and the stable per-day
    /// rolls.
    /// </summary>
    private static int Today => TimeManager.ElapsedDays;

    // What clients are shown, and what reads check, are answered from whatever the host last sent.

    public static bool Active => Sync.IsClient ? Sync.Mirror.Unlocked : Data?.Unlocked == true;
    public static float Value => Sync.IsClient ? Sync.Mirror.Heat : Data?.Heat ?? 0;
    public static int Trust => Sync.IsClient ? Sync.Mirror.Trust : Data?.Trust ?? 0;
    public static int EvidenceCount => Sync.IsClient ? Sync.Mirror.Evidence : Data?.Evidence.Count ?? 0;
    public static int SnitchingCount => Sync.IsClient ? Sync.Mirror.Snitching : Data?.SnitchingEmployees.Count ?? 0;
    public static int DetainedCount => Sync.IsClient ? Sync.Mirror.Detained : Data?.Detained.Count ?? 0;
    /// <summary>
    /// FavourDay holds the day a favour was asked, or -1 when none is pending.
    /// </summary>
    public static bool FavourPending => Sync.IsClient ? Sync.Mirror.FavourPending : Data?.FavourDay >= 0;
    /// <summary>
    /// The tip-off is ready once at least one day has passed since LastTipOffDay. For example,
    /// after a tip-off on day 5 it is ready again on day 6.
    /// </summary>
    public static bool TipOffReady => Sync.IsClient ? Sync.Mirror.TipOffReady : Data != null && Today - Data.LastTipOffDay >= 1;

    /// <summary>
    /// When no save is loaded these fall back to new empty lists, so callers can enumerate them
    /// without null checks.
    /// </summary>
    public static IReadOnlyList<Informant> Informants => Sync.IsClient ? Sync.Mirror.Informants : Data?.Informants ?? new List<Informant>();
    public static IReadOnlyList<ArrestedDealer> HeldDealers => Sync.IsClient ? Sync.Mirror.Arrested : Data?.ArrestedDealers ?? new List<ArrestedDealer>();
    public static IReadOnlyList<float> History => Sync.IsClient ? Sync.Mirror.History : Data?.History ?? new List<float>();

    /// <summary>The raid that has been warned about, for the log app to show.</summary>
    public static Raid KnownRaid => Sync.IsClient ? Sync.Mirror.Raid : Data?.Raid is { Warned: true } raid ? raid : null;

    /// <summary>How hot the police consider this player personally, out of the crew's total.</summary>
    public static float PersonalValue =>
        (Sync.IsClient ? Sync.Mirror.PlayerHeat : Data?.PlayerHeat)?.TryGetValue(Sync.LocalCode, out var value) == true ? value : 0;

    /// <summary>
    /// Read straight from the law system for the local player rather than from the mirror, so
    /// clients see their own wanted level.
    /// </summary>
    public static PursuitLevel WantedLevel => Player.Local is { } player ? LawManager.GetWantedLevel(player) : PursuitLevel.None;

    /// <summary>
    /// The cost of bribing, which rises with the wanted level.
    /// </summary>
    public static float BribeCost => Settings.BribeCostPerLevel * (int)WantedLevel;

    /// <summary>
    /// The cost of calling the cleaner, which rises with how much evidence is out there.
    /// </summary>
    public static float CleanupCost => Settings.CleanerCost * EvidenceCount;

    /// <summary>
    /// Flags the app to redraw and, on the host, queues an update for every client.
    /// </summary>
    public static void NotifyChanged()
    {
        // Runs on clients as well as the host, so the local app redraws either way.
        Sync.MarkDirty();
        Changed?.Invoke();
    }

    /// <summary>
    /// Forgets everything that belongs to a save, so that loading a different game doesn't carry any of
    /// it over.
    /// </summary>
    public static void Detach()
    {
        // Clearing Hooked means the next HookNpcs subscribes afresh. LastWitnessed and the two
        // flags are in-memory only, so they are reset here by hand.
        HeatSave.Instance?.Reset();
        Hooked.Clear();
        LastWitnessed.Clear();
        _bribeOffered = false;
        _forceSting = false;
    }

    public static void HookNpcs()
    {
        // Count taken before hooking, used only to report how many NPCs are new.
        var before = Hooked.Count;
        // Enumerates a copy of the NPC list.
        foreach (var npc in NPC.All.ToList())
        {
            // Vance himself, the officers (whose ids start with "officer"), and anyone already hooked.
            if (npc is Vance || npc is SwatOfficer || npc.ID.StartsWith("officer") || !Hooked.Add(npc))
            {
                continue;
            }

            // The lambda captures npc so the handler knows which NPC saw the deal.
            npc.OnNoticedDrugDealing += player => OnWitnessed(npc, player);

            // Customer and dealer status is checked only when an NPC is first hooked, because
            // later passes skip NPCs already in Hooked.
            if (npc.Customer.IsCustomer)
            {
                npc.Customer.OnDealCompleted += () => OnCustomerDeal(npc);
            }

            if (npc.Dealer.IsDealer)
            {
                // Subscribes on the game's own Dealer object, looked up by the NPC's id.
                HookDealer(npc);
            }
        }

        if (Hooked.Count > before)
        {
            Core.Debug($"Hooked {Hooked.Count - before} NPCs ({Hooked.Count} total).");
        }
    }

    public static void Attach()
    {
        HookNpcs();
        Vance.Refresh();
        HeatApp.ApplyVisibility();

        // Staging raids, unlocking and re-hiding held staff and dealers touch saved state or world
        // objects, so only the host does them.
        if (IsHost)
        {
            Raids.Stage();
            CheckUnlock(force: false);
            // Re-applies the hidden, off-shift state to everyone the save lists as detained or
            // arrested.
            RestoreHeld();
        }

        Core.Debug(Status());
        // Notifies once at the end, so the app and clients see the combined result of the steps
        // above.
        NotifyChanged();
    }

    /// <summary>
    /// Unlocks the system once, on the host's save, where the state lives.
    /// </summary>
    public static void CheckUnlock(bool force)
    {
        // Returns unless this is the host, a save is loaded and it is still locked, so the unlock
        // happens at most once per save.
        if (!IsHost || Data is not { Unlocked: false } data)
        {
            return;
        }

        var unlock = new FullRank((Rank)Settings.UnlockRank, Settings.UnlockTier);
        // force skips the rank check entirely, and UnlockAtStart skips it as well. Otherwise the
        // current rank must reach the configured rank and tier.
        if (!force && !Settings.UnlockAtStart && LevelManager.CurrentRank < unlock)
        {
            return;
        }

        // Unlocked is set before the app visibility is refreshed, so the refresh sees the new
        // state.
        data.Unlocked = true;
        Vance.Notify(Strings.Intro);
        HeatApp.ApplyVisibility();
        Core.Debug("RENRENIA Heat unlocked.");
        NotifyChanged();
    }

    /// <summary>
    /// Periodic checks. The host owns the state; a client only checks its own bribe offer.
    /// </summary>
    public static void OnHour()
    {
        // Visibility and hooking run before the Active check and on clients too, so newly spawned
        // NPCs and the app stay current.
        HeatApp.ApplyVisibility();
        HookNpcs();

        if (!Active || Player.Local is not { } self)
        {
            return;
        }

        // Runs on every instance for its own local player, since the wanted level belongs to that
        // player.
        CheckBribeOffer(self);

        if (Data is not { } data || !IsHost)
        {
            return;
        }

        // Evidence and employee checks can raise Heat first, so the patrol roll later in the same
        // hour uses the updated value.
        CheckEvidence(data);
        CheckEmployees(data);
        CheckRaid(data);
        CheckInvestigations(data);
        CheckPatrols(data);
        NotifyChanged();
    }

    /// <summary>
    /// Daily decay, informants and snitching staff. The host owns the state; clients are handed it.
    /// </summary>
    public static void OnDay()
    {
        if (!IsHost || Data is not { Unlocked: true } data)
        {
            return;
        }

        // History takes the day's closing Heat before decay is applied.
        data.History.Add(data.Heat);
        if (data.History.Count > HistoryDays)
        {
            data.History.RemoveAt(0);
        }

        // Crew heat decays first, then each player's. The keys are copied because AddPersonal
        // writes to PlayerHeat inside the loop.
        Add(-Settings.HeatDecayPerDay);
        foreach (var code in data.PlayerHeat.Keys.ToList())
        {
            AddPersonal(code, -Settings.HeatDecayPerDay);
        }

        // Evidence expires once its age reaches the lifetime. With a lifetime of 3, evidence from
        // day 10 is removed on day 13.
        data.Evidence.RemoveAll(e => Today - e.Day >= Settings.EvidenceLifetimeDays);
        // Quiet informants are removed before the per-informant heat is added, so informants who
        // went quiet today add nothing.
        data.Informants.RemoveAll(i => Today - i.Since >= Settings.InformantQuietDays);
        Add(Settings.InformantHeatPerDay * data.Informants.Count);

        // Each unlocked customer whose relationship is below the snitch level rolls daily to turn.
        // AddInformant ignores NPCs who already inform.
        foreach (var customer in NPC.All.ToList())
        {
            if (!customer.Customer.IsCustomer || !customer.Relationship.IsUnlocked)
            {
                continue;
            }

            if (customer.Relationship.Normalized < Settings.SnitchRelationship && Roll(Settings.SnitchChancePerDay))
            {
                AddInformant(customer);
            }
        }

        // Daily order: releases, dealer seizures, releases and arrests, undercover, favour,
        // betrayal, then raid scheduling. After a betrayal has forced a raid, ScheduleRaid returns
        // early because one already exists.
        ReleaseDetained(data);
        CheckDealers(data);
        CheckUndercover(data);
        CheckFavour(data);
        CheckBetrayal(data);
        ScheduleRaid(data, force: false);

        Core.Debug("New day. " + Status());
        NotifyChanged();
    }

    /// <summary>
    /// Acts on a request from a client and sends the answer back to that player.
    /// </summary>
    public static void HandleRequest(string playerCode, string action, string arg)
    {
        // On the host, Active reads Data.Unlocked, so requests are ignored until Heat is unlocked.
        if (!Active)
        {
            return;
        }

        // Applied with the requesting player's code. An empty answer, from a missing save or an
        // unknown action, sends nothing back.
        var response = Apply(action, arg, playerCode);
        if (response.Length > 0)
        {
            Vance.Notify(response, playerCode);
        }

        Core.Debug($"Handled '{action}' from {playerCode}.");
    }

    /// <summary>
    /// The police's side of an order, applied on the instance that has the player.
    /// </summary>
    public static void ApplyEffect(string effect)
    {
        if (Player.Local is not { } player)
        {
            return;
        }

        // Effects look like "name", "name:arg" or "name:arg:arg", and splitting into at most three
        // parts keeps any colons in the last argument. For example, "raid:30:Barn" gives 30
        // seconds and the property "Barn".
        var parts = effect.Split(':', 3);
        switch (parts[0])
        {
            case "clear" or "sting" or "wanted":
                // "clear" removes the wanted level. "sting" and "wanted" record the player's
                // position, then set the level to Arresting.
                if (parts[0] == "clear")
                {
                    LawManager.ClearWantedLevel(player);
                }
                else
                {
                    player.CrimeData.RecordLastKnownPosition(true);
                    LawManager.SetWantedLevel(player, PursuitLevel.Arresting);
                }

                break;

            case "investigate":
                // TryInvestigate skips players who are already wanted, asleep, arrested or inside
                // a property.
                TryInvestigate(player);
                break;

            case "arrest":
                // The arrest goes through the game's own local player object rather than the API
                // wrapper.
                if (Il2CppScheduleOne.PlayerScripts.Player.Local is { } actor)
                {
                    actor.Arrest_Server();
                }

                break;

            case "raid":
                // The countdown shows only when the arguments parse and the local player is
                // standing in the named property.
                if (parts.Length == 3 && int.TryParse(parts[1], out var seconds) && player.CurrentProperty?.PropertyName == parts[2])
                {
                    Hud.Countdown(parts[2], seconds);
                }

                break;
        }
    }

    /// <summary>
    /// What everyone is shown, along with the messages to deal out.
    /// </summary>
    public static Snapshot Snapshot(List<SyncMessage> messages)
    {
        // With no save loaded, a new HeatData supplies whatever its defaults are. The lists below
        // are handed over as references, not copies.
        var data = Data ?? new HeatData();
        return new Snapshot
        {
            Unlocked = data.Unlocked,
            Heat = data.Heat,
            Trust = data.Trust,
            Evidence = data.Evidence.Count,
            Snitching = data.SnitchingEmployees.Count,
            Detained = data.Detained.Count,
            FavourPending = data.FavourDay >= 0,
            TipOffReady = Today - data.LastTipOffDay >= 1,
            Informants = data.Informants,
            Arrested = data.ArrestedDealers,
            Raid = data.Raid is { Warned: true } raid ? raid : null,
            PlayerHeat = data.PlayerHeat,
            History = data.History,
            Messages = messages
        };
    }

    public static string Status()
    {
        // Clients report from the mirror, since they hold no HeatData.
        if (Sync.IsClient)
        {
            return $"Client | {(Active ? "Unlocked" : "Locked")} | Crew heat {Value:0.#} | Your heat {PersonalValue:0.#} | Trust {Trust} | Wanted {WantedLevel}";
        }

        if (Data is not { } data)
        {
            return "No save loaded.";
        }

        // The raid time prints as four digits, so 900 shows as "0900".
        var raid = data.Raid is null ? "none" : $"{data.Raid.Property} day {data.Raid.Day} at {data.Raid.Time:0000}{(data.Raid.Warned ? " (warned)" : "")}";

        return $"{(data.Unlocked ? "Unlocked" : "Locked")} | Crew heat {data.Heat:0.#} | Your heat {PersonalValue:0.#} | Trust {data.Trust} | " +
               $"Wanted {WantedLevel} | Evidence {data.Evidence.Count} | Informants {JoinNames(data.Informants, i => i.Name)} | " +
               $"Snitching staff {data.SnitchingEmployees.Count} | Detained {JoinNames(data.Detained, d => $"{d.Name} (day {d.ReleaseDay})")} | " +
               $"Held dealers {JoinNames(data.ArrestedDealers, a => a.Name + (a.Seized ? " (seized)" : ""))} | " +
               $"Undercover {data.Undercover?.Name ?? "none"} | Favour {(data.FavourDay >= 0 ? "pending" : "none")} | " +
               $"Betray streak {data.BetrayStreak} | Raid {raid}{(Raids.Running ? " (in progress)" : "")} | Day {Today} {TimeManager.CurrentTime:0000}";
    }

    // The debug overrides apply rather than request, so they work standalone and on the host.

    public static void SetHeat(float value)
    {
        if (Data is not { } data)
        {
            return;
        }
        // Runs CheckWarnings, so a jump past a warning level sends the warning just as natural
        // gains do.
        data.Heat = Math.Clamp(value, 0, Max);
        CheckWarnings(data);
        NotifyChanged();
    }

    public static void SetPersonalHeat(float value)
    {
        if (Data is not { } data)
        {
            return;
        }
        // Personal heat has no warnings, so this only clamps and notifies.
        data.PlayerHeat[Sync.LocalCode] = Math.Clamp(value, 0, Max);
        NotifyChanged();
    }

    public static void SetTrust(int value)
    {
        if (Data is not { } data)
        {
            return;
        }
        // Trust is floored at 0 and has no upper bound.
        data.Trust = Math.Max(0, value);
        NotifyChanged();
    }

    public static void ForceInformant(string npcId)
    {
        // An empty id picks a random customer who is not already in the readable Informants list.
        var npc = npcId.Length > 0
            ? NPC.Get(npcId)
            : RandomNpc(n => n.Customer.IsCustomer && Informants.All(i => i.NpcId != n.ID));

        if (npc is null)
        {
            Core.Log.Warning(npcId.Length > 0 ? $"No NPC with id '{npcId}'." : "No customers left to turn.");
            return;
        }

        AddInformant(npc);
        NotifyChanged();
    }

    public static void ForceWitness(string npcId)
    {
        // An empty id picks any NPC except officers and Vance, the same set HookNpcs excludes.
        var npc = npcId.Length > 0 ? NPC.Get(npcId) : RandomNpc(n => !n.ID.StartsWith("officer") && n is not Vance and not SwatOfficer);
        if (npc is null || Player.Local is not { } player)
        {
            Core.Log.Warning($"No NPC with id '{npcId}'.");
            return;
        }

        // Removing the last-witnessed stamp lifts the once-an-hour limit, so the forced witness
        // always counts.
        LastWitnessed.Remove(npc.ID);
        OnWitnessed(npc, player);
    }

    public static void ForcePlayerDeal()
    {
        if (Player.Local is { } player)
        {
            // Credited to the local player's code, with the player's current region as the
            // location.
            RecordDeal(Settings.DealHeat, player.CurrentRegion.ToString(), player.Name, Sync.LocalCode, player.Position);
        }
    }

    public static void ForceDealerDeal()
    {
        // Prefers a recruited dealer and falls back to any dealer. forced: true lets OnDealerDeal
        // record a deal from an unrecruited one.
        var dealer = RandomNpc(n => n.Dealer.IsDealer && n.Dealer.IsRecruited()) ?? RandomNpc(n => n.Dealer.IsDealer);
        if (dealer is null)
        {
            Core.Log.Warning("No dealers found.");
            return;
        }

        OnDealerDeal(dealer, forced: true);
    }

    public static void AddEvidence(int count)
    {
        if (Data is not { } data || Player.Local is not { } player)
        {
            return;
        }

        // A count of zero or less adds nothing. Each piece is dated today at the player's
        // position.
        for (var i = 0; i < count; i++)
        {
            data.Evidence.Add(NewEvidence(player.CurrentRegion.ToString(), Sync.LocalCode, player.Position));
        }
        NotifyChanged();
    }

    public static void FindEvidenceNow()
    {
        if (Data is not { } data || data.Evidence.Count == 0)
        {
            Core.Log.Warning("No evidence to find.");
            return;
        }

        // Evidence is appended as it is made, so index 0 is the earliest still on record.
        FoundEvidence(data, data.Evidence[0]);
        NotifyChanged();
    }

    public static void CheckEmployeesNow()
    {
        if (Data is { } data)
        {
            CheckEmployees(data);
        }

        NotifyChanged();
    }

    public static void ForceRaid(string propertyName)
    {
        if (Data is not { } data)
        {
            return;
        }

        // Uses the named property if given, else the one the player stands in, else a random owned
        // one. FindProperty searches only owned properties, so standing in an unowned one gives
        // null.
        var property = propertyName.Length > 0
            ? FindProperty(propertyName)
            : Player.Local?.CurrentProperty is { } here ? FindProperty(here.PropertyName) : RandomOwnedProperty();

        if (property == null)
        {
            Core.Log.Warning(propertyName.Length > 0 ? $"You don't own a property called '{propertyName}'." : "You don't own any properties to raid.");
            return;
        }

        // Drops any scheduled raid, so CheckRaid won't start a second raid later.
        data.Raid = null;
        Raids.Start(property);
        NotifyChanged();
    }

    public static void ScheduleRaidNow()
    {
        if (Data is not { } data)
        {
            return;
        }

        // Clears the scheduled raid first, otherwise ScheduleRaid's guard against an existing raid
        // would return early.
        data.Raid = null;
        ScheduleRaid(data, force: true);
        NotifyChanged();
    }

    public static void ForceInvestigation()
    {
        if (Player.Local is { } player)
        {
            Investigate(player);
        }
    }

    public static void ForceBribeOffer()
    {
        if (Player.Local is not { } player)
        {
            return;
        }

        // Raises the level to Arresting when it is lower, so CheckBribeOffer passes its level
        // check. Clearing _bribeOffered lets the offer go out again.
        if (LawManager.GetWantedLevel(player) < PursuitLevel.Arresting)
        {
            player.CrimeData.RecordLastKnownPosition(true);
            LawManager.SetWantedLevel(player, PursuitLevel.Arresting);
        }

        _bribeOffered = false;
        CheckBribeOffer(player);
    }

    public static void SetWanted(int level)
    {
        if (Player.Local is not { } player)
        {
            return;
        }

        player.CrimeData.RecordLastKnownPosition(true);
        // Clamped to levels 0 through 4 before the cast to PursuitLevel.
        LawManager.SetWantedLevel(player, (PursuitLevel)Math.Clamp(level, 0, 4));
    }

    /// <summary>
    /// Makes the next bribe lead to a sting, whatever the odds. Cleared once used.
    /// </summary>
    public static void ArmSting()
    {
        _forceSting = true;
    }

    /// <summary>
    /// Clears all state so the next save starts fresh.
    /// </summary>
    public static void ResetSave()
    {
        // Unlike Detach, this keeps Hooked, LastWitnessed and the sting flag, and it notifies so
        // the app redraws.
        HeatSave.Instance?.Reset();
        _bribeOffered = false;
        NotifyChanged();
    }

    /// <summary>
    /// Called by the raid once it has finished, which may be some time after it started.
    /// </summary>
    internal static void FinishRaid(Property property, bool pursued)
    {
        // With no save the raid has no effect here, including the heat relief.
        if (Data is not { } data)
        {
            return;
        }

        // The bust is behind you either way.
        Add(-Settings.RaidHeatRelief);

        // Staff are detained before the message is built, so the count can be included.
        var detained = Detain(data, property);
        var name = property.PropertyName;

        if (pursued)
        {
            Vance.Notify(Strings.RaidInside(name, detained));
        }
        else
        {
            // Seizure is the base fine plus a share of the online balance, capped at the balance.
            // With a balance of 1000, a base of 200 and 10%, it is min(1000, 300) = 300. With a
            // balance of 100 it is the whole 100.
            var balance = Money.GetOnlineBalance();
            var seized = Math.Min(balance, Settings.RaidFineBase + balance * Settings.RaidFinePercent);
            if (seized > 0)
            {
                // A negative amount takes the seizure out of the online balance.
                Money.CreateOnlineTransaction(Strings.SeizureTitle, -seized, 1f, name);
            }

            Vance.Notify(Strings.RaidSeized(name, seized, detained));
        }

        Core.Debug($"Raid on {name} finished. Pursued {pursued}, detained {detained}.");
        NotifyChanged();
    }

    private static void OnCustomerDeal(NPC customer)
    {
        if (!Active || !IsHost || Data is not { } data)
        {
            return;
        }

        // Only a player within eight units is credited. With nobody that close, the deal leaves no
        // heat and no evidence.
        var player = NearestPlayer(customer.Position, DealProximity);
        if (player == null)
        {
            return;
        }

        // The player code is used both as the name in the log and as the evidence source for
        // personal heat.
        RecordDeal(Settings.DealHeat, RegionOf(player.transform.position), player.PlayerCode, player.PlayerCode, player.transform.position);

        // The deal is recorded first, so selling to the undercover officer stacks both the deal
        // heat and the undercover heat.
        if (data.Undercover?.NpcId == customer.ID)
        {
            BurnUndercover(data, player.PlayerCode);
        }
    }

    private static void HookDealer(NPC npc)
    {
        // Looks up the game's NPC by id and casts it to Dealer, skipping NPCs that aren't one.
        if (Compat.As<Il2CppScheduleOne.Economy.Dealer>(Il2CppScheduleOne.NPCs.NPCManager.GetNPC(npc.ID)) is not { } dealer)
        {
            return;
        }

        // The managed lambda is wrapped into an Il2Cpp Action so the game's event can hold it.
        dealer.OnCompleteDeal += DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(() => OnDealerDeal(npc, false)));
    }

    private static void OnDealerDeal(NPC npc, bool forced)
    {
        // Deals by unrecruited dealers are ignored unless forced.
        if (!Active || !IsHost || (!forced && !npc.Dealer.IsRecruited()))
        {
            return;
        }

        // The source is the dealer's NPC id, so the evidence counts towards that dealer's arrest
        // odds in CheckDealers and the personal heat is keyed by that id.
        RecordDeal(Settings.DealerDealHeat, Strings.DealerTurf(npc.FullName), npc.FullName, npc.ID, npc.Position);
    }

    private static void RecordDeal(float heat, string location, string who, string source, Vector3 position)
    {
        if (Data is not { } data)
        {
            return;
        }

        // Each deal adds crew heat, personal heat for its source and one piece of evidence.
        Add(heat);
        AddPersonal(source, heat);
        data.Evidence.Add(NewEvidence(location, source, position));
        Core.Debug($"{who} completed a deal in {location}, heat {Value:0.#}.");
        NotifyChanged();
    }

    private static Evidence NewEvidence(string region, string source, Vector3 position) =>
        new() { Region = region, Source = source, Day = Today, X = position.x, Y = position.y, Z = position.z };

    private static void OnWitnessed(NPC npc, Player player)
    {
        if (!Active || !IsHost || player is null)
        {
            return;
        }

        // CurrentTime is in HHMM form, so dividing by 100 gives the hour. Day 3 at 1430 gives 3 *
        // 24 + 14 = 86.
        var moment = Today * 24 + TimeManager.CurrentTime / 100;

        // Once an hour per witness.
        if (LastWitnessed.TryGetValue(npc.ID, out var last) && last == moment)
        {
            return;
        }

        LastWitnessed[npc.ID] = moment;

        Add(Settings.WitnessHeat);
        // Personal heat goes to the game player within one unit of the witnessed player. If none
        // matches, the code is empty and AddPersonal skips it.
        AddPersonal(NearestPlayer(player.Position, 1f)?.PlayerCode ?? "", Settings.WitnessHeat);
        Core.Debug($"{npc.FullName} saw {player.Name} deal, heat {Value:0.#}.");

        // Witnesses can turn informant on a separate roll, after the heat has been added.
        if (Roll(Settings.WitnessInformantChance))
        {
            AddInformant(npc);
        }

        NotifyChanged();
    }

    private static void AddInformant(NPC npc)
    {
        // An NPC already informing is not added twice.
        if (Data is not { } data || data.Informants.Any(i => i.NpcId == npc.ID))
        {
            return;
        }

        data.Informants.Add(new Informant { NpcId = npc.ID, Name = npc.FullName, Since = Today });
        Core.Debug($"{npc.FullName} ({npc.ID}) is now an informant.");
        // The tip carries two reply actions: a payoff keyed by the NPC's id, and an ignore.
        Vance.Notify(Strings.InformantTip(npc.FullName, Settings.PayOffCost), "", "", "payoff:" + npc.ID, "ignore");
    }

    private static void CheckEvidence(HeatData data)
    {
        // More police on the street means more eyes, and more chance of spotting evidence.
        var patrol = Math.Min(1f, LawManager.ActiveOfficerCount / 4f);

        foreach (var evidence in data.Evidence)
        {
            // Freshness falls linearly from 1 on the day evidence is left to 0 at its lifetime.
            // With a lifetime of 4, evidence one day old has 0.75.
            var freshness = 1 - (float)(Today - evidence.Day) / Settings.EvidenceLifetimeDays;
            if (Roll(Settings.EvidenceFindChance * freshness * patrol))
            {
                FoundEvidence(data, evidence);
                // Returning after one find caps finds at one per hour and stops the loop after
                // FoundEvidence removes from the list.
                return;
            }
        }
    }

    private static void FoundEvidence(HeatData data, Evidence evidence)
    {
        // Removed first, so the same evidence can't be found twice.
        data.Evidence.Remove(evidence);
        Add(Settings.EvidenceHeat);
        AddPersonal(evidence.Source, Settings.EvidenceHeat);
        Core.Debug($"Police found evidence in {evidence.Region}, heat {Value:0.#}.");
        Vance.Notify(Strings.EvidenceFound(evidence.Region));
    }

    private static void ScheduleRaid(HeatData data, bool force)
    {
        // Only one raid is scheduled at a time, and none while a raid is running.
        if (data.Raid is not null || Raids.Running)
        {
            return;
        }

        // Without force, a raid needs Heat at the threshold and a successful daily roll.
        if (!force && (data.Heat < Settings.RaidThreshold || !Roll(Settings.RaidChancePerDay)))
        {
            return;
        }

        var property = RandomOwnedProperty();
        if (property == null)
        {
            return;
        }

        var raid = new Raid
        {
            Property = property.PropertyName,
            Day = Today,
            Time = force ? Math.Min(2359, TimeManager.CurrentTime + 100) : Rng.Next(9, 21) * 100,
            Warned = data.Trust >= Settings.RaidWarningTrust
        };

        data.Raid = raid;
        Core.Debug($"Raid scheduled on {raid.Property} at {raid.Time:0000}, warned {raid.Warned}.");

        if (raid.Warned)
        {
            Vance.Notify(Strings.RaidWarning(raid.Property, raid.Time));
        }
    }

    private static void CheckRaid(HeatData data)
    {
        if (data.Raid is not { } raid || Raids.Running)
        {
            return;
        }

        // Waits only while it is still the raid day and the hour hasn't come. Any later day starts
        // the raid at once.
        if (Today == raid.Day && TimeManager.CurrentTime < raid.Time)
        {
            return;
        }

        // Cleared before starting so the raid is not started twice. If the property is no longer
        // owned, the raid is simply dropped.
        data.Raid = null;

        if (FindProperty(raid.Property) is { } property)
        {
            Raids.Start(property);
        }
    }

    /// <summary>
    /// Players whose own heat is past the threshold may have the police look into them.
    /// </summary>
    private static void CheckInvestigations(HeatData data)
    {
        var threshold = Settings.InvestigationThreshold;

        foreach (var player in Il2CppScheduleOne.PlayerScripts.Player.PlayerList)
        {
            // Players with no personal heat entry, or below the threshold, are skipped.
            if (player == null || !data.PlayerHeat.TryGetValue(player.PlayerCode, out var heat) || heat < threshold)
            {
                continue;
            }

            // The chance scales with how far the player's own heat is past the threshold.
            if (Roll(Settings.InvestigationChance * Pressure(heat, threshold)))
            {
                // The investigation effect goes to that player's instance, where ApplyEffect runs
                // TryInvestigate.
                Vance.Notify(string.Empty, player.PlayerCode, "investigate");
            }
        }
    }

    private static void TryInvestigate(Player player)
    {
        // Investigations start only for players who are free, awake, not already wanted and
        // outside any property.
        if (!LawManager.IsPlayerWanted(player) && !player.IsSleeping && !player.IsArrested && player.CurrentProperty is null)
        {
            Investigate(player);
        }
    }

    private static void Investigate(Player player)
    {
        player.CrimeData.RecordLastKnownPosition(true);
        LawManager.SetWantedLevel(player, PursuitLevel.Investigating);
        Core.Debug("Police started an investigation.");
    }

    /// <summary>
    /// Offers a bribe once per pursuit, once the police are out to make an arrest.
    /// </summary>
    private static void CheckBribeOffer(Player player)
    {
        var level = LawManager.GetWantedLevel(player);
        // A level of None means the pursuit is over.
        if (level == PursuitLevel.None)
        {
            // Cleared one way or another, so it can be offered again.
            _bribeOffered = false;
            return;
        }

        // One offer per pursuit, and only at Arresting or higher.
        if (_bribeOffered || level < PursuitLevel.Arresting)
        {
            return;
        }

        _bribeOffered = true;
        // The offer quotes the cost at the current wanted level, with bribe and ignore replies.
        Vance.Send(Strings.BribeOffer(BribeCost), Vance.Reply("bribe"), Vance.Reply("ignore"));
    }

    /// <summary>
    /// Rolls whether a paid-for favour is a sting. Trust makes stings rarer.
    /// </summary>
    /// <returns>True if it was a sting.</returns>
    private static bool Sting(HeatData data, string playerCode)
    {
        // Chance is the base minus trust times the reduction, floored at the minimum. With a base
        // of 0.3, a reduction of 0.05 and trust 4, it is 0.1.
        var chance = Math.Max(Settings.StingChanceMin, Settings.StingChance - data.Trust * Settings.StingTrustReduction);

        // Unless forced, a failed roll means the bribe was honest and trust grows by one.
        if (!_forceSting && !Roll(chance))
        {
            data.Trust++;
            Core.Debug($"Bribe paid, trust {data.Trust}.");
            return false;
        }

        _forceSting = false;
        // A sting wipes trust, adds crew and personal heat and sends the sting effect, which sets
        // the player to Arresting.
        data.Trust = 0;
        Add(Settings.StingHeat);
        AddPersonal(playerCode, Settings.StingHeat);
        Vance.Notify(string.Empty, playerCode, "sting");
        Core.Debug($"Bribe was a sting ({chance:P0} chance).");
        NotifyChanged();
        return true;
    }

    /// <summary>
    /// Warns when a new warning level is crossed, and re-arms once Heat has fallen clear of it.
    /// </summary>
    private static void CheckWarnings(HeatData data)
    {
        // Picks the highest warning level at or below Heat, or 0 if none is reached.
        var level = Settings.WarningLevels.Where(level => data.Heat >= level).DefaultIfEmpty(0).Max();

        // Warnings fire only when rising to a higher level than the last.
        if (level > data.LastWarning)
        {
            data.LastWarning = level;
            Vance.Notify(Strings.Warning(level));
        }
        else if (data.Heat < data.LastWarning - WarningReset)
        {
            data.LastWarning = level;
        }
    }

    /// <summary>
    /// Whoever is closest to a point, out to a range, if anyone is.
    /// </summary>
    private static Il2CppScheduleOne.PlayerScripts.Player NearestPlayer(Vector3 position, float range)
    {
        Il2CppScheduleOne.PlayerScripts.Player nearest = null;
        // The range shrinks to each match's distance, so the last player kept is the closest. On a
        // tie, the later player in the list wins.
        var nearestRange = range;

        foreach (var player in Il2CppScheduleOne.PlayerScripts.Player.PlayerList)
        {
            if (player == null)
            {
                continue;
            }

            var distance = Vector3.Distance(player.transform.position, position);
            if (distance <= nearestRange)
            {
                nearestRange = distance;
                nearest = player;
            }
        }

        return nearest;
    }

    /// <summary>
    /// The region of the player nearest to a point, for the evidence log.
    /// </summary>
    private static string RegionOf(Vector3 position) =>
        Player.All.OrderBy(p => Vector3.Distance(p.Position, position)).FirstOrDefault()?.CurrentRegion.ToString() ?? "";

    private static Property FindProperty(string name)
    {
        foreach (var property in Property.OwnedProperties)
        {
            if (property != null && property.PropertyName == name)
            {
                return property;
            }
        }

        return null;
    }

    private static Property RandomOwnedProperty()
    {
        var owned = Property.OwnedProperties;
        // Null when no property is owned.
        return owned.Count > 0 ? owned[Rng.Next(owned.Count)] : null;
    }

    /// <summary>
    /// Picks a random NPC matching the filter.
    /// </summary>
    private static NPC RandomNpc(Func<NPC, bool> filter)
    {
        // Shuffles the matches by random keys and takes the first. Null if none match.
        return NPC.All.Where(filter).OrderBy(_ => Rng.Next()).FirstOrDefault();
    }

    private static bool TryPay(float cost)
    {
        // Only cash on hand counts, not the online balance.
        if (Money.GetCashBalance() < cost)
        {
            return false;
        }

        Money.ChangeCashBalance(-cost, true, true);
        return true;
    }

    private static void Add(float amount)
    {
        if (Data is not { } data)
        {
            return;
        }
        // Crew heat is clamped, then warnings are checked on every change.
        data.Heat = Math.Clamp(data.Heat + amount, 0, Max);
        CheckWarnings(data);
    }

    private static void AddPersonal(string playerCode, float amount)
    {
        // Empty codes are skipped. A missing entry reads as 0 through TryGetValue's default.
        if (playerCode.Length == 0 || Data is not { } data)
        {
            return;
        }
        data.PlayerHeat.TryGetValue(playerCode, out var current);
        data.PlayerHeat[playerCode] = Math.Clamp(current + amount, 0, Max);
    }

    /// <summary>
    /// How far the pressure is past a threshold, from 0 at it to 1 at Heat's max.
    /// </summary>
    private static float Pressure(float heat, float threshold) => (heat - threshold + 1) / (Max - threshold + 1);

    /// <summary>
    /// A chance of 0 or less never succeeds, and 1 or more always does.
    /// </summary>
    private static bool Roll(float chance) => Rng.NextDouble() < chance;

    /// <summary>
    /// Whether a dealer is being held by the police.
    /// </summary>
    public static bool IsDealerHeld(string npcId) =>
        IsHost && Data is { } data && data.ArrestedDealers.Any(d => d.NpcId == npcId);

    // Debug hooks.
    public static void ReleaseAll()
    {
        if (Data is not { } data)
        {
            return;
        }

        // Copies are iterated because releasing removes entries from these lists.
        foreach (var entry in data.Detained.ToList())
        {
            ReleaseEmployee(data, entry);
        }

        foreach (var dealer in data.ArrestedDealers.ToList())
        {
            FreeDealer(data, dealer);
        }

        NotifyChanged();
    }

    public static void ArrestDealerNow(string npcId)
    {
        if (Data is not { } data)
        {
            return;
        }

        var dealer = npcId.Length > 0
            ? FindDealer(npcId)
            : Il2CppScheduleOne.Economy.Dealer.AllPlayerDealers.ToArray().FirstOrDefault(d => d != null && data.ArrestedDealers.All(a => a.NpcId != d.ID));

        if (dealer == null)
        {
            Core.Log.Warning(npcId.Length > 0 ? $"No dealer with id '{npcId}'." : "No recruited dealers to arrest.");
            return;
        }

        ArrestDealer(data, dealer);
        NotifyChanged();
    }

    public static void SeizeHeldNow()
    {
        if (Data is not { } data)
        {
            return;
        }

        // Only dealers not yet seized are processed, so no one is seized twice.
        foreach (var entry in data.ArrestedDealers.Where(d => !d.Seized).ToList())
        {
            SeizeDealer(data, entry);
        }

        NotifyChanged();
    }

    private static void RestoreHeld()
    {
        if (Data is not { } data)
        {
            return;
        }

        // Staff whose game object can't be found are skipped but stay on the detained list.
        foreach (var entry in data.Detained)
        {
            if (FindEmployee(entry.NpcId) is { } employee)
            {
                SetDetained(employee, true);
            }
        }

        foreach (var entry in data.ArrestedDealers)
        {
            FindDealer(entry.NpcId)?.SetVisible(false, true);
        }
    }

    private static void CheckEmployees(HeatData data)
    {
        foreach (var property in Property.OwnedProperties)
        {
            if (property == null)
            {
                continue;
            }

            foreach (var employee in property.Employees)
            {
                // Detained staff are not checked.
                if (employee == null || data.Detained.Any(d => d.NpcId == employee.ID))
                {
                    continue;
                }

                // Staff with no home to check for pay are skipped.
                if (employee.GetHome() is not { } home)
                {
                    continue;
                }

                // Staff who have been around longer are more loyal.
                var loyalty = Loyalty(data, employee.ID);
                var snitching = data.SnitchingEmployees.Contains(employee.ID);

                // Any cash in the home keeps them quiet and takes them off the snitching list,
                // with no roll.
                if (home.GetCashSum() > 0)
                {
                    // Paid staff keep quiet.
                    if (snitching)
                    {
                        data.SnitchingEmployees.Remove(employee.ID);
                    }

                    continue;
                }

                // Unpaid staff who fail the loyalty roll add heat every hourly check, even when
                // already snitching. Only the first time joins the list and notifies.
                if (Roll(loyalty))
                {
                    continue;
                }

                Add(Settings.EmployeeSnitchHeat);
                Core.Debug($"{employee.FullName}'s locker is empty, heat {Value:0.#} (loyalty {loyalty:P0}).");

                if (!snitching)
                {
                    data.SnitchingEmployees.Add(employee.ID);
                    Vance.Notify(Strings.EmployeeSnitch(employee.FullName, property.PropertyName));
                }
            }
        }
    }

    /// <summary>
    /// Holds the staff of a raided property.
    /// </summary>
    /// <returns>How many were detained.</returns>
    private static int Detain(HeatData data, Property property)
    {
        // One release day is shared by all staff held in this raid. The +1 makes the maximum
        // reachable, so a range of 1 to 3 gives 1, 2 or 3 days.
        var released = Today + Rng.Next(Settings.DetainMinDays, Settings.DetainMaxDays + 1);
        var detained = 0;

        foreach (var employee in property.Employees)
        {
            if (employee == null || data.Detained.Any(d => d.NpcId == employee.ID))
            {
                continue;
            }

            data.Detained.Add(new DetainedEmployee { NpcId = employee.ID, Name = employee.FullName, ReleaseDay = released });
            // Being held takes them off the snitching list.
            data.SnitchingEmployees.Remove(employee.ID);

            SetDetained(employee, true);
            detained++;
        }

        return detained;
    }

    private static void ReleaseDetained(HeatData data)
    {
        // Released once the release day arrives. A copy is iterated because release removes
        // entries.
        foreach (var entry in data.Detained.Where(d => d.ReleaseDay <= Today).ToList())
        {
            ReleaseEmployee(data, entry);
        }
    }

    private static void ReleaseEmployee(HeatData data, DetainedEmployee entry)
    {
        data.Detained.Remove(entry);

        if (FindEmployee(entry.NpcId) is { } employee)
        {
            SetDetained(employee, false);
        }

        // Every released employee goes through the informant-or-loyal roll, even if their game
        // object was not found.
        ReturnFromCustody(data, entry.NpcId, entry.Name);
    }

    /// <summary>
    /// Keeps the staff in the property while they're held, out of sight and off shift.
    /// </summary>
    private static void SetDetained(Il2CppScheduleOne.Employees.Employee employee, bool detained)
    {
        employee.SetWaitOutside(detained);
        employee.SetVisible(!detained, true);
    }

    private static void CheckDealers(HeatData data)
    {
        foreach (var entry in data.ArrestedDealers.ToList())
        {
            // A held dealer is seized at the first daily check after arrest: arrested on day 5,
            // seized on day 6.
            if (!entry.Seized && Today > entry.Day)
            {
                SeizeDealer(data, entry);
            }

            // The same pass can both seize and free a dealer.
            if (entry.ReleaseDay <= Today)
            {
                FreeDealer(data, entry);
            }
        }

        foreach (var dealer in Il2CppScheduleOne.Economy.Dealer.AllPlayerDealers)
        {
            if (dealer != null && dealer.IsRecruited)
            {
                // Calling Loyalty gives every recruited dealer a StaffSince start date.
                Loyalty(data, dealer.ID);
            }
        }

        if (data.Heat < Settings.DealerArrestThreshold)
        {
            return;
        }

        // Arrests only start at the threshold, with odds rising with Pressure.
        var pressure = Pressure(data.Heat, Settings.DealerArrestThreshold);

        foreach (var dealer in Il2CppScheduleOne.Economy.Dealer.AllPlayerDealers.ToArray())
        {
            if (dealer == null || !dealer.IsRecruited || data.ArrestedDealers.Any(a => a.NpcId == dealer.ID))
            {
                continue;
            }

            var evidence = data.Evidence.Count(e => e.Source == dealer.ID);

            // With a chance of 0.1, pressure 0.5 and two pieces of evidence, the roll is 0.1 * 0.5
            // * 1.5 = 0.075.
            if (Roll(Settings.DealerArrestChance * pressure * (1 + evidence * TurfEvidenceWeight)))
            {
                ArrestDealer(data, dealer);
            }
        }
    }

    private static void ArrestDealer(HeatData data, Il2CppScheduleOne.Economy.Dealer dealer)
    {
        // Release length uses the same range as detained staff.
        var released = Today + Rng.Next(Settings.DetainMinDays, Settings.DetainMaxDays + 1);

        data.ArrestedDealers.Add(new ArrestedDealer { NpcId = dealer.ID, Name = dealer.FullName, Day = Today, ReleaseDay = released });
        dealer.SetVisible(false, true);

        Core.Debug($"{dealer.FullName} was arrested until day {released}.");
        Vance.Notify(Strings.DealerArrested(dealer.FullName, Settings.BailCost), "", "", "bail:" + dealer.ID, "ignore");
    }

    private static void SeizeDealer(HeatData data, ArrestedDealer entry)
    {
        // Flagged before the lookup, so the dealer counts as seized even when their game object
        // isn't found.
        entry.Seized = true;

        if (FindDealer(entry.NpcId) is { } npc)
        {
            npc.SetCash(0);

            foreach (var slot in npc.ItemSlots)
            {
                slot?.ClearStoredInstance(false);
            }
        }

        Vance.Notify(Strings.DealerSeized(entry.Name));
        Core.Debug($"{entry.Name}'s cash and product were seized.");
    }

    private static void FreeDealer(HeatData data, ArrestedDealer entry)
    {
        data.ArrestedDealers.Remove(entry);
        FindDealer(entry.NpcId)?.SetVisible(true, true);

        // Only seized dealers go through the custody roll. Dealers bailed out before seizure skip
        // both the informant chance and the loyalty bonus.
        if (entry.Seized)
        {
            ReturnFromCustody(data, entry.NpcId, entry.Name);
        }
    }

    /// <summary>
    /// Someone let out of custody may have been turned into an informant, the less loyal the likelier.
    /// The rest come back more loyal for having kept quiet.
    /// </summary>
    private static void ReturnFromCustody(HeatData data, string npcId, string name)
    {
        // Loyalty also ensures StaffSince has an entry, which the subtraction below relies on.
        var loyalty = Loyalty(data, npcId);

        // The chance shrinks with loyalty. At loyalty 0.4 it is 60% of ReleaseInformantChance.
        if (Roll(Settings.ReleaseInformantChance * (1 - loyalty)))
        {
            // If the NPC can't be found, they fall through to the loyal path.
            var npc = NPC.Get(npcId);
            if (npc != null)
            {
                Vance.Notify(Strings.StaffTurned(name));
                AddInformant(npc);
                return;
            }
        }

        // Keeping quiet counts towards their loyalty.
        data.StaffSince[npcId] -= LoyaltyBonusDays;

        Vance.Notify(Strings.StaffLoyal(name));
    }

    private static float Loyalty(HeatData data, string npcId)
    {
        if (!data.StaffSince.TryGetValue(npcId, out var since))
        {
            data.StaffSince[npcId] = since = Today;
        }

        // Loyalty is the served fraction of LoyaltyDays, capped at 1, times MaxLoyalty. With 10
        // days and 0.8, five days give 0.4 and twenty give 0.8.
        return Math.Min(1, (Today - since) / (float)Settings.LoyaltyDays) * Settings.MaxLoyalty;
    }

    private static Il2CppScheduleOne.Employees.Employee FindEmployee(string id) =>
        Compat.As<Il2CppScheduleOne.Employees.Employee>(Il2CppScheduleOne.NPCs.NPCManager.GetNPC(id));

    private static Il2CppScheduleOne.Economy.Dealer FindDealer(string id) =>
        Compat.As<Il2CppScheduleOne.Economy.Dealer>(Il2CppScheduleOne.NPCs.NPCManager.GetNPC(id));

    /// <summary>
    /// The public actions all route through Perform. The argument is an NPC id for payoff and bail,
    /// and empty otherwise.
    /// </summary>
    public static string PayOff(string npcId) => Perform("payoff", npcId);

    public static string LoseFile() => Perform("losefile", "");

    public static string MakeItGoAway() => Perform("bribe", "");

    public static string CallCleaner() => Perform("cleaner", "");

    public static string DoFavour() => Perform("favour", "");

    public static string DeclineFavour() => Perform("decline", "");

    public static string TipOff() => Perform("tipoff", "");

    public static string Bail(string npcId) => Perform("bail", npcId);

    /// <summary>
    /// Fires the favour without waiting for the roll, for the debug menu.
    /// </summary>
    public static void AskFavourNow()
    {
        if (Data is not { } data)
        {
            return;
        }

        // Clearing first lets AskFavour replace any pending favour with one dated today.
        data.FavourDay = -1;
        AskFavour(data);
        NotifyChanged();
    }

    public static void BetrayNow()
    {
        if (Data is { } data)
        {
            Betray(data);
        }

        NotifyChanged();
    }

    // Player-facing actions are checked and paid for here, then applied by whoever holds the state.

    private static string Perform(string action, string arg)
    {
        // Checks use the readable properties, so on a client they use the mirror. A null reason
        // lets the action proceed, and an unknown action passes with a cost of 0.
        var why = action switch
        {
            "payoff" when Informants.All(i => i.NpcId != arg) => Strings.AlreadyQuiet,
            "losefile" when Value <= 0 => Strings.FileClean,
            "bribe" when WantedLevel == PursuitLevel.None => Strings.NotWanted,
            "cleaner" when EvidenceCount == 0 => Strings.NothingToClean,
            ("favour" or "decline") when !FavourPending => Strings.FavourNone,
            "tipoff" when !TipOffReady => Strings.TipOffCooldown,
            "bail" when HeldDealers.All(d => d.NpcId != arg || d.Seized) => Strings.DealerNotHeld,
            _ => null
        };

        if (why is not null)
        {
            return why;
        }

        var cost = action switch
        {
            "payoff" => Settings.PayOffCost,
            "losefile" => Settings.LoseFileCost,
            "bribe" => BribeCost,
            "cleaner" => CleanupCost,
            "favour" => Settings.FavourCost,
            "tipoff" => Settings.TipOffCost,
            "bail" => Settings.BailCost,
            _ => 0
        };

        // Cash is taken on the acting player's own instance, before the action is applied or
        // requested.
        if (!TryPay(cost))
        {
            return Strings.NotEnoughCash(cost);
        }

        // The host or a standalone game applies the action directly under its own code. A client
        // sends a request, and the host's answer arrives through HandleRequest's notification.
        if (!Sync.IsClient)
        {
            return Apply(action, arg, Sync.LocalCode);
        }

        Sync.Request(action, arg);
        return Strings.RequestSent;
    }

    /// <summary>
    /// Carries out a paid-for action, on whichever instance has the state.
    /// </summary>
    /// <param name="playerCode">Who did it, for any reaction tied to that player.</param>
    private static string Apply(string action, string arg, string playerCode)
    {
        // Every case re-checks its condition against the host's data, since a client's mirror may
        // be out of date.
        if (Data is not { } data)
        {
            return "";
        }

        string response;
        switch (action)
        {
            case "payoff":
                if (data.Informants.FirstOrDefault(i => i.NpcId == arg) is not { } informant)
                {
                    return Strings.AlreadyQuiet; // Already dealt with.
                }

                data.Informants.Remove(informant);
                response = Strings.PaidOff(informant.Name);
                break;

            case "losefile":
                // Losing the file, bribing and tipping off can each be stings. A sting returns
                // early, with no relief.
                if (Sting(data, playerCode))
                {
                    return Strings.Sting;
                }

                Add(-Settings.LoseFileHeat);
                AddPersonal(playerCode, -Settings.LoseFileHeat);
                response = Strings.FileLost;
                break;

            case "bribe":
                if (Sting(data, playerCode))
                {
                    return Strings.Sting;
                }

                // The clear effect goes to the paying player's instance.
                Vance.Notify(string.Empty, playerCode, "clear");
                response = Strings.Cleared;
                break;

            case "cleaner":
                // All evidence is cleared, whatever count the cost was worked out from.
                data.Evidence.Clear();
                response = Strings.Cleaned;
                break;

            case "favour":
                if (data.FavourDay < 0)
                {
                    return Strings.FavourNone;
                }

                data.FavourDay = -1;
                // Accepting adds FavourTrust, while declining below costs one trust, floored at 0.
                data.Trust += Settings.FavourTrust;
                response = Strings.FavourThanks;
                break;

            case "decline":
                if (data.FavourDay < 0)
                {
                    return Strings.FavourNone;
                }

                data.FavourDay = -1;
                data.Trust = Math.Max(0, data.Trust - 1);
                response = Strings.FavourDeclined;
                break;

            case "tipoff":
                // The cooldown is checked again here because the request may have come from a
                // client.
                if (Today - data.LastTipOffDay < 1)
                {
                    return Strings.TipOffCooldown;
                }

                if (Sting(data, playerCode))
                {
                    return Strings.Sting;
                }

                // The cooldown starts only after an honest tip-off, so after a sting the tip-off
                // is still ready.
                data.LastTipOffDay = Today;
                Add(-Settings.TipOffHeat);
                response = Strings.TipOffDone;
                break;

            case "bail":
                if (data.ArrestedDealers.FirstOrDefault(d => d.NpcId == arg && !d.Seized) is not { } arrest)
                {
                    return Strings.DealerNotHeld;
                }

                // Bail frees the dealer at once. Since bail needs the dealer unseized, FreeDealer
                // skips the custody roll.
                FreeDealer(data, arrest);
                response = Strings.DealerBailed(arrest.Name);
                break;

            default:
                return "";
        }

        // Refusals return earlier and skip the log and notification.
        Core.Debug($"{action} done for {playerCode}. {Status()}");
        NotifyChanged();
        return response;
    }

    /// <summary>
    /// Lets an unanswered favour lapse, and now and then asks for a new one.
    /// </summary>
    private static void CheckFavour(HeatData data)
    {
        // A favour asked on day D lapses at the first daily check on a later day, costing one
        // trust.
        if (data.FavourDay >= 0 && data.FavourDay < Today)
        {
            data.FavourDay = -1;
            data.Trust = Math.Max(0, data.Trust - 1);
            Core.Debug("Vance's favour went unanswered.");
        }

        // A new favour can be asked in the same check that let the old one lapse.
        if (data.FavourDay < 0 && Roll(Settings.FavourChance))
        {
            AskFavour(data);
        }
    }

    private static void AskFavour(HeatData data)
    {
        data.FavourDay = Today;
        Vance.Notify(Strings.FavourAsk(Settings.FavourCost), "", "", "favour", "decline");
    }

    /// <summary>
    /// Sometimes Vance decides to serve the player up, after a prolonged bad streak.
    /// </summary>
    private static void CheckBetrayal(HeatData data)
    {
        // Counts consecutive days with low trust and high Heat, and any other day resets it. With
        // BetrayDays at 3, the third qualifying day in a row triggers.
        data.BetrayStreak = data.Trust <= Settings.BetrayTrust && data.Heat >= Settings.BetrayHeat ? data.BetrayStreak + 1 : 0;

        if (data.BetrayStreak >= Settings.BetrayDays)
        {
            Betray(data);
        }
    }

    private static void Betray(HeatData data)
    {
        data.BetrayStreak = 0;
        data.Trust = 0;
        // Drops any scheduled raid, so the forced one comes an hour from now.
        data.Raid = null;
        ScheduleRaid(data, force: true);
        Vance.Notify(Strings.Betrayal);
        Core.Debug("Vance sold you out.");
    }

    /// <summary>
    /// Whether an NPC is uneasy for the day. A stable roll, so it doesn't flicker.
    /// </summary>
    public static bool IsNervous(string npcId)
    {
        // False on clients, when locked, or while Heat is below the nervous threshold.
        if (!IsHost || Data is not { Unlocked: true } data || data.Heat < Settings.NervousThreshold)
        {
            return false;
        }

        // The roll is fixed per NPC and day. The chance it is compared with grows with Heat.
        return StableRoll(npcId, Today) < Settings.NervousChance * Pressure(data.Heat, Settings.NervousThreshold);
    }

    /// <summary>
    /// Counts only customers.
    /// </summary>
    public static int NervousCount() => NPC.All.Count(n => n.Customer.IsCustomer && IsNervous(n.ID));

    public static void ForceUndercover(string npcId)
    {
        if (Data is not { } data)
        {
            return;
        }

        // An empty id picks a random customer whose relationship is unlocked.
        var npc = npcId.Length > 0
            ? NPC.Get(npcId)
            : RandomNpc(n => n.Customer.IsCustomer && n.Relationship.IsUnlocked);

        if (npc is null)
        {
            Core.Log.Warning(npcId.Length > 0 ? $"No NPC with id '{npcId}'." : "No unlocked customers to plant.");
            return;
        }

        PlantUndercover(data, npc);
        NotifyChanged();
    }

    /// <summary>
    /// Sends a patrol over now, near evidence if there is any, where the player is otherwise.
    /// </summary>
    public static void StartPatrolNow()
    {
        if (Data is not { } data || Player.Local is not { } player)
        {
            return;
        }

        // Targets a random piece of evidence, or the player's position when there is none.
        var spot = data.Evidence.Count > 0 ? EvidencePosition(data.Evidence[Rng.Next(data.Evidence.Count)]) : player.Position;

        if (!SendPatrol(spot))
        {
            Core.Log.Warning("No patrol could be started.");
        }
    }

    private static void CheckPatrols(HeatData data)
    {
        // Patrols need Heat at the threshold and at least one piece of evidence to head for.
        if (data.Heat < Settings.PatrolThreshold || data.Evidence.Count == 0)
        {
            return;
        }

        if (!Roll(Settings.PatrolChance * Pressure(data.Heat, Settings.PatrolThreshold)))
        {
            return;
        }

        // Heads for the route nearest a randomly chosen piece of evidence.
        SendPatrol(EvidencePosition(data.Evidence[Rng.Next(data.Evidence.Count)]));
    }

    /// <summary>
    /// Puts a patrol on the route nearest to a point.
    /// </summary>
    private static bool SendPatrol(Vector3 spot)
    {
        // Fails when there are no routes, or when the law system returns no patrol.
        if (LawManager.GetAllFootPatrolRoutes().OrderBy(r => Vector3.Distance(r.Position, spot)).FirstOrDefault() is not { } route)
        {
            return false;
        }

        if (LawManager.StartFootPatrol(route, PatrolSize) is null)
        {
            return false;
        }

        Core.Debug($"Sent a patrol to {route.RouteName}.");
        return true;
    }

    private static void CheckUndercover(HeatData data)
    {
        // The undercover officer leaves after UndercoverDays, and a new one can be planted in the
        // same check.
        if (data.Undercover is { } current && Today - current.Since >= Settings.UndercoverDays)
        {
            data.Undercover = null;
        }

        // At most one undercover officer at a time, and only at or above the threshold.
        if (data.Undercover is not null || data.Heat < Settings.UndercoverThreshold || !Roll(Settings.UndercoverChance))
        {
            return;
        }

        var npc = RandomNpc(n => n.Customer.IsCustomer && n.Relationship.IsUnlocked);
        if (npc is not null)
        {
            PlantUndercover(data, npc);
        }
    }

    private static void PlantUndercover(HeatData data, NPC npc)
    {
        // Replaces any current undercover officer. The warning depends on trust at the time of
        // planting.
        data.Undercover = new Undercover { NpcId = npc.ID, Name = npc.FullName, Since = Today, Warned = data.Trust >= Settings.UndercoverWarnTrust };
        Core.Debug($"{npc.FullName} ({npc.ID}) is now undercover, warned {data.Undercover.Warned}.");

        if (data.Undercover.Warned)
        {
            Vance.Notify(Strings.UndercoverWarning(npc.FullName));
        }
    }

    private static void BurnUndercover(HeatData data, string playerCode)
    {
        // Called only after the customer matched Undercover, so it is not null here.
        var name = data.Undercover!.Name;
        data.Undercover = null;
        Add(Settings.UndercoverHeat);
        AddPersonal(playerCode, Settings.UndercoverHeat);
        // The wanted effect puts the seller at Arresting on their own instance.
        Vance.Notify(string.Empty, playerCode, "wanted");
        Vance.Notify(Strings.UndercoverBurned(name));
        Core.Debug($"Sold to undercover officer {name}.");
        NotifyChanged();
    }

    private static Vector3 EvidencePosition(Evidence evidence) => new(evidence.X, evidence.Y, evidence.Z);

    /// <summary>
    /// A 0-1 roll that's the same all day for a given NPC, so behaviour doesn't flicker.
    /// </summary>
    private static double StableRoll(string id, int day)
    {
        // The day is mixed in through a prime, then each character through multiplying by 31,
        // relying on integer overflow wrapping. The same id and day always give the same hash.
        var hash = day * 7919;
        foreach (var c in id)
        {
            hash = hash * 31 + c;
        }

        // Masking the sign bit and taking modulo 10000 gives a value from 0 to 0.9999 in steps of
        // 0.0001.
        return (hash & int.MaxValue) % 10000 / 10000.0;
    }

    /// <summary>
    /// The names of the items joined with commas, or "none" when there are none.
    /// </summary>
    internal static string JoinNames<T>(IEnumerable<T> items, Func<T, string> name) =>
        items.Any() ? string.Join(", ", items.Select(name)) : "none";
}
