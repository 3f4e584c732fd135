/*
 * Installs each Harmony hook at startup through Patch, which finds the target method by name and,
 * when given, by its exact parameter types. The hooks cover the storage menu opening, recipe
 * selection on stations, botanist supply lookups and grow checks, the employee tick used by the
 * botanist scheduler, and the chemist and packager update loops. A target that cannot be found or
 * patched is logged as a warning and skipped, so the remaining hooks still install.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using MelonLoader;

namespace SmartStorage;

/// <summary>
/// The Harmony patches applied to the game.
/// </summary>
internal static class Patcher
{
    internal static void Apply(HarmonyLib.Harmony harmony)
    {
        // The parameter array pins the overload. If the signature changes, the lookup fails and
        // the hook is skipped with a warning.
        Patch(harmony, typeof(StorageMenu), "Open",
            new Type[] { typeof(StorageEntity), typeof(Il2CppSystem.Action) }, null,
            new HarmonyMethod(typeof(StorageMenuPatch), nameof(StorageMenuPatch.OpenPostfix)));

        // Postfix only, so it runs after the station's recipe field has set its recipe.
        Patch(harmony, typeof(StationRecipeField), "SetRecipe",
            new Type[] { typeof(StationRecipe), typeof(bool) }, null,
            new HarmonyMethod(typeof(ChemistryFilters), nameof(ChemistryFilters.SetRecipePostfix)));

        // Botanist: make growing see and fetch the contents of permitted storages.
        Patch(harmony, typeof(Il2CppScheduleOne.Employees.Botanist), "GetDryableInSupplies", new Type[0],
            new HarmonyMethod(typeof(BotanistSupply), nameof(BotanistSupply.GetDryableInSuppliesPrefix)),
            new HarmonyMethod(typeof(BotanistSupply), nameof(BotanistSupply.GetDryableInSuppliesPostfix)));
        Patch(harmony, typeof(Il2CppScheduleOne.Employees.Botanist), "GetSuppliesAsTransitEntity", new Type[0], null,
            new HarmonyMethod(typeof(BotanistSupply), nameof(BotanistSupply.GetSuppliesAsTransitEntityPostfix)));
        // These three grow checks get prefixes only, which run before the game's own supply
        // checks.
        Patch(harmony, typeof(GrowContainerBehaviour), "DoesBotanistHaveAccessToRequiredSupplies",
            new Type[] { typeof(Il2CppScheduleOne.Growing.GrowContainer) },
            new HarmonyMethod(typeof(BotanistSupply), nameof(BotanistSupply.DoesBotanistHaveAccessPrefix)), null);
        Patch(harmony, typeof(GrowContainerBehaviour), "DoSuppliesContainRequiredItem",
            new Type[] { typeof(Il2CppScheduleOne.Growing.GrowContainer) },
            new HarmonyMethod(typeof(BotanistSupply), nameof(BotanistSupply.DoSuppliesContainPrefix)), null);
        Patch(harmony, typeof(GrowContainerBehaviour), "GetSuppliesSlotContainingRequiredItem",
            new Type[] { typeof(Il2CppStringArray) },
            new HarmonyMethod(typeof(BotanistSupply), nameof(BotanistSupply.GetSuppliesSlotPrefix)), null);
        // This is the only result kept, so BotanistScheduler can tell whether its tick hook is
        // live.
        BotanistScheduler.HookInstalled = Patch(harmony, typeof(Il2CppScheduleOne.Employees.Employee), "OnTick", new Type[0], null,
            new HarmonyMethod(typeof(BotanistScheduler), nameof(BotanistScheduler.OnEmployeeTick)));

        // Chemist and packager: fetch from permitted storages in their work loops.
        Patch(harmony, typeof(Il2CppScheduleOne.Employees.Chemist), "UpdateBehaviour", new Type[0], null,
            new HarmonyMethod(typeof(ChemistFetch), nameof(ChemistFetch.UpdateBehaviourPostfix)));
        Patch(harmony, typeof(Il2CppScheduleOne.Employees.Packager), "UpdateBehaviour", new Type[0], null,
            new HarmonyMethod(typeof(PackagerFetch), nameof(PackagerFetch.UpdateBehaviourPostfix)));
        // A null argument list looks the method up by name alone, unlike new Type[0], which
        // requires a parameterless overload.
        Patch(harmony, typeof(Il2CppScheduleOne.Employees.Packager), "GetTransitRouteReady", null, null,
            new HarmonyMethod(typeof(PackagerFetch), nameof(PackagerFetch.GetTransitRouteReadyPostfix)));
    }

    /// <summary>Apply one patch. A missing target is logged instead of breaking the load, so a game
    /// update can never stop the mod from starting.</summary>
    private static bool Patch(HarmonyLib.Harmony harmony, Type type, string name, Type[] args,
        HarmonyMethod prefix, HarmonyMethod postfix)
    {
        try
        {
            System.Reflection.MethodInfo method = args == null
                ? AccessTools.Method(type, name)
                : AccessTools.Method(type, name, args);
            if (method == null)
            {
                Log.Warning("[The Employees Know] Patch target not found: " + type.Name + "." + name + ". The mod will skip this hook.");
                return false;
            }
            // Harmony accepts a null prefix or postfix, so each call installs only the side it was
            // given.
            harmony.Patch(method, prefix: prefix, postfix: postfix);
            Log.Msg("[The Employees Know] Patched " + type.Name + "." + name + ".");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, whether from the lookup or from Harmony itself, ends here, so startup
            // continues.
            Log.Warning("[The Employees Know] Could not patch " + type.Name + "." + name + ": " + ex.Message);
            return false;
        }
    }
}
