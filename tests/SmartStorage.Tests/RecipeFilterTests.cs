/*
 * Checks that choosing a recipe on a chemistry station writes an ingredient whitelist into each of
 * its three ingredient slots. A recipe picked while the game is not the server is applied later by
 * a scan. A filter edited by hand survives leaving and reloading the save until the recipe
 * changes. Filters shows each slot's player filter as its type, a colon, and its item IDs joined
 * by commas.
 */
using Il2CppFishNet;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Xunit;

namespace SmartStorage.Tests;

public class RecipeFilterTests
{
    private static string[] Filters(ChemistryStation station) => Enumerable.Range(0, 3)
        .Select(i => station.IngredientSlots[i].PlayerFilter)
        .Select(f => f.Type + ":" + string.Join(",", Enumerable.Range(0, f.ItemIDs.Count).Select(i => f.ItemIDs[i])))
        .ToArray();

    [Fact]
    public void SelectingARecipeSetsTheThreeIngredientWhitelists()
    {
        var scene = new Scene();
        var station = scene.Station<ChemistryStation>();

        // The alternatives "acid|base" become one whitelist holding both IDs. The recipe has two
        // ingredients, so the third slot gets a whitelist with no IDs.
        Scene.RecipeField(station).SetRecipe(scene.Recipe("meth", "acid|base", "phosphorus"), true);

        Assert.Equal(new[] { "Whitelist:acid,base", "Whitelist:phosphorus", "Whitelist:" }, Filters(station));
    }

    [Fact]
    public void TheScanAppliesARecipeSelectedWhileTheModCouldNotAct()
    {
        var scene = new Scene();
        var station = scene.Station<ChemistryStation>();
        // As a client, selecting the recipe writes no filter at all; after becoming server again,
        // a single 1 s frame lets the scan apply it.
        InstanceFinder.NetworkManager.IsServer = false;
        Scene.RecipeField(station).SetRecipe(scene.Recipe("meth", "acid"), true);
        Assert.Null(station.IngredientSlots[0].PlayerFilter);

        InstanceFinder.NetworkManager.IsServer = true;
        scene.Frame(1f);

        Assert.Equal("Whitelist:acid", Filters(station)[0]);
    }

    [Fact]
    public void AHandEditedFilterStaysUntilTheRecipeChangesEvenAfterTheSaveIsLoadedAgain()
    {
        var scene = new Scene();
        var station = scene.Station<ChemistryStation>();
        var field = Scene.RecipeField(station);
        field.SetRecipe(scene.Recipe("meth", "acid"), true);
        station.IngredientSlots[0].SetPlayerFilter(Scene.Whitelist("sugar"), false);
        string save = scene.Load.LoadedGameFolderPath;
        scene.Frames(2f);
        // Another save, with other properties, then this one again.
        Il2CppScheduleOne.Property.Property.OwnedProperties.Clear();
        scene.Load.LoadedGameFolderPath = save + "-other";
        scene.Frame();
        Il2CppScheduleOne.Property.Property.OwnedProperties.Add(scene.Property);
        scene.Load.LoadedGameFolderPath = save;
        scene.Frame();
        // Reselecting the same recipe keeps the hand-edited sugar. A different recipe overwrites
        // it, and a null recipe resets all three slots to None with no IDs.
        field.SetRecipe(field.SelectedRecipe, true);
        Assert.Equal("Whitelist:sugar", Filters(station)[0]);

        field.SetRecipe(scene.Recipe("shrooms", "spores"), true);
        Assert.Equal("Whitelist:spores", Filters(station)[0]);

        field.SetRecipe(null, true);
        Assert.Equal(new[] { "None:", "None:", "None:" }, Filters(station));
    }
}
