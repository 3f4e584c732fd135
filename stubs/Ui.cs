// Stand-in for the game's menus, singletons and save loading (Il2CppScheduleOne.UI, .DevUtilities,
// .Persistence), which can't be had here, and one small type for each namespace that the mod imports but takes
// nothing from (.Law, .Persistence.Datas, .Persistence.Loaders).
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppTMPro;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Storage;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>The one instance of T, set when it is added to its GameObject.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected internal override void Awake() { Instance = (T)this; }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class StorageMenu : Singleton<StorageMenu>
    {
        public bool IsOpen { get; private set; }

        public RectTransform Container { get; set; }

        public RectTransform CloseButtonContainer { get; set; }

        public TextMeshProUGUI TitleLabel { get; set; }

        public TextMeshProUGUI SubtitleLabel { get; set; }

        /// <summary>The player opens a storage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Open(StorageEntity entity, Il2CppSystem.Action onClose) { IsOpen = true; }

        public void Close() { IsOpen = false; }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        /// <summary>The folder of the loaded save; set by the host when a save is loaded.</summary>
        public string LoadedGameFolderPath { get; set; }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class ItemData
    {
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    public class ItemLoader
    {
    }
}

namespace Il2CppScheduleOne.Law
{
    public class LawManager
    {
    }
}
