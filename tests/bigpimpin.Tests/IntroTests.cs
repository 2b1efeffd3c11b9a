/*
 * Plays the mod's intro end to end through the shared ModHost. Each test starts a game, feeds
 * console-style commands to Run and checks the text they print, plus static flags on
 * BigPimpinIntro and SalvadorUnlockGate. The steps must come in a fixed order: Salvador known,
 * Nelson's call, answer, meeting spot, sign up, buy. Each reply only works once the step before it
 * has shown its button.
 */
using System.Linq;
using bigpimpin.Helper;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.CharacterClasses;
using Xunit;

namespace bigpimpin.Tests
{
    /// <summary>
    /// Being in the "Mod" collection makes xUnit run these tests one after another on the one
    /// injected ModHost, so each test must set up its own game state first.
    /// </summary>
    [Collection("Mod")]
    public class IntroTests
    {
        private readonly ModHost _host;

        public IntroTests(ModHost host) { _host = host; }

        // From a new game up to Big Pimp's welcome at the meeting spot.
        private string ReachWelcome() => _host.Run("know salvador", "wait 15", "answer", "goto deaddrop", "wait 2");

        [Fact]
        public void IntroRunsFromNelsonsCallToTheBoughtBrothel()
        {
            _host.NewGame();
            // No call rings in thirty waits while Salvador is unknown, which shows the call waits
            // on him being known.
            Assert.DoesNotContain("call ringing", _host.Run("wait 30"));

            string call = _host.Run("know salvador", "wait 15");
            Assert.Contains("call ringing: Uncle Nelson", call);
            string answered = _host.Run("answer", "quests");
            Assert.Contains("call Uncle Nelson: Go meet my little buddy behind the tattoo shop.", answered);
            Assert.Contains("row 'Answer Uncle Nelson's payphone call' Completed", answered);
            Assert.Contains("row 'Go to the meeting behind Midnight Suites' Active", answered);
            Assert.Contains("map marker 'Big Pimp'", _host.Run("wait 2", "npcs"));

            string welcome = _host.Run("goto deaddrop", "wait 2");
            Assert.Contains("Big Pimp: Nelson gave me your number. … I got a brothel for $15,000, you in?", welcome);
            Assert.Contains("button [Big Pimp]: Yeah, sign me up", welcome);
            Assert.Contains("button [Big Pimp]: Buy the brothel", _host.Run("reply big_pimp Yeah"));

            // $100 is under the $15,000 price, so the buy is refused and the cash command still
            // reports 100.
            string broke = _host.Run("cash 100", "reply big_pimp Buy", "cash");
            Assert.Contains("Big Pimp: You ain't got the $15,000 on you. Come back when you do. ($100 cash on hand.)", broke);
            // Carriage returns are dropped so the EndsWith check holds whatever line endings Run
            // prints.
            Assert.EndsWith("cash 100\n", broke.Replace("\r", ""));

            // $20,000 less the $15,000 price leaves the 5000 that the cash command must report.
            string bought = _host.Run("cash 20000", "reply big_pimp Buy", "cash", "quests", "contacts");
            Assert.Contains("Big Pimp: That brothel is yours now.", bought);
            Assert.Contains("I got a Street hoe ready to grind", bought);
            Assert.Contains("button [Big Pimp]: Yeah I'm down for $2,000", bought);
            Assert.Contains("cash 5000", bought);
            Assert.Contains("row 'Buy the brothel' Completed", bought);
            Assert.True(BigPimpinIntro.IntroCompleted);
            Assert.Contains("contact Big Pimp category Supplier badge 'S' icon set", bought);
        }

        [Fact]
        public void SalvadorGateOpensOnlyOnceHeIsKnownThroughSomeoneOrDelivering()
        {
            _host.NewGame();
            // The gate opens in two ways: while Salvador delivers, or when one of his connections
            // is unlocked. Merely adding Nelson as a connection leaves it shut until Nelson
            // himself is unlocked.
            var salvador = (Salvador)NPCManager.GetNPC("salvador_moreno");
            Assert.False(SalvadorUnlockGate.IsUnlocked());

            salvador.DeliveriesEnabled = true;
            Assert.True(SalvadorUnlockGate.IsUnlocked());
            // Deliveries are turned off again so the connection check below starts from a shut
            // gate.
            salvador.DeliveriesEnabled = false;

            var nelson = NPCManager.GetNPC("uncle_nelson");
            salvador.RelationData.Connections.Add(nelson);
            Assert.False(SalvadorUnlockGate.IsUnlocked());
            nelson.RelationData.Unlock(ScheduleOne.NPCs.Relation.NPCRelationData.EUnlockType.DirectApproach);
            Assert.True(SalvadorUnlockGate.IsUnlocked());
        }

        [Fact]
        public void BrothelPriceComesFromTheSettingAndCashBelowItBuysNothing()
        {
            _host.NewGame();
            // Prefs applies the first commands now and runs the second on dispose, so the $15,000
            // price comes back when the test ends.
            using var prefs = _host.Prefs(["pref BigPimpin_Prices Price_Brothel_BigPimpHouse 500"],
                ["pref BigPimpin_Prices Price_Brothel_BigPimpHouse 15000"]);
            Assert.Contains("I got a brothel for $500, you in?", ReachWelcome());
            // $499 is one short of the $500 setting, so the refusal quotes the cash on hand and
            // the Buy button stays in the thread.
            string broke = _host.Run("reply big_pimp Yeah", "cash 499", "reply big_pimp Buy", "texts big_pimp");
            Assert.Contains("($499 cash on hand.)", broke);
            Assert.Contains("button: Buy the brothel", broke);
            Assert.False(BigPimpinIntro.IntroCompleted);

            // $501 against the $500 price leaves 1.
            Assert.Contains("cash 1", _host.Run("cash 501", "reply big_pimp Buy", "cash"));
            Assert.True(BigPimpinIntro.IntroCompleted);
        }

        [Fact]
        public void SavedAfterSignUpTheThreadOffersBuyAgainOnLoad()
        {
            _host.NewGame();
            ReachWelcome();
            string loaded = _host.Run("reply big_pimp Yeah", "save", "load", "wait 20", "texts big_pimp");
            // The check starts at the thread header so that only the conversation's own lines are
            // searched. Assert.Single then shows the reload did not post the welcome a second
            // time.
            string thread = loaded.Substring(loaded.IndexOf("conversation Big Pimp:"));
            Assert.Single(thread.Split('\n'), l => l.StartsWith("  Big Pimp: Nelson gave me your number."));
            Assert.Contains("button: Buy the brothel", thread);
            Assert.DoesNotContain("button: Yeah, sign me up", thread);
        }
    }
}
