/*
 * Keeps two kinds of per-save data in one JSON file per save under the MelonLoader user data
 * folder. The first is employee access flags for storages, keyed by GUID string. The second is the
 * applied recipe id for each chemistry station. A change only marks the data dirty with a
 * one-second delay, and SyncToCurrentSave writes it once that delay is due. When the loaded save
 * folder changes, pending changes are written to the previous save's file before the new one is
 * loaded. A storage without an entry follows the DefaultStorageAccess setting.
 */
using System ;
using System.Collections.Generic ;
using System.IO ;
using System.Text.Json ;
using Il2CppScheduleOne.DevUtilities ;
using Il2CppScheduleOne.Persistence ;
using MelonLoader.Utils ;
using UnityEngine ;

namespace SmartStorage;

internal static class StoragePermissions
{
    /// <summary>
    /// The shape of the JSON file, read and written whole by System.Text.Json.
    /// </summary>
    private sealed class SaveData
    {
        public int Version { get ; set ; } = 1 ;
        public Dictionary<string, bool> Storages { get ; set ; } = new Dictionary<string, bool>() ;
        public Dictionary<string, string> ChemistryRecipes { get ; set ; } = new Dictionary<string, string>() ;
    }

    private static SaveData _data = new SaveData() ;
    /// <summary>
    /// The save folder the data belongs to; null means no save is loaded and no file path can be
    /// formed.
    /// </summary>
    private static string _loadedFolder ;
    /// <summary>
    /// Together with _saveDue this sets the write delay: each change sets the flag and moves the
    /// due time one second ahead.
    /// </summary>
    private static bool _dirty ;
    private static float _saveDue ;

    /// <summary>
    /// Raised at the start of Load, after the data has been emptied and before the file is read;
    /// exceptions from handlers are swallowed.
    /// </summary>
    internal static event Action SaveChanged ;
    internal static int Count { get { return _data.Storages.Count ; } }
    internal static bool IsLoaded { get { return _loadedFolder != null ; } }

    internal static bool IsAllowed(string guid)
    {
        // A blank key and an unknown key both fall back to the configured default, which counts as
        // allowed when that config entry is missing.
        if (string.IsNullOrWhiteSpace(guid))
            return Config.DefaultStorageAccess == null || Config.DefaultStorageAccess.Value ;

        bool allowed ;
        if (!_data.Storages.TryGetValue(guid, out allowed))
            return Config.DefaultStorageAccess == null || Config.DefaultStorageAccess.Value ;

        return allowed ;
    }

    internal static void SetAllowed(string guid, bool allowed)
    {
        if (string.IsNullOrWhiteSpace(guid)) return ;

        bool old ;
        // Writing the value that is already stored does nothing, so it neither marks the data
        // dirty nor logs.
        if (_data.Storages.TryGetValue(guid, out old) && old == allowed) return ;

        _data.Storages[guid] = allowed ;
        Touch() ;
        Log.Debug("storage " + guid + " -> " + (allowed ? "allowed" : "blocked")) ;
    }


    // ---------------- applied chemistry recipe persistence ----------------
    //
    // Keyed by the chemistry station's GUID string, mapping to the applied recipe id.
    // A station with no entry here has no applied recipe.
    internal static string GetAppliedChemistryRecipe(string stationGuid)
    {
        if (string.IsNullOrWhiteSpace(stationGuid)) return null ;
        string v ;
        return _data.ChemistryRecipes.TryGetValue(stationGuid, out v) ? v : null ;
    }

    internal static void SetAppliedChemistryRecipe(string stationGuid, string recipeId)
    {
        // A blank recipe id is ignored rather than treated as a removal;
        // RemoveAppliedChemistryRecipe clears an entry.
        if (string.IsNullOrWhiteSpace(stationGuid) || string.IsNullOrWhiteSpace(recipeId)) return ;

        string old ;
        if (_data.ChemistryRecipes.TryGetValue(stationGuid, out old) && old == recipeId) return ;

        _data.ChemistryRecipes[stationGuid] = recipeId ;
        Touch() ;
    }

    internal static void RemoveAppliedChemistryRecipe(string stationGuid)
    {
        if (string.IsNullOrWhiteSpace(stationGuid)) return ;
        if (_data.ChemistryRecipes.Remove(stationGuid)) Touch() ;
    }

    private static void Touch()
    {
        _dirty = true ;
        // Each change restarts the one-second wait, so a burst of toggles produces a single write
        // on the first sync after the last of them.
        _saveDue = Time.realtimeSinceStartup + 1.0f ;
    }

    internal static void SyncToCurrentSave()
    {
        string folder ;
        try
        {
            var load = Singleton<LoadManager>.Instance ;
            if (load == null) return ;
            folder = load.LoadedGameFolderPath ;
        }
        catch { return ; }

        if (string.IsNullOrWhiteSpace(folder)) return ;
        // For the same save, only a pending write that is already due happens.
        if (folder == _loadedFolder)
        {
            FlushIfDue() ;
            return ;
        }

        // Changes still pending for the previous save are written to its file before the switch.
        Flush() ;
        // The folder is switched only after Flush, because Flush takes its path from
        // _loadedFolder.
        _loadedFolder = folder ;
        Load() ;
    }

    internal static void Reset()
    {
        // Pending changes go to the current save's file before everything is cleared.
        Flush() ;
        _data = new SaveData() ;
        _loadedFolder = null ;
        _dirty = false ;
        _saveDue = 0.0f ;
    }

    private static string SavePath()
    {
        if (_loadedFolder == null) return null ;

        try
        {
            // Only the last segment of the save folder names the file; a folder ending in
            // SaveGame_2 maps to SmartStorage/SaveGame_2.json.
            string name = new DirectoryInfo(_loadedFolder).Name ;
            string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "SmartStorage") ;
            Directory.CreateDirectory(dir) ;
            return Path.Combine(dir, name + ".json") ;
        }
        catch { return null ; }
    }

    private static void Load()
    {
        _data = new SaveData() ;
        _dirty = false ;
        try { if (SaveChanged != null) SaveChanged() ; }
        catch { }

        string path = SavePath() ;
        if (path == null) return ;

        try
        {
            if (!File.Exists(path))
            {
                Log.Msg("[The Employees Know] No storage permissions saved yet for this save.") ;
                return ;
            }

            var loaded = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(path)) ;
            if (loaded != null) _data = loaded ;
            // A file that omits or nulls a dictionary still leaves an empty, usable one.
            if (_data.Storages == null) _data.Storages = new Dictionary<string, bool>() ;
            if (_data.ChemistryRecipes == null) _data.ChemistryRecipes = new Dictionary<string, string>() ;
            Log.Msg("[The Employees Know] Loaded " + _data.Storages.Count +
                " storage permission(s) from " + Path.GetFileName(path) + ".") ;
        }
        catch (Exception e)
        {
            // After a read error the data stays empty and not dirty, so nothing is written until
            // the next change.
            Log.Error("[The Employees Know] Could not read " + Path.GetFileName(path) +
                ": " + e.Message + ". Starting empty; the file is left alone.") ;
        }
    }

    private static void FlushIfDue()
    {
        if (!_dirty) return ;
        if (Time.realtimeSinceStartup < _saveDue) return ;
        Flush() ;
    }

    internal static void Flush()
    {
        if (!_dirty) return ;
        // The flag is cleared before writing, so a failed write is not retried until another
        // change marks the data dirty again.
        _dirty = false ;

        string path = SavePath() ;
        if (path == null) return ;

        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(_data,
                new JsonSerializerOptions { WriteIndented = true })) ;
            Log.Debug("wrote " + _data.Storages.Count + " storage permission(s).") ;
        }
        catch (Exception e)
        {
            Log.Error("[The Employees Know] Could not save storage permissions: " + e.Message) ;
        }
    }
}
