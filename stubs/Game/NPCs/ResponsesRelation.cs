// Stand-in for the game's NPC reactions (Il2CppScheduleOne.NPCs.Responses) and relationship data (Il2CppScheduleOne.NPCs.Relation).
using UnityEngine;

namespace Il2CppScheduleOne.NPCs.Responses
{
    public class NPCResponses : MonoBehaviour
    {
        public NPC npc;
    }

    public class NPCResponses_Civilian : NPCResponses
    {
        public enum EAttackResponse { None, nothing }

        public bool OverrideThreatResponses;
        public EAttackResponse ThreatResponseOverride = EAttackResponse.None;
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData
    {
        public enum EUnlockType { DirectApproach, Recommendation }

        public bool Unlocked;
        public EUnlockType UnlockType;

        /// <summary>
        /// The notify argument is not used here, so an unlock only sets the two fields.
        /// </summary>
        public void Unlock(EUnlockType type, bool notify = true)
        {
            if (Unlocked) return;
            Unlocked = true;
            UnlockType = type;
        }
    }
}
