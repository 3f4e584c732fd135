/*
 * Hands a botanist one item-moving job, from a storage slot to a drying rack or any other transit
 * destination, and keeps at most one stored route per botanist. TryMove turns a drying rack into a
 * transit destination and passes the work to TryMoveTo. TryMoveTo checks that the move behaviour
 * is idle and that the route is reachable and valid for the item. It then replaces the botanist's
 * stored route, starts the move and reserves the source slot. Reset destroys every stored route
 * and empties the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Core.Items.Framework;
using MelonLoader;
using UnityEngine;

namespace SmartStorage
{
    internal static class BotanistDryableMover
    {
        /// <summary>
        /// Keyed by the botanist's native pointer; holds the route of the latest started move so
        /// the next move or Reset can destroy it.
        /// </summary>
        private static readonly Dictionary<IntPtr, TransitRoute> Routes = new Dictionary<IntPtr, TransitRoute>();

        internal static bool TryMove(Botanist botanist, MoveItemBehaviour move, StorageRef source, ItemSlot sourceSlot,
            QualityItemInstance item, DryingRack rack, int amount)
        {
            if (rack == null)
            {
                return false;
            }

            // TryCast can yield null when the rack doesn't expose the interface; TryMoveTo then
            // refuses through its null check.
            ITransitEntity destination = rack.TryCast<ITransitEntity>();
            return TryMoveTo(botanist, move, source, sourceSlot, item, destination, "drying rack", amount);
        }

        internal static bool TryMoveTo(Botanist botanist, MoveItemBehaviour move, StorageRef source, ItemSlot sourceSlot,
            ItemInstance item, ITransitEntity destination, string label, int amount = 1)
        {
            if (botanist == null || move == null || source == null || !source.IsValid || item == null || item.Definition == null || destination == null)
            {
                return false;
            }

            // Reading Active on the native object is wrapped because it may throw; any failure is
            // treated as not movable.
            try
            {
                if (move.Active)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            TransitRoute route = null;
            bool assigned = false;
            try
            {
                // The route is built before the reachability checks so they can inspect it; if any
                // check fails, the finally block destroys it because it was never stored.
                route = new TransitRoute(source.Transit, destination);
                if (!move.CanGetToSource(route) || !move.CanGetToDestination(route))
                {
                    return false;
                }

                string itemId = item.Definition.ID;
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    return false;
                }

                if (!move.IsTransitRouteValid(route, itemId))
                {
                    return false;
                }

                // Destroying the previous route before replacing it keeps the map from leaving an
                // orphaned live route for the same botanist.
                TransitRoute oldRoute;
                if (Routes.TryGetValue(botanist.Pointer, out oldRoute) && oldRoute != null)
                {
                    try { oldRoute.Destroy(); } catch { }
                    Routes.Remove(botanist.Pointer);
                }

                Routes[botanist.Pointer] = route;
                // From here the map owns the route, so the finally block must not destroy it even
                // if a later step throws.
                assigned = true;

                // Non-positive amounts are raised to one, e.g. 0 or -3 becomes 1, so a started
                // move always carries at least one item.
                if (amount < 1)
                {
                    amount = 1;
                }

                // A one-unit copy of the item is passed together with the separate amount; the
                // source slot is reserved only after the move is enabled.
                move.Initialize(route, item.GetCopy(1), amount, false);
                move.Enable();
                StorageIndex.Reserve(sourceSlot);
                Log.Debug("botanist " + SafeName(botanist) + " moving " + amount + "x " + itemId + " from " + source.Name + " to " + label + ".");
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("botanist item move failed: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns inside the try block.
                if (!assigned && route != null)
                {
                    try { route.Destroy(); } catch { }
                }
            }
        }

        internal static void Reset()
        {
            foreach (TransitRoute r in Routes.Values)
            {
                if (r != null) { try { r.Destroy(); } catch { } }
            }
            Routes.Clear();
        }

        /// <summary>
        /// Falls back to "?" when the botanist is null, has no name, or reading the name throws.
        /// </summary>
        private static string SafeName(Botanist botanist)
        {
            try { return botanist != null ? botanist.FullName ?? "?" : "?"; } catch { return "?"; }
        }
    }
}
