/*
 * Checks the per-storage permission that says whether employees may take from a storage, keyed by
 * GUID and read through StoragePermissions.IsAllowed. It covers the checkbox row added to the
 * storage menu, and the GUI overlay toggle used when the menu has no container. It also covers
 * per-save JSON files written after a short wait or on quit, a broken save file, F8 debug logging,
 * the label language, and which storages count toward the totals.
 */
using System.Globalization;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SmartStorage.Tests;

public class StorageTests
{
    [Fact]
    public void StorageMenuCheckboxShowsAndSetsEachStoragesPermission()
    {
        var scene = new Scene();
        var shelf = scene.Shelf(0f);
        var other = scene.Shelf(5f);

        scene.Open(shelf);
        Toggle checkbox = scene.Checkbox;
        // Opening the menu adds one checkbox row; reopening it later still leaves one row, so the
        // row is reused rather than added again.
        Assert.Equal(1, scene.Menu.Container.childCount);
        Assert.True(checkbox.isOn);

        checkbox.isOn = false;
        Assert.False(StoragePermissions.IsAllowed(shelf.GUID));
        Assert.Contains("Shelf: employees blocked.", Loader.Log);

        // The checkbox shows each storage's own value, so it flips back as the menu switches
        // between the two shelves.
        scene.Open(other);
        Assert.True(checkbox.isOn);
        scene.Open(shelf);
        Assert.False(checkbox.isOn);
        Assert.Equal(1, scene.Menu.Container.childCount);

        // A van's storage has no placeable: the row hides, and a click writes nowhere.
        scene.Menu.Open(scene.Van(0f).ParkedVehicle, null);
        Assert.False(checkbox.gameObject.activeSelf);
        checkbox.isOn = true;
        Assert.False(StoragePermissions.IsAllowed(shelf.GUID));
    }

    [Fact]
    public void WithoutAMenuContainerTheOverlayDrawsTheToggle()
    {
        var scene = new Scene();
        var shelf = scene.Shelf(0f);
        // With no menu container, the toggle is drawn by the overlay instead. Nothing is drawn
        // until a storage is open.
        scene.Menu.Container = null;

        scene.Frame();
        Assert.Empty(GUI.Drawn);

        scene.Open(shelf);
        // The click is queued before the frame, so the drawn toggle applies it during that frame
        // and blocks the shelf.
        GUI.Click(L10n.Get("StorageAccessLabel"));
        scene.Frame();
        Assert.Equal(new[] { L10n.Get("StorageHint"), L10n.Get("StorageAccessLabel") }, GUI.Drawn);
        Assert.False(StoragePermissions.IsAllowed(shelf.GUID));

        // Turning the mod off stops the overlay from drawing.
        Config.Enabled.Value = false;
        scene.Frame();
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void PermissionsAreReadAndWrittenPerSave()
    {
        var scene = new Scene();
        var shelf = scene.Shelf(0f);
        Directory.CreateDirectory(Path.GetDirectoryName(Scene.SaveFile("Kept")));
        // The save file maps each storage GUID to its permission under a Storages object.
        File.WriteAllText(Scene.SaveFile("Kept"), "{\"Storages\":{\"" + shelf.GUID + "\":false}}");

        scene.Load.LoadedGameFolderPath = Path.Combine("Saves", "Kept");
        scene.Frame();
        Assert.Contains("Loaded 1 storage permission(s) from Kept.json.", Loader.Log);
        Assert.False(StoragePermissions.IsAllowed(shelf.GUID));

        scene.Open(shelf);
        scene.Checkbox.isOn = true;
        scene.Frame(0.5f);
        scene.Checkbox.isOn = false;
        scene.Checkbox.isOn = true;
        // At this point it is 0.75 s after the last toggle and nothing has been written; by 1.25 s
        // after it, the file holds true.
        scene.Frame(0.75f);
        Assert.DoesNotContain("true", File.ReadAllText(Scene.SaveFile("Kept")));
        scene.Frame(0.5f);
        Assert.Contains("\"" + shelf.GUID + "\": true", File.ReadAllText(Scene.SaveFile("Kept")));

        scene.Checkbox.isOn = false;
        // Quitting writes the pending change at once, without waiting.
        Loader.Mod.OnApplicationQuit();
        Assert.Contains("\"" + shelf.GUID + "\": false", File.ReadAllText(Scene.SaveFile("Kept")));
    }

    [Fact]
    public void AnotherSaveStartsFromItsOwnFileAndAnUnreadableOneIsLeftAlone()
    {
        var scene = new Scene();
        var shelf = scene.Shelf(0f);
        string first = scene.SaveName;
        scene.Open(shelf);
        scene.Checkbox.isOn = false;

        // An unreadable file for the next save: the error is logged, the file is left as it was,
        // and the shelf falls back to allowed.
        File.WriteAllText(Scene.SaveFile("Broken"), "not json");
        scene.Load.LoadedGameFolderPath = Path.Combine("Saves", "Broken");
        scene.Frames(2f);
        // The change made just before the switch is written to the save it was made in.
        Assert.Contains("\"" + shelf.GUID + "\": false", File.ReadAllText(Scene.SaveFile(first)));
        Assert.Contains("[Error] [The Employees Know] Could not read Broken.json", Loader.Log);
        Assert.Equal("not json", File.ReadAllText(Scene.SaveFile("Broken")));
        Assert.True(StoragePermissions.IsAllowed(shelf.GUID));
    }

    [Fact]
    public void F8LogsThePermissionsOfEachProperty()
    {
        var scene = new Scene();
        var shelf = scene.Shelf(0f);
        scene.Shelf(5f);
        scene.Open(shelf);
        scene.Checkbox.isOn = false;

        // The permission dump is logged only on a frame where F8 is pressed; the line reports one
        // of the two shelves as allowed.
        scene.Frame();
        Assert.DoesNotContain("debug: permissions", Loader.Log);
        scene.Frame(key: KeyCode.F8);
        Assert.Contains("debug: permissions=1 host=True", Loader.Log);
        Assert.Contains("Barn: 1/2 storage(s) allowed.", Loader.Log);
    }

    [Theory]
    [InlineData("Language = \"de\"", "Mitarbeiter dürfen aus diesem Lager entnehmen")]
    [InlineData("Language = \"it\"", "Employees can take from this storage")]
    [InlineData("Language = \"auto\"", "Les employés peuvent prendre dans ce stockage")]
    public void TheCheckboxLabelFollowsTheLanguageSetting(string setting, string label)
    {
        CultureInfo culture = CultureInfo.CurrentUICulture;
        Directory.CreateDirectory("UserData");
        // The preferences file sets the language, and the UI culture is French. "de" gives German,
        // "it" gives the English label, and "auto" follows the French culture.
        File.WriteAllText(Path.Combine("UserData", "MelonPreferences.cfg"), "[SmartStorage]\n" + setting + "\n");
        CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
        try
        {
            var scene = new Scene();
            scene.Open(scene.Shelf(0f));
            Assert.Equal(label, scene.Menu.Container.GetComponentInChildren<Il2CppTMPro.TextMeshProUGUI>(true).text);
        }
        finally
        {
            // The preferences file and the culture are reset even when an assert fails, so later
            // tests start clean.
            File.Delete(Path.Combine("UserData", "MelonPreferences.cfg"));
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public void OnlyLiveStoragesWithAGuidCountAndNeverSetOnesFollowTheDefault()
    {
        var scene = new Scene();
        var kept = scene.Shelf(0f);
        scene.Shelf(1f).GUID = " ";
        UnityEngine.Object.Destroy(scene.Shelf(2f).gameObject);
        scene.Shelf(3f);
        scene.Van(4f).GUID = "";
        scene.Open(kept);
        // Switching the checkbox off and back on leaves the kept shelf set by hand as allowed, so
        // the later default does not apply to it.
        scene.Checkbox.isOn = false;
        scene.Checkbox.isOn = true;

        Config.DefaultStorageAccess.Value = false;
        scene.Frame(key: KeyCode.F8);
        // The kept shelf, set by hand, stays allowed; the other live shelf and the van, never set, follow the
        // default; the blank and the destroyed shelf are not storages at all. The van's blank GUID is no bar.
        Assert.Contains("Barn: 1/3 storage(s) allowed.", Loader.Log);
    }
}
