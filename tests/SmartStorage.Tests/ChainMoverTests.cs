/*
 * Checks that a chemist's station moves its finished output into the cauldron named as its
 * destination once the output has waited a delay, for all four station kinds. It also checks that
 * output stays put when the destination is full or the station names itself. Chain builds the
 * setup: a fresh scene, a hired chemist, a station holding 4 "mix" in its first output slot, a
 * cauldron set as that station's destination, and the station added to the chemist's configuration
 * list for its kind.
 */
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Xunit;

namespace SmartStorage.Tests;

public class ChainMoverTests
{
    /// <summary>A chemist's station of the given kind holding output, and the cauldron it names as its
    /// destination.</summary>
    private static (Scene, BuildableItem, Cauldron) Chain(Type kind)
    {
        var scene = new Scene();
        var chemist = scene.Hire<Chemist>();
        // The station kind is only known at run time, so the generic Station method is closed over
        // it by reflection rather than called as Station<T>().
        var station = (BuildableItem)typeof(Scene).GetMethod("Station", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).MakeGenericMethod(kind).Invoke(scene, null);
        station.OutputSlots[0].InsertItem(scene.Item("mix", 4));
        var next = scene.Station<Cauldron>();
        ((StationConfiguration)station.Configuration).Destination.SelectedObject = next;
        // Each kind has its own list in the chemist's configuration; the station is only the
        // chemist's once it is added to the matching list.
        switch (station)
        {
            case MixingStation mixer: chemist.configuration.MixStations.Add(mixer); break;
            case ChemistryStation chemistry: chemist.configuration.ChemStations.Add(chemistry); break;
            case LabOven oven: chemist.configuration.LabOvens.Add(oven); break;
            case Cauldron cauldron: chemist.configuration.Cauldrons.Add(cauldron); break;
        }
        return (scene, station, next);
    }

    [Theory]
    [InlineData(typeof(MixingStation))]
    [InlineData(typeof(ChemistryStation))]
    [InlineData(typeof(Cauldron))]
    [InlineData(typeof(LabOven))]
    public void OutputMovesToTheDestinationOnceItHasSatForTheDelay(Type kind)
    {
        var (scene, station, next) = Chain(kind);

        // After 2.75 s the output is still held, and by 3.75 s it has moved, so the delay falls
        // between those two times.
        scene.Frames(2.75f);
        Assert.Equal(new[] { "mix x4" }, Scene.Held(station.OutputSlots));

        scene.Frames(1f);
        Assert.Equal(new[] { "" }, Scene.Held(station.OutputSlots));
        Assert.Equal(new[] { "mix x4", "" }, Scene.Held(next.InputSlots));
    }

    [Fact]
    public void ADestinationWithNoRoomAndAStationNamingItselfAreLeftAlone()
    {
        var (scene, station, next) = Chain(typeof(MixingStation));
        // Both cauldron input slots now hold water, which differs from mix, so the destination has
        // no room.
        next.InputSlots[0].InsertItem(scene.Item("water", 1));
        next.InputSlots[1].InsertItem(scene.Item("water", 1));
        scene.Frames(5f);
        Assert.Equal(new[] { "mix x4" }, Scene.Held(station.OutputSlots));

        ((StationConfiguration)station.Configuration).Destination.SelectedObject = station;
        next.InputSlots[0].ChangeQuantity(-1);
        scene.Frames(5f);
        Assert.Equal(new[] { "mix x4" }, Scene.Held(station.OutputSlots));
    }
}
