using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using bigpimpin.Brothel;
using bigpimpin.Clients;
using bigpimpin.Helper;
using bigpimpin.NPC;
using Newtonsoft.Json;
using ScheduleOne.Economy;
using ScheduleOne.NPCs;
using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class SaveLoadTests
    {
        private readonly ModHost _host;

        public SaveLoadTests(ModHost host) { _host = host; }

        private string BlobFile => Path.Combine(_host.Session.SaveDir, "Modded", "Saveables", "BigPimpinSaveData", "brothel_state.json");

        // Changes the mod's save the way a longer game would have left it.
        private void EditSave(Action<BrothelSaveData> edit)
        {
            var data = File.Exists(BlobFile) ? JsonConvert.DeserializeObject<BrothelSaveData>(File.ReadAllText(BlobFile)) : new BrothelSaveData();
            edit(data);
            Directory.CreateDirectory(Path.GetDirectoryName(BlobFile));
            File.WriteAllText(BlobFile, JsonConvert.SerializeObject(data));
        }

        private static readonly Regex Date = new(@"contract (?<who>[^:]+): (?<what>\w+ Date \$\d+) window \d{4}-\d{4} Active awaiting delivery escort \S+");

        // What the player can look up about the brothel: the journal, supplies and punches, the stashes, the status and the leverage.
        private string Look() => _host.Run("quests", "stock", "inventory bp_escort_midnight_street", "products",
            "reply big_pimp What's my status", "reply big_pimp Blackmail");

        [Fact]
        public void ABrothelInFullSwingComesBackFromTheSaveAndANewGameStartsWithoutIt()
        {
            _host.NewGame();
            _host.Run("pref BigPimpin_Prices Price_Brothel_BigPimpHouse 12000");
            try
            {
                _host.Run("know salvador", "wait 15", "answer", "goto deaddrop", "wait 2", "reply big_pimp Yeah", "cash 30000",
                    "reply big_pimp Buy", "reply big_pimp Yeah I'm down for $2,000", "save");
                // Forty points of dates later, with the cop's leverage held.
                EditSave(d =>
                {
                    d.PimpPoints = 40;
                    d.PimpMaxAnnouncedLevel = 1;
                    d.PimpDatesByTier = new List<int> { 20, 0, 0, 0 };
                    d.BlackmailStates.Add(new BlackmailSaveEntry { TargetClass = (int)BlackmailTargetClass.Cop, Unlocked = true });
                });
                _host.Run("load", "wait 15");
                string played = _host.Run("reply big_pimp Yeah I'm down for $3,000", "reply big_pimp Blackmail", "reply big_pimp Use leverage: Cop",
                    "put cocaine 8 Standard into deaddrop", "close", "wait 3", "put ogkush 2 into street", "close", "punch street");
                Assert.Contains("Big Pimp: Done. Cop leverage is live now", played);
                string dates = "";
                for (int i = 0; i < 30 && !Date.IsMatch(dates); i++) dates = _host.Run("wait 20", "contracts");
                Match date = Date.Match(dates);
                Assert.True(date.Success, dates);
                string before = Look();

                string saved = _host.Run("save");
                Assert.Contains("bp_escort_", File.ReadAllText(Path.Combine(_host.Session.SaveDir, "Quests.json")));
                string loaded = _host.Run("load", "contracts");
                Assert.DoesNotContain("bp_escort_", File.ReadAllText(Path.Combine(_host.Session.SaveDir, "Quests.json")));
                Assert.DoesNotMatch(Date, loaded);
                string after = _host.Run("wait 15");
                Assert.Contains("button [Big Pimp]: What's my status?", after);
                Assert.Contains("button [Big Pimp]: Blackmail leverage", after);
                string now = Look();
                Assert.Equal(Strip(before), Strip(now));
                Assert.Equal(Baggies(before), Baggies(now), 0.05);
                string again = "";
                for (int i = 0; i < 9 && !Date.IsMatch(again); i++) again = _host.Run("wait 5", "contracts");
                Assert.Equal(date.Groups["who"].Value + date.Groups["what"].Value, Date.Match(again).Groups["who"].Value + Date.Match(again).Groups["what"].Value);
                Assert.Single(Date.Matches(again));

                string fresh = _host.Run("newgame", "wait 15", "quests", "stock", "contracts", "texts big_pimp", "inventory bp_escort_midnight_street", "products");
                Assert.DoesNotContain("quest '", fresh);
                Assert.DoesNotContain("contract ", fresh);
                Assert.Contains("inventory Shay Shay: empty", fresh);
                Assert.Contains("stock Street: none", fresh);
                Assert.Contains("section Escorts: none", fresh);
                Assert.Matches(@"conversation Big Pimp:\s*>", fresh);
                Assert.Equal(0, PimpProgressionManager.Points);
                Assert.Empty(BlackmailManager.SnapshotForSave());
                Assert.Equal(12000, ModConfig.PriceBrothel);
            }
            finally { _host.Run("pref BigPimpin_Prices Price_Brothel_BigPimpHouse 15000"); }
        }

        // Supplies run down as time passes: the two looks are compared without the baggies left, and those within a margin.
        private static readonly Regex Left = new(@"(\d+(\.\d+)?) baggies");
        private static string Strip(string look) => Left.Replace(look, "N baggies");
        private static double Baggies(string look) => Left.Matches(look).Sum(m => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
    }
}
