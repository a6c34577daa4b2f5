// Stand-in for Steamworks.NET, the Steam client library: only the types the plug-in names.
namespace Steamworks
{
    public struct CSteamID { public ulong m_SteamID; public CSteamID(ulong id) { m_SteamID = id; } }
}
namespace Steamworks
{
    public enum ELobbyType { k_ELobbyTypePrivate, k_ELobbyTypeFriendsOnly, k_ELobbyTypePublic, k_ELobbyTypeInvisible }
    public struct SteamAPICall_t { public ulong m_SteamAPICall; }
    public static class SteamMatchmaking
    {
        public static int LastMaxMembers;
        public static SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers) { LastMaxMembers = maxMembers; return new SteamAPICall_t { m_SteamAPICall = 1 }; }
    }
}
