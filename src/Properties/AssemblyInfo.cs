using MelonLoader;

// The loader finds the mod through this attribute and creates Main.
[assembly: MelonInfo(typeof(SmartStorage.Main), "The Employees Know", "1.0.0", "SmartStorage")]
