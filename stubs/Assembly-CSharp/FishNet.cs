// Stand-in for the networking library's FishNet namespaces (InstanceFinder, NetworkManager).
using UnityEngine;

namespace FishNet
{
    public static partial class InstanceFinder
    {
        // Null means no networking is running (single player): callers treat this machine as host.
        public static FishNet.Managing.NetworkManager NetworkManager { get; set; }
        public static bool IsServer { get; set; } = true;
    }
}

namespace FishNet.Managing
{
    public partial class NetworkManager : MonoBehaviour
    {
        public virtual void Awake()
        {
            InstanceFinder.NetworkManager = this;
        }
    }
}
