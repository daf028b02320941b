// Stand-in for the game's own IL2CPP types (Il2CppScheduleOne.*): NPCs with movement, conversations and
// visibility; customers, dealers and employees; owned properties with bounds, spawn and idle points, doors and
// buildables; police officers and foot patrols; players with their crime data and arrest; the co-op lobby
// (kept through the Steam stand-in). Plain state, changed only by the mod and by the host playing the game.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Messaging;
using Il2CppSteamworks;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace Il2CppScheduleOne.DevUtilities
{
    public static class Singleton<T> where T : UnityEngine.Object
    {
        public static T Instance => UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault();
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPCRelationData
    {
        /// <summary>0 to 5.</summary>
        public float RelationDelta = 2.5f;
        public bool Unlocked = true;
    }

    public class NPC : MonoBehaviour
    {
        public string ID = "";
        public string FirstName = "";
        public string LastName = "";
        public NPCRelationData RelationData = new();
        public bool IsSpawned;
        public bool IsVisible { get; private set; } = true;
        public string EquippedAsset = "";
        public string EquippableMessage = "";
        public MSGConversation MSGConversation;
        public NPCMovement Movement;

        public string FullName => $"{FirstName} {LastName}".Trim();

        public void SetVisible(bool visible, bool network = false) => IsVisible = visible;

        public void SetEquippable_Networked_Return(object connection, string assetPath) => EquippedAsset = assetPath;

        public void SendEquippableMessage_Networked(object connection, string message) => EquippableMessage = message;

        /// <summary>Host: sets up a new NPC on a new object, with its movement and its conversation.</summary>
        internal static T Create<T>(string id, string first, string last, Vector3 position) where T : NPC, new()
        {
            var go = new GameObject($"{first} {last}".Trim());
            go.transform.position = position;
            var npc = go.AddComponent<T>();
            npc.ID = id;
            npc.FirstName = first;
            npc.LastName = last;
            npc.IsSpawned = true;
            npc.Movement = go.AddComponent<NPCMovement>();
            npc.Movement._agent = go.AddComponent<NavMeshAgent>();
            npc.MSGConversation = new MSGConversation(npc);
            return npc;
        }
    }

    public class NPCMovement : MonoBehaviour
    {
        public const float WalkSpeed = 3.5f;
        public NavMeshAgent _agent;
        /// <summary>Speed limits by id: the one of highest priority applies.</summary>
        internal readonly Dictionary<string, (int Priority, float Speed)> SpeedControls = new();

        public bool IsMoving => _agent.enabled && _agent.hasPath;

        public void SetAgentEnabled(bool enabled) => _agent.enabled = enabled;

        public void Warp(Vector3 position)
        {
            _agent.ResetPath();
            transform.position = position;
        }

        /// <summary>
        /// This stub ignores the position and proximityRequirement and answers only whether the
        /// agent stands on the NavMesh, so a point that cannot be reached still gives true; the
        /// game checks for a path that ends within the required distance of the point.
        /// </summary>
        public bool CanGetTo(Vector3 position, float proximityRequirement = 1f) => _agent.isOnNavMesh;

        public void SetDestination(Vector3 position)
        {
            _agent.speed = WalkSpeed * (SpeedControls.Count == 0 ? 1f : SpeedControls.Values.MaxBy(c => c.Priority).Speed);
            _agent.SetDestination(position);
        }

        public void Stop() => _agent.ResetPath();

        public void FacePoint(Vector3 point)
        {
            var delta = point - transform.position;
            if (delta.magnitude > 0f) transform.forward = delta * (1f / delta.magnitude);
        }
    }

    public static class NPCManager
    {
        public static NPC GetNPC(string id) => Resources.FindObjectsOfTypeAll<NPC>().FirstOrDefault(n => n.ID == id);
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemSlot
    {
        public string Item = "";
        public int Quantity;

        public void ClearStoredInstance(bool _internal = false)
        {
            Item = "";
            Quantity = 0;
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Customer : MonoBehaviour
    {
        public UnityEngine.Events.UnityEvent onDealCompleted = new();

        /// <summary>Whether the customer asks for a deal now: the game lets every known customer order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldTryGenerateDeal() => GetComponent<NPCs.NPC>() is { RelationData.Unlocked: true };

        /// <summary>Host: the customer completes a deal with the player.</summary>
        internal void CompleteDeal() => onDealCompleted.Invoke();
    }

    public class Dealer : NPCs.NPC
    {
        public static Il2CppSystem.Collections.Generic.List<Dealer> AllPlayerDealers = new();

        public Il2CppSystem.Action OnCompleteDeal;
        public float Cash;
        public Il2CppSystem.Collections.Generic.List<ItemFramework.ItemSlot> ItemSlots = new();

        public bool IsRecruited { get; private set; }

        public void SetCash(float cash) => Cash = cash;

        /// <summary>Whether the dealer takes on a contract: the game's answer is yes for a recruited dealer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldAcceptContract() => IsRecruited;

        /// <summary>Host: the player recruits this dealer.</summary>
        internal void Recruit()
        {
            IsRecruited = true;
            AllPlayerDealers.Add(this);
        }

        /// <summary>Host: the dealer completes one of his deals.</summary>
        internal void CompleteDeal() => OnCompleteDeal?.Invoke();
    }
}

namespace Il2CppScheduleOne.Employees
{
    public class EmployeeHome
    {
        public float Cash;
        public float GetCashSum() => Cash;
    }

    public class Employee : NPCs.NPC
    {
        public EmployeeHome Home = new();
        public bool WaitOutside;

        public EmployeeHome GetHome() => Home;

        public void SetWaitOutside(bool wait) => WaitOutside = wait;
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Doors
{
    public enum EDoorSide { Interior, Exterior }

    public class DoorController : MonoBehaviour
    {
        public bool OpenableByNPCs;
        public bool IsOpen { get; private set; }

        public void SetIsOpen_Server(bool open, EDoorSide side, bool openedForPlayer) => IsOpen = open;
    }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new();

        public string PropertyName = "";
        public Bounds Bounds;
        public Transform SpawnPoint;
        public Transform InteriorSpawnPoint;
        public Transform NPCSpawnPoint;
        public Transform[] EmployeeIdlePoints = Array.Empty<Transform>();
        public Il2CppSystem.Collections.Generic.List<EntityFramework.BuildableItem> BuildableItems = new();
        public Il2CppSystem.Collections.Generic.List<Employee> Employees = new();

        public bool DoBoundsContainPoint(Vector3 point) => Bounds.Contains(point);
    }
}

namespace Il2CppScheduleOne.Police
{
    public class AvatarEquippable
    {
        public string AssetPath = "";
    }

    public class PoliceOfficer : NPCs.NPC
    {
        public static Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers = new();
        public AvatarEquippable GunPrefab;
        public FootPatrolRoute Patrol;
    }

    public class FootPatrolRoute : MonoBehaviour
    {
        public string RouteName = "";
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public enum EPursuitLevel { None, Investigating, Arresting, NonLethal, Lethal }

    public class PlayerCrimeData
    {
        public EPursuitLevel CurrentPursuitLevel;
        public Vector3 LastKnownPosition;
        internal Player Player;

        public void RecordLastKnownPosition(bool resetTimeSinceSighted) => LastKnownPosition = Player.transform.position;
    }

    public class Player : MonoBehaviour
    {
        public static Player Local;
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList = new();

        public string PlayerCode = "";
        public string PlayerName = "";
        public string Region = "";
        public bool IsSleeping;
        public bool IsArrested;
        public PlayerCrimeData CrimeData;

        public Player() { CrimeData = new PlayerCrimeData { Player = this }; }

        public void Arrest_Server()
        {
            IsArrested = true;
            CrimeData.CurrentPursuitLevel = EPursuitLevel.None;
        }
    }
}

namespace Il2CppScheduleOne.Messaging
{
    public enum EConversationCategory { Customer, Dealer, Supplier, Employee }

    public class Message
    {
        public string text = "";
        public bool fromPlayer;
    }

    public class Response
    {
        public string label = "";
        public string text = "";
        public System.Action callback;
    }

    /// <summary>How a conversation shows its contact.</summary>
    public class MessageSender
    {
        public string _name = "";
        public Sprite _icon;
        public bool _canConversationBeHidden = true;
        public bool _displayRelationshipInfo = true;
    }

    /// <summary>An NPC's phone conversation: its messages, the reply options shown, and its entry in the messages app.</summary>
    public class MSGConversation
    {
        public MessageSender _sender;
        public List<EConversationCategory> Categories = new();
        public bool IsSenderKnown;
        public bool uiCreated;
        public RectTransform entry;
        public RectTransform container;
        public List<GameObject> _bubbles = new();
        public List<Message> _messageHistory = new();
        public List<Response> currentResponses = new();

        internal MSGConversation(NPCs.NPC npc)
        {
            _sender = new MessageSender { _name = npc.FullName };
            Categories.Add(EConversationCategory.Customer);
            EnsureUIExists();
        }

        public void SetCategories(Il2CppSystem.Collections.Generic.List<EConversationCategory> categories) => Categories = categories.ToList();

        public void SetIsKnown(bool known) => IsSenderKnown = known;

        public void EnsureUIExists()
        {
            if (uiCreated) return;
            entry = new GameObject(_sender._name + " entry").AddComponent<RectTransform>();
            entry.gameObject.AddComponent<Text>();
            container = new GameObject(_sender._name + " messages").AddComponent<RectTransform>();
            uiCreated = true;
            RefreshPreviewText();
        }

        /// <summary>
        /// notify and network are ignored in this stub, which only stores the message, draws its
        /// bubble and updates the preview text; the game's conversation can also notify the player
        /// and send the message to the other players in the session.
        /// </summary>
        public void SendMessage(Message message, bool notify = true, bool network = true)
        {
            _messageHistory.Add(message);
            if (uiCreated) RenderMessage(message);
            RefreshPreviewText();
        }

        public void RenderMessage(Message message)
        {
            var bubble = new GameObject("Bubble");
            bubble.transform.SetParent(container, false);
            bubble.AddComponent<Text>().text = message.text;
            _bubbles.Add(bubble);
        }

        public void ShowResponses(Il2CppSystem.Collections.Generic.List<Response> responses, float showResponseDelay = 0f, bool network = true) =>
            currentResponses = responses.ToList();

        /// <summary>Host: the player taps a reply; it is sent as the player's message and its callback runs.</summary>
        internal void Reply(Response response)
        {
            currentResponses.Clear();
            SendMessage(new Message { text = response.text, fromPlayer = true });
            response.callback?.Invoke();
        }

        public void RefreshPreviewText()
        {
            if (uiCreated) entry.gameObject.GetComponent<Text>().text = _messageHistory.LastOrDefault()?.text ?? "";
        }

        public void SetEntryVisibility(bool visible) => entry.gameObject.SetActive(visible);
    }
}

namespace Il2CppScheduleOne.Networking
{
    /// <summary>The co-op lobby this game is in, kept in the Steam stand-in's lobby file.</summary>
    public class Lobby : MonoBehaviour
    {
        public ulong LobbyID { get; private set; }
        public bool IsInLobby => LobbyID != 0;
        public bool IsHost { get; private set; }
        public int PlayerCount => SteamMatchmaking.GetNumLobbyMembers(new CSteamID { m_SteamID = LobbyID });

        public void SetLobbyData(string key, string value) => SteamMatchmaking.SetLobbyData(new CSteamID { m_SteamID = LobbyID }, key, value);

        /// <summary>Host: opens a new lobby with this player as its host.</summary>
        internal void Host()
        {
            LobbyID = SteamMatchmaking.CreateLobby().m_SteamID;
            IsHost = true;
        }

        /// <summary>Host: joins the lobby open in the lobby file; false when there is none.</summary>
        internal bool Join()
        {
            var lobby = SteamMatchmaking.FindLobby();
            if (lobby.m_SteamID == 0 || !SteamMatchmaking.JoinLobby(lobby)) return false;
            LobbyID = lobby.m_SteamID;
            IsHost = SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID == SteamUser.GetSteamID().m_SteamID;
            return true;
        }

        internal void Leave()
        {
            if (IsInLobby) SteamMatchmaking.LeaveLobby(new CSteamID { m_SteamID = LobbyID });
            LobbyID = 0;
            IsHost = false;
        }
    }
}
