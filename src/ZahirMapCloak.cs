#pragma warning disable CS8618
using System;

using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Phone.Map;

using UnityEngine;

namespace PSYCHOPATH
{
    /// <summary>
    /// Makes the Zahir survive map mods.
    ///
    /// A map mod collects markers by ENUMERATING the NPC registry, so a poi owned
    /// by an invisible NPC is drawn anyway whenever that NPC is in the registry at
    /// the enumeration moment.
    ///
    /// 1. STRIP the NPC's own NPCPoI components once.
    /// 2. REMOVE the Zahir from the registry every tick, and rescan the map's
    ///    PoIContainer when its child count changes (or every Nth tick): destroy
    ///    any child named after him. Markers with other names are kept.
    /// </summary>
    internal static class ZahirMapCloak
    {
        private const float TickInterval = 1.0f;
        private const float SearchInterval = 5.0f;
        // full container rescan every Nth tick even when the child count is
        // unchanged: the mod rebuilds markers without necessarily changing the
        // child count this very frame
        private const int FullScanEvery = 10;

        private static NPC _body;
        private static float _timer;
        private static float _searchTimer;
        private static int _tickCount;
        /// <summary>
        /// -1 never equals a real child count, so it forces the next sweep to scan.
        /// </summary>
        private static int _lastPoiChildCount = -1;
        private static bool _poisStripped;
        private static bool _loggedCloak;

        // the tracked handle, only while its gameObject is alive (else: search again)
        internal static NPC CloakedBody
        {
            get
            {
                // Unity's overloaded null check also catches a destroyed object, so a dead handle
                // reads as null.
                try { return _body != null && _body.gameObject != null ? _body : null; }
                catch { return null; }
            }
        }

        /// <summary>The cloak runs on its own 1 s clock.</summary>
        internal static void Tick(float dt)
        {
            // Resetting to zero drops any excess time, so ticks don't catch up after a long frame.
            _timer += dt;
            if(_timer < TickInterval) return;
            _timer = 0f;

            // The tick count advances even while no body is tracked, and it sets the phase of the
            // full scans.
            _tickCount++;
            try
            {
                // the handle goes stale on scene reloads: find the Zahir again,
                // on its own (slower) clock to spare the registry walk
                if(CloakedBody == null)
                {
                    // This adds 1 per tick, not dt, since a tick is about 1 s. The search runs
                    // every 5th tick.
                    _searchTimer += 1f;
                    if(_searchTimer < SearchInterval) return;
                    _searchTimer = 0f;
                    if(!TryFindBody()) return;
                }

                // The removal repeats every tick because the NPC can reappear in the registry;
                // Remove is a no-op when he is absent.
                HideFromRegistry();
                if(!_poisStripped) StripOwnPois();
                SweepForeignMarkers();
            }
            catch(Exception e) { PPLog.Debug("ZahirMapCloak.Tick: " + e.Message); }
        }

        /// <summary>Back to idle: the registry remove is always restored first, a
        /// cloaked body without a live handle would otherwise stay cloaked.</summary>
        internal static void Reset()
        {
            try
            {
                var b = CloakedBody;
                if(b != null)
                {
                    var reg = NPCManager.NPCRegistry;
                    // The Contains guard prevents a duplicate registry entry when Reset runs while
                    // he is already listed.
                    if(reg != null && !reg.Contains(b)) reg.Add(b);
                }
            }
            catch { }
            _body = null;
            _timer = 0f;
            // On the next tick 5 + 1 ≥ 5, so the first tick after a reset searches at once.
            _searchTimer = SearchInterval; // look straight away on the next switch on
            _lastPoiChildCount = -1;
            _poisStripped = false;
            _loggedCloak = false;
        }

        /// <summary>Track the resolved body at once and cloak it, without waiting for the search.</summary>
        internal static void Apply(NPC npc)
        {
            if(npc == null) return;
            try
            {
                _body = npc;
                _poisStripped = false;
                _lastPoiChildCount = -1;
                HideFromRegistry();
                StripOwnPois();
            }
            catch(Exception e) { PPLog.Debug("ZahirMapCloak.Apply: " + e.Message); }
        }

        // --- internals -----------------------------------------------------
        /// <summary>Only ever takes the tracked Zahir out of the registry.</summary>
        private static void HideFromRegistry()
        {
            try
            {
                var b = CloakedBody;
                if(b == null) return;
                var reg = NPCManager.NPCRegistry;
                if(reg == null) return;
                // Remove returns false when he is already absent. Only the first real removal
                // logs.
                if(!reg.Remove(b)) return;
                if(!_loggedCloak)
                {
                    _loggedCloak = true;
                    PPLog.Debug("Zahir map cloak: removed from NPCManager.NPCRegistry (map mods enumerate it).");
                }
            }
            catch { }
        }

        private static bool TryFindBody()
        {
            // Registry search by our own NPC id, NOT FindObjectsOfType.
            try
            {
                var reg = NPCManager.NPCRegistry;
                if(reg == null) return false;
                for(int i = 0; i < reg.Count; i++)
                {
                    NPC npc = null;
                    try { npc = reg[i]; } catch { }
                    if(npc == null) continue;
                    bool mine = false;
                    // The id is compared exactly, with case sensitivity.
                    try { mine = npc.ID == "PSYCHOPATH_zahir"; } catch { }
                    if(!mine) continue;
                    _body = npc;
                    _poisStripped = false;
                    _lastPoiChildCount = -1; // force a container rescan this tick
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static void StripOwnPois()
        {
            try
            {
                var b = CloakedBody;
                if(b == null) return;
                // includeInactive: an inactive poi must not survive either
                var pois = b.gameObject.GetComponentsInChildren<NPCPoI>(true);
                // Stripped once: no per-tick GetComponentsInChildren.
                _poisStripped = true;
                // The flag is set before this check, so even a null result counts as stripped.
                if(pois == null) return;
                for(int i = 0; i < pois.Length; i++)
                {
                    var poi = pois[i];
                    if(poi == null) continue;
                    // Destroy takes effect at the end of the frame, not inside this loop.
                    try { UnityEngine.Object.Destroy(poi); } catch { }
                    PPLog.Debug("Zahir map cloak: destroyed an NPCPoI on his own object.");
                }
            }
            catch { _poisStripped = true; } // avoid a per-tick hunt on repeated failure
        }

        /// <summary>A container child named after him = a map mod re-injected him
        /// past the registry.</summary>
        private static void SweepForeignMarkers()
        {
            var b = CloakedBody;
            if(b == null) return;
            RectTransform container = null;
            try
            {
                if(PlayerSingleton<MapApp>.InstanceExists)
                    container = PlayerSingleton<MapApp>.Instance.PoIContainer;
            }
            catch { }
            if(container == null) return;

            int count;
            try { count = container.childCount; }
            catch { return; }
            // With 1 s ticks this forces a scan on ticks 10, 20, and so on, about every 10 s.
            bool fullScan = (_tickCount % FullScanEvery) == 0;
            if(count == _lastPoiChildCount && !fullScan) return; // nothing added or removed since the last look
            _lastPoiChildCount = count;

            // marker names are "<gameObject name>" or end in "_<gameObject name>"
            string ownName = null;
            try { ownName = b.gameObject.name; } catch { }
            if(string.IsNullOrEmpty(ownName)) return;
            // For a gameObject named "Body", "Body" and "poi_Body" are removed, while "Body_arrow"
            // and "poiBody" are kept.
            string ownSuffix = "_" + ownName;

            // read from the end
            for(int i = count - 1; i >= 0; i--)
            {
                // The loop runs from the end, so removals never move the children not yet visited.
                Transform child = null;
                try { child = container.GetChild(i); }
                catch { continue; }
                if(child == null) continue;
                string name = null;
                try { name = child.name; } catch { }
                if(string.IsNullOrEmpty(name)) continue;
                // Exact name or "_<name>" suffix only: markers with other ids
                // (such as our own direction marker) are kept.
                if(!string.Equals(name, ownName, StringComparison.Ordinal)
                   && !name.EndsWith(ownSuffix, StringComparison.Ordinal)) continue;
                try { UnityEngine.Object.Destroy(child.gameObject); }
                catch { }
                // Forcing a rescan next tick confirms the deferred destroys and catches any marker
                // re-added meanwhile.
                _lastPoiChildCount = -1; // indices shift, rescan next tick
                PPLog.Debug("Zahir map cloak: removed foreign map marker '" + name + "'.");
            }
        }
    }
}
