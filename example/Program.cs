/*
 * Drives the mod from standard input without the game: it starts a Host, then hands each line
 * either to a console command the mod registered or to one of the verbs below, and prints what the
 * player would see. The phone app and Vance's conversation are printed by walking active UI
 * transforms. Buttons and reply options are numbered from that same walk, so the numbers a
 * printout shows are the ones "tap" and "reply" take.
 */
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using S1API.GameTime;
using S1API.Leveling;
using UnityEngine;
using UnityEngine.UI;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;
using GameProperty = Il2CppScheduleOne.Property.Property;
using Money = S1API.Money.Money;

namespace BrineRo.Example;

/// <summary>
/// Starts the mod as its hosts do, then reads lines from standard input: "heat ..." goes to the mod's console
/// command, as the game's console does; any other line is something the game itself does (see Verbs).
/// </summary>
public static class Program
{
    /// <summary>
    /// Printed by the default case whenever a verb is unknown or its guard fails, such as "deal"
    /// with an ID that has no Customer.
    /// </summary>
    private const string Verbs = """
        Verbs (anything else starting with a console command word, such as "heat help", goes to that command):
          app | tap N | close             open the phone on the app and print it, press button N, close the phone
          messages | reply N              print Vance's conversation, tap reply option N
          hours N | wait S                let N in-game hours pass (a minute of frames each), let S seconds pass in frames
          deal ID | dealerdeal ID | see ID  a customer deals with you, a dealer deals, an NPC sees you dealing
          contract ID | order ID          does the dealer accept a contract, does the customer try to order
          goto NAME|street | cash N | bank N | rank N [TIER] | locker ID N
          npcs | screen | save | lobby host|join|leave
        """;

    public static void Main(string[] args)
    {
        // Gives the argument after the named option, or the fallback when the option is absent or
        // is the last argument; with args "--player p2" the player is "p2", and without "--lobby"
        // the lobby file is null.
        string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        // Relative paths are resolved against the current directory; the save folder defaults to
        // Save inside the user data folder.
        var userData = Path.GetFullPath(Option("--userdata", "UserData"));
        var host = Host.Start(userData, Path.GetFullPath(Option("--save", Path.Combine(userData, "Save"))),
            Option("--player", "player1"), Option("--lobby", null));

        string line;
        // The loop ends only when input ends (ReadLine gives null), after which Quit raises the
        // Menu scene.
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines and lines starting with '#' are skipped, so a piped script can hold
            // comments.
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
            // Echoing the trimmed line lets the output of a piped script show which line each
            // answer belongs to.
            Console.WriteLine("> " + line.Trim());
            Run(host, line);
        }
        host.Quit();
    }

    public static void Run(Host host, string line)
    {
        // Run expects at least one word, since words[0] is read unguarded; Main only passes
        // non-blank lines.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var arg = string.Join(' ', words.Skip(1));
        // The second word as an integer, or 0 when it is missing or not a number; "tap" alone
        // therefore asks for button -1, which ElementAtOrDefault gives as null, so "No such
        // button" is printed.
        int Number() => int.TryParse(words.ElementAtOrDefault(1), out var n) ? n : 0;
        var player = Player.Local;

        // A registered console command word takes precedence over every verb and receives the
        // remaining words as its arguments.
        if (host.Commands.TryGetValue(words[0], out var command))
        {
            command.ExecuteCommand(words.Skip(1).ToList());
            return;
        }

        switch (words[0])
        {
            case "app":
                if (!host.App.Open()) Console.WriteLine("The app's icon is not on the home screen.");
                else PrintScreen(host.App.Screen);
                break;
            // Buttons are numbered from 1 in the same walk order PrintScreen uses, so "tap 2"
            // presses the second button printed; the app's screen must be active.
            case "tap" when host.App.Screen is { activeSelf: true } screen && Buttons(screen).ElementAtOrDefault(Number() - 1) is { } button:
                button.onClick.Invoke();
                PrintScreen(screen);
                break;
            case "tap":
                Console.WriteLine("No such button on the open app.");
                break;
            case "close":
                host.App.Close();
                break;
            case "messages":
                PrintConversation(Vance().MSGConversation, 0);
                break;
            // The history count is taken before replying so that PrintConversation then prints
            // only the messages the reply added, followed by the new response options.
            case "reply" when Vance().MSGConversation is { } conversation && conversation.currentResponses.ElementAtOrDefault(Number() - 1) is { } response:
                var seen = conversation._messageHistory.Count;
                conversation.Reply(response);
                PrintConversation(conversation, seen);
                break;
            case "reply":
                Console.WriteLine("No such reply.");
                break;
            case "hours":
                for (var i = 0; i < Number(); i++)
                {
                    // An in-game hour is a minute of frames, so what an hour starts (a raid) runs in it.
                    TimeManager.PassHour();
                    MelonMod.Run(60f);
                }
                // CurrentTime is held as HHMM, so 1430 prints as "14:30" and 700 as "07:00".
                Console.WriteLine($"Day {TimeManager.ElapsedDays}, {TimeManager.CurrentTime / 100:00}:{TimeManager.CurrentTime % 100:00}");
                break;
            case "wait":
                // The invariant culture makes "1.5" mean one and a half seconds in any locale; an
                // unreadable value gives 0, which runs no frames.
                MelonMod.Run(float.TryParse(arg, System.Globalization.CultureInfo.InvariantCulture, out var seconds) ? seconds : 0f);
                break;
            case "deal" when Find<GameNPC>(arg)?.GetComponent<Customer>() is { } customer:
                customer.CompleteDeal();
                break;
            case "dealerdeal" when Find<Dealer>(arg) is { } dealer:
                dealer.CompleteDeal();
                break;
            // Unlike deal and dealerdeal, this looks the witness up through S1API rather than the
            // game's NPCManager.
            case "see" when S1API.Entities.NPC.Get(arg) is { } witness:
                witness.NoticeDrugDealing(S1API.Entities.Player.Local);
                break;
            case "contract" when Find<Dealer>(arg) is { } dealer:
                Console.WriteLine($"{dealer.FullName} accepts the contract: {(dealer.ShouldAcceptContract() ? "yes" : "no")}");
                break;
            case "order" when Find<GameNPC>(arg)?.GetComponent<Customer>() is { } customer:
                Console.WriteLine($"{customer.GetComponent<GameNPC>().FullName} tries to order: {(customer.ShouldTryGenerateDeal() ? "yes" : "no")}");
                break;
            case "goto" when arg == "street":
                player.transform.position = Host.Street;
                break;
            // Matches only owned properties, ignoring case, and places the player at the
            // property's interior spawn point.
            case "goto" when GameProperty.OwnedProperties.FirstOrDefault(p => p.PropertyName.Equals(arg, StringComparison.OrdinalIgnoreCase)) is { } property:
                player.transform.position = property.InteriorSpawnPoint.position;
                break;
            case "cash":
                Money.Cash = Number();
                break;
            case "bank":
                Money.Online = Number();
                break;
            case "rank":
                // The second word is the Rank enum's number and the third its tier, defaulting to
                // 1; "rank 3" sets rank 3, tier 1.
                LevelManager.CurrentRank = new FullRank((Rank)Number(), int.TryParse(words.ElementAtOrDefault(2), out var tier) ? tier : 1);
                break;
            // Needs both an employee ID and an amount; unlike "wait", the amount is parsed in the
            // current culture.
            case "locker" when Find<Employee>(words.ElementAtOrDefault(1) ?? "") is { } employee && float.TryParse(words.ElementAtOrDefault(2), out var cash):
                employee.Home.Cash = cash;
                break;
            case "npcs":
                PrintWorld();
                break;
            case "screen":
                // Collects the non-empty texts of every active object under every Canvas, in walk
                // order.
                var texts = UnityEngine.Object.FindObjectsOfType<Canvas>().SelectMany(c => Texts(c.transform)).ToList();
                Console.WriteLine(texts.Count == 0 ? "(nothing on screen)" : string.Join(Environment.NewLine, texts));
                break;
            case "save":
                host.Write();
                Console.WriteLine($"Saved to {host.SaveFolder}.");
                break;
            // Any other argument leaves the lobby as it is and only prints its state.
            case "lobby" when UnityEngine.Object.FindObjectsOfType<Lobby>().FirstOrDefault() is { } lobby:
                if (arg == "host") lobby.Host();
                else if (arg == "join" && !lobby.Join()) Console.WriteLine("No lobby to join.");
                else if (arg == "leave") lobby.Leave();
                Console.WriteLine(lobby.IsInLobby ? $"In lobby {lobby.LobbyID} as {(lobby.IsHost ? "host" : "client")}." : "Not in a lobby.");
                break;
            default:
                Console.WriteLine($"Unknown or incomplete: '{line.Trim()}'.");
                Console.WriteLine(Verbs);
                break;
        }
    }

    /// <summary>
    /// The NPC whose conversation "messages" and "reply" read.
    /// </summary>
    private static GameNPC Vance() => Il2CppScheduleOne.NPCs.NPCManager.GetNPC("brinero_vance");

    /// <summary>
    /// Null both when no NPC has that ID and when the NPC found is not a T.
    /// </summary>
    private static T Find<T>(string id) where T : GameNPC => Il2CppScheduleOne.NPCs.NPCManager.GetNPC(id) as T;

    /// <summary>Every active label in order, a button as its number and label, bars and the history chart by their fill.</summary>
    private static void PrintScreen(GameObject screen)
    {
        var buttons = Buttons(screen);
        // Reads a child named "Fill" as a percentage of its anchorMax: x for horizontal bars, y
        // for the chart's day columns. An anchorMax.x of 0.25 prints "25%", and a missing Fill
        // prints "0%".
        static string Fill(Transform t, bool up) => t.Find("Fill") is RectTransform fill ? $"{(up ? fill.anchorMax.y : fill.anchorMax.x) * 100:0}%" : "0%";
        foreach (var t in Walk(screen.transform))
        {
            if (t.name == "Bar") Console.WriteLine($"[bar {Fill(t, false)}]");
            // Each child of History is one day's column, printed in child order.
            if (t.name == "History") Console.WriteLine($"[chart {string.Join(' ', t.Cast<Transform>().Select(day => Fill(day, true)))}]");
            if (t.GetComponent<Text>() is not { } text) continue;
            // A label whose parent holds a Button is printed with that button's number; IndexOf
            // finds it because Buttons walks the same tree in the same order.
            var button = t.parent?.GetComponent<Button>();
            Console.WriteLine(button == null ? text.text : $"[{buttons.IndexOf(button) + 1}] {text.text}");
        }
    }

    private static List<Button> Buttons(GameObject screen) =>
        Walk(screen.transform).Select(t => t.GetComponent<Button>()).Where(b => b != null).ToList();

    private static IEnumerable<string> Texts(Transform root) =>
        Walk(root).Select(t => t.GetComponent<Text>()).Where(t => t != null && t.text.Length > 0).Select(t => t.text);

    /// <summary>
    /// Depth-first, parent before children, checking each object's own activeSelf, so an inactive
    /// object hides its whole subtree.
    /// </summary>
    private static IEnumerable<Transform> Walk(Transform root) =>
        root.gameObject.activeSelf ? new[] { root }.Concat(root.Cast<Transform>().SelectMany(Walk)) : Enumerable.Empty<Transform>();

    private static void PrintConversation(MSGConversation conversation, int from)
    {
        // The header is printed only for a full listing; "(hidden)" marks a conversation whose
        // entry object is inactive.
        if (from == 0) Console.WriteLine($"Conversation with {conversation._sender._name}{(conversation.entry.gameObject.activeSelf ? "" : " (hidden)")}:");
        foreach (var message in conversation._messageHistory.Skip(from))
            Console.WriteLine($"  {(message.fromPlayer ? "You" : conversation._sender._name)}: {message.text}");
        // Options are numbered from 1, matching "reply N".
        for (var i = 0; i < conversation.currentResponses.Count; i++)
            Console.WriteLine($"  [{i + 1}] {conversation.currentResponses[i].text}");
    }

    private static void PrintWorld()
    {
        // FindObjectsOfTypeAll also returns inactive NPCs, which are then marked hidden when not
        // visible.
        foreach (var npc in Resources.FindObjectsOfTypeAll<GameNPC>())
        {
            // Case order matters: dealers, employees and officers are matched by type before the
            // Customer check, and any other NPC is listed as a mod NPC. The relationship shown is
            // RelationDelta divided by 5, so 4 prints as 0.80.
            var what = npc switch
            {
                Dealer dealer => $"dealer{(dealer.IsRecruited ? " (recruited)" : "")}, cash {dealer.Cash}, items {dealer.ItemSlots.Sum(s => s.Quantity)}",
                Employee employee => $"employee, locker {employee.Home.Cash}{(employee.WaitOutside ? ", waiting outside" : "")}",
                PoliceOfficer officer => $"police{(officer.Patrol != null ? ", patrolling " + officer.Patrol.RouteName : "")}",
                _ when npc.GetComponent<Customer>() != null => $"customer, relationship {npc.RelationData.RelationDelta / 5f:0.00}",
                _ => $"mod NPC{(npc.EquippedAsset.Length > 0 ? ", holding " + npc.EquippedAsset : "")}"
            };
            // ID and name are padded to 20 and 16 characters so that the rows line up.
            Console.WriteLine($"{npc.ID,-20} {npc.FullName,-16} {what}; at {npc.transform.position}{(npc.IsVisible ? "" : ", hidden")}{(npc.Movement.IsMoving ? ", moving" : "")}");
        }
        foreach (var door in Resources.FindObjectsOfTypeAll<DoorController>())
            Console.WriteLine($"{door.name,-37} {(door.IsOpen ? "open" : "closed")}{(door.OpenableByNPCs ? ", NPCs may open it" : "")}");
        var player = Player.Local;
        Console.WriteLine($"{player.PlayerCode,-37} you; at {player.transform.position}{(player.IsArrested ? ", arrested" : "")}; cash {Money.Cash}, bank {Money.Online}; {LevelManager.CurrentRank}");
    }
}
