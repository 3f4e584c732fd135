/*
 * Plain data passed between storage lookup and fetch code. It holds a storage with its transit
 * entity, name, position, priority and output slots; a target slot on a station; and a candidate
 * that pairs a source slot and item with a target, distance and capacity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Management;

namespace SmartStorage;

internal sealed class StorageRef
{
    internal PlaceableStorageEntity Placeable;
    internal ITransitEntity Transit;
    internal string Guid;
    internal string Name;
    internal Vector3 Position;
    internal int Priority = 1;
    internal Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots;
    internal bool IsDeliveryVehicle;

    /// <summary>
    /// Valid while the transit entity exists and is not destroyed. Storages other than delivery
    /// vehicles also need a placeable with a non-zero native pointer, and any exception counts as
    /// invalid.
    /// </summary>
    internal bool IsValid
    {
        get
        {
            try
            {
                if (Transit == null) return false;
                if (Transit.IsDestroyed) return false;
                if (!IsDeliveryVehicle)
                {
                    if (Placeable == null || Placeable.Pointer == IntPtr.Zero) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

internal sealed class TargetRef
{
    internal ITransitEntity Entity;
    internal ItemSlot Slot;
    internal HashSet<string> AllowedItemIds;
    internal Func<ItemInstance, bool> ItemFilter;
}

internal sealed class FetchCandidate
{
    internal StorageRef Source;
    internal ItemSlot SourceSlot;
    internal ItemInstance Item;
    internal float Distance;
    internal TargetRef Target;
    internal int Capacity;
    internal bool TargetEmpty;
}
