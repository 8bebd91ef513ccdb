using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using MelonLoader;
using UnityEngine;

namespace PSYCHOPATH
{
    /// <summary>
    /// Persistence of contract kills.
    ///
    /// Contract victims that die or disappear are recorded with their position. The lists are packed into the save.
    /// After loading, the host warps each victim back, kills it again (non-revivable) and hides the missing ones.
    /// While playing, the host periodically re-applies the recorded deaths.
    ///
    /// A clean reset revives every recorded victim and clears the registry.
    /// </summary>
    internal static class KillRegistry
    {
        /// <summary>
        /// Id is the NPC ID later passed to NPCManager.GetNPC. Pos is where the victim was
        /// recorded, and the restore warps it back there before killing it.
        /// </summary>
        private struct Entry { public string Id; public Vector3 Pos; }

        /// <summary>
        /// _dead holds victims that stay visible as corpses, and _missing holds victims that are
        /// hidden again on restore. RecordMissing removes the ID from _dead, but RecordDead leaves
        /// _missing unchanged.
        /// </summary>
        private static readonly List<Entry> _dead = new List<Entry>();
        private static readonly List<Entry> _missing = new List<Entry>();

        // True after loading until the deferred restore has run once the world NPCs exist.
        private static bool _restorePending;
        /// <summary>
        /// Counts the seconds since the world NPCs appeared, so the pending restore waits 2 s after
        /// that.
        /// </summary>
        private static float _restoreDelay;
        /// <summary>When true, the pending restore revives the recorded victims instead of killing them again.</summary>
        private static bool _reviveMode;
        /// <summary>Countdown until the recorded deaths are re-applied on the host.</summary>
        private static float _reassertTimer;

        /// <summary>True while the registry itself is killing or restoring victims.</summary>
        public static bool Restoring { get; private set; }

        /// <summary>
        /// NPCs without an ID are ignored. Recording the same ID again only moves its stored
        /// position and never adds a second entry. Exceptions are logged and swallowed.
        /// </summary>
        public static void RecordDead(NPC npc, Vector3 pos)
        {
            try
            {
                var id = IdOf(npc);
                if (string.IsNullOrEmpty(id)) return;
                Upsert(_dead, id, pos);
                PPLog.Debug("KillRegistry: recorded dead '" + id + "' @ " + pos);
            }
            catch (Exception ex) { PPLog.Debug("RecordDead: " + ex.Message); }
        }

        public static void RecordMissing(NPC npc, Vector3 pos)
        {
            try
            {
                var id = IdOf(npc);
                if (string.IsNullOrEmpty(id)) return;
                Remove(_dead, id); // gone from the world, supersedes 'dead'
                Upsert(_missing, id, pos);
                PPLog.Debug("KillRegistry: recorded missing '" + id + "'.");
            }
            catch (Exception ex) { PPLog.Debug("RecordMissing: " + ex.Message); }
        }

        /// <summary>
        /// An empty list packs to an empty string. The format is described at Pack.
        /// </summary>
        public static string PackDead() { return Pack(_dead); }
        public static string PackMissing() { return Pack(_missing); }

        /// <summary>
        /// Both lists are replaced as a whole, so entries from an earlier session cannot survive
        /// the load. A null or empty string gives an empty list. This schedules a re-kill rather
        /// than a revive and restarts the 2 s delay.
        /// </summary>
        public static void LoadPacked(string deadStr, string missingStr)
        {
            try
            {
                _dead.Clear(); Parse(deadStr, _dead);
                _missing.Clear(); Parse(missingStr, _missing);
                _restorePending = true;
                _restoreDelay = 0f;
                _reviveMode = false;
                PPLog.Debug("KillRegistry loaded: " + _dead.Count + " dead, " + _missing.Count + " missing.");
            }
            catch (Exception ex) { PPLog.Warn("KillRegistry.LoadPacked: " + ex.Message); }
        }

        /// <summary>Called periodically from PSYCHOPATH; performs the deferred restore once World NPCs are spawned.</summary>
        public static void TickRestore(float dt)
        {
            // Clients never restore. Clearing the pending flag here also means the load restore
            // never runs later on this machine.
            if (!PsychoAuthority.IsServer) { _restorePending = false; return; }

            // A reset is pending: drop the registry once.
            if (PsychoState.ResetPending)
            {
                // While a reset is pending, a pending restore is dropped along with the whole
                // registry. Periodic re-kills are skipped for as long as the reset stays pending.
                if (_restorePending) { ClearAll(); _restorePending = false; }
                return;
            }
            if (_restorePending)
            {
                // The delay only starts counting once the NPC registry looks populated (see
                // WorldNpcsLoaded).
                if (!WorldNpcsLoaded()) return;
                _restoreDelay += dt;
                if (_restoreDelay < 2f) return; // let the NPCs initialise first
                _restorePending = false;
                // The revive flag is consumed before reviving, so the next tick falls through to
                // the periodic re-kill branch.
                if (_reviveMode) { _reviveMode = false; ReviveAllAndClear(); }
                else RestoreOnLoad();
            }
            else
            {
                // Revive mode is only handled by the pending path.
                if (_reviveMode) return;
                // Periodically re-apply the recorded deaths on the host.
                _reassertTimer -= dt;
                // The timer starts at 0, so the first re-apply happens on the first tick after the
                // restore, then every 5 s. The timer also resets while NPCs are not loaded, which
                // delays the next check by 5 s.
                if (_reassertTimer <= 0f)
                {
                    _reassertTimer = 5f;
                    if (WorldNpcsLoaded()) ReassertDead();
                }
            }
        }

        /// <summary>Re-applies the death state to all recorded victims. Host only.</summary>
        private static void ReassertDead()
        {
            // Each victim has its own try, so one failing NPC does not stop the rest. Restoring is
            // cleared in finally even if something throws.
            Restoring = true;
            try
            {
                for (int i = 0; i < _dead.Count; i++)
                    { try { ReKill(_dead[i], false); } catch { } }
                for (int i = 0; i < _missing.Count; i++)
                    { try { ReKill(_missing[i], true); } catch { } }
            }
            catch { }
            finally { Restoring = false; }
        }

        private static void RestoreOnLoad()
        {
            Restoring = true;
            try
            {
                // corpseCount and missingCount count NPCs that could be resolved. An NPC that was
                // already dead still counts.
                int corpseCount = 0, missingCount = 0;
                for (int i = 0; i < _dead.Count; i++) if (ReKill(_dead[i], false)) corpseCount++;
                for (int i = 0; i < _missing.Count; i++) if (ReKill(_missing[i], true)) missingCount++;
                PPLog.Debug("KillRegistry restored: " + corpseCount + " corpse(s), " + missingCount + " missing.");
            }
            catch (Exception ex) { PPLog.Error("RestoreOnLoad: " + ex.Message); }
            finally { Restoring = false; }
        }

        /// <summary>Repositions a persisted victim and re-ends it.</summary>
        private static bool ReKill(Entry e, bool hide)
        {
            try
            {
                // An ID that no longer resolves is skipped. The entry stays recorded and is tried
                // again on every re-apply.
                var npc = Resolve(e.Id);
                if (npc == null) return false;
                var health = npc.Health;
                var mover = npc.Movement;
                bool alreadyDead = false;
                try { alreadyDead = health != null && health.IsDead; } catch { }

                // The warp, the revive lock and the eviction all happen before Die, so the NPC
                // dies at the recorded position, outside any building, and cannot come back.
                if (health != null && !alreadyDead)
                {
                    try { health.npc.NPCData.Health.Invincible = false; } catch { }
                    try { mover?.Warp(e.Pos); } catch { }
                    
                    try { health.npc.NPCData.Health.CanRevive = false; } catch { }
                    
                    EvictFromBuilding(npc);
                    try { health.Die(); } catch { }
                }
                else if (health != null)
                {
                    
                    // Already dead: keep it non-revivable.
                    try { health.npc.NPCData.Health.CanRevive = false; } catch { }
                }

                // Runs for fresh kills and for already-dead victims alike, and also when the NPC
                // has no Health.
                try { mover?.SetRagdollDraggable(true); } catch { }

                // This comes after EvictFromBuilding made the NPC visible, so missing victims
                // always end up hidden.
                if (hide)
                {
                    try { npc.SetVisible(false, true); } catch { }
                }
                // True means the NPC was found, not that it was killed in this call.
                return true;
            }
            catch (Exception ex) { PPLog.Debug("ReKill '" + e.Id + "': " + ex.Message); return false; }
        }

        /// <summary>
        /// True if <paramref name="npc"/> is a recorded victim (dead or missing), regardless of whether
        /// the order list still tracks it.
        /// </summary>
        public static bool IsContractDead(NPC npc)
        {
            try
            {
                // The check goes by ID only. A null NPC or one without an ID gives false.
                var id = IdOf(npc);
                if (string.IsNullOrEmpty(id)) return false;
                for (int i = 0; i < _dead.Count; i++) if (_dead[i].Id == id) return true;
                for (int i = 0; i < _missing.Count; i++) if (_missing[i].Id == id) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True if the first npc in the world whose identity matches the contract order-name <paramref name="orderName"/>
        /// is already dead, or is recorded as dead or missing. Works even after the contract itself was torn down.
        /// </summary>
        public static bool IsNameDeadOrMissing(string orderName)
        {
            // Only the first registry NPC that matches orderName is examined. If it is alive and
            // unrecorded, the result is false even when a later match is dead. No match at all
            // also gives false.
            if (string.IsNullOrEmpty(orderName)) return false;
            try
            {
                var reg = NPCManager.NPCRegistry;
                if (reg != null)
                {
                    for (int i = 0; i < reg.Count; i++)
                    {
                        var o = reg[i];
                        if (o == null || !NpcIdentity.Matches(o, orderName)) continue;
                        try { if (o.Health != null && o.Health.IsDead) return true; } catch { }
                        var id = IdOf(o);
                        if (!string.IsNullOrEmpty(id))
                        {
                            for (int d = 0; d < _dead.Count; d++) if (_dead[d].Id == id) return true;
                            for (int m = 0; m < _missing.Count; m++) if (_missing[m].Id == id) return true;
                        }
                        return false; // match found, still alive
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Also cancels any pending restore or revive and resets its delay.
        /// </summary>
        public static void ClearAll()
        {
            _dead.Clear(); _missing.Clear();
            _restorePending = false; _restoreDelay = 0f; _reviveMode = false;
        }

        /// <summary>Clean reset: register-tracked kills are REVIVED (cured, shown) instead of just erased.
        /// Killed victims return. No-op when the registry is empty.</summary>
        public static void ReviveAllAndClear()
        {
            try
            {
                // n is taken before reviving. The log can use the list counts because ClearAll
                // only runs afterwards.
                int n = _dead.Count + _missing.Count;
                for (int i = 0; i < _dead.Count; i++) Revive(_dead[i].Id, false);
                for (int i = 0; i < _missing.Count; i++) Revive(_missing[i].Id, true);
                if (n > 0) PPLog.Debug("KillRegistry: revived " + _dead.Count + " corpse(s) + " + _missing.Count + " missing for a clean reset.");
            }
            catch (Exception ex) { PPLog.Warn("ReviveAllAndClear: " + ex.Message); }
            // Runs even when reviving threw, so a failed revive is not retried.
            ClearAll();
        }

        /// <summary>Undo the forced-dead state: make it revivable, revive, restore health, un-hide.</summary>
        private static void Revive(string id, bool wasHidden)
        {
            try
            {
                var npc = Resolve(id);
                if (npc == null) return;
                var health = npc.Health;
                if (health != null)
                {
                    // Make it revivable again before reviving.
                    try { health.npc.NPCData.Health.CanRevive = true; } catch { }
                    // CanRevive must be true before Revive is called. Revive only runs for dead or
                    // knocked-out NPCs, but health is restored in every case.
                    try { if (health.IsDead || health.IsKnockedOut) health.Revive(); } catch { }
                    try { health.RestoreHealth(); } catch { }
                    try { health.npc.NPCData.Health.Invincible = false; } catch { }
                }
                // Only missing victims were hidden by ReKill, so only they are shown again.
                if (wasHidden) { try { npc.SetVisible(true, true); } catch { } }
            }
            catch (Exception ex) { PPLog.Debug("Revive '" + id + "': " + ex.Message); }
        }

        /// <summary>
        /// Like <see cref="LoadPacked"/> but schedules a REVIVE (clean reset) instead of a restore.
        /// </summary>
        public static void LoadForRevive(string deadStr, string missingStr)
        {
            try
            {
                // The revive is not immediate. It runs from TickRestore on the host after the same
                // NPC-load wait and 2 s delay as a restore.
                _dead.Clear(); Parse(deadStr, _dead);
                _missing.Clear(); Parse(missingStr, _missing);
                _restorePending = true;
                _restoreDelay = 0f;
                _reviveMode = true;
                PPLog.Debug("KillRegistry: queued REVIVE for " + _dead.Count + " dead + " + _missing.Count + " missing (clean reset).");
            }
            catch (Exception ex) { PPLog.Warn("KillRegistry.LoadForRevive: " + ex.Message); }
        }

        private static void EvictFromBuilding(NPC npc)
        {
            if (npc == null) return;
            try
            {
                // Leaves through CurrentBuilding when it is known, otherwise through the overload
                // that takes an empty string.
                if (npc.isInBuilding)
                {
                    NPCEnterableBuilding building = npc.CurrentBuilding;
                    if (building != null) { try { npc.ExitBuilding(building); } catch { } }
                    else { try { npc.ExitBuilding(""); } catch { } }
                }
            }
            catch { }
            // Runs even when the NPC was not in a building, so every victim is made visible before
            // it dies.
            try { npc.SetVisible(true, true); } catch { }
        }

        private static NPC Resolve(string id)
        {
            try { var n = NPCManager.GetNPC(id); if (n != null) return n; } catch { }
            return null;
        }

        /// <summary>Stable ID of an NPC, or null if it is not available.</summary>
        private static string IdOf(NPC npc)
        {
            // An empty ID is returned as null, so callers only need one check.
            try { var id = npc.ID; return string.IsNullOrEmpty(id) ? null : id; }
            catch { return null; }
        }

        private static void Upsert(List<Entry> list, string id, Vector3 pos)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == id) { list[i] = new Entry { Id = id, Pos = pos }; return; }
            list.Add(new Entry { Id = id, Pos = pos });
        }

        private static void Remove(List<Entry> list, string id)
        {
            // Iterates backwards so RemoveAt does not skip the next element. Every copy of the ID
            // is removed.
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].Id == id) list.RemoveAt(i);
        }

        /// <summary>
        /// Each entry is written as "id|x|y|z", with entries joined by ';'. Floats use "R" and the
        /// invariant culture so they round-trip exactly under any locale. Example: two victims give
        /// "a_b|1.5|0|-2.25;c_d|3|4|5".
        /// </summary>
        private static string Pack(List<Entry> list)
        {
            if (list.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(';');
                var e = list[i];
                sb.Append(e.Id).Append('|')
                  .Append(e.Pos.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append('|')
                  .Append(e.Pos.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append('|')
                  .Append(e.Pos.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends without clearing or merging duplicates, so callers clear first. Blank segments,
        /// a field count other than 4, an empty ID or an unparsable coordinate drop only that
        /// entry.
        /// </summary>
        private static void Parse(string packed, List<Entry> list)
        {
            if (string.IsNullOrEmpty(packed)) return;
            var parts = packed.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.IsNullOrEmpty(parts[i])) continue;
                var f = parts[i].Split('|');
                if (f.Length != 4 || string.IsNullOrEmpty(f[0])) continue;
                float x, y, z;
                if (!float.TryParse(f[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x) ||
                    !float.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y) ||
                    !float.TryParse(f[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z)) continue;
                list.Add(new Entry { Id = f[0], Pos = new Vector3(x, y, z) });
            }
        }

        private static bool WorldNpcsLoaded()
        {
            try
            {
                var reg = NPCManager.NPCRegistry;
                // A registry with more than 10 NPCs counts as loaded. With 10 or fewer, the world
                // is treated as still spawning.
                return reg != null && reg.Count > 10;
            }
            catch { return false; }
        }
    }
}
