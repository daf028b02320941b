using System.Text.Json;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using MelonLoader;
using S1API.Console;
using S1API.GameTime;
using S1API.Leveling;
using S1API.PhoneApp;
using S1API.Saveables;
using UnityEngine;
using GameProperty = Il2CppScheduleOne.Property.Property;
using Money = S1API.Money.Money;

namespace BrineRo.Example;

/// <summary>
/// The host's part: what MelonLoader, S1API and the game do around the mod. Loads it, builds a small world,
/// creates the mod's S1API classes, loads the save and raises the scenes. The tests start the mod the same way.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// The player's starting point and the target of "goto street".
    /// </summary>
    public static readonly Vector3 Street = new(0f, 0f, 0f);

    public string SaveFolder { get; private set; } = "";
    public PhoneApp App { get; private set; }
    public Saveable Save { get; private set; }
    public Dictionary<string, BaseConsoleCommand> Commands { get; } = new();

    /// <summary>
    /// Written by Write to Game.json and read back by Start; the rank is kept as the enum's
    /// integer.
    /// </summary>
    private sealed record GameState(int Day, int Time, int Rank, int Tier, float Cash, float Bank);

    /// <summary>Loads the mod into a new game, as the hosts do, in their order.</summary>
    public static Host Start(string userData, string saveFolder, string playerCode = "player1", string lobbyFile = null)
    {
        // Comes first, so that mods, coroutines, preferences and objects from an earlier Start in
        // the same process are gone.
        MelonMod.Reset(userData);
        // Day 0 at 07:00, the clock holding time as HHMM.
        TimeManager.Reset(0, 700);
        // The hash is cast to uint and raised by 1000, so the ID is never below 1000. .NET string
        // hashes differ between processes, so a player code maps to the same ID only within one
        // run.
        SteamUser.LocalId = (ulong)(uint)playerCode.GetHashCode() + 1000;
        // Processes given the same lobby file share it; the default lies inside the user data
        // folder.
        SteamMatchmaking.FilePath = lobbyFile ?? Path.Combine(userData, "lobby.json");

        // Loading runs OnInitializeMelon before Build, so the mod's clock hooks are in place
        // before any world exists.
        MelonMod.Load(typeof(Core).Assembly);
        var host = new Host { SaveFolder = saveFolder };
        Build(playerCode);

        // S1API finds the mod's classes by reflection and creates them.
        foreach (var type in typeof(Core).Assembly.GetTypes().Where(t => !t.IsAbstract))
        {
            // One object per kind is kept: a later PhoneApp or Saveable subclass replaces an
            // earlier one, and a later command with the same word replaces the first.
            if (type.IsSubclassOf(typeof(PhoneApp))) host.App = PhoneApp.Create(type);
            else if (type.IsSubclassOf(typeof(S1API.Entities.NPC))) S1API.Entities.NPC.Create(type);
            else if (type.IsSubclassOf(typeof(Saveable))) host.Save = (Saveable)Activator.CreateInstance(type, true);
            else if (type.IsSubclassOf(typeof(BaseConsoleCommand)) && Activator.CreateInstance(type) is BaseConsoleCommand command) host.Commands[command.CommandWord] = command;
        }

        var state = Path.Combine(saveFolder, "Game.json");
        // A Game.json that exists overrides the clock set by Reset and the rank and money set by
        // Build.
        if (File.Exists(state) && JsonSerializer.Deserialize<GameState>(File.ReadAllText(state)) is { } game)
        {
            TimeManager.ElapsedDays = game.Day;
            TimeManager.CurrentTime = game.Time;
            LevelManager.CurrentRank = new FullRank((Rank)game.Rank, game.Tier);
            (Money.Cash, Money.Online) = (game.Cash, game.Bank);
        }
        // Start expects the mod to declare a Saveable, since host.Save is used unchecked here.
        host.Save.Load(saveFolder);
        S1API.Entities.NPC.LoadConversations(saveFolder);

        // Raised last so that the mod's Main handler finds the world, the save and the
        // conversations already loaded.
        MelonMod.Scene(1, "Main");
        return host;
    }

    /// <summary>Writes the game's own state, the mod's saveable and the conversations into the save folder.</summary>
    public void Write()
    {
        // Creating the folder first lets the first save into a new folder succeed.
        Directory.CreateDirectory(SaveFolder);
        var rank = LevelManager.CurrentRank;
        var game = new GameState(TimeManager.ElapsedDays, TimeManager.CurrentTime, (int)rank.Rank, rank.Tier, Money.Cash, Money.Online);
        File.WriteAllText(Path.Combine(SaveFolder, "Game.json"), JsonSerializer.Serialize(game));
        Save.Save(SaveFolder);
        S1API.Entities.NPC.SaveConversations(SaveFolder);
    }

    /// <summary>Leaves to the main menu.</summary>
    public void Quit() => MelonMod.Scene(0, "Menu");

    /// <summary>
    /// The world: the local player on the street, four customers (two close by), two dealers (one recruited),
    /// two owned properties (two employees at the Bungalow), two police officers and two foot patrol routes.
    /// </summary>
    private static void Build(string playerCode)
    {
        // These static lists outlive Reset's object cleanup, so they are emptied so that a second
        // Start does not see the previous world.
        GameProperty.OwnedProperties.Clear();
        Dealer.AllPlayerDealers.Clear();
        PoliceOfficer.Officers.Clear();
        Player.PlayerList.Clear();
        Money.Transactions.Clear();
        (Money.Cash, Money.Online) = (5000f, 20000f);
        LevelManager.CurrentRank = new FullRank(Rank.StreetRat, 1);

        Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero).name = "QuestionMark";
        new GameObject("AppIcons");
        new GameObject("Lobby").AddComponent<Lobby>();

        var player = Place<Player>("Player", Street);
        (player.PlayerCode, player.PlayerName, player.Region) = (playerCode, playerCode, "Harbour");
        Player.Local = player;
        Player.PlayerList.Add(player);

        // Kyle and Jess stand within about four units of the street, while Otto and Lena are tens
        // of units away.
        AddCustomer("customer_kyle", "Kyle", "Cooley", new(2f, 0f, 1f), 4f);
        AddCustomer("customer_jess", "Jess", "Marsh", new(-3f, 0f, 2f), 0.5f);
        AddCustomer("customer_otto", "Otto", "Brandt", new(60f, 0f, 60f), 3f);
        AddCustomer("customer_lena", "Lena", "Price", new(-70f, 0f, -30f), 1f);

        var benji = NPC.Create<Dealer>("dealer_benji", "Benji", "Cole", new(20f, 0f, -10f));
        (benji.Cash, benji.ItemSlots) = (800f, new() { new ItemSlot { Item = "baggie", Quantity = 12 } });
        // Benji starts recruited with cash and 12 items; Molly is not recruited.
        benji.Recruit();
        NPC.Create<Dealer>("dealer_molly", "Molly", "Shaw", new(-25f, 0f, 15f));

        var bungalow = Property("Bungalow", new(40f, 1f, 0f));
        Property("Warehouse", new(-40f, 1f, 30f));
        foreach (var (id, first, last, spot) in new[] { ("employee_ana", "Ana", "Ruiz", 0), ("employee_tom", "Tom", "Hart", 1) })
        {
            // The two employees stand on the Bungalow's first and second idle points, each with
            // 200 in their locker.
            var employee = NPC.Create<Employee>(id, first, last, bungalow.EmployeeIdlePoints[spot].position);
            employee.Home.Cash = 200f;
            bungalow.Employees.Add(employee);
        }

        // Both officers stand about 100 units east of the street, close to each other.
        foreach (var (id, last, spot) in new[] { ("officer_hale", "Hale", new Vector3(100f, 0f, 0f)), ("officer_rios", "Rios", new Vector3(102f, 0f, 2f)) })
        {
            var officer = NPC.Create<PoliceOfficer>(id, "Officer", last, spot);
            officer.GunPrefab = new AvatarEquippable { AssetPath = "Equippables/PoliceGun" };
            PoliceOfficer.Officers.Add(officer);
        }

        Place<FootPatrolRoute>("Harbour Loop", new(10f, 0f, 10f)).RouteName = "Harbour Loop";
        Place<FootPatrolRoute>("Hill Walk", new(-50f, 0f, -50f)).RouteName = "Hill Walk";
    }

    private static void AddCustomer(string id, string first, string last, Vector3 spot, float relationship)
    {
        // A customer is a plain NPC with a Customer component added, which is how Program tells
        // customers apart from other NPCs.
        var npc = NPC.Create<NPC>(id, first, last, spot);
        npc.RelationData.RelationDelta = relationship;
        npc.gameObject.AddComponent<Customer>();
    }

    /// <summary>An owned property: a 12 by 12 box with a front door on its south side and a back door on its north.</summary>
    private static GameProperty Property(string name, Vector3 center)
    {
        // Bounds are 12 by 4 by 12 around the center, so x and z span ±6 and the doors at z -6 and
        // +6 lie on its edges. The -1 in y puts each point at floor level: for the Bungalow, at
        // (40, 1, 0), the front door is at (40, 0, -6) and the entrance outside it at (40, 0, -8).
        var property = Place<GameProperty>(name, center);
        property.PropertyName = name;
        property.Bounds = new Bounds(center, new Vector3(12f, 4f, 12f));
        property.SpawnPoint = Place<Transform>(name + " entrance", center + new Vector3(0f, -1f, -8f));
        property.InteriorSpawnPoint = Place<Transform>(name + " inside", center + new Vector3(0f, -1f, -2f));
        property.NPCSpawnPoint = Place<Transform>(name + " staff door", center + new Vector3(-3f, -1f, 4f));
        property.EmployeeIdlePoints = new[] { Place<Transform>(name + " idle 1", center + new Vector3(3f, -1f, 3f)), Place<Transform>(name + " idle 2", center + new Vector3(-4f, -1f, -3f)) };
        property.BuildableItems.Add(Place<BuildableItem>(name + " mixing station", center + new Vector3(4f, -1f, -4f)));
        Place<DoorController>(name + " front door", center + new Vector3(0f, -1f, -6f));
        Place<DoorController>(name + " back door", center + new Vector3(0f, -1f, 6f));
        GameProperty.OwnedProperties.Add(property);
        return property;
    }

    private static T Place<T>(string name, Vector3 position) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.position = position;
        // A Transform cannot be added as a component, so the new object's own transform is
        // returned instead.
        return typeof(T) == typeof(Transform) ? (T)(Component)go.transform : go.AddComponent<T>();
    }
}
