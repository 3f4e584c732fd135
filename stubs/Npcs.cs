// Stand-in for the game's characters (Il2CppScheduleOne.NPCs, .NPCs.Behaviour, .Employees, .Growing), which
// can't be had here. A move behaviour that an employee has started carries its items on the employee's next
// OnTick; the botanist's supply lookups read its configured supplies storage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.NPCs
{
    public class NPCMovement
    {
        /// <summary>Pointers of the destinations the host made unreachable.</summary>
        public HashSet<IntPtr> Unreachable { get; } = new HashSet<IntPtr>();

        public bool CanGetTo(ITransitEntity entity, float proximity = 1f) => entity != null && !Unreachable.Contains(entity.Pointer);
    }

    public class NPC : MonoBehaviour
    {
        public string FullName { get; set; }

        public NPCMovement Movement { get; } = new NPCMovement();
    }

    public static class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry { get; } = new Il2CppSystem.Collections.Generic.List<NPC>();
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class Behaviour : MonoBehaviour
    {
        public bool Active { get; private set; }

        public bool Started { get; private set; }

        public void Enable()
        {
            Active = true;
            Started = true;
        }

        protected void End()
        {
            Active = false;
            Started = false;
        }
    }

    public class MoveItemBehaviour : Behaviour
    {
        private TransitRoute _route;
        private ItemInstance _item;
        private int _amount;

        private NPC Npc => GetComponent<NPC>();

        public bool CanGetToSource(TransitRoute route) => Npc.Movement.CanGetTo(route.Source);

        public bool CanGetToDestination(TransitRoute route) => Npc.Movement.CanGetTo(route.Destination);

        /// <summary>The source's output holds the item and the destination has room for it.</summary>
        public bool IsTransitRouteValid(TransitRoute route, string itemId)
        {
            ItemInstance held = Find(route.Source.OutputSlots, itemId);
            return held != null && route.Destination.GetInputCapacityForItem(held, Npc) > 0;
        }

        public void Initialize(TransitRoute route, ItemInstance item, int amount, bool skipPickup)
        {
            _route = route;
            _item = item;
            _amount = amount;
        }

        /// <summary>Carries up to the amount from the source's output slots into the destination's input
        /// slots, then ends.</summary>
        internal void Carry()
        {
            Il2CppSystem.Collections.Generic.List<ItemSlot> from = _route.Source.OutputSlots;
            Il2CppSystem.Collections.Generic.List<ItemSlot> to = _route.Destination.InputSlots;
            for (int i = 0; i < from.Count && _amount > 0 && !_route.Destroyed; i++)
            {
                ItemSlot source = from[i];
                if (source.IsLocked || source.IsRemovalLocked || source.ItemInstance?.Definition.ID != _item.Definition.ID) continue;
                for (int j = 0; j < to.Count && _amount > 0 && source.ItemInstance != null; j++)
                {
                    int take = Math.Min(Math.Min(_amount, source.Quantity), to[j].RoomFor(source.ItemInstance));
                    if (take <= 0) continue;
                    to[j].InsertItem(source.ItemInstance.GetCopy(take));
                    source.ChangeQuantity(-take);
                    _amount -= take;
                }
            }
            End();
        }

        private static ItemInstance Find(Il2CppSystem.Collections.Generic.List<ItemSlot> slots, string itemId)
        {
            for (int i = 0; i < slots.Count; i++)
                if (slots[i].ItemInstance?.Definition.ID == itemId) return slots[i].ItemInstance;
            return null;
        }
    }

    public class UseSpawnStationBehaviour : Behaviour
    {
        public MushroomSpawnStation Station { get; private set; }

        /// <summary>Ready when every input slot of the station is filled.</summary>
        public bool IsStationReady(MushroomSpawnStation station)
        {
            for (int i = 0; i < station.InputSlots.Count; i++)
                if (station.InputSlots[i].ItemInstance == null) return false;
            return true;
        }

        public void AssignStation(MushroomSpawnStation station) { Station = station; }
    }

    /// <summary>A botanist's work on a pot: what the pot needs, and whether the supplies storage holds
    /// it.</summary>
    public class GrowContainerBehaviour : Behaviour
    {
        public Employees.Botanist _botanist => GetComponent<Employees.Botanist>();

        protected Il2CppStringArray GetRequiredItemSuitableIDs(GrowContainer container) => container.RequiredItemIDs.ToArray();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoesBotanistHaveAccessToRequiredSupplies(GrowContainer container) => DoSuppliesContainRequiredItem(container);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoSuppliesContainRequiredItem(GrowContainer container) =>
            GetSuppliesSlotContainingRequiredItem(GetRequiredItemSuitableIDs(container)) != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemSlot GetSuppliesSlotContainingRequiredItem(Il2CppStringArray requiredItemIds)
        {
            Il2CppSystem.Collections.Generic.List<ItemSlot> slots = _botanist.Supplies?.OutputSlots;
            for (int i = 0; slots != null && i < slots.Count; i++)
                for (int j = 0; j < requiredItemIds.Length; j++)
                    if (string.Equals(slots[i].ItemInstance?.Definition.ID, requiredItemIds[j], StringComparison.OrdinalIgnoreCase))
                        return slots[i];
            return null;
        }
    }
}

namespace Il2CppScheduleOne.Growing
{
    public class GrowContainer : EntityFramework.BuildableItem
    {
        /// <summary>The ids of the items the pot still needs (soil, seed, …).</summary>
        public List<string> RequiredItemIDs { get; } = new List<string>();
    }
}

namespace Il2CppScheduleOne.Employees
{
    public class Employee : NPC
    {
        public bool Fired { get; set; }

        public Property.Property AssignedProperty { get; set; }

        public MoveItemBehaviour MoveItemBehaviour { get; private set; }

        protected internal override void Awake() { MoveItemBehaviour = gameObject.AddComponent<MoveItemBehaviour>(); }

        public bool CanWork() => !Fired && AssignedProperty != null;

        /// <summary>True while any of the employee's behaviours is active.</summary>
        public bool IsAnyWorkInProgress()
        {
            foreach (Behaviour behaviour in gameObject.GetComponents<Behaviour>())
                if (behaviour.Active) return true;
            return false;
        }

        /// <summary>The employee's tick: a started move carries its items.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnTick()
        {
            if (MoveItemBehaviour.Active) MoveItemBehaviour.Carry();
        }
    }

    public class Chemist : Employee
    {
        public ChemistConfiguration configuration { get; } = new ChemistConfiguration();

        /// <summary>The game's chemist does nothing of its own here that the mod relies on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBehaviour() { }
    }

    public class Packager : Employee
    {
        public PackagerConfiguration configuration { get; } = new PackagerConfiguration();

        /// <summary>Starts a move along the route that GetTransitRouteReady gives.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBehaviour()
        {
            if (MoveItemBehaviour.Active) return;
            AdvancedTransitRoute route = GetTransitRouteReady();
            if (route == null || !MoveItemBehaviour.CanGetToSource(route) || !MoveItemBehaviour.CanGetToDestination(route)) return;
            ItemInstance item = FirstMovable(route);
            MoveItemBehaviour.Initialize(route, item.GetCopy(1), route.Destination.GetInputCapacityForItem(item, this), false);
            MoveItemBehaviour.Enable();
        }

        /// <summary>The first configured route whose source holds an item the destination has room for.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AdvancedTransitRoute GetTransitRouteReady()
        {
            for (int i = 0; i < configuration.Routes.Count; i++)
                if (FirstMovable(configuration.Routes[i]) != null) return configuration.Routes[i];
            return null;
        }

        private ItemInstance FirstMovable(TransitRoute route)
        {
            Il2CppSystem.Collections.Generic.List<ItemSlot> slots = route.Source.OutputSlots;
            for (int i = 0; i < slots.Count; i++)
            {
                ItemInstance item = slots[i].ItemInstance;
                if (item != null && route.Destination.GetInputCapacityForItem(item, this) > 0) return item;
            }
            return null;
        }
    }

    public class Botanist : Employee
    {
        public BotanistConfiguration configuration { get; } = new BotanistConfiguration();

        public UseSpawnStationBehaviour _useSpawnStationBehaviour { get; private set; }

        protected internal override void Awake()
        {
            base.Awake();
            _useSpawnStationBehaviour = gameObject.AddComponent<UseSpawnStationBehaviour>();
        }

        /// <summary>The configured supplies storage, as a transit entity.</summary>
        internal ITransitEntity Supplies => configuration.Supplies.SelectedObject?.TryCast<ITransitEntity>();

        /// <summary>The first dryable item in the configured supplies storage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public QualityItemInstance GetDryableInSupplies()
        {
            Il2CppSystem.Collections.Generic.List<ItemSlot> slots = Supplies?.OutputSlots;
            for (int i = 0; slots != null && i < slots.Count; i++)
                if (slots[i].ItemInstance != null && ItemFilter_Dryable.IsItemDryable(slots[i].ItemInstance))
                    return (QualityItemInstance)slots[i].ItemInstance;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ITransitEntity GetSuppliesAsTransitEntity() => Supplies;
    }
}
