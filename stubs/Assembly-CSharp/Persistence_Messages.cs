// Stand-in for the game's ScheduleOne.Persistence of NPC conversations (Assembly-CSharp): NPCs/<id>/MSGConversation.txt, a message a line.
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using ScheduleOne.Messaging;
using ScheduleOne.NPCs;

namespace ScheduleOne.Persistence
{
    public static partial class ConversationSaves
    {
        public const string FileName = "MSGConversation.txt";

        // Histories read from the save, handed to each NPC's conversation as it is created.
        public static readonly Dictionary<string, List<Message>> Loaded = new Dictionary<string, List<Message>>();

        public static void Save(string mainPath)
        {
            foreach (var npc in NPCManager.NPCRegistry)
            {
                if (npc == null || npc.MSGConversation == null || npc.MSGConversation.messageHistory.Count == 0) continue;
                string dir = Path.Combine(mainPath, "NPCs", npc.ID);
                Directory.CreateDirectory(dir);
                File.WriteAllLines(Path.Combine(dir, FileName), npc.MSGConversation.messageHistory.Select(m => m.sender + " " + Uri.EscapeDataString(m.text ?? "")));
            }
        }

        public static void Load(IEnumerable<string> npcFolders)
        {
            foreach (string dir in npcFolders)
            {
                string file = Path.Combine(dir, FileName);
                if (!File.Exists(file)) continue;
                Loaded[Path.GetFileName(dir)] = File.ReadAllLines(file).Select(l => l.Split(' '))
                    .Select(p => new Message(Uri.UnescapeDataString(p[1]), (Message.ESenderType)Enum.Parse(typeof(Message.ESenderType), p[0]))).ToList();
            }
        }
    }
}
