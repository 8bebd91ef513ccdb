// Stand-in for the game's singleton bases (Il2CppScheduleOne.DevUtilities): a static Instance each manager sets in its Awake.
using Il2CppFishNet.Object;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    // Awake runs when the component is added (GameObject.AddComponent), so adding a manager makes it the Instance.
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; set; }

        protected virtual void Awake() { Instance = (T)this; }
    }

    public abstract class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;

        protected virtual void Awake() { Instance = (T)this; }
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;

        protected virtual void Awake() { Instance = (T)this; }
    }
}
