using Il2CppFishNet;

namespace SmartStorage;

/// <summary>
/// Helpers for the current FishNet role.
/// </summary>
internal static class Net
{
    /// <summary>
    /// True when this instance runs as the server. On the host (or in single player) that is true;
    /// on a client it is false.
    /// </summary>
    internal static bool IsServer
    {
        get
        {
            try
            {
                Il2CppFishNet.Managing.NetworkManager nm = InstanceFinder.NetworkManager;
                // With no network manager, or if the lookup throws, this instance counts as not
                // being the server.
                return nm != null && nm.IsServer;
            }
            catch
            {
                return false;
            }
        }
    }
}
