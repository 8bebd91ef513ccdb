// Stand-in for the game's voice-over emitter (Il2CppScheduleOne.VoiceOver): an NPC speaking a line type.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.NPCs;
using StubHost;
using UnityEngine;

namespace Il2CppScheduleOne.VoiceOver
{
    public enum EVOLineType { Greeting = 0, Scared = 4, Angry = 6 }

    public class VOEmitter : MonoBehaviour
    {
        public EVOLineType LastLine { get; private set; }

        // The line is heard through the emitter's AudioSource; a muted source says nothing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(EVOLineType lineType)
        {
            var src = GetComponent<AudioSource>();
            if (src != null && src.mute) return;
            LastLine = lineType;
            var npc = GetComponentInParent<NPC>(true);
            HostEvents.Emit("VO", (npc != null ? npc.ID : name) + " " + lineType);
        }
    }
}
