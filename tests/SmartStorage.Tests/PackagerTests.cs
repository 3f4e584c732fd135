/*
 * Checks how a hired packager fills its packaging station and brick press. Packaging is always
 * fetched, product is fetched only as each auto-fill mode and slot whitelist allow, and the
 * packager is left alone while the game's own route is set. The Packager helper hard-filters the
 * station's slots to baggie and weed and assigns the station.
 */
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Xunit;

namespace SmartStorage.Tests;

public class PackagerTests
{
    private static (Scene, Packager, PackagingStation) Packager()
    {
        var scene = new Scene();
        var packager = scene.Hire<Packager>();
        var station = scene.Station<PackagingStation>();
        station.PackagingSlot.HardFilterIDs = new() { "baggie" };
        station.ProductSlot.HardFilterIDs = new() { "weed" };
        packager.configuration.AssignedStations.Add(station);
        return (scene, packager, station);
    }

    [Fact]
    public void AFreePackagerFetchesPackagingAndWhitelistedProduct()
    {
        var (scene, _, station) = Packager();
        scene.Shelf(2f, scene.Item("baggie", 5), scene.Item("weed", 5));

        scene.Frames(2f);
        // Baggies arrive, but the product slot stays empty while it has no player whitelist. Once
        // the whitelist names weed, one more second fills it.
        Assert.Equal(new[] { "baggie x5", "" }, Scene.Held(station.InputSlots));

        station.ProductSlot.SetPlayerFilter(Scene.Whitelist("weed"), false);
        scene.Frames(1f);
        Assert.Equal(new[] { "baggie x5", "weed x5" }, Scene.Held(station.InputSlots));
    }

    [Theory]
    [InlineData("Off", true, "")]
    [InlineData("FilteredOnly", false, "")]
    [InlineData("Any", false, "weed x5")]
    public void ProductSlotsFollowTheirAutoFillMode(string mode, bool whitelisted, string filled)
    {
        var (scene, packager, station) = Packager();
        Config.PackagingProductAutoFillMode.Value = mode;
        Config.BrickPressProductAutoFillMode.Value = mode;
        // Two 5-item stacks with a limit of 5 give one full stack each for the station and the
        // press.
        scene.Definition("weed").StackLimit = 5;
        var press = scene.Station<BrickPress>();
        packager.configuration.AssignedBrickPresses.Add(press);
        if (whitelisted)
        {
            station.ProductSlot.SetPlayerFilter(Scene.Whitelist("weed"), false);
            press.ProductSlots[0].SetPlayerFilter(Scene.Whitelist("weed"), false);
        }
        scene.Shelf(2f, scene.Item("weed", 5), scene.Item("weed", 5));

        scene.Frames(3f);

        Assert.Equal(filled, Scene.Held(station.ProductSlot)[0]);
        Assert.Equal(filled, Scene.Held(press.ProductSlots[0])[0]);
    }

    [Fact]
    public void InAFrameWhereTheGamePreparedARouteThePackagerIsLeftToIt()
    {
        var (scene, packager, station) = Packager();
        scene.Shelf(2f, scene.Item("baggie", 5));
        var far = scene.Shelf(scene.NewProperty("Elsewhere"), 9f, scene.Item("baggie", 5));
        // The far shelf lies on another property and is marked unreachable, so the packager can
        // only move along the route added just below.
        packager.Movement.Unreachable.Add(far.Pointer);
        var route = new AdvancedTransitRoute(far.TryCast<ITransitEntity>(), station.TryCast<ITransitEntity>());
        packager.configuration.Routes.Add(route);

        // While the route exists, nothing is fetched, not even from the reachable near shelf.
        // Removing the route lets the near baggies arrive within a second.
        scene.Frames(2f);
        Assert.Equal(new[] { "", "" }, Scene.Held(station.InputSlots));

        packager.configuration.Routes.Remove(route);
        scene.Frames(1f);
        Assert.Equal(new[] { "baggie x5", "" }, Scene.Held(station.InputSlots));
    }
}
