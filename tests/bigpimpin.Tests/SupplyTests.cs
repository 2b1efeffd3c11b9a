/*
 * Drives the escorts' coke supply on the shared host, each test first loading a save with chosen
 * tiers recruited. Baggies reach the tiers from the dead drop once it is closed, or from an
 * escort's own stash, and are split among the tiers whose quality floor they meet. Stock then runs
 * down, dry days bring texts and finally a departure, and punches raise motivation until she
 * leaves or becomes a Supa Hoe. Cash held for an escort is collected when she is talked to.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using bigpimpin.NPC;
using ScheduleOne.Effects;
using ScheduleOne.NPCs;
using ScheduleOne.Product;
using UnityEngine;
using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class SupplyTests
    {
        private const string Loc = "MidnightSuites";
        private readonly ModHost _host;

        public SupplyTests(ModHost host) { _host = host; }

        // A player's save after the intro with the given tiers recruited, loaded in a new game.
        private string LoadSave(string[] tiers, Action<BrothelSaveData> edit = null) => _host.LoadSave(ModHost.AfterIntro(tiers), edit, "wait 3");

        /// <summary>
        /// Builds a save stock entry at Loc with the tier stored as its int; punches is the
        /// lifetime total and inARow the current run of consecutive punches.
        /// </summary>
        private static EscortStockEntry Entry(EscortTier tier, float stock, int punches = 0, int inARow = 0) => new EscortStockEntry
        {
            LocationId = Loc, Tier = (int)tier, Stock = stock, PunchCountTotal = punches, ConsecutivePunches = inARow,
        };

        [Fact]
        public void DropStashDryDaysPunchesAndResetAsThePlayerPlaysThem()
        {
            LoadSave(new[] { "Street", "Madam" }, d => d.PimpPoints = 50);

            // The drop is drained only once the player has closed it.
            Assert.DoesNotContain("Got the drop", _host.Run("put cocaine 3 Trash into deaddrop", "put cocaine 2 Premium into deaddrop", "wait 3"));
            // Closing the drop is what drains it: 3 Trash go to Street, 2 Premium to Madam, and
            // the alley drop is left empty.
            string drop = _host.Run("close", "wait 3", "inventory deaddrop", "stock");
            Assert.Contains("Big Pimp: Got the drop. 5 coke baggies added to the Midnight Suites showroom supply (3x Street, 2x Madam).", drop);
            Assert.Equal(1, drop.Split("Big Pimp: Got the drop").Length - 1);
            Assert.Contains("inventory Alleyway behind Top Tattoo: empty", drop);
            Assert.Contains("stock Street: 3 baggies", drop);
            Assert.Contains("stock Madam: 2 baggies", drop);

            // Two Poor baggies put into Street's own stash join her stock, 3 + 2 = 5, and her
            // stash reads empty when she is talked to.
            string stash = _host.Run("put cocaine 2 Poor into street", "wait 3", "close", "talk street", "close", "stock");
            Assert.Contains("storage open: Shay Shay - Stash: empty", stash);
            Assert.Contains("stock Street: 5 baggies", stash);

            // Madam's two baggies run out within these four days, so she complains here and leaves
            // on the fifth.
            string days = _host.Run("day", "day", "day", "day");
            Assert.DoesNotContain("going back to Big Pimp", days);
            Assert.Contains("Amber Sinclair: Daddy I had to turn down clients last night", days);
            Assert.Contains("Amber Sinclair: I can’t keep doing this.", days);
            string leave = _host.Run("day", "stock");
            Assert.Contains("Amber Sinclair: This is ridiculous. I’m not risking my reputation for free. I’m going back to Big Pimp.", leave);
            Assert.Contains("Big Pimp: Your Madam cooled off and she's willing to come back. $3,000 to re-hire", leave);
            Assert.Contains("stock Madam: 0 baggies, punches 0 (0 in a row), motivation 0, left", leave);
            Assert.False(EscortDealerUnlocks.IsUnlocked(EscortTier.Madam));
            Assert.DoesNotContain("Shay Shay: ", leave);

            // Four punches in a row drive Street out too, her health unchanged at 100.
            string punched = _host.Run("punch street 4", "stock");
            Assert.Contains("Shay Shay: Fuck you, I’m out. I’m goin’ back to Big Pimp.", punched);
            Assert.Contains("punched Shay Shay 4x: health 100", punched);
            Assert.Contains("stock Street: 0 baggies, punches 0 (0 in a row), motivation 0, left", punched);
            Assert.False(EscortDealerUnlocks.IsUnlocked(EscortTier.Street));

            // The preference acts as a one-shot trigger: it brings the 50 points set on loading
            // down to zero and is turned back off afterwards.
            string reset = _host.Run("pref BigPimpin Reset_All_Hookers true", "wait 1");
            Assert.Contains("Big Pimp: Aight, clean slate. All the hoes reset", reset);
            Assert.Equal(0, PimpProgressionManager.Points);
            Assert.False(ModConfig.ResetAllHookersRequested);
        }

        [Fact]
        public void BaggiesGoToTiersWhoseQualityFloorTheyMeetSplitByNeed()
        {
            LoadSave(new[] { "Street", "Madam", "Executive", "Presidential" });
            string all = _host.Run("put cocaine 2 Trash into deaddrop", "put cocaine 2 Standard into deaddrop",
                "put cocaine 2 Premium into deaddrop", "put cocaine 4 Heavenly into deaddrop", "close", "wait 3");
            // Each stack goes one baggie at a time to the qualifying tier with the least stock, the higher tier on a tie.
            Assert.Contains("10 coke baggies added to the Midnight Suites showroom supply (2x Street, 2x Madam, 3x Executive, 3x Presidential).", all);

            // Street locked: trash stays in the drop. Presidential on the mixed setting takes only mixed Heavenly coke with an effect.
            LoadSave(new[] { "Madam", "Executive", "Presidential" });
            // The mix is typed as cocaine, shares its packaging so it can be baggied, and carries
            // one Effect so it counts as mixed; registering it lets the put command find it as
            // cokemix.
            var coke = (ProductDefinition)ScheduleOne.Registry.GetItem("cocaine");
            var mix = ScriptableObject.CreateInstance<ProductDefinition>();
            mix.ID = "cokemix";
            mix.Name = "Coke Mix";
            mix.DrugTypes.Add(new DrugTypeContainer { DrugType = EDrugType.Cocaine });
            mix.Properties.Add(ScriptableObject.CreateInstance<Effect>());
            mix.ValidPackaging = coke.ValidPackaging;
            ScheduleOne.Registry.Instance.AddToRegistry(mix);
            using var prefs = _host.Prefs(["pref BigPimpin_Escorts Presidential_Requires_MixedHeavenly true"],
                ["pref BigPimpin_Escorts Presidential_Requires_MixedHeavenly false"]);
            string mixed = _host.Run("put cocaine 1 Trash into deaddrop", "put cocaine 2 Heavenly into deaddrop",
                "put cokemix 2 Heavenly into deaddrop", "put cokemix 1 Premium into deaddrop", "close", "wait 3", "inventory deaddrop");
            // Counting back: Presidential's two can only be the mixed Heavenly pair, so the plain
            // Heavenly pair went to Madam and Executive and the Premium mix stayed in the drop
            // beside the Trash.
            Assert.Contains("4 coke baggies added to the Midnight Suites showroom supply (1x Madam, 1x Executive, 2x Presidential).", mixed);
            Assert.Contains("inventory Alleyway behind Top Tattoo: 1x Cocaine, 1x Coke Mix", mixed);
        }

        [Fact]
        public void OneBaggieADayThenLowTextRemindersAndLeavingUnlessResupplied()
        {
            LoadSave(new[] { "Street" });
            // Stock is fractional: after 22:00 the one baggie is used up gradually, so the second
            // reading falls between 0.4 and 0.5 and one of the low-stock texts arrives.
            string low = _host.Run("put cocaine 1 Trash into deaddrop", "close", "wait 3", "time 2200", "wait 1", "stock", "wait 250", "stock");
            Assert.Matches(@"stock Street: 0\.4\d baggies", low);
            Assert.Matches("Shay Shay: (Hey daddy, I’m bout to go on a date|Daddy I need that work)", low);

            // A day's jump takes at most one baggie; dry from that day on, one reminder a day.
            string dry = _host.Run("day", "stock", "day", "day");
            Assert.Contains("stock Street: 0 baggies, punches 0 (0 in a row), motivation 0, empty since day 2 (stage 0)", dry);
            Assert.Contains("Shay Shay: Daddy I couldn’t make shit last night", dry);
            Assert.Contains("Shay Shay: This shit ain’t funny no more.", dry);

            // A resupply ends the cascade: the next dry spell starts over at the first reminder.
            string resupplied = _host.Run("put cocaine 1 Poor into street", "wait 3", "close", "day", "day", "day", "stock");
            Assert.Contains("Shay Shay: Daddy I couldn’t make shit last night", resupplied);
            Assert.DoesNotContain("Fuck this broke ass shit", resupplied);
            Assert.True(EscortDealerUnlocks.IsUnlocked(EscortTier.Street));

            // Two more dry days end with her leaving; with Street gone no tier takes Trash, so
            // both baggies stay and no drop message is sent.
            string gone = _host.Run("day", "day", "put cocaine 2 Trash into deaddrop", "close", "wait 3", "inventory deaddrop");
            Assert.Contains("Shay Shay: Fuck this broke ass shit. I’m done. I’m going back to Big Pimp.", gone);
            Assert.Contains("Big Pimp: That Street hoe's back at my spot", gone);
            Assert.False(EscortDealerUnlocks.IsUnlocked(EscortTier.Street));
            Assert.False(EscortStockManager.IsAvailable(Loc, EscortTier.Street));
            Assert.DoesNotContain("Got the drop", gone);
            Assert.Contains("inventory Alleyway behind Top Tattoo: 2x Cocaine", gone);
        }

        [Fact]
        public void PunchesRaiseMotivationPunchAwayOrMakeASupaHoeAndResetClearsThem()
        {
            // Street starts one punch short of thirty, three in a row, with no stock; Madam has
            // one baggie.
            LoadSave(new[] { "Street", "Madam" }, d => d.EscortStocks = new List<EscortStockEntry>
            {
                Entry(EscortTier.Street, 0f, punches: 29, inARow: 3), Entry(EscortTier.Madam, 1f),
            });

            // Escorts take no damage and call no police; a civilian does both.
            string three = _host.Run("punch madam 3", "punch kyle");
            Assert.Contains("Amber Sinclair: Hit me one more time, sugar", three);
            Assert.Matches("Big Pimp: .*Amber Sinclair", three);
            Assert.Contains("punched Amber Sinclair 3x: health 100", three);
            Assert.Contains("punched Kyle Cooley 1x: health 80", three);
            // The escort keeps full health and calls no police, while the civilian loses 20 health
            // and starts a police call.
            Assert.False(NPCManager.GetNPC("bp_escort_midnight_madam").Behaviour.CallPoliceBehaviour.Active);
            Assert.True(NPCManager.GetNPC("kyle_cooley").Behaviour.CallPoliceBehaviour.Active);
            var madam = EscortStockManager.Peek(Loc, EscortTier.Madam);
            Assert.Equal((3, 1), (madam.ConsecutivePunches, madam.MotivationLevel));
            // A hit that is no punch does not count.
            NPCManager.GetNPC("bp_escort_midnight_madam").Health.TakeDamage(20f);
            Assert.Equal(3, madam.PunchCountTotal);
            Assert.Contains("Amber Sinclair: We’re done here. I’m going back to Big Pimp.", _host.Run("punch madam"));
            Assert.True(madam.LeftPermanently);

            // The thirtieth punch makes a Supa Hoe even as the fourth in a row; she needs no coke and only counts punches.
            string supa = _host.Run("punch street", "day", "day", "day", "punch street 4");
            Assert.Contains("notification: SUPA HOE UNLOCKED - Shay Shay is a Supa Hoe now", supa);
            Assert.Contains("Shay Shay: I’m a SUPA HOE now daddy!", supa);
            Assert.DoesNotContain("Shay Shay: Daddy I couldn’t", supa);
            var street = EscortStockManager.Peek(Loc, EscortTier.Street);
            Assert.Equal((true, false, 34), (street.SupaHoe, street.LeftPermanently, street.PunchCountTotal));
            Assert.True(EscortStockManager.IsAvailable(Loc, EscortTier.Street));
            // A Supa Hoe stays available and earns a pimp point multiplier of 3.
            Assert.Equal(3, EscortStockManager.GetPimpPointMultiplier(Loc, EscortTier.Street));

            // Reset clears her Supa Hoe status and punches, but Madam, gone for good, stays gone.
            _host.Run("pref BigPimpin Reset_All_Hookers true", "wait 1");
            Assert.Equal((false, 0), (street.SupaHoe, street.PunchCountTotal));
            Assert.True(madam.LeftPermanently);
        }

        [Fact]
        public void TalkingToAnEscortWithCashWaitingCollectsItBeforeOpeningHerStash()
        {
            LoadSave(new[] { "Street" }, d => d.EscortCashBuckets = new List<EscortCashBucketEntry> { new EscortCashBucketEntry(EscortTier.Street, 500, false) });
            // Zeroing cash first makes the 500 read afterwards wholly her bucket; the first talk
            // collects it without opening storage, the second opens her stash.
            string first = _host.Run("cash 0", "talk street", "cash");
            Assert.Contains("no storage open", first);
            Assert.Contains("cash 500", first);
            Assert.Contains("storage open: Shay Shay - Stash: empty", _host.Run("talk street", "close"));
        }
    }
}
