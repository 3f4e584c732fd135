using System.Reflection;
using MelonLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartStorage.Tests;

/// <summary>
/// The loader's part: finds the mod's type, creates it and calls OnInitializeMelon, after undoing the previous
/// start's patches. The game's folder is a fresh temp folder, and what the mod writes on the console is kept in
/// Log.
/// </summary>
internal static class Loader
{
    private static readonly StringWriter Output = new();
    private static MelonMod _mod;

    static Loader()
    {
        string gameFolder = Directory.CreateTempSubdirectory("SmartStorage.Tests-").FullName;
        Directory.SetCurrentDirectory(gameFolder);
        Console.SetOut(Output);
    }

    internal static Main Mod => (Main)_mod;

    internal static string Log => Output.ToString();

    internal static Main Start()
    {
        _mod?.HarmonyInstance.UnpatchAll(_mod.HarmonyInstance.Id);
        Output.GetStringBuilder().Clear();
        Type type = typeof(Main).Assembly.GetCustomAttribute<MelonInfoAttribute>().SystemType;
        _mod = (MelonMod)Activator.CreateInstance(type);
        _mod.OnInitializeMelon();
        return Mod;
    }
}
