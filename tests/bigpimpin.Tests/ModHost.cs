using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using BigPimpinHost;
using Newtonsoft.Json;
using ScheduleOne.Product;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace bigpimpin.Tests
{
    // The mod's state is static and its patches are process-wide: every test that starts it shares
    // this one host, and begins its job from a new game.
    [CollectionDefinition("Mod")]
    public class ModCollection : ICollectionFixture<ModHost> { }

    public sealed class ModHost : IDisposable
    {
        public HostSession Session { get; }
        public string DataDir { get; }
        public string StartLog { get; }

        public ModHost()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "bigpimpin-tests-" + Guid.NewGuid().ToString("N"));
            Session = new HostSession(DataDir);
            StartLog = Capture(Session.Start);
        }

        // Runs the player's commands and returns what the host printed.
        public string Run(params string[] commands) => Capture(() =>
        {
            foreach (string command in commands) Session.Execute(command);
        });

        public string NewGame() => Run("newgame");

        // The mod's save in the game's save folder (this host's, or the given one's).
        public string SaveFile => ModSaveFile(Session.SaveDir);

        public static string ModSaveFile(string saveDir) => Path.Combine(saveDir, "Modded", "Saveables", "BigPimpinSaveData", "brothel_state.json");

        // Marks a mod save as past the intro: the brothel bought and Uncle Nelson's call and meeting done.
        public static void CompleteIntro(BrothelSaveData d)
        {
            d.IntroCompleted = d.FirstHandoverDone = true;
            d.IntroDialogStage = (int)BigPimpinIntro.Stage.Completed;
            d.NelsonCallQueued = d.NelsonCallCompleted = d.NelsonMeetingSmsSent = true;
        }

        // A player's mod save after the intro with the given tiers recruited.
        public static BrothelSaveData AfterIntro(params string[] tiers)
        {
            var data = new BrothelSaveData();
            CompleteIntro(data);
            data.UnlockedEscortDealers.AddRange(tiers);
            return data;
        }

        // The same with Street listed and stocked, from a save that never had Nelson's call marked.
        public static BrothelSaveData StreetListed(params string[] tiers)
        {
            BrothelSaveData data = AfterIntro(tiers);
            data.NelsonCallQueued = data.NelsonCallCompleted = data.NelsonMeetingSmsSent = false;
            data.ListedProducts["bp_escort_street"] = true;
            data.EscortStocks.Add(new EscortStockEntry { LocationId = "MidnightSuites", Tier = 0, Stock = 10 });
            return data;
        }

        // Writes the given mod save over the current game's.
        public void WriteSave(BrothelSaveData data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
            File.WriteAllText(SaveFile, JsonConvert.SerializeObject(data));
        }

        // Starts a new game, puts the given mod save in it and loads it; then runs the given commands.
        public string LoadSave(BrothelSaveData data, params string[] then)
        {
            NewGame();
            WriteSave(data);
            return Run(["load", .. then]);
        }

        // The same with the save changed by edit first.
        public string LoadSave(BrothelSaveData data, Action<BrothelSaveData> edit, params string[] then)
        {
            edit?.Invoke(data);
            return LoadSave(data, then);
        }

        // Sets preferences with the given `pref` commands until disposed, then runs the commands that set them back.
        public IDisposable Prefs(string[] set, string[] restore)
        {
            Run(set);
            return new Undo(() => Run(restore));
        }

        // Sets the escorts' sleep back as a new game has it: off, from 7 until 14.
        public static readonly string[] SleepOff = ["pref BigPimpin_Escorts Escort_Sleep_Enabled false",
            "pref BigPimpin_Escorts Escort_Sleep_From_Hour 7", "pref BigPimpin_Escorts Escort_Sleep_Until_Hour 14"];

        private sealed class Undo(Action undo) : IDisposable
        {
            public void Dispose() => undo();
        }

        public static bool Discovered(string id) => ProductManager.DiscoveredProducts.Any(p => p.ID == id);

        public static int Count(string text, string pattern) => Regex.Matches(text, pattern, RegexOptions.Multiline).Count;

        public static string Capture(Action action)
        {
            TextWriter previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(previous); }
            return writer.ToString();
        }

        // Starts the host as its own process, as the start command does, with the given preferences file.
        public static string RunProcess(string preferences, params string[] commands) => RunProcess(preferences, new string[0], commands);

        public static string RunProcess(string preferences, string[] hostArgs, params string[] commands)
        {
            string dir = Path.Combine(Path.GetTempPath(), "bigpimpin-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            if (preferences != null) File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), preferences);
            using var process = Process.Start(HostProcess(dir, hostArgs));
            process.StandardInput.Write(string.Join("\n", commands) + "\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // The start of the host's process on the given data folder, its standard input and output redirected.
        public static ProcessStartInfo HostProcess(string dataDir, params string[] hostArgs)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "host.dll"), "--data", dataDir }.Concat(hostArgs))
                info.ArgumentList.Add(arg);
            return info;
        }

        public void Dispose()
        {
            try { Directory.Delete(DataDir, true); } catch { }
        }
    }
}
