// Stand-in for the game's transit and configuration side (Il2CppScheduleOne.Management), which can't be had
// here. ITransitEntity is a view of a storage, station, rack or dock, read through its pointer; the
// configurations hold what the player set in the game's management screens.
using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using ItemSlots = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

namespace Il2CppScheduleOne.Management
{
    /// <summary>What an object provides to its ITransitEntity view.</summary>
    public interface ITransitHost
    {
        string GUID { get; }

        string Name { get; }

        Il2CppReferenceArray<Transform> AccessPoints { get; }

        ItemSlots InputSlots { get; }

        ItemSlots OutputSlots { get; }

        bool IsDestroyed { get; }
    }

    public class ITransitEntity : Il2CppSystem.Object
    {
        public ITransitEntity(IntPtr pointer) : base(pointer) { }

        /// <summary>The object behind the pointer; a cast that fails throws, as a bad native read does.</summary>
        private ITransitHost Host => (ITransitHost)Resolve(Pointer);

        public string GUID => Host.GUID;

        public string Name => Host.Name;

        public Il2CppReferenceArray<Transform> AccessPoints => Host.AccessPoints;

        public ItemSlots InputSlots => Host.InputSlots;

        public ItemSlots OutputSlots => Host.OutputSlots;

        public bool IsDestroyed => Host.IsDestroyed;

        /// <summary>The room left for the item across the input slots.</summary>
        public int GetInputCapacityForItem(ItemInstance item, NPCs.NPC npc)
        {
            int room = 0;
            ItemSlots slots = InputSlots;
            for (int i = 0; i < slots.Count; i++) room += slots[i].RoomFor(item);
            return room;
        }
    }

    public class TransitRoute : Il2CppSystem.Object
    {
        public TransitRoute(ITransitEntity source, ITransitEntity destination)
        {
            Source = source;
            Destination = destination;
        }

        public ITransitEntity Source { get; }

        public ITransitEntity Destination { get; }

        internal bool Destroyed { get; private set; }

        public void Destroy() { Destroyed = true; }
    }

    public class AdvancedTransitRoute : TransitRoute
    {
        public AdvancedTransitRoute(ITransitEntity source, ITransitEntity destination) : base(source, destination) { }
    }

    public class EntityConfiguration : Il2CppSystem.Object
    {
    }

    public class ObjectField : Il2CppSystem.Object
    {
        public BuildableItem SelectedObject { get; set; }
    }

    public class StationRecipeField : Il2CppSystem.Object
    {
        public StationRecipeField(EntityConfiguration parent) { ParentConfig = parent; }

        public EntityConfiguration ParentConfig { get; }

        public StationRecipe SelectedRecipe { get; private set; }

        /// <summary>The player picks a recipe in the station's screen.</summary>
        public virtual void SetRecipe(StationRecipe recipe, bool network) { SelectedRecipe = recipe; }
    }

    /// <summary>A station whose output goes on to the station chosen as its destination.</summary>
    public class StationConfiguration : EntityConfiguration
    {
        public ObjectField Destination { get; } = new ObjectField();

        public TransitRoute DestinationRoute { get; set; }
    }

    public class ChemistryStationConfiguration : StationConfiguration
    {
        public ChemistryStationConfiguration(ChemistryStation station)
        {
            Station = station;
            Recipe = new StationRecipeField(this);
        }

        public ChemistryStation Station { get; }

        public StationRecipeField Recipe { get; }
    }

    public class MixingStationConfiguration : StationConfiguration
    {
    }

    public class CauldronConfiguration : StationConfiguration
    {
    }

    public class LabOvenConfiguration : StationConfiguration
    {
    }

    public class ChemistConfiguration : EntityConfiguration
    {
        public Il2CppSystem.Collections.Generic.List<ChemistryStation> ChemStations { get; } = new Il2CppSystem.Collections.Generic.List<ChemistryStation>();

        public Il2CppSystem.Collections.Generic.List<LabOven> LabOvens { get; } = new Il2CppSystem.Collections.Generic.List<LabOven>();

        public Il2CppSystem.Collections.Generic.List<Cauldron> Cauldrons { get; } = new Il2CppSystem.Collections.Generic.List<Cauldron>();

        public Il2CppSystem.Collections.Generic.List<MixingStation> MixStations { get; } = new Il2CppSystem.Collections.Generic.List<MixingStation>();
    }

    public class PackagerConfiguration : EntityConfiguration
    {
        public Il2CppSystem.Collections.Generic.List<PackagingStation> AssignedStations { get; } = new Il2CppSystem.Collections.Generic.List<PackagingStation>();

        public Il2CppSystem.Collections.Generic.List<BrickPress> AssignedBrickPresses { get; } = new Il2CppSystem.Collections.Generic.List<BrickPress>();

        public Il2CppSystem.Collections.Generic.List<AdvancedTransitRoute> Routes { get; } = new Il2CppSystem.Collections.Generic.List<AdvancedTransitRoute>();
    }

    public class BotanistConfiguration : EntityConfiguration
    {
        public ObjectField Supplies { get; } = new ObjectField();

        public Il2CppSystem.Collections.Generic.List<DryingRack> AssignedRacks { get; } = new Il2CppSystem.Collections.Generic.List<DryingRack>();

        public Il2CppSystem.Collections.Generic.List<MushroomSpawnStation> AssignedSpawnStations { get; } = new Il2CppSystem.Collections.Generic.List<MushroomSpawnStation>();
    }
}

namespace Il2CppScheduleOne.Management.SetterScreens
{
    public class ObjectSelector
    {
    }
}
