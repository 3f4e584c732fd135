/*
 * Postfix hook, going by its Harmony parameter names (__0 is the first argument): when the feature
 * is enabled, it adds the employee-access checkbox for the opened storage and logs any failure
 * instead of throwing.
 */
using System ;
using HarmonyLib ;
using MelonLoader ;
using Il2CppScheduleOne.ObjectScripts ;
using Il2CppScheduleOne.UI ;
using UnityEngine ;
using UnityEngine.UI ;
using Il2CppTMPro ;

namespace SmartStorage;

internal static class StorageMenuPatch
{
    internal static void OpenPostfix(StorageMenu __instance, Il2CppScheduleOne.Storage.StorageEntity __0)
    {
        if (Config.Enabled == null || !Config.Enabled.Value) return ;
        try { StorageToggleUI.Show(__instance, __0) ; }
        catch (Exception e) { Log.Warning("[The Employees Know] Storage menu toggle failed: " + e.Message) ; }
    }
}
