// Stand-in for FishNet's networking types (InstanceFinder, NetworkManager, ServerManager, NetworkObject, NetworkBehaviour).
using System.Collections.Generic;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        // Set by the host when it builds the world.
        public static NetworkManager NetworkManager { get; set; }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
    }
}

namespace Il2CppFishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        // The host: server and client at once; a --client run: client only.
        public bool IsServer { get; set; } = true;
        public ServerManager ServerManager { get; } = new ServerManager();
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public class ServerManager
    {
        public readonly List<NetworkObject> Spawned = new List<NetworkObject>();

        /// <summary>
        /// Spawning here only marks the object spawned, sets its owner and lists it; FishNet's
        /// Spawn also initialises the object and sends it to clients.
        /// </summary>
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null, Scene scene = default)
        {
            if (nob == null || nob.IsSpawned) return;
            nob.IsSpawned = true;
            nob.Owner = ownerConnection;
            Spawned.Add(nob);
        }
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection
    {
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; set; }
        public NetworkConnection Owner { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
    }
}
