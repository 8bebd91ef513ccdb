using Il2CppFishNet;
using UnityEngine;

namespace PSYCHOPATH
{
    /// <summary>
    /// Network authority: FishNet replicates NPC state from the server to the clients, so changes made on a client
    /// are overwritten by the server. NPC-changing paths of the mod therefore run on the server only.
    /// </summary>
    internal static class PsychoAuthority
    {
        /// <summary>True on the server, in single player, or when no network manager is available.</summary>
        public static bool IsServer
        {
            get
            {
                try
                {
                    var nm = InstanceFinder.NetworkManager;
                    // Having no network manager counts as authority, so single player still
                    // applies NPC changes. A failing lookup is treated the same way.
                    if (nm == null) return true;
                    return nm.IsServer;
                }
                catch { return true; }
            }
        }
    }
}
