/*
 * Bundles the addon's per-world state into one serializable object: escorts, brothels, product
 * listing and prices, intro and phone-call latches, stock, cooldowns, inventories, blackmail,
 * dealer unlocks, payouts, cash buckets, active contracts and pimp progression.
 * CreateFromCurrentState pulls a snapshot from each static manager, and LoadIntoCurrentState
 * pushes a saved instance back into them. ResetAllToNewGame clears those managers for a fresh
 * world. The constructor gives every collection an empty instance and sets both IntroDialogStage
 * and PimpMaxAnnouncedLevel to -1.
 */
using System.Collections.Generic;
using bigpimpin.Helper;
using bigpimpin.Products;
using bigpimpin.NPC;
using bigpimpin.Clients;

namespace bigpimpin.Brothel
{
    [System.Serializable]
    public class BrothelSaveData
    {
        public List<EscortInstance> Escorts;
        public List<BrothelLocation> Brothels;
        public Dictionary<string, bool> ListedProducts;
        // productID -> player-chosen per-product sale price; per-world so NG doesn't leak
        public Dictionary<string, int> ProductPrices;
        public bool IntroCompleted;
        // False = awaiting the first hand-off step.
        public bool FirstHandoverDone;
        // Latch: the intro overlay shows only once.
        public bool IntroOverlayShown;
        // One-shot Meet Pimp sound latch; default false on a new save.
        public bool MeetPimpSoundPlayed;
        /// <summary>
        /// Stored as the int of BigPimpinIntro.Stage; -1 means no stage was recorded and is checked
        /// again at the end of loading.
        /// </summary>
        public int IntroDialogStage;
        public bool NelsonCallQueued;

        public bool NelsonCallCompleted;

        // Latch for the Uncle Nelson meeting SMS.
        public bool NelsonMeetingSmsSent;

        // Per-escort product stock
        public List<EscortStockEntry> EscortStocks;

        // Per-escort product inventory
        public List<EscortInventorySaveEntry> EscortInventories;

        // Per-escort cooldowns
        public Dictionary<string, long> EscortCooldowns;

        public List<BlackmailSaveEntry> BlackmailStates;

        // NPC ids of unlocked escort dealers; applied via EscortDealerUnlocks.LoadFromSave.
        public List<string> UnlockedEscortDealers;

        // Pending daily payout
        public int PendingDailyPayout;

        public List<EscortCashBucketEntry> EscortCashBuckets;

        // Escort contracts still in progress
        public List<EscortContractSaveEntry> ActiveEscortContracts;

        // Pimp progression — points total, last-announced promotion level, and departure latch.
        public int PimpPoints;
        public int PimpMaxAnnouncedLevel;
        public bool BigPimpDeparted;

        // Pimp dates per tier
        public List<int> PimpDatesByTier;

        public BrothelSaveData()
        {
            Escorts = new List<EscortInstance>();
            Brothels = new List<BrothelLocation>();
            ListedProducts = new Dictionary<string, bool>();
            ProductPrices = new Dictionary<string, int>();
            IntroCompleted = false;
            FirstHandoverDone = false;
            IntroOverlayShown = false;
            MeetPimpSoundPlayed = false;
            IntroDialogStage = -1;
            NelsonCallQueued = false;
            NelsonCallCompleted = false;
            NelsonMeetingSmsSent = false;
            EscortStocks = new List<EscortStockEntry>();
            EscortCooldowns = new Dictionary<string, long>();
            EscortInventories = new List<EscortInventorySaveEntry>();
            BlackmailStates = new List<BlackmailSaveEntry>();
            UnlockedEscortDealers = new List<string>();
            PendingDailyPayout = 0;
            this.EscortCashBuckets = new List<EscortCashBucketEntry>();
            ActiveEscortContracts = new List<EscortContractSaveEntry>();
            // Pimp progression starts at zero on a new save.
            PimpPoints = 0;
            PimpMaxAnnouncedLevel = -1;
            BigPimpDeparted = false;
            PimpDatesByTier = new List<int>();
        }

        public static BrothelSaveData CreateFromCurrentState()
        {
            BrothelSaveData data = new BrothelSaveData();
            // Each manager hands back its own save form, replacing the empty collections set by
            // the constructor.
            data.Escorts = EscortManager.GetAllForSave();
            data.Brothels = BrothelManager.GetAllForSave();
            data.ListedProducts = Products.EscortProductRegistry.GetListedStateForSave();
            data.ProductPrices = Products.EscortProductRegistry.GetPricesForSave();
            data.IntroCompleted = BigPimpinIntro.IntroCompleted;
            data.FirstHandoverDone = BigPimpinIntro.FirstHandoverDone;
            data.IntroOverlayShown = BigPimpinIntro.IntroOverlayShown;
            data.MeetPimpSoundPlayed = Helper.MeetPimpAudioController.Played;
            data.IntroDialogStage = (int)BigPimpinIntro.CurrentStage;

            data.NelsonCallQueued = PayphoneQuestStartController.NelsonCallQueued;
            data.NelsonCallCompleted = PayphoneQuestStartController.NelsonCallCompleted;
            data.NelsonMeetingSmsSent = PayphoneQuestStartController.MeetingSmsSent;
            data.EscortStocks = EscortStockManager.SnapshotForSave();
            data.EscortCooldowns = EscortCooldownManager.SnapshotForSave();
            data.BlackmailStates = BlackmailManager.SnapshotForSave();
            data.UnlockedEscortDealers = EscortDealerUnlocks.GetUnlockedForSave();
            data.PendingDailyPayout = DailyPayoutManager.GetPendingForSave();
            data.EscortCashBuckets = bigpimpin.Brothel.EscortCashBuckets.SnapshotForSave();
            data.ActiveEscortContracts = EscortContractService.SnapshotActiveContractsForSave();
            data.EscortInventories = EscortInventoryManager.SnapshotForSave();
            // Pimp progression — snapshot for save persistence
            try
            {
                // Progression is read inside a try; if SnapshotForSave throws, the save keeps the
                // constructor's 0, -1, false and empty list instead of failing.
                int pts; int maxAnnouncedLevel; bool departed;
                List<int> dates;
                PimpProgressionManager.SnapshotForSave(out pts, out maxAnnouncedLevel, out departed, out dates);
                data.PimpPoints = pts;
                data.PimpMaxAnnouncedLevel = maxAnnouncedLevel;
                data.BigPimpDeparted = departed;
                data.PimpDatesByTier = dates;
            }
            catch { }
            return data;
        }

        public static void LoadIntoCurrentState(BrothelSaveData data)
        {
            if (data == null)
                return;

            // ResetQuestInstanceFlag runs before any latch is restored, and its failure is ignored
            // so loading continues.
            try { BigPimpinIntro.ResetQuestInstanceFlag(); } catch { }
            // Apply intro latches.
            BigPimpinIntro.IntroCompleted = data.IntroCompleted;
            BigPimpinIntro.FirstHandoverDone = data.FirstHandoverDone;
            BigPimpinIntro.IntroOverlayShown = data.IntroOverlayShown;
            Helper.MeetPimpAudioController.Played = data.MeetPimpSoundPlayed;
            // The saved number is applied only if it names a defined Stage, so a number with no
            // matching Stage leaves the current stage as it is.
            if (System.Enum.IsDefined(typeof(BigPimpinIntro.Stage), data.IntroDialogStage))
            {
                BigPimpinIntro.CurrentStage =
                    (BigPimpinIntro.Stage)data.IntroDialogStage;
            }
            // If intro was already complete, sync the stage to match.
            if (data.IntroCompleted)
            {
                // A completed intro overrides any saved stage, and the first hand-off step is
                // completed again so the intro state agrees with it.
                BigPimpinIntro.CurrentStage = BigPimpinIntro.Stage.Completed;
                try { BigPimpinIntro.CompleteFirstHandoverStep(); } catch { }
            }
            PayphoneQuestStartController.LoadFromSave(
                data.NelsonCallQueued,
                data.NelsonCallCompleted,
                data.NelsonMeetingSmsSent);

            // ReapplyVisibility below runs only after listing, prices, stock, cooldowns, blackmail
            // and dealer unlocks have all been restored.
            Products.EscortProductRegistry.LoadListedState(data.ListedProducts);
            Products.EscortProductRegistry.LoadPricesState(data.ProductPrices);
            EscortStockManager.LoadFromSave(data.EscortStocks);
            EscortCooldownManager.LoadFromSave(data.EscortCooldowns);
            BlackmailManager.LoadFromSave(data.BlackmailStates);
            EscortDealerUnlocks.LoadFromSave(data.UnlockedEscortDealers);
            try { Products.EscortProductRegistry.ReapplyVisibility(); } catch { }
            DailyPayoutManager.LoadFromSave(data.PendingDailyPayout);
            bigpimpin.Brothel.EscortCashBuckets.LoadFromSave(data.EscortCashBuckets);
            EscortContractService.RestoreActiveContractsFromSave(data.ActiveEscortContracts);
            EscortInventoryManager.LoadFromSave(data.EscortInventories);
            // Pimp progression — restore points, last-announced level, departure latch.
            PimpProgressionManager.LoadFromSave(
                data.PimpPoints, data.PimpMaxAnnouncedLevel, data.BigPimpDeparted, data.IntroCompleted);
            // Progression receives IntroCompleted alongside its own saved values, and its per-tier
            // dates load separately after it.
            PimpProgressionManager.LoadDatesFromSave(data.PimpDatesByTier);
            // Escorts are restored before brothels, so the escort ids in the brothel lists can
            // resolve once BrothelManager.SyncAfterLoad runs.
            EscortManager.LoadFromSave(data.Escorts);
            BrothelManager.LoadFromSave(data.Brothels);

            // If the addon is upgrading from an older save format (no intro
            // stage recorded), enforce hand-off completion latch. Pre-hand-off
            // saves are treated as already-handed-off.
            if (data.IntroDialogStage == -1 &&
                data.IntroCompleted &&
                !data.FirstHandoverDone)
            {
                // A save with no recorded stage (-1) that finished the intro but lacks the
                // hand-off flag gets the flag set, so it never sits before the hand-off step. The
                // stage and step completion repeat what the IntroCompleted branch above already
                // did.
                BigPimpinIntro.FirstHandoverDone = true;
                BigPimpinIntro.CurrentStage = BigPimpinIntro.Stage.Completed;
                try { BigPimpinIntro.CompleteFirstHandoverStep(); } catch { }
            }
        }

        public static void ResetAllToNewGame()
        {
            // Every reset is wrapped on its own so one throwing manager doesn't stop the rest from
            // resetting.
            try { BigPimpinIntro.ResetForNewGame(); } catch { }
            try { EscortDealerUnlocks.ResetForNewSave(); } catch { }
            try { PimpProgressionManager.ResetForNewSave(); } catch { }
            try { PayphoneQuestStartController.ResetForNewSave(); } catch { }
            try { Helper.MeetPimpAudioController.ResetForNewSave(); } catch { }
            try { EscortStockManager.ResetForNewGame(); } catch { }
            try { EscortCooldownManager.ResetForNewGame(); } catch { }
            try { PostDateStatusReporter.ResetForNewGame(); } catch { }
            // Blackmail, inventory and product listing are reset by loading null rather than
            // through a reset method.
            try { BlackmailManager.LoadFromSave(null); } catch { }
            try { DailyPayoutManager.Reset(); } catch { }
            try { bigpimpin.Brothel.EscortCashBuckets.Reset(); } catch { }
            try { EscortContractService.ResetForSceneReload(); } catch { }
            try { EscortInventoryManager.LoadFromSave(null); } catch { }
            try { Products.EscortProductRegistry.LoadListedState(null); } catch { }
            // Visibility is reapplied last, after the listing state has been cleared.
            try { Products.EscortProductRegistry.ReapplyVisibility(); } catch { }
        }
    }

    /// <summary>
    /// One in-progress contract as saved: the customer NPC id, the tier number and the payment.
    /// </summary>
    [System.Serializable]
    public class EscortContractSaveEntry
    {
        public string CustomerNpcId;
        public int Tier;
        public int Payment;
    }
}
