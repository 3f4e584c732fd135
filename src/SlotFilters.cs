/*
 * Reads and builds item slot filters. It tests for a non-empty whitelist, copies whitelist IDs
 * into a case-insensitive set, and creates whitelist or unfiltered filters whose quality list
 * holds the five qualities from AllQualities. The reading methods return false or an empty set
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;

namespace SmartStorage;

internal static class SlotFilters
{
    internal static bool HasPositiveWhitelist(ItemSlot slot)
    {
        if (slot == null)
            return false;

        try
        {
            SlotFilter filter = slot.PlayerFilter;
            if (filter == null)
                return false;

            if (filter.Type != SlotFilter.EType.Whitelist)
                return false;

            Il2CppSystem.Collections.Generic.List<string> ids = filter.ItemIDs;
            return ids != null && ids.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    internal static HashSet<string> WhitelistIds(ItemSlot slot)
    {
        // Case-insensitive, so "abc" and "ABC" count as one ID; blank IDs are skipped below.
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        if (slot == null)
            return ids;

        try
        {
            SlotFilter filter = slot.PlayerFilter;
            if (filter == null || filter.Type != SlotFilter.EType.Whitelist)
                return ids;

            Il2CppSystem.Collections.Generic.List<string> native = filter.ItemIDs;
            if (native == null)
                return ids;

            for (int i = 0; i < native.Count; i++)
            {
                string id = native[i];
                if (!string.IsNullOrWhiteSpace(id))
                    ids.Add(id);
            }
        }
        catch
        {
        }

        // If an exception occurs mid-copy, the IDs gathered so far are still returned.
        return ids;
    }

    internal static SlotFilter BuildWhitelist(IEnumerable<string> ids)
    {
        SlotFilter filter = new()
        {
            Type = SlotFilter.EType.Whitelist,
            ItemIDs = new Il2CppSystem.Collections.Generic.List<string>(),
            AllowedQualities = AllQualities()
        };

        // Example: the input "a", "A", " ", "b" yields a whitelist of "a" and "b", keeping the
        // first spelling, and a null input yields an empty whitelist.
        if (ids != null)
        {
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (string id in ids)
            {
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                if (!seen.Add(id))
                    continue;
                filter.ItemIDs.Add(id);
            }
        }

        return filter;
    }

    internal static SlotFilter BuildNone()
    {
        return new SlotFilter
        {
            Type = SlotFilter.EType.None,
            ItemIDs = new Il2CppSystem.Collections.Generic.List<string>(),
            AllowedQualities = AllQualities()
        };
    }

    private static Il2CppSystem.Collections.Generic.List<EQuality> AllQualities()
    {
        // A new list is made on each call, so no two filters share one native list.
        Il2CppSystem.Collections.Generic.List<EQuality> list = new();
        list.Add(EQuality.Trash);
        list.Add(EQuality.Poor);
        list.Add(EQuality.Standard);
        list.Add(EQuality.Premium);
        list.Add(EQuality.Heavenly);
        return list;
    }
}
