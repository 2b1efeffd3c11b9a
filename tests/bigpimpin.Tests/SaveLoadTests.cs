/*
 * Checks the mod's save and load: its own BrothelSaveData file, what it removes from or keeps out
 * of the game's files, and that a new game or a save without the mod's file starts empty. Tests
 * reach a state by playing commands or by rewriting the mod's save JSON with EditSave, then
 * compare what the player can see before and after a load. Snapshot serializes the state rebuilt
 * from memory, so two snapshots match only when every field was reset. Date contracts are compared
 * as sorted text, and supply counts apart from the rest, since they drain over time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using bigpimpin.Brothel;
using bigpimpin.Clients;
using bigpimpin.Helper;
using bigpimpin.NPC;
using Newtonsoft.Json;
using ScheduleOne.Economy;
using BigPimpinHost;
using ScheduleOne.NPCs;
using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class SaveLoadTests
    {
        private readonly ModHost _host;

        public SaveLoadTests(ModHost host) { _host = host; }

        // Changes the mod's save the way a longer game would have left it.
        private void EditSave(Action<BrothelSaveData> edit)
        {
            // Starts from the mod's current save if one exists, else from empty data; after the
            // edit, WriteSave puts it back for the next load.
            var data = File.Exists(_host.SaveFile) ? JsonConvert.DeserializeObject<BrothelSaveData>(File.ReadAllText(_host.SaveFile)) : new BrothelSaveData();
            edit(data);
            _host.WriteSave(data);
        }

        /// <summary>
        /// Captures who a date is for and its tier and price. The window digits and escort id vary
        /// from run to run, so they are matched loosely.
        /// </summary>
        private static readonly Regex Date = new(@"contract (?<who>[^:]+): (?<what>\w+ Date \$\d+) window \d{4}-\d{4} Active awaiting delivery escort \S+");

        // What the player can look up about the brothel: the journal, supplies and punches, the stashes, the status and the leverage.
        private string Look() => _host.Run("quests", "stock", "inventory bp_escort_midnight_street", "products",
            "reply big_pimp What's my status", "reply big_pimp Blackmail");

        [Fact]
        public void ABrothelInFullSwingComesBackFromTheSaveAndANewGameStartsWithoutIt()
        {
            _host.NewGame();
            // The brothel costs 12000 for this test, and 15000 comes back on dispose at the end.
            using var prefs = _host.Prefs(["pref BigPimpin_Prices Price_Brothel_BigPimpHouse 12000"],
                ["pref BigPimpin_Prices Price_Brothel_BigPimpHouse 15000"]);
            // $30,000 pays the $12,000 brothel and the $2,000 Street recruit.
            _host.Run("know salvador", "wait 15", "answer", "goto deaddrop", "wait 2", "reply big_pimp Yeah", "cash 30000",
                "reply big_pimp Buy", "reply big_pimp Yeah I'm down for $2,000", "save");
            // Forty points of dates later, with the cop's leverage held and $250 of pay in Shay Shay's stash.
            EditSave(d =>
            {
                // Tier 0 at MidnightSuites is the stash the inventory command reports as Shay
                // Shay's.
                d.EscortInventories = new List<EscortInventorySaveEntry> { new EscortInventorySaveEntry { LocationId = "MidnightSuites", Tier = 0,
                    Stacks = new List<EscortInventoryStack> { new EscortInventoryStack { DefinitionId = "cash", Quality = -1, Quantity = 250 } } } };
                d.PimpPoints = 40;
                d.PimpMaxAnnouncedLevel = 1;
                // One date count per tier, Street first.
                d.PimpDatesByTier = new List<int> { 20, 0, 0, 0 };
                d.BlackmailStates.Add(new BlackmailSaveEntry { TargetClass = (int)BlackmailTargetClass.Cop, Unlocked = true });
            });
            _host.Run("load", "wait 15");
            // The edited 40 points let Madam be bought at $3,000. Then the cop leverage is made
            // live, the deaddrop and Street's stash are stocked, and Street is punched.
            string played = _host.Run("reply big_pimp Yeah I'm down for $3,000", "reply big_pimp Blackmail", "reply big_pimp Use leverage: Cop",
                "put cocaine 8 Standard into deaddrop", "close", "wait 3", "put ogkush 2 into street", "close", "punch street");
            Assert.Contains("Big Pimp: Done. Cop leverage is live now", played);
            string dates = "";
            // Polls up to thirty times, twenty waits apiece, until a date contract shows.
            for (int i = 0; i < 30 && !Date.IsMatch(dates); i++) dates = _host.Run("wait 20", "contracts");
            // The mod refreshes its save field every 2.5 s: a date taken just now reaches the save after the next refresh.
            dates = _host.Run("wait 3", "contracts");
            string accepted = Dates(dates);
            Assert.NotEqual("", accepted);
            string before = Look();
            Assert.Contains("inventory Shay Shay: cash $250, 2x OG Kush", before);

            _host.Run("save");
            // At save time the game's Quests.json still holds the escort contracts.
            Assert.Contains("bp_escort_", File.ReadAllText(Path.Combine(_host.Session.SaveDir, "Quests.json")));
            // The next new date was about to be offered when the game was saved.
            typeof(EscortContractService).GetField("_countdown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 1f);
            string loaded = _host.Run("load", "contracts");
            // The load strips escort contracts from the game's quest file.
            Assert.DoesNotContain("bp_escort_", File.ReadAllText(Path.Combine(_host.Session.SaveDir, "Quests.json")));
            // Straight after the load no date is offered; they come back later from the mod's own
            // state.
            Assert.DoesNotMatch(Date, loaded);
            string after = _host.Run("wait 15");
            Assert.Contains("button [Big Pimp]: What's my status?", after);
            Assert.Contains("button [Big Pimp]: Blackmail leverage", after);
            string now = Look();
            Assert.Equal(Strip(before), Strip(now));
            // Baggie totals must agree within 0.05.
            Assert.Equal(Baggies(before), Baggies(now), 0.05);
            // Within the minute after the load, the same dates are offered again (and taken).
            string again = "";
            // Polls up to nine times, five waits apiece, for the same sorted set of dates.
            for (int i = 0; i < 9 && Dates(again) != accepted; i++) again = _host.Run("wait 5", "contracts");
            Assert.Equal(accepted, Dates(again));

            // A new game afterwards must carry none of the loaded brothel.
            string fresh = _host.Run("newgame", "wait 15", "quests", "stock", "contracts", "texts big_pimp", "inventory bp_escort_midnight_street", "products");
            Assert.DoesNotContain("quest '", fresh);
            Assert.DoesNotContain("contract ", fresh);
            Assert.Contains("inventory Shay Shay: empty", fresh);
            Assert.Contains("stock Street: none", fresh);
            Assert.Contains("section Escorts: none", fresh);
            // The Big Pimp header is followed straight by ">" with no lines between, so the thread
            // is empty.
            Assert.Matches(@"conversation Big Pimp:\s*>", fresh);
            Assert.Equal(0, PimpProgressionManager.Points);
            Assert.Empty(BlackmailManager.SnapshotForSave());
            // The price setting is a preference, not save data, so it survives the new game until
            // Prefs restores it.
            Assert.Equal(12000, ModConfig.PriceBrothel);
        }

        // A player's save far into the game: every part of the brothel holds something.
        private static void Rich(BrothelSaveData d)
        {
            // The chained assignment sets all four flags true.
            d.IntroCompleted = d.FirstHandoverDone = d.IntroOverlayShown = d.MeetPimpSoundPlayed = true;
            d.IntroDialogStage = (int)BigPimpinIntro.Stage.Completed;
            d.NelsonCallQueued = d.NelsonCallCompleted = d.NelsonMeetingSmsSent = true;
            d.UnlockedEscortDealers = new List<string> { "Street", "Madam" };
            d.ListedProducts = new Dictionary<string, bool> { { "bp_escort_street", true }, { "bp_escort_madam", true } };
            d.ProductPrices = new Dictionary<string, int> { { "bp_escort_street", 420 } };
            d.EscortStocks = new List<EscortStockEntry> { new EscortStockEntry { LocationId = "MidnightSuites", Tier = 0, Stock = 6, PunchCountTotal = 2, ConsecutivePunches = 2 } };
            // The cooldown was stamped a day ago, so it has already run out.
            d.EscortCooldowns = new Dictionary<string, long> { { "display:MidnightSuites:Street", DateTime.UtcNow.AddDays(-1).Ticks } };
            d.BlackmailStates = new List<BlackmailSaveEntry> { new BlackmailSaveEntry { TargetClass = (int)BlackmailTargetClass.Cop, Unlocked = true, Active = true } };
            d.PendingDailyPayout = 500;
            // $300 of Street's pay is held in a cash bucket.
            d.EscortCashBuckets = new List<EscortCashBucketEntry> { new EscortCashBucketEntry(EscortTier.Street, 300, false) };
            d.ActiveEscortContracts = new List<EscortContractSaveEntry> { new EscortContractSaveEntry { CustomerNpcId = "kyle_cooley", Tier = 0, Payment = 300 } };
            d.EscortInventories = new List<EscortInventorySaveEntry> { new EscortInventorySaveEntry { LocationId = "MidnightSuites", Tier = 0,
                Stacks = new List<EscortInventoryStack> { new EscortInventoryStack { DefinitionId = "ogkush", Quality = 2, Quantity = 3 } } } };
            d.PimpPoints = 50;
            d.PimpMaxAnnouncedLevel = 1;
            d.PimpDatesByTier = new List<int> { 20, 5, 0, 0 };
        }

        /// <summary>
        /// Serializing the rebuilt save data gives one string that covers every field the mod
        /// keeps.
        /// </summary>
        private static string Snapshot() => JsonConvert.SerializeObject(BrothelSaveData.CreateFromCurrentState());

        [Fact]
        public void ASaveWithoutTheModsStateLoadsAsANewGame()
        {
            _host.NewGame();
            _host.Run("wait 1");
            // Taken after a wait so the fresh game's state has settled before it serves as the
            // baseline.
            string newGame = Snapshot();
            EditSave(Rich);
            _host.Run("load", "wait 12");
            // The rich save really loaded: stash and contracts are in play before the file is
            // removed.
            Assert.Contains("Shay Shay: 3x OG Kush", _host.Run("inventory bp_escort_midnight_street"));
            Assert.True(EscortContractService.HasActiveEscortContracts());
            _host.Run("save");

            // Deletes the folder that holds the mod's save file, so the next load finds no mod
            // data.
            Directory.Delete(Path.GetDirectoryName(_host.SaveFile), true);
            string loaded = _host.Run("load", "wait 1", "inventory bp_escort_midnight_street", "products");
            Assert.Contains("OnCreated: no mod save-blob", loaded);
            Assert.Contains("inventory Shay Shay: empty", loaded);
            Assert.Contains("section Escorts: none", loaded);
            // Every field must be back to the new-game baseline, not left from the rich load.
            Assert.Equal(newGame, Snapshot());
            // Even after sixty waits no contract from the old state returns.
            Assert.DoesNotContain("contract ", _host.Run("wait 60", "contracts"));
        }

        // The rules LoadIntoCurrentState applies to the intro of older and odd saves.
        [Fact]
        public void LoadingMendsTheIntroOfOlderSaves()
        {
            // Each case holds: the saved completed flag, handover flag and stage, the stage set in
            // memory before the load, and the stage and handover expected after.
            var cases = new (bool completed, bool handover, int stage, BigPimpinIntro.Stage inMemory, BigPimpinIntro.Stage stageAfter, bool handoverAfter)[]
            {
                // A save from before stages were kept: a finished intro counts as handed over.
                (true, false, -1, BigPimpinIntro.Stage.AwaitSignUp, BigPimpinIntro.Stage.Completed, true),
                // A finished intro overrides the stage it kept.
                (true, true, (int)BigPimpinIntro.Stage.AwaitBuy, BigPimpinIntro.Stage.AwaitSignUp, BigPimpinIntro.Stage.Completed, true),
                // An unfinished intro takes its kept stage.
                (false, false, (int)BigPimpinIntro.Stage.AwaitBuy, BigPimpinIntro.Stage.AwaitSignUp, BigPimpinIntro.Stage.AwaitBuy, false),
                // No stage, or one the mod does not know: the stage in play stays.
                (false, false, -1, BigPimpinIntro.Stage.AwaitTakeIt, BigPimpinIntro.Stage.AwaitTakeIt, false),
                (false, false, 42, BigPimpinIntro.Stage.AwaitTakeIt, BigPimpinIntro.Stage.AwaitTakeIt, false),
            };
            foreach (var c in cases)
            {
                _host.NewGame();
                EditSave(d => { d.IntroCompleted = c.completed; d.FirstHandoverDone = c.handover; d.IntroDialogStage = c.stage; });
                // Set before the load so the cases where the stage must stay can show the load
                // left it alone.
                BigPimpinIntro.CurrentStage = c.inMemory;
                _host.Run("load");
                // c.stage sits in both tuples only so a failure message names the case.
                Assert.Equal((c.stage, c.stageAfter, c.handoverAfter), (c.stage, BigPimpinIntro.CurrentStage, BigPimpinIntro.FirstHandoverDone));
            }
        }

        // Loading removes what older versions of the mod left in the game's save: escort NPC folders, NPCs under those ids,
        // and contracts for escorts in Quests.json; the game's own folders and contracts stay.
        [Fact]
        public void LoadingClearsLegacyEscortsAndContractsFromTheGamesSave()
        {
            _host.NewGame();
            _host.Run("save");
            string npcs = Path.Combine(_host.Session.SaveDir, "NPCs");
            // Three legacy-style escort folders, in mixed case, each with an NPC.json.
            foreach (string id in new[] { "bp_escort_slot_3", "BP_Escort_Velvet_1", "bp_escort_harbor_2" })
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(npcs, id)).FullName, "NPC.json"), "{}");
            // Builds one contract entry. A null product gives an entry with no ProductID.
            string Contract(string customer, params string[] products) => "{\"CustomerID\":\"" + customer + "\",\"Payment\":100,\"ProductList\":{\"entries\":["
                + string.Join(",", products.Select(p => p == null ? "{\"Quantity\":1}" : "{\"ProductID\":\"" + p + "\",\"Quantity\":1}")) + "]}}";
            // Kyle's Street escort contract and Jessi's contract with an upper-case Madam id must
            // both go (2 entries). Peter's contract with the missing id and Tobias's cocaine
            // contract stay.
            File.WriteAllText(Path.Combine(_host.Session.SaveDir, "Quests.json"), "{\"Contracts\":[" + string.Join(",",
                Contract("kyle_cooley", "bp_escort_street"), Contract("jessi_waters", "ogkush", "BP_ESCORT_MADAM"),
                Contract("peter_file", null, "ogkush"), Contract("tobias_wentworth", "cocaine")) + "]}");
            // Adds an NPC under a legacy escort id to the scene built on load. It is removed in
            // finally so later loads do not get it.
            Action legacyNpc = () => MainSceneBuilder.AddNpc<ScheduleOne.NPCs.NPC>("bp_escort_slot_1", "Old", "Escort", ScheduleOne.Map.EMapRegion.Westville, UnityEngine.Vector3.zero);
            MainSceneBuilder.Extras.Add(legacyNpc);
            string loaded;
            try { loaded = _host.Run("load", "contracts"); }
            finally { MainSceneBuilder.Extras.Remove(legacyNpc); }

            // Three disk folders and the one registry NPC are reported removed.
            Assert.Contains("legacy escort cleanup — disk folders removed: 3, registry entries removed: 1.", loaded);
            Assert.Null(NPCManager.GetNPC("bp_escort_slot_1"));
            // Among the game's folders and any escort folder not named bp_escort_midnight, only
            // the three game folders remain.
            Assert.Equal(new[] { "kyle_cooley", "peter_file", "salvador_moreno" },
                Directory.GetDirectories(npcs).Select(Path.GetFileName).Where(n => n is "kyle_cooley" or "peter_file" or "salvador_moreno" || n.StartsWith("bp_escort_", StringComparison.OrdinalIgnoreCase) && !n.StartsWith("bp_escort_midnight")).OrderBy(n => n));
            Assert.Contains("stale escort contract receipts removed from Quests.json — 2 entries.", loaded);
            string quests = File.ReadAllText(Path.Combine(_host.Session.SaveDir, "Quests.json"));
            Assert.DoesNotContain("escort", quests, StringComparison.OrdinalIgnoreCase);
            // Peter's contract stays, its missing product printed as an empty name.
            Assert.Contains("contract Peter File: 1x , 1x OG Kush $100", loaded);
            Assert.Contains("contract Tobias Wentworth: 1x Cocaine $100", loaded);
            Assert.DoesNotContain("Kyle Cooley", loaded);
            Assert.DoesNotContain("Jessi Waters", loaded);
        }

        private static string Dates(string contracts) =>
            string.Join("; ", Date.Matches(contracts).Select(m => m.Groups["who"].Value + ": " + m.Groups["what"].Value).OrderBy(d => d));

        // Supplies run down as time passes: the two looks are compared without the baggies left, and those within a margin.
        private static readonly Regex Left = new(@"(\d+(\.\d+)?) baggies");
        private static string Strip(string look) => Left.Replace(look, "N baggies");
        /// <summary>
        /// Parsed with the invariant culture so the decimal point reads the same on any locale.
        /// </summary>
        private static double Baggies(string look) => Left.Matches(look).Sum(m => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
    }
}
