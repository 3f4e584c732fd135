// Stand-in for the game's placed objects (Il2CppScheduleOne.EntityFramework, .ObjectScripts, .Storage,
// .Delivery), which can't be had here. Each is a component on a GameObject and provides an ITransitEntity
// view: its GUID, name, access points and input and output slots.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using UnityEngine;
using ItemSlots = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour, ITransitHost
    {
        public string GUID { get; set; } = System.Guid.NewGuid().ToString();

        public virtual string Name => name;

        public Il2CppReferenceArray<Transform> AccessPoints { get; set; } = new Transform[0];

        public virtual ItemSlots InputSlots { get; } = new ItemSlots();

        public virtual ItemSlots OutputSlots { get; } = new ItemSlots();

        public bool IsDestroyed => this == null;

        public EntityConfiguration Configuration { get; protected set; }

        /// <summary>A new slot, listed as an input or an output.</summary>
        protected ItemSlot Slot(ItemSlots list)
        {
            ItemSlot slot = new ItemSlot();
            list.Add(slot);
            return slot;
        }
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour
    {
        public ItemSlots ItemSlots { get; } = new ItemSlots();
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    using Il2CppScheduleOne.EntityFramework;
    using Il2CppScheduleOne.Storage;

    /// <summary>A placed storage; its slots are those of the StorageEntity beside it, both input and
    /// output.</summary>
    public class PlaceableStorageEntity : BuildableItem
    {
        public override ItemSlots InputSlots => GetComponent<StorageEntity>().ItemSlots;

        public override ItemSlots OutputSlots => GetComponent<StorageEntity>().ItemSlots;
    }

    public class ChemistryStation : BuildableItem
    {
        public ChemistryStation()
        {
            IngredientSlots = new[] { Slot(InputSlots), Slot(InputSlots), Slot(InputSlots) };
            OutputSlot = Slot(OutputSlots);
            Configuration = new ChemistryStationConfiguration(this);
        }

        public Il2CppReferenceArray<ItemSlot> IngredientSlots { get; }

        public ItemSlot OutputSlot { get; }
    }

    public class OvenCookOperation : Il2CppSystem.Object
    {
    }

    public class LabOven : BuildableItem
    {
        public LabOven()
        {
            IngredientSlot = Slot(InputSlots);
            OutputSlot = Slot(OutputSlots);
            Configuration = new LabOvenConfiguration();
        }

        public ItemSlot IngredientSlot { get; }

        public ItemSlot OutputSlot { get; }

        /// <summary>Not null while the oven cooks.</summary>
        public OvenCookOperation CurrentOperation { get; set; }
    }

    public class Cauldron : BuildableItem
    {
        public Cauldron()
        {
            Slot(InputSlots);
            Slot(InputSlots);
            OutputSlot = Slot(OutputSlots);
            Configuration = new CauldronConfiguration();
        }

        public ItemSlot OutputSlot { get; }
    }

    public class MixingStation : BuildableItem
    {
        public MixingStation()
        {
            ProductSlot = Slot(InputSlots);
            MixerSlot = Slot(InputSlots);
            OutputSlot = Slot(OutputSlots);
            Configuration = new MixingStationConfiguration();
        }

        public ItemSlot ProductSlot { get; }

        public ItemSlot MixerSlot { get; }

        public ItemSlot OutputSlot { get; }
    }

    public class PackagingStation : BuildableItem
    {
        public PackagingStation()
        {
            PackagingSlot = Slot(InputSlots);
            ProductSlot = Slot(InputSlots);
            Slot(OutputSlots);
        }

        public ItemSlot PackagingSlot { get; }

        public ItemSlot ProductSlot { get; }
    }

    public class BrickPress : BuildableItem
    {
        public BrickPress()
        {
            ProductSlots = new[] { Slot(InputSlots), Slot(InputSlots) };
            Slot(OutputSlots);
        }

        public Il2CppReferenceArray<ItemSlot> ProductSlots { get; }
    }

    public class DryingRack : BuildableItem
    {
        public DryingRack()
        {
            InputSlot = Slot(InputSlots);
            Slot(OutputSlots);
        }

        public ItemSlot InputSlot { get; }

        public int ItemCapacity { get; set; } = 20;
    }

    /// <summary>Its input slots, with the hard filters of what each takes, are added by the host.</summary>
    public class MushroomSpawnStation : BuildableItem
    {
    }
}

namespace Il2CppScheduleOne.Delivery
{
    using Il2CppScheduleOne.Storage;

    /// <summary>A loading dock; while a vehicle is parked, its output slots are that vehicle's cargo.</summary>
    public class LoadingDock : MonoBehaviour, ITransitHost
    {
        private readonly ItemSlots _none = new ItemSlots();

        public string GUID { get; set; } = System.Guid.NewGuid().ToString();

        public string Name => name;

        public Il2CppReferenceArray<Transform> AccessPoints { get; set; } = new Transform[0];

        public ItemSlots InputSlots => _none;

        public ItemSlots OutputSlots => IsInUse ? ParkedVehicle.ItemSlots : _none;

        public bool IsDestroyed => this == null;

        /// <summary>The storage of the vehicle parked here, or null.</summary>
        public StorageEntity ParkedVehicle { get; set; }

        public bool IsInUse => ParkedVehicle != null;
    }
}
