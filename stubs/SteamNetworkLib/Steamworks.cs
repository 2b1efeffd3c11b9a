// Stand-in for Steamworks.NET's CSteamID (Steamworks namespace), as used through SteamNetworkLib.
namespace Steamworks
{
    public partial struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public override string ToString() => m_SteamID.ToString();
        public override bool Equals(object obj) => obj is CSteamID o && o.m_SteamID == m_SteamID;
        public override int GetHashCode() => m_SteamID.GetHashCode();
    }
}
