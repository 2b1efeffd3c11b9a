// The host's part: plays MelonLoader inside the game. Builds the Main scene, loads the mod through the
// loader stand-in, runs frames and turns each typed command into the player's action.
using System.Globalization;
using System.Reflection;
using MelonLoader;
using S1API.Internal;
using ScheduleOne.DevUtilities;
using ScheduleOne.Economy;
using ScheduleOne.GameTime;
using ScheduleOne.Money;
using ScheduleOne.NPCs;
using ScheduleOne.Persistence;
using ScheduleOne.PlayerScripts;
using UnityEngine;

namespace BigPimpinHost;

public partial class HostSession
{
    /// <summary>
    /// Each engine step is 0.1 s, so RunFrames turns seconds into a whole number of these steps.
    /// </summary>
    public const float FrameTime = 0.1f;
    public const string MainScene = "Main";

    /// <summary>
    /// Saves always go to one slot: dataDir/Saves/SaveGame_1.
    /// </summary>
    public string SaveDir { get; }

    /// <summary>
    /// Command names are matched case-insensitively.
    /// </summary>
    private readonly Dictionary<string, Action<string[]>> _commands = new(StringComparer.OrdinalIgnoreCase);

    public HostSession(string dataDir)
    {
        // The data path is made absolute before the save and user data paths are built from it.
        // The UserData folder is created so MelonLoader can use it at once.
        dataDir = Path.GetFullPath(dataDir);
        SaveDir = Path.Combine(dataDir, "Saves", "SaveGame_1");
        MelonEnvironment.UserDataDirectory = Path.Combine(dataDir, "UserData");
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
        // Each feature file adds its commands in a parameterless Register* method.
        foreach (var m in GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                     .Where(m => m.Name.StartsWith("Register") && m.GetParameters().Length == 0))
            m.Invoke(this, null);
    }

    /// <summary>
    /// Registering an existing name replaces the earlier command.
    /// </summary>
    protected void Register(string name, Action<string[]> run) => _commands[name] = run;

    public static void Print(string line) => Console.Out.WriteLine(line);

    // The game starts: the loader loads the mod, then the player starts a new game in Main.
    public void Start()
    {
        // Preferences are loaded before the mod, so the mod reads them when it loads. The Menu
        // scene comes first, then 1 s (10 frames) passes before a new game starts in Main.
        MelonPreferences.Load();
        Loader.Load(Assembly.Load("bigpimpin"));
        LeaveMain();
        RunFrames(1f);
        EnterMain(fromSave: false);
    }

    public void Quit() => Loader.Quit();

    public void Execute(string line)
    {
        // Blank lines and lines starting with "#" are ignored. Every other line is echoed with ">
        // ".
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        Print("> " + line);
        // Splitting drops empty entries, so extra spaces between words are harmless. The first
        // word is the command and the rest are its arguments.
        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!_commands.TryGetValue(parts[0], out var run))
        {
            Print("unknown command: " + parts[0]);
            return;
        }
        // An exception from any command is printed and the session continues; nothing from the
        // command is rolled back.
        try { run(parts.Skip(1).ToArray()); }
        catch (Exception ex) { Print("command failed: " + ex.Message); }
    }

    public void RunFrames(float seconds)
    {
        // Rounds seconds / 0.1 to the nearest whole step and never goes below 1. For example, 0.3
        // gives 3 frames, 5.5 gives 55, and 0.04 rounds to 0 and becomes 1.
        int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
        for (int i = 0; i < frames; i++)
        {
            // The engine steps before the loader's update, so the mod's update sees the advanced
            // frame.
            Engine.Step(FrameTime);
            Loader.Update();
        }
    }

    // Loading Main: the scene's content, the mod's scene hook, S1API's NPCs, then the save (or a new game).
    public void EnterMain(bool fromSave)
    {
        // The scene's content is built, and any game save is loaded, before the mod hears of scene
        // 1. S1API then loads from the save folder, or from null for a new game, and the player
        // file is read last so it overrides. One frame finishes the load.
        Engine.LoadScene(MainScene);
        MainSceneBuilder.Build();
        if (fromSave) Singleton<LoadManager>.Instance.Load(SaveDir);
        Loader.SceneLoaded(1, MainScene);
        Lifecycle.OnMainSceneLoaded();
        Lifecycle.LoadAll(fromSave ? SaveDir : null);
        if (fromSave) LoadPlayer();
        RunFrames(FrameTime);
    }

    public void LeaveMain()
    {
        // Loading Menu and reporting scene 0 gives the mod a scene change before Main is entered
        // again.
        Engine.LoadScene("Menu");
        Loader.SceneLoaded(0, "Menu");
    }

    public void Save()
    {
        // The folder is created first. The game save, S1API's data and Player.txt are then written
        // into it, in that order.
        Directory.CreateDirectory(SaveDir);
        Singleton<SaveManager>.Instance.Save(SaveDir);
        Lifecycle.SaveAll(SaveDir);
        SavePlayer();
        Print("game saved");
    }

    // The player's own state in the save: cash, bank, clock.
    private void SavePlayer()
    {
        var money = NetworkSingleton<MoneyManager>.Instance;
        var time = NetworkSingleton<TimeManager>.Instance;
        // Four lines in a fixed order: cash, bank, time, elapsed days. LoadPlayer reads them back
        // by index. The money values use the invariant culture.
        File.WriteAllLines(Path.Combine(SaveDir, "Player.txt"), new[]
        {
            money.cashBalance.ToString(CultureInfo.InvariantCulture),
            money.onlineBalance.ToString(CultureInfo.InvariantCulture),
            time.CurrentTime.ToString(), time.ElapsedDays.ToString(),
        });
    }

    private void LoadPlayer()
    {
        string file = Path.Combine(SaveDir, "Player.txt");
        // Without Player.txt, the player's money and clock stay as the game save left them.
        if (!File.Exists(file)) return;
        string[] v = File.ReadAllLines(file);
        var money = NetworkSingleton<MoneyManager>.Instance;
        // Cash is set by adding the difference. For example, a saved 500 with 120 held adds 380,
        // so the change goes through ChangeCashBalance like any other. Bank, time and days are
        // assigned directly.
        money.ChangeCashBalance(float.Parse(v[0], CultureInfo.InvariantCulture) - money.cashBalance, false);
        money.onlineBalance = float.Parse(v[1], CultureInfo.InvariantCulture);
        var time = NetworkSingleton<TimeManager>.Instance;
        time.SetTime(int.Parse(v[2]));
        time.ElapsedDays = int.Parse(v[3]);
    }

    private void RegisterCore()
    {
        // Seconds are parsed with the invariant culture, so "wait 2" runs 20 frames.
        Register("wait", a => RunFrames(float.Parse(a[0], CultureInfo.InvariantCulture)));
        Register("time", a =>
        {
            var tm = NetworkSingleton<TimeManager>.Instance;
            // With an argument, the time is set before printing; without one, it is only printed.
            if (a.Length > 0) tm.SetTime(int.Parse(a[0]));
            Print($"time {tm.CurrentTime:0000}, day {tm.ElapsedDays}");
        });
        Register("day", a =>
        {
            var tm = NetworkSingleton<TimeManager>.Instance;
            tm.AdvanceDay();
            // One frame after AdvanceDay lets the new day settle before it is printed.
            RunFrames(FrameTime);
            Print($"day {tm.ElapsedDays}, time {tm.CurrentTime:0000}");
        });
        Register("cash", a =>
        {
            var money = NetworkSingleton<MoneyManager>.Instance;
            // The typed value is the new balance. It is applied as a difference, which also fires
            // the cash-change print.
            if (a.Length > 0) money.ChangeCashBalance(float.Parse(a[0], CultureInfo.InvariantCulture) - money.cashBalance, false);
            Print($"cash {money.cashBalance:0.##}");
        });
        Register("bank", a =>
        {
            var money = NetworkSingleton<MoneyManager>.Instance;
            if (a.Length > 0) money.onlineBalance = float.Parse(a[0], CultureInfo.InvariantCulture);
            Print($"bank {money.onlineBalance:0.##}");
        });
        Register("goto", a =>
        {
            // Three numbers give coordinates; otherwise the single argument names a place known to
            // MainSceneBuilder.
            Vector3 target = a.Length >= 3
                ? new Vector3(float.Parse(a[0], CultureInfo.InvariantCulture), float.Parse(a[1], CultureInfo.InvariantCulture), float.Parse(a[2], CultureInfo.InvariantCulture))
                : MainSceneBuilder.NamedPlace(a[0]);
            Player.Local.transform.position = target;
            Print($"player at {Player.Local.transform.position}");
        });
        Register("npcs", a =>
        {
            // Null entries are skipped and NPCs are listed by ID.
            foreach (var npc in NPCManager.NPCRegistry.Where(n => n != null).OrderBy(n => n.ID))
                Print("npc " + DescribeNpc(npc));
        });
        Register("pref", a =>
        {
            // The first two arguments are category and entry; the rest, joined with spaces, is the
            // value. If the entry cannot be read back, the typed text is echoed.
            MelonPreferences.Set(a[0], a[1], string.Join(" ", a.Skip(2)));
            MelonPreferences.Save();
            Print($"pref {a[0]}.{a[1]} = {MelonPreferences.GetEntry(a[0], a[1])?.GetValueAsString() ?? string.Join(" ", a.Skip(2))}");
        });
        Register("save", a => Save());
        Register("load", a =>
        {
            // The current Main is left first, so loading runs the same path as entering from the
            // menu.
            LeaveMain();
            EnterMain(fromSave: true);
            Print("save loaded");
        });
        Register("newgame", a =>
        {
            LeaveMain();
            // The save folder is deleted with everything in it before the new game starts, so a
            // later `load` finds no save.
            if (Directory.Exists(SaveDir)) Directory.Delete(SaveDir, true);
            EnterMain(fromSave: false);
            Print("new game");
        });
    }

    // An NPC by its id, the start of its id or name, or the end of its id ("street" for bp_escort_midnight_street); null if none.
    private static NPC FindNpc(string who) => NPCManager.GetNPC(who) ?? NPCManager.NPCRegistry.FirstOrDefault(n => n != null
        && (n.ID.StartsWith(who, StringComparison.OrdinalIgnoreCase) || n.ID.EndsWith("_" + who, StringComparison.OrdinalIgnoreCase)
            || n.FullName.StartsWith(who, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// FindNpc tries the exact ID first, then the first NPC in registry order that matches. No
    /// match throws, and Execute prints "command failed: no NPC ...".
    /// </summary>
    private static NPC NpcNamed(string who) => FindNpc(who) ?? throw new InvalidOperationException("no NPC " + who);

    // The scene's dead drop.
    private static DeadDrop TheDeadDrop => DeadDrop.DeadDrops.First(d => d != null);

    // One NPC's line in `npcs`; feature files add their parts through NpcDetails.
    public static readonly List<Func<NPC, string>> NpcDetails = new();

    private static string DescribeNpc(NPC npc)
    {
        Vector3 p = npc.transform.position;
        // "visible" needs all three: active in the hierarchy, IsVisible, and BodyShown.
        string line = $"{npc.ID} '{npc.FullName}' at ({p.x:0.0}, {p.y:0.0}, {p.z:0.0})"
            + (npc.gameObject.activeInHierarchy && npc.IsVisible && BodyShown(npc) ? " visible" : " hidden");
        // Parts are appended in the order they were added to NpcDetails; null or empty parts are
        // skipped.
        foreach (var detail in NpcDetails)
        {
            string part = detail(npc);
            if (!string.IsNullOrEmpty(part)) line += " " + part;
        }
        return line;
    }
}
