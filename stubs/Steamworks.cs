// Stand-in for Steamworks (Il2CppSteamworks): the local user and one lobby with its data and each member's
// data, kept in a JSON file that several processes share, so a host and a client can run side by side.
using System.Text.Json;

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public static class SteamUser
    {
        /// <summary>Host: who is signed in here.</summary>
        internal static ulong LocalId;

        public static CSteamID GetSteamID() => new() { m_SteamID = LocalId };
    }

    public static class SteamMatchmaking
    {
        private sealed class LobbyState
        {
            public ulong Id { get; set; }
            public ulong Owner { get; set; }
            public List<ulong> Members { get; set; } = new();
            public Dictionary<string, string> Data { get; set; } = new();
            public Dictionary<string, Dictionary<string, string>> MemberData { get; set; } = new();
        }

        /// <summary>Host: the file that holds the lobby.</summary>
        internal static string FilePath = "lobby.json";

        /// <summary>
        /// Each getter reads the shared file when called, so a change made by the other process
        /// shows at once in this stub, while Steam updates its local copy of lobby data later and
        /// signals it with a callback.
        /// </summary>
        public static string GetLobbyData(CSteamID lobby, string key) =>
            Use(lobby, state => state.Data.GetValueOrDefault(key, ""), write: false) ?? "";

        public static bool SetLobbyData(CSteamID lobby, string key, string value) =>
            Use(lobby, state => state.Owner == SteamUser.LocalId && (state.Data[key] = value) != null, write: true);

        public static void SetLobbyMemberData(CSteamID lobby, string key, string value) =>
            Use(lobby, state => state.MemberData.TryGetValue(SteamUser.LocalId.ToString(), out var data) && (data[key] = value) != null, write: true);

        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key) =>
            Use(lobby, state => state.MemberData.GetValueOrDefault(member.m_SteamID.ToString())?.GetValueOrDefault(key, ""), write: false) ?? "";

        /// <summary>
        /// This stub counts the members, and 156 returns them, whether or not the local user is in
        /// the lobby, while Steam gives them only to lobby members.
        /// </summary>
        public static int GetNumLobbyMembers(CSteamID lobby) => Use(lobby, state => state.Members.Count, write: false);

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index) =>
            new() { m_SteamID = Use(lobby, state => index < state.Members.Count ? state.Members[index] : 0, write: false) };

        public static CSteamID GetLobbyOwner(CSteamID lobby) => new() { m_SteamID = Use(lobby, state => state.Owner, write: false) };

        /// <summary>Host: opens a new lobby, owned by the local user, in place of any in the file.</summary>
        internal static CSteamID CreateLobby()
        {
            var id = (ulong)Random.Shared.NextInt64(1, long.MaxValue);
            Update(_ => new LobbyState { Id = id, Owner = SteamUser.LocalId, Members = { SteamUser.LocalId }, MemberData = { [SteamUser.LocalId.ToString()] = new() } });
            return new CSteamID { m_SteamID = id };
        }

        /// <summary>Host: the lobby in the file, if there is one.</summary>
        internal static CSteamID FindLobby()
        {
            ulong id = 0;
            Update(state => { id = state?.Id ?? 0; return state; });
            return new CSteamID { m_SteamID = id };
        }

        internal static bool JoinLobby(CSteamID lobby) => Use(lobby, state =>
        {
            if (!state.Members.Contains(SteamUser.LocalId)) state.Members.Add(SteamUser.LocalId);
            state.MemberData[SteamUser.LocalId.ToString()] = new();
            return true;
        }, write: true);

        internal static void LeaveLobby(CSteamID lobby) => Use(lobby, state =>
        {
            state.MemberData.Remove(SteamUser.LocalId.ToString());
            return state.Members.Remove(SteamUser.LocalId);
        }, write: true);

        private static T Use<T>(CSteamID lobby, Func<LobbyState, T> action, bool write)
        {
            T result = default;
            Update(state =>
            {
                if (state?.Id != lobby.m_SteamID || lobby.m_SteamID == 0) return state;
                result = action(state);
                return state;
            }, write);
            return result;
        }

        /// <summary>Reads the file under an exclusive lock, lets the change run, and writes it back.</summary>
        private static void Update(Func<LobbyState, LobbyState> change, bool write = true)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var file = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    var text = new StreamReader(file).ReadToEnd();
                    var state = change(text.Length == 0 ? null : JsonSerializer.Deserialize<LobbyState>(text));
                    if (!write) return;
                    file.SetLength(0);
                    using var writer = new StreamWriter(file);
                    writer.Write(JsonSerializer.Serialize(state));
                    return;
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(10);
                }
            }
        }
    }
}
