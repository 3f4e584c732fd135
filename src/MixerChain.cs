/*
 * Finds which mixing stations on a property are named as another station's destination, by reading
 * each station's configuration. Results are cached per property, keyed by native pointer, and
 * rebuilt once they are a second of real time old; Reset drops all entries. ConfigOf reads the
 * configuration through the Configuration property and falls back to reflection. DestinationOf
 * uses ConfigOf to resolve the selected target.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace SmartStorage;

internal static class MixerChain
{
    /// <summary>
    /// Until is the real-time expiry. Destinations holds the pointers of stations that some station
    /// sends to, and BySource maps a source station's pointer to its destination.
    /// </summary>
    private sealed class Entry
    {
        internal float Until;
        internal readonly HashSet<IntPtr> Destinations = new();
        internal readonly Dictionary<IntPtr, MixingStation> BySource = new();
    }

    private const float CacheSeconds = 1f;
    private static readonly Dictionary<IntPtr, Entry> Cache = new();

    internal static void Reset()
    {
        Cache.Clear();
    }

    internal static bool IsDestination(Property property, MixingStation station)
    {
        if (property == null || station == null) return false;
        try
        {
            return Get(property).Destinations.Contains(station.Pointer);
        }
        catch (Exception ex)
        {
            Log.Debug("MixerChain.IsDestination failed: " + ex.Message);
            return false;
        }
    }

    internal static MixingStation DestinationOf(MixingStation station)
    {
        if (station == null) return null;
        try
        {
            MixingStationConfiguration cfg = ConfigOf(station);
            // TryCast yields null when the selected object is not a mixing station.
            BuildableItem target = cfg != null && cfg.Destination != null ? cfg.Destination.SelectedObject : null;
            return target != null ? target.TryCast<MixingStation>() : null;
        }
        catch
        {
            return null;
        }
    }

    internal static MixingStationConfiguration ConfigOf(MixingStation station)
    {
        if (station == null) return null;
        try
        {
            MixingStationConfiguration cfg = station.Configuration == null
                ? null
                : station.Configuration.TryCast<MixingStationConfiguration>();
            if (cfg != null) return cfg;
        }
        catch
        {
            // Fall through to the property lookup below.
        }
        try
        {
            // Fallback for when the cast fails or throws: read a property named
            // stationConfiguration by reflection; if that property is missing, the result is null.
            PropertyInfo prop = AccessTools.Property(typeof(MixingStation), "stationConfiguration");
            return prop == null ? null : prop.GetValue(station, null) as MixingStationConfiguration;
        }
        catch
        {
            return null;
        }
    }

    private static Entry Get(Property property)
    {
        IntPtr key = property.Pointer;
        float now = Time.realtimeSinceStartup;
        // Example: an entry built at 10.0 s holds until 11.0 s, so a call at 10.5 s reuses it and
        // a call at 11.0 s rebuilds it.
        if (Cache.TryGetValue(key, out Entry entry) && now < entry.Until) return entry;
        entry = new Entry { Until = now + CacheSeconds };
        // Stored before the scan. A property without a buildable list therefore caches an empty
        // entry, and a scan that throws leaves what it gathered in place until expiry.
        Cache[key] = entry;
        Il2CppSystem.Collections.Generic.List<BuildableItem> items = property.BuildableItems;
        if (items == null) return entry;
        for (int i = 0; i < items.Count; i++)
        {
            BuildableItem item = items[i];
            if (item == null) continue;
            MixingStation station = item.TryCast<MixingStation>();
            if (station == null) continue;
            MixingStation dest = DestinationOf(station);
            if (dest == null) continue;
            entry.Destinations.Add(dest.Pointer);
            entry.BySource[station.Pointer] = dest;
        }
        return entry;
    }
}
