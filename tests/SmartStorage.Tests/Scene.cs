/*
 * Builds a fresh game world for each test. The constructor destroys the previous scene's objects,
 * clears the static registries, restarts the mod through Loader, and sets up a server, a numbered
 * save folder, the storage menu and one owned property. The helpers add items, storages, a van,
 * stations and employees, each registered both in the lists the game reads and in Roots, so the
 * next scene can tear them down. Frame moves the clock and input forward and runs the mod's hooks
 * before the employees' updates.
 */
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.UI;

namespace SmartStorage.Tests;

/// <summary>
/// The game's part for one test: the previous scene is torn down, the mod is started as the loader does, and
/// a server with a fresh save and one owned property is set up. Frame plays one frame of the engine and of
/// the employees.
/// </summary>
internal sealed class Scene
{
    /// <summary>
    /// Static so it outlives a scene: every GameObject made through Root is kept here and destroyed
    /// by the next constructor.
    /// </summary>
    private static readonly List<GameObject> Roots = new();
    /// <summary>
    /// Counts scenes so each one gets its own save folder (Save1, Save2, ...), and no save written
    /// by one test is read by the next.
    /// </summary>
    private static int _saves;
    /// <summary>
    /// Caches one definition per id, so every item with the same id in this scene shares one
    /// ItemDefinition object.
    /// </summary>
    private readonly Dictionary<string, ItemDefinition> _definitions = new();
    private readonly List<Employee> _employees = new();

    internal readonly Property Property;
    internal readonly StorageMenu Menu;
    internal readonly LoadManager Load;

    internal Scene()
    {
        // Teardown comes before Loader.Start, so the restarted mod never sees the previous scene's
        // objects or registry entries.
        foreach (GameObject root in Roots) UnityEngine.Object.Destroy(root);
        Roots.Clear();
        Property.Properties.Clear();
        Property.OwnedProperties.Clear();
        Business.Businesses.Clear();
        NPCManager.NPCRegistry.Clear();

        Loader.Start();
        InstanceFinder.NetworkManager = new NetworkManager { IsServer = true };
        // Far past every throttle and cache of the previous scene.
        Time.realtimeSinceStartup += 100f;
        Load = Root("LoadManager").AddComponent<LoadManager>();
        // For example, the third scene in a run gets Saves/Save3, and SaveName then returns
        // "Save3".
        Load.LoadedGameFolderPath = Path.Combine("Saves", "Save" + ++_saves);
        Menu = Root("StorageMenu").AddComponent<StorageMenu>();
        Menu.Container = Root("Container").AddComponent<RectTransform>();
        Property = NewProperty("Barn");
        // One frame runs the mod's OnUpdate and OnGUI on the new scene before the test does
        // anything.
        Frame();
    }

    /// <summary>
    /// Relative to the current directory, which Loader sets to a fresh temp folder, so this is the
    /// save file inside that folder.
    /// </summary>
    internal static string SaveFile(string save) => Path.Combine("UserData", "SmartStorage", save + ".json");

    internal string SaveName => Path.GetFileName(Load.LoadedGameFolderPath);

    /// <summary>
    /// The true argument includes inactive objects, so a Toggle that is hidden is still found.
    /// </summary>
    internal Toggle Checkbox => Menu.Container.GetComponentInChildren<Toggle>(true);

    internal Property NewProperty(string name)
    {
        Property property = Root(name).AddComponent<Property>();
        property.PropertyName = name;
        Property.Properties.Add(property);
        Property.OwnedProperties.Add(property);
        return property;
    }

    internal ItemDefinition Definition(string id)
    {
        if (!_definitions.TryGetValue(id, out ItemDefinition definition))
            _definitions[id] = definition = new StorableItemDefinition { ID = id, StackLimit = 20 };
        return definition;
    }

    internal ItemInstance Item(string id, int quantity) => new ItemInstance(Definition(id), quantity);

    internal QualityItemInstance Dryable(string id, int quantity)
    {
        ItemFilter_Dryable.DryableIDs.Add(id);
        return new QualityItemInstance(Definition(id), quantity, EQuality.Standard);
    }

    /// <summary>A recipe with one ingredient group for each argument; "a|b" is a group of a or b.</summary>
    internal StationRecipe Recipe(string id, params string[] groups)
    {
        StationRecipe recipe = new() { RecipeID = id };
        foreach (string group in groups)
        {
            StationRecipe.IngredientQuantity ingredient = new();
            // Recipe("r", "a|b", "c") gives two ingredients: the first accepts a or b, the second
            // only c.
            foreach (string item in group.Split('|')) ingredient.Items.Add(Definition(item));
            recipe.Ingredients.Add(ingredient);
        }
        return recipe;
    }

    internal static StationRecipeField RecipeField(ChemistryStation station) =>
        ((ChemistryStationConfiguration)station.Configuration).Recipe;

    internal static SlotFilter Whitelist(params string[] ids)
    {
        // ItemIDs starts as a new list, so the ids added below are the filter's only entries.
        SlotFilter filter = new() { Type = SlotFilter.EType.Whitelist, ItemIDs = new Il2CppSystem.Collections.Generic.List<string>() };
        foreach (string id in ids) filter.ItemIDs.Add(id);
        return filter;
    }

    /// <summary>A placed storage at x on the property, one slot for each stack and one empty slot.</summary>
    internal PlaceableStorageEntity Shelf(float x, params ItemInstance[] items) => Shelf(Property, x, items);

    internal PlaceableStorageEntity Shelf(Property property, float x, params ItemInstance[] items)
    {
        GameObject shelf = Root("Shelf");
        shelf.transform.position = new Vector3(x, 0f, 0f);
        Fill(shelf.AddComponent<StorageEntity>(), items);
        PlaceableStorageEntity placeable = shelf.AddComponent<PlaceableStorageEntity>();
        property.BuildableItems.Add(placeable);
        return placeable;
    }

    /// <summary>A delivery van parked at the property's loading dock at x.</summary>
    internal LoadingDock Van(float x, params ItemInstance[] items)
    {
        LoadingDock dock = Root("Dock").AddComponent<LoadingDock>();
        dock.transform.position = new Vector3(x, 0f, 0f);
        dock.ParkedVehicle = Root("Van").AddComponent<StorageEntity>();
        Fill(dock.ParkedVehicle, items);
        // The property's docks are replaced by a one-element array, so after several calls only
        // the latest van's dock is on the property.
        Property.LoadingDocks = new[] { dock };
        return dock;
    }

    internal T Station<T>() where T : BuildableItem, new()
    {
        T station = Root(typeof(T).Name).AddComponent<T>();
        Property.BuildableItems.Add(station);
        return station;
    }

    internal T Hire<T>() where T : Employee, new()
    {
        T employee = Root(typeof(T).Name).AddComponent<T>();
        employee.FullName = typeof(T).Name;
        employee.AssignedProperty = Property;
        Property.Employees.Add(employee);
        NPCManager.NPCRegistry.Add(employee);
        _employees.Add(employee);
        return employee;
    }

    /// <summary>
    /// Passes no close callback, so nothing runs when the menu closes.
    /// </summary>
    internal void Open(BuildableItem storage) => Menu.Open(storage.GetComponent<StorageEntity>(), null);

    /// <summary>One frame: the clock, a key the player pressed, the mod's hooks, then each employee's update
    /// and, when ticks is on, its tick.</summary>
    internal void Frame(float seconds = 0.25f, bool ticks = true, KeyCode key = KeyCode.None)
    {
        // Clock, then input, then the mod's hooks: the mod sees the new time and key before any
        // employee acts.
        Time.frameCount++;
        Time.realtimeSinceStartup += seconds;
        Input.Press(key);
        // Cleared each frame, so GUI.Drawn holds only what this frame's OnGUI drew.
        GUI.Drawn.Clear();
        Loader.Mod.OnUpdate();
        Loader.Mod.OnGUI();
        foreach (Employee employee in _employees)
        {
            // Only chemists and packagers get UpdateBehaviour; every employee gets OnTick when
            // ticks is true.
            if (employee is Chemist chemist) chemist.UpdateBehaviour();
            if (employee is Packager packager) packager.UpdateBehaviour();
            if (ticks) employee.OnTick();
        }
    }

    internal void Frames(float seconds, bool ticks = true)
    {
        // Runs one frame for each 0.25 s step that starts below seconds: 1f gives four frames (t =
        // 0, 0.25, 0.5, 0.75), and 0.3f gives two.
        for (float t = 0f; t < seconds; t += 0.25f) Frame(0.25f, ticks);
    }

    /// <summary>What each slot holds, as "id xN", or "" when empty.</summary>
    internal static string[] Held(params ItemSlot[] slots) =>
        slots.Select(s => s.ItemInstance == null ? "" : s.ItemInstance.Definition.ID + " x" + s.Quantity).ToArray();

    /// <summary>
    /// The Il2Cpp list is read by index, and the result is passed to the array overload above.
    /// </summary>
    internal static string[] Held(Il2CppSystem.Collections.Generic.List<ItemSlot> slots) =>
        Held(Enumerable.Range(0, slots.Count).Select(i => slots[i]).ToArray());

    private static void Fill(StorageEntity storage, ItemInstance[] items)
    {
        // Append(null) adds the trailing empty slot, so two items give three slots, and no items
        // give one empty slot.
        foreach (ItemInstance item in items.Append(null))
        {
            ItemSlot slot = new();
            if (item != null) slot.InsertItem(item);
            storage.ItemSlots.Add(slot);
        }
    }

    private static GameObject Root(string name)
    {
        // Every scene object goes through here, so the next constructor destroys it.
        GameObject root = new(name);
        Roots.Add(root);
        return root;
    }
}
