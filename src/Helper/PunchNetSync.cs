/*
 * Carries per-tier punched-away counts from lobby members to the host, which replays them into the
 * shared escort stock. NotifyPunchedAway bumps a local four-slot counter and immediately publishes
 * all four running totals as comma-separated member data. Every two seconds after activation, the
 * host's Tick reads every member's totals, subtracts what _seen says it already applied for that
 * member, and calls ApplyPunchedAwayFromNetwork once per missing unit. Reset clears only the
 * host-side record.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Net;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Client punch → host applies.
    ///
    /// Same CUMULATIVE-snapshot model as StashNetSync: each client publishes
    /// its own per-tier PUNCHED-AWAY counts (lobby member-data key
    /// "bigpimpin.punchedAway"); the host diffs against the last applied
    /// cumulative per member and applies the POSITIVE delta via
    /// EscortStockManager.ApplyPunchedAwayFromNetwork.
    ///
    /// The first value seen for a member is applied against a zero baseline. If a member's
    /// cumulative ever MOVES BACKWARD (restart), the client counted again from zero, so the
    /// host applies the new value in full.
    /// </summary>
    internal static class PunchNetSync
    {
        /// <summary>
        /// Holds four comma-separated totals in TierOrder order, e.g. "3,0,1,0".
        /// </summary>
        private const string Key = "bigpimpin.punchedAway";
        private const float Interval = 2f;

        // Client: monotonic local total of punched-away counts per tier.
        private static readonly int[] _myCounts = new int[4];
        private static float _timer;

        // Host: per-member last-applied cumulative.
        private static readonly Dictionary<string, int[]> _seen = new Dictionary<string, int[]>();

        /// <summary>
        /// Fixes the slot order used both in the payload and when turning a slot index back into a
        /// tier.
        /// </summary>
        private static readonly EscortTier[] TierOrder =
        {
            EscortTier.Street, EscortTier.Madam, EscortTier.Executive, EscortTier.Presidential
        };

        public static void Reset()
        {
            // A zero timer makes the next Tick run a pass immediately.
            _timer = 0f;
            // With _seen empty, each member's current totals are applied in full again on the next
            // host pass.
            _seen.Clear();
            // Client-local counts are kept: they are monotonic, and zeroing them
            // would make the host read the next value as a restart.
        }

        /// <summary>
        /// Record one punched-away item for this tier and publish the running
        /// totals as this member's data.
        /// </summary>
        public static void NotifyPunchedAway(EscortTier tier)
        {
            try
            {
                int idx = IndexOf(tier);
                // A tier that is not in TierOrder is neither counted nor published.
                if (idx < 0) return;
                _myCounts[idx]++;

                string payload = $"{_myCounts[0]},{_myCounts[1]},{_myCounts[2]},{_myCounts[3]}";
                // Each write carries the full running totals rather than one increment, so the
                // host only ever needs the latest value.
                SteamNetSync.SetMyMemberData(Key, payload);
                BPLog.Debug($"[bigpimpin][net] punched-away published: {tier} (totals {string.Join(",", _myCounts)})");
            }
            catch (Exception ex) { BPLog.DebugWarn($"[bigpimpin][net] NotifyPunchedAway ex: {ex.Message}"); }
        }

        public static void Tick(float deltaTime)
        {
            try
            {
                _timer -= deltaTime;
                if (_timer > 0f) return;
                _timer = Interval;

                if (!ModNet.IsMultiplayer || !ModNet.IsHost) return;
                // Post-intro only.
                if (!BigPimpinIntro.IsActivated()) return;

                List<KeyValuePair<string, string>> all = SteamNetSync.GetAllMemberData(Key);
                foreach (KeyValuePair<string, string> kv in all)
                {
                    string member = kv.Key;
                    // Parse clamps negative counts to 0 and returns null for malformed values.
                    int[] cum = Parse(kv.Value);
                    if (cum == null) continue;   // corrupt/missing → skip, keep last-known

                    if (!_seen.TryGetValue(member, out int[] seen))
                        seen = new int[4];       // first sight: nothing of this member applied yet

                    // Member cumulative went BACKWARD (client restart reset its
                    // counters while the member key persisted in the lobby):
                    // everything since the restart is applied against a zero baseline.
                    bool restarted = false;
                    // A drop in any single tier counts as a restart for all four.
                    for (int i = 0; i < 4; i++) if (cum[i] < seen[i]) { restarted = true; break; }
                    if (restarted)
                    {
                        // Trace: seen {4,1,0,0} and new {2,1,0,0}; tier 0 dropped, so the baseline
                        // becomes zero and 2 units and 1 unit are applied for the first two tiers.
                        seen = new int[4];
                    }

                    for (int i = 0; i < 4; i++)
                    {
                        int delta = cum[i] - seen[i];
                        // Each unit is a separate call, so a delta of 3 means three calls; a zero
                        // delta makes none.
                        for (int d = 0; d < delta; d++)
                        {
                            // Shared escort-dealer stock context.
                            EscortStockManager.ApplyPunchedAwayFromNetwork("MidnightSuites", TierOrder[i]);
                        }
                    }
                    // The parsed array itself replaces this member's earlier baseline.
                    _seen[member] = cum;
                }
            }
            catch (Exception ex) { BPLog.DebugWarn($"[bigpimpin][net] PunchNetSync.Tick ex: {ex.Message}"); }
        }

        private static int IndexOf(EscortTier tier)
        {
            // Linear scan over four entries; -1 marks a tier that is not in the list.
            for (int i = 0; i < TierOrder.Length; i++) if (TierOrder[i] == tier) return i;
            return -1;
        }

        private static int[] Parse(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            string[] parts = value.Split(',');
            // Fewer than four fields, or any non-integer field, rejects the whole value; fields
            // after the fourth are ignored.
            if (parts.Length < 4) return null;
            int[] result = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (!int.TryParse(parts[i], out result[i])) return null;
                if (result[i] < 0) result[i] = 0;
            }
            return result;
        }
    }
}
