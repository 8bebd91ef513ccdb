// Stand-in for the game's special NPC classes: Mick, Supplier, Employee and PoliceOfficer.
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;

namespace Il2CppScheduleOne.NPCs.CharacterClasses
{
    public class Mick : NPC { }
}

namespace Il2CppScheduleOne.Economy
{
    public class Supplier : NPC { }
}

namespace Il2CppScheduleOne.Employees
{
    public class Employee : NPC { }
}

namespace Il2CppScheduleOne.Police
{
    public class PoliceOfficer : NPC
    {
        public PursuitBehaviour PursuitBehaviour;
        public BodySearchBehaviour BodySearchBehaviour;
    }
}
