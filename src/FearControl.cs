/*
 * Makes an NPC run away from a given world point and play a scared voice line, guarding each game
 * call separately so one failure does not skip the rest.
 */
using System;
using UnityEngine;
using Il2CppScheduleOne.NPCs;

namespace PSYCHOPATH
{
    internal static class FearControl
    {
        public static void MakeFlee(NPC npc, Vector3 fromPos)
        {
            try
            {
                if (npc == null) return;
                Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour beh =
                    npc.Behaviour;
                // A missing Behaviour or FleeBehaviour skips fleeing but still reaches the voice
                // line below.
                Il2CppScheduleOne.NPCs.Behaviour.FleeBehaviour flee =
                    beh != null ? beh.FleeBehaviour : null;
                if (flee != null)
                {
                    // Set the point to flee FROM (typically the player's body position).
                    try { flee.SetPointToFlee(fromPos); } catch { }
                    // Runs after the flee point is set and before StartFlee, and each call
                    // swallows its own exception.
                    try
                    {
                        ((Il2CppScheduleOne.NPCs.Behaviour.Behaviour)flee).Enable_Networked();
                    }
                    catch { }
                    try { flee.StartFlee(); } catch { }
                }
                // Scared vocal reaction.
                try { npc.PlayVO(Il2CppScheduleOne.VoiceOver.EVOLineType.Scared, true); } catch { }
            }
            catch (Exception ex)
            {
                // Only errors outside the inner guards, such as reading npc.Behaviour, are logged
                // here.
                PPLog.Warn("FearControl.MakeFlee: " + ex.Message);
            }
        }

    }
}
