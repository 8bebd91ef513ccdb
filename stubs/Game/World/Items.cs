// Stand-in for the game's item framework (definitions, instances, slots), equippables and storage entities.
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : ScriptableObject
    {
        public string ID = "";
        public string Name = "";
        public string Description = "";
        public Sprite Icon;
        public int StackLimit = 10;
        public Equippable Equippable;
        public MonoBehaviour CustomItemUI;

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice = 10f;
        public float ResellMultiplier = 0.5f;

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new StorableItemInstance(this, quantity);
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public int Quantity;

        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }

        public string ID => Definition != null ? Definition.ID : "";
        public int StackLimit => Definition != null ? Definition.StackLimit : 1;
        public bool CanStackWith(ItemInstance other) => other != null && other.ID == ID;
        public override string ToString() => ID + " x" + Quantity;
    }

    public class StorableItemInstance : ItemInstance
    {
        public StorableItemInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public bool IsRemovalLocked { get; private set; }
        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;

        public void SetIsRemovalLocked(bool locked) { IsRemovalLocked = locked; }

        public void SetStoredItem(ItemInstance instance)
        {
            ItemInstance = instance;
            if (instance != null) Changed(instance.ID, instance.Quantity);
        }

        public void ChangeQuantity(int change)
        {
            if (ItemInstance == null || change == 0) return;
            string id = ItemInstance.ID;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
            Changed(id, change);
        }

        // A removal-locked slot keeps its item.
        public void ClearStoredInstance(bool _internal = false)
        {
            if (ItemInstance == null || IsRemovalLocked) return;
            var old = ItemInstance;
            ItemInstance = null;
            Changed(old.ID, -old.Quantity);
        }

        protected virtual void Changed(string id, int change) { }

        // How many of item fit into these slots (stacks of the same ID first, then empty slots).
        public static int Capacity(System.Collections.Generic.IList<ItemSlot> slots, ItemInstance item)
        {
            int room = 0;
            foreach (var s in slots)
            {
                if (s == null) continue;
                if (s.ItemInstance == null) room += item.StackLimit;
                else if (s.ItemInstance.CanStackWith(item)) room += System.Math.Max(0, item.StackLimit - s.ItemInstance.Quantity);
            }
            return room;
        }

        // Puts item's quantity into the slots; returns what did not fit.
        public static int Insert(System.Collections.Generic.IList<ItemSlot> slots, ItemInstance item)
        {
            int left = item.Quantity;
            foreach (var s in slots)
            {
                if (left <= 0) break;
                if (s == null || s.ItemInstance == null || !s.ItemInstance.CanStackWith(item)) continue;
                int n = System.Math.Min(left, item.StackLimit - s.ItemInstance.Quantity);
                if (n > 0) { s.ChangeQuantity(n); left -= n; }
            }
            foreach (var s in slots)
            {
                if (left <= 0) break;
                if (s == null || s.ItemInstance != null) continue;
                int n = System.Math.Min(left, item.StackLimit);
                var inst = n == item.Quantity ? item : item.Definition.GetDefaultInstance(n);
                inst.Quantity = n;
                s.SetStoredItem(inst);
                left -= n;
            }
            return left;
        }
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour { }

    public class Equippable_MeleeWeapon : Equippable { }

    public class Equippable_RangedWeapon : Equippable { }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>
            { new ItemSlot(), new ItemSlot(), new ItemSlot(), new ItemSlot(), new ItemSlot() };

        public bool CanItemFit(ItemInstance item, int quantity = 1) => item != null && ItemSlot.Capacity(ItemSlots, item) >= quantity;

        /// <summary>
        /// The network argument is not used here, so insertion only changes these local slots.
        /// </summary>
        public void InsertItem(ItemInstance item, bool network = true)
        {
            if (item == null) return;
            ItemSlot.Insert(ItemSlots, item);
        }
    }

    public class WorldStorageEntity : StorageEntity { }

    // A dead drop: a world storage the game's drop-offs use. Awake registers it and adds its storage if missing.
    public class DeadDrop : MonoBehaviour
    {
        public static readonly Il2CppSystem.Collections.Generic.List<DeadDrop> DeadDrops = new Il2CppSystem.Collections.Generic.List<DeadDrop>();

        public string DeadDropName = "Dead drop";
        public WorldStorageEntity Storage;

        protected virtual void Awake()
        {
            DeadDrops.Add(this);
            Storage = GetComponent<WorldStorageEntity>() ?? gameObject.AddComponent<WorldStorageEntity>();
        }

        protected virtual void OnDestroy() { DeadDrops.Remove(this); }
    }
}
