/*
 * Creates the mod's MelonLoader preference category and its entries, each with a default value, a
 * display name and a description. Every field stays null until Init runs. That is why
 * ChemistryFilters.Enabled and L10n.Init check an entry for null before reading Value, and then
 * treat it as off or use a default. The shown readers read Value each time they run, so a change
 * made at runtime takes effect on their next read. Language is the exception: L10n reads it only
 * inside its own Init.
 */
using Il2CppScheduleOne.DevUtilities;
using MelonLoader;

namespace SmartStorage
{
    internal static class Config
    {
        /// <summary>
        /// Holds the category; its identifier is "SmartStorage", and the second argument is the
        /// name shown to players.
        /// </summary>
        internal static MelonPreferences_Category Category;
        /// <summary>
        /// Master switch. ChemistryFilters requires it together with AutoFilterChemistrySlots
        /// before it writes any filter.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<bool> DefaultStorageAccess;
        internal static MelonPreferences_Entry<bool> EnableBotanist;
        internal static MelonPreferences_Entry<bool> EnableChemist;
        internal static MelonPreferences_Entry<bool> RecipeAwareChemistry;
        /// <summary>
        /// Read by ChemistryFilters.Enabled; when it is off, both Tick and the recipe postfix
        /// return without changing any slot.
        /// </summary>
        internal static MelonPreferences_Entry<bool> AutoFilterChemistrySlots;
        internal static MelonPreferences_Entry<bool> ChemistryRequirePositiveFilter;
        /// <summary>
        /// Read at every ChemistryFilters.Tick. The value is used in seconds, defaults to 1 when
        /// the entry is null, and is raised to at least 0.25.
        /// </summary>
        internal static MelonPreferences_Entry<float> ChemistryFilterRefreshSeconds;
        internal static MelonPreferences_Entry<bool> EnablePackager;
        /// <summary>
        /// Stored as free text rather than an enum; the description names Off, FilteredOnly and
        /// Any, and nothing here checks the value against them.
        /// </summary>
        internal static MelonPreferences_Entry<string> PackagingProductAutoFillMode;
        internal static MelonPreferences_Entry<string> BrickPressProductAutoFillMode;
        internal static MelonPreferences_Entry<bool> PreferVanillaSupply;
        internal static MelonPreferences_Entry<bool> ChainAwareMixers;
        internal static MelonPreferences_Entry<bool> AutoFillLabOvens;
        internal static MelonPreferences_Entry<bool> LabOvenCookableOnly;
        internal static MelonPreferences_Entry<bool> AllowDeliveryVehicleAccess;
        internal static MelonPreferences_Entry<bool> PreferDeliveryVehicles;
        internal static MelonPreferences_Entry<bool> EnableChainMover;
        internal static MelonPreferences_Entry<float> ChainMoveDelaySeconds;
        internal static MelonPreferences_Entry<float> SearchIntervalSeconds;
        /// <summary>
        /// Read once by L10n.Init, so a change takes effect only when Init runs again.
        /// </summary>
        internal static MelonPreferences_Entry<string> Language;
        internal static MelonPreferences_Entry<bool> DebugLogging;

        /// <summary>
        /// Must run before any reader of these fields. The first argument of each CreateEntry is
        /// the key the value is saved under, so renaming it makes MelonLoader treat the entry as
        /// new and use the default.
        /// </summary>
        internal static void Init()
        {
            Category = MelonPreferences.CreateCategory("SmartStorage", "The Employees Know");

            // Default true: the mod is active until the player turns it off.
            Enabled = Category.CreateEntry("Enabled", true, "Enabled",
                "Turn the whole mod on or off. Employee behaviour is unchanged when this is off.");
            DefaultStorageAccess = Category.CreateEntry("DefaultStorageAccess", true,
                "New storages are accessible",
                "When on, every storage starts available to employees. Turn a storage off with the button in its storage menu.");
            EnableBotanist = Category.CreateEntry("EnableBotanist", true, "Botanists use enabled storages",
                "Botanists may take soil, seeds, additives and spawn from enabled storages on their property.");
            EnableChemist = Category.CreateEntry("EnableChemist", true, "Chemists fetch from enabled storages",
                "Chemists fetch ingredients for their assigned stations from enabled storages on their property.");
            RecipeAwareChemistry = Category.CreateEntry("RecipeAwareChemistry", true,
                "Recipe-aware chemistry stations",
                "Chemists only fetch the ingredients required by the recipe selected on each chemistry station.");
            // This description matches ChemistryFilters: filters are rewritten only when the
            // recipe id differs from the one already applied.
            AutoFilterChemistrySlots = Category.CreateEntry("AutoFilterChemistrySlots", true,
                "Apply recipe filters to ingredient slots",
                "When a recipe is selected, The Employees Know sets the three ingredient slot filters from that recipe. "
                + "Removing a filter by hand leaves it removed until you change the recipe.");
            ChemistryRequirePositiveFilter = Category.CreateEntry("ChemistryRequirePositiveFilter", true,
                "Only fill filtered ingredient slots",
                "A chemist only auto-fills an ingredient slot that has a positive whitelist. Slots without a filter are left alone.");
            // Default of 1.0 seconds; ChemistryFilters raises smaller values to 0.25 seconds.
            ChemistryFilterRefreshSeconds = Category.CreateEntry("ChemistryFilterRefreshSeconds", 1.0f,
                "Chemistry recipe scan interval (seconds)",
                "How often The Employees Know looks for chemistry stations whose recipe changed. Applied recipes are remembered per save.");
            EnablePackager = Category.CreateEntry("EnablePackager", true, "Handlers fetch from enabled storages",
                "Packagers fetch inputs for their assigned packaging stations and brick presses from enabled storages.");
            // The packaging and brick press modes below both default to FilteredOnly.
            PackagingProductAutoFillMode = Category.CreateEntry("PackagingProductAutoFillMode", "FilteredOnly",
                "Packaging product auto-fill",
                "Off, FilteredOnly or Any. FilteredOnly lets handlers fill a packaging station's product slot only when that slot has a whitelist filter. Without a filter there is no automatic fill.");
            BrickPressProductAutoFillMode = Category.CreateEntry("BrickPressProductAutoFillMode", "FilteredOnly",
                "Brick press product auto-fill",
                "Off, FilteredOnly or Any. FilteredOnly lets handlers fill brick press product slots only when they have a whitelist filter.");
            PreferVanillaSupply = Category.CreateEntry("PreferVanillaSupply", true,
                "Prefer the vanilla supply storage",
                "If a botanist already has a supply storage selected and it contains the needed item, keep using it before searching other storages.");
            ChainAwareMixers = Category.CreateEntry("ChainAwareMixers", true,
                "Chain-aware mixing stations",
                "On: only the first mixer of a chain (one that is not another mixer's destination) may receive product from storage. "
                + "Later mixers wait for the previous mixer's output. Off: old behaviour, every mixer input may be filled.");
            AutoFillLabOvens = Category.CreateEntry("AutoFillLabOvens", true, "Chemists fill lab ovens",
                "Allow chemists to fetch ingredients for assigned lab ovens.");
            LabOvenCookableOnly = Category.CreateEntry("LabOvenCookableOnly", true,
                "Lab ovens only accept cookable items",
                "The chemist only brings items that have a CookableModule, so it does not waste trips on things the oven cannot process.");
            AllowDeliveryVehicleAccess = Category.CreateEntry("AllowDeliveryVehicleAccess", true,
                "Employees can use delivery vehicles",
                "While a delivery van is parked at the property, employees may take items from it like a temporary storage.");
            PreferDeliveryVehicles = Category.CreateEntry("PreferDeliveryVehicles", true,
                "Prefer delivery vehicles as a source",
                "When an item is both in a delivery van and in a normal storage, employees take it from the van first.");
            EnableChainMover = Category.CreateEntry("EnableChainMover", true, "Fallback chain output mover",
                "If the vanilla chemist does not move a mixer's output to the next mixer, The Employees Know moves it after the delay below. Vanilla movement always wins.");
            // A float in seconds, default 3.0.
            ChainMoveDelaySeconds = Category.CreateEntry("ChainMoveDelaySeconds", 3.0f,
                "Chain mover fallback delay (seconds)",
                "How long an output must sit in a mixer before The Employees Know moves it to the next mixer. Increase this if vanilla already moves the output.");
            // A float in seconds, default 0.75.
            SearchIntervalSeconds = Category.CreateEntry("SearchIntervalSeconds", 0.75f,
                "Search interval (seconds)",
                "How often an idle employee looks for a new source. Lower values react faster but scan more often.");
            // The listed codes are the keys of L10n's string tables. Any other value falls back to
            // English, and a value longer than two letters is cut to its first two.
            Language = Category.CreateEntry("Language", "auto", "Language",
                "auto, en, es, fr, de, pt, ru, zh or ja. Auto follows the operating system language.");
            // Off by default, unlike the other switches.
            DebugLogging = Category.CreateEntry("DebugLogging", false, "Debug logging",
                "Write extra lines about storage scans, chosen sources and skipped items.");
        }
    }
}
