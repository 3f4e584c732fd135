// Stand-in for the mod loader (MelonLoader, MelonLoader.Utils), which can't be had here. The host finds the
// mod through MelonInfo, creates it and calls its hooks, as the loader does. Preferences are read from
// UserData/MelonPreferences.cfg with the real Tomlet package.
using System;
using System.IO;
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }

        public string Name { get; }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _logger;
        private HarmonyLib.Harmony _harmony;

        private string ModName => GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Assembly.GetName().Name;

        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(ModName);

        public HarmonyLib.Harmony HarmonyInstance => _harmony ??= new HarmonyLib.Harmony(GetType().Assembly.FullName);

        public virtual void OnInitializeMelon() { }

        public virtual void OnUpdate() { }

        public virtual void OnGUI() { }

        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        /// <summary>Writes one line each on the console, with the mod's name.</summary>
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string text) { Console.WriteLine("[" + _name + "] " + text); }

            public void Warning(string text) { Console.WriteLine("[" + _name + "] [Warning] " + text); }

            public void Error(string text) { Console.WriteLine("[" + _name + "] [Error] " + text); }
        }
    }

    public static class MelonPreferences
    {
        /// <summary>The category starts from the table saved under its id in UserData/MelonPreferences.cfg.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            string path = Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
            TomlTable saved = null;
            if (File.Exists(path))
            {
                TomlDocument document = TomlParser.ParseFile(path);
                if (document.ContainsKey(identifier)) saved = document.GetSubTable(identifier);
            }
            return new MelonPreferences_Category(saved);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly TomlTable _saved;

        internal MelonPreferences_Category(TomlTable saved) { _saved = saved; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            T value = default_value;
            if (_saved != null && _saved.TryGetValue(identifier, out TomlValue saved)) value = TomletMain.To<T>(saved);
            return new MelonPreferences_Entry<T> { Value = value };
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>UserData under the current directory, the game's folder.</summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
