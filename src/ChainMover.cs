/*
 * Lets an idle chemist carry finished output from one of its assigned stations to the destination
 * set in that station's own configuration. TryMove gathers mixing stations, chemistry stations,
 * cauldrons and lab ovens, and resolves each through TryGetSource to its output slot, destination
 * and configured route. It starts a move only after the output has stayed movable for a
 * configurable delay. Three static dictionaries keyed by the station's native pointer carry state
 * between calls: Watches holds when output first became movable, Routes holds routes built here,
 * and Reserved blocks a station for five seconds after a move starts. Reset clears all three and
 * destroys the routes built here.
 */
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Management.SetterScreens;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace SmartStorage;

internal static class ChainMover
{
    /// <summary>
    /// Holds the realtimeSinceStartup at which a station was first seen with output that its
    /// destination could accept.
    /// </summary>
    private sealed class Watch
    {
        internal float Since;
    }

    /// <summary>
    /// Only routes built by TryMove are kept here, with Owned set; StoreRoute removes the entry
    /// rather than storing a route taken from a station configuration, so Reset and StoreRoute
    /// destroy only routes this class created.
    /// </summary>
    private sealed class RouteHolder
    {
        internal TransitRoute Route;
        internal bool Owned;
    }

    /// <summary>
    /// Result of TryGetSource for one station; Route is the configuration's DestinationRoute and
    /// may be null or point at other endpoints.
    /// </summary>
    private sealed class SourceInfo
    {
        internal BuildableItem Station;
        internal ItemSlot Output;
        internal ITransitEntity Entity;
        internal ITransitEntity Destination;
        internal TransitRoute Route;
    }

    /// <summary>
    /// Cleared for a station whenever its output is missing or unplaceable, so any gap restarts the
    /// delay from zero.
    /// </summary>
    private static readonly Dictionary<nint, Watch> Watches = new();
    private static readonly Dictionary<nint, RouteHolder> Routes = new();
    /// <summary>
    /// Expiry time per station; Cleanup drops entries whose time has passed at the start of each
    /// TryMove.
    /// </summary>
    private static readonly Dictionary<nint, float> Reserved = new();

    /// <summary>
    /// Returns true only when a move was initialized and enabled, so at most one move starts per
    /// call, for the first eligible station in the order mixers, chemistry stations, cauldrons, lab
    /// ovens.
    /// </summary>
    internal static bool TryMove(
        Chemist chemist,
        MoveItemBehaviour move,
        ChemistConfiguration config,
        Property property)
    {
        if (chemist == null || move == null || config == null) return false;
        if (Config.EnableChainMover == null || !Config.EnableChainMover.Value) return false;

        // A chemist already carrying something is skipped; if reading Active throws, the chemist
        // is treated as busy.
        try { if (move.Active) return false; }
        catch { return false; }

        List<BuildableItem> sources = new();
        AddSources(sources, config.MixStations);
        AddSources(sources, config.ChemStations);
        AddSources(sources, config.Cauldrons);
        AddSources(sources, config.LabOvens);
        if (sources.Count == 0) return false;

        float now = Time.realtimeSinceStartup;
        Cleanup(now);

        for (int i = 0; i < sources.Count; i++)
        {
            if (!TryGetSource(sources[i], out SourceInfo source)) continue;

            ItemSlot output = source.Output;
            if (output == null)
            {
                Watches.Remove(source.Station.Pointer);
                continue;
            }

            ItemInstance item = output.ItemInstance;
            if (item == null || item.Definition == null)
            {
                Watches.Remove(source.Station.Pointer);
                continue;
            }

            try { if (output.IsLocked || output.IsRemovalLocked) continue; }
            catch { continue; }

            // A station that just had a move started stays skipped until its reservation expires,
            // so repeated calls do not dispatch it again in the meantime.
            if (Reserved.TryGetValue(source.Station.Pointer, out float reservation) &&
                now < reservation)
            {
                continue;
            }

            int amount;
            // Capacity doubles as the move amount; a throw counts as zero, which also drops the
            // watch.
            try { amount = source.Destination.GetInputCapacityForItem(item, chemist); }
            catch { amount = 0; }
            if (amount <= 0)
            {
                Watches.Remove(source.Station.Pointer);
                continue;
            }

            // The first sighting only starts the clock; a move can begin no earlier than a later
            // call. With the default delay of 3 and a first sighting at 10.0, a call at 12.9 skips
            // and one at 13.0 proceeds.
            if (!Watches.TryGetValue(source.Station.Pointer, out Watch watch))
            {
                Watches[source.Station.Pointer] = new Watch { Since = now };
                continue;
            }

            // A missing setting gives 3 seconds, and anything under 0.5 is raised to 0.5.
            float delay = Config.ChainMoveDelaySeconds == null
                ? 3f
                : Config.ChainMoveDelaySeconds.Value;
            if (delay < 0.5f) delay = 0.5f;
            if (now - watch.Since < delay) continue;

            TransitRoute route = source.Route;
            bool ownRoute = false;
            // The configured route is reused only when its endpoints match this station and
            // destination; otherwise a new route is built and this class becomes responsible for
            // destroying it.
            if (route == null || !SameEndpoints(route, source.Entity, source.Destination))
            {
                route = new TransitRoute(source.Entity, source.Destination);
                ownRoute = true;
            }

            bool reachable;
            // Both legs must be reachable; an exception from either check counts as unreachable.
            try { reachable = move.CanGetToSource(route) && move.CanGetToDestination(route); }
            catch { reachable = false; }
            if (!reachable)
            {
                // A freshly built route that cannot be used is destroyed at once and never stored.
                if (ownRoute) SafeDestroy(route);
                continue;
            }

            // Stored before the move starts, so a different route built earlier for this station
            // is destroyed and the new one becomes the tracked route.
            StoreRoute(source.Station.Pointer, route, ownRoute);

            try
            {
                // The item passed is a one-unit copy used as the template, while amount carries
                // the quantity taken from the destination's capacity.
                move.Initialize(route, item.GetCopy(1), amount, false);
                move.Enable();
                Reserved[source.Station.Pointer] = now + 5f;
                Watches.Remove(source.Station.Pointer);
                Log.Debug("chain move: " + amount + "x " + item.Definition.ID +
                    " from " + SafeName(source.Station) +
                    " to " + SafeName(source.Destination));
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[The Employees Know] Chain move failed: " + ex.Message);
                // On failure, the route built here is destroyed and untracked, and the call
                // returns false without trying the remaining stations.
                if (ownRoute)
                {
                    SafeDestroy(route);
                    Routes.Remove(source.Station.Pointer);
                }
                return false;
            }
        }

        return false;
    }

    internal static void Reset()
    {
        // Routes taken from station configurations are never stored, so only routes built here are
        // destroyed.
        foreach (RouteHolder holder in Routes.Values)
        {
            if (holder != null && holder.Owned) SafeDestroy(holder.Route);
        }
        Routes.Clear();
        Watches.Clear();
        Reserved.Clear();
    }

    /// <summary>
    /// Copies the non-null entries of a game-side list into a managed list; a null list adds
    /// nothing.
    /// </summary>
    private static void AddSources<T>(
        List<BuildableItem> list,
        Il2CppSystem.Collections.Generic.List<T> stations) where T : BuildableItem
    {
        if (stations == null) return;
        for (int i = 0; i < stations.Count; i++)
        {
            T station = stations[i];
            if (station != null) list.Add(station);
        }
    }

    /// <summary>
    /// Casts the station to each supported kind in turn, and only the first match is read. Mixers
    /// get their configuration from MixerChain.ConfigOf, while the others cast their Configuration.
    /// The station is rejected when it has no output slot, no resolvable destination, or a
    /// destination that is the station itself.
    /// </summary>
    private static bool TryGetSource(BuildableItem station, out SourceInfo info)
    {
        info = null;
        if (station == null) return false;

        ITransitEntity own = station.TryCast<ITransitEntity>();
        if (own == null) return false;

        ItemSlot output = null;
        ITransitEntity destination = null;
        TransitRoute route = null;

        MixingStation mix = station.TryCast<MixingStation>();
        if (mix != null)
        {
            output = mix.OutputSlot;
            MixingStationConfiguration config = MixerChain.ConfigOf(mix);
            if (config != null)
            {
                destination = DestinationOf(config.Destination);
                route = config.DestinationRoute;
            }
        }
        else
        {
            ChemistryStation chem = station.TryCast<ChemistryStation>();
            if (chem != null)
            {
                output = chem.OutputSlot;
                ChemistryStationConfiguration config = chem.Configuration == null
                    ? null
                    : chem.Configuration.TryCast<ChemistryStationConfiguration>();
                if (config != null)
                {
                    destination = DestinationOf(config.Destination);
                    route = config.DestinationRoute;
                }
            }
            else
            {
                Cauldron cauldron = station.TryCast<Cauldron>();
                if (cauldron != null)
                {
                    output = cauldron.OutputSlot;
                    CauldronConfiguration config = cauldron.Configuration == null
                        ? null
                        : cauldron.Configuration.TryCast<CauldronConfiguration>();
                    if (config != null)
                    {
                        destination = DestinationOf(config.Destination);
                        route = config.DestinationRoute;
                    }
                }
                else
                {
                    LabOven oven = station.TryCast<LabOven>();
                    if (oven != null)
                    {
                        output = oven.OutputSlot;
                        LabOvenConfiguration config = oven.Configuration == null
                            ? null
                            : oven.Configuration.TryCast<LabOvenConfiguration>();
                        if (config != null)
                        {
                            destination = DestinationOf(config.Destination);
                            route = config.DestinationRoute;
                        }
                    }
                }
            }
        }

        if (output == null || destination == null) return false;
        // Compares native pointers, because a destination equal to the station would move output
        // back into the station it came from.
        if (destination.Pointer == own.Pointer) return false;

        info = new SourceInfo
        {
            Station = station,
            Output = output,
            Entity = own,
            Destination = destination,
            Route = route
        };
        return true;
    }

    /// <summary>
    /// Returns null when nothing is selected or the selected object is not a transit entity.
    /// </summary>
    private static ITransitEntity DestinationOf(ObjectField field)
    {
        if (field == null || field.SelectedObject == null) return null;
        return field.SelectedObject.TryCast<ITransitEntity>();
    }

    /// <summary>
    /// For example, if an owned route R1 is stored for a station and the configured route R2 is now
    /// used, R1 is destroyed and the entry removed. If a new owned R3 is passed, R1 is destroyed
    /// and R3 stored. Passing R1 again leaves it intact.
    /// </summary>
    private static void StoreRoute(nint key, TransitRoute route, bool owned)
    {
        if (Routes.TryGetValue(key, out RouteHolder old) &&
            old != null && old.Owned && old.Route != null && old.Route != route)
        {
            SafeDestroy(old.Route);
        }

        if (owned)
        {
            Routes[key] = new RouteHolder { Route = route, Owned = true };
        }
        else
        {
            Routes.Remove(key);
        }
    }

    /// <summary>
    /// Keys are collected first because removing from a Dictionary while enumerating it throws.
    /// </summary>
    private static void Cleanup(float now)
    {
        if (Reserved.Count == 0) return;
        List<nint> done = new();
        foreach (KeyValuePair<nint, float> item in Reserved)
        {
            if (now >= item.Value) done.Add(item.Key);
        }
        for (int i = 0; i < done.Count; i++) Reserved.Remove(done[i]);
    }

    /// <summary>
    /// Compares endpoints by native pointer; any exception yields false, which makes TryMove build
    /// its own route.
    /// </summary>
    private static bool SameEndpoints(
        TransitRoute route,
        ITransitEntity source,
        ITransitEntity destination)
    {
        try
        {
            return route != null &&
                route.Source != null && route.Destination != null &&
                route.Source.Pointer == source.Pointer &&
                route.Destination.Pointer == destination.Pointer;
        }
        catch { return false; }
    }

    /// <summary>
    /// Destroy failures are swallowed so cleanup paths never throw.
    /// </summary>
    private static void SafeDestroy(TransitRoute route)
    {
        if (route == null) return;
        try { route.Destroy(); } catch { }
    }

    /// <summary>
    /// Used only for log text; null gives "?" and a null or throwing name falls back to a generic
    /// word.
    /// </summary>
    private static string SafeName(BuildableItem station)
    {
        try { return station == null ? "?" : station.name ?? "station"; }
        catch { return "station"; }
    }

    private static string SafeName(ITransitEntity entity)
    {
        try { return entity == null ? "?" : entity.Name ?? "destination"; }
        catch { return "destination"; }
    }
}
