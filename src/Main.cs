/*
 * Entry point for MelonLoader. Startup sets up logging, config, localization, the save-change
 * cache resets and the Harmony patches, in that order. Each frame it syncs permissions to the
 * current save and ticks the chemistry filters and the botanist scheduler, and F8 prints
 * permission counts per property. OnGUI draws a fallback access toggle over the open storage menu
 * only when the native toggle is not working. Quitting flushes permissions and clears the caches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

namespace SmartStorage;

public class Main : MelonMod
{
    public override void OnInitializeMelon()
    {
        // Set first so messages from the init steps below are not lost, since every Log call does
        // nothing until this is assigned.
        Log.Logger = LoggerInstance;
        Config.Init();
        L10n.Init();
        // Whenever the permission save changes, ResetCaches clears the per-save caches of the
        // fetch, chain and botanist helpers, along with storage reservations.
        StoragePermissions.SaveChanged += ResetCaches;
        Patcher.Apply(HarmonyInstance);
        Log.Msg("[The Employees Know] Ready. Employee storage access is " + (Config.Enabled != null && Config.Enabled.Value ? "on" : "off") + ".");
    }

    public override void OnUpdate()
    {
        // Each step has its own try, so a failure in one still lets the later ones run this frame;
        // errors show only with debug logging on.
        try
        {
            StoragePermissions.SyncToCurrentSave();
        }
        catch (Exception ex)
        {
            Log.Debug("save sync failed: " + ex.Message);
        }
        try
        {
            ChemistryFilters.Tick();
        }
        catch (Exception ex)
        {
            Log.Debug("chemistry filter tick failed: " + ex.Message);
        }
        try
        {
            BotanistScheduler.Tick();
        }
        catch (Exception ex)
        {
            Log.Debug("botanist scheduler tick failed: " + ex.Message);
        }

        // F8: dump diagnostics into the Melon console.
        try
        {
            if (UnityEngine.Input.GetKeyDown(KeyCode.F8)) DumpDiagnostics();
        }
        catch { }
    }

    public override void OnGUI()
    {
        // When the native in-menu toggle is alive, do not draw a duplicate over the screen.
        if (StorageToggleUI.NativeOk) return;

        if (Config.Enabled == null || !Config.Enabled.Value) return;
        try
        {
            StorageMenu menu = Singleton<StorageMenu>.Instance;
            if (menu == null || !menu.IsOpen) return;
            StorageRef r = StorageToggleUI.Current;
            if (r == null) return;
            bool allowed = StoragePermissions.IsAllowed(r.Guid);
            GUI.Label(new Rect(30f, 120f, 380f, 42f), L10n.Get("StorageHint"));
            bool now = GUI.Toggle(new Rect(30f, 162f, 380f, 28f), allowed, L10n.Get("StorageAccessLabel"));
            // GUI.Toggle returns the clicked state, so a difference from the stored value means
            // the user changed it this frame.
            if (now != allowed)
            {
                StoragePermissions.SetAllowed(r.Guid, now);
                Log.Msg("[The Employees Know] " + (r.Name ?? "storage") + ": " + (now ? "employees allowed" : "employees blocked") + ".");
            }
        }
        catch { }
    }

    public override void OnApplicationQuit()
    {
        // Errors from Flush are ignored so the caches are still cleared afterwards.
        try { StoragePermissions.Flush(); } catch { }
        ResetCaches();
    }

    private static void ResetCaches()
    {
        FetchService.Reset();
        BotanistSupply.Reset();
        ChemistFetch.Reset();
        PackagerFetch.Reset();
        ChainMover.Reset();
        MixerChain.Reset();
        ChemistryFilters.Reset();
        CookableItems.Reset();
        BotanistScheduler.Reset();
        BotanistDryableMover.Reset();
        StorageIndex.ClearReservations();
    }

    private static void DumpDiagnostics()
    {
        Log.Msg("[The Employees Know] debug: permissions=" + StoragePermissions.Count + " host=" + Net.IsServer);
        try
        {
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Property.Property> props = Il2CppScheduleOne.Property.Property.Properties;
            if (props == null) return;
            for (int p = 0; p < props.Count; p++)
            {
                Il2CppScheduleOne.Property.Property prop = props[p];
                if (prop == null) continue;
                List<StorageRef> list = new List<StorageRef>();
                StorageIndex.CollectForProperty(prop, false, list);
                int allowed = 0;
                // Example: a property with five storages, three of them permitted, logs "<name>:
                // 3/5 storage(s) allowed."
                for (int i = 0; i < list.Count; i++) if (StoragePermissions.IsAllowed(list[i].Guid)) allowed++;
                Log.Msg("[The Employees Know] " + prop.PropertyName + ": " + allowed + "/" + list.Count + " storage(s) allowed.");
            }
        }
        catch (Exception ex)
        {
            Log.Debug("diagnostics failed: " + ex.Message);
        }
    }
}
