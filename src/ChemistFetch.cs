/*
 * Runs after a chemist's behaviour update, on the server only, to hand an idle chemist a chain
 * move or a fetch from storage. Checks are throttled per chemist through NextCheck. A ChainMover
 * move takes priority. Otherwise the code builds a TargetRef list of input slots across the
 * chemist's chemistry stations, lab ovens, cauldrons and mixing stations. It passes that list to
 * StorageIndex.FindCandidates and offers the candidates to FetchService.TryAssign in order until
 * one is accepted. Config toggles switch between recipe-aware and plain slot lists.
 */
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Management.SetterScreens;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace SmartStorage;

internal static class ChemistFetch
{
    /// <summary>
    /// Earliest realtimeSinceStartup at which each chemist, keyed by native pointer, may be checked
    /// again.
    /// </summary>
    private static readonly Dictionary<nint, float> NextCheck = new();

    internal static void Reset()
    {
        NextCheck.Clear();
    }

    /// <summary>
    /// __instance is the chemist whose update just ran; a null chemist, disabled settings or a
    /// non-server session end the call before any timing state changes.
    /// </summary>
    internal static void UpdateBehaviourPostfix(Chemist __instance)
    {
        if (__instance == null) return;
        if (Config.Enabled == null || !Config.Enabled.Value) return;
        if (Config.EnableChemist == null || !Config.EnableChemist.Value) return;
        if (!Net.IsServer) return;

        float now = Time.realtimeSinceStartup;
        if (NextCheck.TryGetValue(__instance.Pointer, out float until) && now < until) return;

        float interval = Config.SearchIntervalSeconds == null
            ? 0.75f
            : Config.SearchIntervalSeconds.Value;
        if (interval < 0.1f) interval = 0.1f;
        // The next check time is set before any work, so a chemist that turns out busy, or whose
        // check throws, still waits a full interval. The default is 0.75 seconds with a floor of
        // 0.1.
        NextCheck[__instance.Pointer] = now + interval;

        try
        {
            if (__instance.Fired) return;
            if (!__instance.CanWork()) return;

            MoveItemBehaviour move = __instance.MoveItemBehaviour;
            if (move == null) return;
            if (move.Active) return;
            // Fired, unable to work, already moving or busy at a station all leave the chemist
            // alone until the next interval.
            if (__instance.IsAnyWorkInProgress()) return;

            ChemistConfiguration config = __instance.configuration;
            if (config == null) return;
            Property property = __instance.AssignedProperty;

            // A started chain move ends this update, so no fetch is assigned in the same tick.
            if (ChainMover.TryMove(__instance, move, config, property)) return;

            List<TargetRef> targets = new();
            // A missing setting counts as enabled here and for AutoFillLabOvens.
            if (Config.RecipeAwareChemistry == null || Config.RecipeAwareChemistry.Value)
            {
                AddChemistryStations(targets, config.ChemStations);
            }
            else
            {
                AddStations(targets, config.ChemStations);
            }
            if (Config.AutoFillLabOvens == null || Config.AutoFillLabOvens.Value) AddLabOvens(targets, config.LabOvens);
            AddStations(targets, config.Cauldrons);
            AddMixStations(targets, config.MixStations, property);

            if (targets.Count == 0) return;

            // Candidates are offered in the order FindCandidates returns them, and the first
            // accepted assignment ends the update.
            List<FetchCandidate> candidates = StorageIndex.FindCandidates(__instance, targets, true);
            for (int i = 0; i < candidates.Count; i++)
            {
                if (FetchService.TryAssign(__instance, move, candidates[i])) return;
            }
        }
        catch (Exception ex)
        {
            Log.Debug("chemist fetch failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds every input slot of each non-null station without item restrictions.
    /// </summary>
    private static void AddStations<T>(
        List<TargetRef> targets,
        Il2CppSystem.Collections.Generic.List<T> stations) where T : BuildableItem
    {
        if (stations == null) return;
        for (int s = 0; s < stations.Count; s++)
        {
            T station = stations[s];
            if (station == null) continue;
            AddTargets(targets, station, station.TryCast<ITransitEntity>());
        }
    }

    /// <summary>
    /// Skips ovens that are running an operation or whose ingredient slot is locked, and treats a
    /// throw as a reason to skip. When LabOvenCookableOnly is on or missing, the target only
    /// accepts items that CookableItems.IsCookable approves.
    /// </summary>
    private static void AddLabOvens(
        List<TargetRef> targets,
        Il2CppSystem.Collections.Generic.List<LabOven> ovens)
    {
        if (ovens == null) return;
        bool cookOnly = Config.LabOvenCookableOnly == null ||
            Config.LabOvenCookableOnly.Value;
        for (int i = 0; i < ovens.Count; i++)
        {
            LabOven oven = ovens[i];
            if (oven == null) continue;
            ITransitEntity transit = oven.TryCast<ITransitEntity>();
            ItemSlot slot = oven.IngredientSlot;
            if (transit == null || slot == null) continue;
            try
            {
                if (oven.CurrentOperation != null) continue;
                if (slot.IsLocked || slot.IsAddLocked) continue;
            }
            catch { continue; }
            TargetRef target = new TargetRef { Entity = transit, Slot = slot };
            if (cookOnly)
            {
                target.ItemFilter = CookableItems.IsCookable;
            }
            targets.Add(target);
        }
    }

    /// <summary>
    /// Pairs ingredient slot i with recipe ingredient i and limits the items each slot may receive
    /// to those that fit the recipe. Stations without a recipe are skipped. When
    /// ChemistryRequirePositiveFilter is on or missing, slots without a positive whitelist are
    /// skipped.
    /// </summary>
    private static void AddChemistryStations(
        List<TargetRef> targets,
        Il2CppSystem.Collections.Generic.List<ChemistryStation> stations)
    {
        if (stations == null) return;
        bool strict = Config.ChemistryRequirePositiveFilter == null ||
            Config.ChemistryRequirePositiveFilter.Value;

        for (int i = 0; i < stations.Count; i++)
        {
            ChemistryStation station = stations[i];
            if (station == null) continue;
            ITransitEntity transit = station.TryCast<ITransitEntity>();
            if (transit == null) continue;

            ChemistryFilters.ApplyIfNeeded(station);
            StationRecipe recipe = ChemistryFilters.GetRecipe(station);
            if (recipe == null)
            {
                Log.Debug("chemistry station without recipe skipped: " + SafeStationName(station));
                continue;
            }

            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ItemSlot> slots =
                station.IngredientSlots;
            Il2CppSystem.Collections.Generic.List<StationRecipe.IngredientQuantity> recipeInputs =
                recipe.Ingredients;
            if (slots == null || recipeInputs == null) continue;

            // At most three slots are used; for example, 3 slots and a 2-ingredient recipe give 2.
            int count = Math.Min(Math.Min(slots.Length, recipeInputs.Count), 3);
            for (int slotIndex = 0; slotIndex < count; slotIndex++)
            {
                ItemSlot slot = slots[slotIndex];
                if (slot == null) continue;
                if (strict && !SlotFilters.HasPositiveWhitelist(slot))
                {
                    Log.Debug("chemistry ingredient slot " + slotIndex + " skipped: no positive filter.");
                    continue;
                }

                HashSet<string> recipeIds = ChemistryFilters.GroupIds(recipeInputs[slotIndex]);
                if (recipeIds.Count == 0) continue;

                HashSet<string> filter = SlotFilters.WhitelistIds(slot);
                // With no whitelist IDs, strict mode yields an empty set and the slot is skipped,
                // while lenient mode accepts every recipe ID. Otherwise the result is the overlap,
                // so recipe {a, b} with filter {b, c} allows only b.
                HashSet<string> allowed = filter.Count == 0
                    ? (strict ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : recipeIds)
                    : Intersect(recipeIds, filter);

                if (allowed.Count == 0)
                {
                    Log.Debug("chemistry ingredient slot " + slotIndex + " skipped: filter does not match the recipe.");
                    continue;
                }

                ItemInstance current = slot.ItemInstance;
                // An occupied slot is only topped up with the item it already holds, and only when
                // that item is allowed; an unreadable ID skips the slot.
                if (current != null)
                {
                    string currentId;
                    try
                    {
                        currentId = current.Definition == null
                            ? null
                            : current.Definition.ID;
                    }
                    catch { currentId = null; }
                    if (string.IsNullOrWhiteSpace(currentId) || !allowed.Contains(currentId))
                    {
                        Log.Debug("chemistry ingredient slot " + slotIndex + " contains an item outside the recipe; skipped.");
                        continue;
                    }
                }

                targets.Add(new TargetRef { Entity = transit, Slot = slot, AllowedItemIds = allowed });
            }
        }
    }

    /// <summary>
    /// The result ignores case, while the lookup in b uses whatever comparer b was built with.
    /// </summary>
    private static HashSet<string> Intersect(HashSet<string> a, HashSet<string> b)
    {
        HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (string id in a)
        {
            if (b.Contains(id)) result.Add(id);
        }
        return result;
    }

    private static string SafeStationName(ChemistryStation station)
    {
        try { return station == null ? "?" : station.Name ?? "chemistry station"; }
        catch { return "chemistry station"; }
    }

    /// <summary>
    /// With ChainAwareMixers off, a mixer's input slots are used if it has any, else its mixer and
    /// product slots. With it on or missing, the mixer slot is always added. The product slot is
    /// added only when there is no property or MixerChain does not report the station as a
    /// destination on it.
    /// </summary>
    private static void AddMixStations(
        List<TargetRef> targets,
        Il2CppSystem.Collections.Generic.List<MixingStation> stations,
        Property property)
    {
        if (stations == null) return;
        bool chainAware = Config.ChainAwareMixers == null || Config.ChainAwareMixers.Value;
        for (int s = 0; s < stations.Count; s++)
        {
            MixingStation station = stations[s];
            if (station == null) continue;
            ITransitEntity transit = station.TryCast<ITransitEntity>();
            if (transit == null) continue;

            if (!chainAware)
            {
                Il2CppSystem.Collections.Generic.List<ItemSlot> inputs = station.InputSlots;
                if (inputs != null && inputs.Count > 0)
                {
                    AddTargets(targets, station, transit);
                    continue;
                }

                AddSlot(targets, transit, station.MixerSlot);
                AddSlot(targets, transit, station.ProductSlot);
                continue;
            }

            AddSlot(targets, transit, station.MixerSlot);
            if (property == null || !MixerChain.IsDestination(property, station))
            {
                AddSlot(targets, transit, station.ProductSlot);
            }
        }
    }

    /// <summary>
    /// Adds each input slot the transit entity exposes; a null entity or slot list adds nothing.
    /// </summary>
    private static void AddTargets(
        List<TargetRef> targets,
        BuildableItem station,
        ITransitEntity transit)
    {
        if (transit == null) return;
        Il2CppSystem.Collections.Generic.List<ItemSlot> slots = transit.InputSlots;
        if (slots == null) return;
        for (int i = 0; i < slots.Count; i++) AddSlot(targets, transit, slots[i]);
    }

    /// <summary>
    /// Adds a target with no item restriction; null slots are ignored.
    /// </summary>
    private static void AddSlot(
        List<TargetRef> targets,
        ITransitEntity entity,
        ItemSlot slot)
    {
        if (slot == null) return;
        targets.Add(new TargetRef { Entity = entity, Slot = slot });
    }
}
