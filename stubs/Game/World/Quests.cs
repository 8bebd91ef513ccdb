// Stand-in for the game's quests (Il2CppScheduleOne.Quests) and world points of interest (Il2CppScheduleOne.Map.POI).
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.UI.Phone.Map;
using StubHost;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.Map
{
    // A point of interest: a marker (named after this object) in the map app's PoIContainer, with an IconContainer image.
    public class POI : MonoBehaviour
    {
        public const float MapScale = 2f;
        public string MainText = "";
        public RectTransform UI;
        public RectTransform IconContainer;

        protected virtual void Awake() { InitializeUI(); }

        public void InitializeUI()
        {
            if (UI != null || !PlayerSingleton<MapApp>.InstanceExists) return;
            var container = PlayerSingleton<MapApp>.Instance.PoIContainer;
            if (container == null) return;
            var ui = new GameObject(gameObject.name, typeof(RectTransform));
            ui.transform.SetParent(container, false);
            UI = (RectTransform)ui.transform;
            var icon = new GameObject("IconContainer", typeof(RectTransform));
            icon.transform.SetParent(UI, false);
            icon.AddComponent<Image>();
            IconContainer = (RectTransform)icon.transform;
            UpdatePosition();
        }

        public void UpdatePosition()
        {
            InitializeUI();
            if (UI != null) UI.anchoredPosition = new Vector2(transform.position.x, transform.position.z) * MapScale;
        }

        protected virtual void OnEnable() { if (UI != null) UI.gameObject.SetActive(true); }
        protected virtual void OnDisable() { if (UI != null) UI.gameObject.SetActive(false); }
        protected virtual void OnDestroy() { if (UI != null) Destroy(UI.gameObject); }
    }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Cancelled = 5 }

    // A quest and its entries; Begin/Complete/Cancel report QUEST events. All quests are in Quests.
    public class Quest : MonoBehaviour
    {
        public static readonly System.Collections.Generic.List<Quest> Quests = new System.Collections.Generic.List<Quest>();

        public string title = "";
        public string Description = "";
        public EQuestState QuestState = EQuestState.Inactive;
        public readonly System.Collections.Generic.List<QuestEntry> Entries = new System.Collections.Generic.List<QuestEntry>();

        protected virtual void Awake() { Quests.Add(this); }
        protected virtual void OnDestroy() { Quests.Remove(this); }

        public QuestEntry AddEntry(string entryTitle)
        {
            var go = new GameObject("Entry " + (Entries.Count + 1));
            go.transform.SetParent(transform, false);
            var e = go.AddComponent<QuestEntry>();
            e.ParentQuest = this;
            e.Title = entryTitle;
            Entries.Add(e);
            if (QuestState == EQuestState.Active) e.SetState(EQuestState.Active);
            return e;
        }

        public void Begin()
        {
            if (QuestState == EQuestState.Active) return;
            QuestState = EQuestState.Active;
            HostEvents.Emit("QUEST", "created " + title);
            foreach (var e in Entries) if (e.State == EQuestState.Inactive) e.SetState(EQuestState.Active);
        }

        public void Complete() { End(EQuestState.Completed, "completed "); }
        public void Cancel() { End(EQuestState.Cancelled, "cancelled "); }

        private void End(EQuestState state, string what)
        {
            if (QuestState == state) return;
            QuestState = state;
            foreach (var e in Entries) e.DestroyPoI();
            HostEvents.Emit("QUEST", what + title);
        }
    }

    // One objective line. While active it has a PoI at PoILocation (followed when AutoUpdatePoILocation) and a compass element.
    public class QuestEntry : MonoBehaviour
    {
        public Quest ParentQuest;
        public string Title = "";
        public EQuestState State = EQuestState.Inactive;
        public Transform PoILocation;
        public bool AutoUpdatePoILocation = true;
        public POI PoI;
        public RectTransform PoIIcon;
        public CompassManager.Element compassElement;

        public bool IsShown => PoI != null && PoI.gameObject.activeInHierarchy;

        protected virtual void Awake()
        {
            if (PoILocation != null) return;
            var loc = new GameObject("PoILocation");
            loc.transform.SetParent(transform, false);
            PoILocation = loc.transform;
        }

        public void SetEntryTitle(string newTitle)
        {
            if (Title == newTitle) return;
            Title = newTitle;
            if (PoI != null) PoI.MainText = newTitle;
            if (State == EQuestState.Active) HostEvents.Emit("QUEST", "entry " + newTitle);
        }

        public void SetPoILocation(Vector3 position)
        {
            PoILocation.position = position;
            if (AutoUpdatePoILocation) UpdatePoI();
        }

        public void SetState(EQuestState state)
        {
            if (State == state) return;
            State = state;
            if (state == EQuestState.Active)
            {
                CreatePoI();
                HostEvents.Emit("QUEST", "entry " + Title);
            }
            else
            {
                DestroyPoI();
                if (state == EQuestState.Completed) HostEvents.Emit("QUEST", "done " + Title);
                // A quest whose entries are all done is complete.
                if (state == EQuestState.Completed && ParentQuest != null && ParentQuest.QuestState == EQuestState.Active
                    && ParentQuest.Entries.TrueForAll(e => e.State == EQuestState.Completed)) ParentQuest.Complete();
            }
        }

        public void Complete() { SetState(EQuestState.Completed); }

        public void CreatePoI()
        {
            if (PoI != null) return;
            var go = new GameObject("POI_" + (ParentQuest != null ? ParentQuest.title + "_" : "") + Title);
            go.transform.position = PoILocation.position;
            PoI = go.AddComponent<POI>();
            PoI.MainText = Title;
            PoIIcon = PoI.IconContainer;
            var cm = Singleton<CompassManager>.Instance;
            if (cm != null)
            {
                var rect = new GameObject("CompassElement_" + Title, typeof(RectTransform));
                rect.AddComponent<Image>();
                compassElement = cm.AddElement(go.transform, (RectTransform)rect.transform, true);
            }
        }

        // A finished entry's marker is destroyed; its compass element stays in the compass's list with a gone target.
        public void DestroyPoI()
        {
            compassElement = null;
            if (PoI != null) Destroy(PoI.gameObject);
            PoI = null;
            PoIIcon = null;
        }

        // Per frame (Unity Update): the PoI follows PoILocation while AutoUpdatePoILocation.
        public void UpdatePoI()
        {
            if (PoI == null || !AutoUpdatePoILocation) return;
            PoI.transform.position = PoILocation.position;
            PoI.UpdatePosition();
        }

        protected virtual void Update() { UpdatePoI(); }
    }
}
