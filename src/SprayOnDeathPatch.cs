using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.UI.Compass;
using UnityEngine;

namespace PSYCHOPATH
{
    /// <summary>
    /// On an NPC's death (host only): if the victim is the current ritual
    /// target, spawns ground graffiti at the body — following the body's
    /// spine rigidbody or center point when available, otherwise at its
    /// position — and then reports the death to the kill quest logic.
    /// </summary>
    [HarmonyPatch(typeof(NPCHealth), nameof(NPCHealth.Die))]
    internal static class SprayOnDeathPatch
    {   // server-only, host semantics
        /// <summary>
        /// Runs after the vanilla Die, and only reacts when that death is reported on the host.
        /// </summary>
        private static void Postfix(NPCHealth __instance)
        {
            try
            {
                if (!ModConfig.Enabled || !ModConfig.SpawnOnDeath) return;
                if (!PsychoAuthority.IsServer) return;             // host-only: spray is server-authority
                if (KillRegistry.Restoring) return;                // replay must not mint new graffiti
                if (__instance == null) return;
                NPC npc = __instance.npc;
                if (npc == null) return;
                // ZahirDieGuard skips the original Die, but Harmony still runs postfixes. Without
                // this check the Zahir would be sprayed and reported as dead.
                if (ZahirNPC.IsZahir(npc)) return;
                Transform victim = null;
                // The victim transform may stay null if reading it throws. Graffiti is still
                // spawned.
                try { victim = npc.transform; } catch { }
                bool isTarget = false;
                try { isTarget = PsychoState.RitualRequired && NpcIdentity.Matches(npc, PsychoState.CurrentTargetName); }
                catch { isTarget = false; }
                if (isTarget)
                {
                    // Prefers a transform on the ragdoll so the graffiti can follow where the body
                    // settles. It falls back to a fixed point only when none exists.
                    Transform tracker = ResolveBodyTracker(npc);    // moves WITH the body
                    if (tracker != null) GroundGraffiti.SpawnAtBodySettled(tracker, victim);
                    else                 GroundGraffiti.SpawnAtBody(ResolveBodyPosition(npc), victim);
                }

                // Every death is reported to the kill quest logic.
                try { KillQuestManager.NotifyNpcDied(npc); } catch { }
            }
            catch (System.Exception ex) { PPLog.Error("SprayOnDeath.Postfix: " + ex.Message); }
        }

        /// <summary>
        /// Spine rigidbody first, then the center point. Returns null when the avatar has neither.
        /// </summary>
        private static Transform ResolveBodyTracker(NPC npc)
        {
            try
            {
                Il2CppScheduleOne.AvatarFramework.Avatar av = npc.Avatar;
                if (av != null)
                {
                    try { Rigidbody rb = av.MiddleSpineRB; if (rb != null) return rb.transform; } catch { }
                    try { Transform cp = av.CenterPointTransform; if (cp != null) return cp; } catch { }
                }
            }
            catch { }
            return null;
        }

        private static Vector3 ResolveBodyPosition(NPC npc)
        {
            try
            {
                Il2CppScheduleOne.AvatarFramework.Avatar av = npc.Avatar;
                if (av != null)
                {
                    Transform cp = av.CenterPointTransform;
                    if (cp != null) return cp.position;
                }
            }
            catch { }
            // Vector3.zero is the last resort when even the NPC's own transform cannot be read.
            try { return npc.transform.position; } catch { return Vector3.zero; }
        }
    }
}
