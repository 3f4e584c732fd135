/*
 * xUnit tests of the mod's botanist support, each run in a fresh Scene with one hired Botanist and
 * shelves placed at given distances. Some tests call the botanist's supply lookups directly and
 * check that, where the configured supplies storage lacks what is needed, a slot from another
 * storage is returned and GetSuppliesAsTransitEntity then reports that storage. Others advance
 * scene time with Frames and read the results back through Scene.Held, which shows each slot as
 * "id xN" or an empty string, and through the lines in Loader.Log. A storage is kept out by
 * unchecking Scene.Checkbox on its opened screen, and reachability is cut through the botanist's
 * Movement.Unreachable set.
 */
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Xunit;

namespace SmartStorage.Tests;

public class BotanistTests
{
    private static (Scene, Botanist) Botanist()
    {
        var scene = new Scene();
        return (scene, scene.Hire<Botanist>());
    }

    /// <summary>
    /// Opens the storage's screen and unchecks its checkbox, which the tests below treat as keeping
    /// the botanist out of that storage.
    /// </summary>
    private static void Block(Scene scene, PlaceableStorageEntity storage)
    {
        scene.Open(storage);
        scene.Checkbox.isOn = false;
    }

    [Fact]
    public void APotsNeedIsMetFromAnAllowedStorage()
    {
        var (scene, botanist) = Botanist();
        var pot = scene.Station<GrowContainer>();
        pot.RequiredItemIDs.Add("soil");
        var behaviour = botanist.gameObject.AddComponent<GrowContainerBehaviour>();
        // The configured supplies shelf is empty, so the soil can only come from the second shelf,
        // at distance 5.
        botanist.configuration.Supplies.SelectedObject = scene.Shelf(1f);
        var shelf = scene.Shelf(5f, scene.Item("soil", 5));

        Assert.True(behaviour.DoesBotanistHaveAccessToRequiredSupplies(pot));
        Assert.True(behaviour.DoSuppliesContainRequiredItem(pot));
        Assert.Same(shelf.OutputSlots[0], behaviour.GetSuppliesSlotContainingRequiredItem(new[] { "soil" }));
        // Compared by Pointer because the lookup returns an ITransitEntity view, not the shelf
        // object itself.
        Assert.Equal(shelf.Pointer, botanist.GetSuppliesAsTransitEntity().Pointer);
    }

    [Theory]
    [InlineData(false, false, "supplies")]
    [InlineData(true, false, "other")]
    [InlineData(true, true, null)]
    public void TheSuppliesStorageComesFirstUnlessBlocked(bool suppliesBlocked, bool otherBlocked, string chosen)
    {
        var (scene, botanist) = Botanist();
        var pot = scene.Station<GrowContainer>();
        pot.RequiredItemIDs.Add("soil");
        var behaviour = botanist.gameObject.AddComponent<GrowContainerBehaviour>();
        // The supplies shelf is the farthest, at 9 against 1 for the other, so choosing it shows
        // it wins by being the supplies storage, not by distance.
        var supplies = scene.Shelf(9f, scene.Item("soil", 5));
        botanist.configuration.Supplies.SelectedObject = supplies;
        var other = scene.Shelf(1f, scene.Item("soil", 5));
        // Nearer still, a storage holding nothing the pot needs.
        scene.Shelf(0f, scene.Item("pot", 1));
        if (suppliesBlocked) Block(scene, supplies);
        if (otherBlocked) Block(scene, other);

        ItemSlot slot = behaviour.GetSuppliesSlotContainingRequiredItem(new[] { "soil" });

        // With soil nowhere allowed, the game's own answer, the supplies storage's slot, stands.
        Assert.Same((chosen == "other" ? other : supplies).OutputSlots[0], slot);
        // When both are blocked, no claim is made about which storage the supplies entity reports.
        if (chosen != null) Assert.Equal((chosen == "other" ? other : supplies).Pointer, botanist.GetSuppliesAsTransitEntity().Pointer);
    }

    [Fact]
    public void ADryableComesFromAnAllowedStorageWhenTheSuppliesHoldNone()
    {
        var (scene, botanist) = Botanist();
        botanist.configuration.Supplies.SelectedObject = scene.Shelf(1f, scene.Item("soil", 5));
        // The pot in slot 0 is not dryable, nor is the soil in the supplies shelf, so the leaf in
        // slot 1 is the expected answer.
        var shelf = scene.Shelf(5f, scene.Item("pot", 1), scene.Dryable("leaf", 5));

        QualityItemInstance dryable = botanist.GetDryableInSupplies();

        Assert.Same(shelf.OutputSlots[1].ItemInstance, dryable);
        Assert.Equal(shelf.Pointer, botanist.GetSuppliesAsTransitEntity().Pointer);
    }

    [Fact]
    public void AFreeBotanistLoadsItsRackUpToItsCapacity()
    {
        var (scene, botanist) = Botanist();
        var rack = scene.Station<DryingRack>();
        var full = scene.Station<DryingRack>();
        // This rack already holds 10 of its capacity of 10, so only the other rack, holding 15,
        // can take more.
        full.ItemCapacity = 10;
        full.InputSlot.InsertItem(scene.Dryable("leaf", 10));
        rack.InputSlot.InsertItem(scene.Dryable("leaf", 15));
        botanist.configuration.AssignedRacks.Add(full);
        botanist.configuration.AssignedRacks.Add(rack);
        var shelf = scene.Shelf(2f, scene.Dryable("leaf", 8));

        scene.Frames(2f);

        // Worked numbers: the second rack goes from 15 to 20 by taking 5, the log reports those 5,
        // and the shelf keeps 8 − 5 = 3 in its first slot.
        Assert.Equal(new[] { "leaf x10" }, Scene.Held(full.InputSlots));
        Assert.Equal(new[] { "leaf x20" }, Scene.Held(rack.InputSlots));
        Assert.Contains("botanist Botanist: load drying rack from Shelf (5 item(s)).", Loader.Log);
        Assert.Equal(new[] { "leaf x3", "" }, Scene.Held(shelf.OutputSlots));
    }

    private static MushroomSpawnStation SpawnStation(Scene scene, Botanist botanist)
    {
        var station = scene.Station<MushroomSpawnStation>();
        foreach (string accepted in new[] { "grain", "spores" })
            station.InputSlots.Add(new ItemSlot { HardFilterIDs = new() { accepted } });
        botanist.configuration.AssignedSpawnStations.Add(station);
        return station;
    }

    [Fact]
    public void ASpawnStationIsFilledThenUsed()
    {
        var (scene, botanist) = Botanist();
        var station = SpawnStation(scene, botanist);
        station.InputSlots[0].InsertItem(scene.Item("grain", 1));
        scene.Shelf(2f, scene.Item("grain", 5), scene.Item("spores", 3));

        scene.Frames(0.5f);
        // Only the empty spores slot is filled, with all 3 spores; the grain slot keeps its 1 and
        // is not topped up from the shelf's 5.
        Assert.Equal(new[] { "grain x1", "spores x3" }, Scene.Held(station.InputSlots));
        Assert.Contains("botanist Botanist: fill spawn station from Shelf (3 item(s)).", Loader.Log);
        // The fill is done within half a second, but the station is not yet in use; that happens
        // within the next second.
        Assert.False(botanist._useSpawnStationBehaviour.Active);

        scene.Frames(1f);
        Assert.Same(station, botanist._useSpawnStationBehaviour.Station);
        Assert.True(botanist._useSpawnStationBehaviour.Active);
    }

    [Fact]
    public void ASpawnStationTakesFromTheNearestReachableStorageAndNotIntoALockedInput()
    {
        var (scene, botanist) = Botanist();
        var station = SpawnStation(scene, botanist);
        // The grain slot is locked, so no grain should go into it even though the far shelf holds
        // some.
        station.InputSlots[0].IsLocked = true;
        var unreachable = scene.Shelf(1f, scene.Item("spores", 3));
        // The nearest shelf is made unreachable for this botanist.
        botanist.Movement.Unreachable.Add(unreachable.Pointer);
        scene.Shelf(9f, scene.Item("grain", 5), scene.Item("spores", 3));
        var near = scene.Shelf(4f, scene.Item("spores", 3));

        scene.Frames(0.5f);

        // The spores come from the shelf at 4, the nearest one the botanist can reach, which is
        // left with nothing.
        Assert.Equal(new[] { "", "spores x3" }, Scene.Held(station.InputSlots));
        Assert.Equal(new[] { "", "" }, Scene.Held(near.OutputSlots));
    }

    [Fact]
    public void TheSchedulerFallsBackToPollingOnceTheTickHookIsSilent()
    {
        var (scene, botanist) = Botanist();
        var rack = scene.Station<DryingRack>();
        botanist.configuration.AssignedRacks.Add(rack);
        var shelf = scene.Shelf(2f);
        // Six seconds with ticks running and nothing to move.
        scene.Frames(6f);

        shelf.OutputSlots[0].InsertItem(scene.Dryable("leaf", 8));
        // Frames run without the tick hook here; no move has started after 4.5 seconds of that,
        // but one has after 5.5, so the polling fallback starts work between those two times.
        scene.Frames(4.5f, ticks: false);
        Assert.False(botanist.MoveItemBehaviour.Active);
        scene.Frames(1f, ticks: false);
        Assert.True(botanist.MoveItemBehaviour.Active);

        // A frame with ticks lets Employee.OnTick carry the started move, bringing all 8 leaves
        // into the rack.
        scene.Frame();
        Assert.Equal(new[] { "leaf x8" }, Scene.Held(rack.InputSlots));
    }

    [Theory]
    [InlineData("client")]
    [InlineData("disabled")]
    public void AClientOrTheBotanistSettingOffDoesNothing(string off)
    {
        var (scene, botanist) = Botanist();
        var rack = scene.Station<DryingRack>();
        botanist.configuration.AssignedRacks.Add(rack);
        scene.Shelf(2f, scene.Dryable("leaf", 8));
        // "client" makes this side a non-server; "disabled" turns the botanist setting off
        // instead.
        if (off == "client") Il2CppFishNet.InstanceFinder.NetworkManager.IsServer = false;
        else Config.EnableBotanist.Value = false;

        scene.Frames(8f);

        // The rack is still empty after 8 seconds, which is longer than the 5.5 the polling
        // fallback needed in the test above.
        Assert.Equal(new[] { "" }, Scene.Held(rack.InputSlots));
    }
}
