/*
 * Drives botanists on the server. For each botanist that is idle and able to work, it first tries
 * to load an assigned drying rack from property storage. Failing that, it tries to start a ready
 * mushroom spawn station or to fill one that needs supplies. Work arrives through OnEmployeeTick,
 * entered with an employee instance, or through Tick, a polling fallback that runs when the hook
 * is not installed or no hook call has come for five seconds. Each botanist is examined at most
 * every half second, the polled botanist list is rebuilt every ten seconds, and each property's
 * storage list is cached for one second; Reset clears all of this state.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.StationFramework;
using MelonLoader;
using UnityEngine;

namespace SmartStorage
{
    internal static partial class BotanistScheduler
    {
        /// <summary>
        /// Earliest real time at which each botanist, keyed by native pointer, may be processed
        /// again.
        /// </summary>
        private static readonly Dictionary<IntPtr, float> NextCheck = new Dictionary<IntPtr, float>();
        /// <summary>
        /// Botanists whose startup summary was already logged, so it appears once per botanist
        /// until Reset.
        /// </summary>
        private static readonly HashSet<IntPtr> LoggedStartup = new HashSet<IntPtr>();
        /// <summary>
        /// Botanists whose first action was logged at Msg level; later actions go to Debug.
        /// </summary>
        private static readonly HashSet<IntPtr> LoggedFirstAction = new HashSet<IntPtr>();
        /// <summary>
        /// Per-property storage lists keyed by property pointer, refreshed at most once per second
        /// by GetStorages.
        /// </summary>
        private static readonly Dictionary<IntPtr, StorageCacheEntry> StorageCache = new Dictionary<IntPtr, StorageCacheEntry>();
        /// <summary>
        /// Botanists found by RefreshBotanists and walked by the polling Tick.
        /// </summary>
        private static readonly List<Botanist> CachedBotanists = new List<Botanist>();

        /// <summary>
        /// When set, Tick stays quiet as long as hook calls keep arriving.
        /// </summary>
        internal static bool HookInstalled;

        private static float NextScan;
        private static float NextBotanistScan;
        /// <summary>
        /// Real time of the last hook call; Tick compares against it to detect a hook that has
        /// stopped firing.
        /// </summary>
        private static float LastHookTick;

        internal static void Reset()
        {
            NextCheck.Clear();
            LoggedStartup.Clear();
            LoggedFirstAction.Clear();
            StorageCache.Clear();
            CachedBotanists.Clear();
            NextScan = 0f;
            NextBotanistScan = 0f;
            LastHookTick = 0f;
        }

        internal static void OnEmployeeTick(Employee __instance)
        {
            if (!Enabled())
            {
                return;
            }

            // The timestamp is recorded before the cast, so any employee tick, botanist or not,
            // suppresses the polling fallback.
            LastHookTick = Time.realtimeSinceStartup;
            try
            {
                // TryCast gives null for employees that aren't botanists, which are then ignored.
                Botanist botanist = __instance == null ? null : __instance.TryCast<Botanist>();
                if (botanist != null)
                {
                    ProcessBotanist(botanist);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("botanist scheduler hook failed: " + ex.Message);
            }
        }

        internal static void Tick()
        {
            if (!Enabled())
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Example: hook installed and last fired at 100s; a Tick at 103s returns, while one at
            // 106s takes over polling.
            if (HookInstalled && now - LastHookTick < 5f)
            {
                return;
            }
            if (now < NextScan)
            {
                return;
            }
            // Polling work runs at most twice a second however often Tick is called.
            NextScan = now + 0.5f;

            if (now >= NextBotanistScan)
            {
                RefreshBotanists();
                // Botanists added between refreshes are not polled until the next ten-second
                // rebuild.
                NextBotanistScan = now + 10f;
            }

            for (int i = 0; i < CachedBotanists.Count; i++)
            {
                ProcessBotanist(CachedBotanists[i]);
            }
        }

        private static void RefreshBotanists()
        {
            CachedBotanists.Clear();

            // Shared across both scans so a botanist found twice, by pointer, is cached only once.
            HashSet<IntPtr> seen = new HashSet<IntPtr>();
            try
            {
                Il2CppSystem.Collections.Generic.List<NPC> npcs = NPCManager.NPCRegistry;
                if (npcs != null)
                {
                    for (int i = 0; i < npcs.Count; i++)
                    {
                        NPC npc = npcs[i];
                        if (npc == null)
                        {
                            continue;
                        }
                        Botanist botanist = npc.TryCast<Botanist>();
                        if (botanist != null && seen.Add(botanist.Pointer))
                        {
                            CachedBotanists.Add(botanist);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("botanist registry scan failed: " + ex.Message);
            }

            // Owned properties' employee lists are consulted only when the NPC registry yielded no
            // botanists, e.g. because it was null, empty or threw.
            if (CachedBotanists.Count > 0)
            {
                return;
            }

            try
            {
                Il2CppSystem.Collections.Generic.List<Property> properties = Property.OwnedProperties;
                if (properties == null)
                {
                    return;
                }
                for (int p = 0; p < properties.Count; p++)
                {
                    Property property = properties[p];
                    Il2CppSystem.Collections.Generic.List<Employee> employees = property == null ? null : property.Employees;
                    if (employees == null)
                    {
                        continue;
                    }
                    for (int e = 0; e < employees.Count; e++)
                    {
                        Employee employee = employees[e];
                        if (employee == null)
                        {
                            continue;
                        }
                        Botanist botanist = employee.TryCast<Botanist>();
                        if (botanist != null && seen.Add(botanist.Pointer))
                        {
                            CachedBotanists.Add(botanist);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("botanist property scan failed: " + ex.Message);
            }
        }

        private static void ProcessBotanist(Botanist botanist)
        {
            if (!Enabled() || botanist == null)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            float next;
            if (NextCheck.TryGetValue(botanist.Pointer, out next) && now < next)
            {
                return;
            }
            // The next-check time is set before any other check, so a busy, fired or unconfigured
            // botanist is still re-examined only after half a second.
            NextCheck[botanist.Pointer] = now + 0.5f;

            try
            {
                // Each guard below returns without action: fired, unable to work, already moving
                // items, busy with other work, or lacking a configuration or property.
                if (botanist.Fired)
                {
                    return;
                }
                if (!botanist.CanWork())
                {
                    return;
                }
                MoveItemBehaviour move = botanist.MoveItemBehaviour;
                if (move != null && move.Active)
                {
                    return;
                }
                if (botanist.IsAnyWorkInProgress())
                {
                    return;
                }

                BotanistConfiguration config = botanist.configuration;
                if (config == null)
                {
                    return;
                }
                Property property = botanist.AssignedProperty;
                if (property == null)
                {
                    return;
                }

                // HashSet.Add returns true only the first time, so the summary logs once per
                // botanist.
                if (LoggedStartup.Add(botanist.Pointer))
                {
                    Log.Msg("[The Employees Know] botanist scheduler for " + SafeName(botanist)
                        + ": " + Count(config.AssignedRacks) + " rack(s), "
                        + Count(config.AssignedSpawnStations) + " spawn station(s).");
                }

                // Drying racks take priority; spawn stations are tried only when no rack load was
                // started.
                if (TryDryingRacks(botanist, config, property))
                {
                    return;
                }

                TrySpawnStations(botanist, config, property);
            }
            catch (Exception ex)
            {
                Log.Debug("botanist scheduler failed: " + ex.Message);
            }
        }

        private static bool TryDryingRacks(Botanist botanist, BotanistConfiguration config, Property property)
        {
            Il2CppSystem.Collections.Generic.List<DryingRack> racks = config.AssignedRacks;
            if (racks == null || racks.Count == 0)
            {
                return false;
            }
            MoveItemBehaviour move = botanist.MoveItemBehaviour;
            if (move == null)
            {
                return false;
            }

            // Storage lookup is deferred until a rack can actually be loaded, so botanists whose
            // racks can't take items skip the scan.
            List<StorageRef> storages = null;
            for (int i = 0; i < racks.Count; i++)
            {
                DryingRack rack = racks[i];
                if (!CanLoadRack(botanist, rack))
                {
                    continue;
                }
                if (storages == null)
                {
                    storages = GetStorages(property);
                    if (storages == null || storages.Count == 0)
                    {
                        // With no storages nothing can be sourced for any rack, so the loop ends
                        // early.
                        return false;
                    }
                }

                StorageRef source;
                ItemSlot sourceSlot;
                QualityItemInstance dryable;
                int amount;
                // On success this yields the source storage, its slot, the dryable item and the
                // amount to carry for this rack.
                if (!BotanistSupply.FindDryableForSlot(botanist, storages, rack.InputSlot,
                        rack.ItemCapacity, out source, out sourceSlot, out dryable, out amount))
                {
                    continue;
                }

                // If the move fails for this rack, the next rack is tried with the same storages.
                if (BotanistDryableMover.TryMove(botanist, move, source, sourceSlot, dryable, rack, amount))
                {
                    LogAction(botanist, "load drying rack from " + source.Name + " (" + amount + " item(s)).");
                    return true;
                }
            }
            return false;
        }

        private static bool TrySpawnStations(Botanist botanist, BotanistConfiguration config, Property property)
        {
            // A new station is assigned only when the spawn-station behaviour exists and is
            // neither active nor started.
            UseSpawnStationBehaviour useStation = botanist._useSpawnStationBehaviour;
            if (useStation == null || !IsFree(useStation))
            {
                return false;
            }

            Il2CppSystem.Collections.Generic.List<MushroomSpawnStation> stations = config.AssignedSpawnStations;
            if (stations == null || stations.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < stations.Count; i++)
            {
                MushroomSpawnStation station = stations[i];
                if (station == null)
                {
                    continue;
                }
                bool ready;
                // A throwing readiness check skips only that station.
                try
                {
                    ready = useStation.IsStationReady(station);
                }
                catch
                {
                    continue;
                }
                if (!ready)
                {
                    continue;
                }
                try
                {
                    // The first ready station wins; Enable is skipped if the behaviour already
                    // runs, and an exception falls through to the next station.
                    useStation.AssignStation(station);
                    if (!useStation.Active && !useStation.Started)
                    {
                        useStation.Enable();
                    }
                    LogAction(botanist, "use spawn station.");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Debug("botanist scheduler spawn station failed: " + ex.Message);
                }
            }

            // With no ready station, the first station that needs filling is chosen and supplied
            // from storage through the move behaviour.
            MoveItemBehaviour move = botanist.MoveItemBehaviour;
            if (move == null)
            {
                return false;
            }

            MushroomSpawnStation candidate = null;
            for (int i = 0; i < stations.Count; i++)
            {
                if (NeedsSpawnFill(botanist, stations[i]))
                {
                    candidate = stations[i];
                    break;
                }
            }
            if (candidate == null)
            {
                return false;
            }

            List<StorageRef> storages = GetStorages(property);
            if (storages == null || storages.Count == 0)
            {
                return false;
            }
            return TryFillSpawnStation(botanist, candidate, storages, move);
        }

        private static List<StorageRef> GetStorages(Property property)
        {
            if (property == null)
            {
                return null;
            }

            float now = Time.realtimeSinceStartup;
            StorageCacheEntry entry;
            // A cached entry still inside its window is returned as is, so callers within the same
            // second share one list object.
            if (StorageCache.TryGetValue(property.Pointer, out entry) && now < entry.Until)
            {
                return entry.Storages;
            }
            // An expired entry is reused rather than replaced, so its list object is handed back
            // to CollectForProperty for refilling.
            if (entry == null)
            {
                entry = new StorageCacheEntry();
                StorageCache[property.Pointer] = entry;
            }
            if (entry.Storages == null)
            {
                entry.Storages = new List<StorageRef>();
            }
            StorageIndex.CollectForProperty(property, true, entry.Storages);
            // Example: refreshed at 20.0s, any call before 21.0s gets the cached list.
            entry.Until = now + 1f;
            return entry.Storages;
        }

        private static bool IsFree(Il2CppScheduleOne.NPCs.Behaviour.Behaviour behaviour)
        {
            // A behaviour counts as free only if it exists and is neither active nor started; a
            // throw counts as busy.
            try { return behaviour != null && !behaviour.Active && !behaviour.Started; }
            catch { return false; }
        }

        private static int Count<T>(Il2CppSystem.Collections.Generic.List<T> list)
        {
            // Returns 0 for a null list or one whose count can't be read, so the startup summary
            // can't fail on it.
            try { return list == null ? 0 : list.Count; }
            catch { return 0; }
        }

        private static void LogAction(Botanist botanist, string message)
        {
            if (LoggedFirstAction.Add(botanist.Pointer))
            {
                Log.Msg("[The Employees Know] botanist " + SafeName(botanist) + ": " + message);
            }
            else
            {
                Log.Debug("botanist " + SafeName(botanist) + ": " + message);
            }
        }

        private static string SafeName(Botanist botanist)
        {
            try { return botanist == null ? "?" : (botanist.FullName ?? "?"); }
            catch { return "?"; }
        }

        private static bool Enabled()
        {
            // Only the server schedules botanists; on clients every entry point returns at once.
            if (!Net.IsServer)
            {
                return false;
            }
            // Both the global switch and the botanist switch must exist and be on.
            return Config.Enabled != null && Config.Enabled.Value
                && Config.EnableBotanist != null && Config.EnableBotanist.Value;
        }

        /// <summary>
        /// Cached storage list for one property together with the real time it expires.
        /// </summary>
        private sealed class StorageCacheEntry
        {
            internal List<StorageRef> Storages;
            internal float Until;
        }
    }
}
