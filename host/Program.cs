// The host's start: `dotnet run --project host [-- [--data DIR] [--lobby PORT [--owner]] [--rave] [script]]` reads the player's commands
// from the script file or standard input, one a line, and prints what the player would see.
using BigPimpinHost;

string dataDir = Path.Combine(Directory.GetCurrentDirectory(), "hostdata");
string script = null;
int lobbyPort = 0;
bool lobbyOwner = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--data" && i + 1 < args.Length) dataDir = args[++i];
    else if (args[i] == "--lobby" && i + 1 < args.Length) lobbyPort = int.Parse(args[++i]);
    else if (args[i] == "--owner") lobbyOwner = true;
    else if (args[i] == "--rave") HostSession.InstallRaveMod();
    else script = args[i];
}

if (lobbyPort > 0) HostSession.JoinLobby(lobbyPort, lobbyOwner);
var session = new HostSession(dataDir);
session.Start();
TextReader input = script != null ? new StreamReader(script) : Console.In;
string line;
while ((line = input.ReadLine()) != null)
{
    if (line.Trim() == "quit") break;
    session.Execute(line);
}
session.Quit();
