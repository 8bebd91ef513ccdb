using HarmonyLib;
using Il2CppScheduleOne.UI.Compass;
using UnityEngine;

namespace PSYCHOPATH
{
    /// <summary>
    /// Guards against the vanilla <see cref="CompassManager.UpdateElements"/>
    /// NullReferenceException caused by half-initialized compass elements
    /// whose target transform or rect is null or destroyed:
    ///   1. <see cref="CompassManager.AddElement"/> with a null transform is
    ///      skipped (logged a limited number of times).
    ///   2. Dead/half elements are pruned out of <c>CompassManager.elements</c>
    ///      before the native UpdateElements loop runs.
    /// </summary>
    [HarmonyPatch(typeof(CompassManager), nameof(CompassManager.AddElement),
        new System.Type[] { typeof(Transform), typeof(RectTransform), typeof(bool) })]
    internal static class Compass_AddElement_Guard
    {
        // Caps the skip message at five log lines. The count is never refilled, so later skips are
        // silent.
        private static int _budget = 5;

        [HarmonyPrefix]
        private static bool Prefix(Transform transform, ref CompassManager.Element __result)
        {
            bool bad = false;
            // Unity objects that have been destroyed compare equal to null, so destroyed
            // transforms are skipped too. A comparison that throws is also treated as bad.
            try { if (transform == null) bad = true; } catch { bad = true; }
            if (!bad) return true;   // real transform, let vanilla run

            __result = null;
            if (_budget > 0) { _budget--; PPLog.Debug("Compass.AddElement null transform skipped (NRE guard)."); }
            return false;            // skip the original so the element is never added
        }
    }

    [HarmonyPatch(typeof(CompassManager), nameof(CompassManager.UpdateElements))]
    internal static class Compass_UpdateElements_Prune
    {
        [HarmonyPrefix]
        private static void Prefix(CompassManager __instance)
        {
            try
            {
                if (__instance == null) return;
                Il2CppSystem.Collections.Generic.List<CompassManager.Element> list = __instance.elements;
                if (list == null || list.Count == 0) return;
                // Walks from the end so that RemoveAt(i) does not shift elements the loop has not
                // visited yet.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    CompassManager.Element e = list[i];
                    bool drop = (e == null);
                    // Drops the element when its target or rect is null or destroyed, or when
                    // reading it throws.
                    if (!drop) { try { if (e.TargetTransform == null) drop = true; } catch { drop = true; } }
                    if (!drop) { try { if (e.Rect == null) drop = true; } catch { drop = true; } }
                    if (drop) { try { list.RemoveAt(i); } catch { } }
                }
            }
            catch { /* fail-open */ }
        }
    }
}
