// Stand-in for the Steamworks wrapper: a plain in-memory lobby service for one process. No Steam
// client, no servers. HOST (SteamHost) makes lobbies, adds members with names and sets their data.
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = new CSteamID(0);
        public bool IsValid() => m_SteamID != 0;
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => SteamHost.LocalUser;
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID id) =>
            SteamHost.names.TryGetValue(id.m_SteamID, out string name) ? name : "[unknown]";
    }

    public static class SteamMatchmaking
    {
        public static int GetNumLobbyMembers(CSteamID lobby) => SteamHost.Members(lobby).Count;
        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        {
            List<CSteamID> members = SteamHost.Members(lobby);
            return index >= 0 && index < members.Count ? members[index] : CSteamID.Nil;
        }
        /// <summary>"" when unset.</summary>
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID user, string key) =>
            SteamHost.data.TryGetValue(lobby.m_SteamID + "/" + user.m_SteamID + "/" + key, out string v) ? v : "";
        /// <summary>For the local user, who must be a member.</summary>
        public static void SetLobbyMemberData(CSteamID lobby, string key, string value)
        {
            // The value is stored at once and is visible to every caller in the process, with no
            // callback. Steam sends member data to the lobby asynchronously and reports it with a
            // LobbyDataUpdate_t callback.
            if (SteamHost.Members(lobby).Contains(SteamUser.GetSteamID()))
                SteamHost.SetMemberData(lobby, SteamUser.GetSteamID(), key, value);
        }
    }

    /// <summary>HOST: the lobby service's other side.</summary>
    public static class SteamHost
    {
        internal static readonly Dictionary<ulong, List<CSteamID>> lobbies = new Dictionary<ulong, List<CSteamID>>();
        internal static readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();
        internal static readonly Dictionary<string, string> data = new Dictionary<string, string>();
        static ulong lastId = 76561190000000000;

        public static CSteamID LocalUser { get; private set; } = NewUser("Player 1");

        public static CSteamID NewUser(string name)
        {
            var id = new CSteamID(++lastId);
            names[id.m_SteamID] = name;
            return id;
        }

        /// <summary>A new lobby holding the local user.</summary>
        public static CSteamID NewLobby()
        {
            var id = new CSteamID(++lastId);
            lobbies[id.m_SteamID] = new List<CSteamID> { LocalUser };
            return id;
        }

        public static CSteamID AddMember(CSteamID lobby, string name)
        {
            CSteamID user = NewUser(name);
            Members(lobby).Add(user);
            return user;
        }

        public static void SetMemberData(CSteamID lobby, CSteamID user, string key, string value) =>
            data[lobby.m_SteamID + "/" + user.m_SteamID + "/" + key] = value;

        internal static List<CSteamID> Members(CSteamID lobby) =>
            lobbies.TryGetValue(lobby.m_SteamID, out List<CSteamID> m) ? m : new List<CSteamID>();
    }
}
