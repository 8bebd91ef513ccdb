using System;
using System.Collections;
using UnityEngine;
using UnityEngine.AI;
using MelonLoader;
using HarmonyLib;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Equipping;

namespace PSYCHOPATH
{
    internal static class FinalEvent
    {
        private static bool _running;

        public static void Play()
        {
            // A second Play during a run is ignored. The flag clears at the end of Run, or here if
            // the coroutine fails to start.
            if (_running) return;
            _running = true;
            try { MelonCoroutines.Start(Run()); }
            catch (Exception e) { PPLog.Warn("FinalEvent.Play: " + e.Message); _running = false; }
        }

        // Eyelids close -> teleport to the pawn shop -> repair the body -> 1.4s beat -> eyelids
        // open over ~2s. Eyelids and nothing else.
        private static IEnumerator Run()
        {
            // This may be null. Every overlay step checks for it, so teleport and healing still
            // happen without the overlay.
            EyelidOverlay lid = SafeEyelid();
            // Take manual control of the overlay and sort it above the rest. EyelidOverlay
            // coverage: 1 = open, 0 = fully shut.
            if (lid != null)
            {
                // Auto-update is turned off so the game does not drive coverage while the lerps
                // run. It is turned back on at the end.
                try { lid.AutoUpdate = false; } catch { }
                try { if (lid.Canvas != null) lid.Canvas.sortingOrder = 5; } catch { }
            }

            // Eyelids close.
            yield return LerpEyes(lid, GetOpen(lid), 0f, 1.2f);

            // Teleport while they're shut, repair the body, then hold the 1.4s beat.
            TeleportToPawnShop();
            // This runs after the teleport while the eyes are shut, so the player wakes already
            // standing at the shop. The whole sequence takes about 1.2 + 1.4 + 2 = 4.6 s.
            RestoreBody();
            yield return new WaitForSeconds(1.4f);

            // Eyelids open.
            yield return LerpEyes(lid, 0f, 1f, 2f);
            // Restore the overlay so it's back to normal for the other cutscenes.
            if (lid != null)
            {
                try { lid.SetOpen(1f); } catch { }
                try { if (lid.Canvas != null) lid.Canvas.sortingOrder = -1; } catch { }
                try { lid.AutoUpdate = true; } catch { }
            }
            try { ZahirVoice.Say("servant jinn", 1f); } catch { }

            // The ending has played: the contract can be taken again.
            PPLog.Info("WIN final event done — player woke in front of the pawn shop; the contract can restart.");
            _running = false;
        }

        private static IEnumerator LerpEyes(EyelidOverlay lid, float from, float to, float dur)
        {
            // A zero or negative duration jumps straight to the target value.
            if (lid == null || dur <= 0f) { if (lid != null) { try { lid.SetOpen(to); } catch { } } yield break; }
            float t = 0f;
            while (t < dur)
            {
                t += Time.deltaTime;
                // On the last frame t/dur can exceed 1. Mathf.Lerp clamps it, and the exact end
                // value is set after the loop.
                try { lid.SetOpen(Mathf.Lerp(from, to, t / dur)); } catch { }
                yield return null;
            }
            try { lid.SetOpen(to); } catch { }
        }

        private static EyelidOverlay SafeEyelid()
        {
            try { return Il2CppScheduleOne.DevUtilities.Singleton<EyelidOverlay>.Instance; } catch { return null; }
        }

        /// <summary>
        /// Falls back to 1 (fully open) when unavailable, so the close starts from open.
        /// </summary>
        private static float GetOpen(EyelidOverlay lid)
        {
            try { return lid != null ? lid.CurrentOpen : 1f; } catch { return 1f; }
        }

        // The pawn shop's front porch.
        private static readonly Vector3 PawnShopFront = new Vector3(-67.23f, 1.01f, 55.03f);

        // Move the player to the pawn shop front, snapped onto the navmesh when possible.
        private static void TeleportToPawnShop()
        {
            try
            {
                // Snap to the nearest navmesh point within 8 m.
                Vector3 landing = PawnShopFront;
                try
                {
                    NavMeshHit hit;
                    // The ~0 mask accepts every navmesh area. If no point lies within 8 m, the raw
                    // coordinates are used.
                    if (NavMesh.SamplePosition(PawnShopFront, out hit, 8f, NavMesh.AllAreas)) landing = hit.position;
                }
                catch { }
                // Position only -- yaw/look direction deliberately untouched
                try
                {
                    var pm = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerMovement>.Instance;
                    if (pm != null) pm.Teleport(landing, false);
                }
                catch (Exception e) { PPLog.Warn("FinalEvent.TeleportToPawnShop: " + e.Message); }
            }
            catch { }
        }

        // Bring the player back from the knocked-out state: conscious, standing, healed,
        // collider on, and no longer pursued by the police.
        private static void RestoreBody()
        {
            try
            {
                // Without a local player nothing is restored, although the teleport has already
                // run.
                var player = Player.Local;
                if (player == null) return;
                // Clear the unconscious flag first
                try { if (player.IsUnconscious) player.IsUnconscious = false; } catch { }
                // Clear the ragdoll (restores script control + stands the avatar back up)
                try { player.SetRagdolled(false); } catch { }
                // Full-heal through PlayerHealth's own method
                try
                {
                    var health = player.Health;
                    if (health != null) health.RecoverHealth(100f);
                }
                catch { }
                // Re-enable the capsule collider
                try
                {
                    var cap = player.CapCol;
                    if (cap != null) cap.enabled = true;
                }
                catch { }
                // Stand the player down with the stock level-0 call so the police stop looking for them.
                try
                {
                    var cd = player.CrimeData;
                    if (cd != null)
                        cd.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
                }
                catch { }
            }
            catch (Exception e) { PPLog.Warn("FinalEvent.RestoreBody: " + e.Message); }
        }
    }

    internal static class HardcoreRules
    {
        public static void Tick(float dt) { }

        public static bool PlayerHasWeapon()
        {
            try
            {
                var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null) return false;
                try
                {
                    // Equipment equipped right now (covers items held outside the hotbar list)
                    var eq = inv.Equippable;
                    // The equipped item is checked first. A failure here falls through to the
                    // hotbar scan.
                    if (eq != null && (eq.TryCast<Equippable_MeleeWeapon>() != null
                                       || eq.TryCast<Equippable_RangedWeapon>() != null)) return true;
                }
                catch { }
                var slots = inv.hotbarSlots;
                if (slots == null) return false;
                for (int i = 0; i < slots.Count; i++)
                {
                    try
                    {
                        var slot = slots[i];
                        if (slot == null) continue;
                        var inst = slot.ItemInstance;
                        if (inst == null) continue;
                        var def = inst.Definition;
                        if (def == null) continue;
                        var eq = def.Equippable;
                        if (eq == null) continue;
                        // An exception in one slot only skips that slot. Any outer failure returns
                        // false.
                        if (eq.TryCast<Equippable_MeleeWeapon>() != null) return true;
                        if (eq.TryCast<Equippable_RangedWeapon>() != null) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }
    }

    // ---------------------------------------------------------------------
    // Translucent zone volume -- a single glass box without a collider, standing on the floor.
    // ---------------------------------------------------------------------
    internal static class HideZone
    {
        public static readonly Color AltarColor = new Color(0.15f, 0.85f, 0.25f);
        public static readonly Color HideColor = new Color(0.85f, 0.08f, 0.08f);

        private static GameObject _box;
        private static Vector3 _center;
        private static Vector3 _half;

        public static bool Active { get { return _box != null; } }
        public static Vector3 Center { get { return _center; } }

        public static void Spawn(Vector3 floorCenter, Vector3 size) { Spawn(floorCenter, size, AltarColor); }

        // floorCenter = floor-level centre of the spot; the box's bottom face sits at the floor.
        public static void Spawn(Vector3 floorCenter, Vector3 size, Color color)
        {
            // Only one zone exists at a time. A new Spawn destroys the previous box first.
            Remove();
            try
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "PSYCHOPATH_HideZone";
                // A Unity cube is centred on its pivot, so it is raised by half its height. With a
                // floor at y 0 and size.y 3, the centre is at y 1.5 and the box spans 0 to 3.
                go.transform.position = new Vector3(floorCenter.x, floorCenter.y + size.y * 0.5f, floorCenter.z);
                go.transform.localScale = size;
                StripCollider(go);
                PropVisuals.ApplyGlass(go, color, 0.32f);
                _box = go;
                // The floor-level point is stored, not the box centre. Contains measures height
                // from here.
                _center = floorCenter;
                _half = size * 0.5f;
                PPLog.Debug("HideZone spawned at " + floorCenter);
            }
            catch (Exception e) { PPLog.Warn("HideZone.Spawn: " + e.Message); }
        }

        public static bool Contains(Vector3 point, float margin)
        {
            if (_box == null) return false;
            float ly = point.y - _center.y;        // feet height above the floor-level centre
            // This is an axis-aligned test. Example: with size (4, 3, 4) and margin 0.5, a point
            // is inside when |dx| ≤ 2.5, |dz| ≤ 2.5 and -0.5 ≤ dy ≤ 3.5.
            if (ly < -margin || ly > _half.y * 2f + margin) return false;
            float lx = Mathf.Abs(point.x - _center.x);
            float lz = Mathf.Abs(point.z - _center.z);
            return lx <= _half.x + margin && lz <= _half.z + margin;
        }

        public static void Remove()
        {
            if (_box != null)
            {
                try { UnityEngine.Object.Destroy(_box); } catch { }
                // The field is cleared at once, so Active turns false immediately even though
                // Destroy takes effect at the end of the frame.
                _box = null;
            }
        }

        private static void StripCollider(GameObject go)
        {
            try
            {
                var c = go.GetComponent<Collider>();
                // Disable before Destroy, because Destroy takes effect only at the end of the
                // frame and the collider would otherwise still act until then.
                if (c != null) { c.enabled = false; UnityEngine.Object.Destroy(c); }
            }
            catch { }
        }
    }
}
