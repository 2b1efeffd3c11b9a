using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using bigpimpin.Brothel;
using Newtonsoft.Json;
using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class CoopTests
    {
        private readonly ModHost _host;

        public CoopTests(ModHost host) { _host = host; }

        // A run of the host as its own process in the lobby on 127.0.0.1:port, fed commands as the test goes.
        private sealed class Peer : IDisposable
        {
            private readonly Process _process;
            private readonly BlockingCollection<string> _lines = new();
            public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "bigpimpin-coop-" + Guid.NewGuid().ToString("N"));

            public Peer(int port, bool owner)
            {
                var info = ModHost.HostProcess(DataDir, owner ? ["--lobby", port.ToString(), "--owner"] : ["--lobby", port.ToString()]);
                info.StandardOutputEncoding = Encoding.UTF8;
                _process = Process.Start(info);
                _process.OutputDataReceived += (_, e) => { if (e.Data == null) _lines.CompleteAdding(); else _lines.Add(e.Data); };
                _process.BeginOutputReadLine();
            }

            // Runs the commands and returns what the host printed, up to the `lobby` line that follows them.
            public string Run(params string[] commands)
            {
                foreach (string command in commands) _process.StandardInput.Write(command + "\n");
                _process.StandardInput.Write("lobby\n");
                _process.StandardInput.Flush();
                var output = new StringBuilder();
                bool asked = false;
                while (true)
                {
                    Assert.True(_lines.TryTake(out string line, TimeSpan.FromSeconds(60)), "the host stopped answering:\n" + output);
                    output.Append(line).Append('\n');
                    if (line == "> lobby") asked = true;
                    else if (asked && line.StartsWith("lobby")) return output.ToString();
                }
            }

            public void Dispose()
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(10000)) _process.Kill();
                try { Directory.Delete(DataDir, true); } catch { }
            }
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static float StreetStock(string output) =>
            float.Parse(Regex.Match(output, @"stock Street: ([\d.]+) baggies").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void TwoRunsInALobbyShareIntroProgressEarningsSuppliesAndPunches()
        {
            int port = FreePort();
            using var owner = new Peer(port, owner: true);
            Assert.Contains($"lobby 127.0.0.1:{port}: owner", owner.Run());
            using var member = new Peer(port, owner: false);
            Assert.Matches(@"lobby 127\.0\.0\.1:\d+: member (\d+), members \d+, \1", member.Run());

            // The mod's contacts are on the owner's phone only.
            string ownerPhonebook = owner.Run("phonebook");
            Assert.Contains("phonebook Big Pimp (big_pimp)", ownerPhonebook);
            Assert.Contains("phonebook Shay Shay (bp_escort_midnight_street)", ownerPhonebook);
            string memberPhonebook = member.Run("phonebook");
            Assert.Contains("phonebook Uncle Nelson", memberPhonebook);
            Assert.DoesNotContain("big_pimp", memberPhonebook);
            Assert.DoesNotContain("bp_escort", memberPhonebook);

            // The owner's intro, step by step, on the member's phone and journal.
            owner.Run("know salvador", "wait 15");
            string ringing = member.Run("wait 2", "quests");
            Assert.Contains("call ringing: Uncle Nelson", ringing);
            Assert.Contains("quest 'Big Pimp's Offer' Active", ringing);
            owner.Run("answer", "wait 2");
            string answered = member.Run("wait 2", "quests", "answer");
            Assert.Contains("row 'Answer Uncle Nelson's payphone call' Completed", answered);
            Assert.Contains("row 'Go to the meeting behind Midnight Suites' Active", answered);
            Assert.Contains("no call ringing", answered);
            owner.Run("goto deaddrop", "wait 2");
            Assert.Contains("Big Pimp: Nelson gave me your number.", member.Run("wait 2"));
            owner.Run("reply big_pimp Yeah", "cash 20000", "reply big_pimp Buy", "wait 2");
            string bought = member.Run("wait 2", "quests");
            Assert.Contains("Big Pimp: That brothel is yours now.", bought);
            Assert.Contains("row 'Buy the brothel' Completed", bought);

            // The owner's save, one point short of Hustla with $500 waiting at Street; then the owner recruits her and stocks the drop.
            owner.Run("save");
            string file = ModHost.ModSaveFile(Path.Combine(owner.DataDir, "Saves", "SaveGame_1"));
            var data = JsonConvert.DeserializeObject<BrothelSaveData>(File.ReadAllText(file));
            data.PimpPoints = 39;
            data.EscortCashBuckets = new List<EscortCashBucketEntry> { new EscortCashBucketEntry(EscortTier.Street, 500, false) };
            File.WriteAllText(file, JsonConvert.SerializeObject(data));
            owner.Run("load", "wait 15", "reply big_pimp Yeah", "list bp_escort_street on", "put cocaine 5 Poor into deaddrop", "close", "wait 3");
            Assert.Contains("Shay Shay: Hey daddy, I’m ready to work.", member.Run("wait 2"));

            // A date on the owner: the member reaches Hustla and gets the pay in cash.
            string date = owner.Run("wait 400");
            for (int i = 0; i < 20 && !date.Contains("just turned a trick"); i++) date += owner.Run("wait 60");
            Match pay = Regex.Match(date, @"Shay Shay: Daddy, just turned a trick — \$(\d+) in my pocket");
            Assert.True(pay.Success, date);
            int price = int.Parse(pay.Groups[1].Value);
            string paid = member.Run("wait 2");
            Assert.Contains("notification: HUSTLAAAAA - Pimp rank up — you a Hustla now.", paid);
            Assert.Contains($"cash +{price} -> {price}", paid);

            // Talking to Street on the member collects her $500 on the owner, credited back to the member.
            member.Run("talk street", "wait 2");
            Assert.Contains("cash +500 -> ", owner.Run("wait 2"));
            Assert.Contains($"cash +500 -> {price + 500}", member.Run("wait 2"));

            // Coke put into her stash on the member reaches the owner's stock, also after the member's scene reload.
            float before = StreetStock(owner.Run("stock"));
            member.Run("put cocaine 2 Poor into street", "close", "wait 3");
            float supplied = StreetStock(owner.Run("wait 2", "stock"));
            Assert.InRange(supplied - before, 1.9f, 2f);
            member.Run("save", "load", "wait 3", "put cocaine 1 Poor into street", "close", "wait 3");
            Assert.InRange(StreetStock(owner.Run("wait 2", "stock")) - supplied, 0.9f, 1f);

            // Punched away on the member (the first punch-away the owner sees from her), she leaves the owner's brothel.
            Assert.Contains("Shay Shay: Fuck you, I’m out.", member.Run("punch street 4"));
            string left = owner.Run("wait 3", "stock");
            Assert.Contains("Big Pimp: That Street hoe's back at my spot", left);
            Assert.Matches(@"stock Street: [\d.]+ baggies, .*, left", left);

            // Without the lobby setting a run is on its own.
            Assert.Contains("lobby: none", _host.Run("lobby"));
        }
    }
}
