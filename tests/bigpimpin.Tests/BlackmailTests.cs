/*
 * Drives the mod through the shared ModHost to check blackmail leverage: which client a tier's
 * date classifies, when a date unlocks leverage, and what each class does once it is live. Once
 * live, the cop stops bust searches, the mayor stops curfew and checkpoints, a business owner cuts
 * one shop's prices and the priest pays a weekly tithe. Most tests start from LoadSave, a
 * post-intro save with all four tiers hired plus any held leverage. They then read the host's
 * printed output for Big Pimp's messages. Being in the "Mod" xUnit collection, these tests run one
 * after another rather than in parallel.
 */
using System;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using ScheduleOne.Economy;
using ScheduleOne.NPCs;
using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class BlackmailTests
    {
        private readonly ModHost _host;

        public BlackmailTests(ModHost host) { _host = host; }

        // A player's save after the intro with every tier hired, holding the given leverage, loaded in a new game;
        // then the frames Big Pimp's thread needs to register its buttons.
        private string LoadSave(Action<BrothelSaveData> edit, params BlackmailSaveEntry[] leverage)
        {
            BrothelSaveData data = ModHost.AfterIntro("Street", "Madam", "Executive", "Presidential");
            data.BlackmailStates.AddRange(leverage);
            return _host.LoadSave(data, edit, "wait 15");
        }

        /// <summary>
        /// Held means unlocked but not yet live: each test still has to pick "Use leverage" in Big
        /// Pimp's Blackmail reply before it has any effect. BusinessKey names the shop and stays
        /// null for the other classes.
        /// </summary>
        private static BlackmailSaveEntry Held(BlackmailTargetClass cls, string shop = null)
            => new BlackmailSaveEntry { TargetClass = (int)cls, BusinessKey = shop, Unlocked = true };

        /// <summary>
        /// Looks the NPC up by id and returns its Customer component, which is what the
        /// BlackmailManager calls take.
        /// </summary>
        private static Customer Client(string id) => NPCManager.GetNPC(id).GetComponent<Customer>();

        [Fact]
        public void AnExecutiveDateWithTheCopEarnsLeverageThatStopsTheSearch()
        {
            // Only the Executive escort is listed and in stock, so the date goes to her preferred client, the cop.
            LoadSave(d =>
            {
                d.ListedProducts["bp_escort_exec"] = true;
                d.EscortStocks.Add(new EscortStockEntry { LocationId = "MidnightSuites", Tier = (int)EscortTier.Executive, Stock = 5f });
            });
            // Baseline check: before any leverage exists, the cop searches the player.
            Assert.Contains("Officer Green searches you", _host.Run("search"));

            string date = "";
            // Waits in steps of 20, at most 40 times, and stops as soon as the leverage message
            // appears. The output is appended rather than replaced, so the asserts below can see
            // every line printed on the way.
            for (int i = 0; i < 40 && !date.Contains("date gave us leverage"); i++) date += _host.Run("wait 20");
            Assert.Contains("Big Pimp: Yo, that Chris Sullivan (Cop) date gave us leverage. We can press it for no bust searches.", date);
            Assert.Matches("Mercedes Diamond: .*Chris Sullivan", date);

            // Unlocking only puts the cop on the books as held.
            Assert.Contains("Big Pimp: Leverage on the books: Cop (held)", _host.Run("reply big_pimp Blackmail"));
            // Held leverage alone does not stop the search.
            Assert.Contains("Officer Green searches you", _host.Run("wait 11", "search"));
            Assert.Contains("Big Pimp: Done. Cop leverage is live now: no bust searches.", _host.Run("reply big_pimp Use leverage: Cop"));
            Assert.Contains("Officer Green does not search you", _host.Run("wait 11", "search"));
            // The live state survives a save and load.
            Assert.Contains("Officer Green does not search you", _host.Run("save", "load", "wait 11", "search"));
        }

        [Fact]
        public void ClientsAreClassifiedByTierAndPreferTheTierThatHoldsThem()
        {
            _host.NewGame();
            var cases = new (string id, EscortTier tier, BlackmailTargetClass? cls)[]
            {
                ("dan_samwell", EscortTier.Street, null),
                ("dan_samwell", EscortTier.Madam, BlackmailTargetClass.BusinessOwner),
                ("chris_sullivan", EscortTier.Madam, null),
                ("chris_sullivan", EscortTier.Executive, BlackmailTargetClass.Cop),
                ("tobias_wentworth", EscortTier.Executive, null),
                ("tobias_wentworth", EscortTier.Presidential, BlackmailTargetClass.Mayor),
                ("walter_cussler", EscortTier.Presidential, BlackmailTargetClass.Priest),
                ("charles_rowland", EscortTier.Presidential, BlackmailTargetClass.BusinessOwner),
                ("kyle_cooley", EscortTier.Presidential, null),
            };
            foreach (var c in cases)
            {
                bool found = BlackmailManager.TryClassify(Client(c.id), c.tier, out var cls);
                // A case expects a class exactly when its cls is set. For example, chris_sullivan
                // gives none at Madam but Cop at Executive, and the message names the failing id
                // and tier.
                Assert.True(found == c.cls.HasValue, $"{c.id} at {c.tier}");
                if (found) Assert.Equal(c.cls.Value, cls);
            }

            // Each preferred tier matches the tier at which the table above first classifies that
            // client. kyle_cooley, classified at no tested tier, falls back to Street.
            Assert.Equal(EscortTier.Presidential, BlackmailManager.GetPreferredTier(NPCManager.GetNPC("tobias_wentworth")));
            Assert.Equal(EscortTier.Executive, BlackmailManager.GetPreferredTier(NPCManager.GetNPC("chris_sullivan")));
            Assert.Equal(EscortTier.Madam, BlackmailManager.GetPreferredTier(NPCManager.GetNPC("dan_samwell")));
            Assert.Equal(EscortTier.Street, BlackmailManager.GetPreferredTier(NPCManager.GetNPC("kyle_cooley")));
        }

        [Fact]
        public void OnlyAHiredTiersDateAtTheSuitesCountsAndOnlyTheFirstTime()
        {
            _host.NewGame();
            // In a fresh game no tier is hired, so even the right client, tier and place unlocks
            // nothing.
            BlackmailManager.OnEscortDealerDateCompleted(Client("chris_sullivan"), EscortTier.Executive, "MidnightSuites", null);
            Assert.False(BlackmailManager.IsUnlocked(BlackmailTargetClass.Cop));

            LoadSave(null);
            var cop = Client("chris_sullivan");
            // A date anywhere but MidnightSuites does not count.
            BlackmailManager.OnEscortDealerDateCompleted(cop, EscortTier.Executive, "Elsewhere", null);
            // Passing a Madam escort instance for an Executive date does not count either.
            BlackmailManager.OnEscortDealerDateCompleted(cop, EscortTier.Executive, "MidnightSuites", new EscortInstance("Amber", EscortTier.Madam));
            Assert.False(BlackmailManager.IsUnlocked(BlackmailTargetClass.Cop));

            // Output is captured per call, so the first date's message can be told apart from the
            // repeat's.
            string first = ModHost.Capture(() => BlackmailManager.OnEscortDealerDateCompleted(cop, EscortTier.Executive, "MidnightSuites", null));
            string again = ModHost.Capture(() => BlackmailManager.OnEscortDealerDateCompleted(cop, EscortTier.Executive, "MidnightSuites", null));
            Assert.True(BlackmailManager.IsUnlocked(BlackmailTargetClass.Cop));
            // A date only unlocks leverage; it stays inactive until the player uses it.
            Assert.False(BlackmailManager.IsActive(BlackmailTargetClass.Cop));
            Assert.Contains("date gave us leverage", first);
            Assert.DoesNotContain("date gave us leverage", again);
        }

        [Fact]
        public void MayorLeverageLiftsTheCurfewAndTheCheckpoints()
        {
            LoadSave(null, Held(BlackmailTargetClass.Mayor));
            // At 21:30, with the leverage only held, the curfew and the checkpoint still apply.
            string before = _host.Run("time 2130", "curfew", "checkpoint");
            Assert.Contains("curfew on", before);
            Assert.Contains("stopped at checkpoint Checkpoint1", before);

            string live = _host.Run("reply big_pimp Blackmail", "reply big_pimp Use leverage: Mayor", "curfew", "checkpoint");
            Assert.Contains("Big Pimp: Done. Mayor leverage is live now: no curfew.", live);
            Assert.Contains("curfew off", live);
            Assert.Contains("passed checkpoint Checkpoint1", live);

            // Goes through a whole new day and a save and load, then checks that the next night
            // still has no curfew and the checkpoint still lets the player pass.
            string nextNight = _host.Run("time 0800", "wait 1", "time 2130", "curfew", "save", "load", "wait 7", "curfew", "checkpoint");
            Assert.DoesNotContain("curfew on", nextNight);
            Assert.Contains("passed checkpoint Checkpoint1", nextNight);
        }

        [Fact]
        public void BusinessLeverageLowersOnlyThatShopsPricesByItsPercentage()
        {
            // The gas mart's cut below is 20 percent because of this pref; the second command list
            // goes with the disposal of prefs at the end of the method.
            using var prefs = _host.Prefs(["pref BigPimpin_Blackmail Blackmail_Business_Discount_Percent 20"],
                ["pref BigPimpin_Blackmail Blackmail_Business_Discount_Percent 10"]);
            LoadSave(null, Held(BlackmailTargetClass.BusinessOwner, "west_gas_mart"), Held(BlackmailTargetClass.BusinessOwner, "dan_hardware"));
            Assert.Contains("Energy Drink: $6", _host.Run("shop Gas"));

            string live = _host.Run("reply big_pimp Blackmail", "reply big_pimp Use leverage: West Gas Mart", "shop Gas", "shop Dan", "shop Bleuballs");
            // With 20 percent off, the $6 energy drink costs 6 × 0.8 = $4.8.
            Assert.Contains("Energy Drink: $4.8", live);
            Assert.Contains("Cuke: $3.2", live);
            // Dan's leverage is held but not live, so his shovel keeps its $30 price, and the
            // unrelated Bleuballs shop is unaffected.
            Assert.Contains("Shovel: $30", live);
            Assert.Contains("Collar Jacket: $120", live);

            // Dan's shovel drops from $30 to $15, which is half, while the gas mart took 20
            // percent off, so each shop's leverage carries its own cut.
            Assert.Contains("Shovel: $15", _host.Run("reply big_pimp Use leverage: Dan", "shop Dan"));
        }

        [Fact]
        public void PriestLeveragePaysTheTitheOnceAWeekWhileLive()
        {
            LoadSave(null, Held(BlackmailTargetClass.Priest));
            // Eight days of leverage that is only held bring no tithe.
            string held = _host.Run("day", "day", "day", "day", "day", "day", "day", "day");
            Assert.DoesNotContain("tithe", held);

            // Zeroing the bank first makes the balance after the tithe show the payment alone.
            _host.Run("bank 0", "reply big_pimp Blackmail", "reply big_pimp Use leverage: Priest");
            string week = _host.Run("day", "day", "day", "day", "day", "day");
            Assert.DoesNotContain("tithe", week);
            // The seventh day after activation brings exactly one tithe message and a balance of
            // 500. The dollar sign is escaped because Count matches its second argument as a
            // pattern.
            string seventh = _host.Run("day", "bank");
            Assert.Equal(1, ModHost.Count(seventh, "Big Pimp: The good Father came through again — \\$500 tithe cut"));
            Assert.Contains("bank 500", seventh);
            // The next six days stay quiet, and the seventh pays again, so the tithe repeats
            // weekly.
            Assert.DoesNotContain("tithe", _host.Run("day", "day", "day", "day", "day", "day"));
            Assert.Contains("tithe cut", _host.Run("day"));
        }
    }
}
