using System;
using System.IO;
using System.Diagnostics;
using BigPimpinHost;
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
        public static string RunProcess(string preferences, params string[] commands)
        {
            string dir = Path.Combine(Path.GetTempPath(), "bigpimpin-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            if (preferences != null) File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), preferences);
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "host.dll"));
            info.ArgumentList.Add("--data");
            info.ArgumentList.Add(dir);
            using var process = Process.Start(info);
            process.StandardInput.Write(string.Join("\n", commands) + "\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            try { Directory.Delete(DataDir, true); } catch { }
        }
    }
}
