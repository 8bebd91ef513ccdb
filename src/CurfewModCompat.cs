/*
 * Lazily answers, on the first read of ForeignPatchesActive, whether either watched game method
 * has Harmony patches. It then reuses that answer until Reset clears both flags.
 */
using HarmonyLib;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.ObjectScripts;
using HarmonyX = HarmonyLib.Harmony;
using System;
using System.Reflection;

namespace PSYCHOPATH;

/// <summary>
/// Detects third-party Harmony patches on VMSBoard.SetText or
/// CurfewManager.OnUncappedMinPass, judged only from Harmony patch info.
/// The result is cached until Reset.
/// </summary>
internal static class CurfewModCompat
{
    private static bool _checked;
    private static bool _foreign;

    public static bool ForeignPatchesActive
    {
        get
        {
            if (!_checked) Detect();
            return _foreign;
        }
    }

    public static void Reset()
    {
        _checked = false;
        _foreign = false;
    }

    private static void Detect()
    {
        // Set before the scan, so a scan that throws still caches false instead of rescanning on
        // every read.
        _checked = true;
        _foreign = false;
        try
        {
            if (HasForeignPatch(typeof(VMSBoard), "SetText")
                || HasForeignPatch(typeof(CurfewManager), "OnUncappedMinPass"))
                _foreign = true;
        }
        catch { /* leave false */ }
    }

    private static bool HasForeignPatch(Type type, string methodName)
    {
        try
        {
            // Every overload with the given name is checked, public or not, instance or static,
            // and the first patched one ends the search.
            MethodInfo[] methods = type.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo m = methods[i];
                if (m == null || m.Name != methodName) continue;
                Patches pi = null;
                try { pi = HarmonyX.GetPatchInfo(m); }
                catch { }
                if (pi == null) continue;
                // Patches of all three kinds add up; for example, a lone postfix gives n = 1,
                // which is enough to report true.
                int n = (pi.Prefixes != null ? pi.Prefixes.Count : 0)
                      + (pi.Postfixes != null ? pi.Postfixes.Count : 0)
                      + (pi.Transpilers != null ? pi.Transpilers.Count : 0);
                if (n > 0) return true;
            }
        }
        catch { }
        return false;
    }
}
