// Stand-in for Steam's lobby (Steamworks matchmaking, as SteamNetworkLib reaches it): one lobby per process, shared
// between processes on this machine over loopback TCP. The owner keeps the lobby and member data; members ask it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Steamworks;

namespace SteamNetworkLib
{
    public static partial class SteamLobby
    {
        public static bool InLobby { get; private set; }
        public static bool IsOwner { get; private set; }
        public static int Port { get; private set; }
        public static CSteamID LocalId { get; private set; }

        // Owner: the lobby's data and each member's data, in joining order.
        private static readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        private static readonly List<KeyValuePair<CSteamID, Dictionary<string, string>>> Members = new List<KeyValuePair<CSteamID, Dictionary<string, string>>>();
        private static ulong _nextId = 76561197960265729UL;  // the first individual Steam ID
        private static readonly object Gate = new object();
        // Member: the connection to the owner.
        private static StreamReader _reader;
        private static StreamWriter _writer;

        // Creates the lobby on 127.0.0.1:port (owner) or joins the one there, trying for a few seconds.
        public static bool Join(int port, bool owner)
        {
            // Steamworks creates or joins a lobby asynchronously and reports the result through a
            // callback. Here the call blocks until the lobby is created or joined, or until about
            // fifty tries 100 ms apart have failed.
            Port = port;
            IsOwner = owner;
            if (owner)
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                LocalId = AddMember();
                new Thread(() => { while (true) { var tcp = listener.AcceptTcpClient(); new Thread(() => Serve(tcp)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
                return InLobby = true;
            }
            for (int i = 0; i < 50 && !InLobby; i++)
            {
                try
                {
                    var tcp = new TcpClient();
                    tcp.Connect(IPAddress.Loopback, port);
                    _reader = new StreamReader(tcp.GetStream());
                    _writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
                    LocalId = new CSteamID(ulong.Parse(_reader.ReadLine()));
                    InLobby = true;
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return InLobby;
        }

        public static string GetLobbyData(string key)
        {
            if (!InLobby) return null;
            if (!IsOwner) return Unescape(Ask("L", key));
            // A key that is not set gives null here, while Steamworks' GetLobbyData gives an empty
            // string.
            lock (Gate) return Data.TryGetValue(key, out var v) ? v : null;
        }

        // Only the owner writes lobby data, as Steam allows.
        public static void SetLobbyData(string key, string value)
        {
            // Steamworks' SetLobbyData reports success as a bool. Here a call from a member, or
            // from outside a lobby, is dropped with no sign.
            if (!InLobby || !IsOwner) return;
            lock (Gate) Data[key] = value;
        }

        public static void SetMemberData(string key, string value)
        {
            if (!InLobby) return;
            if (!IsOwner) Ask("M", key, value);
            else SetMember(LocalId, key, value);
        }

        public static Dictionary<CSteamID, string> GetMemberData(string key)
        {
            var result = new Dictionary<CSteamID, string>();
            if (!InLobby) return result;
            string line = IsOwner ? EncodeMemberData(key) : Ask("A", key);
            foreach (string pair in (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=');
                result[new CSteamID(ulong.Parse(kv[0]))] = Unescape(kv[1]);
            }
            return result;
        }

        public static List<CSteamID> GetMembers()
        {
            if (!InLobby) return new List<CSteamID>();
            string line = IsOwner ? EncodeMembers() : Ask("W");
            return (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => new CSteamID(ulong.Parse(s))).ToList();
        }

        // Member: one request line, one answer line. The owner gone, the lobby is gone.
        private static string Ask(params string[] fields)
        {
            lock (Gate)
            {
                try
                {
                    _writer.WriteLine(string.Join(" ", fields.Select(Escape)));
                    string answer = _reader.ReadLine();
                    if (answer != null) return answer;
                }
                catch (IOException) { }
                InLobby = false;
                return null;
            }
        }

        // Owner: answers one member's requests until it leaves, then drops its data.
        private static void Serve(TcpClient tcp)
        {
            CSteamID id;
            lock (Gate) id = AddMember();
            try
            {
                var reader = new StreamReader(tcp.GetStream());
                var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
                writer.WriteLine(id.m_SteamID);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] f = line.Split(' ').Select(Unescape).ToArray();
                    switch (f[0])
                    {
                        case "L": writer.WriteLine(Escape(GetLobbyData(f[1]))); break;
                        case "M": SetMember(id, f[1], f[2]); writer.WriteLine("ok"); break;
                        case "A": writer.WriteLine(EncodeMemberData(f[1])); break;
                        default: writer.WriteLine(EncodeMembers()); break;
                    }
                }
            }
            catch (IOException) { }
            lock (Gate) Members.RemoveAll(m => m.Key.Equals(id));
            tcp.Close();
        }

        private static CSteamID AddMember()
        {
            // IDs are handed out in joining order, so the same player gets a different ID on each
            // join. On Steam a member's ID is its account's and stays the same.
            var id = new CSteamID(_nextId++);
            Members.Add(new KeyValuePair<CSteamID, Dictionary<string, string>>(id, new Dictionary<string, string>()));
            return id;
        }

        private static void SetMember(CSteamID id, string key, string value)
        {
            lock (Gate) Members.First(m => m.Key.Equals(id)).Value[key] = value;
        }

        private static string EncodeMemberData(string key)
        {
            lock (Gate) return string.Join(" ", Members.Where(m => m.Value.ContainsKey(key)).Select(m => m.Key.m_SteamID + "=" + Escape(m.Value[key])));
        }

        private static string EncodeMembers()
        {
            lock (Gate) return string.Join(" ", Members.Select(m => m.Key.m_SteamID));
        }

        // Fields travel URI-escaped (no spaces, '=' or line breaks); a lone "%" is null.
        private static string Escape(string s) => s == null ? "%" : Uri.EscapeDataString(s);

        private static string Unescape(string s) => s == null || s == "%" ? null : Uri.UnescapeDataString(s);
    }
}
