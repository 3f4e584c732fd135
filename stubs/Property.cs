// Stand-in for the game's properties (Il2CppScheduleOne.Property), which can't be had here. The host lists
// the properties, the ones the player owns and the businesses.
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> Properties { get; } = new Il2CppSystem.Collections.Generic.List<Property>();

        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties { get; } = new Il2CppSystem.Collections.Generic.List<Property>();

        public string PropertyName { get; set; }

        public Il2CppSystem.Collections.Generic.List<BuildableItem> BuildableItems { get; } = new Il2CppSystem.Collections.Generic.List<BuildableItem>();

        public Il2CppSystem.Collections.Generic.List<Employee> Employees { get; } = new Il2CppSystem.Collections.Generic.List<Employee>();

        public Il2CppReferenceArray<LoadingDock> LoadingDocks { get; set; } = new LoadingDock[0];
    }

    public class Business : Property
    {
        public static Il2CppSystem.Collections.Generic.List<Business> Businesses { get; } = new Il2CppSystem.Collections.Generic.List<Business>();
    }
}
