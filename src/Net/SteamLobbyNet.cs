/*
 * Implements IModNet by forwarding every call to SteamNetSync, with the lobby host as the
 * authority. Being in a lobby counts as multiplayer, and a client peer is a lobby member who is
 * not the host. Tick ignores deltaTime and only makes sure the sync layer is initialized.
 */
using bigpimpin.Brothel;
using bigpimpin.Compat;
using bigpimpin.Helper;
using UnityEngine;

namespace bigpimpin.Net
{
    /// <summary>
    /// Steam adapter implementation.
    /// 
    /// Authority is the host (lobby owner).
    /// </summary>
    internal sealed class SteamLobbyNet : IModNet
    {
        public bool IsMultiplayer => SteamNetSync.IsInLobby;
        public bool IsHost        => SteamNetSync.IsLobbyHost;
        public bool IsClientPeer  => SteamNetSync.IsInLobby && !SteamNetSync.IsLobbyHost;

        public void SetState(string key, string value) => SteamNetSync.SetState(key, value);
        public string GetState(string key)            => SteamNetSync.GetState(key);

        public void Tick(float deltaTime)
        {
            SteamNetSync.EnsureInitialized();
        }
    }
}
