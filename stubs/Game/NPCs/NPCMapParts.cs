// Stand-in for the game's NPC map parts (Il2CppScheduleOne.Map): an NPC's map marker and the buildings NPCs enter.
using Il2CppScheduleOne.NPCs;

namespace Il2CppScheduleOne.Map
{
    // Sits on the NPC's own object, so its marker in the map app's PoIContainer carries the NPC object's name.
    public class NPCPoI : POI
    {
        public NPC npc;
    }

    public class NPCEnterableBuilding : UnityEngine.MonoBehaviour
    {
        public string GUID = System.Guid.NewGuid().ToString();
    }
}
