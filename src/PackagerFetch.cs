/*
 * Lets a packager fetch items from permitted storages for its assigned packaging stations and
 * brick presses. A postfix on the packager's update loop runs only on the server with the feature
 * enabled, and it is throttled per packager. It gives way when the packager is fired, cannot work,
 * is already moving items, is busy, or was just given a route by the game. Otherwise it gathers
 * target slots, asks StorageIndex for candidates and passes them to FetchService until one is
 * assigned. The route postfix records the frame in which the game produced a route.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace SmartStorage;

internal static class PackagerFetch
{
    /// <summary>
    /// Per packager, keyed by native pointer: the real time before which no new check runs.
    /// </summary>
    private static readonly Dictionary<IntPtr, float> NextCheck = new();
    /// <summary>
    /// Per packager: the frame in which GetTransitRouteReady last returned a route.
    /// </summary>
    private static readonly Dictionary<IntPtr, int> RouteFrame = new();

    internal static void Reset()
    {
        NextCheck.Clear();
        RouteFrame.Clear();
    }

    internal static void UpdateBehaviourPostfix(Packager __instance)
    {
        if (__instance == null) return;
        if (Config.Enabled == null || !Config.Enabled.Value) return;
        if (Config.EnablePackager == null || !Config.EnablePackager.Value) return;
        if (!Net.IsServer) return;

        float now = Time.realtimeSinceStartup;
        if (NextCheck.TryGetValue(__instance.Pointer, out float next) && now < next) return;
        float interval = Config.SearchIntervalSeconds == null ? 0.75f : Config.SearchIntervalSeconds.Value;
        // Example: with the default 0.75 s, a check at 5.0 s blocks further checks until 5.75 s; a
        // configured 0.05 is raised to 0.1.
        if (interval < 0.1f) interval = 0.1f;
        // Set before the checks below, so a packager that is busy or finds nothing still waits a
        // full interval before the next try.
        NextCheck[__instance.Pointer] = now + interval;

        try
        {
            if (__instance.Fired) return;
            if (!__instance.CanWork()) return;
            Il2CppScheduleOne.NPCs.Behaviour.MoveItemBehaviour move = __instance.MoveItemBehaviour;
            if (move == null) return;
            if (move.Active) return;
            // If the game produced its own route earlier in this frame, no storage fetch is
            // attempted.
            if (RouteFrame.TryGetValue(__instance.Pointer, out int frame) && frame == Time.frameCount) return;
            if (__instance.IsAnyWorkInProgress()) return;

            PackagerConfiguration configuration = __instance.configuration;
            if (configuration == null) return;

            List<TargetRef> targets = new();
            AddPackagingStations(targets, configuration.AssignedStations);
            AddBrickPresses(targets, configuration.AssignedBrickPresses);
            if (targets.Count == 0) return;

            List<FetchCandidate> candidates = StorageIndex.FindCandidates(__instance, targets, true);
            // The first candidate that FetchService accepts ends the loop, so at most one fetch
            // starts per check.
            for (int i = 0; i < candidates.Count; i++)
                if (FetchService.TryAssign(__instance, move, candidates[i])) return;
        }
        catch (Exception ex)
        {
            Log.Debug("packager fetch failed: " + ex.Message);
        }
    }

    internal static void GetTransitRouteReadyPostfix(Packager __instance, AdvancedTransitRoute __result)
    {
        if (__instance != null && __result != null)
            RouteFrame[__instance.Pointer] = Time.frameCount;
    }

    private static void AddPackagingStations(List<TargetRef> targets, Il2CppSystem.Collections.Generic.List<PackagingStation> stations)
    {
        if (stations == null) return;
        // Defaults to FilteredOnly when the config entry or its value is missing.
        string mode = Config.PackagingProductAutoFillMode != null ? (Config.PackagingProductAutoFillMode.Value ?? "FilteredOnly") : "FilteredOnly";
        for (int i = 0; i < stations.Count; i++)
        {
            PackagingStation station = stations[i];
            if (station == null) continue;
            ITransitEntity transit = station.TryCast<ITransitEntity>();
            if (transit == null) continue;
            // The packaging slot is added whatever the mode; only product slots are gated by it.
            AddSlot(targets, transit, station.PackagingSlot);
            ItemSlot productSlot = station.ProductSlot;
            if (AllowProductSlot(mode, productSlot))
                AddSlot(targets, transit, productSlot);
            else if (productSlot != null)
                Log.Debug("packaging product slot skipped (mode=" + mode + ", whitelist=" + HasPositiveWhitelist(productSlot) + ")");
        }
    }

    private static void AddBrickPresses(List<TargetRef> targets, Il2CppSystem.Collections.Generic.List<BrickPress> presses)
    {
        if (presses == null) return;
        string mode = Config.BrickPressProductAutoFillMode != null ? (Config.BrickPressProductAutoFillMode.Value ?? "FilteredOnly") : "FilteredOnly";

        for (int i = 0; i < presses.Count; i++)
        {
            BrickPress press = presses[i];
            if (press == null) continue;
            ITransitEntity transit = press.TryCast<ITransitEntity>();
            if (transit == null) continue;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ItemSlot> slots = press.ProductSlots;
            if (slots == null) continue;
            for (int s = 0; s < slots.Length; s++)
            {
                ItemSlot slot = slots[s];
                if (!AllowProductSlot(mode, slot))
                {
                    if (slot != null)
                        Log.Debug("brick press product slot skipped (mode=" + mode + ", whitelist=" + HasPositiveWhitelist(slot) + ")");
                    continue;
                }

                AddSlot(targets, transit, slot);
            }
        }
    }

    private static void AddTargets(
        List<TargetRef> targets,
        ITransitEntity transit,
        Il2CppSystem.Collections.Generic.List<ItemSlot> slots)
    {
        if (slots == null) return;
        for (int i = 0; i < slots.Count; i++)
            AddSlot(targets, transit, slots[i]);
    }

    /// <summary>
    /// "Any" and "Off" are matched ignoring case. Every other value, including FilteredOnly or a
    /// misspelling, needs a whitelist with at least one ID. Example: mode "any" gives true, while
    /// mode "FilteredOnly" with a blacklist gives false.
    /// </summary>
    private static bool AllowProductSlot(string mode, ItemSlot slot)
    {
        if (slot == null) return false;
        if (string.Equals(mode, "Any", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(mode, "Off", StringComparison.OrdinalIgnoreCase)) return false;
        return HasPositiveWhitelist(slot);
    }

    private static bool HasPositiveWhitelist(ItemSlot slot)
    {
        if (slot == null) return false;
        try
        {
            SlotFilter filter = slot.PlayerFilter;
            if (filter == null) return false;
            // Any filter type other than Whitelist counts as having no whitelist.
            if (filter.Type != SlotFilter.EType.Whitelist) return false;
            Il2CppSystem.Collections.Generic.List<string> ids = filter.ItemIDs;
            return ids != null && ids.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    private static void AddSlot(List<TargetRef> targets, ITransitEntity entity, ItemSlot slot)
    {
        if (slot == null) return;
        // AllowedItemIds and ItemFilter stay null for targets built here.
        targets.Add(new TargetRef { Entity = entity, Slot = slot });
    }
}
