// Stand-in for the network library (Il2CppFishNet), which can't be had here. The host sets
// InstanceFinder.NetworkManager; null means no network.
namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static Managing.NetworkManager NetworkManager { get; set; }
    }
}

namespace Il2CppFishNet.Managing
{
    public class NetworkManager
    {
        public bool IsServer { get; set; }
    }
}
