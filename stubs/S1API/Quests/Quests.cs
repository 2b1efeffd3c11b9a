// Stand-in for the modding library's quests (S1API.Quests and its Constants / Identifiers namespaces) over the game's quest list.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using S1API.Internal.Abstraction;
using S1API.Quests.Constants;
using UnityEngine;
using GameQuest = ScheduleOne.Quests.Quest;
using GameQuestEntry = ScheduleOne.Quests.QuestEntry;
using EQuestState = ScheduleOne.Quests.EQuestState;

namespace S1API.Quests.Constants
{
    // Same order as the game's EQuestState (QuestEntry.State casts it).
    public enum QuestState { Inactive, Active, Completed }
}

namespace S1API.Quests.Identifiers
{
    public partial interface IQuestIdentifier { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class QuestNameAttribute : Attribute
    {
        public QuestNameAttribute(string name) { }
    }
}

namespace S1API.Quests
{
    public abstract partial class Quest : Saveable
    {
        internal readonly GameQuest S1Quest;
        public string GUID { get; internal set; }
        public string Name => Title;
        public List<QuestEntry> QuestEntries { get; } = new List<QuestEntry>();

        protected virtual string Title => GetType().Name;
        protected virtual string Description => string.Empty;
        protected virtual bool AutoBegin => true;
        protected virtual Sprite QuestIcon => null;
        internal bool AutoBeginInternal => AutoBegin;

        protected Quest()
        {
            S1Quest = new GameObject("Quest " + Title).AddComponent<GameQuest>();
            S1Quest.title = Title;
        }

        protected QuestEntry AddEntry(string title)
        {
            var entry = new QuestEntry(S1Quest.AddEntry(title));
            QuestEntries.Add(entry);
            return entry;
        }

        public void Begin() => S1Quest.Begin();
    }

    public partial class QuestEntry
    {
        internal GameQuestEntry S1QuestEntry;
        public event Action OnComplete;

        internal QuestEntry(GameQuestEntry entry)
        {
            S1QuestEntry = entry;
            entry.onStateChanged += () => { if (entry.State == EQuestState.Completed) OnComplete?.Invoke(); };
        }

        public QuestState State => (QuestState)(int)S1QuestEntry.State;

        public Vector3 POIPosition
        {
            get => S1QuestEntry.PoILocation != null ? S1QuestEntry.PoILocation.position : Vector3.zero;
            set
            {
                if (S1QuestEntry.PoILocation == null)
                {
                    var poi = new GameObject("POI");
                    poi.transform.SetParent(S1QuestEntry.transform, false);
                    S1QuestEntry.PoILocation = poi.transform;
                }
                S1QuestEntry.PoILocation.position = value;
            }
        }

        public void ClearPOI() => S1QuestEntry.PoILocation = null;
        public void Begin() => S1QuestEntry.Begin();
        public void Complete() => S1QuestEntry.Complete();
    }

    public static partial class QuestManager
    {
        public static readonly List<Quest> Quests = new List<Quest>();

        public static T CreateQuest<T>(string guid = null) where T : Quest => (T)CreateQuest(typeof(T), guid, true);

        private static Quest CreateQuest(Type type, string guid, bool begin)
        {
            var quest = (Quest)Activator.CreateInstance(type, true);
            quest.GUID = string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid;
            quest.S1Quest.GUID = quest.GUID;
            Quests.Add(quest);
            if (begin && quest.AutoBeginInternal) quest.Begin();
            return quest;
        }

        public static Quest GetQuestByGuid(string guid)
        {
            Quests.RemoveAll(q => q.S1Quest == null);
            return Quests.Find(q => q.GUID == guid);
        }

        public static Quest GetQuestByName(string name)
        {
            Quests.RemoveAll(q => q.S1Quest == null);
            return Quests.Find(q => q.Name == name);
        }

        private sealed class QuestRecord
        {
            public string Type;
            public string Guid;
            public EQuestState State;
            public List<EQuestState> Entries = new List<EQuestState>();
        }

        internal static void SaveAll(string dir)
        {
            Quests.RemoveAll(q => q.S1Quest == null);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            foreach (var quest in Quests)
            {
                var record = new QuestRecord { Type = quest.GetType().AssemblyQualifiedName, Guid = quest.GUID, State = quest.S1Quest.State };
                foreach (var entry in quest.QuestEntries) record.Entries.Add(entry.S1QuestEntry.State);
                File.WriteAllText(Path.Combine(dir, quest.GUID + ".json"), JsonConvert.SerializeObject(record, Formatting.Indented));
            }
        }

        internal static void LoadAll(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                var record = JsonConvert.DeserializeObject<QuestRecord>(File.ReadAllText(file));
                var type = Type.GetType(record.Type);
                if (type == null || GetQuestByGuid(record.Guid) != null) continue;
                var quest = CreateQuest(type, record.Guid, false);
                quest.S1Quest.SetQuestState(record.State);
                for (int i = 0; i < record.Entries.Count && i < quest.QuestEntries.Count; i++)
                    quest.QuestEntries[i].S1QuestEntry.State = record.Entries[i];
            }
        }
    }
}
