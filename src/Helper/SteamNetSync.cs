/*
 * Wraps SteamNetworkLib's lobby client in static methods that never throw. It offers lobby-wide
 * data that only the host writes, and per-member data that each member writes for itself and the
 * host reads for all members. Every public member first calls EnsureInit, which lazily creates one
 * shared SteamNetworkClient and retries TryInitialize on each call until it succeeds, unless a
 * load-type exception has marked the library permanently unavailable. Failures fall back to false,
 * null or an empty list, and most are logged at debug-warn.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using SteamNetworkLib;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Thin, DEFENSIVE API WRAPPER around SteamNetworkLib.
    ///
    /// Every call is individually try/caught. If the DLL is missing, if
    /// Steamworks.NET is missing, or the DLL cannot be loaded, every method
    /// returns its safe default and logs at debug-warn.
    ///
    /// Lobby data should be set from the main thread; the Steam lib is not
    /// thread-safe.
    /// </summary>
    internal static class SteamNetSync
    {
        /// <summary>
        /// Created once and reused; it is kept even when TryInitialize fails, so later calls retry
        /// on the same instance.
        /// </summary>
        private static SteamNetworkClient _client;
        /// <summary>
        /// Once true it never returns to false, and EnsureInit returns immediately.
        /// </summary>
        private static bool _initialized;
        private static bool _hardFailed;      // class load failed → don't retry every call
        private static bool _loggedReady;     // one-shot "lib is up" log
        private static bool _loggedInLobby;   // one-shot "in lobby" log

        /// <summary>Make sure the client exists + is initialized (idempotent, defensive).</summary>
        public static void EnsureInitialized() => EnsureInit();

        /// <summary>
        /// Returns before touching the library once initialization has succeeded or hard-failed.
        /// </summary>
        private static void EnsureInit()
        {
            if (_initialized || _hardFailed) return;
            try
            {
                if (_client == null) _client = new SteamNetworkClient();
                // A false result is not final; the next public call tries again.
                _initialized = _client.TryInitialize();   // lib logs its own failure
                if (_initialized && !_loggedReady)
                {
                    _loggedReady = true;
                    try { BPLog.Debug($"[bigpimpin][net] SteamNetworkClient initialized (inLobby={_client.IsInLobby}, isHost={_client.IsHost})."); } catch { }
                }
            }
            catch (Exception ex)
            {
                // TypeLoad/FileNotFound/BadImageFormat mean we are permanently unavailable
                // for this process lifetime. Once is enough — avoids exception-handler storms.
                if (ex is TypeLoadException || ex is System.IO.FileNotFoundException || ex is BadImageFormatException)
                {
                    // Other exception types are swallowed without setting this flag, so
                    // initialization is attempted again on the next call.
                    _hardFailed = true;
                    BPLog.DebugWarn("[bigpimpin][net] SteamNetworkLib nicht verfuegbar: " + ex.Message);
                }
            }
        }

        public static bool IsInLobby
        {
            get
            {
                try
                {
                    EnsureInit();
                    // Queries the library's live lobby state on every call; only the log message
                    // is one-shot.
                    bool live = _initialized && _client != null && _client.IsInLobby;
                    if (live && !_loggedInLobby)
                    {
                        _loggedInLobby = true;
                        try { BPLog.Debug($"[bigpimpin][net] in Steam lobby (isHost={_client.IsHost})."); } catch { }
                    }
                    return live;
                }
                catch { return false; }
            }
        }

        /// <summary>Steam-confirmed lobby host (lib's own check).</summary>
        public static bool IsLobbyHost
        {
            get
            {
                try
                {
                    EnsureInit();
                    // Requires both lobby membership and host status, so a host that has left the
                    // lobby reads false.
                    return _initialized && _client != null && _client.IsInLobby && _client.IsHost;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Set authoritative lobby state. Only written when this client is the lobby host.
        /// </summary>
        public static void SetState(string key, string value)
        {
            try
            {
                EnsureInit();
                // Non-host callers are ignored silently, with no log and no error.
                if (_initialized && _client != null && _client.IsInLobby && _client.IsHost)
                    _client.SetLobbyData(key, value);
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin][net] SetState('{key}') ex: {ex.Message}");
            }
        }

        public static string GetState(string key)
        {
            try
            {
                EnsureInit();
                if (_initialized && _client != null && _client.IsInLobby)
                    return _client.GetLobbyData(key);
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin][net] GetState('{key}') ex: {ex.Message}");
            }
            // null covers not initialized, not in a lobby and a thrown exception alike.
            return null;
        }

        // ------------------------------------------------------------------
        // Per-member data: each member publishes its own values, the host reads
        // all members' values.
        // ------------------------------------------------------------------

        /// <summary>Set this lobby member's own value for key (any member, incl. host).</summary>
        public static bool SetMyMemberData(string key, string value)
        {
            try
            {
                EnsureInit();
                // A null MemberData counts as unavailable: nothing is written and false is
                // returned.
                if (_initialized && _client != null && _client.IsInLobby && _client.MemberData != null)
                {
                    _client.MemberData.SetMemberData(key, value);
                    // true means the library call returned without throwing.
                    return true;
                }
            }
            catch (Exception ex) { BPLog.DebugWarn($"[bigpimpin][net] SetMyMemberData('{key}') ex: {ex.Message}"); }
            return false;
        }

        /// <summary>
        /// All current lobby members' values for key, keyed by SteamID64 string. If the
        /// id can't be read the raw ToString() form is used instead.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetAllMemberData(string key)
        {
            // Created before the try so that callers always get a list, which is empty when
            // anything fails before the loop.
            var result = new List<KeyValuePair<string, string>>();
            try
            {
                EnsureInit();
                if (_initialized && _client != null && _client.IsInLobby && _client.MemberData != null)
                {
                    Dictionary<CSteamID, string> dict = _client.MemberData.GetMemberDataForAllPlayers(key);
                    if (dict != null)
                    {
                        foreach (var kv in dict)
                        {
                            string steamId;
                            // The numeric 64-bit id string is the key that the host-side baselines
                            // in PunchNetSync and StashNetSync use to track a member across
                            // passes.
                            try { steamId = kv.Key.m_SteamID.ToString(); }
                            catch
                            {
                                steamId = kv.Key.ToString();
                            }
                            result.Add(new KeyValuePair<string, string>(steamId, kv.Value));
                        }
                    }
                }
            }
            catch (Exception ex) { BPLog.DebugWarn($"[bigpimpin][net] GetAllMemberData('{key}') ex: {ex.Message}"); }
            // If an exception happens partway through the loop, the entries read so far are still
            // returned.
            return result;
        }
    }
}
