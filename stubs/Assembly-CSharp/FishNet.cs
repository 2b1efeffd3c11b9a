// Stand-in for the networking library's FishNet namespaces (InstanceFinder, NetworkManager, NetworkBehaviour).
using UnityEngine;

namespace FishNet
{
    public static partial class InstanceFinder
    {
        // Null means no networking is running (single player): callers treat this machine as host.
        public static FishNet.Managing.NetworkManager NetworkManager { get; set; }
        public static bool IsServer { get; set; } = true;
        public static bool IsClient { get; set; } = true;
        public static bool IsHost => IsServer && IsClient;
        public static bool IsServerStarted => IsServer;
        public static bool IsClientStarted => IsClient;
    }
}

namespace FishNet.Managing
{
    public partial class NetworkManager : MonoBehaviour
    {
        public bool IsServer => InstanceFinder.IsServer;
        public bool IsClient => InstanceFinder.IsClient;
        public bool IsHost => InstanceFinder.IsHost;

        public virtual void Awake()
        {
            InstanceFinder.NetworkManager = this;
        }
    }
}

namespace FishNet.Object
{
    public partial class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => InstanceFinder.IsServer;
        public bool IsClient => InstanceFinder.IsClient;
        public bool IsHost => InstanceFinder.IsHost;
        public bool IsServerInitialized => InstanceFinder.IsServer;
        public bool IsClientInitialized => InstanceFinder.IsClient;
        public bool IsOwner => true;
    }
}
