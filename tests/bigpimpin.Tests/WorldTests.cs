/*
 * Polls the shared host's npcs listing and parses each NPC's position, visibility and activity to
 * follow the escorts and Big Pimp in the world. Escorts must enter by the brothel door, reach
 * their stands, idle at a Westville point of interest and return; fenced in, they stay put.
 * Asleep, Street and Madam are hidden, offered no dates and have their deal windows moved past the
 * sleep hours. Big Pimp must show only after the intro, and hide once departed or while a rave he
 * is booked for runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using ScheduleOne.Economy;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.Other;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class WorldTests
    {
        private readonly ModHost _host;
        /// <summary>
        /// Where Street and Madam stand; arrival counts within 1.5 units of these on the ground
        /// plane.
        /// </summary>
        private static readonly Vector3 StreetStand = new Vector3(-129.7f, -3f, 75.2f);
        private static readonly Vector3 MadamStand = new Vector3(-129.7f, -3f, 74.6f);
        // The roaming targets the host's scene holds in Westville: an ATM, a vending machine, a conversation spot.
        private static readonly Vector3[] WestvillePois = { new Vector3(-145f, -3f, 62f), new Vector3(-118f, -3f, 84f), new Vector3(-138f, -3f, 92f) };

        public WorldTests(ModHost host) { _host = host; }

        /// <summary>
        /// One parsed line of the npcs listing: Idle is empty unless the idle note names smoking,
        /// drinking or being on the phone.
        /// </summary>
        private sealed class NpcLine { public Vector3 Pos; public bool Visible; public bool Walking; public string Idle; }

        // A player's save with Street and Madam recruited, loaded in a new game.
        private string LoadSave(Action<BrothelSaveData> edit)
        {
            // Street and Madam are recruited in every save these tests load; edit can change the
            // rest first.
            var data = new BrothelSaveData();
            data.UnlockedEscortDealers.AddRange(new[] { "Street", "Madam" });
            return _host.LoadSave(data, edit);
        }

        private static NpcLine Npc(string output, string id)
        {
            // Outputs are concatenated and may hold several listings, so Last takes the newest
            // line for id; the invariant culture makes a coordinate such as -129.7 parse the same
            // under any locale.
            Match m = Regex.Matches(output, $@"^npc {id} '[^']*' at \((\S+), (\S+), (\S+)\) (visible|hidden)(.*)$", RegexOptions.Multiline).Last();
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            string rest = m.Groups[5].Value;
            return new NpcLine
            {
                Pos = new Vector3(F(1), F(2), F(3)), Visible = m.Groups[4].Value == "visible", Walking = rest.EndsWith(" walking"),
                Idle = Regex.Match(rest, @" idle( (?:smoking|drinking|on phone))?$").Groups[1].Value.Trim(),
            };
        }

        /// <summary>
        /// Ground-plane distance only: from (0, 0, 0) to (3, 9, 4) it is 5, the height ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        [Fact]
        public void AfterTheCallTheEscortsWalkInFromTheDoorThenRoamToAPoiIdleAndReturn()
        {
            string before = LoadSave(null) + _host.Run("wait 3", "npcs");
            Assert.False(Npc(before, "big_pimp").Visible);
            // Before the intro call Big Pimp is hidden and the escorts are parked far below the
            // ground.
            Assert.True(Npc(before, "bp_escort_midnight_street").Pos.y < -100f);

            Assert.Contains("call ringing: Uncle Nelson", _host.Run("know salvador_moreno", "wait 12"));
            Assert.Contains("call ended: Uncle Nelson", _host.Run("answer"));
            Assert.True(Npc(_host.Run("npcs"), "big_pimp").Visible);

            var stands = new Dictionary<string, Vector3> { { "bp_escort_midnight_street", StreetStand }, { "bp_escort_midnight_madam", MadamStand } };
            var firstSeen = new Dictionary<string, Vector3>();
            var atStand = new HashSet<string>();
            var idledAtPoi = new HashSet<string>();
            var back = new HashSet<string>();
            // Polls each second for up to 240 seconds, stopping once both are back; each stage
            // counts only after the one before it, so a point of interest passed before reaching
            // the stand does not count.
            for (int i = 0; i < 240 && back.Count < 2; i++)
            {
                string npcs = _host.Run("wait 1", "npcs");
                foreach (var (id, stand) in stands)
                {
                    NpcLine e = Npc(npcs, id);
                    if (!e.Visible || e.Pos.y < -100f) continue;
                    if (!firstSeen.ContainsKey(id)) firstSeen[id] = e.Pos;
                    if (Flat(e.Pos, stand) < 1.5f) atStand.Add(id);
                    if (atStand.Contains(id) && !e.Walking && WestvillePois.Any(p => Flat(e.Pos, p) < 2f)) idledAtPoi.Add(id);
                    if (idledAtPoi.Contains(id) && Flat(e.Pos, stand) < 2f) back.Add(id);
                }
            }
            // Each first shows at the brothel door, not at her stand.
            Assert.All(firstSeen.Values, p => Assert.True(Flat(p, BigPimpinHost.MainSceneBuilder.BrothelDoor) < 3f));
            Assert.Equal(2, firstSeen.Count);
            Assert.Equal(2, atStand.Count);
            Assert.Equal(2, idledAtPoi.Count);
            Assert.Equal(2, back.Count);

            // The slots smoke with the cigarette of a vanilla NPC.
            foreach (string id in stands.Keys)
                Assert.NotNull(NPCManager.GetNPC(id).GetComponentInChildren<SmokeCigarette>(true)._cigarette);
        }

        [Fact]
        public void AWalkWithNoPathKeepsTheEscortIdleAtHerStandAndPlaysNoPoiAction()
        {
            LoadSave(ModHost.CompleteIntro);
            // The stands' yard is fenced in: no path leads out of it.
            foreach (var (x, z, sx, sz) in new[] { (-133f, 74f, 0.2f, 10f), (-126f, 74f, 0.2f, 10f), (-129.5f, 69f, 7.2f, 0.2f), (-129.5f, 79f, 7.2f, 0.2f) })
            {
                var fence = new GameObject("Fence");
                fence.transform.position = new Vector3(x, -3f, z);
                var o = fence.AddComponent<NavMeshObstacle>();
                o.carving = true;
                o.size = new Vector3(sx, 4f, sz);
            }
            // Debug logging is on for the unreachable-path line and switched back off when the
            // test ends.
            using var prefs = _host.Prefs(["pref BigPimpin Debug true"], ["pref BigPimpin Debug false"]);
            string run = _host.Run("wait 90", "npcs");
            Assert.Contains("CalculatePath unreachable escort='Shay Shay'", run);
            Assert.DoesNotContain("Walking->AtPOI", run);
            // She stays within two units of her stand and her idle is no phone call.
            Assert.True(Flat(Npc(run, "bp_escort_midnight_street").Pos, StreetStand) < 2f);
            Assert.DoesNotContain("on phone", Npc(run, "bp_escort_midnight_street").Idle);
        }

        [Fact]
        public void SleepingStreetAndMadamAreHiddenAndOfferedNoDateUntilTheyWake()
        {
            // Asleep from 00:00 to 23:00, from the first frame of the loaded game.
            using var prefs = _host.Prefs(["pref BigPimpin_Escorts Escort_Sleep_From_Hour 0", "pref BigPimpin_Escorts Escort_Sleep_Until_Hour 23",
                "pref BigPimpin_Escorts Escort_Sleep_Enabled true"], ModHost.SleepOff);
            // Sleep is set before the save loads so it applies from the first frame; both tiers
            // are listed and stocked with 10 baggies, so only sleep can withhold a date.
            LoadSave(d =>
            {
                ModHost.CompleteIntro(d);
                d.ListedProducts["bp_escort_street"] = true;
                d.ListedProducts["bp_escort_madam"] = true;
                d.EscortStocks.Add(new EscortStockEntry { LocationId = "MidnightSuites", Tier = (int)EscortTier.Street, Stock = 10 });
                d.EscortStocks.Add(new EscortStockEntry { LocationId = "MidnightSuites", Tier = (int)EscortTier.Madam, Stock = 10 });
            });
            _host.Run("know kyle_cooley", "know jessi_waters", "know tobias_wentworth", "time 0100");
            // Long enough for the next date offer (at most 6 minutes away).
            string asleep = _host.Run("wait 400", "npcs", "contracts");
            // 01:00 is inside the window, so each must be hidden or parked below the map.
            foreach (string id in new[] { "bp_escort_midnight_street", "bp_escort_midnight_madam" })
                Assert.False(Npc(asleep, id).Visible && Npc(asleep, id).Pos.y > -100f);
            Assert.DoesNotMatch(@"(Street|Madam) Date \$", asleep);

            // Switching sleep off in play is enough for a Street or Madam date to be offered
            // within 400 seconds.
            string awake = _host.Run("pref BigPimpin_Escorts Escort_Sleep_Enabled false", "wait 400", "contracts");
            Assert.Matches(@"(Street|Madam) Date \$", awake);
        }

        [Fact]
        public void SleepWindowIsHalfOpenAndMovesAStreetDateWhollyInsideItToTheWakeHour()
        {
            _host.NewGame();
            using var prefs = _host.Prefs(["pref BigPimpin_Escorts Escort_Sleep_From_Hour 6", "pref BigPimpin_Escorts Escort_Sleep_Until_Hour 20",
                "pref BigPimpin_Escorts Escort_Sleep_Enabled true"], ModHost.SleepOff);
            // Half-open from 06:00 up to 20:00: 05:59 is awake, 06:00 and 19:59 asleep, 20:00
            // awake again, and Presidential never sleeps here.
            _host.Run("time 0559");
            Assert.False(EscortSleepSchedule.IsSleeping(EscortTier.Madam));
            _host.Run("time 0600");
            Assert.True(EscortSleepSchedule.IsSleeping(EscortTier.Madam));
            _host.Run("time 1959");
            Assert.True(EscortSleepSchedule.IsSleeping(EscortTier.Street));
            Assert.False(EscortSleepSchedule.IsSleeping(EscortTier.Presidential));
            _host.Run("time 2000");
            Assert.False(EscortSleepSchedule.IsSleeping(EscortTier.Street));

            // At 08:00 the next window (12-18) lies inside the sleep hours: Street's moves to the first after 20:00.
            _host.Run("time 0800");
            Assert.Equal(EDealWindow.LateNight, EscortDealWindowSelector.PickNext(EscortTier.Street));
            // Executive does not sleep, so her next window stays Afternoon.
            Assert.Equal(EDealWindow.Afternoon, EscortDealWindowSelector.PickNext(EscortTier.Executive));

            // Equal hours switch sleeping off.
            _host.Run("pref BigPimpin_Escorts Escort_Sleep_Until_Hour 6");
            Assert.False(EscortSleepSchedule.IsSleeping(EscortTier.Street));
        }

        [Fact]
        public void BigPimpIsShownAfterTheIntroAndHiddenOnceHeHasDeparted()
        {
            // Completing the intro shows him; the same save with BigPimpDeparted set hides him.
            Assert.True(Npc(LoadSave(ModHost.CompleteIntro) + _host.Run("wait 5", "npcs"), "big_pimp").Visible);
            string departed = LoadSave(d => { ModHost.CompleteIntro(d); d.BigPimpDeparted = true; }) + _host.Run("wait 5", "npcs");
            Assert.False(Npc(departed, "big_pimp").Visible);
        }

        [Fact]
        public void BigPimpHidesWhileBookedAsDjAtAnActiveRave()
        {
            // Its own process, started with the rave mod installed: alone, and as a lobby's owner.
            foreach (string[] args in new[] { new[] { "--rave" }, new[] { "--rave", "--lobby", CoopTests.FreePort().ToString(), "--owner" } })
            {
                string run = ModHost.RunProcess(null, args, "wait 3", "npcs", "know salvador_moreno", "wait 12", "answer", "npcs",
                    "rave on", "wait 1", "npcs", "rave off", "npcs");
                // The pattern takes the word after the three coordinate tokens, one per listing in
                // order: hidden before the call, visible after it, hidden during the rave, visible
                // once it ends.
                var shown = Regex.Matches(run, @"^npc big_pimp '[^']*' at \S+ \S+ \S+ (\w+)", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
                Assert.Equal(new[] { "hidden", "visible", "hidden", "visible" }, shown);
            }
        }
    }
}
