/*
 * Hands a chosen fetch job to an employee's MoveItemBehaviour and keeps the TransitRoute it
 * builds, one per employee pointer. TryAssign checks the candidate and lets the behaviour confirm
 * that the route is reachable and valid for the item. It then initializes and enables the
 * behaviour and reserves the source slot in StorageIndex. Reset destroys every stored route and
 * empties the map.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs.Behaviour;
using UnityEngine;

namespace SmartStorage
{
    internal static class FetchService
    {
        // Every assignment creates a new route. The employee's previous route is destroyed before the new
        // one is stored, and a route that was never handed over is destroyed right away.
        internal static bool TryAssign(Employee employee, MoveItemBehaviour move, FetchCandidate candidate)
        {
            // Each of these checks returns before any route exists, so they have nothing to clean
            // up.
            if (employee == null || move == null || candidate == null) return false;
            if (candidate.Source == null || !candidate.Source.IsValid) return false;
            if (candidate.Target == null || candidate.Target.Entity == null) return false;
            if (candidate.Item == null || candidate.Item.Definition == null) return false;

            // A behaviour that is already busy, or whose Active cannot be read, is left alone.
            try { if (move.Active) return false; }
            catch { return false; }

            TransitRoute route = null;
            bool handed = false;
            try
            {
                route = new TransitRoute(candidate.Source.Transit, candidate.Target.Entity);
                // Returns from here on happen after a route exists; the finally block destroys it
                // because handed is still false.
                if (!move.CanGetToSource(route) || !move.CanGetToDestination(route)) return false;

                string itemId = candidate.Item.Definition.ID;
                if (string.IsNullOrWhiteSpace(itemId)) return false;
                if (!move.IsTransitRouteValid(route, itemId)) return false;

                // At least one item is moved: a Capacity of 0 or less becomes 1.
                int amount = candidate.Capacity;
                if (amount < 1) amount = 1;

                TransitRoute previous;
                if (Routes.TryGetValue(employee.Pointer, out previous) && previous != null)
                {
                    try { previous.Destroy(); } catch { }
                    Routes.Remove(employee.Pointer);
                }
                Routes[employee.Pointer] = route;
                // handed is set before Initialize. If Initialize or Enable throws, the finally
                // block keeps the route in Routes, and it is destroyed at the next assignment for
                // this employee or at Reset.
                handed = true;

                // The item passed is a one-unit copy; the amount to move is passed separately.
                move.Initialize(route, candidate.Item.GetCopy(1), amount, false);
                move.Enable();
                StorageIndex.Reserve(candidate.SourceSlot);
                Log.Debug("assigned " + amount + "x " + itemId + " from " + candidate.Source.Name + " to "
                    + SafeName(candidate.Target.Entity) + " for " + SafeName(employee));
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[The Employees Know] Could not assign a fetch to " + SafeName(employee) + ": " + ex.Message);
                return false;
            }
            finally
            {
                if (!handed && route != null)
                {
                    try { route.Destroy(); } catch { }
                }
            }
        }

        internal static void Reset()
        {
            foreach (TransitRoute route in Routes.Values)
            {
                if (route == null) continue;
                try { route.Destroy(); } catch { }
            }
            Routes.Clear();
        }

        /// <summary>
        /// Uses the full name for an employee and the transit name for an entity. Anything else, a
        /// null name, or an exception gives "?".
        /// </summary>
        private static string SafeName(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase obj)
        {
            try
            {
                if (obj == null) return "?";
                Employee employee = obj.TryCast<Employee>();
                if (employee != null) return employee.FullName ?? "?";
                ITransitEntity entity = obj.TryCast<ITransitEntity>();
                if (entity != null) return entity.Name ?? "?";
                return "?";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Keyed by employee pointer. It holds the last route handed to each employee so that route
        /// can be destroyed later.
        /// </summary>
        private static readonly Dictionary<IntPtr, TransitRoute> Routes = new Dictionary<IntPtr, TransitRoute>();
    }
}
