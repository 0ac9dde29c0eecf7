// Stand-in for Steamworks.NET's lobby member limit (CSteamID, SteamMatchmaking), for running Fish Warden without Steam.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// Only a nonzero ID counts as valid in this stub, whereas Steamworks.NET's CSteamID.IsValid
    /// also checks the account-type and universe bits packed into the ID.
    /// </summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool IsValid() => m_SteamID != 0;
        public bool Equals(CSteamID o) => o.m_SteamID == m_SteamID;
        public override bool Equals(object o) => o is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public static explicit operator ulong(CSteamID id) => id.m_SteamID;
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamMatchmaking
    {
        // The member limit of each lobby, as Steam would hold it.
        public static readonly Dictionary<CSteamID, int> MemberLimits = new Dictionary<CSteamID, int>();
        /// <summary>
        /// This stub always returns true and stores the limit for any ID, whereas Steam returns
        /// false when the caller does not own the lobby.
        /// </summary>
        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers) { MemberLimits[steamIDLobby] = cMaxMembers; return true; }
        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => MemberLimits.TryGetValue(steamIDLobby, out var n) ? n : 0;
    }
}
