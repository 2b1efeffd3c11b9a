/*
 * Checks the mod's start on the shared host: every patch class applied with none failing, Big Pimp
 * at his spot and one escort per slot in a new game, and no duplicate NPC or phonebook entry after
 * a save and reload. A process with the mod switched off must log none of this setup, and a sleep
 * window from 22 to 6 must wrap past midnight.
 */
using System.Linq;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using Xunit;

namespace bigpimpin.Tests
{
    /// <summary>
    /// The Mod collection makes xUnit run these tests one after another on the one injected
    /// ModHost, so any preference change has to be undone.
    /// </summary>
    [Collection("Mod")]
    public class StartTests
    {
        private readonly ModHost _host;

        public StartTests(ModHost host) { _host = host; }

        [Fact]
        public void ModStartsInMainWithBigPimpAndOneNpcPerEscortSlot()
        {
            Assert.Contains("Applied 53 patch classes, 0 failed", _host.StartLog);
            // DoesNotContain is case-sensitive, so the lowercase 'patch classes' above does not
            // trip it; only a line with a capital 'Patch class' would.
            Assert.DoesNotContain("Patch class", _host.StartLog);
            Assert.Contains("[bigpimpin] Data initialized.", _host.StartLog);

            string run = _host.NewGame() + _host.Run("wait 10", "npcs");
            Assert.Contains("[bigpimpin] Native escort registry ready (products + delivery locations).", run);
            Assert.Matches(@"npc big_pimp 'Big Pimp' at \(-132\.0, -3\.0, 80\.7\)", run);
            foreach (string slot in new[] { "street", "madam", "exec", "pres" })
                Assert.Equal(1, ModHost.Count(run, $"^npc bp_escort_midnight_{slot} "));

            string reloaded = _host.Run("save", "load", "wait 5", "npcs", "phonebook");
            Assert.Equal(1, ModHost.Count(reloaded, "^npc big_pimp "));
            Assert.Equal(1, ModHost.Count(reloaded, @"^phonebook Big Pimp \(big_pimp\)"));
            foreach (string slot in new[] { "street", "madam", "exec", "pres" })
            {
                Assert.Equal(1, ModHost.Count(reloaded, $"^npc bp_escort_midnight_{slot} "));
                Assert.Equal(1, ModHost.Count(reloaded, $@"^phonebook .* \(bp_escort_midnight_{slot}\)"));
            }
        }

        [Fact]
        public void DisabledModDoesNoWork()
        {
            string output = ModHost.RunProcess("[BigPimpin]\nMod = false\n", "wait 5", "npcs");
            Assert.Contains("Mod disabled via MelonPreferences", output);
            Assert.DoesNotContain("Data initialized", output);
            Assert.DoesNotContain("Native escort registry ready", output);
            Assert.DoesNotContain("OnCreated", output);
        }

        [Fact]
        public void StreetAndMadamSleepInAWindowThatWrapsPastMidnight()
        {
            _host.NewGame();
            using var prefs = _host.Prefs(["pref BigPimpin_Escorts Escort_Sleep_Enabled true",
                "pref BigPimpin_Escorts Escort_Sleep_From_Hour 22",
                "pref BigPimpin_Escorts Escort_Sleep_Until_Hour 6"], ModHost.SleepOff);
            // 23:30 and 05:59 fall inside the wrapped window for Street and Madam, Executive stays
            // awake, and 06:00 is already outside.
            _host.Run("time 2330");
            Assert.True(EscortSleepSchedule.IsSleeping(EscortTier.Street));
            Assert.True(EscortSleepSchedule.IsSleeping(EscortTier.Madam));
            Assert.False(EscortSleepSchedule.IsSleeping(EscortTier.Executive));
            _host.Run("time 0559");
            Assert.True(EscortSleepSchedule.IsSleeping(EscortTier.Street));
            _host.Run("time 0600");
            Assert.False(EscortSleepSchedule.IsSleeping(EscortTier.Street));
        }
    }
}
