// Stand-in for the game's NPC core (Il2CppScheduleOne.NPCs): NPC, its data, registry, inventory, animation and schedule parts.
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.VoiceOver;
using StubHost;
using UnityEngine;
using AvatarT = Il2CppScheduleOne.AvatarFramework.Avatar;
using NPCBehaviourT = Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : Il2CppFishNet.Object.NetworkBehaviour
    {
        public string ID;
        public string FirstName;
        public string LastName;
        public string FullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;

        public NPCData NPCData = new NPCData();
        public NPCHealth Health;
        public NPCMovement Movement;
        public NPCBehaviourT Behaviour;
        public AvatarT Avatar;
        public NPCResponses Responses;
        public NPCInventory Inventory;
        public NPCRelationData RelationData = new NPCRelationData();
        public VOEmitter VoiceOverEmitter;
        public Il2CppScheduleOne.Messaging.MSGConversation MSGConversation;
        public bool HasUmbrella;

        public bool isInBuilding;
        public NPCEnterableBuilding CurrentBuilding;
        public bool IsVisible = true;

        public Sprite MugshotSprite => NPCData.Appearance.Mugshot;
        public bool IsConscious => Health == null || (!Health.IsDead && !Health.IsKnockedOut);

        public void PlayVO(EVOLineType lineType, bool onlyIfNotPlaying = false)
        {
            if (VoiceOverEmitter != null) VoiceOverEmitter.Play(lineType);
        }

        // Hidden NPCs keep their object (and registry entry); only the body is switched off.
        public void SetVisible(bool visible, bool networked = false)
        {
            if (Avatar != null && Avatar.gameObject.activeSelf != visible) Avatar.gameObject.SetActive(visible);
            if (IsVisible == visible) return;
            IsVisible = visible;
            // The SHOWN or HIDDEN report through HostEvents is this stub's own hook, sent only
            // when IsVisible actually changes, while the avatar's active state is brought in line
            // on every call.
            HostEvents.Emit(visible ? "SHOWN" : "HIDDEN", ID);
        }

        public void SetVisible_Networked(bool visible) => SetVisible(visible, true);

        public void ExitBuilding(NPCEnterableBuilding building)
        {
            if (!isInBuilding) return;
            isInBuilding = false;
            CurrentBuilding = null;
            SetVisible(true, true);
        }

        public void ExitBuilding(string buildingGUID)
        {
            if (!isInBuilding) return;
            if (!string.IsNullOrEmpty(buildingGUID) && CurrentBuilding != null && CurrentBuilding.GUID != buildingGUID) return;
            ExitBuilding(CurrentBuilding);
        }
    }

    // The per-NPC settings the game keeps beside the components.
    public class NPCData
    {
        public HealthData Health = new HealthData();
        public BehaviourData Behaviour = new BehaviourData();
        public AppearanceData Appearance = new AppearanceData();

        public class HealthData
        {
            public bool Invincible;
            public bool CanRevive = true;
        }

        public class BehaviourData
        {
            public bool CanCallPolice = true;
            public float DefaultAggression;
            public bool IgnorePhysicsImpacts;
            public bool IgnoreCombatImpacts;
        }

        public class AppearanceData
        {
            public Sprite Mugshot;
        }
    }

    public class NPCManager : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new Il2CppSystem.Collections.Generic.List<NPC>();

        public static NPC GetNPC(string id)
        {
            for (int i = 0; i < NPCRegistry.Count; i++)
            {
                var n = NPCRegistry[i];
                if (n != null && n.ID == id) return n;
            }
            return null;
        }
    }

    public class NPCInventory : MonoBehaviour
    {
        public NPC npc;
        public InteractableObject _interactable;
    }

    // Locomotion animation driver (walk/idle clips); holds its state only.
    public class NPCAnimation : MonoBehaviour
    {
        public NPC npc;
    }

    public class NPCScheduleManager : MonoBehaviour
    {
        public NPC npc;
        public bool ScheduleEnabled = true;

        public void EnableSchedule() { ScheduleEnabled = true; }

        public void DisableSchedule()
        {
            ScheduleEnabled = false;
            if (npc != null && npc.Movement != null) npc.Movement.Stop();
        }
    }
}
