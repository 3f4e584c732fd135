using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace SmartStorage
{
    internal static partial class BotanistScheduler
    {
        /// <summary>
        /// A rack can be loaded while its input slot is neither locked nor add-locked and holds
        /// fewer items than the rack's capacity. A read that throws counts as no.
        /// </summary>
        private static bool CanLoadRack(Botanist botanist, DryingRack rack)
        {
            if (rack == null)
            {
                return false;
            }
            try
            {
                ItemSlot slot = rack.InputSlot;
                if (slot == null || slot.IsLocked || slot.IsAddLocked)
                {
                    return false;
                }
                return slot.Quantity < rack.ItemCapacity;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the station has an unlocked input slot that is empty.
        /// </summary>
        private static bool NeedsSpawnFill(Botanist botanist, MushroomSpawnStation station)
        {
            return EmptySpawnInput(station) != null;
        }

        /// <summary>
        /// Fills the station's empty input from the best source slot: one whose item the input's
        /// hard filters accept and that the input has room for, on a storage the botanist can
        /// reach. Lower Priority wins, then the nearer storage. The amount is the source's quantity
        /// capped by that room.
        /// </summary>
        private static bool TryFillSpawnStation(Botanist botanist, MushroomSpawnStation station, List<StorageRef> storages, MoveItemBehaviour move)
        {
            ItemSlot input = EmptySpawnInput(station);
            if (input == null || storages == null)
            {
                return false;
            }

            StorageRef best = null;
            ItemSlot bestSlot = null;
            int bestAmount = 0;
            int bestPriority = int.MaxValue;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < storages.Count; i++)
            {
                StorageRef storage = storages[i];
                if (!storage.IsValid || storage.OutputSlots == null)
                {
                    continue;
                }
                for (int j = 0; j < storage.OutputSlots.Count; j++)
                {
                    ItemSlot slot = storage.OutputSlots[j];
                    try
                    {
                        if (slot == null || slot.IsLocked || slot.IsRemovalLocked || slot.ItemInstance == null || slot.Quantity < 1)
                        {
                            continue;
                        }
                        ItemInstance item = slot.ItemInstance;
                        if (!input.DoesItemMatchHardFilters(item))
                        {
                            continue;
                        }
                        int room = input.GetCapacityForItem(item, false);
                        if (room < 1 || !BotanistSupply.CanReach(botanist, storage))
                        {
                            continue;
                        }
                        float distance = (botanist.transform.position - storage.Position).sqrMagnitude;
                        int priority = storage.Priority;
                        if (best == null || priority < bestPriority || (priority == bestPriority && distance < bestDistance))
                        {
                            best = storage;
                            bestSlot = slot;
                            bestAmount = Math.Min(slot.Quantity, room);
                            bestPriority = priority;
                            bestDistance = distance;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            if (best == null)
            {
                return false;
            }

            if (!BotanistDryableMover.TryMoveTo(botanist, move, best, bestSlot, bestSlot.ItemInstance,
                    station.TryCast<ITransitEntity>(), "spawn station", bestAmount))
            {
                return false;
            }
            LogAction(botanist, "fill spawn station from " + best.Name + " (" + bestAmount + " item(s)).");
            return true;
        }

        /// <summary>
        /// The first input slot of the station that is empty and neither locked nor add-locked, or
        /// null. A read that throws counts as none.
        /// </summary>
        private static ItemSlot EmptySpawnInput(MushroomSpawnStation station)
        {
            if (station == null)
            {
                return null;
            }
            try
            {
                Il2CppSystem.Collections.Generic.List<ItemSlot> slots = station.InputSlots;
                for (int i = 0; slots != null && i < slots.Count; i++)
                {
                    ItemSlot slot = slots[i];
                    if (slot != null && !slot.IsLocked && !slot.IsAddLocked && slot.ItemInstance == null)
                    {
                        return slot;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
