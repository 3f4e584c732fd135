/*
 * Wraps the MelonLoader logger so every call does nothing while Logger is null, and any exception
 * the logger throws is swallowed. Debug adds a "[debug] " prefix and writes only while the
 * DebugLogging config entry exists and is true.
 */
namespace SmartStorage;

internal static class Log
{
    internal static MelonLoader.MelonLogger.Instance Logger;

    internal static void Msg(string message)
    {
        try
        {
            Logger?.Msg(message);
        }
        catch { }
    }

    internal static void Warning(string message)
    {
        try
        {
            Logger?.Warning(message);
        }
        catch { }
    }

    internal static void Error(string message)
    {
        try
        {
            Logger?.Error(message);
        }
        catch { }
    }

    internal static bool DebugEnabled => Config.DebugLogging != null && Config.DebugLogging.Value;

    internal static void Debug(string message)
    {
        if (DebugEnabled) Msg("[debug] " + message);
    }
}
