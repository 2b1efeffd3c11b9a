/*
 * Lets clients add stock to the host's shared escort store and ask the host to empty a tier's cash
 * bucket, using per-member lobby data as the channel. AddSupplied and RequestCollect only raise
 * cumulative counters and set _dirty. Once per second in multiplayer, Tick has a client write both
 * counter sets as one string through ClientPublish, and has the host read every member's string in
 * HostApply. HostApply compares each counter with that member's baseline, applies only the
 * increase, moves the baseline to the new value and, if anything changed, pushes save data. Reset
 * clears the host baselines and the dirty flag.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Net;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Stash two-way stock sync: CLIENT supplies + collect REQUESTS → HOST
    /// applies via the EscortStockManager/EscortCashBuckets APIs → HOST pushes
    /// its save data.
    ///
    /// The per-member payload is CUMULATIVE (never a delta): a lost/duplicated
    /// poll cannot drop or double-apply anything — the host diffs against the
    /// last applied cumulative value per member and only applies the positive
    /// delta once. (A re-joining member whose host baseline starts at 0 may
    /// re-apply that member's old cumulative stock once; accepted edge case.)
    /// </summary>
    internal static class StashNetSync
    {
        /// <summary>
        /// Holds four supplied totals, a pipe, then four collect totals, e.g. "2,0,1,0|0,1,0,0".
        /// </summary>
        private const string Key = "bigpimpin.stash";
        private const float Interval = 1f;

        /// <summary>
        /// Slots are indexed by (int)EscortTier, so only tier values 0 to 3 are counted.
        /// </summary>
        private const int TierCount = 4;     // Street..Presidential

        // Client: cumulative supply / collect-request counts per tier.
        private static readonly int[] _suppliedCum = new int[TierCount];
        /// <summary>
        /// One count per collect click. The host treats any increase as a single trigger, so
        /// several clicks between host passes still cause one Collect call.
        /// </summary>
        private static readonly int[] _collectCum = new int[TierCount];
        private static float _timer;
        /// <summary>
        /// Set by any counter change and cleared only after a successful publish.
        /// </summary>
        private static bool _dirty;

        // Host: per-member cumulative baselines (memberKey → [Street,Madam,Executive,Presidential]).
        private static readonly Dictionary<string, int[]> _seenSupplied = new Dictionary<string, int[]>();
        private static readonly Dictionary<string, int[]> _seenCollect = new Dictionary<string, int[]>();

        public static void Reset()
        {
            _timer = 0f;
            // Client cumulative counts are kept: zeroing them would make the host read the next
            // payload as a restart and drop what it carries.
            _dirty = false;
            _seenSupplied.Clear();
            _seenCollect.Clear();
        }

        /// <summary>Client: a baggie of this tier was just supplied (cumulative counter only; published on next tick).</summary>
        public static void AddSupplied(EscortTier tier, int n)
        {
            // Zero or negative amounts are ignored, so the counter never decreases.
            if (n <= 0) return;
            // Out-of-range tier values are rejected before indexing.
            int i = (int)tier;
            if (i < 0 || i >= TierCount) return;
            _suppliedCum[i] += n;
            _dirty = true;
            BPLog.Debug($"[bigpimpin][stash-net] client supplied +{n} baggie(s) tier={tier} (cum={_suppliedCum[i]})");
        }

        /// <summary>Client: player clicked collect on this tier's indicator — ask the host to pull the bucket.</summary>
        public static void RequestCollect(EscortTier tier)
        {
            int i = (int)tier;
            if (i < 0 || i >= TierCount) return;
            _collectCum[i]++;
            _dirty = true;
            BPLog.Debug($"[bigpimpin][stash-net] client collect request tier={tier} (cum={_collectCum[i]})");
        }

        public static void Tick(float dt)
        {
            try
            {
                // The countdown is paused outside multiplayer, so it resumes from its previous
                // value once a session starts.
                if (!ModNet.IsMultiplayer) return;
                _timer -= dt;
                if (_timer > 0f) return;
                _timer = Interval;

                // Host keeps applying for the whole MP session (remote clients can join
                // mid-session; a departed member's untouched cumulative = delta 0).
                if (ModNet.IsHost) HostApply();
                else ClientPublish();
            }
            catch (Exception ex) { BPLog.DebugWarn($"[bigpimpin][stash-net] Tick ex: {ex.Message}"); }
        }

        private static void ClientPublish()
        {
            // With no local change since the last successful write, nothing is sent.
            if (!_dirty) return;   // content-change skip: identical cumulative payload = zero Steam work.
            string payload = $"{_suppliedCum[0]},{_suppliedCum[1]},{_suppliedCum[2]},{_suppliedCum[3]}|{_collectCum[0]},{_collectCum[1]},{_collectCum[2]},{_collectCum[3]}";
            if (SteamNetSync.SetMyMemberData(Key, payload)) _dirty = false;  // dirty stays set on failure → retried next tick
        }

        private static void HostApply()
        {
            List<KeyValuePair<string, string>> all = SteamNetSync.GetAllMemberData(Key);
            // No data means no baseline changes this pass.
            if (all == null || all.Count == 0) return;

            bool anyApplied = false;
            for (int m = 0; m < all.Count; m++)
            {
                string member = all[m].Key;
                // A rejected value leaves this member's baselines untouched.
                if (!TryParse(all[m].Value, out int[] supplied, out int[] collect)) continue;  // corrupt/missing → skip, keep last-known
                int[] seenS = GetBaseline(_seenSupplied, member);
                int[] seenC = GetBaseline(_seenCollect, member);

                for (int i = 0; i < TierCount; i++)
                {
                    EscortTier t = (EscortTier)i;

                    int sDelta = supplied[i] - seenS[i];
                    // A decrease means the client restarted its count from zero: all of it is new.
                    if (sDelta < 0) sDelta = supplied[i];
                    if (sDelta > 0)
                    {
                        try
                        {
                            // Client stock lands in the shared escort-dealer store.
                            EscortStockManager.AddBaggies("MidnightSuites", t, sDelta);
                            BPLog.Trace("stock", $"client-supplied coke applied: +{sDelta} baggie(s) -> {t} stock (member {member})");
                            // A client supply completes the first-handover step.
                            try { BigPimpinIntro.CompleteFirstHandoverStep(); } catch { }
                            anyApplied = true;
                        }
                        catch (Exception ex) { BPLog.DebugWarn($"[bigpimpin][stash-net] AddBaggies ex: {ex.Message}"); }
                    }
                    // Any change (including a decrease after a client restart) becomes
                    // the new baseline.
                    seenS[i] = supplied[i];

                    int cDelta = collect[i] - seenC[i];
                    if (cDelta < 0) cDelta = collect[i];
                    if (cDelta > 0)
                    {
                        try
                        {
                            // A request against an inactive or empty bucket is still consumed,
                            // because the baseline below advances regardless of the outcome.
                            if (EscortCashBuckets.IsActiveFor(t) && EscortCashBuckets.GetPending(t) > 0)
                            {
                                int got = EscortCashBuckets.Collect(t);
                                if (got > 0)
                                {
                                    BPLog.Debug($"[bigpimpin][stash-net] client collect applied: ${got} from {t} (member {member})");
                                    anyApplied = true;
                                }
                            }
                        }
                        catch (Exception ex) { BPLog.DebugWarn($"[bigpimpin][stash-net] Collect ex: {ex.Message}"); }
                    }
                    // Moves even when Collect threw or paid nothing.
                    seenC[i] = collect[i];
                }
            }

            // Push the save data only when something actually moved.
            if (anyApplied)
            {
                // One push per pass covers every member and tier that changed.
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
        }

        private static int[] GetBaseline(Dictionary<string, int[]> store, string member)
        {
            // The new array is stored before it is returned, so HostApply's writes into it persist
            // as the member's baseline.
            if (!store.TryGetValue(member, out int[] b))
            {
                b = new int[TierCount];   // fresh baseline = 0 → first tick applies the full cumulative value
                store[member] = b;
            }
            return b;
        }

        private static bool TryParse(string payload, out int[] supplied, out int[] collect)
        {
            supplied = new int[TierCount];
            collect = new int[TierCount];
            try
            {
                if (string.IsNullOrEmpty(payload)) return false;
                string[] halves = payload.Split('|');
                // Exactly one pipe and exactly four fields per half are required; anything else
                // rejects the payload.
                if (halves.Length != 2) return false;
                string[] s = halves[0].Split(',');
                string[] c = halves[1].Split(',');
                if (s.Length != TierCount || c.Length != TierCount) return false;
                for (int i = 0; i < TierCount; i++)
                {
                    // Negative numbers are not rejected here, unlike in the punch parser.
                    if (!int.TryParse(s[i], out supplied[i])) return false;
                    if (!int.TryParse(c[i], out collect[i])) return false;
                }
                return true;
            }
            catch { return false; }
        }
    }
}
