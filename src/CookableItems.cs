/*
 * Answers whether an item's definition can be processed by a lab oven, meaning its station item
 * carries a CookableModule, and caches the answer per definition. IsCookableUncached looks first
 * through the station item's module list and then through its components. Reset empties the cache
 * so every answer is worked out again.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace SmartStorage
{
    internal static class CookableItems
    {
        internal static void Reset() { Cache.Clear(); }

        /// <summary>
        /// False for a missing item or definition. Otherwise the answer is computed once per item
        /// definition and then read from the cache.
        /// </summary>
        internal static bool IsCookable(ItemInstance item)
        {
            if (item == null || item.Definition == null) return false;
            // The key is the definition's native pointer, so all instances of one definition share
            // one answer.
            IntPtr key = item.Definition.Pointer;
            if (!Cache.TryGetValue(key, out bool cookable))
            {
                // Failures inside the check return false, and that false is cached too, so it
                // stays until Reset.
                cookable = IsCookableUncached(item);
                Cache[key] = cookable;
            }
            return cookable;
        }

        private static bool IsCookableUncached(ItemInstance item)
        {
            try
            {
                StorableItemDefinition storable = item.Definition.TryCast<StorableItemDefinition>();
                // A definition that is not storable, or that has no station item, is never
                // cookable.
                if (storable == null) return false;

                StationItem stationItem = storable.StationItem;
                if (stationItem == null) return false;

                // Check the module list first, then the station item's components.
                try
                {
                    var modules = stationItem.Modules;
                    if (modules != null)
                        for (int i = 0; i < modules.Count; i++)
                        {
                            ItemModule module = modules[i];
                            if (module != null && module.TryCast<CookableModule>() != null) return true;
                        }
                }
                catch { }

                try
                {
                    // Passing true also searches inactive children.
                    if (stationItem.GetComponentInChildren<CookableModule>(true) != null) return true;
                    if (stationItem.GetComponent<CookableModule>() != null) return true;
                }
                catch { }

                return false;
            }
            catch (Exception ex)
            {
                Log.Debug("cookable check failed for " + (item.Definition == null ? "?" : item.Definition.ID) + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Filled only by IsCookable and emptied only by Reset.
        /// </summary>
        private static readonly Dictionary<IntPtr, bool> Cache = new Dictionary<IntPtr, bool>();
    }
}
