using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;

namespace PSYCHOPATH
{
    /// <summary>
    /// Keeps contract-killed bodies down: while <c>ModConfig.KeepBodiesDown</c>
    /// is on, the vanilla DeadBehaviour handlers (OnActiveTick, SleepStart,
    /// EnterMedicalCentre) are skipped for NPCs the kill registry marks as
    /// contract-dead. Never applied while a reset is pending.
    /// </summary>
    internal static class KeepBodiesDown
    {
        /// <summary>
        /// Returning true lets the vanilla handler run and false skips it. Any failure falls back
        /// to true, so a body is never held down by mistake.
        /// </summary>
        internal static bool RunVanilla(DeadBehaviour beh)
        {
            // Never during a pending reset.
            if (!(ModConfig.Enabled && ModConfig.KeepBodiesDown) || PsychoState.ResetPending) return true;
            try
            {
                NPC npc = NpcOf(beh);
                if (npc != null && KillRegistry.IsContractDead(npc)) return false; // suppress the vanilla handler
            }
            catch { /* fail-open */ }
            return true;
        }

        private static NPC NpcOf(DeadBehaviour beh)
        {
            // GetComponentInParent also searches the behaviour's own object, then its ancestors.
            // This finds the NPC when the DeadBehaviour sits under the NPC's hierarchy.
            try { return beh != null ? beh.gameObject.GetComponentInParent<NPC>() : null; }
            catch { return null; }
        }

        /// <summary>
        /// Returns null when the name is not found or lookup throws. Each guard's Prepare then
        /// skips its patch.
        /// </summary>
        internal static MethodBase Resolve(string method)
        {
            try { return AccessTools.Method(typeof(DeadBehaviour), method); }
            catch { return null; }
        }
    }

    // ---- DeadBehaviour (de)activation guards --------------------------
    [HarmonyPatch]
    internal static class DeadBody_OnActiveTick_Guard
    {
        private static MethodBase TargetMethod() => KeepBodiesDown.Resolve("OnActiveTick");
        private static bool Prepare() => TargetMethod() != null;
        [HarmonyPrefix]
        private static bool Prefix(DeadBehaviour __instance) => KeepBodiesDown.RunVanilla(__instance);
    }

    [HarmonyPatch]
    internal static class DeadBody_SleepStart_Guard
    {
        private static MethodBase TargetMethod() => KeepBodiesDown.Resolve("SleepStart");
        private static bool Prepare() => TargetMethod() != null;
        [HarmonyPrefix]
        private static bool Prefix(DeadBehaviour __instance) => KeepBodiesDown.RunVanilla(__instance);
    }

    [HarmonyPatch]
    internal static class DeadBody_EnterMedicalCentre_Guard
    {
        private static MethodBase TargetMethod() => KeepBodiesDown.Resolve("EnterMedicalCentre");
        private static bool Prepare() => TargetMethod() != null;
        [HarmonyPrefix]
        private static bool Prefix(DeadBehaviour __instance) => KeepBodiesDown.RunVanilla(__instance);
    }
}
