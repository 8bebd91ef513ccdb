// Stand-in for S1API's quest wrappers (S1API.Quests) over the game's Quest/QuestEntry (which report the QUEST events).
using System;
using System.Collections.Generic;
using UnityEngine;
using S1Quests = Il2CppScheduleOne.Quests;

namespace S1API.Quests
{
    public static class QuestManager
    {
        // Every quest made through S1API in this process, oldest first.
        public static readonly List<Quest> Quests = new List<Quest>();

        public static T CreateQuest<T>(string guid = null) where T : Quest, new()
        {
            var quest = new T();
            quest.GUID = string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid;
            Quests.Add(quest);
            quest.Created();
            return quest;
        }
    }

    public abstract class Quest
    {
        public readonly S1Quests.Quest S1Quest;
        public readonly List<QuestEntry> QuestEntries = new List<QuestEntry>();
        public string GUID { get; internal set; }
        public Sprite Icon { get; private set; }

        protected abstract string Title { get; }
        protected abstract string Description { get; }
        protected virtual bool AutoBegin => true;
        protected virtual Sprite QuestIcon => null;

        protected Quest()
        {
            var go = new GameObject("Quest_" + Title);
            S1Quest = go.AddComponent<S1Quests.Quest>();
            S1Quest.title = Title;
            S1Quest.Description = Description;
        }

        internal void Created()
        {
            Icon = QuestIcon;
            if (AutoBegin) Begin();
        }

        protected QuestEntry AddEntry(string title)
        {
            var entry = new QuestEntry(S1Quest.AddEntry(title));
            QuestEntries.Add(entry);
            return entry;
        }

        public void Begin() => S1Quest.Begin();
        public void Complete() => S1Quest.Complete();
        public void Cancel() => S1Quest.Cancel();
    }

    public class QuestEntry
    {
        // The game's entry; QuestPoi (src) finds it by this field name.
        public readonly S1Quests.QuestEntry S1QuestEntry;

        internal QuestEntry(S1Quests.QuestEntry entry)
        {
            S1QuestEntry = entry;
        }

        public string Title
        {
            get => S1QuestEntry.Title;
            set => S1QuestEntry.SetEntryTitle(value);
        }

        public Vector3 POIPosition
        {
            get => S1QuestEntry.PoILocation.position;
            set => S1QuestEntry.SetPoILocation(value);
        }

        public void Complete() => S1QuestEntry.Complete();
    }
}
