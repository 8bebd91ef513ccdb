using System.Reflection;
using HarmonyLib;

namespace PSYCHOPATH
{
    /// <summary>
    /// On clients, forces S1API's <c>ContactsAppPatches.HasCustomNpcTypes</c>
    /// to report false so the contacts app takes the vanilla path there; the
    /// host keeps S1API's own answer. The patch is only applied where that
    /// S1API type and method exist.
    /// </summary>
    [HarmonyPatch]
    internal static class ContactsVanillaOnClientPatch
    {
        // Resolved by name: the patch no-ops cleanly where the S1API type
        // does not exist.
        private static MethodBase TargetMethod()
        {
            try
            {
                System.Type t =
                    AccessTools.TypeByName("S1API.Internal.Patches.ContactsAppPatches");
                return t == null ? null : AccessTools.Method(t, "HasCustomNpcTypes");
            }
            catch { return null; }
        }

        /// <summary>
        /// Harmony calls Prepare before patching. Returning false skips this patch class when the
        /// S1API method is not found.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(ref bool __result)
        {
            // Any exception leaves __result as S1API computed it.
            try
            {
                // Clients only: the host keeps S1API's result.
                if (!PsychoAuthority.IsServer) __result = false;
            }
            catch { /* fail-open */ }
        }
    }
}
