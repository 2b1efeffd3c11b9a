/*
 * Reports whether this instance acts as host, counting a missing FishNet NetworkManager or any
 * lookup error as host.
 */
namespace bigpimpin.Helper
{
    internal static class NetworkHelper
    {
        public static bool IsDedicatedServer = false;

        public static bool IsHost
        {
            get
            {
                try
                {
                    if (FishNet.InstanceFinder.NetworkManager == null) return true;
                    return FishNet.InstanceFinder.IsServer;
                }
                catch { return true; }
            }
        }
    }
}
