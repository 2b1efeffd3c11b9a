using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using bigpimpin.NPC;
using bigpimpin.World;
using ScheduleOne.DevUtilities;
using ScheduleOne.Economy;
using ScheduleOne.ItemFramework;
using ScheduleOne.Product;
using ScheduleOne.Quests;
using ScheduleOne.UI;
using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class DatesTests
    {
        private readonly ModHost _host;

        public DatesTests(ModHost host) { _host = host; }

        // A player's save after the intro with Street recruited, listed and stocked, loaded in a new game (08:00).
        private string LoadSave(Action<BrothelSaveData> edit = null) => _host.LoadSave(ModHost.StreetListed("Street"), edit, "wait 1");

        private static readonly Regex Accepted = new(@"contract (?<who>[^:]+): Street Date \$(?<price>\d+) window 1200-1800 Active awaiting delivery escort Shay Shay");

        // A date offered at load: accepted for the afternoon; the clock is set to just before its window, then the date runs.
        private string RunDate(out string price)
        {
            Match m = Accepted.Match(_host.Run("contracts"));
            Assert.True(m.Success, "no Street date accepted");
            price = m.Groups["price"].Value;
            return _host.Run("time 1155", "wait 200", "contracts", "inventory bp_escort_midnight_street", "inventory deaddrop", "cash", "bank");
        }

        // A customer asks for a Street date the way the game offers an order for a listed product.
        private static Customer OfferStreetDate()
        {
            Customer customer = Customer.UnlockedCustomers.First(c => c.CurrentContract == null && c.NPC.ID is "kyle_cooley" or "jessi_waters");
            var products = new ProductList();
            products.entries.Add(new ProductList.Entry("bp_escort_street", EQuality.Standard, 1));
            customer.OfferContract(new ContractInfo(300, products, BrothelDeliveryLocations.GetGuid("MidnightSuites"), new QuestWindowConfig(), true, 600, 0, false));
            return customer;
        }

        private static Dictionary<string, long> SoldSecondsAgo(int seconds) => new()
        {
            { ShowroomEscorts.Get("MidnightSuites", EscortTier.Street).Id, DateTime.UtcNow.AddSeconds(-seconds).Ticks },
        };

        [Fact]
        public void AStreetDateRunsFromOfferToThePayInTheEscortsStash()
        {
            LoadSave();
            string run = _host.Run("wait 400", "contracts", "inventory bp_escort_midnight_street", "cash");
            Match m = Regex.Match(run, @"contract (?<who>[^:]+): Street Date \$(?<price>\d+) window 1200-1800 Completed escort -");
            Assert.True(m.Success, run);
            string price = m.Groups["price"].Value;
            Assert.Contains($"inventory Shay Shay: cash ${price}", run);
            Assert.Contains($"Shay Shay: Daddy, just turned a trick — ${price} in my pocket.", run);
            Assert.Contains("cash 0", run);
            Assert.Equal(1, PimpProgressionManager.Points);

            // The sale starts her cooldown: no second Street date comes while it runs.
            string later = _host.Run("wait 400", "contracts");
            Assert.Single(Regex.Matches(later, "^contract ", RegexOptions.Multiline));
            Assert.False(EscortCooldownManager.CanSellNow(ShowroomEscorts.Get("MidnightSuites", EscortTier.Street)));
        }

        [Fact]
        public void ThePayGoesToTheBankCashOrDeadDropAsTheSettingsSay()
        {
            var cases = new[] { ("Payout_BankBalance", "bank +{0} 'Big Pimp - daily take'"), ("Payout_Immediate", "cash +{0} -> {0}"), ("Payout_DeadDrop", "inventory Alleyway behind Top Tattoo: cash ${0}") };
            using var collect = _host.Prefs(["pref BigPimpin_Payout Payout_CollectAtDealer false"], ["pref BigPimpin_Payout Payout_CollectAtDealer true"]);
            foreach (var (key, expected) in cases)
            {
                using var payout = _host.Prefs([$"pref BigPimpin_Payout {key} true"], [$"pref BigPimpin_Payout {key} false"]);
                LoadSave();
                string run = RunDate(out string price);
                Assert.Contains(string.Format(expected, price), run);
                Assert.Contains("inventory Shay Shay: empty", run);
            }
        }

        [Fact]
        public void HandingTheDateOverYourselfPaysOnlyTheStash()
        {
            LoadSave();
            Customer customer = Customer.UnlockedCustomers.First(c => c.CurrentContract != null);
            float price = customer.CurrentContract.Payment;
            string run = _host.Run($"handover {customer.NPC.ID}", "wait 30", "contracts", "inventory bp_escort_midnight_street", "cash");
            Assert.Contains($"Street Date ${price:0} window 1200-1800 Completed", run);
            Assert.Contains($"inventory Shay Shay: cash ${price:0}", run);
            Assert.Contains("cash 0", run);
        }

        [Fact]
        public void TheOfferGateRefusesALockedTierAnEmptyStashAndACooldown()
        {
            var refusals = new Action<BrothelSaveData>[]
            {
                d => d.UnlockedEscortDealers.Clear(),
                d => d.EscortStocks[0].Stock = 0,
                d => d.EscortCooldowns = SoldSecondsAgo(30),
            };
            foreach (var refuse in refusals)
            {
                LoadSave(refuse);
                Customer customer = OfferStreetDate();
                Assert.Null(customer.CurrentContract);
                Assert.DoesNotContain("contract ", _host.Run("wait 60", "contracts"));
            }

            // Once the cooldown has run out the same offer is taken.
            LoadSave(d => d.EscortCooldowns = SoldSecondsAgo(61));
            Assert.NotNull(OfferStreetDate().CurrentContract);
        }

        [Fact]
        public void AnOfferRefusedWhileSheSleepsDoesNotKeepTheTierBusy()
        {
            using var prefs = _host.Prefs(["pref BigPimpin_Escorts Escort_Sleep_Enabled true", "pref BigPimpin_Escorts Escort_Sleep_From_Hour 7",
                "pref BigPimpin_Escorts Escort_Sleep_Until_Hour 14"], ["pref BigPimpin_Escorts Escort_Sleep_Enabled false"]);
            // 08:00: Street sleeps until 14:00, so the offer made at load is refused.
            LoadSave();
            Assert.DoesNotContain("contract ", _host.Run("contracts"));
            string awake = _host.Run("time 1400", "wait 60", "contracts");
            Assert.Matches(@"contract [^:]+: Street Date \$\d+ window 1800-2400 Active awaiting delivery escort Shay Shay", awake);
        }

        [Fact]
        public void AnAcceptedDateIsOfferedAgainAfterALoad()
        {
            LoadSave();
            Match m = Accepted.Match(_host.Run("wait 5", "contracts"));
            Assert.True(m.Success);
            string reloaded = _host.Run("save", "load", "wait 10", "contracts");
            Assert.Contains($"contract {m.Groups["who"].Value}: Street Date ${m.Groups["price"].Value} window 1200-1800 Active awaiting delivery", reloaded);
        }

        [Fact]
        public void AnExecutiveDateOfferedAgainAfterALoadMeetsTheClientWhereHeIsNow()
        {
            // Only the Executive escort is listed and in stock, so her date goes to her preferred client, the cop.
            BrothelSaveData data = ModHost.AfterIntro("Street", "Madam", "Executive", "Presidential");
            data.ListedProducts["bp_escort_exec"] = true;
            data.EscortStocks.Add(new EscortStockEntry { LocationId = "MidnightSuites", Tier = (int)EscortTier.Executive, Stock = 5f });
            Assert.Contains("contract Chris Sullivan: Executive Date", _host.LoadSave(data, "wait 5", "contracts"));

            // After the load he stands somewhere else when the date is offered again.
            _host.Run("save", "load");
            var chris = ScheduleOne.NPCs.NPCManager.GetNPC("chris_sullivan").GetComponent<Customer>();
            chris.transform.position = new UnityEngine.Vector3(40f, 0f, 30f);
            Assert.Contains("contract Chris Sullivan: Executive Date", _host.Run("wait 10", "contracts"));
            UnityEngine.Vector3 meeting = chris.CurrentContract.DeliveryLocation.CustomerStandPoint.position;
            Assert.True(UnityEngine.Vector3.Distance(meeting, chris.transform.position) < 3f, $"the date is set at {meeting}");
        }

        [Fact]
        public void DatePointsClimbTheRanksWithBannersAndBigPimpLeaves()
        {
            // 38 points and an escort punched 10 times: her date is worth 2 points, reaching Hustla.
            LoadSave(d => { d.PimpPoints = 38; d.PimpMaxAnnouncedLevel = 0; d.EscortStocks[0].PunchCountTotal = 10; });
            RunDate(out _);
            Assert.Equal(40, PimpProgressionManager.Points);
            var banners = Singleton<NotificationsManager>.Instance.Notifications;
            Assert.Contains(banners, n => n.Title == "HUSTLAAAAA" && n.Subtitle == "Pimp rank up — you a Hustla now.");

            // 119 points: the next date makes the player Big Pimp; Uncle Nelson texts and Big Pimp leaves his spot.
            LoadSave(d => { d.PimpPoints = 119; d.PimpMaxAnnouncedLevel = 2; });
            string run = RunDate(out _) + _host.Run("npcs");
            Assert.Contains(Singleton<NotificationsManager>.Instance.Notifications, n => n.Title == "BIG PIMP");
            Assert.Contains("Uncle Nelson: Damn nephew... you really did it.", run);
            Assert.Matches(@"npc big_pimp '[^']+' at \([^)]+\) hidden", run);
        }
    }
}
