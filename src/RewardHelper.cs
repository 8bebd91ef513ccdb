#pragma warning disable CS8618
using System;

using Il2CppFishNet.Object;

using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;

using UnityEngine;

using MelonLoader;

namespace PSYCHOPATH
{
    /// <summary>
    /// Reward helpers for ANY ritual conclusion (cult member's talisman, pawnshop 
    /// body, or held but out of circle).
    /// 
    /// GOLD BAR: confirmed item id is "goldbar", name "Gold Bar". We use that exact item.
    /// If he is carrying a reward, we hand it to him, 
    /// if he is carrying a reward with a full bag, the item goes into the dead drop nearest the pawn shop.
    /// </summary>
    internal static class RewardHelper
    {
        // The reward MIMICS the vanilla item: the game's own "Gold Bar"
        // definition when the registry has one, otherwise cash.
        private const string GoldBarId = "goldbar";                   // vanilla id if present
        private const string GoldBarName = "Gold Bar";                // exact name the shop checks
        /// <summary>
        /// This id is used only to skip that item in the name scan below.
        /// </summary>
        private const string OldCustomId = "psychopath_goldbar";      // previous release's placeholder
        private static ItemDefinition _goldBarDef;

        // Spray Can (vanilla item "spraypaint"): the ritual circle is drawn with one.
        // Handing it over is what makes "spray the circle" possible at all.
        private const string SprayId = "spraypaint";
        private static ItemDefinition _sprayDef;

        public static void GiveSprayCan(int qty)
        {
            try
            {
                // A zero or negative quantity gives nothing and logs nothing.
                if(qty <= 0) return;
                var def = ResolveItem(SprayId, ref _sprayDef);
                if(def == null)
                {
                    PPLog.Warn("spraypaint item not found in Registry.");
                    return;
                }
                var p = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                if(p == null) return;
                Il2CppScheduleOne.ItemFramework.ItemInstance inst = null;
                try { inst = def.GetDefaultInstance(qty); }
                catch { }
                if(inst == null) return;
                bool fits = false;
                // A throwing fit check counts as not fitting. The spray can then isn't given at
                // all, with no dead-drop or cash fallback, unlike the gold bar.
                try { fits = p.CanItemFitInInventory(inst, qty); } catch { }
                if(!fits)
                {
                    PPLog.Debug("GiveSprayCan: bag full.");
                    return;
                }
                try
                {
                    p.AddItemToInventory(inst);
                    PPLog.Debug("Gave " + qty + " spray can(s) for the ritual circle.");
                }
                catch(Exception e) { PPLog.Debug("GiveSprayCan add: " + e.Message); }
            }
            catch(Exception e) { PPLog.Warn("GiveSprayCan: " + e.Message); }
        }

        // shared item resolution for single-quantity props (spray can, message
        // items): cached by the definition's own id after one registry lookup
        private static ItemDefinition ResolveItem(string id, ref ItemDefinition cache)
        {
            try
            {
                // Reuse the cached definition while the registry still
                // resolves its id (validity check guards a scene reload)
                if(cache != null)
                {
                    // The cache is revalidated by the cached definition's own ID on every call. A
                    // miss or a throw clears it and falls through to a fresh lookup by the
                    // requested id.
                    try { if(Registry.GetItem(cache.ID) != null) return cache; }
                    catch { }
                    cache = null;
                }
                try
                {
                    var hit = Registry.GetItem(id);
                    if(hit != null) { cache = hit; return hit; }
                }
                catch { }
            }
            catch { }
            return null;
        }

        public static void GiveCash(float amount)
        {
            // Authority-only: folding cash on a client falls back to local state
            // and is reverted by the next cash replication.
            if(!PsychoAuthority.IsServer) return;
            try
            {
                var money = NetworkSingleton<MoneyManager>.Instance;
                // Every cash fallback in GiveGoldBar goes through here, so it pays out only on the
                // server.
                if(money != null) money.ChangeCashBalance(amount, true, true);
                else PPLog.Warn("GiveCash: no MoneyManager");
            }
            catch(Exception e) { PPLog.Error("GiveCash: " + e.Message); }
        }

        /// <summary>Hand over 1 Gold Bar: the game's own Gold Bar item when the
        /// registry has one (so the shop recognizes it by name), otherwise the
        /// cash fallback.</summary>
        public static void GiveGoldBar(float cashFallback)
        {
            try
            {
                var def = ResolveGoldBarDef();
                if(def == null)
                {
                    PPLog.Warn("Gold Bar item not found in Registry -> cash fallback.");
                    // Every failure path, including the outer catch, ends in GiveCash, so the
                    // player gets either the bar or cash.
                    GiveCash(cashFallback);
                    return;
                }
                ItemInstance inst = null;
                try { inst = def.GetDefaultInstance(1); }
                catch { }
                if(inst == null) { GiveCash(cashFallback); return; }

                var pi = PlayerSingleton<PlayerInventory>.Instance;
                if(pi == null) { GiveCash(cashFallback); return; }

                bool fits = false;
                // A throwing fit check counts as a full bag and routes the bar to the dead drop.
                try { fits = pi.CanItemFitInInventory(inst, 1); } catch { }
                if(!fits)
                {
                    // Bag full: drop the bar at the closest dead drop to the pawn shop.
                    if(DepositGoldBarAtPawnShopDrop(def)) return;
                    // Cash is paid only when the deposit also fails: not server, no drop, drop
                    // full, or insert threw.
                    GiveCash(cashFallback);
                    return;
                }

                try
                {
                    pi.AddItemToInventory(inst);
                    PPLog.Debug("Reward: 1 Gold Bar (item '" + SafeId(def) + "') -> inventory.");
                }
                catch { GiveCash(cashFallback); }
            }
            catch(Exception e) { PPLog.Warn("GiveGoldBar: " + e.Message); GiveCash(cashFallback); }
        }

        private static ItemDefinition ResolveGoldBarDef()
        {
            try
            {
                if(_goldBarDef != null)
                {
                    try { if(Registry.GetItem(_goldBarDef.ID) != null) return _goldBarDef; } catch { }
                    _goldBarDef = null;
                }

                // vanilla id first (the game has a "goldbar" item), then by name
                try
                {
                    // An exact id hit wins over the name scan and is cached.
                    var hit = Registry.GetItem(GoldBarId);
                    if(hit != null) { _goldBarDef = hit; PPLog.Debug("Gold Bar item resolved by id 'goldbar'."); return hit; }
                }
                catch { }

                var reg = Il2CppScheduleOne.DevUtilities.Singleton<Registry>.Instance;
                var all = reg != null ? reg.GetAllItems() : null;
                if(all == null) return null;

                ItemDefinition nearMiss = null;
                // The first item whose trimmed name equals "Gold Bar", ignoring case, is taken.
                // For example " gold bar " matches.
                for(int i = 0; i < all.Count; i++)
                {
                    ItemDefinition d = null;
                    try { d = all[i]; } catch { continue; }
                    if(d == null) continue;
                    string id = null, nm = null;
                    try { id = d.ID; } catch { }
                    try { nm = d.Name; } catch { }

                    // The previous release invented its own "Gold Bar" item.
                    // If that is still registered, it must NEVER be resolved,
                    // or players would still receive a custom item which the
                    // shop stops recognizing.
                    if(!string.IsNullOrEmpty(id) && string.Equals(id, OldCustomId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if(!string.IsNullOrEmpty(nm) && nm.Trim().Equals(GoldBarName, StringComparison.OrdinalIgnoreCase))
                    {
                        _goldBarDef = d;
                        PPLog.Debug("Gold Bar item resolved: id='" + (id ?? "?") + "', name='" + nm + "'.");
                        return d;
                    }
                    // Gold-ish items only feed the warning below and are never returned.
                    bool goldish = (!string.IsNullOrEmpty(id) && id.IndexOf("gold", StringComparison.OrdinalIgnoreCase) >= 0)
                                || (!string.IsNullOrEmpty(nm) && nm.IndexOf("gold", StringComparison.OrdinalIgnoreCase) >= 0);
                    // Only the first gold-ish item is kept, just for the log.
                    if(goldish && nearMiss == null) nearMiss = d;
                }

                // NEVER fall back to a gold-named NON-bar item (e.g. "Gold Ingots"):
                // no exact "Gold Bar" -> cash fallback.
                if(nearMiss != null)
                    PPLog.Warn("No item named 'Gold Bar'. Closest gold-ish: id='" + SafeId(nearMiss)
                             + "', name='" + SafeName(nearMiss) + "' (NOT used). -> cash fallback.");
                // Null makes GiveGoldBar pay the cash fallback.
                return null;
            }
            catch(Exception e) { PPLog.Warn("ResolveGoldBarDef: " + e.Message); return null; }
        }

        /// <summary>Bag full: drop the Gold Bar into the dead drop nearest the pawn shop and tell the player.</summary>
        private static bool DepositGoldBarAtPawnShopDrop(ItemDefinition def)
        {
            // On a client this returns false, and the caller's GiveCash also returns early there.
            if(!PsychoAuthority.IsServer) return false; // Storage.InsertItem is authority-side
            try
            {
                var drop = FindNearestDropToPawnShop();
                if(drop == null) { PPLog.Warn("No dead drop near the pawn shop -> cash fallback."); return false; }

                WorldStorageEntity ws = null;
                try { ws = drop.Storage; } catch { }
                if(ws == null) return false;

                ItemInstance inst = null;
                // A fresh instance is built for the drop rather than reusing the one checked
                // against the inventory.
                try { inst = def.GetDefaultInstance(1); } catch { }
                if(inst == null) return false;

                bool fits = false;
                // The fit check comes first, so a full drop falls back to cash and the bar isn't
                // lost.
                try { fits = ws.CanItemFit(inst, 1); } catch { fits = false; }
                if(!fits) { PPLog.Warn("Pawn-shop dead drop is full -> cash fallback."); return false; }

                try { ws.InsertItem(inst, true); }
                catch(System.Exception ex) { PPLog.Warn("InsertItem: " + ex.Message); return false; }

                string name = "the dead drop by the pawn shop";
                try { if(!string.IsNullOrEmpty(drop.DeadDropName)) name = drop.DeadDropName; } catch { }
                // Toast and banner each sit in their own try. A UI failure can't skip the return
                // true, which would have paid cash on top of the deposited bar.
                try { NotifyHelper.Toast("Bag full", "Your Gold Bar was left at " + name + "."); } catch { }
                try { NotifyHelper.Banner("Gold Bar left at the pawn-shop dead drop", 5f); } catch { }
                PPLog.Debug("Reward Gold Bar deposited into pawn-shop dead drop '" + name + "'.");
                return true;
            }
            catch(System.Exception e) { PPLog.Warn("DepositGoldBarAtPawnShopDrop: " + e.Message); return false; }
        }

        private static DeadDrop FindNearestDropToPawnShop()
        {
            try
            {
                var list = DeadDrop.DeadDrops;
                if(list == null || list.Count == 0) return null;

                Vector3 anchor = GetPawnShopAnchor();
                DeadDrop best = null;
                // Squared distance gives the same ordering without a square root. With strict < a
                // tie keeps the earlier drop.
                float bestSq = float.MaxValue;
                for(int i = 0; i < list.Count; i++)
                {
                    DeadDrop d = null;
                    try { d = list[i]; } catch { continue; }
                    if(d == null) continue;
                    WorldStorageEntity ws = null;
                    try { ws = d.Storage; } catch { }
                    // Drops without storage are skipped, so a closer unusable drop never shadows a
                    // usable one.
                    if(ws == null) continue;
                    float sq;
                    try { sq = (d.transform.position - anchor).sqrMagnitude; }
                    catch { continue; }
                    if(sq < bestSq) { bestSq = sq; best = d; }
                }
                return best;
            }
            catch { return null; }
        }

        private static Vector3 GetPawnShopAnchor()
        {
            try
            {
                // Anchor on the live shop's NPC first, then the shop itself; the
                // fixed counter stays the fallback.
                try
                {
                    // Inactive shops are included. The first non-null shop decides: its NPC
                    // position if that is set, else the shop transform. The fixed point is used
                    // only when neither can be read.
                    var shops = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.UI.PawnShopInterface>(true);
                    if(shops != null)
                    {
                        for(int i = 0; i < shops.Length; i++)
                        {
                            var sh = shops[i];
                            if(sh == null) continue;
                            Il2CppScheduleOne.NPCs.NPC shopNpc = null;
                            try { shopNpc = sh.PawnShopNPC; } catch { }
                            if(shopNpc != null)
                            {
                                try { return shopNpc.transform.position; } catch { }
                            }
                            try { return sh.transform.position; } catch { }
                        }
                    }
                }
                catch { }
            }
            catch { }
            // Fixed pawn-shop counter anchor (fallback only).
            return new Vector3(-67.23f, 1.01f, 55.03f);
        }

        /// <summary>
        /// These helpers are used for log text only and never throw.
        /// </summary>
        private static string SafeId(ItemDefinition d)
        { try { return d.ID ?? "?"; } catch { return "?"; } }
        private static string SafeName(ItemDefinition d)
        { try { return d.Name ?? "?"; } catch { return "?"; } }
    }

    /// <summary>
    /// Wanted-level control so that the player can solve the whole ritual and ONLY THEN
    /// be hunted for marking and burning the body.
    ///
    /// pre-objective, while the circle has not been handled, CLEAR any existing
    /// wanted level, whether it comes from a brawl or any other crime also around. 
    /// 
    /// When we deliberately find the body uncircled, we can also then raise the wanted level.
    /// </summary>
    internal static class WantedControl
    {
        public static void ClearWanted()
        {
            try
            {
                var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
                if(p == null) return;
                var cd = p.CrimeData;
                if(cd == null) return;
                // This acts on the local player only and has no authority check.
                cd.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
                cd.ClearCrimes();
                PPLog.Debug("Wanted cleared — the circled body is meant to be found.");
            }
            catch(Exception e) { PPLog.Warn("ClearWanted: " + e.Message); }
        }

        public static void RaiseWanted()
        {
            try
            {
                var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
                if(p == null) return;
                var cd = p.CrimeData;
                if(cd == null) return;
                // The enum is compared by numeric value, so a level already at or above
                // Investigating is left as it is.
                if(cd.CurrentPursuitLevel < PlayerCrimeData.EPursuitLevel.Investigating)
                    cd.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.Investigating);
                // The last known position is recorded whether or not the level changed.
                try { cd.RecordLastKnownPosition(true); } catch { }
                PPLog.Debug("Wanted raised — an uncircled body was discovered.");
            }
            catch(Exception e) { PPLog.Warn("RaiseWanted: " + e.Message); }
        }
    }
}
