/*
 * Handles the "heat" console command. The first argument, lower-cased, picks the option, and the
 * remaining arguments are joined with spaces into one string. "help" and "sync" answer at any
 * time. Every other option needs a HeatSave instance and a local player, and on a co-op client
 * only a few options are let through. Nearly every action case ends with goto case "status", so
 * the command prints Heat.Status() after acting, while an unknown option prints only a warning.
 * Number parses with the invariant culture and turns bad input into 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using S1API.Console;

namespace BrineRo
{
    /// <summary>
    /// Console command: "heat ..."
    /// Meant for testing, and as a way to steer things without the app.
    /// </summary>
    public class HeatCommand : BaseConsoleCommand
    {
        public override string CommandWord
        {
            get { return "heat"; }
        }

        public override string CommandDescription
        {
            get { return "RENRENIA Heat tools. Type 'heat help' for options."; }
        }

        public override string ExampleUsage
        {
            get { return "heat set 80"; }
        }

        public override void ExecuteCommand(List<string> args)
        {
            // With no arguments the command shows status. Only the option is lower-cased; rest
            // keeps its case for ids and property names.
            string option = args.Count > 0 ? args[0].ToLowerInvariant() : "status";
            // For example, "heat raid Motel Room" gives the option "raid" and the rest "Motel
            // Room".
            string rest = args.Count > 1 ? string.Join(" ", args.Skip(1)) : "";

            if (option == "help")
            {
                foreach (KeyValuePair<string, string> line in Help)
                {
                    // The -18 alignment pads each key to 18 characters so the descriptions line
                    // up.
                    Core.Log.Msg($"heat {line.Key,-18} {line.Value}");
                }
                return;
            }

            if (option == "sync")
            {
                Core.Log.Msg(Sync.Status);
                return;
            }

            // Placed after help and sync so those two work before a save is loaded.
            if (HeatSave.Instance == null || S1API.Entities.Player.Local == null)
            {
                Core.Log.Warning("Load a save first.");
                return;
            }

            // In co-op only the host changes heat. Everything else is informational.
            if (Sync.IsClient && option != "status" && option != "countdown"
                && option != "wanted" && option != "debug")
            {
                Core.Log.Warning("Only the host can change RENRENIA Heat. Run this on the host.");
                return;
            }

            switch (option)
            {
                case "set":
                    Heat.SetHeat(Number(rest));
                    // Each action case jumps to status, so the result of the change is printed
                    // right away.
                    goto case "status";
                case "add":
                    // Adds to the current value: "heat add 15" with heat at 40 calls SetHeat(55).
                    // Bad input adds 0 and only reprints status.
                    Heat.SetHeat(Heat.Value + Number(rest));
                    goto case "status";
                case "trust":
                    // The cast truncates toward zero, so "trust 7.9" sets 7 and "trust -2.5" sets
                    // -2.
                    Heat.SetTrust((int)Number(rest));
                    goto case "status";
                case "unlock":
                    Heat.CheckUnlock(true);
                    goto case "status";
                case "deal":
                    Heat.ForcePlayerDeal();
                    goto case "status";
                case "dealerdeal":
                    Heat.ForceDealerDeal();
                    goto case "status";
                case "witness":
                    Heat.ForceWitness(rest);
                    goto case "status";
                case "informant":
                    Heat.ForceInformant(rest);
                    goto case "status";
                case "evidence":
                    // Leaves at least one piece: a missing, invalid, zero or negative count
                    // becomes 1, while "evidence 3" leaves 3.
                    Heat.AddEvidence(Math.Max(1, (int)Number(rest)));
                    goto case "status";
                case "findevidence":
                    Heat.FindEvidenceNow();
                    goto case "status";
                case "employees":
                    Heat.CheckEmployeesNow();
                    goto case "status";
                case "wanted":
                    // A missing or non-numeric level parses as 0.
                    Heat.SetWanted((int)Number(rest));
                    goto case "status";
                case "bribeoffer":
                    Heat.ForceBribeOffer();
                    goto case "status";
                case "sting":
                    Heat.ArmSting();
                    Core.Log.Msg("The next bribe will be a sting.");
                    goto case "status";
                case "investigate":
                    Heat.ForceInvestigation();
                    goto case "status";
                case "schedule":
                    Heat.ScheduleRaidNow();
                    goto case "status";
                case "raid":
                    Heat.ForceRaid(rest);
                    goto case "status";
                case "countdown":
                    Hud.Countdown("Test", Settings.RaidCountdown);
                    goto case "status";
                case "release":
                    Heat.ReleaseAll();
                    goto case "status";
                case "personal":
                    Heat.SetPersonalHeat(Number(rest));
                    goto case "status";
                case "favour":
                    Heat.AskFavourNow();
                    goto case "status";
                case "betray":
                    Heat.BetrayNow();
                    goto case "status";
                case "arrestdealer":
                    Heat.ArrestDealerNow(rest);
                    goto case "status";
                case "seize":
                    Heat.SeizeHeldNow();
                    goto case "status";
                case "undercover":
                    Heat.ForceUndercover(rest);
                    goto case "status";
                case "patrol":
                    Heat.StartPatrolNow();
                    goto case "status";
                case "nervous":
                    Core.Log.Msg($"{Heat.NervousCount()} customers are too nervous to order today.");
                    goto case "status";
                case "lang":
                    // With no argument English is loaded. The NotifyChanged call afterwards lets
                    // listeners redraw with the new strings.
                    Lang.Load(rest.Length > 0 ? rest.ToLowerInvariant() : "en");
                    Heat.NotifyChanged();
                    goto case "status";
                case "hour":
                    Heat.OnHour();
                    goto case "status";
                case "day":
                    Heat.OnDay();
                    goto case "status";
                case "reset":
                    Heat.ResetSave();
                    goto case "status";
                case "debug":
                    // Any argument other than exactly "off" turns logging on, including none at
                    // all. "Off" with a capital also turns it on, because rest is not lower-cased.
                    Settings.DebugLogs = rest != "off";
                    Core.Log.Msg("Debug logs " + (Settings.DebugLogs ? "on" : "off"));
                    goto case "status";
                // The position of default in the switch does not matter. Its break skips the
                // status print.
                default:
                    Core.Log.Warning($"Unknown option '{option}'. Type 'heat help'.");
                    break;
                case "status":
                    Core.Log.Msg(Heat.Status());
                    break;
            }
        }

        /// <summary>
        /// Uses the invariant culture, so "2.5" parses the same in every locale. "2,5" fails,
        /// because NumberStyles.Float does not allow thousands separators, and fails to 0.
        /// </summary>
        private static float Number(string text)
        {
            return float.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float value) ? value : 0f;
        }

        /// <summary>
        /// Keys show the syntax and are only printed. The switch does the parsing, so a new option
        /// needs an entry in both places.
        /// </summary>
        private static readonly Dictionary<string, string> Help = new Dictionary<string, string>
        {
            { "status", "show everything" },
            { "set <n>", "set heat (triggers warnings)" },
            { "add <n>", "add heat" },
            { "trust <n>", "set Vance's trust" },
            { "unlock", "unlock now" },
            { "deal", "simulate one of your deals" },
            { "dealerdeal", "simulate a dealer's deal" },
            { "witness [npcId]", "someone sees you deal" },
            { "informant [npcId]", "turn someone into an informant" },
            { "evidence [n]", "leave evidence where you stand" },
            { "findevidence", "police find the oldest evidence" },
            { "employees", "check lockers now" },
            { "wanted <0-4>", "set your wanted level" },
            { "bribeoffer", "get wanted and receive Vance's bribe offer" },
            { "sting", "the next bribe will be a sting" },
            { "investigate", "start an investigation" },
            { "schedule", "schedule a raid for next hour" },
            { "raid [property]", "raid now (your current property if inside)" },
            { "countdown", "preview the raid countdown" },
            { "release", "release detained staff and dealers" },
            { "personal <n>", "set your own heat" },
            { "favour", "Vance asks for a favour now" },
            { "betray", "Vance sells you out now" },
            { "arrestdealer [npcId]", "arrest one of your dealers" },
            { "seize", "seize held dealers' cash and product now" },
            { "undercover [npcId]", "plant an undercover officer" },
            { "patrol", "send a patrol to your evidence" },
            { "nervous", "count customers too nervous to order" },
            { "lang <en|es>", "switch language until restart" },
            { "hour", "run hourly checks" },
            { "day", "run daily checks" },
            { "sync", "co-op sync status" },
            { "reset", "clear RENRENIA Heat data for this save" },
            { "debug on|off", "log heat events" },
        };
    }
}
