// Stand-in for the game's player scripts: Player, its health, crime data, movement and inventory (hotbar).
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts.Health;
using StubHost;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    // Awake: joins PlayerList, becomes Local (IsLocalPlayer) if there is none yet, and adds its
    // PlayerHealth, PlayerCrimeData, CapsuleCollider and NetworkObject when the GameObject lacks them.
    public class Player : NetworkBehaviour
    {
        public static Player Local;
        public static readonly Il2CppSystem.Collections.Generic.List<Player> PlayerList = new Il2CppSystem.Collections.Generic.List<Player>();

        public string PlayerName = "Player";
        public bool IsLocalPlayer;
        public bool IsUnconscious { get; set; }
        public bool IsRagdolled { get; private set; }
        public bool IsArrested { get; set; }
        public PlayerHealth Health;
        public PlayerCrimeData CrimeData;
        public CapsuleCollider CapCol;

        protected virtual void Awake()
        {
            PlayerList.Add(this);
            if (Local == null) { Local = this; IsLocalPlayer = true; }
            Health = GetComponent<PlayerHealth>() ?? gameObject.AddComponent<PlayerHealth>();
            CrimeData = GetComponent<PlayerCrimeData>() ?? gameObject.AddComponent<PlayerCrimeData>();
            CapCol = GetComponent<CapsuleCollider>() ?? gameObject.AddComponent<CapsuleCollider>();
            if (GetComponent<NetworkObject>() == null) gameObject.AddComponent<NetworkObject>();
        }

        protected virtual void OnDestroy()
        {
            PlayerList.Remove(this);
            if (ReferenceEquals(Local, this)) Local = null;
        }

        public void SetRagdolled(bool ragdolled) { IsRagdolled = ragdolled; }

        // Host: the police arrest the player.
        public void Arrest()
        {
            if (IsArrested) return;
            IsArrested = true;
            if (CrimeData != null) CrimeData.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
            HostEvents.Emit("ARRESTED", PlayerName);
        }

        // Host: back after death or arrest (revived and free).
        public void Respawn()
        {
            bool dead = Health != null && !Health.IsAlive, arrested = IsArrested;
            IsArrested = false;
            IsUnconscious = false;
            SetRagdolled(false);
            if (dead) Health.Revive();
            else if (arrested) HostEvents.Emit("REVIVED", PlayerName);
        }
    }

    public class PlayerCrimeData : MonoBehaviour
    {
        public enum EPursuitLevel { None = 0, Investigating = 1, Arresting = 2, Lethal = 4 }

        public EPursuitLevel CurrentPursuitLevel { get; private set; }
        public Vector3 LastKnownPosition;
        public readonly System.Collections.Generic.List<string> Crimes = new System.Collections.Generic.List<string>();

        public void SetPursuitLevel(EPursuitLevel level)
        {
            if (CurrentPursuitLevel == level) return;
            CurrentPursuitLevel = level;
            HostEvents.Emit("PURSUIT", level.ToString());
            // The police officers pursue this player from Arresting on; below it their pursuit of it ends.
            Player player = GetComponent<Player>();
            foreach (var cop in Object.FindObjectsOfType<Il2CppScheduleOne.Police.PoliceOfficer>())
            {
                if (level >= EPursuitLevel.Arresting) { cop.PursuitBehaviour.TargetPlayer = player; cop.PursuitBehaviour.Enable(); }
                else if (cop.PursuitBehaviour.TargetPlayer == player) cop.PursuitBehaviour.Disable();
            }
        }

        public void ClearCrimes() { Crimes.Clear(); }
        /// <summary>
        /// The resetTimeSinceSighted argument is not used here, so only the position is stored.
        /// </summary>
        public void RecordLastKnownPosition(bool resetTimeSinceSighted) { LastKnownPosition = transform.position; }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool CanMove = true;
        public bool CanJump = true;

        // Moves the local player (or this object when there is none).
        public void Teleport(Vector3 position, bool ensureValidPosition = true)
        {
            Transform t = Player.Local != null ? Player.Local.transform : transform;
            t.position = position;
            HostEvents.Emit("TELEPORT", position.ToString());
        }
    }

    // The hotbar slot of the player's inventory: reports ITEM +/- id count when its contents change.
    public class HotbarSlot : ItemSlot
    {
        protected override void Changed(string id, int change)
        {
            HostEvents.Emit("ITEM", (change >= 0 ? "+" : "-") + id + " " + System.Math.Abs(change));
        }
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int HOTBAR_SLOT_COUNT = 8;
        public Il2CppSystem.Collections.Generic.List<HotbarSlot> hotbarSlots = new Il2CppSystem.Collections.Generic.List<HotbarSlot>();
        public Equippable Equippable;

        public PlayerInventory()
        {
            for (int i = 0; i < HOTBAR_SLOT_COUNT; i++) hotbarSlots.Add(new HotbarSlot());
        }

        private System.Collections.Generic.List<ItemSlot> Slots => new System.Collections.Generic.List<ItemSlot>(hotbarSlots);

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
            => item != null && ItemSlot.Capacity(Slots, item) >= quantity;

        public void AddItemToInventory(ItemInstance item)
        {
            if (item == null) return;
            ItemSlot.Insert(Slots, item);
        }
    }
}

namespace Il2CppScheduleOne.PlayerScripts.Health
{
    public class PlayerHealth : MonoBehaviour
    {
        public const float MAX_HEALTH = 100f;
        public float CurrentHealth = MAX_HEALTH;
        public bool IsAlive { get; private set; } = true;

        private string Who => GetComponent<Player>()?.PlayerName ?? "Player";

        public void RecoverHealth(float recovery)
        {
            if (!IsAlive) return;
            CurrentHealth = Mathf.Min(MAX_HEALTH, CurrentHealth + recovery);
        }

        public void TakeDamage(float damage)
        {
            if (!IsAlive) return;
            CurrentHealth = Mathf.Max(0f, CurrentHealth - damage);
            if (CurrentHealth <= 0f) Die();
        }

        public void Die()
        {
            if (!IsAlive) return;
            IsAlive = false;
            CurrentHealth = 0f;
            HostEvents.Emit("DEAD", Who);
        }

        public void Revive()
        {
            bool was = !IsAlive;
            IsAlive = true;
            CurrentHealth = MAX_HEALTH;
            if (was) HostEvents.Emit("REVIVED", Who);
        }
    }
}
