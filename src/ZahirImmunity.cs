/*
 * Shields ZahirNPC through Harmony prefixes that return false for its components, which makes
 * Harmony skip the original method. The NPCHealth guards share ZahirImmunity.IsZahir, and the
 * voice guard asks ZahirNPC about the emitter.
 */
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.VoiceOver;

namespace PSYCHOPATH
{
    // The Zahir takes no damage, cannot die or be knocked out, and plays
    // no voice lines.

    internal static class ZahirImmunity
    {
        internal static bool IsZahir(NPCHealth hp)
        {
            // Any exception, such as from a destroyed object, counts as not the Zahir, so the
            // game's normal handling runs.
            try { NPC npc = hp != null ? hp.npc : null; return npc != null && ZahirNPC.IsZahir(npc); }
            catch { return false; }
        }
    }

    [HarmonyPatch(typeof(NPCHealth), nameof(NPCHealth.TakeDamage))]
    internal static class ZahirTakeDamageGuard
    {
        private static bool Prefix(NPCHealth __instance) => !ZahirImmunity.IsZahir(__instance);
    }

    [HarmonyPatch(typeof(NPCHealth), nameof(NPCHealth.Die))]
    internal static class ZahirDieGuard
    {
        /// <summary>
        /// Harmony still runs postfixes when a prefix skips the original, so SprayOnDeathPatch is
        /// reached for the Zahir and returns on its own IsZahir check.
        /// </summary>
        private static bool Prefix(NPCHealth __instance) => !ZahirImmunity.IsZahir(__instance);
    }

    [HarmonyPatch(typeof(NPCHealth), nameof(NPCHealth.KnockOut))]
    internal static class ZahirKnockOutGuard
    {
        private static bool Prefix(NPCHealth __instance) => !ZahirImmunity.IsZahir(__instance);
    }

    /// <summary>The Zahir plays no voice lines.</summary>
    [HarmonyPatch(typeof(VOEmitter), nameof(VOEmitter.Play),
        new System.Type[] { typeof(EVOLineType) })]
    internal static class ZahirVoiceSilencer
    {
        private static bool Prefix(VOEmitter __instance)
        {
            // The emitter is matched by ZahirNPC.IsZahirEmitter, since a VOEmitter carries no
            // NPCHealth for IsZahir to check.
            try { if (ZahirNPC.IsZahirEmitter(__instance)) return false; }
            catch { /* fail-open */ }
            return true;
        }
    }
}
