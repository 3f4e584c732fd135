using System ;
using System.Collections.Generic ;
using Il2CppScheduleOne.Delivery ;
using Il2CppScheduleOne.EntityFramework ;
using Il2CppScheduleOne.ObjectScripts ;
using Il2CppScheduleOne.Property ;
using Il2CppScheduleOne.Storage ;

namespace SmartStorage;

internal static partial class StorageIndex
{
    /// <summary>
    /// Fill <paramref name="storages"/> with the placed storages of a property and, while
    /// vehicle access is on, the vans parked at its loading docks. The list is cleared
    /// first, so the botanist caches can hand the same list in again.
    /// </summary>
    internal static void CollectForProperty(Property property, bool permittedOnly, List<StorageRef> storages)
    {
        storages.Clear() ;
        if (property == null) return ;

        var items = property.BuildableItems ;
        for (int i = 0 ; items != null && i < items.Count ; i++)
        {
            BuildableItem item = items[i] ;
            var placeable = item == null ? null : item.TryCast<PlaceableStorageEntity>() ;
            if (placeable == null || !TryBuild(placeable, out var storage)) continue ;

            // permittedOnly leaves out the storages the player blocked in the storage menu.
            if (permittedOnly && !StoragePermissions.IsAllowed(storage.Guid)) continue ;
            storages.Add(storage) ;
        }

        // A van has no checkbox of its own; an unset option counts as on, as
        // PreferDeliveryVehicles does.
        if (Config.AllowDeliveryVehicleAccess != null && !Config.AllowDeliveryVehicleAccess.Value) return ;

        var docks = property.LoadingDocks ;
        for (int i = 0 ; docks != null && i < docks.Length ; i++)
        {
            LoadingDock dock = docks[i] ;
            bool parked ;
            try { parked = dock != null && dock.IsInUse ; }
            catch { parked = false ; }
            if (parked && TryBuildDeliveryDock(dock, out var van)) storages.Add(van) ;
        }
    }

    /// <summary>
    /// Map the storage shown in the storage menu to its placed storage. <c>false</c>, with
    /// storage null, when there is none on its GameObject (a vehicle's storage).
    /// </summary>
    internal static bool TryMapStorageEntity(StorageEntity entity, out StorageRef storage)
    {
        storage = null ;
        if (entity == null) return false ;

        PlaceableStorageEntity placeable ;
        try { placeable = entity.gameObject.GetComponent<PlaceableStorageEntity>() ; }
        catch (Exception e)
        {
            Log.Debug("TryMapStorageEntity failed: " + e.Message) ;
            return false ;
        }
        return placeable != null && TryBuild(placeable, out storage) ;
    }
}
