/*
 * Keeps the ingredient slot filters of chemistry stations in step with each station's selected
 * recipe, and runs only on the server. Two entry points lead to ApplyIfNeeded: SetRecipePostfix,
 * which runs when a recipe field is set, and Tick, which on a throttled timer walks the buildables
 * of owned properties and businesses and picks out chemistry stations. ApplyIfNeeded compares the
 * recipe id with the id stored for the station's GUID in StoragePermissions. It writes filters
 * only when the two differ, and it stores the new id only after ApplyFilters reports success.
 * Reset zeroes the timer so the next Tick scans at once.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace SmartStorage
{
    // Sets the ingredient slot filters of a chemistry station from its selected recipe.
    //
    // Each StationRecipe is built from IngredientQuantity groups, and each group is a set of interchangeable
    // item ids. Recipe group N maps onto ingredient slot N for the first three slots; slots without a group
    // get an empty whitelist.
    //
    // A recipe is applied once per station and remembered per save. When the recipe is removed, the
    // filters are reset and the remembered recipe is forgotten.
    internal static class ChemistryFilters
    {
        /// <summary>
        /// Value of realtimeSinceStartup before which Tick does nothing; 0 after Reset means the
        /// next Tick scans.
        /// </summary>
        private static float _nextScan;

        internal static void Reset()
        {
            _nextScan = 0f;
        }

        // Periodically rescans owned properties and businesses; a station seen twice in one pass is
        // handled only once.
        internal static void Tick()
        {
            if (!Enabled()) return;
            // Clients stop here, so filters and the remembered recipes are only written on the
            // server.
            if (!Net.IsServer) return;

            float now = Time.realtimeSinceStartup;
            if (now < _nextScan) return;
            // The interval comes from the preference, or 1 second when the entry has not been
            // created.
            _nextScan = now + (Config.ChemistryFilterRefreshSeconds == null
                ? 1f
                : Config.ChemistryFilterRefreshSeconds.Value);
            // Floor of 0.25 seconds: a configured 0 or negative interval becomes now + 0.25, so a
            // full scan runs at most four times per second.
            if (_nextScan - now < 0.25f) _nextScan = now + 0.25f;

            try
            {
                // The set is new for each pass, so a station is skipped only when it is reached
                // twice in the same pass; the next pass checks it again.
                var seen = new HashSet<IntPtr>();
                ScanProperties(seen);
                ScanBusinesses(seen);
            }
            catch (Exception ex) { Log.Debug("chemistry filter scan failed: " + ex.Message); }
        }

        /// <summary>
        /// Runs after the recipe field is set. A null recipe does not mean removal here, because
        /// ApplyIfNeeded then reads the recipe the station currently has selected.
        /// </summary>
        internal static void SetRecipePostfix(
            Il2CppScheduleOne.Management.StationRecipeField __instance,
            StationRecipe recipe)
        {
            if (!Enabled() || !Net.IsServer) return;

            try
            {
                // A configuration that is not a chemistry station configuration casts to null, and
                // the call does nothing.
                var config = __instance != null && __instance.ParentConfig != null
                    ? __instance.ParentConfig.TryCast<Il2CppScheduleOne.Management.ChemistryStationConfiguration>()
                    : null;
                ChemistryStation station = config == null ? null : config.Station;
                if (station != null) ApplyIfNeeded(station, recipe);
            }
            catch (Exception ex) { Log.Debug("chemistry recipe postfix failed: " + ex.Message); }
        }

        internal static void ApplyIfNeeded(ChemistryStation station, StationRecipe recipe = null)
        {
            if (station == null || !Enabled() || !Net.IsServer) return;
            // Applied recipes are stored per save, so nothing is done until the save is loaded.
            if (!StoragePermissions.IsLoaded) return;

            string guid = StationGuid(station);
            if (string.IsNullOrWhiteSpace(guid)) return;

            // With no recipe passed in, which is the Tick path, the recipe is read from the
            // station's configuration.
            recipe = recipe ?? GetRecipe(station);
            string recipeId = RecipeId(recipe);
            string applied = StoragePermissions.GetAppliedChemistryRecipe(guid);

            // recipeId is null both when no recipe is selected and when neither its RecipeID nor
            // its name can be read.
            if (recipeId == null)
            {
                // Recipe removed: open the filters up again and forget what was applied.
                if (applied != null)
                {
                    ClearFilters(station);
                    StoragePermissions.RemoveAppliedChemistryRecipe(guid);
                    Log.Debug("chemistry station " + SafeName(station) + ": recipe cleared, filters reset.");
                }
                return;
            }

            // Nothing is written while the stored id matches, so a filter the player removed by
            // hand stays removed until a different recipe is chosen.
            if (applied == recipeId) return;
            // On failure the id is not stored, so the next scan tries again.
            if (!ApplyFilters(station, recipe)) return;
            StoragePermissions.SetAppliedChemistryRecipe(guid, recipeId);
            Log.Debug("chemistry station " + SafeName(station) + ": recipe " + recipeId
                + " applied to ingredient slots.");
        }

        /// <summary>
        /// Returns the configuration's selected recipe, or null for a missing configuration, a
        /// missing recipe field, or any exception.
        /// </summary>
        internal static StationRecipe GetRecipe(ChemistryStation station)
        {
            if (station == null) return null;
            try
            {
                var config = station.Configuration == null
                    ? null
                    : station.Configuration.TryCast<Il2CppScheduleOne.Management.ChemistryStationConfiguration>();
                return config == null || config.Recipe == null ? null : config.Recipe.SelectedRecipe;
            }
            catch { return null; }
        }

        /// <summary>
        /// Prefers RecipeID and falls back to the Unity object name; a blank value counts as
        /// missing, and a recipe with neither gives null.
        /// </summary>
        internal static string RecipeId(StationRecipe recipe)
        {
            if (recipe == null) return null;
            try
            {
                string id = recipe.RecipeID;
                if (!string.IsNullOrWhiteSpace(id)) return id;
            }
            catch { }
            try
            {
                string name = recipe.name;
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch { return null; }
        }

        /// <summary>
        /// Joins the ids from the group's Items list with the id of its single Item, ignoring case,
        /// so "Acid" and "acid" count once. A null group gives an empty set, which becomes an empty
        /// whitelist.
        /// </summary>
        internal static HashSet<string> GroupIds(StationRecipe.IngredientQuantity group)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (group == null) return ids;
            try
            {
                Il2CppSystem.Collections.Generic.List<ItemDefinition> items = group.Items;
                if (items != null)
                    for (int i = 0; i < items.Count; i++) AddDefinition(ids, items[i]);
            }
            catch { }
            try { AddDefinition(ids, group.Item); }
            catch { }
            return ids;
        }

        private static void ApplyIfNeededFromScan(ChemistryStation station, HashSet<IntPtr> seen)
        {
            // HashSet.Add returns false for a pointer already seen in this pass.
            if (station == null || !seen.Add(station.Pointer)) return;
            ApplyIfNeeded(station);
        }

        private static void ScanProperties(HashSet<IntPtr> seen)
        {
            var owned = Property.OwnedProperties;
            if (owned == null) return;
            for (int i = 0; i < owned.Count; i++)
            {
                Property property = owned[i];
                if (property == null) continue;
                ScanBuildables(property.BuildableItems, seen);
            }
        }

        private static void ScanBusinesses(HashSet<IntPtr> seen)
        {
            var businesses = Business.Businesses;
            if (businesses == null) return;
            for (int i = 0; i < businesses.Count; i++)
            {
                Business business = businesses[i];
                if (business == null) continue;
                ScanBuildables(business.BuildableItems, seen);
            }
        }

        private static void ScanBuildables(
            Il2CppSystem.Collections.Generic.List<BuildableItem> items,
            HashSet<IntPtr> seen)
        {
            if (items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                BuildableItem buildable = items[i];
                if (buildable == null) continue;
                // TryCast gives null for any buildable that is not a chemistry station, and that
                // buildable is skipped.
                ChemistryStation station = buildable.TryCast<ChemistryStation>();
                if (station == null) continue;
                ApplyIfNeededFromScan(station, seen);
            }
        }

        private static bool ApplyFilters(ChemistryStation station, StationRecipe recipe)
        {
            try
            {
                Il2CppReferenceArray<ItemSlot> slots = station.IngredientSlots;
                // A station without slots returns false, so ApplyIfNeeded records nothing for it.
                if (slots == null || slots.Length == 0) return false;

                var groups = recipe == null ? null : recipe.Ingredients;
                int groupCount = groups == null ? 0 : groups.Count;
                // Example: 2 groups on a station with 4 slots gives slotCount 3. Slots 0 and 1 get
                // their group's ids, slot 2 gets an empty whitelist, and slot 3 is not touched.
                int slotCount = Math.Min(slots.Length, 3);

                for (int i = 0; i < slotCount; i++)
                {
                    var filter = SlotFilters.BuildWhitelist(i < groupCount
                        ? GroupIds(groups[i])
                        : new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    slots[i].SetPlayerFilter(filter, false);
                }
                // Example: a recipe with 4 groups on 3 slots logs this message, and the fourth
                // group gets no slot.
                if (groupCount > slotCount)
                    Log.Debug("chemistry station " + SafeName(station) + ": recipe has " + groupCount
                        + " ingredient groups, the station only has " + slotCount + " slots.");
                return true;
            }
            catch (Exception ex) { Log.Debug("chemistry filter apply failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Unlike ApplyFilters, this goes through every slot, not only the first three.
        /// </summary>
        private static void ClearFilters(ChemistryStation station)
        {
            try
            {
                Il2CppReferenceArray<ItemSlot> slots = station.IngredientSlots;
                if (slots == null) return;
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] == null) continue;
                    slots[i].SetPlayerFilter(SlotFilters.BuildNone(), false);
                }
            }
            catch (Exception ex) { Log.Debug("chemistry filter clear failed: " + ex.Message); }
        }

        private static void AddDefinition(HashSet<string> ids, ItemDefinition definition)
        {
            if (definition == null) return;
            try
            {
                string id = definition.ID;
                if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
            }
            catch { }
        }

        /// <summary>
        /// Reads the GUID through the station's native pointer viewed as an ITransitEntity. Any
        /// failure gives null, and ApplyIfNeeded then returns without writing anything.
        /// </summary>
        private static string StationGuid(ChemistryStation station)
        {
            try
            {
                if (station == null || station.Pointer == IntPtr.Zero) return null;
                string guid = new Il2CppScheduleOne.Management.ITransitEntity(station.Pointer).GUID.ToString();
                return string.IsNullOrWhiteSpace(guid) ? null : guid;
            }
            catch { return null; }
        }

        private static string SafeName(ChemistryStation station)
        {
            try { return station == null ? "?" : station.Name ?? "chemistry station"; }
            catch { return "chemistry station"; }
        }

        /// <summary>
        /// Both the master switch and AutoFilterChemistrySlots must be on; an entry that has not
        /// been created counts as off.
        /// </summary>
        private static bool Enabled()
        {
            return Config.Enabled != null && Config.Enabled.Value
                && Config.AutoFilterChemistrySlots != null && Config.AutoFilterChemistrySlots.Value;
        }
    }
}
