// Stand-in for SteamNetworkLib's SteamNetworkClient and SteamNetworkLib.Core.SteamMemberData (lobby and member data).
using System.Collections.Generic;
using SteamNetworkLib.Core;
using Steamworks;

namespace SteamNetworkLib
{
    // The lobby is the process's Steam lobby (SteamLobby); the client reads and writes its data.
    public partial class SteamNetworkClient
    {
        public bool IsInLobby => SteamLobby.InLobby;
        public bool IsHost => SteamLobby.InLobby && SteamLobby.IsOwner;
        public SteamMemberData MemberData { get; } = new SteamMemberData();

        public bool TryInitialize() => true;

        public void SetLobbyData(string key, string value) => SteamLobby.SetLobbyData(key, value);

        public string GetLobbyData(string key) => SteamLobby.GetLobbyData(key);
    }
}

namespace SteamNetworkLib.Core
{
    public partial class SteamMemberData
    {
        public void SetMemberData(string key, string value) => SteamLobby.SetMemberData(key, value);

        public Dictionary<CSteamID, string> GetMemberDataForAllPlayers(string key) => SteamLobby.GetMemberData(key);
    }
}
