// Stand-in for the game's DialogueController (Il2CppScheduleOne.Dialogue): an NPC's talk prompt that greets the player.
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;

namespace Il2CppScheduleOne.Dialogue
{
    public class DialogueController : MonoBehaviour
    {
        public NPC npc;
        public InteractableObject IntObj;

        // Wired to IntObj.onInteractStart: a disabled controller does not talk.
        public void Interacted()
        {
            if (!enabled || npc == null || !npc.IsConscious) return;
            npc.PlayVO(EVOLineType.Greeting);
        }
    }
}
