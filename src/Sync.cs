/*
 * Shares one run's state between the host and the other players through Steam lobby data, and
 * polls it once a second. The host keeps an outbox of the newest 20 messages with rising ids. When
 * marked dirty, it writes the JSON of Heat.Snapshot(Outbox) to the lobby. The host also reads each
 * member's "seq|code|action|arg" request and passes new ones to Heat.HandleRequest. Clients read
 * the published state and replace Mirror with it. They hand messages they have not seen yet to
 * Vance if the message is for everyone or for them.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using UnityEngine;

namespace BrineRo;

/// <summary>
/// Steam lobby plumbing. Each side only changes the lobby value it owns. The host owns the state value (run state plus a
/// rolling message log), clients own their request value. The host polls everyone's request on a timer; clients poll the state value.
/// </summary>
internal static class Sync
{
    private const string StateKey = "brinero";
    private const string RequestKey = "brinero_req";
    private const int MaxMessages = 20;
    private const float PollInterval = 1f;

    private static readonly List<SyncMessage> Outbox = new();
    /// <summary>
    /// Highest request sequence handled for each member's Steam ID; a request whose sequence is at
    /// or below this is ignored.
    /// </summary>
    private static readonly Dictionary<ulong, int> HandledRequests = new();
    private static ulong _lobby;
    private static int _nextMessageId = 1;
    private static int _requestSeq;
    /// <summary>
    /// -1 means no state has been read since joining or the last Reset; Receive uses it to avoid
    /// replaying the existing log.
    /// </summary>
    private static int _lastSeen = -1;
    private static float _nextPoll;
    private static bool _dirty;
    /// <summary>
    /// Last payload written and read, compared so that identical strings are neither rewritten nor
    /// reparsed.
    /// </summary>
    private static string _lastPublished = "";
    private static string _lastReceived = "";

    public static Snapshot Mirror { get; private set; } = new();

    public static bool IsClient
    {
        get
        {
            var lobby = Singleton<Lobby>.Instance;
            return lobby != null && lobby.IsInLobby && !lobby.IsHost;
        }
    }

    public static string LocalCode => Player.Local?.PlayerCode ?? "";

    public static string Status
    {
        get
        {
            var lobby = Singleton<Lobby>.Instance;
            return lobby != null && lobby.IsInLobby
                ? $"{(lobby.IsHost ? "Host" : "Client")} of lobby {lobby.LobbyID}, {lobby.PlayerCount} players, last message {(lobby.IsHost ? _nextMessageId - 1 : _lastSeen)}."
                : "Not in a lobby.";
        }
    }


    public static void MarkDirty() => _dirty = true;

    public static void Queue(string target, string text, string effect, string[] replies)
    {
        var lobby = Singleton<Lobby>.Instance;
        // Only the host keeps an outbox, so calls made on a client or outside a lobby are dropped.
        if (lobby == null || !lobby.IsInLobby || !lobby.IsHost) return;

        Outbox.Add(new SyncMessage { Id = _nextMessageId++, Target = target, Text = text, Effect = effect, Replies = replies });
        // Keeps only the newest MaxMessages; adding message 21 removes message 1 from the
        // published log.
        if (Outbox.Count > MaxMessages) Outbox.RemoveAt(0);
        _dirty = true;
    }

    /// <summary>Asks the host to run an action for someone.</summary>
    public static void Request(string action, string arg)
    {
        var lobby = Singleton<Lobby>.Instance;
        if (lobby == null || !lobby.IsInLobby) return;

        var id = new CSteamID { m_SteamID = lobby.LobbyID };
        // The rising sequence number lets the host tell a repeated identical request from one it
        // has already handled. Each member holds a single value, so a later call replaces an
        // earlier one the host has not polled yet.
        SteamMatchmaking.SetLobbyMemberData(id, RequestKey, $"{++_requestSeq}|{LocalCode}|{action}|{arg}");
    }

    public static void Update()
    {
        // Unscaled time keeps polling at one second even when game time is paused or slowed.
        if (Time.unscaledTime < _nextPoll) return;
        _nextPoll = Time.unscaledTime + PollInterval;

        var lobby = Singleton<Lobby>.Instance;
        if (lobby == null || !lobby.IsInLobby) return;

        // _lobby starts at 0, so the first poll in any lobby, and every lobby switch, clears the
        // previous lobby's state.
        if (lobby.LobbyID != _lobby) Reset(lobby.LobbyID);

        var id = new CSteamID { m_SteamID = lobby.LobbyID };
        if (lobby.IsHost) { Publish(lobby); ReadRequests(id); }
        else Receive(id);
    }


    private static void Reset(ulong lobby)
    {
        _lobby = lobby;
        _lastSeen = -1;
        _lastReceived = "";
        _lastPublished = "";
        HandledRequests.Clear();
        Outbox.Clear();
        Mirror = new Snapshot();
        _dirty = true;
    }

    private static void Publish(Lobby lobby)
    {
        if (!_dirty) return;
        // The flag is cleared before the comparison, so an unchanged payload still uses up the
        // dirty mark.
        _dirty = false;

        var payload = Json.Write(Heat.Snapshot(Outbox));
        if (payload == _lastPublished) return;

        _lastPublished = payload;
        lobby.SetLobbyData(StateKey, payload);
    }

    private static void ReadRequests(CSteamID lobby)
    {
        var count = SteamMatchmaking.GetNumLobbyMembers(lobby);
        for (var i = 0; i < count; i++)
        {
            var member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
            var raw = SteamMatchmaking.GetLobbyMemberData(lobby, member, RequestKey);
            if (string.IsNullOrEmpty(raw)) continue;

            // With a split limit of 4, the argument keeps any further pipes: "3|AB|bail|x|y" gives
            // arg "x|y".
            var parts = raw.Split('|', 4);
            if (parts.Length < 4 || !int.TryParse(parts[0], out var seq)) continue;
            // For example, if handled is 3, a value with seq 3 is skipped and one with seq 4 runs.
            if (HandledRequests.TryGetValue(member.m_SteamID, out var handled) && seq <= handled) continue;

            HandledRequests[member.m_SteamID] = seq;
            Heat.HandleRequest(parts[1], parts[2], parts[3]);
        }
    }

    private static void Receive(CSteamID lobby)
    {
        var raw = SteamMatchmaking.GetLobbyData(lobby, StateKey);
        if (string.IsNullOrEmpty(raw) || raw == _lastReceived) return;

        _lastReceived = raw;
        var state = Json.Read<Snapshot>(raw);
        if (state == null) return;
        Mirror = state;

        var local = LocalCode;
        // The first snapshot after joining only records ids, so messages already in the log are
        // not delivered again.
        if (_lastSeen >= 0)
            foreach (var message in state.Messages.Where(m => m.Id > _lastSeen))
                if (message.Target.Length == 0 || message.Target == local) Vance.Deliver(message);

        // With ids 5 to 8, _lastSeen becomes 8. An empty log gives max(_lastSeen, 0), so -1 turns
        // into 0 and every later message is then delivered.
        _lastSeen = state.Messages.Select(m => m.Id).DefaultIfEmpty(Mathf.Max(_lastSeen, 0)).Max();
        HeatApp.ApplyVisibility();
        Vance.Refresh();
        Heat.NotifyChanged();
    }
}
