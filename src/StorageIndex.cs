/*
 * Chooses where employees take items from. TryBuild and TryBuildDeliveryDock wrap a placed storage
 * or a loading dock as a StorageRef. Each StorageRef holds a key, a standing point, its output
 * slots and a priority, where a lower value is preferred. FindBestForBotanist returns a single
 * slot for a list of wanted item ids. FindCandidates builds a sorted list of source-to-target
 * fetch plans for an employee's property. Both share a reservation table keyed by native slot
 * pointer: Reserve marks a slot for five seconds, and reserved, locked or removal-locked slots are
 * never offered as sources until that mark expires.
 */
using System ;
using System.Collections.Generic ;
using Il2CppInterop.Runtime ;
using Il2CppScheduleOne.Delivery ;
using Il2CppScheduleOne.EntityFramework ;
using Il2CppScheduleOne.Employees ;
using Il2CppScheduleOne.ItemFramework ;
using Il2CppScheduleOne.Management ;
using Il2CppScheduleOne.ObjectScripts ;
using Il2CppScheduleOne.Property ;
using UnityEngine ;

namespace SmartStorage;

/// <summary>
/// The NPC-facing side of the feature: looks at storages and picks the slots
/// employees should take items from.
/// </summary>
internal static partial class StorageIndex
{
    /// <summary>
    /// Map a placed storage to a <see cref="StorageRef"/>. <c>false</c> if it has no
    /// transit GUID or the lookup fails.
    /// </summary>
    internal static bool TryBuild(PlaceableStorageEntity placeable, out StorageRef storage)
    {
        // Cleared first so every false return leaves the out value null.
        storage = null ;

        // A zero Pointer means the managed wrapper no longer refers to a native object, so nothing
        // is read from it.
        if (placeable == null || placeable.Pointer == IntPtr.Zero) return false ;

        try
        {
            // Wraps the same native pointer as the transit interface, which is then used to read
            // the GUID, name, access points and output slots.
            var transit = new ITransitEntity(placeable.Pointer) ;
            string guid = transit.GUID.ToString() ;
            // A blank key would leave nothing to hold permissions against, so the storage is
            // rejected rather than given a substitute key.
            if (string.IsNullOrWhiteSpace(guid)) return false ;

            // Prefer the transit access point over the transform position.
            Vector3 pos = placeable.transform.position ;
            var access = transit.AccessPoints ;
            // Only the first access point is used; with none, the transform position stays as the
            // reference for distance.
            if (access != null && access.Length > 0 && access[0] != null)
            {
                pos = access[0].position ;
            }

            // Placed storages always get Priority 1. Both search methods rank lower values first,
            // so a dock built with Priority 0 outranks them.
            storage = new StorageRef
            {
                Placeable = placeable,
                Transit = transit,
                Guid = guid,
                Name = string.IsNullOrWhiteSpace(transit.Name) ? placeable.name : transit.Name,
                Position = pos,
                OutputSlots = transit.OutputSlots,
                Priority = 1,
                IsDeliveryVehicle = false,
            } ;

            return true ;
        }
        catch (Exception e)
        {
            // Any interop failure is reported at debug level and treated the same as a missing
            // storage.
            Log.Debug("TryBuild storage failed: " + e.Message) ;
            return false ;
        }
    }

    /// <summary>
    /// Works like TryBuild for a loading dock, with three differences: a blank key is replaced, the
    /// priority follows configuration, and the result has no Placeable and is flagged as a delivery
    /// vehicle.
    /// </summary>
    internal static bool TryBuildDeliveryDock(LoadingDock dock, out StorageRef storage)
    {
        storage = null ;

        if (dock == null || dock.Pointer == IntPtr.Zero) return false ;

        try
        {
            // TryCast yields null when the dock's native object does not implement the transit
            // interface, and the build then ends.
            var transit = dock.TryCast<ITransitEntity>() ;
            if (transit == null) return false ;

            string guid = transit.GUID.ToString() ;
            // The fallback key is built from the native address, "dock:" followed by the pointer
            // value, so it is tied to this live object rather than to a stored id.
            if (string.IsNullOrWhiteSpace(guid)) guid = "dock:" + dock.Pointer ;

            Vector3 pos = dock.transform.position ;
            var access = transit.AccessPoints ;
            if (access != null && access.Length > 0 && access[0] != null)
            {
                pos = access[0].position ;
            }

            // A config entry that does not exist yet counts as enabled. Vehicles then default to
            // Priority 0 and are chosen ahead of any shelf at Priority 1.
            bool preferVehicles = Config.PreferDeliveryVehicles == null || Config.PreferDeliveryVehicles.Value ;

            storage = new StorageRef
            {
                Placeable = null,
                Transit = transit,
                Guid = guid,
                Name = string.IsNullOrWhiteSpace(transit.Name) ? "Delivery vehicle" : transit.Name,
                Position = pos,
                OutputSlots = transit.OutputSlots,
                Priority = preferVehicles ? 0 : 1,
                IsDeliveryVehicle = true,
            } ;

            return true ;
        }
        catch (Exception e)
        {
            Log.Debug("TryBuildDeliveryDock failed: " + e.Message) ;
            return false ;
        }
    }

    // Short-lived per-slot reservations so two employees queued for the same grab
    // don't both try to pull the same item off the shelf.
    private static readonly Dictionary<IntPtr, float> Reserved = new Dictionary<IntPtr, float>() ;

    /// <summary>
    /// <b>The working order for a botanist.</b> ONE item, found across the given
    /// storages. Prefers the vanilla supply container when it is permitted and holds
    /// one; otherwise the best <see cref="StorageRef.Priority"/>, tie-broken nearest
    /// to the botanist.
    /// </summary>
    internal static bool FindBestForBotanist(
        Botanist botanist,
        string[] itemIds,
        List<StorageRef> allStorages,
        Func<Botanist, StorageRef, bool> canReach,
        out StorageRef chosenStorage,
        out ItemSlot chosenSlot)
    {
        chosenStorage = null ;
        chosenSlot = null ;

        // An empty wanted-id list returns false before the reservation table is touched.
        if (botanist == null || itemIds == null || itemIds.Length == 0) return false ;

        // Expired reservations are swept before any scanning so they do not linger in the table.
        CleanupReservations() ;

        // The vanilla selected supply storage, if we can read it and it has the item.
        if (Config.PreferVanillaSupply == null || Config.PreferVanillaSupply.Value)
        {
            // This path runs only when the preference is on or its config entry is missing. Any
            // exception inside it just falls through to the general scan.
            try
            {
                var supplyContainer = botanist.configuration?.Supplies?.SelectedObject ;
                var placeable = supplyContainer == null
                    ? null
                    : supplyContainer.TryCast<PlaceableStorageEntity>() ;

                // The selected container must map to a StorageRef, be allowed by
                // StoragePermissions and hold a usable matching slot. If any of these fails, or it
                // is unreachable, the scan below still runs and may choose it if it is in the
                // list.
                if (placeable != null && TryBuild(placeable, out var vanilla)
                    && StoragePermissions.IsAllowed(vanilla.Guid)
                    && TryFindSlotIn(vanilla, itemIds, out var vanillaSlot))
                {
                    // Reachability uses the caller's delegate when one is given, otherwise the
                    // botanist's own pathing check against the transit entity.
                    if (canReach != null ? canReach(botanist, vanilla) : botanist.Movement.CanGetTo(vanilla.Transit))
                    {
                        chosenStorage = vanilla ;
                        chosenSlot = vanillaSlot ;
                        return true ;
                    }
                }
            }
            catch (Exception e) { Log.Debug("vanilla supply check failed: " + e.Message) ; }
        }

        // The MaxValue seeds never decide anything, because the first acceptable storage is always
        // taken while best is null.
        StorageRef best = null ;
        ItemSlot bestSlot = null ;
        float bestDist = float.MaxValue ;
        int bestPriority = int.MaxValue ;

        for (int i = 0 ; i < allStorages.Count ; i++)
        {
            var s = allStorages[i] ;
            if (!s.IsValid) continue ;
            if (!TryFindSlotIn(s, itemIds, out var slot)) continue ;

            if (canReach != null ? !canReach(botanist, s) : !botanist.Movement.CanGetTo(s.Transit)) continue ;

            // Squared distance avoids a square root and keeps the same ordering.
            float d = (botanist.transform.position - s.Position).sqrMagnitude ;
            int pri = s.Priority ;

            // A lower Priority wins outright and distance only breaks ties; the strict less-than
            // keeps the earlier list entry on an exact tie. Example: a dock at Priority 0 and
            // squared distance 400 beats a shelf at Priority 1 and squared distance 4.
            bool pick = best == null
                || pri < bestPriority
                || (pri == bestPriority && d < bestDist) ;

            if (!pick) continue ;

            best = s ;
            bestSlot = slot ;
            bestDist = d ;
            bestPriority = pri ;
        }

        if (best == null) return false ;

        chosenStorage = best ;
        chosenSlot = bestSlot ;
        return true ;
    }

    /// <summary>
    /// Ranked <b>find-and-fetch</b> plans for one employee, across the storages of
    /// the employee's assigned property. For each unlocked target slot, every usable
    /// source slot whose item passes the target's <see cref="TargetRef.ItemFilter"/>
    /// and <see cref="TargetRef.AllowedItemIds"/> and for which the target has
    /// capacity becomes a candidate; optionally only reachable storages count.
    /// </summary>
    internal static List<FetchCandidate> FindCandidates(
        Employee employee, List<TargetRef> targets, bool requireReachable)
    {
        var result = new List<FetchCandidate>() ;
        if (employee == null || targets == null || targets.Count == 0) return result ;

        Property property ;
        // Reading the assigned property can throw through interop; that case and a null property
        // both yield an empty list.
        try { property = employee.AssignedProperty ; } catch { return result ; }
        if (property == null) return result ;

        var storages = new List<StorageRef>() ;
        CollectForProperty(property, true, storages) ;
        if (storages.Count == 0) return result ;

        CleanupReservations() ;

        for (int t = 0 ; t < targets.Count ; t++)
        {
            var target = targets[t] ;
            // A target without an entity or slot is skipped on its own, and the other targets are
            // still processed.
            if (target == null || target.Entity == null || target.Slot == null) continue ;

            // Skip destination slots that are locked.
            try
            {
                if (target.Slot.IsLocked || target.Slot.IsAddLocked) continue ;
            }
            catch { continue ; }

            // Every target is paired with every usable output slot of every storage, so one source
            // slot can appear in several candidates, once for each target it fits.
            for (int s = 0 ; s < storages.Count ; s++)
            {
                var storage = storages[s] ;
                if (!storage.IsValid || storage.OutputSlots == null) continue ;

                for (int k = 0 ; k < storage.OutputSlots.Count ; k++)
                {
                    var source = storage.OutputSlots[k] ;
                    if (!UsableSource(source)) continue ;

                    var item = source.ItemInstance ;
                    if (item == null || item.Definition == null) continue ;

                    // Filter 1: the target's item filter delegate.
                    if (target.ItemFilter != null)
                    {
                        bool allowed ;
                        // A filter that throws is treated as rejecting the item.
                        try { allowed = target.ItemFilter(item) ; }
                        catch { allowed = false ; }
                        if (!allowed) continue ;
                    }

                    string itemId ;
                    try { itemId = item.Definition.ID ; } catch { continue ; }
                    if (string.IsNullOrWhiteSpace(itemId)) continue ;

                    // Filter 2: the declared item ids (null = any item).
                    if (target.AllowedItemIds != null && !target.AllowedItemIds.Contains(itemId)) continue ;

                    int capacity ;
                    bool targetEmpty ;
                    try
                    {
                        // Capacity is how many of this item the target slot can accept, with the
                        // true argument passed through unchanged. A result of zero or less means
                        // it can take none, so no plan is made.
                        capacity = target.Slot.GetCapacityForItem(item, true) ;
                        targetEmpty = target.Slot.ItemInstance == null ;
                    }
                    catch { continue ; }
                    if (capacity <= 0) continue ;

                    // Distance is measured to the storage's standing point, so all slots of one
                    // storage share the same value.
                    float dist = (employee.transform.position - storage.Position).sqrMagnitude ;

                    if (requireReachable)
                    {
                        bool reachable ;
                        // If the path check throws, the storage is kept as reachable rather than
                        // dropped.
                        try { reachable = employee.Movement.CanGetTo(storage.Transit) ; }
                        catch { reachable = true ; }
                        if (!reachable) continue ;
                    }

                    result.Add(new FetchCandidate
                    {
                        Source = storage,
                        SourceSlot = source,
                        Item = item,
                        Target = target,
                        Capacity = capacity,
                        Distance = dist,
                        TargetEmpty = targetEmpty,
                    }) ;
                }
            }
        }

        // Rank: (0) empty targets first, (1) LOWER Priority, (2) NEAREST,
        // (3) larger Capacity, then storage id for determinism.
        result.Sort(delegate (FetchCandidate a, FetchCandidate b)
        {
            // Example: two candidates with non-empty targets, both at Priority 1 and at squared
            // distances 9 and 16, sort the 9 first. At equal distance, capacity 20 comes before
            // capacity 5. List.Sort is not stable, so candidates that share every key have no
            // fixed order between them, such as two slots of one storage for the same target.
            int cmp = (a.TargetEmpty ? 0 : 1).CompareTo(b.TargetEmpty ? 0 : 1) ; if (cmp != 0) return cmp ;
            cmp = a.Source.Priority.CompareTo(b.Source.Priority) ; if (cmp != 0) return cmp ;
            cmp = a.Distance.CompareTo(b.Distance) ; if (cmp != 0) return cmp ;
            cmp = b.Capacity.CompareTo(a.Capacity) ; if (cmp != 0) return cmp ;
            return string.CompareOrdinal(a.Source.Guid, b.Source.Guid) ;
        }) ;

        return result ;
    }

    /// <summary>
    /// Reserve a slot for a few seconds. Call it when a job grabs from a storage, so
    /// the next employee queueing for the same grab skips a slot that is already
    /// being emptied.
    /// </summary>
    internal static void Reserve(ItemSlot slot)
    {
        if (slot == null) return ;
        // The expiry is five seconds of real time after the call, and reserving again moves it
        // forward. Time.realtimeSinceStartup keeps advancing while the game is paused.
        Reserved[slot.Pointer] = Time.realtimeSinceStartup + 5f ;
    }

    /// <summary>
    /// Drops every reservation at once, whether or not it has expired.
    /// </summary>
    internal static void ClearReservations() { Reserved.Clear() ; }

    /// <summary>
    /// A slot is usable only if four things hold: it holds an item with a definition, it is not
    /// locked, it is not removal-locked, and it is not reserved. Any interop exception makes it
    /// unusable.
    /// </summary>
    private static bool UsableSource(ItemSlot slot)
    {
        if (slot == null) return false ;

        try
        {
            if (slot.ItemInstance == null || slot.ItemInstance.Definition == null) return false ;
            if (slot.IsLocked || slot.IsRemovalLocked) return false ;
            return !IsReserved(slot) ;
        }
        catch { return false ; }
    }

    private static bool IsReserved(ItemSlot slot)
    {
        // A null slot counts as reserved so that callers skip it.
        if (slot == null) return true ;
        float t = Time.realtimeSinceStartup ;
        if (!Reserved.TryGetValue(slot.Pointer, out float exp)) return false ;
        if (t < exp) return true ;
        // Expired entries are also removed here as they are met, in addition to the sweep in
        // CleanupReservations.
        Reserved.Remove(slot.Pointer) ;
        return false ;
    }

    private static void CleanupReservations()
    {
        if (Reserved.Count == 0) return ;
        float t = Time.realtimeSinceStartup ;
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var expired = new List<IntPtr>() ;
        foreach (var kv in Reserved) if (t >= kv.Value) expired.Add(kv.Key) ;
        for (int i = 0 ; i < expired.Count ; i++) Reserved.Remove(expired[i]) ;
    }

    /// <summary>
    /// Returns the first usable output slot, in slot order, whose item id matches any wanted id
    /// ignoring case. Blank wanted ids are ignored, and itemIds must not be null because its Length
    /// is read.
    /// </summary>
    private static bool TryFindSlotIn(StorageRef storage, string[] itemIds, out ItemSlot slot)
    {
        slot = null ;
        if (storage == null || storage.OutputSlots == null) return false ;

        for (int i = 0 ; i < storage.OutputSlots.Count ; i++)
        {
            var candidate = storage.OutputSlots[i] ;
            if (!UsableSource(candidate)) continue ;

            var inst = candidate.ItemInstance ;
            if (inst == null || inst.Definition == null) continue ;

            string id ;
            try { id = inst.Definition.ID ; }
            catch { continue ; }

            if (string.IsNullOrWhiteSpace(id)) continue ;

            for (int j = 0 ; j < itemIds.Length ; j++)
            {
                var wanted = itemIds[j] ;
                if (string.IsNullOrWhiteSpace(wanted)) continue ;

                if (string.Equals(id, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    slot = candidate ;
                    return true ;
                }
            }
        }

        return false ;
    }
}
