// Stand-in for Steamworks.NET, the Steam client library: only the types the plug-in names.
namespace Steamworks
{
    public struct CSteamID { public ulong m_SteamID; public CSteamID(ulong id) { m_SteamID = id; } }
}
