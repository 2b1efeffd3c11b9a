// Co-op: the Steam lobby this run owns or joins on 127.0.0.1 (`--lobby PORT [--owner]`), with FishNet running as server on
// the lobby's owner and as client on a member, as the game starts it; `lobby` prints the lobby and its members.
using FishNet;
using SteamNetworkLib;
using UnityEngine;

namespace BigPimpinHost;

public partial class HostSession
{
    public static void JoinLobby(int port, bool owner)
    {
        if (!SteamLobby.Join(port, owner)) { Print($"lobby: nobody owns a lobby on port {port}, playing alone"); return; }
        InstanceFinder.IsServer = owner;
        var net = new GameObject("NetworkManager");
        UnityEngine.Object.DontDestroyOnLoad(net);
        net.AddComponent<FishNet.Managing.NetworkManager>();
    }

    private void RegisterCoop()
    {
        Register("lobby", a =>
        {
            if (!SteamLobby.InLobby) { Print("lobby: none"); return; }
            Print($"lobby 127.0.0.1:{SteamLobby.Port}: {(SteamLobby.IsOwner ? "owner" : "member")} {SteamLobby.LocalId}, members {string.Join(", ", SteamLobby.GetMembers())}");
        });
    }
}
