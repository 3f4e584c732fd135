/*
 * Steers botanists toward supply storage on their assigned property, but only on the server and
 * only while the plugin and its botanist option are enabled. The prefix and postfix methods
 * intercept grow-container and dryable supply queries. They pick a reachable storage slot by
 * lowest priority, then by nearest distance, and record that pick per botanist in
 * ChosenByBotanist. GetSuppliesAsTransitEntityPostfix later reads that record, so the botanist is
 * sent to the storage an earlier query selected; if there is none, it falls back to any non-empty
 * storage. Lookups are memoised in short-lived caches keyed by native object pointers and timed
 * with Time.realtimeSinceStartup, and Reset empties every cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace SmartStorage
{
    internal static class BotanistSupply
    {
        /// <summary>
        /// The storage each botanist was last steered to. The supply resolvers write it;
        /// GetSuppliesAsTransitEntityPostfix reads it through TryGetChosen, which also evicts stale
        /// entries.
        /// </summary>
        private static readonly Dictionary<IntPtr, Chosen> ChosenByBotanist = new();
        /// <summary>
        /// Per botanist and transit entity, the last path-check result and the time it expires.
        /// CanReach keeps each result for 5 seconds.
        /// </summary>
        private static readonly Dictionary<(IntPtr botanist, IntPtr transit), (bool ok, float until)> Reachability = new();
        /// <summary>
        /// The key includes the id count as well as the hash, so two id lists share an entry only
        /// if both match. Misses are cached too, with Found set to false.
        /// </summary>
        private static readonly Dictionary<(IntPtr botanist, ulong ids, int count), SupplyEntry> SupplyCache = new();
        /// <summary>
        /// The fallback storage pick per botanist, including a cached miss, valid for 1 second.
        /// </summary>
        private static readonly Dictionary<IntPtr, AnyEntry> AnyStorageCache = new();
        /// <summary>
        /// The dryable search result per botanist, valid for 1 second. Slot and Dryable are
        /// rechecked with IsUsable on a hit.
        /// </summary>
        private static readonly Dictionary<IntPtr, DryableEntry> DryableCache = new();
        /// <summary>
        /// The storage list per property. It is refreshed at most once a second, and the same List
        /// object is refilled on each refresh.
        /// </summary>
        private static readonly Dictionary<IntPtr, StorageListEntry> StorageCache = new();
        /// <summary>
        /// The required item ids per behaviour and container pair, valid for 2 seconds.
        /// </summary>
        private static readonly Dictionary<(IntPtr behaviour, IntPtr container), (string[] ids, float until)> IdsCache = new();
        /// <summary>
        /// The botanist behind each grow-container behaviour. Entries have no expiry and are
        /// dropped only by Reset.
        /// </summary>
        private static readonly Dictionary<IntPtr, Botanist> BotanistCache = new();
        /// <summary>
        /// Per botanist and message hash, the time before which that debug message is suppressed.
        /// </summary>
        private static readonly Dictionary<(IntPtr botanist, ulong hash), float> LogUntil = new();

        private sealed class Chosen
        {
            internal StorageRef Storage;
            /// <summary>
            /// An absolute Time.realtimeSinceStartup deadline. TryGetChosen discards the choice
            /// once this time has passed.
            /// </summary>
            internal float Until;
            /// <summary>
            /// Labels which path made the choice: dryable, container, fallback, or whatever
            /// SetChosen was given.
            /// </summary>
            internal string Kind;
        }

        private sealed class SupplyEntry
        {
            internal bool Found;
            internal StorageRef Storage;
            /// <summary>
            /// The slot is kept so a cache hit can be revalidated with IsUsable, because its
            /// contents may change within the cached second.
            /// </summary>
            internal ItemSlot Slot;
            internal float Until;
        }

        private sealed class AnyEntry
        {
            internal bool Found;
            internal StorageRef Storage;
            internal float Until;
        }

        private sealed class DryableEntry
        {
            internal bool Found;
            internal StorageRef Storage;
            internal ItemSlot Slot;
            internal QualityItemInstance Dryable;
            internal float Until;
        }

        private sealed class StorageListEntry
        {
            internal List<StorageRef> Storages;
            internal float Until;
        }

        /// <summary>
        /// Empties every cache and choice at once, so the next query of each kind recomputes from
        /// scratch.
        /// </summary>
        internal static void Reset()
        {
            ChosenByBotanist.Clear();
            Reachability.Clear();
            SupplyCache.Clear();
            AnyStorageCache.Clear();
            DryableCache.Clear();
            StorageCache.Clear();
            IdsCache.Clear();
            BotanistCache.Clear();
            LogUntil.Clear();
        }

        /// <summary>
        /// Returns the property's storage list, rebuilding it only when the cached entry is missing
        /// or older than 1 second. Returns null only for a null property.
        /// </summary>
        private static List<StorageRef> GetStorages(Property property)
        {
            if (property == null) return null;
            float now = Time.realtimeSinceStartup;
            IntPtr pointer = property.Pointer;
            if (StorageCache.TryGetValue(pointer, out StorageListEntry cachedList) && now < cachedList.Until)
                return cachedList.Storages;
            // On a miss, TryGetValue leaves cachedList null. On an expired hit, the old entry and
            // its list are reused rather than replaced.
            if (cachedList == null)
            {
                cachedList = new StorageListEntry();
                StorageCache[pointer] = cachedList;
            }
            if (cachedList.Storages == null)
                cachedList.Storages = new List<StorageRef>();
            // The existing list instance is handed over for filling, so any caller still holding a
            // previously returned list sees the refreshed contents.
            StorageIndex.CollectForProperty(property, true, cachedList.Storages);
            cachedList.Until = now + 1f;
            return cachedList.Storages;
        }

        /// <summary>
        /// Folds every character of every id into one 64-bit value by an xor-then-multiply step.
        /// The unchecked blocks let the multiply wrap instead of throwing.
        /// </summary>
        private static ulong HashIds(string[] ids)
        {
            ulong hash = 1469598103934665603UL;
            for (int i = 0; i < ids.Length; i++)
            {
                string v = ids[i];
                if (v != null)
                {
                    for (int j = 0; j < v.Length; j++)
                    {
                        unchecked
                        {
                            hash ^= (ulong)v[j];
                            hash *= 1099511628211UL;
                        }
                    }
                }
                unchecked
                {
                    // A separator step after each id, null ones included, keeps ["ab","c"] and
                    // ["a","bc"] from hashing alike and makes a null id still change the result.
                    hash ^= 255UL;
                    hash *= 1099511628211UL;
                }
            }
            return hash;
        }

        /// <summary>
        /// Returns true at most once per interval for each botanist and hash, arming the next
        /// window as it does so. For example, with interval 5 and a call at 10.0, further calls
        /// return false until 15.0. Returns false without touching the table when debug logging is
        /// off.
        /// </summary>
        private static bool ShouldLog(Botanist botanist, ulong hash, float interval)
        {
            if (botanist == null || !Log.DebugEnabled) return false;
            float now = Time.realtimeSinceStartup;
            IntPtr ptr = botanist.Pointer;
            if (LogUntil.TryGetValue((ptr, hash), out float until) && now < until)
                return false;
            LogUntil[(ptr, hash)] = now + interval;
            return true;
        }

        /// <summary>
        /// A slot counts as usable only if its storage is still valid, the slot still holds an
        /// item, and it is neither locked nor removal-locked. A lock check that throws counts as
        /// unusable.
        /// </summary>
        private static bool IsUsable(StorageRef storage, ItemSlot slot)
        {
            if (storage == null || !storage.IsValid || slot == null || slot.ItemInstance == null) return false;
            try { return !slot.IsLocked && !slot.IsRemovalLocked; }
            catch { return false; }
        }

        /// <summary>
        /// Caches the movement path check for 5 seconds per botanist and transit entity, so
        /// repeated scans within that window skip the path query.
        /// </summary>
        internal static bool CanReach(Botanist botanist, StorageRef storage)
        {
            if (botanist == null || storage == null || !storage.IsValid || storage.Transit == null) return false;
            float now = Time.realtimeSinceStartup;
            var key = (botanist.Pointer, storage.Transit.Pointer);
            if (Reachability.TryGetValue(key, out var cached) && now < cached.until) return cached.ok;
            bool ok = false;
            try { ok = botanist.Movement.CanGetTo(storage.Transit, 1f); }
            catch { ok = true; }
            Reachability[key] = (ok, now + 5f);
            return ok;
        }

        /// <summary>
        /// Clears the previous choice before the original method runs. This keeps a stale storage
        /// from steering the botanist if the postfix then finds nothing.
        /// </summary>
        internal static void GetDryableInSuppliesPrefix(Botanist __instance)
        {
            if (__instance == null || !Enabled()) return;
            ChosenByBotanist.Remove(__instance.Pointer);
        }

        internal static void GetDryableInSuppliesPostfix(Botanist __instance, ref QualityItemInstance __result)
        {
            if (__instance == null || !Enabled()) return;
            // An original result is kept unless the configured supply locker is barred by
            // StoragePermissions. In that case it is discarded and the property storages are
            // searched instead.
            if (__result != null)
            {
                if (!SupplyLockerBlocked(__instance)) return;
                __result = null;
            }
            try
            {
                float now = Time.realtimeSinceStartup;
                IntPtr ptr = __instance.Pointer;
                if (DryableCache.TryGetValue(ptr, out DryableEntry cachedDryable) && now < cachedDryable.Until)
                {
                    // A cached miss returns with __result still null, so no rescan happens until
                    // the entry expires.
                    if (!cachedDryable.Found) return;
                    if (IsUsable(cachedDryable.Storage, cachedDryable.Slot))
                    {
                        ChosenByBotanist[ptr] = new Chosen { Storage = cachedDryable.Storage, Until = now + 60f, Kind = "dryable" };
                        __result = cachedDryable.Dryable;
                        return;
                    }
                    // The cached slot was emptied or locked since it was cached, so the entry is
                    // dropped and a fresh scan follows immediately.
                    DryableCache.Remove(ptr);
                }
                Property property = __instance.AssignedProperty;
                if (property == null) return;
                List<StorageRef> storages = GetStorages(property);
                if (storages == null) return;
                bool found = FindDryable(__instance, storages, out StorageRef storage, out ItemSlot slot, out QualityItemInstance dryable);
                // Both hits and misses are cached for 1 second to limit rescans when the game
                // polls this method often.
                DryableCache[ptr] = new DryableEntry { Found = found, Storage = storage, Slot = slot, Dryable = dryable, Until = now + 1f };
                if (!found)
                {
                    ChosenByBotanist.Remove(ptr);
                    return;
                }
                // The dryable choice lasts 60 seconds, which is long enough for the botanist to
                // walk to the storage chosen here.
                ChosenByBotanist[ptr] = new Chosen { Storage = storage, Until = now + 60f, Kind = "dryable" };
                __result = dryable;
                // The constant is only a fixed throttle key for this message, separate from the
                // id-list hashes used in ResolveSupply.
                if (ShouldLog(__instance, 0x9E3779B97F4A7C15UL, 5f))
                    Log.Debug("botanist " + SafeName(__instance) + " dryable supply: " + storage.Name);
            }
            catch (Exception ex)
            {
                Log.Debug("botanist dryable supply postfix failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Blocking applies only when the configured supplies object is a PlaceableStorageEntity
        /// whose GUID StoragePermissions rejects. A missing object, any other type, or an exception
        /// all count as not blocked.
        /// </summary>
        private static bool SupplyLockerBlocked(Botanist botanist)
        {
            try
            {
                var entity = botanist.configuration?.Supplies?.SelectedObject;
                var placeable = entity == null ? null : entity.TryCast<PlaceableStorageEntity>();
                if (placeable == null) return false;
                return !StoragePermissions.IsAllowed(new ITransitEntity(placeable.Pointer).GUID.ToString());
            }
            catch { return false; }
        }

        /// <summary>
        /// Scans every unlocked output slot holding a dryable QualityItemInstance in a reachable
        /// storage. It keeps the lowest storage Priority and breaks ties by the smaller squared
        /// distance to the botanist.
        /// </summary>
        internal static bool FindDryable(Botanist botanist, List<StorageRef> storages, out StorageRef best, out ItemSlot bestSlot, out QualityItemInstance dryable)
        {
            best = null;
            bestSlot = null;
            dryable = null;
            int bestPriority = int.MaxValue;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < storages.Count; i++)
            {
                StorageRef storage = storages[i];
                if (!storage.IsValid || storage.OutputSlots == null) continue;
                for (int j = 0; j < storage.OutputSlots.Count; j++)
                {
                    ItemSlot slot = storage.OutputSlots[j];
                    if (slot == null)
                        continue;
                    try
                    {
                        if (slot.IsLocked || slot.IsRemovalLocked)
                            continue;
                    }
                    catch { continue; }
                    ItemInstance item = slot.ItemInstance;
                    if (item == null)
                        continue;
                    try
                    {
                        if (!ItemFilter_Dryable.IsItemDryable(item)) continue;
                    }
                    catch { continue; }
                    QualityItemInstance quality = item.TryCast<QualityItemInstance>();
                    if (quality == null) continue;
                    if (!CanReach(botanist, storage)) continue;
                    // Squared distance orders candidates the same way as true distance without a
                    // square root.
                    float distance = (botanist.transform.position - storage.Position).sqrMagnitude;
                    int priority = storage.Priority;
                    // For example, a priority-1 storage at squared distance 100 beats a priority-2
                    // storage at 4. Between two priority-1 storages, the one at 9 beats the one at
                    // 16. The first candidate is always taken because best is null.
                    if (best == null || priority < bestPriority || (priority == bestPriority && distance < bestDistance))
                    {
                        best = storage;
                        bestSlot = slot;
                        dryable = quality;
                        bestPriority = priority;
                        bestDistance = distance;
                    }
                }
            }

            return best != null;
        }

        /// <summary>
        /// Like FindDryable, but only accepts items the destination slot can take. It also reports
        /// in amount how many units to move.
        /// </summary>
        internal static bool FindDryableForSlot(
            Botanist botanist,
            List<StorageRef> storages,
            ItemSlot destination,
            int fallbackCapacity,
            out StorageRef best,
            out ItemSlot bestSlot,
            out QualityItemInstance dryable,
            out int amount)
        {
            best = null;
            bestSlot = null;
            dryable = null;
            amount = 0;
            if (destination == null) return false;

            int bestPriority = int.MaxValue;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < storages.Count; i++)
            {
                StorageRef storage = storages[i];
                if (!storage.IsValid || storage.OutputSlots == null) continue;
                for (int j = 0; j < storage.OutputSlots.Count; j++)
                {
                    ItemSlot slot = storage.OutputSlots[j];
                    if (slot == null) continue;
                    try
                    {
                        if (slot.IsLocked || slot.IsRemovalLocked) continue;
                        if (slot.ItemInstance == null || slot.Quantity < 1) continue;
                    }
                    catch { continue; }

                    ItemInstance item = slot.ItemInstance;
                    if (item == null || item.Definition == null) continue;
                    bool isDryable;
                    try { isDryable = ItemFilter_Dryable.IsItemDryable(item); }
                    catch { continue; }
                    if (!isDryable) continue;

                    QualityItemInstance quality = item.TryCast<QualityItemInstance>();
                    if (quality == null) continue;
                    try
                    {
                        // An occupied destination accepts only an item with the same definition
                        // ID.
                        if (destination.ItemInstance != null)
                        {
                            ItemInstance target = destination.ItemInstance;
                            if (target.Definition == null || target.Definition.ID != item.Definition.ID)
                                continue;
                        }
                        if (!destination.DoesItemMatchHardFilters(item))
                            continue;
                        int current = destination.ItemInstance == null ? 0 : destination.Quantity;
                        int cap = destination.GetCapacityForItem(item, false);
                        // A capacity of zero or less from the slot is replaced by the caller's
                        // fallbackCapacity.
                        if (cap <= 0) cap = fallbackCapacity;
                        if (cap <= current) continue;
                        // amount is the smaller of the source quantity and the free room. For
                        // example, with cap 20 and current 15, need is 5, so a source slot of 8
                        // yields amount 5 and a source slot of 3 yields 3.
                        int need = cap - current;
                        int supply = slot.Quantity;
                        if (supply > need) supply = need;
                        if (supply < 1) continue;
                        if (!CanReach(botanist, storage)) continue;
                        float distance = (botanist.transform.position - storage.Position).sqrMagnitude;
                        int priority = storage.Priority;
                        if (best == null || priority < bestPriority || (priority == bestPriority && distance < bestDistance))
                        {
                            best = storage;
                            bestSlot = slot;
                            dryable = quality;
                            amount = supply;
                            bestPriority = priority;
                            bestDistance = distance;
                        }
                    }
                    catch { }
                }
            }
            return best != null;
        }

        /// <summary>
        /// If a supply storage is found for the container, the original check is skipped and access
        /// is forced to true. Otherwise, or on error, the original method runs.
        /// </summary>
        internal static bool DoesBotanistHaveAccessPrefix(GrowContainerBehaviour __instance, GrowContainer __0, ref bool __result)
        {
            if (!Enabled()) return true;
            try
            {
                if (!ChooseForContainer(__instance, __0, out _)) return true;
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Log.Debug("DoesBotanistHaveAccess prefix failed: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Uses the same resolution as DoesBotanistHaveAccessPrefix, so both checks agree for the
        /// same container.
        /// </summary>
        internal static bool DoSuppliesContainPrefix(GrowContainerBehaviour __instance, GrowContainer __0, ref bool __result)
        {
            if (!Enabled()) return true;
            try
            {
                if (!ChooseForContainer(__instance, __0, out _)) return true;
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Log.Debug("DoSuppliesContain prefix failed: " + ex.Message);
                return true;
            }
        }

        internal static bool GetSuppliesSlotPrefix(GrowContainerBehaviour __instance, Il2CppStringArray __0, ref ItemSlot __result)
        {
            // The ids are converted before the Enabled check. An empty or null id list leaves the
            // original lookup untouched.
            string[] ids = ToArray(__0);
            if (ids == null || ids.Length == 0) return true;
            if (!Enabled()) return true;
            try
            {
                // On success, the original lookup is skipped and the resolved storage slot is
                // returned instead.
                if (!ChooseForIds(__instance, ids, out ItemSlot slot)) return true;
                __result = slot;
                return false;
            }
            catch (Exception ex)
            {
                Log.Debug("botanist supply slot prefix failed: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Order matters here. First a barred locker result is removed. Then a live choice
        /// overrides the original result. A surviving original result is kept next. Only when
        /// nothing remains is a fallback storage chosen.
        /// </summary>
        internal static void GetSuppliesAsTransitEntityPostfix(Botanist __instance, ref ITransitEntity __result)
        {
            if (!Enabled() || __instance == null) return;
            try
            {
                if (__result != null && SupplyLockerBlocked(__instance))
                {
                    // A choice is dropped only when it is the barred locker itself.
                    if (TryGetChosen(__instance, out Chosen barred) && barred.Storage.Transit.Pointer == __result.Pointer)
                        ChosenByBotanist.Remove(__instance.Pointer);
                    __result = null;
                }
                // A live choice from an earlier query replaces even an allowed original result, so
                // the botanist goes where the slot was found.
                if (TryGetChosen(__instance, out Chosen chosen))
                {
                    __result = chosen.Storage.Transit;
                    return;
                }
                if (__result != null) return;
                if (ChooseAnySupplyStorage(__instance, out StorageRef storage))
                {
                    __result = storage.Transit;
                    Log.Debug("botanist " + SafeName(__instance) + " fallback supply storage: " + storage.Name);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("botanist supply transit postfix failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a choice only if it exists, has not expired, and still points at a valid
        /// storage. Otherwise it removes the entry and returns false.
        /// </summary>
        private static bool TryGetChosen(Botanist botanist, out Chosen chosen)
        {
            chosen = null;
            if (botanist == null) return false;
            if (!ChosenByBotanist.TryGetValue(botanist.Pointer, out chosen) || chosen == null)
            {
                ChosenByBotanist.Remove(botanist.Pointer);
                return false;
            }
            if (Time.realtimeSinceStartup > chosen.Until || chosen.Storage == null || !chosen.Storage.IsValid)
            {
                ChosenByBotanist.Remove(botanist.Pointer);
                chosen = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fallback when no specific item was resolved. It picks the best reachable storage holding
        /// any item at all, using the same priority-then-distance rule.
        /// </summary>
        private static bool ChooseAnySupplyStorage(Botanist botanist, out StorageRef chosen)
        {
            chosen = null;
            if (botanist == null) return false;
            try
            {
                float now = Time.realtimeSinceStartup;
                IntPtr ptr = botanist.Pointer;
                if (AnyStorageCache.TryGetValue(ptr, out AnyEntry cachedAny) && now < cachedAny.Until)
                {
                    if (!cachedAny.Found) return false;
                    if (cachedAny.Storage != null && cachedAny.Storage.IsValid)
                    {
                        chosen = cachedAny.Storage;
                        // Fallback choices last only 5 seconds against 60 for item-specific ones,
                        // so a real supply match soon takes over.
                        ChosenByBotanist[ptr] = new Chosen { Storage = chosen, Until = now + 5f, Kind = "fallback" };
                        return true;
                    }
                    AnyStorageCache.Remove(ptr);
                }
                Property property = botanist.AssignedProperty;
                if (property == null) return false;
                List<StorageRef> storages = GetStorages(property);
                if (storages == null) return false;
                StorageRef best = null;
                int bestPriority = int.MaxValue;
                float bestDistance = float.MaxValue;
                for (int i = 0; i < storages.Count; i++)
                {
                    StorageRef storage = storages[i];
                    // Storages with no output slots are skipped before the item and reachability
                    // checks, which avoids path queries for them.
                    if (!storage.IsValid || storage.OutputSlots == null || storage.OutputSlots.Count == 0) continue;
                    if (!HasAnyItem(storage)) continue;
                    if (!CanReach(botanist, storage)) continue;
                    float distance = (botanist.transform.position - storage.Position).sqrMagnitude;
                    int priority = storage.Priority;
                    if (best == null || priority < bestPriority || (priority == bestPriority && distance < bestDistance))
                    {
                        best = storage;
                        bestPriority = priority;
                        bestDistance = distance;
                    }
                }
                AnyStorageCache[ptr] = new AnyEntry { Found = best != null, Storage = best, Until = now + 1f };
                if (best == null) return false;
                chosen = best;
                ChosenByBotanist[ptr] = new Chosen { Storage = chosen, Until = now + 5f, Kind = "fallback" };
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("ChooseAnySupplyStorage failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True if any output slot holds an item, whether or not it is locked. A slot that throws
        /// is skipped.
        /// </summary>
        private static bool HasAnyItem(StorageRef storage)
        {
            var slots = storage.OutputSlots;
            if (slots == null) return false;
            for (int i = 0; i < slots.Count; i++)
            {
                try
                {
                    ItemSlot slot = slots[i];
                    if (slot != null && slot.ItemInstance != null) return true;
                }
                catch { }
            }
            return false;
        }

        private static bool ChooseForContainer(GrowContainerBehaviour behaviour, GrowContainer container, out ItemSlot slot)
        {
            slot = null;
            if (!Enabled() || behaviour == null || container == null) return false;
            try
            {
                Botanist botanist = GetBotanist(behaviour);
                if (botanist == null) return false;
                string[] ids = GetRequiredItemSuitableIDs(behaviour, container);
                // No required ids means no supply is needed, so any earlier choice is cleared
                // before handing back to the original method.
                if (ids == null || ids.Length == 0)
                {
                    ChosenByBotanist.Remove(botanist.Pointer);
                    return false;
                }
                return ResolveSupply(botanist, ids, out slot);
            }
            catch (Exception ex)
            {
                Log.Debug("ChooseForContainer failed: " + ex.Message);
                return false;
            }
        }

        private static bool ChooseForIds(GrowContainerBehaviour behaviour, string[] ids, out ItemSlot slot)
        {
            slot = null;
            if (!Enabled() || behaviour == null || ids == null || ids.Length == 0) return false;
            try
            {
                Botanist botanist = GetBotanist(behaviour);
                if (botanist == null) return false;
                return ResolveSupply(botanist, ids, out slot);
            }
            catch (Exception ex)
            {
                Log.Debug("ChooseForIds failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the best reachable storage slot for the id list through
        /// StorageIndex.FindBestForBotanist, caching the outcome for 1 second per botanist and id
        /// list. On success it also records a 60-second container choice.
        /// </summary>
        private static bool ResolveSupply(Botanist botanist, string[] ids, out ItemSlot slot)
        {
            slot = null;
            if (botanist == null || ids == null || ids.Length == 0) return false;
            try
            {
                ulong hash = HashIds(ids);
                // Pairing the hash with ids.Length lowers the chance that two different id lists
                // share a cache entry.
                var key = (botanist.Pointer, hash, ids.Length);
                float now = Time.realtimeSinceStartup;
                if (SupplyCache.TryGetValue(key, out SupplyEntry cachedSupply) && now < cachedSupply.Until)
                {
                    if (!cachedSupply.Found) return false;
                    // The cached slot is revalidated before reuse. If it became empty or locked,
                    // the entry is dropped and a full search follows.
                    if (IsUsable(cachedSupply.Storage, cachedSupply.Slot))
                    {
                        slot = cachedSupply.Slot;
                        ChosenByBotanist[botanist.Pointer] = new Chosen { Storage = cachedSupply.Storage, Until = now + 60f, Kind = "container" };
                        return true;
                    }
                    SupplyCache.Remove(key);
                }
                Property property = botanist.AssignedProperty;
                // No property or storage list clears the choice, so
                // GetSuppliesAsTransitEntityPostfix does not send the botanist to an outdated
                // storage.
                if (property == null)
                {
                    ChosenByBotanist.Remove(botanist.Pointer);
                    return false;
                }
                List<StorageRef> storages = GetStorages(property);
                if (storages == null)
                {
                    ChosenByBotanist.Remove(botanist.Pointer);
                    return false;
                }
                // CanReach is passed in as the reachability test, so the index search shares its
                // 5-second path cache.
                bool found = StorageIndex.FindBestForBotanist(botanist, ids, storages, CanReach, out StorageRef storage, out slot);
                SupplyCache[key] = new SupplyEntry { Found = found, Storage = storage, Slot = slot, Until = now + 1f };
                if (!found)
                {
                    ChosenByBotanist.Remove(botanist.Pointer);
                    if (ShouldLog(botanist, hash, 5f))
                        Log.Debug("botanist " + SafeName(botanist) + " found no supply storage for " + string.Join(",", ids) + " (" + storages.Count + " enabled storage(s)).");
                    return false;
                }
                ChosenByBotanist[botanist.Pointer] = new Chosen { Storage = storage, Until = now + 60f, Kind = "container" };
                if (ShouldLog(botanist, hash, 5f))
                    Log.Debug("botanist " + SafeName(botanist) + " will use " + storage.Name + " for " + string.Join(",", ids));
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("ResolveSupply failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The server check comes first. Missing config entries count as disabled.
        /// </summary>
        private static bool Enabled()
        {
            if (!Net.IsServer) return false;
            return Config.Enabled != null && Config.Enabled.Value
                && Config.EnableBotanist != null && Config.EnableBotanist.Value;
        }

        /// <summary>
        /// Reads the behaviour's _botanist property, first through Traverse and then through
        /// AccessTools reflection if Traverse throws.
        /// </summary>
        private static Botanist GetBotanist(GrowContainerBehaviour behaviour)
        {
            if (behaviour == null) return null;
            if (BotanistCache.TryGetValue(behaviour.Pointer, out Botanist cached) && cached != null)
                return cached;
            try
            {
                Botanist result = Traverse.Create(behaviour).Property("_botanist").GetValue<Botanist>();
                // Only non-null results are cached, so a behaviour without a botanist is looked up
                // again on every call.
                if (result != null) BotanistCache[behaviour.Pointer] = result;
                return result;
            }
            catch
            {
                try
                {
                    PropertyInfo prop = AccessTools.Property(typeof(GrowContainerBehaviour), "_botanist");
                    Botanist result = prop == null ? null : prop.GetValue(behaviour, null) as Botanist;
                    if (result != null) BotanistCache[behaviour.Pointer] = result;
                    return result;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Lets other code record a choice with the same 60-second lifetime used by the
        /// item-specific resolvers.
        /// </summary>
        internal static void SetChosen(Botanist botanist, StorageRef storage, string kind)
        {
            if (botanist == null || storage == null) return;
            ChosenByBotanist[botanist.Pointer] = new Chosen
            {
                Storage = storage,
                Until = Time.realtimeSinceStartup + 60f,
                Kind = kind
            };
        }

        internal static void ClearChosen(Botanist botanist)
        {
            if (botanist == null) return;
            ChosenByBotanist.Remove(botanist.Pointer);
        }

        /// <summary>
        /// Calls the game's GetRequiredItemSuitableIDs through reflection and caches the resulting
        /// id array for 2 seconds per behaviour and container.
        /// </summary>
        internal static string[] GetRequiredItemSuitableIDs(GrowContainerBehaviour behaviour, GrowContainer container)
        {
            if (behaviour == null || container == null) return null;
            var key = (behaviour.Pointer, container.Pointer);
            float now = Time.realtimeSinceStartup;
            if (IdsCache.TryGetValue(key, out var cached) && now < cached.until)
                return cached.ids;
            try
            {
                object[] args = { container };
                // The behaviour's runtime type is tried first, then the base
                // GrowContainerBehaviour type.
                MethodInfo method = AccessTools.Method(behaviour.GetType(), "GetRequiredItemSuitableIDs", new[] { typeof(GrowContainer) })
                    ?? AccessTools.Method(typeof(GrowContainerBehaviour), "GetRequiredItemSuitableIDs", new[] { typeof(GrowContainer) });
                if (method == null) return null;
                object result = method.Invoke(behaviour, args);
                // The call may return either an interop string array or a managed one. Both are
                // normalised to string[]; any other result becomes null.
                string[] array = result is Il2CppStringArray il ? ToArray(il) : result as string[];
                // Null results are not cached, so a failed lookup is retried on the next call.
                if (array != null) IdsCache[key] = (array, now + 2f);
                return array;
            }
            catch (Exception ex)
            {
                Log.Debug("GetRequiredItemSuitableIDs failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies the interop array element by element into a managed string[] so it can be hashed,
        /// joined and cached.
        /// </summary>
        private static string[] ToArray(Il2CppStringArray array)
        {
            if (array == null) return null;
            string[] result = new string[array.Length];
            for (int i = 0; i < array.Length; i++) result[i] = array[i];
            return result;
        }

        private static string SafeName(Botanist botanist)
        {
            // Falls back to "?" for a null botanist, a null name, or an exception while reading
            // the name, so log lines never throw.
            try { return botanist == null ? "?" : botanist.FullName ?? "?"; }
            catch { return "?"; }
        }
    }
}
