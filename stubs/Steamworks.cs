// Stands in for Steamworks (Steam's API): the signed-in user, names and lobbies, kept in memory
// and filled by the host example, so the plug-in can run outside Steam.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0);

        public ulong m_SteamID;

        public CSteamID(ulong id) => m_SteamID = id;

        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
    }

    public static class SteamUser
    {
        private static CSteamID _me = CSteamID.Nil;

        public static CSteamID GetSteamID() => _me;

        /// Stand-in only: who is signed in to Steam.
        public static void SignIn(CSteamID id, string name)
        {
            _me = id;
            SteamFriends.Meet(id, name);
        }
    }

    public static class SteamFriends
    {
        private static readonly Dictionary<CSteamID, string> Names = new Dictionary<CSteamID, string>();

        /// Steam answers an empty name for a user it knows nothing of.
        public static string GetFriendPersonaName(CSteamID id) => Names.TryGetValue(id, out var name) ? name : "";

        /// Stand-in only: Steam learns users' names from its servers.
        public static void Meet(CSteamID id, string name) => Names[id] = name;
    }

    public static class SteamMatchmaking
    {
        private sealed class Lobby
        {
            public CSteamID Owner;
            public int MemberLimit;
            public readonly List<CSteamID> Members = new List<CSteamID>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        private static readonly Dictionary<CSteamID, Lobby> Lobbies = new Dictionary<CSteamID, Lobby>();

        /// Stand-in only: a lobby made by the signed-in user, who owns it and is its first member.
        public static void CreateLobby(CSteamID id, int maxMembers)
        {
            var lobby = new Lobby { Owner = SteamUser.GetSteamID(), MemberLimit = maxMembers };
            lobby.Members.Add(lobby.Owner);
            Lobbies[id] = lobby;
        }

        /// Stand-in only: another user joins.
        public static void Join(CSteamID lobby, CSteamID user)
        {
            if (Lobbies.TryGetValue(lobby, out var found) && !found.Members.Contains(user)) found.Members.Add(user);
        }

        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            if (!Lobbies.TryGetValue(lobby, out var found)) return false;
            found.Data[key] = value;
            return true;
        }

        public static string GetLobbyData(CSteamID lobby, string key) =>
            Lobbies.TryGetValue(lobby, out var found) && found.Data.TryGetValue(key, out var value) ? value : "";

        public static bool SetLobbyOwner(CSteamID lobby, CSteamID owner)
        {
            if (!Lobbies.TryGetValue(lobby, out var found) || !found.Members.Contains(owner)) return false;
            found.Owner = owner;
            return true;
        }

        public static CSteamID GetLobbyOwner(CSteamID lobby) => Lobbies.TryGetValue(lobby, out var found) ? found.Owner : CSteamID.Nil;

        public static int GetNumLobbyMembers(CSteamID lobby) => Lobbies.TryGetValue(lobby, out var found) ? found.Members.Count : 0;

        public static int GetLobbyMemberLimit(CSteamID lobby) => Lobbies.TryGetValue(lobby, out var found) ? found.MemberLimit : 0;
    }
}
