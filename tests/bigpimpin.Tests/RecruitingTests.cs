/*
 * Checks recruiting escort tiers through Big Pimp's text thread after the intro. Each tier is
 * offered at a price paid from cash. Paying unlocks that tier's escort and discovers her product,
 * then opens the next offer, while higher tiers also need a rank earned through points. Tests load
 * ModHost.AfterIntro, sometimes edited, and check cash kept or taken, the EscortDealerUnlocks
 * flags, the saved list of unlocked dealers, and the status and bring-back replies.
 */
using System;
using System.IO;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using bigpimpin.NPC;
using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class RecruitingTests
    {
        private readonly ModHost _host;

        public RecruitingTests(ModHost host) { _host = host; }

        // A player's save after the intro (brothel bought, Nelson's call done), loaded in a new game;
        // then the frames Big Pimp's thread needs to register its buttons.
        private string LoadAfterIntro(Action<BrothelSaveData> edit = null) => _host.LoadSave(ModHost.AfterIntro(), edit, "wait 15");

        [Fact]
        public void RecruitingStreetTakesThePriceUnlocksHerAndOffersMadamWhoWaitsForHustla()
        {
            string offer = LoadAfterIntro() + _host.Run("texts big_pimp");
            Assert.Contains("button: Yeah I'm down for $2,000", offer);
            Assert.Contains("button: Nah, hold off on her", offer);
            // Street's product is not discovered until she is paid for.
            Assert.False(ModHost.Discovered("bp_escort_street"));

            // $5000 less the $2,000 Street price leaves 3000, and the next offer is Madam at
            // $3,000.
            string yes = _host.Run("cash 5000", "reply big_pimp Yeah", "cash");
            Assert.Contains("Big Pimp: Done. Street hoe is yours.", yes);
            Assert.Contains("Shay Shay: Hey daddy, I’m ready to work.", yes);
            Assert.Contains("button [Big Pimp]: Yeah I'm down for $3,000", yes);
            Assert.EndsWith("cash 3000", yes.Trim());
            Assert.True(EscortDealerUnlocks.IsUnlocked(EscortTier.Street));
            Assert.True(ModHost.Discovered("bp_escort_street"));
            Assert.False(ModHost.Discovered("bp_escort_madam"));

            // Shown at the brothel: she walks in from its door, and may set off to a spot near it.
            string shown = _host.Run("wait 10", "npcs", "wait 5", "save");
            // Her position is matched in a loose range near the brothel because she may already
            // have started walking.
            Assert.Matches(@"npc bp_escort_midnight_street 'Shay Shay' at \(-1[2-4]\d\.\d, -[23]\.\d, ", shown);
            string saved = File.ReadAllText(_host.SaveFile);
            // Spaces and newlines are stripped so the check holds however the JSON is laid out.
            Assert.Contains("\"UnlockedEscortDealers\":[\"Street\"]", saved.Replace(" ", "").Replace("\n", ""));

            // Entering Main again, Big Pimp's thread gets its buttons again and Street stays hers.
            string reloaded = _host.Run("load", "wait 15", "texts big_pimp");
            Assert.Contains("button: Yeah I'm down for $3,000", reloaded);
            Assert.True(EscortDealerUnlocks.IsUnlocked(EscortTier.Street));

            // With no points, Madam is refused for lacking Hustla rank, and the cash stays 3000.
            string madam = _host.Run("reply big_pimp Yeah", "cash");
            Assert.Contains("Big Pimp: Hold up — you gotta reach Hustla status first.", madam);
            Assert.EndsWith("cash 3000", madam.Trim());
            Assert.False(EscortDealerUnlocks.IsUnlocked(EscortTier.Madam));

            string status = _host.Run("reply big_pimp What");
            // 0 points and 40 more to Hustla puts Hustla at 40 points.
            Assert.Contains("Big Pimp: You're a Playa (0 pts, 40 more to Hustla).", status);
            Assert.Contains("Big Pimp: No blackmail leverage yet.", status);
        }

        [Fact]
        public void RankGateOpensMadamAtFortyPointsAtTheSetPriceAndNamesMackDaddyForExecutive()
        {
            // The Madam price is set to 3500 for this block only and goes back to 3000 when the
            // using block ends.
            using (_host.Prefs(["pref BigPimpin_Prices Price_Recruit_Madam 3500"], ["pref BigPimpin_Prices Price_Recruit_Madam 3000"]))
            {
                // Street already recruited and 40 points reach Hustla, so Madam is offered at
                // $3,500. Paying it from $10,000 leaves 6500.
                LoadAfterIntro(d => { d.UnlockedEscortDealers.Add("Street"); d.PimpPoints = 40; });
                string madam = _host.Run("texts big_pimp", "cash 10000", "reply big_pimp Yeah", "cash");
                Assert.Contains("button: Yeah I'm down for $3,500", madam);
                Assert.Contains("Big Pimp: Done. Madam hoe is yours.", madam);
                Assert.Contains("Amber Sinclair: Hey daddy", madam);
                Assert.EndsWith("cash 6500", madam.Trim());
                Assert.True(EscortDealerUnlocks.IsUnlocked(EscortTier.Madam));
            }

            // Executive at $4,000 is refused without Mack Daddy rank, and the cash stays 6500.
            string exec = _host.Run("reply big_pimp Yeah I'm down for $4,000", "cash");
            Assert.Contains("Big Pimp: Hold up — you gotta reach Mack Daddy status first.", exec);
            Assert.EndsWith("cash 6500", exec.Trim());
            Assert.False(EscortDealerUnlocks.IsUnlocked(EscortTier.Executive));
        }

        [Fact]
        public void UnlockingTheFourthTierCompletesTheIntroQuestsLastRow()
        {
            _host.NewGame();
            // $15,000 covers the default brothel price; the $20,000 that follows pays for the
            // recruits.
            _host.Run("know salvador", "wait 15", "answer", "goto big_pimp", "wait 3", "reply big_pimp Yeah",
                "cash 15000", "reply big_pimp Buy", "cash 20000");
            // Forty dates at 3 points each give 120 points, which the test expects to reach every
            // tier's rank.
            for (int i = 0; i < 40; i++) PimpProgressionManager.AwardDatePoints(3);
            const string lastRow = "row 'Buy Street, Madam, Executive, then Presidential[^']*' ";

            // Three Yes replies buy Street, Madam and Executive in order. The quest's last row
            // stays Active until the fourth.
            string three = _host.Run("reply big_pimp Yeah", "reply big_pimp Yeah", "reply big_pimp Yeah", "quests");
            Assert.Contains("Big Pimp: Done. Executive hoe is yours.", three);
            Assert.Matches(lastRow + "Active", three);

            string four = _host.Run("reply big_pimp Yeah", "quests");
            Assert.Contains("Big Pimp: Done. Presidential hoe is yours.", four);
            Assert.Matches(lastRow + "Completed", four);
            Assert.True(EscortDealerUnlocks.AreAllUnlocked());
        }

        [Fact]
        public void TooLittleCashOrDecliningTakesNothing()
        {
            LoadAfterIntro();
            // $10 is short of $2,000, so the refusal quotes the cash on hand and takes none of it.
            string broke = _host.Run("cash 10", "reply big_pimp Yeah", "cash");
            Assert.Contains("Big Pimp: You ain't got the $2,000 on you. Come back when you do. ($10 cash on hand.)", broke);
            Assert.EndsWith("cash 10", broke.Trim());
            Assert.False(EscortDealerUnlocks.IsUnlocked(EscortTier.Street));

            // Declining takes no cash and removes the Yes buttons, and Street stays locked.
            string no = _host.Run("reply big_pimp Nah", "cash", "texts big_pimp");
            Assert.Contains("Big Pimp: Aight, your call.", no);
            Assert.Contains("cash 10", no);
            Assert.DoesNotContain("button: Yeah I'm down", no);
            Assert.False(EscortDealerUnlocks.IsUnlocked(EscortTier.Street));
        }

        [Fact]
        public void TierThatLeftForGoodIsOfferedAgainAsBringBackInTheStatus()
        {
            LoadAfterIntro(d =>
            {
                // Street at MidnightSuites is saved as gone for good, and the cop's leverage as
                // unlocked but not active.
                d.EscortStocks.Add(new EscortStockEntry { LocationId = "MidnightSuites", Tier = (int)EscortTier.Street, LeftPermanently = true });
                d.BlackmailStates.Add(new BlackmailSaveEntry { TargetClass = (int)BlackmailTargetClass.Cop, Unlocked = true });
            });
            string status = _host.Run("reply big_pimp What");
            Assert.Contains("button [Big Pimp]: Bring Shay Shay back ($2,000)", status);
            // The unlocked cop entry counts as held, not live.
            Assert.Contains("Big Pimp: Blackmail: 0 favor(s) live, 1 held.", status);

            string broke = _host.Run("cash 10", "reply big_pimp Bring", "cash");
            Assert.Contains("You ain't got the $2,000 on you.", broke);
            Assert.EndsWith("cash 10", broke.Trim());

            // $5000 less the $2,000 bring-back price leaves 3000. The escort is unlocked again and
            // her left-for-good mark is cleared.
            string back = _host.Run("cash 5000", "reply big_pimp Bring", "cash", "texts big_pimp");
            Assert.Contains("Big Pimp: Deal. Shay Shay is back on your roster", back);
            Assert.Contains("Shay Shay: Hey daddy", back);
            Assert.Contains("cash 3000", back);
            Assert.DoesNotContain("button: Bring Shay Shay back", back);
            Assert.True(EscortDealerUnlocks.IsUnlocked(EscortTier.Street));
            Assert.False(EscortStockManager.HasLeftPermanently("MidnightSuites", EscortTier.Street));
        }
    }
}
