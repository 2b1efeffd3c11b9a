using bigpimpin.Brothel;
using bigpimpin.Helper;
using UnityEngine;

namespace bigpimpin.Net
{
    /// <summary>
    /// Contains:
    ///   IModNet      transport abstraction
    ///   ModNet       static facade + singleton selector (uses SteamLobbyNet)
    /// </summary>
    #region Transport abstraction

    /// <summary>Transport-agnostic multiplayer sync API for the mod.</summary>
    internal interface IModNet
    {
        /// <summary>True when the local player is connected to a multiplayer session.</summary>
        bool IsMultiplayer { get; }

        /// <summary>True when the local player owns host responsibilities.</summary>
        bool IsHost { get; }

        /// <summary>True when the local player is connected as a passive participant (not host).</summary>
        bool IsClientPeer { get; }

        /// <summary>Push a mod-namespaced string/value pair to every other player.</summary>
        void SetState(string key, string value);

        /// <summary>Read the current synchronized value.</summary>
        string GetState(string key);

        /// <summary>Frame tick.</summary>
        void Tick(float deltaTime);
    }

    /// <summary>
    /// Static entry point that forwards every call to one adapter.
    /// </summary>
    internal static class ModNet
    {
        private static IModNet _current;

        /// <summary>
        /// The adapter is built on first use and then reused. There is no lock, so the first access
        /// should happen on one thread.
        /// </summary>
        public static IModNet Current => _current ?? (_current = SelectAdapter());

        /// <summary>
        /// SteamLobbyNet is the only adapter.
        /// </summary>
        private static IModNet SelectAdapter()
        {
            return new SteamLobbyNet();
        }

        public static bool IsMultiplayer => Current.IsMultiplayer;
        public static bool IsHost        => Current.IsHost;
        public static bool IsClientPeer  => Current.IsClientPeer;
        public static void SetState(string key, string value)  => Current.SetState(key, value);
        public static string GetState(string key)              => Current.GetState(key);
        public static void Tick(float deltaTime)               => Current.Tick(deltaTime);
    }

    #endregion
}
