// Stand-in for SteamNetworkLib's SteamNetworkClient and SteamNetworkLib.Core.SteamMemberData (lobby and member data).
using System.Collections.Generic;
using SteamNetworkLib.Core;
using Steamworks;

namespace SteamNetworkLib
{
    // Plain state: no lobby unless one is set up (loopback sharing comes later); lobby data lives in this process.
    public partial class SteamNetworkClient
    {
        public bool IsInLobby { get; set; }
        public bool IsHost { get; set; }
        public CSteamID LocalPlayerId { get; set; } = new CSteamID(1);
        public SteamMemberData MemberData { get; }

        private readonly Dictionary<string, string> _lobbyData = new Dictionary<string, string>();

        public SteamNetworkClient()
        {
            MemberData = new SteamMemberData(this);
        }

        public bool TryInitialize() => true;

        public void SetLobbyData(string key, string value) => _lobbyData[key] = value;

        public string GetLobbyData(string key) => _lobbyData.TryGetValue(key, out var v) ? v : null;
    }
}

namespace SteamNetworkLib.Core
{
    public partial class SteamMemberData
    {
        private readonly SteamNetworkClient _client;
        private readonly Dictionary<CSteamID, Dictionary<string, string>> _data = new Dictionary<CSteamID, Dictionary<string, string>>();

        public SteamMemberData(SteamNetworkClient client) { _client = client; }

        public void SetMemberData(string key, string value)
        {
            if (!_data.TryGetValue(_client.LocalPlayerId, out var mine)) _data[_client.LocalPlayerId] = mine = new Dictionary<string, string>();
            mine[key] = value;
        }

        public Dictionary<CSteamID, string> GetMemberDataForAllPlayers(string key)
        {
            var result = new Dictionary<CSteamID, string>();
            foreach (var kv in _data)
                if (kv.Value.TryGetValue(key, out var v)) result[kv.Key] = v;
            return result;
        }
    }
}
