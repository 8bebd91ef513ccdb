using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dragging;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.ItemFramework;
using MelonLoader;
using Il2CppScheduleOne;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyMethod = HarmonyLib.HarmonyMethod;
using AccessTools = HarmonyLib.AccessTools;
using Il2CppObject = Il2CppSystem.Object;
using Il2CppList = Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>;


using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;
using UnityEngine.SceneManagement;
using Il2CppScheduleOne.UI;

using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace PSYCHOPATH;

/// <summary>
/// "Zahir's Curse" — a curse item cloned (instantiate + hideFlags) from the
/// "bomb" item definition, with its own icon. The clone is unbuyable
/// (0 buy / 0 resell) and has no custom item UI or equippable. Once given,
/// its hotbar slot is removal-locked until it is removed again.
/// </summary>
internal static class BrandItem
{
    /// <summary>
    /// Registry lookups and every slot scan match on this exact ID.
    /// </summary>
    public const string BrandId = "psychopath_brand";
    private const string CloneSource = "bomb";

    private static Il2CppScheduleOne.ItemFramework.StorableItemDefinition _def;

    public static void Ensure()
    {
        try
        {
            // Idempotent: registry persists across day rollups.
            if (Registry.GetItem(BrandId) != null) return;

            Il2CppScheduleOne.ItemFramework.ItemDefinition src = null;
            try { src = Registry.GetItem(CloneSource); } catch { }
            var storable = src != null
                ? src.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>()
                : null;
            if (storable == null)
            {
                PPLog.Warn("BrandItem: clone source '" + CloneSource + "' not found.");
                return;
            }

            // Edits below apply to the copy, leaving the source definition unchanged.
            var def = Object.Instantiate(storable);
            // The clone is kept across scene loads and asset unloading, since it lives outside any
            // scene.
            Object.DontDestroyOnLoad(def);
            def.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            def.name = "PSYCHOPATH_BrandItem";
            try { def.ID = BrandId; } catch { }
            try { def.Name = "Zahir's Curse"; } catch { }
            try { def.Description = "A cursed mark. Press it onto the one Zahir named — and curse them."; } catch { }

            // Zero every economic / UI footprint we can
            try { def.CustomItemUI = null; } catch { }
            try { def.Equippable = null; } catch { }
            try { def.BasePurchasePrice = 0f; def.ResellMultiplier = 0f; } catch { }

            try
            {
                var icon = IconLoader.Load("cursed_item.png");
                if (icon != null) def.Icon = icon;
            }
            catch { }

            // If registration fails, GetItem still returns null, so the next Ensure builds and
            // tries again.
            try { Registry.Instance.AddToRegistry(def); }
            catch (System.Exception re) { PPLog.Warn("BrandItem AddToRegistry: " + re.Message); }

            _def = def;
            PPLog.Debug("BrandItem registered ('psychopath_brand').");
        }
        catch (System.Exception e)
        {
            PPLog.Warn("BrandItem.Ensure: " + e.Message);
        }
    }

    /// <summary>Put a Zahir's Brand into the player's inventory. Returns
    /// true if the player already has one, false if no slot is free.</summary>
    public static bool GiveToPlayer()
    {
        try
        {
            Ensure();
            // Only hotbar slots are checked, so a brand elsewhere in the inventory is not seen.
            if (HasBrand()) return true;

            var def = Registry.GetItem(BrandId);
            if (def == null) return false;

            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return false;

            ItemInstance inst = null;
            try { inst = def.GetDefaultInstance(1); } catch { }
            if (inst == null) return false;

            bool fits = false;
            try { fits = inv.CanItemFitInInventory(inst, 1); } catch { }
            if (!fits) return false; // never substitute: just skip if jammed

            // The lock is applied by scanning the hotbar afterwards. If the item did not land in a
            // hotbar slot, nothing is locked.
            inv.AddItemToInventory(inst);
            LockBrandSlot();
            PPLog.Debug("Gave Zahir's Brand to the player.");
            return true;
        }
        catch (System.Exception e)
        {
            PPLog.Warn("BrandItem.GiveToPlayer: " + e.Message);
            return false;
        }
    }

    /// <summary>Lock the brand's hotbar slot so the player can't remove it.
    /// No-op if the slot vanished.</summary>
    private static void LockBrandSlot()
    {
        try
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return;
            var slots = inv.hotbarSlots;
            if (slots == null) return;
            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                if (slot == null) continue;
                var inst = slot.ItemInstance;
                if (inst == null) continue;
                var def = inst.Definition;
                if (def == null) continue;
                if (def.ID == BrandId)
                {
                    try { slot.SetIsRemovalLocked(true); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>True if any player hotbar slot holds a Zahir's Brand.</summary>
    public static bool HasBrand()
    {
        // In check mode the scan stops at the first match.
        return ForEachBrandSlot(false);
    }

    /// <summary>Remove the brand. Clears the removal lock first so
    /// the clear sticks, then wipes the slot. No-op if it isn't there.</summary>
    public static void RemoveFromPlayer()
    {
        if (ForEachBrandSlot(true)) PPLog.Debug("Removed Zahir's Brand from the player.");
    }

    /// <summary>True if any player hotbar slot holds a Zahir's
    /// Brand; if removing, lock-clears each matching slot and wipes it.</summary>
    private static bool ForEachBrandSlot(bool remove)
    {
        bool found = false;
        try
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return false;
            var slots = inv.hotbarSlots;
            if (slots == null) return false;
            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                if (slot == null) continue;
                var inst = slot.ItemInstance;
                if (inst == null) continue;
                var def = inst.Definition;
                if (def == null) continue;
                if (def.ID == BrandId)
                {
                    found = true;
                    if (remove)
                    {
                        // Removal continues over all slots, so duplicate brands are all cleared.
                        try { slot.SetIsRemovalLocked(false); } catch { }
                        try { slot.ClearStoredInstance(false); } catch { }
                    }
                    else return true; // fast yes/no
                }
            }
        }
        catch (System.Exception e) { PPLog.Debug("BrandItem.ForEachBrandSlot: " + e.Message); }
        return found;
    }
}
