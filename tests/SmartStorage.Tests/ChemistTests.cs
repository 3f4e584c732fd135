/*
 * Checks how a hired chemist fetches items from shelves into the stations assigned to it.
 * Chemistry stations get their recipe's ingredients, idle lab ovens get cookable items, and
 * cauldrons get any item. Further cases cover the Config switches for strict filtering,
 * chain-aware mixers, van access and van preference. Barriers that must stop any fetch, and the
 * order in which targets and sources are chosen, are checked as well. Each test builds a fresh
 * Scene, places shelves at given distances with item stacks, assigns stations, runs frames and
 * compares slots through Scene.Held. In the results, "" is an empty slot and "name xN" is a stack.
 */
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;
using Xunit;

namespace SmartStorage.Tests;

public class ChemistTests
{
    private static (Scene, Chemist) Chemist()
    {
        var scene = new Scene();
        return (scene, scene.Hire<Chemist>());
    }

    [Fact]
    public void AFreeChemistFetchesTheRecipesIngredientsIntoItsStation()
    {
        var (scene, chemist) = Chemist();
        // Sugar sits on the shelf but is not in the recipe, so it is never fetched, and each of
        // the three ingredients fills its own input slot.
        scene.Shelf(3f, scene.Item("sugar", 5), scene.Item("acid", 5), scene.Item("phosphorus", 5), scene.Item("pseudo", 5));
        var station = scene.Station<ChemistryStation>();
        chemist.configuration.ChemStations.Add(station);
        Scene.RecipeField(station).SetRecipe(scene.Recipe("meth", "acid", "phosphorus", "pseudo"), true);

        scene.Frames(3f);

        Assert.Equal(new[] { "acid x5", "phosphorus x5", "pseudo x5" }, Scene.Held(station.InputSlots));
    }

    [Theory]
    [InlineData(true, new[] { "", "", "" })]
    [InlineData(false, new[] { "acid x5", "phosphorus x5", "" })]
    public void UnfilteredIngredientSlotsAreFilledOnlyWithoutStrictMode(bool strict, string[] expected)
    {
        var (scene, chemist) = Chemist();
        // With auto-filtering off, the recipe puts no whitelist on the slots. Strict mode then
        // fetches nothing. Without strict mode, acid and phosphorus are fetched, pseudo is
        // missing, and sugar is still refused because it is not in the recipe.
        Config.AutoFilterChemistrySlots.Value = false;
        Config.ChemistryRequirePositiveFilter.Value = strict;
        scene.Shelf(3f, scene.Item("acid", 5), scene.Item("phosphorus", 5), scene.Item("sugar", 5));
        var station = scene.Station<ChemistryStation>();
        chemist.configuration.ChemStations.Add(station);
        Scene.RecipeField(station).SetRecipe(scene.Recipe("meth", "acid", "phosphorus", "pseudo"), true);

        scene.Frames(3f);

        Assert.Equal(expected, Scene.Held(station.InputSlots));
    }

    [Fact]
    public void TheSlotsWhitelistNarrowsTheRecipesGroup()
    {
        var (scene, chemist) = Chemist();
        scene.Shelf(1f, scene.Item("acid", 5));
        // Acid is nearer at 1 versus 9, so only the whitelist can explain base being chosen.
        scene.Shelf(9f, scene.Item("base", 5));
        var station = scene.Station<ChemistryStation>();
        chemist.configuration.ChemStations.Add(station);
        // "acid|base" lets either item fill one ingredient slot; the slot's whitelist of base and
        // sugar cuts that down to base, and sugar adds nothing because it is not in the recipe.
        Scene.RecipeField(station).SetRecipe(scene.Recipe("meth", "acid|base"), true);
        station.IngredientSlots[0].SetPlayerFilter(Scene.Whitelist("base", "sugar"), false);

        scene.Frames(2f);

        Assert.Equal(new[] { "base x5", "", "" }, Scene.Held(station.InputSlots));
    }

    [Fact]
    public void OvensTakeOnlyCookableItemsWhenIdleAndCauldronsAnyItem()
    {
        var (scene, chemist) = Chemist();
        var dough = (StorableItemDefinition)scene.Definition("dough");
        // Giving dough a station item with a CookableModule is what makes it cookable; flour has
        // none.
        dough.StationItem = new GameObject("Dough").AddComponent<StationItem>();
        dough.StationItem.Modules.Add(dough.StationItem.gameObject.AddComponent<CookableModule>());
        scene.Shelf(1f, scene.Item("flour", 5), scene.Item("dough", 5));
        var idle = scene.Station<LabOven>();
        var cooking = scene.Station<LabOven>();
        // An oven with a current operation is busy and gets nothing. It is added to the list
        // before the idle oven, so list order is not what skips it.
        cooking.CurrentOperation = new OvenCookOperation();
        var cauldron = scene.Station<Cauldron>();
        chemist.configuration.LabOvens.Add(cooking);
        chemist.configuration.LabOvens.Add(idle);
        chemist.configuration.Cauldrons.Add(cauldron);

        scene.Frames(3f);

        Assert.Equal(new[] { "dough x5" }, Scene.Held(idle.InputSlots));
        Assert.Equal(new[] { "" }, Scene.Held(cooking.InputSlots));
        // The cauldron takes flour, which the ovens would refuse, showing that cauldrons accept
        // any item.
        Assert.Equal(new[] { "flour x5", "" }, Scene.Held(cauldron.InputSlots));
    }

    [Theory]
    [InlineData(true, new[] { "", "banana x5" })]
    [InlineData(false, new[] { "weed x5", "banana x5" })]
    public void AMixerFedByAnotherMixerGetsOnlyItsMixerWhileChainAware(bool chainAware, string[] second)
    {
        var (scene, chemist) = Chemist();
        Config.ChainAwareMixers.Value = chainAware;
        // With a stack limit of 5, each shelf stack is one full slot, so there is a full weed
        // stack and a full banana stack for each mixer.
        scene.Definition("weed").StackLimit = 5;
        scene.Definition("banana").StackLimit = 5;
        scene.Shelf(1f, scene.Item("weed", 5), scene.Item("weed", 5), scene.Item("banana", 5), scene.Item("banana", 5));
        var first = scene.Station<MixingStation>();
        var next = scene.Station<MixingStation>();
        foreach (var mixer in new[] { first, next })
        {
            mixer.ProductSlot.HardFilterIDs = new() { "weed" };
            mixer.MixerSlot.HardFilterIDs = new() { "banana" };
            chemist.configuration.MixStations.Add(mixer);
        }
        ((Il2CppScheduleOne.Management.MixingStationConfiguration)first.Configuration).Destination.SelectedObject = next;

        scene.Frames(4f);

        Assert.Equal(new[] { "weed x5", "banana x5" }, Scene.Held(first.InputSlots));
        Assert.Equal(second, Scene.Held(next.InputSlots));
    }

    [Theory]
    [InlineData("blocked")]
    [InlineData("elsewhere")]
    [InlineData("unreachable")]
    [InlineData("locked")]
    [InlineData("busy")]
    [InlineData("client")]
    [InlineData(null)]
    public void NothingIsFetchedPastABarrier(string barrier)
    {
        var (scene, chemist) = Chemist();
        // The shelf is created for a property named Elsewhere. Except in the "elsewhere" case, it
        // is also added to the scene's own property, so only that case leaves it out of reach on
        // another property.
        var shelf = scene.Shelf(scene.NewProperty("Elsewhere"), 1f, scene.Item("acid", 5));
        if (barrier != "elsewhere") scene.Property.BuildableItems.Add(shelf);
        var cauldron = scene.Station<Cauldron>();
        chemist.configuration.Cauldrons.Add(cauldron);
        // Each case sets up one barrier: storage access turned off through the menu checkbox, an
        // unreachable shelf, both cauldron slots locked in two different ways, a chemist busy with
        // an enabled behaviour, or the game running as client. Null sets no barrier and is the
        // control case.
        switch (barrier)
        {
            case "blocked": scene.Open(shelf); scene.Checkbox.isOn = false; break;
            case "unreachable": chemist.Movement.Unreachable.Add(shelf.Pointer); break;
            case "locked": cauldron.InputSlots[0].IsLocked = true; cauldron.InputSlots[1].IsAddLocked = true; break;
            case "busy": chemist.gameObject.AddComponent<Behaviour>().Enable(); break;
            case "client": Il2CppFishNet.InstanceFinder.NetworkManager.IsServer = false; break;
        }

        scene.Frames(2f);

        Assert.Equal(barrier == null ? new[] { "acid x5", "" } : new[] { "", "" }, Scene.Held(cauldron.InputSlots));
    }

    [Fact]
    public void EmptyTargetsAndNearerSourcesComeFirst()
    {
        var (scene, chemist) = Chemist();
        // Lab ovens are allowed non-cookable items here, so plain dough can go in.
        Config.LabOvenCookableOnly.Value = false;
        var far = scene.Shelf(9f, scene.Item("dough", 5));
        var near = scene.Shelf(2f, scene.Item("dough", 5));
        var started = scene.Station<LabOven>();
        started.IngredientSlot.InsertItem(scene.Item("dough", 1));
        var empty = scene.Station<LabOven>();
        chemist.configuration.LabOvens.Add(started);
        chemist.configuration.LabOvens.Add(empty);

        // Only one frame runs, so a single fetch happens and the result shows which target and
        // source won. The empty oven is filled before the one already holding dough, and the stock
        // comes from the near shelf.
        scene.Frame();

        Assert.Equal(new[] { "dough x5" }, Scene.Held(empty.InputSlots));
        Assert.Equal(new[] { "dough x5", "" }, Scene.Held(far.OutputSlots));
        Assert.Equal(new[] { "", "" }, Scene.Held(near.OutputSlots));
    }

    [Theory]
    [InlineData(true, true, "van")]
    [InlineData(true, false, "shelf")]
    [InlineData(false, true, "shelf")]
    public void AParkedVanIsTheFirstSourceWhilePreferredAndAllowed(bool allow, bool prefer, string source)
    {
        var (scene, chemist) = Chemist();
        Config.AllowDeliveryVehicleAccess.Value = allow;
        Config.PreferDeliveryVehicles.Value = prefer;
        // The van is at 20 and the shelf at 2. The van is used only when access is allowed and
        // preferred together; otherwise the nearer shelf wins.
        var van = scene.Van(20f, scene.Item("acid", 5));
        var shelf = scene.Shelf(2f, scene.Item("acid", 5));
        var cauldron = scene.Station<Cauldron>();
        chemist.configuration.Cauldrons.Add(cauldron);

        scene.Frame();

        Assert.Equal(source == "van" ? "" : "acid x5", Scene.Held(van.OutputSlots)[0]);
        Assert.Equal(source == "shelf" ? "" : "acid x5", Scene.Held(shelf.OutputSlots)[0]);
    }
}
