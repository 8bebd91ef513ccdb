using HarmonyLib;
using Il2CppScheduleOne.NPCs.Behaviour;

namespace PSYCHOPATH
{
    /// <summary>
    /// Hardcore quest mode: a body search that would come back clear turns
    /// into an arrest when the player carries a weapon.
    /// </summary>
    [HarmonyPatch(typeof(BodySearchBehaviour), "ConcludeSearch")]
    internal static class WeaponSearchPatch
    {
        /// <summary>
        /// Harmony binds this by parameter name to ConcludeSearch's clear argument. Setting it
        /// false before the original runs turns a clear search into a failed one.
        /// </summary>
        private static void Prefix(ref bool clear)
        {
            try
            {
                if (!PsychoState.HardcoreMode) return;
                if (!ModConfig.QuestKillMode) return;
                // Only a clear result is changed; a search that already failed is left as it is.
                if (!clear) return;
                if (!HardcoreRules.PlayerHasWeapon()) return;
                clear = false;
                try { NotifyHelper.Banner("Carrying a weapon is illegal — you're under arrest.", 5f); } catch { }
                PPLog.Debug("Hardcore: body search concluded with a weapon in the hotbar -> forced arrest.");
            }
            catch (System.Exception ex) { PPLog.Debug("WeaponSearchPatch.Prefix: " + ex.Message); }
        }
    }
}
