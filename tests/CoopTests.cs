/*
 * Checks that several Mod instances pointed at one lobby file act as a host and its clients. The
 * host's heat figures, informants and messages reach a client, and the client cannot change them.
 * Each test first hosts as one player, often through As, then joins as another player with the
 * same _lobby path. The "wait" lines let time pass before the other side reads.
 * A_new_lobby_resets_the_mirror also switches the local Steam id so that a different user can
 * create a lobby.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using Xunit;

namespace BrineRo.Tests;

public class CoopTests
{
    /// <summary>
    /// xUnit builds a new CoopTests for each test, so every test gets its own temp folder and never
    /// sees a lobby left behind by another test.
    /// </summary>
    private readonly string _lobby = Path.Combine(Directory.CreateTempSubdirectory("lobby").FullName, "lobby.json");

    /// <summary>
    /// The Mod is disposed as soon as the lines have run, so the player leaves again, but the lobby
    /// file at _lobby stays behind for the next player to join.
    /// </summary>
    private string As(string player, params string[] lines)
    {
        using var mod = new Mod(player: player, lobby: _lobby);
        return mod.Run(lines);
    }

    [Fact]
    public void A_client_sees_the_hosts_figures_and_cannot_change_them()
    {
        // The host ends with crew heat 60 and one informant. These are the figures the client must
        // see after joining.
        As("P1", "lobby host", "heat unlock", "heat set 60", "heat informant customer_kyle", "wait 2");

        using var client = new Mod(player: "P2", lobby: _lobby);
        client.Run("lobby join", "wait 2");
        Assert.Contains("Client | Unlocked | Crew heat 60", client.Run("heat status"));
        var app = client.Run("app");
        Assert.Contains("Figures synced from the host", app);
        Assert.Contains("1 informant", app);
        // A client's heat set is refused, and the next line checks that the host's value of 60 is
        // still in place.
        Assert.Contains("Only the host can change", client.Run("heat set 10"));
        Assert.Contains("Crew heat 60", client.Run("heat status"));
    }

    [Fact]
    public void A_request_is_handled_once_however_often_it_is_read()
    {
        using var mod = new Mod(player: "P1", lobby: _lobby);
        mod.Run("lobby host", "heat unlock", "heat informant customer_kyle");
        // A request in the host's own member data; a second handling would answer "Already taken care of".
        Sync.Request("payoff", "customer_kyle");
        mod.Run("wait 3");
        // The payoff removed Kyle, so the list is empty. The next assertion shows that the same
        // request was not handled a second time.
        Assert.Contains("Informants none", mod.Run("heat status"));
        Assert.DoesNotContain("Already taken care of", mod.Run("messages"));
    }

    [Fact]
    public void Messages_reach_only_their_target()
    {
        As("P1", "lobby host", "wait 2");
        As("P2", "lobby join", "wait 2");
        // P2 has now seen the log, so only messages queued after this are delivered to it.
        using (var host = new Mod(player: "P1", lobby: _lobby))
        {
            // P1 joins the existing lobby instead of hosting a new one, so the queued messages go
            // into the log that P2 already read.
            host.Run("lobby join");
            // The first argument is the target player. An empty target reaches every player, as
            // the "For all" assertion below shows.
            Sync.Queue("P2", "For P2", "", []);
            Sync.Queue("P3", "For P3", "", []);
            Sync.Queue("", "For all", "", []);
            host.Run("wait 2");
        }
        var messages = As("P2", "lobby join", "wait 2", "messages");
        Assert.Contains("For P2", messages);
        Assert.Contains("For all", messages);
        Assert.DoesNotContain("For P3", messages);
    }

    [Fact]
    public void The_log_keeps_the_newest_20_messages()
    {
        using var mod = new Mod(player: "P1", lobby: _lobby);
        mod.Run("lobby host", "wait 2");
        for (var i = 1; i <= 25; i++) Sync.Queue("", $"Message {i}", "", []);
        mod.Run("wait 2");
        // Reads the raw lobby data stored under "brinero" and parses it as a Snapshot, so the log
        // is checked directly rather than through the printed messages.
        var id = new CSteamID { m_SteamID = Singleton<Lobby>.Instance.LobbyID };
        var messages = Json.Read<Snapshot>(SteamMatchmaking.GetLobbyData(id, "brinero")).Messages;
        // 25 messages were queued and 20 remain, ending with "Message 25", so Messages 1 to 5, the
        // oldest, were dropped.
        Assert.Equal(20, messages.Count);
        Assert.Equal("Message 25", messages[^1].Text);
    }

    [Fact]
    public void A_new_lobby_resets_the_mirror()
    {
        As("P1", "lobby host", "heat unlock", "heat set 60", "wait 2");
        using var client = new Mod(player: "P2", lobby: _lobby);
        client.Run("lobby join", "wait 2");
        var me = SteamUser.LocalId;
        // Posing as Steam id 1 makes another user create a fresh lobby. The id is put back so the
        // client's next join runs as itself and finds Locked and heat 0.
        SteamUser.LocalId = 1;
        SteamMatchmaking.CreateLobby();
        SteamUser.LocalId = me;
        Assert.Contains("Client | Locked | Crew heat 0", client.Run("lobby join", "wait 2", "heat status"));
    }
}
