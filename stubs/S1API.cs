// Stand-in for S1API, the modding library over the game: wrappers for NPCs and players, the law, money,
// time and rank, phone apps and UI building, saveables kept as JSON in the save folder, console commands,
// and the host side that creates a mod's classes and saves and loads them. Each works on the game stand-in.
using System.Reflection;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;
using Game = Il2CppScheduleOne;

namespace S1API.Internal.Abstraction
{
    /// <summary>Something S1API creates for a mod and tells of its life.</summary>
    public abstract class Registerable
    {
        protected virtual void OnCreated() { }
        protected virtual void OnLoaded() { }
        protected virtual void OnDestroyed() { }

        internal void Created() => OnCreated();
        internal void Loaded() => OnLoaded();
    }
}

namespace S1API.Saveables
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SaveableFieldAttribute : Attribute
    {
        public SaveableFieldAttribute(string saveName) { SaveName = saveName; }
        public string SaveName { get; }
    }

    /// <summary>Writes its [SaveableField] fields as JSON files in the save folder, and reads them back.</summary>
    public abstract class Saveable : Internal.Abstraction.Registerable
    {
        private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

        private IEnumerable<(FieldInfo Field, string File)> Fields(string folder) =>
            GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => f.GetCustomAttribute<SaveableFieldAttribute>() is not null)
                .Select(f => (f, Path.Combine(folder, GetType().Name, f.GetCustomAttribute<SaveableFieldAttribute>().SaveName + ".json")));

        internal void Save(string folder)
        {
            foreach (var (field, file) in Fields(folder))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonSerializer.Serialize(field.GetValue(this), field.FieldType, Options));
            }
        }

        /// <summary>A field with no file in the save loads as null.</summary>
        internal void Load(string folder)
        {
            foreach (var (field, file) in Fields(folder))
                field.SetValue(this, File.Exists(file) ? JsonSerializer.Deserialize(File.ReadAllText(file), field.FieldType, Options) : null);
            Loaded();
        }
    }
}

namespace S1API.Console
{
    public abstract class BaseConsoleCommand
    {
        public abstract string CommandWord { get; }
        public abstract string CommandDescription { get; }
        public abstract string ExampleUsage { get; }
        public abstract void ExecuteCommand(List<string> args);
    }
}

namespace S1API.Messaging
{
    public class Response
    {
        public string Label { get; set; } = "";
        public string Text { get; set; } = "";
        public Action OnTriggered { get; set; }
    }
}

namespace S1API.GameTime
{
    public static class TimeManager
    {
        public static int ElapsedDays { get; internal set; }
        /// <summary>Hours times 100 plus minutes.</summary>
        public static int CurrentTime { get; internal set; } = 700;

        public static event Action OnHourPass;
        public static event Action OnDayPass;

        /// <summary>Host: the clock moves on an hour, into a new day at midnight.</summary>
        internal static void PassHour()
        {
            CurrentTime += 100;
            if (CurrentTime >= 2400)
            {
                CurrentTime -= 2400;
                ElapsedDays++;
                OnDayPass?.Invoke();
            }
            OnHourPass?.Invoke();
        }

        internal static void Reset(int day, int time)
        {
            ElapsedDays = day;
            CurrentTime = time;
            OnHourPass = null;
            OnDayPass = null;
        }
    }
}

namespace S1API.Leveling
{
    public enum Rank { StreetRat = 0, Kingpin = 10 }

    public readonly struct FullRank : IComparable<FullRank>
    {
        public FullRank(Rank rank, int tier) { Rank = rank; Tier = tier; }
        public Rank Rank { get; }
        public int Tier { get; }
        public int CompareTo(FullRank other) => Rank != other.Rank ? Rank.CompareTo(other.Rank) : Tier.CompareTo(other.Tier);
        public static bool operator <(FullRank a, FullRank b) => a.CompareTo(b) < 0;
        public static bool operator >(FullRank a, FullRank b) => a.CompareTo(b) > 0;
        public override string ToString() => $"rank {(int)Rank} tier {Tier}";
    }

    public static class LevelManager
    {
        public static FullRank CurrentRank { get; internal set; }
    }
}

namespace S1API.Money
{
    public static class Money
    {
        internal static float Cash;
        internal static float Online;
        internal static readonly List<(string Name, float Amount, string Note)> Transactions = new();

        public static float GetCashBalance() => Cash;

        /// <summary>
        /// visualizeChange and playCashSound are ignored in this stub, which only adds the amount
        /// to a stored balance kept at zero or above; S1API hands both flags on to the game's money
        /// manager, which can show the change on screen and play a cash sound.
        /// </summary>
        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false) => Cash = Math.Max(0f, Cash + amount);

        public static float GetOnlineBalance() => Online;

        public static void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote)
        {
            Online += unitAmount * quantity;
            Transactions.Add((transactionName, unitAmount * quantity, transactionNote));
        }
    }
}

namespace S1API.Entities
{
    using S1API.Messaging;

    public class Player
    {
        internal readonly Game.PlayerScripts.Player S1Player;
        private Player(Game.PlayerScripts.Player player) { S1Player = player; }

        public static Player Local => Game.PlayerScripts.Player.Local is { } local && local != null ? new Player(local) : null;
        public static IReadOnlyList<Player> All => Game.PlayerScripts.Player.PlayerList.Where(p => p != null).Select(p => new Player(p)).ToList();

        public string Name => S1Player.PlayerName;
        public Vector3 Position => S1Player.transform.position;
        public string CurrentRegion => S1Player.Region;
        public bool IsSleeping => S1Player.IsSleeping;
        public bool IsArrested => S1Player.IsArrested;
        public Game.PlayerScripts.PlayerCrimeData CrimeData => S1Player.CrimeData;

        /// <summary>The property whose bounds the player stands in, if any.</summary>
        public Game.Property.Property CurrentProperty =>
            Resources.FindObjectsOfTypeAll<Game.Property.Property>().FirstOrDefault(p => p.DoBoundsContainPoint(Position));
    }

    public class AvatarDefaults
    {
        public float Gender;
        public float Height = 1f;
        public float Weight = 0.5f;
        public string HairPath = "";
        public readonly List<(string Path, Color Color)> Layers = new();

        public AvatarDefaults WithFaceLayer(string path, Color color) => With(path, color);
        public AvatarDefaults WithBodyLayer(string path, Color color) => With(path, color);
        public AvatarDefaults WithAccessoryLayer(string path, Color color) => With(path, color);

        private AvatarDefaults With(string path, Color color)
        {
            Layers.Add((path, color));
            return this;
        }
    }

    public class NPCPrefabBuilder
    {
        internal string Id = "", FirstName = "", LastName = "";
        internal Vector3 SpawnPosition;
        internal readonly AvatarDefaults Appearance = new();

        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName)
        {
            (Id, FirstName, LastName) = (id, firstName, lastName);
            return this;
        }

        public NPCPrefabBuilder WithSpawnPosition(Vector3 position)
        {
            SpawnPosition = position;
            return this;
        }

        public NPCPrefabBuilder WithAppearanceDefaults(Action<AvatarDefaults> configure)
        {
            configure(Appearance);
            return this;
        }
    }

    public class NPCAppearance
    {
        internal AvatarDefaults Defaults = new();
        /// <summary>The layers put on the avatar by the last Build.</summary>
        public IReadOnlyList<string> Built { get; private set; } = Array.Empty<string>();
        public void Build() => Built = Defaults.Layers.Select(l => l.Path).Append(Defaults.HairPath).ToList();
    }

    public class NPCCustomer
    {
        private readonly Game.Economy.Customer _customer;
        internal NPCCustomer(Game.Economy.Customer customer)
        {
            _customer = customer;
            customer?.onDealCompleted.AddListener(() => OnDealCompleted?.Invoke());
        }
        public bool IsCustomer => _customer != null;
        public event Action OnDealCompleted;
    }

    public class NPCDealer
    {
        private readonly Game.Economy.Dealer _dealer;
        internal NPCDealer(Game.Economy.Dealer dealer) { _dealer = dealer; }
        public bool IsDealer => _dealer != null;
        public bool IsRecruited() => IsDealer && _dealer.IsRecruited;
    }

    public class NPCRelationship
    {
        private readonly Game.NPCs.NPCRelationData _data;
        internal NPCRelationship(Game.NPCs.NPCRelationData data) { _data = data; }
        public bool IsUnlocked => _data.Unlocked;
        /// <summary>The relationship from 0 to 1.</summary>
        public float Normalized => _data.RelationDelta / 5f;
    }

    public class NPCMovement
    {
        private readonly Game.NPCs.NPCMovement _movement;
        internal NPCMovement(Game.NPCs.NPCMovement movement) { _movement = movement; }
        public void FacePoint(Vector3 point) => _movement.FacePoint(point);
        public void AddSpeedControl(string id, int priority, float speed) => _movement.SpeedControls[id] = (priority, speed);
        public void RemoveSpeedControl(string id) => _movement.SpeedControls.Remove(id);
    }

    /// <summary>An NPC of the game, or one a mod adds by subclassing.</summary>
    public class NPC
    {
        private static readonly Dictionary<Game.NPCs.NPC, NPC> Wrappers = new();
        private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

        internal Game.NPCs.NPC S1NPC { get; private set; }

        protected NPC() { }

        public GameObject gameObject => S1NPC?.gameObject;
        public string ID => S1NPC.ID;
        public string FullName => S1NPC.FullName;
        public Vector3 Position => S1NPC.transform.position;
        public bool ConversationCanBeHidden { get; set; } = true;
        public virtual bool IsPhysical => true;
        public NPCCustomer Customer { get; private set; }
        public NPCDealer Dealer { get; private set; }
        public NPCRelationship Relationship { get; private set; }
        public NPCMovement Movement { get; private set; }
        public NPCAppearance Appearance { get; } = new();

        public event Action<Player> OnNoticedDrugDealing;

        protected virtual void ConfigurePrefab(NPCPrefabBuilder builder) { }
        protected virtual void OnCreated() { }
        protected virtual void OnResponseLoaded(Response response) { }

        public static IReadOnlyList<NPC> All =>
            Resources.FindObjectsOfTypeAll<Game.NPCs.NPC>().Select(npc => Wrappers.TryGetValue(npc, out var known) ? known : Wrap(new NPC(), npc)).ToList();

        public static NPC Get(string id) => All.FirstOrDefault(npc => npc.ID == id);

        public static T Get<T>() where T : NPC => All.OfType<T>().FirstOrDefault();

        public void SendTextMessage(string message, Response[] responses = null, float responseDelay = 1f, bool network = true)
        {
            var conversation = S1NPC.MSGConversation;
            conversation.SendMessage(new Game.Messaging.Message { text = message }, true, network);
            if (responses is { Length: > 0 }) Show(responses, responseDelay);
        }

        private void Show(IEnumerable<Response> responses, float delay)
        {
            var list = new Il2CppSystem.Collections.Generic.List<Game.Messaging.Response>();
            foreach (var response in responses)
                list.Add(new Game.Messaging.Response { label = response.Label, text = response.Text, callback = () => response.OnTriggered?.Invoke() });
            S1NPC.MSGConversation.ShowResponses(list, delay, false);
        }

        private static NPC Wrap(NPC wrapper, Game.NPCs.NPC npc)
        {
            wrapper.S1NPC = npc;
            wrapper.Customer = new NPCCustomer(npc.GetComponent<Game.Economy.Customer>());
            wrapper.Dealer = new NPCDealer(npc as Game.Economy.Dealer);
            wrapper.Relationship = new NPCRelationship(npc.RelationData);
            wrapper.Movement = new NPCMovement(npc.Movement);
            Wrappers[npc] = wrapper;
            return wrapper;
        }

        /// <summary>Host: creates a mod's NPC class with its game-side NPC, as S1API does at load.</summary>
        internal static NPC Create(Type type)
        {
            var npc = (NPC)Activator.CreateInstance(type, true);
            var builder = new NPCPrefabBuilder();
            npc.ConfigurePrefab(builder);
            var game = Game.NPCs.NPC.Create<Game.NPCs.NPC>(builder.Id, builder.FirstName, builder.LastName, builder.SpawnPosition);
            game.IsSpawned = npc.IsPhysical;
            npc.Appearance.Defaults = builder.Appearance;
            Wrap(npc, game).OnCreated();
            return npc;
        }

        /// <summary>Host: the NPC sees the player dealing.</summary>
        internal void NoticeDrugDealing(Player player) => OnNoticedDrugDealing?.Invoke(player);

        private sealed record SavedConversation(List<Game.Messaging.Message> Messages, List<(string Label, string Text)> Responses);

        /// <summary>Host: writes each conversation with its messages and open replies into the save folder.</summary>
        internal static void SaveConversations(string folder)
        {
            Directory.CreateDirectory(Path.Combine(folder, "Messages"));
            foreach (var npc in All.Where(n => n.S1NPC.MSGConversation._messageHistory.Count > 0))
            {
                var conversation = npc.S1NPC.MSGConversation;
                var saved = new SavedConversation(conversation._messageHistory, conversation.currentResponses.Select(r => (r.label, r.text)).ToList());
                File.WriteAllText(Path.Combine(folder, "Messages", npc.ID + ".json"), JsonSerializer.Serialize(saved, Options));
            }
        }

        /// <summary>Host: reads the conversations back; each open reply is handed to its NPC to wire up again.</summary>
        internal static void LoadConversations(string folder)
        {
            foreach (var npc in All)
            {
                var file = Path.Combine(folder, "Messages", npc.ID + ".json");
                if (!File.Exists(file)) continue;

                var saved = JsonSerializer.Deserialize<SavedConversation>(File.ReadAllText(file), Options);
                foreach (var message in saved.Messages) npc.S1NPC.MSGConversation.SendMessage(message, false, false);
                var responses = saved.Responses.Select(r => new Response { Label = r.Label, Text = r.Text }).ToList();
                responses.ForEach(npc.OnResponseLoaded);
                if (responses.Count > 0) npc.Show(responses, 0f);
            }
        }
    }
}

namespace S1API.Law
{
    using S1API.Entities;

    public enum PursuitLevel { None, Investigating, Arresting, NonLethal, Lethal }

    public class PatrolRoute
    {
        internal readonly Game.Police.FootPatrolRoute Route;
        internal PatrolRoute(Game.Police.FootPatrolRoute route) { Route = route; }
        public string RouteName => Route.RouteName;
        public Vector3 Position => Route.transform.position;
    }

    public class PatrolGroup
    {
        internal PatrolGroup(List<Game.Police.PoliceOfficer> members) { Members = members; }
        public IReadOnlyList<Game.Police.PoliceOfficer> Members { get; }
    }

    public static class LawManager
    {
        public static int ActiveOfficerCount => Game.Police.PoliceOfficer.Officers.Count(o => o != null && o.IsVisible);

        public static PursuitLevel GetWantedLevel(Player player) => (PursuitLevel)player.S1Player.CrimeData.CurrentPursuitLevel;

        public static void SetWantedLevel(Player player, PursuitLevel level) =>
            player.S1Player.CrimeData.CurrentPursuitLevel = (Game.PlayerScripts.EPursuitLevel)level;

        public static void ClearWantedLevel(Player player) => SetWantedLevel(player, PursuitLevel.None);

        public static bool IsPlayerWanted(Player player) => GetWantedLevel(player) != PursuitLevel.None;

        public static IReadOnlyList<PatrolRoute> GetAllFootPatrolRoutes() =>
            UnityEngine.Object.FindObjectsOfType<Game.Police.FootPatrolRoute>().Select(r => new PatrolRoute(r)).ToList();

        /// <summary>Sends up to the given number of officers who are standing still to walk the route; null when none is free.</summary>
        public static PatrolGroup StartFootPatrol(PatrolRoute route, int requiredMembers)
        {
            var members = Game.Police.PoliceOfficer.Officers.Where(o => o != null && !o.Movement.IsMoving).Take(requiredMembers).ToList();
            if (members.Count == 0) return null;
            foreach (var officer in members)
            {
                officer.Patrol = route.Route;
                officer.Movement.SetDestination(route.Position);
            }
            return new PatrolGroup(members);
        }
    }
}

namespace S1API.PhoneApp
{
    /// <summary>A phone app: an icon under the home screen's "AppIcons", and a screen built when first opened.</summary>
    public abstract class PhoneApp : Internal.Abstraction.Registerable
    {
        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }

        internal GameObject Icon { get; private set; }
        internal GameObject Screen { get; private set; }

        protected virtual void OnCreatedUI(GameObject container) { }
        protected virtual void OnPhoneClosed() { }

        protected void SetIconSprite(Sprite sprite) => Icon.GetComponent<Image>().sprite = sprite;

        /// <summary>Host: creates a mod's app and puts its icon on the home screen.</summary>
        internal static PhoneApp Create(Type type)
        {
            var app = (PhoneApp)Activator.CreateInstance(type, true);
            var icons = Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == "AppIcons") ?? new GameObject("AppIcons").transform;
            app.Icon = new GameObject(app.AppName);
            app.Icon.transform.SetParent(icons, false);
            app.Icon.AddComponent<Image>();
            UI.UIFactory.Text("Label", app.IconLabel, app.Icon.transform);
            app.Created();
            return app;
        }

        /// <summary>Host: taps the icon; false while it is hidden. The screen is built the first time.</summary>
        internal bool Open()
        {
            if (!Icon.activeInHierarchy) return false;
            if (Screen == null)
            {
                Screen = new GameObject(AppName);
                Screen.AddComponent<RectTransform>();
                OnCreatedUI(Screen);
            }
            Screen.SetActive(true);
            return true;
        }

        internal void Close()
        {
            if (Screen == null || !Screen.activeSelf) return;
            Screen.SetActive(false);
            OnPhoneClosed();
        }
    }
}

namespace S1API.UI
{
    public static class UIFactory
    {
        public static GameObject Panel(string name, Transform parent, Color bgColor, Vector2? anchorMin = null, Vector2? anchorMax = null, bool fullAnchor = false)
        {
            var go = new GameObject(name);
            var rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = fullAnchor ? Vector2.zero : anchorMin ?? new Vector2(0.5f, 0.5f);
            rect.anchorMax = fullAnchor ? Vector2.one : anchorMax ?? new Vector2(0.5f, 0.5f);
            go.AddComponent<Image>().color = bgColor;
            return go;
        }

        public static Text Text(string name, string content, Transform parent, int fontSize = 14, TextAnchor anchor = TextAnchor.UpperLeft, FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>().SetParent(parent, false);
            var text = go.AddComponent<Text>();
            text.text = content;
            text.fontSize = fontSize;
            text.alignment = anchor;
            text.fontStyle = style;
            return text;
        }

        public static (GameObject, Button, Text) RoundedButtonWithLabel(string name, string label, Transform parent, Color bgColor, float width, float height, int fontSize, Color textColor)
        {
            var go = Panel(name, parent, bgColor);
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            var button = go.AddComponent<Button>();
            var text = Text("Label", label, go.transform, fontSize, TextAnchor.MiddleCenter);
            text.color = textColor;
            return (go, button, text);
        }

        public static RectTransform ScrollableVerticalList(string name, Transform parent, out ScrollRect scrollRect)
        {
            var scroll = new GameObject(name);
            scroll.AddComponent<RectTransform>().SetParent(parent, false);
            scrollRect = scroll.AddComponent<ScrollRect>();
            var content = new GameObject("Content").AddComponent<RectTransform>();
            content.SetParent(scroll.transform, false);
            content.gameObject.AddComponent<VerticalLayoutGroup>();
            scrollRect.content = content;
            return content;
        }

        public static void ClearChildren(Transform parent)
        {
            foreach (Transform child in parent) UnityEngine.Object.Destroy(child.gameObject);
        }

        /// <summary>Sets the height to what the children ask for, with the layout group's spacing.</summary>
        public static void FitContentHeight(Transform content)
        {
            if (content is not RectTransform rect) return;
            var spacing = rect.GetComponent<HorizontalOrVerticalLayoutGroup>()?.spacing ?? 0f;
            var height = rect.Children.Sum(c => c.GetComponent<LayoutElement>()?.preferredHeight ?? c.GetComponent<Text>()?.fontSize * 1.5f ?? 0f);
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, height + spacing * Math.Max(0, rect.childCount - 1));
        }
    }
}

namespace S1API.Utils
{
    public static class ButtonUtils
    {
        public static void AddListener(Button button, Action action) => button.onClick.AddListener(() => action());
    }
}
