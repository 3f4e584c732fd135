// Stand-in for the game's items (Il2CppScheduleOne.ItemFramework, the station items of
// Il2CppScheduleOne.StationFramework), which can't be had here. Slots hold real item stacks; what a slot
// accepts comes from its hard filter, its player filter and what it already holds.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EQuality
    {
        Trash,
        Poor,
        Standard,
        Premium,
        Heavenly,
    }

    public class ItemDefinition : ScriptableObject
    {
        public string ID { get; set; }

        public int StackLimit { get; set; } = 10;
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public StationFramework.StationItem StationItem { get; set; }
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            Quantity = quantity;
        }

        public ItemDefinition Definition { get; }

        public int Quantity { get; set; }

        public virtual ItemInstance GetCopy(int quantity) => new ItemInstance(Definition, quantity);
    }

    public class QualityItemInstance : ItemInstance
    {
        public QualityItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity)
        {
            Quality = quality;
        }

        public EQuality Quality { get; }

        public override ItemInstance GetCopy(int quantity) => new QualityItemInstance(Definition, quantity, Quality);
    }

    public class SlotFilter
    {
        public enum EType
        {
            None,
            Whitelist,
            Blacklist,
        }

        public EType Type { get; set; }

        public Il2CppSystem.Collections.Generic.List<string> ItemIDs { get; set; }

        public Il2CppSystem.Collections.Generic.List<EQuality> AllowedQualities { get; set; }

        internal bool Admits(ItemInstance item)
        {
            bool listed = false;
            for (int i = 0; ItemIDs != null && i < ItemIDs.Count; i++)
                listed |= string.Equals(ItemIDs[i], item.Definition.ID, StringComparison.OrdinalIgnoreCase);
            if (Type == EType.Blacklist) return !listed;
            if (Type != EType.Whitelist) return true;
            if (!listed) return false;
            if (item is QualityItemInstance quality && AllowedQualities != null)
            {
                for (int i = 0; i < AllowedQualities.Count; i++)
                    if (AllowedQualities[i] == quality.Quality) return true;
                return false;
            }
            return true;
        }
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }

        public int Quantity => ItemInstance == null ? 0 : ItemInstance.Quantity;

        public bool IsLocked { get; set; }

        public bool IsAddLocked { get; set; }

        public bool IsRemovalLocked { get; set; }

        /// <summary>The ids this slot accepts at all; null accepts every item.</summary>
        public List<string> HardFilterIDs { get; set; }

        public SlotFilter PlayerFilter { get; private set; }

        public void SetPlayerFilter(SlotFilter filter, bool network) { PlayerFilter = filter; }

        public bool DoesItemMatchHardFilters(ItemInstance item)
        {
            if (item == null || item.Definition == null) return false;
            if (HardFilterIDs == null) return true;
            foreach (string id in HardFilterIDs)
                if (string.Equals(id, item.Definition.ID, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>How many of the item the slot can hold in all: its stack limit, or 0 when a filter refuses
        /// it or the slot holds another item. The room left is that less Quantity.</summary>
        public int GetCapacityForItem(ItemInstance item, bool checkPlayerFilter)
        {
            if (!DoesItemMatchHardFilters(item)) return 0;
            if (checkPlayerFilter && PlayerFilter != null && !PlayerFilter.Admits(item)) return 0;
            if (ItemInstance != null && ItemInstance.Definition.ID != item.Definition.ID) return 0;
            return item.Definition.StackLimit;
        }

        /// <summary>The room left for the item: nothing while locked, else its capacity less what is held.</summary>
        internal int RoomFor(ItemInstance item)
        {
            if (IsLocked || IsAddLocked) return 0;
            int capacity = GetCapacityForItem(item, true);
            return capacity > Quantity ? capacity - Quantity : 0;
        }

        /// <summary>Adds the stack to this slot, as the host or a carrying employee does.</summary>
        public void InsertItem(ItemInstance item)
        {
            if (ItemInstance == null) ItemInstance = item.GetCopy(item.Quantity);
            else ItemInstance.Quantity += item.Quantity;
        }

        public void ChangeQuantity(int change)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }

    public static class ItemFilter_Dryable
    {
        /// <summary>The ids of the items that a drying rack takes, as the game's data names them.</summary>
        public static readonly HashSet<string> DryableIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsItemDryable(ItemInstance item) =>
            item is QualityItemInstance && item.Definition != null && DryableIDs.Contains(item.Definition.ID);
    }
}

namespace Il2CppScheduleOne.StationFramework
{
    public class ItemModule : MonoBehaviour
    {
    }

    public class CookableModule : ItemModule
    {
    }

    public class StationItem : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ItemModule> Modules { get; } = new Il2CppSystem.Collections.Generic.List<ItemModule>();
    }

    public class StationRecipe : ScriptableObject
    {
        public string RecipeID { get; set; }

        public Il2CppSystem.Collections.Generic.List<IngredientQuantity> Ingredients { get; } = new Il2CppSystem.Collections.Generic.List<IngredientQuantity>();

        public class IngredientQuantity : Il2CppSystem.Object
        {
            public Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition> Items { get; } = new Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition>();

            public ItemFramework.ItemDefinition Item { get; set; }
        }
    }
}

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public enum ELegalStatus
    {
        Legal,
        Illegal,
    }
}
