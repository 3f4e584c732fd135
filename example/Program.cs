// Plays the loader's and the game's part for one short session: starts the mod as the loader does, runs
// frames on one property where a chemist works a chemistry station, clicks the storage checkbox, presses F8,
// quits, and prints what came of it.
using System.Reflection;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

// The game's folder, where the loader keeps UserData.
string game = Directory.CreateTempSubdirectory("SmartStorage.Example-").FullName;
Directory.SetCurrentDirectory(game);

// The loader: find the mod through its MelonInfo attribute, create it, initialise it.
Type modType = Assembly.Load("SmartStorage").GetCustomAttribute<MelonInfoAttribute>().SystemType;
MelonMod mod = (MelonMod)Activator.CreateInstance(modType);
mod.OnInitializeMelon();

// The game: this instance is the server, and a save is loaded.
InstanceFinder.NetworkManager = new NetworkManager { IsServer = true };
new GameObject("LoadManager").AddComponent<LoadManager>().LoadedGameFolderPath = Path.Combine(game, "Saves", "SaveGame_1");
StorageMenu menu = new GameObject("StorageMenu").AddComponent<StorageMenu>();
menu.Container = new GameObject("Container").AddComponent<RectTransform>();

Property barn = new GameObject("Barn").AddComponent<Property>();
barn.PropertyName = "Barn";
Property.Properties.Add(barn);
Property.OwnedProperties.Add(barn);

ItemDefinition Item(string id) => new ItemDefinition { ID = id, StackLimit = 20 };
ItemDefinition acid = Item("acid"), phosphorus = Item("phosphorus"), pseudo = Item("pseudo");

// A shelf with a few ingredients.
GameObject shelfObject = new GameObject("Shelf");
StorageEntity shelfStorage = shelfObject.AddComponent<StorageEntity>();
foreach (ItemDefinition definition in new[] { acid, phosphorus, pseudo })
{
    ItemSlot slot = new ItemSlot();
    slot.InsertItem(new ItemInstance(definition, 5));
    shelfStorage.ItemSlots.Add(slot);
}
barn.BuildableItems.Add(shelfObject.AddComponent<PlaceableStorageEntity>());

// A chemistry station with a recipe of three ingredients, and a chemist assigned to it.
ChemistryStation station = new GameObject("Chemistry Station").AddComponent<ChemistryStation>();
barn.BuildableItems.Add(station);
StationRecipe recipe = new StationRecipe { RecipeID = "meth", name = "Meth" };
foreach (ItemDefinition definition in new[] { acid, phosphorus, pseudo })
    recipe.Ingredients.Add(new StationRecipe.IngredientQuantity { Item = definition });

Chemist chemist = new GameObject("Chemist").AddComponent<Chemist>();
chemist.FullName = "Walter";
chemist.AssignedProperty = barn;
chemist.configuration.ChemStations.Add(station);
barn.Employees.Add(chemist);

// The frames: the engine's clock, the mod's hooks and the chemist's own updates.
for (int frame = 1; frame <= 24; frame++)
{
    Time.frameCount = frame;
    Time.realtimeSinceStartup += 0.25f;
    if (frame == 2) ((ChemistryStationConfiguration)station.Configuration).Recipe.SetRecipe(recipe, true);
    if (frame == 3)
    {
        menu.Open(shelfStorage, null);
        Toggle checkbox = menu.Container.GetChild(0).GetComponent<Toggle>();
        checkbox.isOn = false;
        checkbox.isOn = true;
        menu.Close();
    }
    if (frame == 4) Input.Press(KeyCode.F8);
    mod.OnUpdate();
    mod.OnGUI();
    chemist.UpdateBehaviour();
    chemist.OnTick();
}
mod.OnApplicationQuit();

Console.WriteLine();
Console.WriteLine("Chemistry station ingredient slots:");
for (int i = 0; i < station.IngredientSlots.Length; i++)
{
    ItemInstance held = station.IngredientSlots[i].ItemInstance;
    Console.WriteLine("  slot " + i + ": " + (held == null ? "empty" : held.Quantity + "x " + held.Definition.ID));
}
string permissions = Path.Combine(game, "UserData", "SmartStorage", "SaveGame_1.json");
Console.WriteLine("Permission file: " + permissions + (File.Exists(permissions) ? "" : " (not written)"));
return File.Exists(permissions) && station.IngredientSlots[0].ItemInstance != null ? 0 : 1;
